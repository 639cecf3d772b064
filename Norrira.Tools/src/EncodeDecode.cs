/*
 * Converts strings to and from a "$crypt$"-prefixed, base64 AES form, and back. The constructor
 * derives a 16-character key from the caller's string and a 16-character IV from the executing
 * module's file name; both stay fixed for the instance and feed Encrypt and Decrypt. Callers go
 * through GetEncryptValue and GetDecryptValue, which test the prefix with IsCryptValue. Unmarked
 * text is not decrypted, and an already-marked value is not encrypted a second time.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Reflection;

namespace Norrira.Tools
{
    public class EncodeDecode
    {
        private string _cryptKey;
        private string _iv;
        public EncodeDecode(string key)
        {
            if (key == null)
            {
                key = "";
            }
            ;
            if (key.Length < 16)
            {
                key += "<KEY_PADDING_PLACEHOLDER>";
            }
            ;
            // The IV depends only on the module file name: it is lowercased, its vowels become
            // digits, and it is reversed and cut to 16 characters. For "norrira.tools.dll" that
            // gives "lld.sl33t.1r9rr3". Text encrypted here therefore decrypts only where the
            // module has the same name, and a name shorter than 16 characters makes Substring
            // throw.
            _iv = Reverse(Assembly.GetExecutingAssembly().ManifestModule.Name.ToLower().Replace("a", "1").Replace("e", "6").Replace("i", "9").Replace("o", "3").Replace("u", "7")).Substring(0, 16);
            // Reversing and keeping 16 characters takes the last 16 characters in reverse order:
            // "abcdefghijklmnopqr" gives "rqponmlkjihgfedc". Keys below 16 characters get the
            // fixed padding first, because Substring needs at least 16. With ASCII text this is 16
            // UTF-8 bytes, an AES-128 key.
            _cryptKey = Reverse(key).Substring(0, 16);
        }

        private string Reverse(string text)
        {
            if (text == null)
            {
                return null;
            }
            ;
            {
                var arr = text.ToCharArray();
                Array.Reverse(arr);
                return new string(arr);
            }
            ;
        }

        private string Encrypt(string plainInput)
        {
            byte[] cipherText;
            using (var aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(_cryptKey);
                aes.IV = Encoding.UTF8.GetBytes(_iv);
                var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                using (var memoryStream = new MemoryStream())
                {
                    using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                    {
                        using (var streamWriter = new StreamWriter(cryptoStream))
                        {
                            streamWriter.Write(plainInput);
                        }
                        ;
                        // ToArray runs only after the writer's using block has closed the
                        // CryptoStream, which writes the final padded block; read earlier, the
                        // output would lack it.
                        cipherText = memoryStream.ToArray();
                    }
                    ;
                }
                ;
            }
            ;
            return Convert.ToBase64String(cipherText);
        }

        private string Decrypt(string cipherText)
        {
            if (cipherText == null)
            {
                return "";
            }
            ;
            // Any exception returns the marker "###" instead of throwing, such as bad base64 or
            // the padding error a wrong key usually causes.
            try
            {
                var buffer = Convert.FromBase64String(cipherText);
                using (var aes = Aes.Create())
                {
                    aes.Key = Encoding.UTF8.GetBytes(_cryptKey);
                    aes.IV = Encoding.UTF8.GetBytes(_iv);
                    var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                    using (var memoryStream = new MemoryStream(buffer))
                    {
                        using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                        {
                            using (var streamReader = new StreamReader(cryptoStream))
                            {
                                return streamReader.ReadToEnd();
                            }
                            ;
                        }
                        ;
                    }
                    ;
                }
                ;
            }
            catch
            {
                return "###";
            }
            ;
        }

        public bool IsCryptValue(string value)
        {
            if (value == null)
            {
                return false;
            }
            ;
            return value.StartsWith("$crypt$");
        }

        public string GetDecryptValue(string value)
        {
            if (value == null)
            {
                return "";
            }
            ;
            if (IsCryptValue(value))
            {
                return Decrypt(value.Substring("$crypt$".Length));
            }
            ;
            return value;
        }

        public string GetEncryptValue(string value)
        {
            // A marked value comes back untouched, so repeated calls do not nest encryption, while
            // null still yields a marked ciphertext of the empty string.
            if (IsCryptValue(value))
            {
                return value;
            }
            ;
            if (value == null)
            {
                return "$crypt$" + Encrypt("");
            }
            ;
            return "$crypt$" + Encrypt(value);
        }
    }
}
