/*
 * Keeps a random key on disk only in Windows DPAPI-protected form and exposes it in clear through
 * Key. Init picks the protection scope, then either unprotects an existing key file or seeds one
 * from a plain "<keyfile>base" file. If that base file is absent, Init first writes one holding
 * 512 random bytes. The constructor's entropy and the scope must match between runs, and for
 * CurrentUser so must the Windows account. Failures in Init are swallowed, leaving Key at ""
 * unless something was read before the failure.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace Norrira.Tools
{
    public enum DataSafeMode : int
    {
        CurrentUser = 0,
        LocalMachine = 1,
    }

    public class DataSafe
    {
        private DataProtectionScope _dataProtectionScope;
        private byte[] _entropy;

        public string Key
        {
            get
            {
                return _unprotectedKey;
            }
        }
        private string _unprotectedKey = "";

        public DataSafe(byte[] entropy)
        {
            _entropy = entropy;
        }

        public void Init(string fileName, DataSafeMode dataSafeMode)
        {
            try
            {
                // A mode matching neither branch keeps the field's default, CurrentUser.
                if (dataSafeMode == DataSafeMode.LocalMachine)
                {
                    _dataProtectionScope = DataProtectionScope.LocalMachine;
                }
                else if (dataSafeMode == DataSafeMode.CurrentUser)
                {
                    _dataProtectionScope = DataProtectionScope.CurrentUser;
                }
                ;

                var keyNew = new FileInfo(GetFileName());
                if (fileName != null && fileName != "")
                {
                    keyNew = new FileInfo(fileName);
                }
                ;
                if (!keyNew.Exists)
                {
                    var basePwFile = new FileInfo(keyNew.FullName + "base");
                    if (!basePwFile.Exists)
                    {
                        _unprotectedKey = GetRandomKey();
                        File.WriteAllText(basePwFile.FullName, _unprotectedKey);
                        basePwFile.Refresh();
                    }
                    ;
                    if (basePwFile.Exists)
                    {
                        _unprotectedKey = File.ReadAllText(basePwFile.FullName);
                        // The base file's text must be valid base64 because GetProtectedData
                        // decodes it. Otherwise the exception leaves Key holding that text, no key
                        // file is written and the base file stays.
                        var protectedKey = GetProtectedData(_unprotectedKey);
                        File.WriteAllText(keyNew.FullName, protectedKey);
                        // The base file, read or just generated, is overwritten with random data
                        // before deletion so the plain key does not stay in its contents.
                        File.WriteAllText(basePwFile.FullName, GetRandomKey());
                        basePwFile.Delete();
                    }
                    ;
                }
                else
                {
                    var protectedKey = File.ReadAllText(keyNew.FullName);
                    // Unprotect returns the original bytes, which are re-encoded as base64, so Key
                    // equals the base text that seeded the key file.
                    _unprotectedKey = GetUnprotectedData(protectedKey);
                }
                ;
            }
            catch (Exception)
            {
            }
            ;
        }

        private string GetRandomKey()
        {
            var b = new byte[512];
            RandomNumberGenerator.Create().GetBytes(b);
            // 512 bytes encode to 684 base64 characters.
            return Convert.ToBase64String(b);
        }

        private string GetFileName()
        {
            var fi = new FileInfo(Assembly.GetEntryAssembly().Location);
            // The key file sits beside the entry application with its extension swapped:
            // "C:\App\Tool.exe" gives "C:\App\Tool.key".
            return fi.FullName.Substring(0, fi.FullName.Length - fi.Extension.Length) + ".key";
        }

        private string GetProtectedData(string unprotectedData)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Convert.FromBase64String(unprotectedData), _entropy, _dataProtectionScope));
        }

        private string GetUnprotectedData(string protectedData)
        {
            return Convert.ToBase64String(ProtectedData.Unprotect(Convert.FromBase64String(protectedData), _entropy, _dataProtectionScope));
        }
    }
}
