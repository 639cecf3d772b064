/*
 * Appends timestamped lines to a daily text log in a "logs" folder beside the executing assembly.
 * Init fixes the file name from the date of the call plus an optional suffix, so a process running
 * past midnight keeps writing to the earlier day's file until Init runs again. Init also removes
 * logs older than seven days. File errors in Init and WriteLog are swallowed.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Mail;

namespace Norrira.Tools
{
    public class LogManager
    {
        private string _logPath;
        private string _logFile;
        private string _mainLogFile;

        public LogManager()
        {
            _logFile = "";
            Init();
        }

        public string CurrentLogFile
        {
            get
            {
                return _logFile;
            }
        }

        private string GetCurrentPath()
        {
            return Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName;
        }

        public void Init()
        {
            Init("");
        }

        public void Init(string suffix)
        {
            try
            {
                _logPath = Path.Combine(GetCurrentPath(), "logs");
                try
                {
                    if (!Directory.Exists(_logPath))
                    {
                        Directory.CreateDirectory(_logPath);
                    }
                }
                catch
                {
                }
                ;
                // The name is "log_", the date as yyyy-MM-dd, the suffix and ".txt". Init("_sync")
                // yields a name ending "_sync.txt", which the log_*.txt pattern in DeleteOldLogs
                // still matches.
                _mainLogFile = Path.Combine(_logPath, "log_" + DateTime.Now.ToString("yyyy-MM-dd") + suffix + ".txt");
                ResetLogFileName();
                DeleteOldLogs();
            }
            catch
            {
            }
            ;
        }

        public string GetErrorMessage(System.Exception ex)
        {
            if (ex == null)
            {
                return "";
            }
            ;
            var ret = ex.Message;
            if (ex.InnerException != null)
            {
                // Only the direct inner exception is added, but its ToString carries its type,
                // stack trace and any deeper inner exceptions.
                ret += " [" + ex.InnerException.ToString() + "]";
            }
            ;
            return ret;
        }

        public void ResetLogFileName()
        {
            _logFile = _mainLogFile;
        }

        public void OpenLog()
        {
            // The shell opens the file with its associated program; a missing file or empty name
            // makes Process.Start throw, and nothing here catches it.
            Process.Start(new ProcessStartInfo(_logFile) { UseShellExecute = true });
        }

        private void DeleteOldLogs()
        {
            try
            {
                var fileList = Directory.GetFiles(_logPath, "log_*.txt");
                foreach (var filename in fileList)
                {
                    try
                    {
                        var fi = new FileInfo(filename);
                        // Age is judged by last write time, so a file still being appended to is
                        // kept whatever date its name holds.
                        if (fi.LastWriteTime < DateTime.Now.AddDays(-7))
                        {
                            fi.Delete();
                        }
                    }
                    catch
                    {
                    }
                    ;
                }
                ;
            }
            catch
            {
            }
            ;
        }

        public void WriteInfo(string message)
        {
            WriteLog("[INFO] " + message);
        }

        public void WriteError(string message)
        {
            WriteLog("[####] " + message);
        }

        public void WriteError(List<string> messages)
        {
            if (messages == null || messages.Count == 0)
            {
                return;
            }
            ;
            foreach (var message in messages)
            {
                WriteLog("[####] " + message);
            }
            ;
        }

        private void WriteLog(string message)
        {
            try
            {
                // The file is opened and closed for each line. If Init failed, _logFile is "" and
                // this constructor throws into the empty catch.
                using (var sw = new StreamWriter(_logFile, true))
                {
                    sw.WriteLine(DateTime.Now.ToString() + " " + message);
                }
                ;
            }
            catch (Exception)
            {
            }
            ;
        }
    }
}
