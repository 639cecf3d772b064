/*
 * Tests the helper library: Config's INI reading and writing, EncodeDecode's password encryption,
 * DataSafe's key file, LogManager, the Monitoring flag files and the small Tools helpers. Config
 * and DataSafe tests work on files in fresh temp folders. The logging and monitoring tests use the
 * folder beside the assemblies, which the monitor's tests share too; the assembly attribute runs
 * all tests one at a time so that these shared files are never used by two tests at once.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using Norrira.Tools;
using Xunit;

// The monitor's tests share Norrira.ini and the logs folder beside the assemblies.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Norrira.Tests;

public class ToolsTests
{
    /// <summary>
    /// The GUID in "N" form (32 hex digits, no dashes) gives each call its own folder.
    /// </summary>
    private static string NewTempFile(string name)
    {
        var folder = Path.Combine(Path.GetTempPath(), "norrira-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, name);
    }

    [Fact]
    public void ConfigSaveAndReloadKeepsValuesCommentsAndSplitsAtFirstEquals()
    {
        var file = NewTempFile("a.ini");
        // The file has comment lines, a value holding several '=' signs and spaces around '='.
        File.WriteAllText(file, "; Kopf\r\n[Main]\r\n; Kommentar\r\nFormel=a=b=c\r\nAbstand = mit Leer\r\n");
        using (var config = new Config(file))
        {
            // IniWrite changes the values in memory and SaveIni writes them to the file; the block
            // disposes the Config before the file is read.
            config.IniWrite("Main", "Name", "Wert");
            config.SaveIni();
        }

        var text = File.ReadAllText(file);
        Assert.Contains("; Kopf", text);
        Assert.Contains("; Kommentar", text);
        using var reloaded = new Config(file);
        // Section and key names are matched without regard to case.
        Assert.Equal("Wert", reloaded.IniRead("MAIN", "name", ""));
        // A line is split at its first '=', so the rest of the line, including its '=' signs, is
        // the value.
        Assert.Equal("a=b=c", reloaded.IniRead("main", "Formel", ""));
        // Spaces around the '=' are trimmed from both key and value.
        Assert.Equal("mit Leer", reloaded.IniRead("Main", "Abstand", ""));
        Assert.Equal("fehlt", reloaded.IniRead("Main", "Unbekannt", "fehlt"));
    }

    [Fact]
    public void ConfigReadBoolIntAndConfigWithoutFile()
    {
        var file = NewTempFile("b.ini");
        File.WriteAllText(file, "[S]\r\nJa=ja\r\nX= X \r\nNein=0\r\nLeer=\r\nZahl=12\r\nText=12a\r\n");
        using var config = new Config(file);
        // "ja" and " X " read as true and "0" as false; an empty value gives the default, here
        // true.
        Assert.True(config.IniReadBool("S", "Ja", false));
        Assert.True(config.IniReadBool("S", "X", false));
        Assert.False(config.IniReadBool("S", "Nein", true));
        Assert.True(config.IniReadBool("S", "Leer", true));
        Assert.Equal(12, config.IniReadInt("S", "Zahl", -1));
        // "12a" is not a whole number, so the default -1 comes back.
        Assert.Equal(-1, config.IniReadInt("S", "Text", -1));

        // A Config without a file returns "" instead of the given default, and a value written to
        // it cannot be read back as true.
        using var empty = new Config();
        Assert.Equal("", empty.IniRead("S", "Ja", "default"));
        empty.IniWrite("S", "Ja", "1");
        Assert.False(empty.IniReadBool("S", "Ja", false));
    }

    [Fact]
    public void EncodeDecodeRoundTripOtherKeyAndNoDoubleEncryption()
    {
        // The text in the constructor is the key; another key cannot decrypt the result and gets
        // "###".
        var encodeDecode = new EncodeDecode("NORRIRA-PC\\anna.mueller");
        var encrypted = encodeDecode.GetEncryptValue("Geheim 1");
        Assert.StartsWith("$crypt$", encrypted);
        Assert.NotEqual("$crypt$Geheim 1", encrypted);
        Assert.Equal("Geheim 1", encodeDecode.GetDecryptValue(encrypted));
        // A value that already has the "$crypt$" prefix is returned unchanged, so it is never
        // encrypted twice.
        Assert.Equal(encrypted, encodeDecode.GetEncryptValue(encrypted));
        // Text without the prefix is returned as it is.
        Assert.Equal("klar", encodeDecode.GetDecryptValue("klar"));
        Assert.Equal("###", new EncodeDecode("NORRIRA-PC\\bernd.schulz").GetDecryptValue(encrypted));
    }

    [Fact]
    public void DataSafeCreatesProtectedKeyFileThatASecondSafeReads()
    {
        var keyFile = NewTempFile("monitor.key");
        var first = new DataSafe(new byte[] { 1, 2, 3 });
        // Init creates the key file; its content differs from Key, and no file with the "base"
        // suffix is left beside it.
        first.Init(keyFile, DataSafeMode.CurrentUser);

        Assert.True(File.Exists(keyFile));
        Assert.False(File.Exists(keyFile + "base"));
        Assert.NotEqual("", first.Key);
        Assert.NotEqual(first.Key, File.ReadAllText(keyFile));
        var second = new DataSafe(new byte[] { 1, 2, 3 });
        // A second safe made with the same bytes reads the existing file and gets the same Key.
        second.Init(keyFile, DataSafeMode.CurrentUser);
        Assert.Equal(first.Key, second.Key);
    }

    [Fact]
    public void DataSafeTakesAPreExistingBaseFileAndDeletesIt()
    {
        var keyFile = NewTempFile("monitor.key");
        // A Base64 key in a file with the "base" suffix is taken as Key; Init then deletes that
        // file and writes the key file.
        var baseKey = Convert.ToBase64String(new byte[] { 9, 8, 7, 6, 5, 4 });
        File.WriteAllText(keyFile + "base", baseKey);
        var safe = new DataSafe(null);
        safe.Init(keyFile, DataSafeMode.CurrentUser);

        Assert.Equal(baseKey, safe.Key);
        Assert.False(File.Exists(keyFile + "base"));
        Assert.True(File.Exists(keyFile));
    }

    [Fact]
    public void LogManagerWritesLinesAndAddsInnerException()
    {
        var logManager = new LogManager();
        // The random marker lets the asserts find this test's lines in a log file that other tests
        // write to as well.
        var marker = Guid.NewGuid().ToString("N");
        logManager.WriteInfo("info " + marker);
        logManager.WriteError("fehler " + marker);

        var text = File.ReadAllText(logManager.CurrentLogFile);
        Assert.Contains("[INFO] info " + marker, text);
        Assert.Contains("[####] fehler " + marker, text);
        // The outer message comes first, followed by the inner exception in brackets, starting
        // with its type name.
        var message = logManager.GetErrorMessage(new InvalidOperationException("außen", new IOException("innen")));
        Assert.StartsWith("außen [System.IO.IOException: innen", message);
    }

    [Fact]
    public void MonitoringCreatesAndRemovesFlagsInLogsFolder()
    {
        // On Windows "Logs" and LogManager's "logs" are one folder. On Linux they are two, and
        // with both present Mono's MONO_IOMAP creates the flag in "logs" but looks for it in
        // "Logs"; so only "Logs" is left here.
        var folder = Path.GetDirectoryName(typeof(Monitoring).Assembly.Location)!;
        foreach (var lower in Directory.GetDirectories(folder, "logs"))
            Directory.Delete(lower, true);
        var logs = Path.Combine(folder, "Logs");
        Directory.CreateDirectory(logs);
        var monitoring = new Monitoring();

        // IamAlive and ErrorOccured create alive.mon and error.mon in Logs; the two Reset calls
        // delete them.
        monitoring.IamAlive();
        monitoring.ErrorOccured();
        Assert.True(File.Exists(Path.Combine(logs, "alive.mon")));
        Assert.True(File.Exists(Path.Combine(logs, "error.mon")));
        monitoring.ResetIamAlive();
        monitoring.ResetErrorOccured();
        Assert.False(File.Exists(Path.Combine(logs, "alive.mon")));
        Assert.False(File.Exists(Path.Combine(logs, "error.mon")));
    }

    [Fact]
    public void ToolsHelpers()
    {
        using var tools = new Tools.Tools();
        // GetVal keeps only the digits, so "a1b2" gives 12.
        Assert.Equal(12, tools.GetVal("a1b2"));
        // The whole name must match, ignoring case: '*' stands for any run of characters and '?'
        // for one character, while '+' is matched literally.
        Assert.True(tools.IsEqualWithWildcard("Bericht.TXT", "b*.t?t"));
        Assert.False(tools.IsEqualWithWildcard("Der Bericht.txt", "b*.txt"));
        Assert.False(tools.IsEqualWithWildcard("b.txt", "b+.txt"));
        // CutRight keeps the last n characters, CutLeft the first n, and CutToMaxLength shortens
        // only text longer than the limit.
        Assert.Equal("ef", tools.CutRight("abcdef", 2));
        Assert.Equal("ab", tools.CutLeft("abcdef", 2));
        Assert.Equal("abc", tools.CutToMaxLength("abcdef", 3));
        Assert.Equal("ab", tools.CutToMaxLength("ab", 3));
        // The round trip keeps non-ASCII characters.
        Assert.Equal("Grüße a:b", tools.GetStringFromBase64(tools.GetBase64FromString("Grüße a:b")));
        // The MD5 hash is returned as uppercase hex.
        Assert.Equal("900150983CD24FB0D6963F7D28E17F72", tools.GetMD5HashFromString("abc"));
        Assert.Equal("x", tools.Nz(DBNull.Value, "x"));
        Assert.Equal("x", tools.Nz(null, "x"));
        // A string of spaces counts as empty, but the number 0 does not.
        Assert.True(tools.IsEmpty("  "));
        Assert.False(tools.IsEmpty(0));
        var culture = CultureInfo.CurrentCulture;
        // en-US makes '.' the decimal separator, and "2.5" comes back as 2; the old culture is
        // restored afterwards for later code on this thread.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
        Assert.Equal(2, tools.ConvertToNumber("2.5"));
        CultureInfo.CurrentCulture = culture;
    }
}
