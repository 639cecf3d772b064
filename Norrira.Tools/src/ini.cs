/*
 * Parses an INI file into in-memory sections of key/value pairs, lets callers read and change
 * them, and writes everything back with Save. Load files keys that come before the first header
 * under the section "". It keeps comment and blank lines as pseudo-keys starting with ";" so Save
 * writes them back in place; GetKeys and GetSections hide these and the "" section. Nothing
 * reaches the file until Save, which overwrites it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Norrira.Tools
{
    public class Ini : IDisposable
    {
        private string file;

        /// <summary>
        /// Section names compare case-insensitively. Keys do too in sections built by Load, but
        /// sections added by WriteValue use the default case-sensitive comparer.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> ini = new Dictionary<string, Dictionary<string, string>>(StringComparer.InvariantCultureIgnoreCase);

        public Ini(string file)
        {
            this.file = file;
            if (!File.Exists(file))
            {
                return;
            }
            ;
            Load();
        }

        public void Load()
        {
            var src = File.ReadAllText(file);
            var section = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            ini[""] = section;
            // Trimming each line drops a trailing "\r". In an LF file a blank line is an empty
            // entry that is removed, while in a CRLF file it is "\r", kept and stored as an empty
            // comment. The index counts the remaining entries, which keeps each comment key
            // unique.
            foreach (var line in src.Split(["\n"], StringSplitOptions.RemoveEmptyEntries).Select((t, i) => new
            {
                text = t.Trim(),
                idx = i
            }))
            {
                {
                    var l = line.text;
                    if (l.StartsWith(";") || string.IsNullOrWhiteSpace(l))
                    {
                        section.Add(";" + line.idx.ToString(), l);
                    }
                    else if (l.StartsWith("[") && l.EndsWith("]"))
                    {
                        // A repeated header creates a fresh dictionary that replaces the earlier
                        // section, so keys read under the first occurrence are lost.
                        section = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
                        ini[l.Substring(1, l.Length - 2)] = section;
                    }
                    else
                    {
                        {
                            var idx = l.IndexOf("=");
                            if (idx == -1)
                            {
                                section[l] = "";
                            }
                            else
                            {
                                // Only the first "=" splits, so "a=b=c" gives key "a" and value
                                // "b=c"; spaces around the "=" are dropped, and a duplicate key
                                // keeps the last value.
                                section[l.Substring(0, idx).Trim()] = l.Substring(idx + 1).Trim();
                            }
                        }
                        ;
                    }
                    ;
                }
                ;
            }
            ;
        }

        public string GetValue(string key)
        {
            return GetValue(key, "", "");
        }

        public string GetValue(string key, string section)
        {
            return GetValue(key, section, "");
        }

        public string GetValue(string key, string section, string @default)
        {
            // Key comes first, then section; a missing section or key returns @default.
            if (!ini.ContainsKey(section))
            {
                return @default;
            }
            ;
            if (!ini[section].ContainsKey(key))
            {
                return @default;
            }
            ;
            return ini[section][key];
        }

        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var section in ini)
            {
                if (section.Key != "")
                {
                    sb.AppendFormat("[{0}]", section.Key);
                    sb.AppendLine();
                }
                foreach (var pair in section.Value)
                {
                    if (pair.Key.StartsWith(";") == true)
                    {
                        // commentary
                        sb.Append(pair.Value);
                        sb.AppendLine();
                    }
                    else
                    {
                        sb.AppendFormat("{0}={1}", pair.Key, pair.Value);
                        sb.AppendLine();
                    }
                    ;
                }
                // After each section a line break is added unless the text already ends in a blank
                // line. With "\r\n" endings, "[a]" with "x=1" ends in "x=1\r\n", so one more break
                // follows. If the section's last entry was a kept blank line, the text already
                // ends "\r\n\r\n" and nothing is added, so load-save cycles do not grow the gap.
                if (endWithCRLF(sb) == false)
                {
                    sb.AppendLine();
                }
                ;
            }
            ;
            File.WriteAllText(@file, sb.ToString());
        }

        private bool endWithCRLF(StringBuilder sb)
        {
            if (sb.Length < 2)
            {
                return false;
            }
            ;
            // With two or three characters only one "\r\n" is checked. This covers an empty ""
            // section written first: its single break is read back by Load as a blank comment,
            // which then suffices on the next Save.
            if (sb.Length < 4)
            {
                return sb[sb.Length - 2] == '\r' && sb[sb.Length - 1] == '\n';
            }
            else
            {
                return sb[sb.Length - 4] == '\r' && sb[sb.Length - 3] == '\n' && sb[sb.Length - 2] == '\r' && sb[sb.Length - 1] == '\n';
            }
            ;
        }

        public void WriteValue(string key, string value)
        {
            WriteValue(key, "", value);
        }

        public void WriteValue(string key, string section, string value)
        {
            Dictionary<string, string> pairs;
            if (!ini.ContainsKey(section))
            {
                pairs = new Dictionary<string, string>();
                ini.Add(section, pairs);
            }
            else
            {
                pairs = ini[section];
            }
            ;
            pairs[key] = value;
        }

        public string[] GetKeys(string section)
        {
            if (!ini.ContainsKey(section))
            {
                return [];
            }
            ;
            return ini[section].Keys.Where(t => !t.StartsWith(";")).ToArray();
        }

        public string[] GetSections()
        {
            return ini.Keys.Where(t => t != "").ToArray();
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (ini != null)
                {
                    ini.Clear();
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
