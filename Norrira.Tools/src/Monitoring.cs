/*
 * Signals process state to outside watchers through two empty flag files, alive.mon and error.mon,
 * in the Logs folder beside the executing assembly. Each setter creates or truncates its file and
 * each reset deletes it. Every file error is swallowed, so if the Logs folder is missing (nothing
 * here creates it), the flags are silently not written.
 */
using System.Reflection;
using System.IO;

namespace Norrira.Tools
{
    public class Monitoring
    {
        private string _fileNameAlive;
        private string _fileNameError;
        public Monitoring()
        {
            _fileNameAlive = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName + "\\Logs\\alive.mon";
            _fileNameError = Directory.GetParent(Assembly.GetExecutingAssembly().Location).FullName + "\\Logs\\error.mon";
        }

        /// <summary>
        ///     Schreibt IamAlive Flag ins Filesystem.
        /// </summary>
        public void IamAlive()
        {
            try
            {
                // Dispose runs at once so the handle opened by File.Create is released and another
                // process can read or delete the flag.
                File.Create(_fileNameAlive).Dispose();
            }
            catch
            {
            }
            ;
        }

        /// <summary>
        ///     Entfernt IamAlive Flag vom Filesystem.
        /// </summary>
        public void ResetIamAlive()
        {
            try
            {
                if (File.Exists(_fileNameAlive))
                {
                    File.Delete(_fileNameAlive);
                }
            }
            catch
            {
            }
            ;
        }

        /// <summary>
        ///     Schreibt ErrorOccured Flag ins Filesystem.
        /// </summary>
        public void ErrorOccured()
        {
            try
            {
                File.Create(_fileNameError).Dispose();
            }
            catch
            {
            }
            ;
        }

        /// <summary>
        ///     Entfernt ErrorOccured Flag vom Filesystem.
        /// </summary>
        public void ResetErrorOccured()
        {
            try
            {
                if (File.Exists(_fileNameError))
                {
                    File.Delete(_fileNameError);
                }
            }
            catch
            {
            }
            ;
        }
    }
}
