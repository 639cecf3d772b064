/*
 * Holds the monitor's settings in Norrira.ini under the path from Tools.GetCurrentPath. Shared
 * URLs live in [Config], and per-user values live in a section named User_ plus domain and user
 * name. ReadConfig loads both, fills empty user values from the installer section, logs section
 * diagnostics, normalises the website URL and fills missing WebSocket settings, writing every
 * change back. Passwords are stored encrypted through EncodeDecode: a plain stored value is
 * encrypted on read, and one that cannot be decrypted for the current user counts as empty.
 */
using Norrira.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Norrira.Tools;

namespace Norrira.Win.Monitor.Main
{
    public class MyConfig
    {
        readonly private string _iniPath;
        private Manager _manager;
        private Norrira.Tools.Config _config;

        public bool WithLog { get; set; } = true;
        public int IntervalInMinutes { get; set; } = 60;
        public int IntervalInSeconds { get; set; } = 5;
        public bool WithDetailLog { get; set; }
        public string? ClientId { get; set; }
        public string? WebSiteUrl { get; set; }
        public string? WebApiUrl { get; set; }
        public string? MonitorReleaseUrl { get; set; }
        public string? UserName { get; set; }
        public string? Password { get; set; }
        public string AddOnName { get; set; } = "Norrira";
        public string? UserSuffix { get; set; }
        public Token? Token { get; set; }
        public string? TokenString { get; set; }
        /// <summary>
        /// Sollen neue Vorgänge automatisch geladen (Refresh) werden?
        /// </summary>
        public bool WithRefresh { get; set; }
        /// <summary>
        /// Echtzeitsignal über WebSocket nutzen?
        /// </summary>
        public bool WithWebSocket { get; set; } = true;
        public string? WebSocketUrl { get; set; }
        public string? WebSocketSecret { get; set; }
        public string UserSection => "User_" + UserSuffix;
        public string IniPath => _iniPath;
        /// <summary>
        /// Holds every section name starting with User_, ignoring case, sorted; it is filled by
        /// ReadConfig and empty before that.
        /// </summary>
        public IReadOnlyList<string> UserSections { get; private set; } = Array.Empty<string>();

        //******************************************************************************
        public MyConfig(Manager manager)
        {
            _manager = manager;

            _iniPath = Path.Combine(_manager.Tools.GetCurrentPath(), "Norrira.ini");
            _config = new Config(_iniPath);

            // Gives each Windows account its own section and is passed to EncodeDecode by Manager,
            // so stored passwords are encrypted for this account.
            UserSuffix = Environment.UserDomainName + @"\" + Environment.UserName;
        }

//******************************************************************************
        public void ReadConfig()
        {
            // URLs come from the shared [Config] section and so are the same for every user, while
            // the values below come from the user's own section.
            WebApiUrl = _config.IniRead("Config", "WebApiUrl", "https://norrira.example/norriraapi/Norrira/Api/v1/");
            WebSiteUrl = _config.IniRead("Config", "WebSiteUrl", "https://norrira.example/norriraqueue/queue-lite/");
            MonitorReleaseUrl = _config.IniRead("Config", "MonitorReleaseUrl", "https://norrira.example/NorriraWeb/download/monitor-release");

            ClientId = _config.IniRead(UserSection, "ClientId", "");
            UserName = _config.IniRead(UserSection, "UserName", "");
            Password = GetCryptSetting(UserSection, "Password", "");
            WithRefresh = _config.IniReadBool(UserSection, "WithRefresh", true);
            WithWebSocket = _config.IniReadBool(UserSection, "WithWebSocket", true);
            WebSocketUrl = _config.IniRead(UserSection, "WebSocketUrl", "");
            WebSocketSecret = _config.IniRead(UserSection, "WebSocketSecret", "");
            // Runs after the user reads so it fills only values that are still empty. It runs
            // before the diagnostics so their completeness check already sees installer values.
            ApplyInstallerDefaultsIfNeeded();
            LogUserSectionDiagnostics();

            // Set by every step below that writes a value, so one SaveIni at the end persists
            // them all.
            var configChanged = false;
            // Rewrites an older address and saves it; for example, a path ending in
            // /norriraqueue/queue becomes /norriraqueue/queue-lite/.
            var normalizedWebSiteUrl = NormalizeQueueLiteUrl(WebSiteUrl);
            if (!string.Equals(normalizedWebSiteUrl, WebSiteUrl, StringComparison.Ordinal))
            {
                WebSiteUrl = normalizedWebSiteUrl;
                _config.IniWrite("Config", "WebSiteUrl", WebSiteUrl);
                configChanged = true;
            }

            // The slash goes at the end of the path, before a query the normalisation kept.
            if (!string.IsNullOrWhiteSpace(WebSiteUrl) && !WebSiteUrl.Split('?')[0].EndsWith("/"))
            {
                WebSiteUrl = WebSiteUrl.Insert(WebSiteUrl.Split('?')[0].Length, "/");
                _config.IniWrite("Config", "WebSiteUrl", WebSiteUrl);
                configChanged = true;
            }

            // Ältere Tests haben norriraweb gespeichert. Der WebSocket-Endpunkt liegt aber am Root-Proxy /ws.
            if (string.IsNullOrWhiteSpace(WebSocketUrl) || WebSocketUrl.IndexOf("/NorriraWeb/ws/monitor", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                WebSocketUrl = "wss://norrira.example/ws/monitor";
                _config.IniWrite(UserSection, "WebSocketUrl", WebSocketUrl);
                configChanged = true;
            }
            // An empty secret is replaced by a fixed default and saved to the user's section, so
            // later reads find a value.
            if (string.IsNullOrWhiteSpace(WebSocketSecret))
            {
                WebSocketSecret = "YOUR_WEBSOCKET_SECRET";
                _config.IniWrite(UserSection, "WebSocketSecret", WebSocketSecret);
                configChanged = true;
            }


            if (!string.IsNullOrWhiteSpace(Password))
            {
                // Checks the raw stored text rather than Password, which already holds plain text,
                // and rewrites only an unencrypted stored value.
                if (!_manager.EncodeDecode.IsCryptValue(_config.IniRead(UserSection, "Password", "")))
                {
                    _config.IniWrite(UserSection, "Password", _manager.EncodeDecode.GetEncryptValue(Password));
                    configChanged = true;
                }
            }


            if (configChanged)
                _config.SaveIni();
        }

//******************************************************************************
        public void WriteConfig()
        {
            // Writes only the credentials; URL and WebSocket values keep what ReadConfig stored,
            // and the password is encrypted before it is written.
            _config.IniWrite(UserSection, "ClientId", ClientId);
            _config.IniWrite(UserSection, "UserName", UserName);
            _config.IniWrite(UserSection, "Password", _manager.EncodeDecode.GetEncryptValue(Password));
            _config.SaveIni();
        }

        //******************************************************************************
        private string GetCryptSetting(string section, string title, string defaultValue)
        {
            // Always returns plain text. Empty input gives an empty string, an encrypted value is
            // decrypted, and a plain value is returned as is after being stored encrypted.
            var value = _config.IniRead(section, title, defaultValue);
            if (string.IsNullOrWhiteSpace(value))
                return "";

            if (_manager.EncodeDecode.IsCryptValue(value))
            {
                var decrypted = _manager.EncodeDecode.GetDecryptValue(value);
                // A decryption result of ### counts as failure and yields an empty password.
                // ApplyInstallerDefaultsIfNeeded and the diagnostics then treat that password as
                // missing.
                if (decrypted == "###")
                {
                    // Passwörter sind pro Windows-Benutzer abgeleitet. Wenn der Monitor unter einem
                    // anderen Benutzerkonto startet, keinen verschlüsselten Rohtext anzeigen/senden.
                    _manager.LogManager?.WriteError($"{section}.{title}: verschlüsselter Wert kann für Windows-Benutzer '{UserSuffix}' nicht entschlüsselt werden. Passwort bitte im Login-Dialog neu eingeben und speichern.");
                    return "";
                }

                return decrypted;
            }

            // Migrates a plain value: it is encrypted in the file and saved at once, while the
            // caller still gets the plain text.
            _config.IniWrite(section, title, _manager.EncodeDecode.GetEncryptValue(value));
            _config.SaveIni();
            return value;
        }

        /// <summary>
        /// Fills UserSections and logs how the user sections relate to the active one; it changes
        /// no other setting.
        /// </summary>
        private void LogUserSectionDiagnostics()
        {
            UserSections = _config.GetSections()
                .Where(section => section.StartsWith("User_", StringComparison.OrdinalIgnoreCase))
                .OrderBy(section => section, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var hasActiveSection = UserSections.Any(section => string.Equals(section, UserSection, StringComparison.OrdinalIgnoreCase));
            if (!hasActiveSection)
            {
                _manager.LogManager?.WriteError($"Aktiver INI-Abschnitt [{UserSection}] fehlt. Setup/Start wurde vermutlich unter einem anderen Windows-Benutzer ausgeführt.");
            }

            var otherSections = UserSections
                .Where(section => !string.Equals(section, UserSection, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (otherSections.Count > 0)
            {
                _manager.LogManager?.WriteInfo("Weitere Benutzerabschnitte in der INI gefunden: " + string.Join(", ", otherSections));
            }

            // Incomplete credentials are reported only when other user sections exist; a lone
            // section with gaps logs at most the missing-section error above.
            if (string.IsNullOrWhiteSpace(ClientId) || string.IsNullOrWhiteSpace(UserName) || string.IsNullOrWhiteSpace(Password))
            {
                // Im aktiven Abschnitt darf nichts aus anderen Abschnitten ersetzt werden.
                if (otherSections.Count > 0)
                {
                    _manager.LogManager?.WriteError($"Zugangsdaten im aktiven Abschnitt [{UserSection}] sind unvollständig. Bitte Monitor als Zielbenutzer starten und Zugangsdaten im Login-Dialog speichern.");
                }
            }
        }

        private void ApplyInstallerDefaultsIfNeeded()
        {
            // Der Installer legt die gleichen Vorgaben zusätzlich unter [User_Installer] ab.
            // Nur wenn der aktive Benutzerabschnitt noch leer ist, setzen wir diese Vorgaben.
            var clientIdEmpty = string.IsNullOrWhiteSpace(ClientId);
            var userNameEmpty = string.IsNullOrWhiteSpace(UserName);
            var passwordEmpty = string.IsNullOrWhiteSpace(Password);

            // The early return looks only at the three credentials, so when all are set, missing
            // WebSocket or refresh values are not copied from the installer section either.
            if (!clientIdEmpty && !userNameEmpty && !passwordEmpty)
                return;

            var changed = false;
            const string installerSection = "User_Installer";

            // Each credential is taken independently, so a section holding only a user name still
            // receives the installer client id and password.
            if (clientIdEmpty)
            {
                var installerClientId = _config.IniRead(installerSection, "ClientId", "");
                if (!string.IsNullOrWhiteSpace(installerClientId))
                {
                    ClientId = installerClientId;
                    _config.IniWrite(UserSection, "ClientId", installerClientId);
                    changed = true;
                }
            }

            if (userNameEmpty)
            {
                var installerUserName = _config.IniRead(installerSection, "UserName", "");
                if (!string.IsNullOrWhiteSpace(installerUserName))
                {
                    UserName = installerUserName;
                    _config.IniWrite(UserSection, "UserName", installerUserName);
                    changed = true;
                }
            }

            if (passwordEmpty)
            {
                // ReadInstallerPassword returns plain text, which is encrypted again for the
                // user's section so the stored copy uses this account's key.
                var installerPassword = ReadInstallerPassword(installerSection);
                if (!string.IsNullOrWhiteSpace(installerPassword))
                {
                    Password = installerPassword;
                    _config.IniWrite(UserSection, "Password", _manager.EncodeDecode.GetEncryptValue(installerPassword));
                    changed = true;
                }
            }

            // Null means nothing was copied, so the property and the changed flag are updated only
            // on an actual copy.
            var installerWebSocketUrl = CopyInstallerSettingIfMissing(installerSection, "WebSocketUrl", WebSocketUrl);
            if (installerWebSocketUrl != null)
            {
                WebSocketUrl = installerWebSocketUrl;
                changed = true;
            }

            var installerWebSocketSecret = CopyInstallerSettingIfMissing(installerSection, "WebSocketSecret", WebSocketSecret);
            if (installerWebSocketSecret != null)
            {
                WebSocketSecret = installerWebSocketSecret;
                changed = true;
            }

            // Checked against the raw INI text rather than WithRefresh, because ReadConfig has
            // already replaced a missing entry with its default true.
            var installerWithRefresh = CopyInstallerBoolIfMissing(installerSection, "WithRefresh", WithRefresh);
            if (installerWithRefresh.HasValue)
            {
                WithRefresh = installerWithRefresh.Value;
                changed = true;
            }

            var installerWithWebSocket = CopyInstallerBoolIfMissing(installerSection, "WithWebSocket", WithWebSocket);
            if (installerWithWebSocket.HasValue)
            {
                WithWebSocket = installerWithWebSocket.Value;
                changed = true;
            }

            // One save covers all writes above; when no installer value was taken, nothing is
            // saved or logged.
            if (changed)
            {
                _config.SaveIni();
                _manager.LogManager?.WriteInfo($"Installer-Vorgaben aus [{installerSection}] in aktiven Abschnitt [{UserSection}] übernommen.");
            }
        }

        /// <summary>
        /// Returns the installer password as plain text: empty when missing or when ### shows it
        /// cannot be decrypted for this user, and unchanged when stored unencrypted. Unlike
        /// GetCryptSetting, it never rewrites the installer section.
        /// </summary>
        private string ReadInstallerPassword(string installerSection)
        {
            var value = _config.IniRead(installerSection, "Password", "");
            if (string.IsNullOrWhiteSpace(value))
                return "";

            if (!_manager.EncodeDecode.IsCryptValue(value))
                return value;

            var decrypted = _manager.EncodeDecode.GetDecryptValue(value);
            if (decrypted == "###")
            {
                _manager.LogManager?.WriteError($"[{installerSection}].Password ist verschlüsselt, aber nicht für Windows-Benutzer '{UserSuffix}' entschlüsselbar. Passwort bitte im Login-Dialog neu speichern.");
                return "";
            }

            return decrypted;
        }

        /// <summary>
        /// Returns the copied value, or null when the current value is set or the installer has
        /// none. The copy is written to the user's section but not saved here.
        /// </summary>
        private string? CopyInstallerSettingIfMissing(string installerSection, string key, string? currentValue)
        {
            if (!string.IsNullOrWhiteSpace(currentValue))
                return null;

            var value = _config.IniRead(installerSection, key, "");
            if (string.IsNullOrWhiteSpace(value))
                return null;

            _config.IniWrite(UserSection, key, value);
            return value;
        }

        /// <summary>
        /// Null means the user section already has the key or the installer lacks it. Otherwise the
        /// installer value is parsed with currentValue as fallback and written back as lowercase
        /// true or false.
        /// </summary>
        private bool? CopyInstallerBoolIfMissing(string installerSection, string key, bool currentValue)
        {
            if (!string.IsNullOrWhiteSpace(_config.IniRead(UserSection, key, "")))
                return null;

            if (string.IsNullOrWhiteSpace(_config.IniRead(installerSection, key, "")))
                return null;

            var value = _config.IniReadBool(installerSection, key, currentValue);
            _config.IniWrite(UserSection, key, value ? "true" : "false");
            return value;
        }

        /// <summary>
        /// Konvertiert eine ältere queue-Adresse in die aktuelle queue-lite-Adresse.
        /// Beispiel: http://localhost:1961/queue -> http://localhost:1961/queue-lite/
        /// </summary>
        private static string NormalizeQueueLiteUrl(string? webSiteUrl)
        {
            if (string.IsNullOrWhiteSpace(webSiteUrl))
                return webSiteUrl;

            var raw = webSiteUrl.Trim();
            var query = "";
            // The query is split off first and appended to every result, so a trailing ?a=1
            // survives the rewrite.
            var queryIndex = raw.IndexOf("?", StringComparison.Ordinal);
            if (queryIndex >= 0)
            {
                query = raw.Substring(queryIndex);
                raw = raw.Substring(0, queryIndex);
            }

            if (Uri.TryCreate(raw, UriKind.Absolute, out var uri))
            {
                var path = uri.AbsolutePath.TrimEnd('/');
                var pathLower = path.ToLowerInvariant();
                // A known web shell page maps to the fixed queue-lite path on the same host and
                // drops its own path; for example, /norriraweb/login becomes
                // /norriraqueue/queue-lite/.
                if (IsNorriraWebShellPath(pathLower))
                {
                    return $"{uri.Scheme}://{uri.Authority}/norriraqueue/queue-lite/{query}";
                }
                if (pathLower.EndsWith("/norriraqueue/queue", StringComparison.OrdinalIgnoreCase)
                    || pathLower.EndsWith("/norriraqueueprod/queue", StringComparison.OrdinalIgnoreCase))
                {
                    // Cuts the final /queue and keeps the prefix, so /norriraqueue/queue gives
                    // /norriraqueue/queue-lite/.
                    var basePath = path.Substring(0, path.Length - "/queue".Length);
                    return $"{uri.Scheme}://{uri.Authority}{basePath}/queue-lite/{query}";
                }
            }
            else
            {
                // Text that is not an absolute URI gets the same rewrites by string: any path
                // ending in /queue, not only the two known prefixes, becomes /queue-lite/.
                var path = raw.TrimEnd('/');
                if (IsNorriraWebShellPath(path.ToLowerInvariant()))
                    return "/norriraqueue/queue-lite/" + query;
                if (path.EndsWith("/queue", StringComparison.OrdinalIgnoreCase))
                    raw = path.Substring(0, path.Length - "/queue".Length) + "/queue-lite/";
            }

            return raw + query;
        }

        /// <summary>
        /// A case-insensitive suffix test after trimming trailing slashes; null counts as empty and
        /// matches nothing.
        /// </summary>
        private static bool IsNorriraWebShellPath(string path)
        {
            var normalized = (path ?? "").TrimEnd('/').ToLowerInvariant();
            return normalized.EndsWith("/norriraweb")
                || normalized.EndsWith("/norriraweb/login")
                || normalized.EndsWith("/norriraweb/monitor")
                || normalized.EndsWith("/norriraweb/monitor-lite")
                || normalized.EndsWith("/norriraweb/queue")
                || normalized.EndsWith("/norriraweb/settings");
        }
    }
}
