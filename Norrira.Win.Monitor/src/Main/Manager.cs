/*
 * Creates and owns the shared services and passes itself to them, so each component reaches the
 * others through its properties. The construction order matters. MyConfig needs Tools for the INI
 * path, and EncodeDecode needs the UserSuffix that MyConfig sets in its constructor. ReadConfig
 * runs only after EncodeDecode and LogManager exist, because it decrypts the password and writes
 * log entries. InlookApiManager comes after ReadConfig because it copies WebApiUrl.
 */
using Norrira.Tools;
using System.IO;

namespace Norrira.Win.Monitor.Main
{
    public class Manager
    {
        private DateTime _lastRun = new(1900, 1, 1);

        private MyConfig _myConfig;
        private Tools.Tools _tools;
        private EncodeDecode _encodeDecode;
        private LogManager _logManager;
        private Monitoring _monitoring;
        private WebHookManager _webHookManager;
        private InlookApiManager _apiManager;

        public Manager()
        {
            _tools = new Tools.Tools();
            _myConfig = new MyConfig(this);
            _encodeDecode = new EncodeDecode(_myConfig.UserSuffix);
            _logManager = new LogManager();
            _myConfig.ReadConfig();
            _monitoring = new Monitoring();
            _webHookManager = new WebHookManager(this);

            _apiManager = new InlookApiManager(this);
            WriteStartupLog();
        }

        public InlookApiManager ApiManager => _apiManager;

        public EncodeDecode EncodeDecode => _encodeDecode;

        public WebHookManager WebHookManager => _webHookManager;

        public MyConfig MyConfig
        {
            get
            {
                return _myConfig;
            }
        }

        public Tools.Tools Tools
        {
            get
            {
                return _tools;
            }
        }

        public LogManager LogManager
        {
            get
            {
                return _logManager;
            }
        }

        public Monitoring Monitoring
        {
            get
            {
                return _monitoring;
            }
        }

        private void WriteStartupLog()
        {
            try
            {
                // Falls back to unbekannt when the assembly carries no version.
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unbekannt";
                var iniPath = Path.Combine(_tools.GetCurrentPath(), "Norrira.ini");
                _logManager.WriteInfo($"Norrira Monitor startet (Version {version}).");
                _logManager.WriteInfo($"Log-Datei: {_logManager.CurrentLogFile}");
                _logManager.WriteInfo($"Konfiguration: {iniPath}");
                _logManager.WriteInfo($"Benutzer: {_myConfig.UserSuffix}");
                _logManager.WriteInfo($"INI-Abschnitt: [{_myConfig.UserSection}]");
                // Credentials appear in the log only as ja or nein through HasValue, so this line
                // writes no client id, user name or password.
                _logManager.WriteInfo($"Einstellungen: WebApiUrl={_myConfig.WebApiUrl}, WebSiteUrl={_myConfig.WebSiteUrl}, WithRefresh={_myConfig.WithRefresh}, ClientId gesetzt={HasValue(_myConfig.ClientId)}, Benutzer gesetzt={HasValue(_myConfig.UserName)}, Passwort gesetzt={HasValue(_myConfig.Password)}");
            }
            catch
            {
                // Startup diagnostics must never prevent the tray icon from appearing.
            }
        }

        /// <summary>
        /// Returns nein for null, empty or whitespace-only input and ja otherwise.
        /// </summary>
        private static string HasValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "nein" : "ja";
        }
    }
}
