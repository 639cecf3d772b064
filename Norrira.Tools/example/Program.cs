// Example for Norrira.Tools: writes a value into an INI file, reads it back, encrypts it and logs.
using System;
using Norrira.Tools;

if (args.Length < 4)
{
    Console.WriteLine("Aufruf: Norrira.Tools.Example.exe <ini-datei> <abschnitt> <schlüssel> <wert> [kennwort]");
    return 1;
}

string file = args[0], section = args[1], key = args[2], value = args[3];
using (var config = new Config(file))
{
    config.IniWrite(section, key, value);
    config.SaveIni();
}

using (var config = new Config(file))
{
    Console.WriteLine($"IniRead:     {config.IniRead(section, key, "")}");
    Console.WriteLine($"IniReadBool: {config.IniReadBool(section, key, false)}");
    Console.WriteLine($"IniReadInt:  {config.IniReadInt(section, key, -1)}");
}

// Without a fifth argument the Windows user name is the key, and only the last 16 characters of
// the key count, with short keys padded first.
var encodeDecode = new EncodeDecode(args.Length > 4 ? args[4] : Environment.UserName);
// Prints $crypt$ followed by Base64; a value that already starts with $crypt$ is printed
// unchanged.
var encrypted = encodeDecode.GetEncryptValue(value);
Console.WriteLine($"Verschlüsselt:   {encrypted}");
// A failed decryption prints ### instead of throwing.
Console.WriteLine($"Entschlüsselt:   {encodeDecode.GetDecryptValue(encrypted)}");

var logManager = new LogManager();
logManager.WriteInfo($"Beispiel: [{section}] {key} in {file} geschrieben.");
Console.WriteLine($"Log-Datei:   {logManager.CurrentLogFile}");
return 0;
