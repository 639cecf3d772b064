/*
 * Instance helpers that share no state except the log file name set by SetLogFilename. They cover
 * string trimming and parsing, null and DBNull tests, file and folder chores, hashing, base64, a
 * small log writer, and access to assembly attributes. Calls through GetExecutingAssembly describe
 * the assembly holding this code, not the application that loads it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Globalization;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Norrira.Tools
{
    public class Tools : IDisposable
    {
        /// <summary>
        /// An empty name switches logging off for WriteLog and WriteLogWithoutDate.
        /// </summary>
        private string _logFilename = "";
        public Tools()
        {
        }

        /// <summary>
        /// Keeps only digit characters and parses them together, so "a1b2" gives 12 and "-3.5"
        /// gives 35. No digits, or more than an int holds such as "99999999999", make the parse
        /// fail and return 0. A null argument throws in the loop.
        /// </summary>
        public int GetVal(string stringValue)
        {
            var retVal = 0;
            var buffer = "";
            foreach (var c in stringValue)
            {
                if (char.IsDigit(c))
                {
                    buffer += c;
                }
                ;
            }
            ;
            int.TryParse(buffer, out retVal);
            return retVal;
        }

        /// <summary>
        /// True when the file was deleted, did not exist or the name was blank; false only when
        /// deleting threw.
        /// </summary>
        public bool DeleteFile(string fileName)
        {
            try
            {
                if (fileName != null && fileName.Trim() != "" && File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
                ;
                return true;
            }
            catch
            {
                return false;
            }
            ;
        }

        /// <summary>
        /// True only when this call created the directory; an existing directory or a failure gives
        /// false.
        /// </summary>
        public bool CreateDirectory(string directoryName)
        {
            try
            {
                if (!Directory.Exists(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                    return true;
                }
                ;
            }
            catch
            {
            }
            ;
            return false;
        }

        /// <summary>
        /// Example: "Report?.*" is escaped to "Report\?\.\*" and becomes "^Report.\..*$". So
        /// "report1.txt" matches, while "report12.txt" does not, since ? stands for exactly one
        /// character.
        /// </summary>
        public bool IsEqualWithWildcard(string fullValue, string wildcardValue)
        {
            // Wildcards use * and ? and ignore case; the pattern must match the whole value.
            return Regex.IsMatch(fullValue, "^" + Regex.Escape(wildcardValue).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        public string GetVersion()
        {
            try
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                // Minor is padded to two digits, so version 3.7 gives "v.3.07"; build and revision
                // are left out.
                return "v." + version.Major.ToString() + "." + version.Minor.ToString("00");
            }
            catch
            {
                return "";
            }
            ;
        }

        public string GetCleanFilename(string filename)
        {
            // Dots are removed as well, so "report.v1.txt" becomes "reportv1txt".
            return filename.Replace(".", "").Replace("\\", "").Replace("/", "").Replace("*", "").Replace("?", "").Replace("|", "").Replace("<", "").Replace(">", "").Replace(":", "").Replace(";", "");
        }

        public void SetLogFilename(string logFilename)
        {
            _logFilename = logFilename;
        }

        public void ShowLog()
        {
            // An empty name or missing file makes Process.Start throw, uncaught here.
            Process.Start(new ProcessStartInfo(_logFilename) { UseShellExecute = true });
        }

        public void WriteLog(string message)
        {
            try
            {
                if (_logFilename == "")
                {
                    return;
                }
                ;
                using (var sw = new StreamWriter(_logFilename, true))
                {
                    sw.WriteLine(DateTime.Now.ToString() + " " + message);
                }
                ;
            }
            catch
            {
            }
            ;
        }

        /// <summary>
        /// Unlike WriteLog, nothing here catches, so an IO failure such as a locked file reaches
        /// the caller.
        /// </summary>
        public void WriteLogWithoutDate(string message)
        {
            {
                if (_logFilename == "")
                {
                    return;
                }
                ;
                using (var sw = new StreamWriter(_logFilename, true))
                {
                    sw.WriteLine(message);
                }
                ;
            }
            ;
        }

        /// <summary>
        /// Both null and DBNull.Value count as missing, so a database NULL read into an object
        /// becomes replaceValue; any other value, even an empty string, is returned as is.
        /// </summary>
        public object Nz(object value, object replaceValue)
        {
            if (value == null)
            {
                return replaceValue;
            }
            ;
            if (value == DBNull.Value)
            {
                return replaceValue;
            }
            ;
            return value;
        }

        /// <summary>
        /// Only DBNull is recognized; a null value throws NullReferenceException at GetType,
        /// whereas IsEmpty handles null too.
        /// </summary>
        public bool IsNull(object value)
        {
            if (value.GetType() == typeof(DBNull))
            {
                return true;
            }
            ;
            return false;
        }

        /// <summary>
        /// A string counts as empty after trimming, so " " is empty; other types, such as 0 or an
        /// empty array, never are.
        /// </summary>
        public bool IsEmpty(object value)
        {
            if (value == null)
            {
                return true;
            }
            ;
            if (value.GetType() == typeof(DBNull))
            {
                return true;
            }
            ;
            if (value is string && string.IsNullOrEmpty(value.ToString().Trim()))
            {
                return true;
            }
            ;
            return false;
        }

        /// <summary>
        /// Keeps the first maxLength characters: ("abcdef", 3) gives "abc". A negative length
        /// throws in Substring and a null value throws at Length.
        /// </summary>
        public string CutToMaxLength(string value, int maxLength)
        {
            if (value.Length > maxLength)
            {
                return value.Substring(0, maxLength);
            }
            ;
            return value;
        }

        /// <summary>
        /// Keeps the last Length characters: ("abcdef", 2) gives "ef".
        /// </summary>
        public string CutRight(string value, int Length)
        {
            if (value.Length > Length)
            {
                return value.Substring(value.Length - Length);
            }
            ;
            return value;
        }

        /// <summary>
        /// Gives the same result as CutToMaxLength.
        /// </summary>
        public string CutLeft(string value, int Length)
        {
            if (value.Length > Length)
            {
                return value.Substring(0, Length);
            }
            ;
            return value;
        }

        /// <summary>
        /// Hashes the file as a stream, so it is not loaded whole, and returns 32 uppercase hex
        /// digits without dashes.
        /// </summary>
        public string GetMD5Hash(string filename)
        {
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(filename))
                {
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "");
                }
                ;
            }
            ;
        }

        public string GetBase64fromFile(string filename)
        {
            return Convert.ToBase64String(File.ReadAllBytes(filename));
        }

        public string GetBase64FromString(string value)
        {
            // Null or empty input gives "" instead of an exception.
            return value == null || value.Length == 0 ? string.Empty : Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(value));
        }

        public string GetStringFromBase64(string value)
        {
            if (value == null || value.Length == 0)
            {
                return string.Empty;
            }
            ;
            // Throws FormatException when the text is not valid base64; the bytes are always read
            // as UTF-8.
            var byteArray = Convert.FromBase64String(value);
            return System.Text.Encoding.UTF8.GetString(byteArray);
        }

        public string GetMD5HashFromString(string value)
        {
            if (value == null || value.Length == 0)
            {
                return string.Empty;
            }
            ;
            // Same hex format as GetMD5Hash, computed over the string's Encoding.Default bytes.
            var md5 = new MD5CryptoServiceProvider();
            var buffer = System.Text.Encoding.Default.GetBytes(value);
            return BitConverter.ToString(md5.ComputeHash(buffer)).Replace("-", "");
        }

        public byte[] StringToByteArray(string str)
        {
            // ASCII has no code above 127, so each such character becomes "?": "ä" gives the
            // single byte 63.
            return new System.Text.ASCIIEncoding().GetBytes(str);
        }

        public string ByteArrayToString(byte[] arr)
        {
            return new System.Text.ASCIIEncoding().GetString(arr);
        }

        public string GetCurrentPath()
        {
            return Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName;
        }

        public string GetCurrentExe()
        {
            return Assembly.GetExecutingAssembly().Location;
        }

        public string GetBasePath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase).Substring(6);
        }

        /// <summary>
        /// Nothing is held that needs releasing; the pattern only lets Tools be used in using
        /// blocks.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
            }
            ;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #region Assembly Attribute Accessors

        /// <summary>
        /// The fallback for a missing or empty Title takes the CodeBase file name without
        /// extension, so ".../Norrira.Tools.dll" gives "Norrira.Tools".
        /// </summary>
        public string AssemblyTitle
        {
            get
            {
                // Get all Title attributes on this assembly
                var attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                // If there is at least one Title attribute
                if (attributes.Length > 0)
                {
                    // Select the first one
                    var titleAttribute = (AssemblyTitleAttribute)attributes[0];
                    // If it is not an empty string, return it
                    if (titleAttribute.Title != "")
                    {
                        return titleAttribute.Title;
                    }
                    ;
                }
                ;
                // If there was no Title attribute, or if the Title attribute was the empty string, return the .exe name
                return Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
            }
        }

        public string AssemblyVersion
        {
            get
            {
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        public string AssemblyDescription
        {
            get
            {
                // Get all Description attributes on this assembly
                var attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
                // If there aren't any Description attributes, return an empty string
                if (attributes.Length == 0)
                {
                    return "";
                }
                ;
                // If there is a Description attribute, return its value
                return ((AssemblyDescriptionAttribute)attributes[0]).Description;
            }
        }

        public string AssemblyProduct
        {
            get
            {
                // Get all Product attributes on this assembly
                var attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                // If there aren't any Product attributes, return an empty string
                if (attributes.Length == 0)
                {
                    return "";
                }
                ;
                // If there is a Product attribute, return its value
                return ((AssemblyProductAttribute)attributes[0]).Product;
            }
        }

        public string AssemblyCopyright
        {
            get
            {
                // Get all Copyright attributes on this assembly
                var attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
                // If there aren't any Copyright attributes, return an empty string
                if (attributes.Length == 0)
                {
                    return "";
                }
                ;
                // If there is a Copyright attribute, return its value
                return ((AssemblyCopyrightAttribute)attributes[0]).Copyright;
            }
        }

        public string AssemblyCompany
        {
            get
            {
                // Get all Company attributes on this assembly
                var attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
                // If there aren't any Company attributes, return an empty string
                if (attributes.Length == 0)
                {
                    return "";
                }
                ;
                // If there is a Company attribute, return its value
                return ((AssemblyCompanyAttribute)attributes[0]).Company;
            }
        }
        #endregion
        /// <summary>
        /// An empty string gives 0, null throws at Replace, and the method never returns null.
        /// Since dots become commas, a thousands dot is read as a decimal mark: "1.234" becomes
        /// 1.234 and returns 1, and "3,5" rounds to 4, the even neighbour. Non-numeric text throws
        /// FormatException, and values beyond the int range throw OverflowException at the cast.
        /// </summary>
        public int? ConvertToNumber(string value)
        {
            if (value == string.Empty)
            {
                return 0;
            }
            ;
            // Dots become commas and the parse takes the comma as the decimal mark, so "2.5"
            // becomes "2,5" and rounds to 2 with banker's rounding.
            return (int)Math.Round(decimal.Parse(value.Replace(".", ","), NumberStyles.Number, CultureInfo.GetCultureInfo("de-DE")));
        }
    }
}
