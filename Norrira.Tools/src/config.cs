/*
 * A thin layer over Ini that reads and writes settings by section and title, turning every Ini
 * exception into a fallback value. IniRead swaps the arguments into Ini's key-then-section order,
 * and the typed readers build on it. With the parameterless constructor no Ini exists, so reads
 * give "" or the default and writes and saves do nothing.
 */
using System;

namespace Norrira.Tools
{
    public class Config : IDisposable
    {
        private Ini _ini;
        private readonly string _fileName = "";

        private Tools _tools = new Tools();

        public Config(string fileName)
        {
            _fileName = fileName;
            _ini = new Ini(fileName);
        }

        public Config()
        {
        }

        public bool IniReadBool(string section, string title, bool defaultValue)
        {
            {
                // A missing key comes back as "" and yields defaultValue. Any other text, after
                // trimming and lowercasing, is true only for the listed tokens, so " Yes " is true
                // while "false", "0" or "on" are false.
                var val = IniRead(section, title, "").ToLower().Trim();
                if (val == "")
                {
                    return defaultValue;
                }
                else
                {
                    if (val == "1" || val == "true" || val == "x" || val == "y" || val == "yes" || val == "ja")
                    {
                        return true;
                    }
                }
                ;
            }
            ;
            return false;
        }

        public int IniReadInt(string section, string title, int defaultValue)
        {
            var value = defaultValue;
            try
            {
                // A missing key gives "", which Convert.ToInt32 rejects, so the default survives.
                // "12" gives 12, while "abc" or a number beyond the Int32 range also keeps the
                // default.
                value = Convert.ToInt32(IniRead(section, title, ""));
            }
            catch
            {
            }
            ;
            return value;
        }

        public string IniRead(string section, string title, string defaultValue)
        {
            try
            {
                // On failure this returns "", not defaultValue.
                return _ini.GetValue(title, section, defaultValue);
            }
            catch
            {
                return "";
            }
            ;
        }

        public void IniWrite(string section, string title, string value)
        {
            try
            {
                _ini.WriteValue(title, section, value);
            }
            catch
            {
            }
            ;
        }

        public void SaveIni()
        {
            try
            {
                _ini.Save();
            }
            catch (Exception)
            {
            }
            ;
        }

        public string[] GetSections()
        {
            try
            {
                return _ini.GetSections();
            }
            catch
            {
                return [];
            }
            ;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_ini != null)
                {
                    _ini.Dispose();
                }
            }
            ;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
