using System;
using System.IO;
using Norrira.Tools;
using Norrira.Win.Monitor.Main;

namespace Norrira.Tests;

/// <summary>
/// Norrira.ini and the log beside the assemblies, where the monitor's Manager reads and writes them.
/// </summary>
internal static class MonitorIni
{
    public static string FilePath => Path.Combine(new Tools.Tools().GetCurrentPath(), "Norrira.ini");

    public static string UserSection => "User_" + Environment.UserDomainName + "\\" + Environment.UserName;

    /// <summary>
    /// Writes the INI text ("{user}" stands for the user's section name) and builds a Manager on it.
    /// </summary>
    public static Manager Start(string iniText)
    {
        Write(iniText);
        return new Manager();
    }

    public static void Write(string iniText) => File.WriteAllText(FilePath, iniText.Replace("{user}", UserSection));

    public static string Read(string section, string key)
    {
        using var config = new Config(FilePath);
        return config.IniRead(section, key, "");
    }

    public static string Log() => File.ReadAllText(new LogManager().CurrentLogFile);
}
