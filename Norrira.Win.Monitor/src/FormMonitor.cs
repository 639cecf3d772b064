/*
 * Keeps a tray window that shows a token-protected web page in WebView2 and brings itself forward
 * when the API or a WebSocket wake signal asks for it. The first Shown event runs Init once: fetch
 * a token, load the page, start the polling timer, minimize, then queue a silent update check. The
 * token in MyConfig is shared state: GetToken refreshes it and starts the WebSocket, and GetUrl
 * puts it into the page address. WebView2 failures, HTTP 5xx, login or intermediate pages and
 * blank documents lead to a backed-off reconnect or a single pending hard restart.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using Norrira.Tools;
using Norrira.Win.Monitor.Main;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace Norrira.Win.Monitor
{
	public partial class FormMonitor : Form
	{
		private bool _allowClose = false;
		private Manager? _manager;
        /// <summary>
        /// Polling timer. Each tick stops it and restarts it at the end, so ticks never overlap,
        /// even while a modal login dialog pumps messages.
        /// </summary>
        private System.Windows.Forms.Timer? _timer;
        /// <summary>
        /// Counts polling ticks since start. On exactly the third tick the window is shown once,
        /// without reloading the page.
        /// </summary>
        private int _ticker = 0;
        /// <summary>
        /// Consecutive ticks whose token fetch failed. The third one opens the login dialog and
        /// starts the count again.
        /// </summary>
        private int _tokenRetryCount = 0;
        private WebSocketManager? _webSocketManager;
        /// <summary>
        /// One-shot timer for the automatic reconnect. It is created lazily by EnsureReconnectTimer
        /// and stopped in its own Tick handler.
        /// </summary>
        private System.Windows.Forms.Timer? _reconnectTimer;
        /// <summary>
        /// Backoff delay for the next reconnect. It doubles after each scheduled reconnect, up to
        /// MaxReconnectDelaySeconds, and returns to 5 after any successful response.
        /// </summary>
        private int _reconnectDelaySeconds = 5;
        /// <summary>
        /// True while a reconnect is waiting on _reconnectTimer. Further requests are dropped until
        /// it fires or the backoff is reset.
        /// </summary>
        private bool _reconnectScheduled;
        /// <summary>
        /// True once the five diagnostic handlers are subscribed on the core held in _coreWebView.
        /// Together the two fields stop a second subscription on the same core.
        /// </summary>
        private bool _webViewHandlersAttached;
        /// <summary>
        /// Set when the WebView2 process failed or a call reported the core as invalid. The next
        /// EnsureWebViewReadyAsync call then replaces the control instead of reusing it.
        /// </summary>
        private bool _webViewProcessFailed;
        /// <summary>
        /// Keeps at most one hard WebView restart queued or running. It is cleared in a finally
        /// block when the restart finishes.
        /// </summary>
        private bool _hardWebViewRestartScheduled;
        /// <summary>
        /// Makes Init run only on the first Shown event, even though the form is shown again from
        /// the tray.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Limits the DevTools cache clear in ClearWebViewCacheOnceAsync to once per form instance,
        /// across recreated controls.
        /// </summary>
        private bool _webViewCacheCleared;
        /// <summary>
        /// Limits the blank-page recovery in LogWebViewDocumentDiagnosticsAsync to a single attempt
        /// for the whole life of the form.
        /// </summary>
        private bool _blankWebViewRecoveryAttempted;
        /// <summary>
        /// False until EnsureMonitorWindowBounds has run once. The first restore from minimized
        /// therefore always applies the default size and centers the window.
        /// </summary>
        private bool _windowBoundsInitialized;
        /// <summary>
        /// Download address from the last update check that found a newer version.
        /// OpenUpdateDownload falls back to the installer constant while it is empty.
        /// </summary>
        private string _latestUpdateDownloadUrl = "";
        private CoreWebView2? _coreWebView;
        /// <summary>
        /// Preferred client size on restore. It is shrunk to fit smaller work areas but not below
        /// MinimumMonitorClientSize.
        /// </summary>
        private static readonly System.Drawing.Size DefaultMonitorClientSize = new System.Drawing.Size(1363, 677);
        private static readonly System.Drawing.Size MinimumMonitorClientSize = new System.Drawing.Size(980, 560);
        private const int MaxReconnectDelaySeconds = 60;
        /// <summary>
        /// Sent as the uiVersion query parameter on every queue URL built by GetUrl, and kept
        /// readable by RedactSensitiveUrl.
        /// </summary>
        private const string QueueUiVersion = "20260618-theme-v2";
        private const string MonitorInstallerDownloadUrl = "https://norrira.example/NorriraWeb/download/monitor";
        /// <summary>
        /// Per-user Run key under HKEY_CURRENT_USER. A value here makes Windows launch the program
        /// at sign-in.
        /// </summary>
        private const string AutostartRegistryPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        private const string AutostartRegistryValueName = "Norrira";
		/// <summary>
		/// The designer controls must exist before the menu text and balloon handler are set.
		/// Manager must exist before WebSocketManager, which receives it. The real start-up work
		/// waits for Shown, so the window handle exists by then for BeginInvoke and modal dialogs.
		/// </summary>
		public FormMonitor()
		{
			InitializeComponent();
			this.MinimumSize = MinimumMonitorClientSize;
			this.StartPosition = FormStartPosition.Manual;
			toolStripMenuItemVersion.Text = "Version " + GetApplicationVersion();
			notifyIcon1.BalloonTipClicked += notifyIcon1_BalloonTipClicked;
			_manager = new Manager();
            _manager.LogManager.WriteInfo("FormMonitor initialisiert.");
            _webSocketManager = new WebSocketManager(_manager);
            _webSocketManager.OnWake += HandleWakeSignal;
            this.Shown += FormMonitor_Shown;
		}

		/// <summary>
		/// Creates the timer and subscribes Tick only the first time, so repeated calls from
		/// ShowLogin do not add handlers. Every call sets the interval to 500 ms, so the next tick
		/// comes quickly; the tick then switches to the configured interval.
		/// </summary>
		public void Start()
		{
			if (_timer == null)
			{
				_timer = new System.Windows.Forms.Timer();
				_timer.Tick += _timer_Tick;
			}

			if (_timer != null)
			{
				_timer.Interval = 500;
				_timer.Enabled = true;
				_timer.Start();
			}
		}

		/// <summary>
		/// Each tick, the token is checked and fetched again if needed. With a valid token the
		/// window is shown when ApiManager.Maximize returns true or on the third tick. The timer is
		/// restarted at the end with the interval from config, for example IntervalInSeconds 30
		/// gives 30000 ms.
		/// </summary>
		private void _timer_Tick(object? sender, EventArgs e)
		{
			_timer!.Stop();
			_ticker++;
            try
            {
                // An invalid token is cleared and the API service reset before the new fetch, so
                // neither a stale string nor a stale parsed token survives a failed attempt.
                if (!IsTokenOk())
                {
                    _manager!.MyConfig.TokenString = null;
                    _manager!.MyConfig.Token = null;
                    _manager.ApiManager.ResetService();
                    GetToken();

                    // Example: three ticks in a row without a token log tries 1, 2 and 3. The
                    // third opens the login dialog and sets the count back to 0. Any tick with a
                    // valid token also resets it.
                    if (!IsTokenOk())
                    {
                        _tokenRetryCount++;
                        _manager.LogManager.WriteError($"Token fehlt (Versuch {_tokenRetryCount}).");

                        // Nur nicht zu oft den Login öffnen, bis ein Fehler behoben ist.
                        if (_tokenRetryCount >= 3)
                        {
                            _manager.LogManager.WriteInfo("Öffne Login-Dialog nach mehrfach fehlgeschlagener Token-Abfrage.");
                            _tokenRetryCount = 0;
                            ShowLogin();
                        }
                    }
                    else
                    {
                        _tokenRetryCount = 0;
                    }
                }
                else
                {
                    _tokenRetryCount = 0;
                }

                if (IsTokenOk())
                {
                    // Maximize is called first on every tick with a valid token. On the third tick
                    // the window is shown without reload, whatever Maximize returned. Otherwise a
                    // true result shows it and reloads the page.
                    if (_manager!.ApiManager.Maximize() || _ticker == 3)
                    {
                        if (_ticker == 3)
                        {
                            ShowMe(false);
                        }
                        else
                        {
                            ShowMe(true);
                        }                       
                    }
                }
            }
            catch (System.Exception ex)
            {
                // The exception is only logged, and control falls through to restart the timer, so
                // one failed tick does not end polling.
                _manager!.LogManager.WriteError("Fehler im Timer: " + _manager!.LogManager.GetErrorMessage(ex));
            }

            // Intervall aus Config holen (in Sekunden -> ms)
            _timer!.Interval = _manager!.MyConfig.IntervalInSeconds * 1000;
			// This runs after a possible ShowLogin, which already restarted the timer at 500 ms.
			// The interval set here is the one that takes effect.
			_timer.Start();
		}

		/// <summary>
		/// Used by ShowLogin to pause polling while the modal login dialog is open.
		/// </summary>
		public void Stop()
		{
			_timer?.Stop();
		}

		/// <summary>
		/// Shown fires again later, but only the first event starts initialization.
		/// </summary>
		private void FormMonitor_Shown(object? sender, EventArgs e)
		{
			if (_initialized)
				return;
			_initialized = true;
			Init();
		}

		/// <summary>
		/// Order matters: the token must exist before InitWebsiteAsync builds the URL, and the page
		/// load is awaited before polling starts. The update check is posted with BeginInvoke so it
		/// runs after this method on the UI thread, and it shows no dialog when the version is
		/// current.
		/// </summary>
		private async void Init()
		{
			InitToken();
			await InitWebsiteAsync();
			Start();
			WindowState = FormWindowState.Minimized;
			_manager!.LogManager.WriteInfo("Initialisierung abgeschlossen, Fenster minimiert und Timer gestartet.");
			BeginInvoke(async () => await CheckForUpdatesAsync(showUpToDateMessage: false));
		}
		/// <summary>
		/// Fetches a token only when user name, password and client id are all non-empty.
		/// Otherwise, or when the fetch fails, the login dialog opens right away.
		/// </summary>
		private void InitToken()
		{

			//Zugangsdaten am Start aus Einstellungen laden und Token holen
			if (!string.IsNullOrEmpty(_manager!.MyConfig.UserName) && !string.IsNullOrEmpty(_manager!.MyConfig.Password) && !string.IsNullOrEmpty(_manager!.MyConfig.ClientId))
			{
				_manager.LogManager.WriteInfo("Gespeicherte Zugangsdaten gefunden. Token wird automatisch geholt.");
				GetToken();

				//bei fehler / Login neu
				if (!IsTokenOk())
				{
					_manager.LogManager.WriteError("Token konnte mit gespeicherten Zugangsdaten nicht geholt werden. Login-Dialog wird geöffnet.");
					ShowLogin();
				}
			}
			else
			{
				//Login fehlt: anzeigen mit fehler
				_manager.LogManager.WriteInfo("Keine vollständigen Zugangsdaten vorhanden. Login-Dialog wird geöffnet.");
				ShowLogin();          
			}
		}

		/// <summary>
		/// True only when a parsed token is stored and that token reports itself as valid.
		/// </summary>
		private bool IsTokenOk()
		{
			return _manager!.MyConfig.Token != null && _manager!.MyConfig.Token!.IsTokenOk;
		}

        /// <summary>
        /// Asks the API for a token string and parses it. A valid token is stored and starts the
        /// WebSocket, so every successful fetch calls StartWebSocket again. A rejected token clears
        /// both the string and the parsed token. An empty answer clears only the parsed token, so
        /// the string keeps what the API returned.
        /// </summary>
        private void GetToken()
        {
            _manager!.MyConfig.TokenString = _manager!.ApiManager.GetToken();
            if (!string.IsNullOrEmpty(_manager.MyConfig.TokenString))
            {
                var token = new Norrira.Shared.Token(_manager!.MyConfig.TokenString);
                if (token.IsTokenOk)
                {
                    _manager.LogManager.WriteInfo("Token erfolgreich geladen.");
                    _manager!.MyConfig.Token = token;
                    StartWebSocket();
                }
                else
                {
                    _manager.LogManager.WriteError("Tokenantwort erhalten, aber Token ist ungültig oder abgelaufen.");
                    _manager!.MyConfig.TokenString = null;
                    _manager!.MyConfig.Token = null;
                }
            }
            else
            {
                _manager.LogManager.WriteError("Token konnte nicht geladen werden.");
                _manager!.MyConfig.Token = null;
            }
        }

        /// <summary>
        /// Used by the manual display refresh. Without stored credentials it opens the login dialog
        /// instead. Otherwise it does the same clear, reset and fetch as the timer, and logs any
        /// exception instead of throwing it.
        /// </summary>
        private void ForceTokenRefresh()
        {
            try
            {
                if (!HasStoredCredentials())
                {
                    ShowLogin();
                    return;
                }

                _manager!.LogManager.WriteInfo("Token wird für manuelle Anzeigeaktualisierung neu geladen.");
                _manager.MyConfig.TokenString = null;
                _manager.MyConfig.Token = null;
                _manager.ApiManager.ResetService();
                GetToken();
            }
            catch (Exception ex)
            {
                _manager!.LogManager.WriteError("Token konnte für manuelle Anzeigeaktualisierung nicht erneuert werden: " +
                    _manager!.LogManager.GetErrorMessage(ex));
            }
        }

        /// <summary>
        /// Polling is stopped while the dialog is modal. Otherwise the timer would keep ticking in
        /// the dialog's message loop and could open a second login. Start afterwards resumes it
        /// with a 500 ms first tick, whether or not the login was confirmed.
        /// </summary>
        private void ShowLogin()
        {
            Stop();
			FormLogin dialog = new FormLogin(_manager!);
            _manager!.LogManager.WriteInfo("Login-Dialog geöffnet.");
			if (dialog.ShowDialog() == DialogResult.OK)
			{
                _manager!.LogManager.WriteInfo("Login bestätigt. Token wird geladen.");
                GetToken();
			}
			else
			{
                _manager!.LogManager.WriteError("Login abgebrochen.");
            }
			Start();
		}

        private string GetUrl()
        {
            if (string.IsNullOrWhiteSpace(_manager!.MyConfig.WebSiteUrl))
            {
                _manager!.LogManager.WriteError("Keine WebSiteUrl konfiguriert. WebView bleibt leer.");
                return "about:blank";
            }

            string baseUrl = (_manager!.MyConfig.WebSiteUrl ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return "about:blank";
            }

            int queryIndex = baseUrl.IndexOf("?", StringComparison.Ordinal);
            if (queryIndex >= 0)
            {
                baseUrl = baseUrl.Substring(0, queryIndex);
            }

            baseUrl = baseUrl.TrimEnd('/');
            string encodedToken = Uri.EscapeDataString(_manager!.MyConfig.TokenString ?? string.Empty);
            return $"{baseUrl}?token={encodedToken}&uiVersion={QueueUiVersion}";
        }

		/// <summary>
		/// Makes sure the WebView is ready first. Without a token it shows the local diagnostic
		/// page instead of the site. The URL is written to the log only in redacted form, because
		/// it carries the token.
		/// </summary>
		private async Task InitWebsiteAsync()
		{
            try
            {
                _manager!.LogManager.WriteInfo("Webansicht: Initialisierung startet.");
                if (!await EnsureWebViewReadyAsync())
                {
                    _manager!.LogManager.WriteError("Webansicht: Initialisierung abgebrochen, WebView2 ist nicht bereit.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(_manager!.MyConfig.TokenString))
                {
                    _manager!.LogManager.WriteError("Webansicht wird nicht geladen, da kein gültiger Token vorliegt.");
                    await ShowDiagnosticPageAsync(
                        "Keine Anmeldung",
                        "Der Monitor konnte keinen gültigen Token abrufen. Bitte Zugangsdaten prüfen und im Login-Dialog neu speichern.");
                    return;
                }

                var url = GetUrl();
                _manager!.LogManager.WriteInfo("Webansicht: Lade " + RedactSensitiveUrl(url));
                await NavigateWebViewAsync(url);
            }
            catch (Exception ex)
            {
                _manager!.LogManager.WriteError("Webansicht konnte nicht initialisiert werden: " + _manager!.LogManager.GetErrorMessage(ex));
            }
        }

        /// <summary>
        /// Renders a local HTML page through NavigateToString. Title, message and config values are
        /// HTML-encoded. CSS braces are doubled because the page is built as an interpolated
        /// string. An empty or missing section list is shown as "keine".
        /// </summary>
        private async Task ShowDiagnosticPageAsync(string title, string message)
        {
            try
            {
                if (!await EnsureWebViewReadyAsync())
                    return;

                // Joins the user sections with ", ", for example two sections A and B give "A, B".
                string sections = _manager!.MyConfig.UserSections == null || _manager!.MyConfig.UserSections.Count == 0
                    ? "keine"
                    : string.Join(", ", _manager!.MyConfig.UserSections);

                var html = $@"<!doctype html>
<html>
<head>
  <meta charset=""utf-8"">
  <style>
    body {{ font-family: system-ui, -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, 'Helvetica Neue', Arial, sans-serif; margin: 32px; color: #0f1626; }}
    .box {{ border: 1px solid rgba(34, 211, 238, 0.42); border-radius: 10px; padding: 18px; max-width: 760px; }}
    h1 {{ font-size: 22px; margin: 0 0 10px; }}
    code {{ background: rgba(34, 211, 238, 0.10); padding: 2px 5px; border-radius: 4px; }}
  </style>
</head>
<body>
  <div class=""box"">
    <h1>{WebUtility.HtmlEncode(title)}</h1>
    <p>{WebUtility.HtmlEncode(message)}</p>
    <p>INI-Abschnitt: <code>{WebUtility.HtmlEncode(_manager!.MyConfig.UserSection)}</code></p>
    <p>Windows-Benutzer: <code>{WebUtility.HtmlEncode(_manager!.MyConfig.UserSuffix)}</code></p>
    <p>Gefundene Benutzerabschnitte: <code>{WebUtility.HtmlEncode(sections)}</code></p>
  </div>
</body>
</html>";

                webView21.CoreWebView2.NavigateToString(html);
            }
            catch (Exception ex)
            {
                _manager!.LogManager.WriteError("Diagnoseseite konnte nicht angezeigt werden: " + _manager!.LogManager.GetErrorMessage(ex));
            }
        }
        /// <summary>
        /// Reloads the current page when refresh is enabled and a token exists. A login page is not
        /// reloaded, since a reload would only bring the login back; the WebView is restarted hard
        /// on the queue URL instead.
        /// </summary>
        private async Task RefreshWebsiteAsync()
        {
            try
            {
                if (!_manager!.MyConfig.WithRefresh)
                {
                    _manager!.LogManager.WriteInfo("Webansicht: Aktualisierung übersprungen (WithRefresh=false).");
                    return;
                }

                if (string.IsNullOrWhiteSpace(_manager!.MyConfig.TokenString))
                {
                    _manager!.LogManager.WriteError("Webansicht konnte nicht aktualisiert werden, da kein Token vorliegt.");
                    return;
                }

                if (!await EnsureWebViewReadyAsync())
                {
                    return;
                }

                string currentUrl = GetCurrentWebViewUrl();
                _manager!.LogManager.WriteInfo("Webansicht: Aktualisierung für " + RedactSensitiveUrl(currentUrl));
                if (IsNorriraWebLoginUrl(currentUrl))
                {
                    ScheduleHardWebViewRestartToQueue("WebView Loginseite beim Aktualisieren erkannt. Starte WebView hart neu.");
                    return;
                }

                webView21.Reload();
                _manager!.LogManager.WriteInfo("Webansicht: Reload gesendet.");
            }
            catch (InvalidOperationException ex) when (IsWebViewInvalidException(ex))
            {
                _manager!.LogManager.WriteError("WebView2 Reload nach Prozessfehler nicht möglich: " + ex.Message);
                _webViewProcessFailed = true;
                ScheduleReconnect("WebView2 Reload fehlgeschlagen");
            }
            catch (Exception ex)
            {
                _manager!.LogManager.WriteError("Webansicht konnte nicht aktualisiert werden: " + _manager!.LogManager.GetErrorMessage(ex));
            }
        }

        /// <summary>
        /// Run by the reconnect timer. A login or intermediate page leads to a hard restart through
        /// the scheduler. Otherwise the control is always rebuilt and sent to a freshly built queue
        /// URL, which picks up the current token.
        /// </summary>
        private async Task ReConnectAsync()
        {
            try
            {
                string currentUrl = GetCurrentWebViewUrl();
                _manager!.LogManager.WriteInfo("Webansicht: Neuverbinden angefordert. Aktuell: " + RedactSensitiveUrl(currentUrl));
                if (ShouldRedirectWebViewToQueue(currentUrl))
                {
                    ScheduleHardWebViewRestartToQueue("WebView Rückfallansicht beim Neuverbinden erkannt. Starte WebView hart neu.");
                    return;
                }

                if (!await EnsureWebViewReadyAsync(recreate: true))
                {
                    return;
                }

                string url = GetUrl();
                await NavigateWebViewAsync(url);
            }
            catch (Exception ex)
            {
                _manager!.LogManager.WriteError("Neuaufbau der Webansicht fehlgeschlagen: " + _manager!.LogManager.GetErrorMessage(ex));
            }
        }

        /// <summary>
        /// The WebSocket starts only when enabled, with a URL, a secret and a token string present.
        /// Each missing piece is logged and stops the start.
        /// </summary>
        private void StartWebSocket()
        {
            try
            {
                if (!_manager!.MyConfig.WithWebSocket)
                {
                    _manager!.LogManager.WriteInfo("WebSocket deaktiviert (WithWebSocket=false).");
                    return;
                }

                if (string.IsNullOrWhiteSpace(_manager!.MyConfig.WebSocketUrl))
                {
                    _manager!.LogManager.WriteError("WebSocketUrl ist leer. WebSocket-Verbindung wird nicht aufgebaut.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(_manager!.MyConfig.WebSocketSecret))
                {
                    _manager!.LogManager.WriteError("WebSocketSecret ist leer. WebSocket-Verbindung wird nicht aufgebaut.");
                    return;
                }

                if (_manager!.MyConfig.TokenString == null)
                {
                    _manager!.LogManager.WriteError("Kein Token vorhanden, WebSocket wird nicht gestartet.");
                    return;
                }

                _webSocketManager!.Start(
                    _manager!.MyConfig.WebSocketUrl,
                    _manager!.MyConfig.WebSocketSecret,
                    _manager!.MyConfig.ClientId,
                    _manager!.MyConfig.UserName,
                    _manager!.MyConfig.TokenString);
            }
            catch (Exception ex)
            {
                _manager!.LogManager.WriteError("WebSocket-Start fehlgeschlagen: " + _manager!.LogManager.GetErrorMessage(ex));
            }
        }

		/// <summary>
		/// BeginInvoke moves the work onto the form's UI thread, so the event may be raised from
		/// any thread. A disposed form is skipped, and errors while posting are ignored.
		/// </summary>
		private void HandleWakeSignal()
		{
			if (IsDisposed)
				return;
			try
			{
				BeginInvoke(() =>
				{
					_manager!.LogManager.WriteInfo("Wake-Signal empfangen (WebSocket).");
					ShowMe(true);
				});
			}
			catch
			{

			}
		}

        /// <summary>
        /// Builds a replacement control with the same properties as the designer's webView21. Its
        /// size is taken from the current client area.
        /// </summary>
        private WebView2 CreateWebViewControl()
        {
            return new WebView2
            {
                AllowExternalDrop = true,
                DefaultBackgroundColor = System.Drawing.Color.FromArgb(244, 247, 251),
                Dock = DockStyle.Fill,
                Location = new System.Drawing.Point(0, 0),
                Name = "webView21",
                Size = this.ClientSize,
                TabIndex = 1,
                ZoomFactor = 1D
            };
        }

        /// <summary>
        /// Unsubscribes from the remembered core even if it belongs to a control being discarded.
        /// Afterwards both tracking fields are reset, so AttachWebViewHandlers subscribes again on
        /// the next core.
        /// </summary>
        private void DetachWebViewHandlers()
        {
            if (_coreWebView == null)
                return;

            try
            {
                _coreWebView.NavigationStarting -= WebView_NavigationStarting;
                _coreWebView.WebResourceResponseReceived -= WebView_WebResourceResponseReceived;
                _coreWebView.NavigationCompleted -= WebView_NavigationCompleted;
                _coreWebView.ProcessFailed -= WebView_ProcessFailed;
                _coreWebView.DOMContentLoaded -= WebView_DOMContentLoaded;
            }
            catch
            {
                // Alte CoreWebView2-Instanz ist bei einem Prozessfehler unter Umständen nicht mehr nutzbar.
            }

            _coreWebView = null;
            _webViewHandlersAttached = false;
        }

        /// <summary>
        /// Handlers are detached before the field is replaced, while the old core is still
        /// referenced. The new control is added and brought to front before the old one is removed,
        /// so the form never shows an empty area. The old control is then disposed.
        /// </summary>
        private void RecreateWebViewControl()
        {
            _manager!.LogManager.WriteInfo("WebView2 wird neu erstellt.");
            WebView2 oldWebView = webView21;

            DetachWebViewHandlers();
            webView21 = CreateWebViewControl();
            Controls.Add(webView21);
            webView21.BringToFront();

            if (oldWebView != null)
            {
                Controls.Remove(oldWebView);
                try
                {
                    oldWebView.Dispose();
                }
                catch
                {
                    // Das verworfene WebView2-Control wird nur bestmöglich freigegeben.
                }
            }
        }

        /// <summary>
        /// Returns true when webView21 has an initialized core with handlers attached. The control
        /// is replaced first when asked or after a process failure, and that flag is cleared. An
        /// invalid-core error sets the flag again and schedules a reconnect. Any other error just
        /// returns false.
        /// </summary>
        private async Task<bool> EnsureWebViewReadyAsync(bool recreate = false)
        {
            try
            {
                if (recreate || _webViewProcessFailed)
                {
                    _manager!.LogManager.WriteInfo(
                        $"WebView2 Bereitschaft: Neuaufbau angefordert (recreate={recreate}, processFailed={_webViewProcessFailed}).");
                    // Nach einem fehlgeschlagenen WebView2-Prozess ist die alte Darstellungsinstanz bei .NET 8+ häufig ungültig.
                    RecreateWebViewControl();
                    _webViewProcessFailed = false;
                }

                // EnsureCoreWebView2Async runs only while the core is missing. After a replacement
                // the new control always takes this path.
                if (webView21.CoreWebView2 == null)
                {
                    _manager!.LogManager.WriteInfo("WebView2 Runtime wird initialisiert.");
                    await webView21.EnsureCoreWebView2Async();
                    _manager!.LogManager.WriteInfo("WebView2 Runtime initialisiert.");
                }

                // Both calls are cheap when repeated: attaching checks the current core, and the
                // cache clear runs once.
                AttachWebViewHandlers();
                await ClearWebViewCacheOnceAsync();
                return true;
            }
            catch (InvalidOperationException ex) when (IsWebViewInvalidException(ex))
            {
                _manager!.LogManager.WriteError("WebView2 ist nach Prozessfehler ungültig: " + ex.Message);
                _webViewProcessFailed = true;
                ScheduleReconnect("WebView2 neu initialisieren");
                return false;
            }
            catch (Exception ex)
            {
                _manager!.LogManager.WriteError("WebView2 konnte nicht initialisiert werden: " + _manager!.LogManager.GetErrorMessage(ex));
                return false;
            }
        }

        /// <summary>
        /// Returns the address the control currently shows, or "" when it has none. An invalid core
        /// also returns "", and it marks the WebView for replacement and schedules a reconnect.
        /// Other exceptions reach the caller.
        /// </summary>
        private string GetCurrentWebViewUrl()
        {
            try
            {
                return webView21.Source?.ToString() ?? "";
            }
            catch (InvalidOperationException ex) when (IsWebViewInvalidException(ex))
            {
                _webViewProcessFailed = true;
                ScheduleReconnect("WebView2 Source nicht mehr verfügbar");
                return "";
            }
        }

        /// <summary>
        /// True means only that the navigation was started. The result arrives later in
        /// WebView_NavigationCompleted. An empty URL or a WebView that cannot be made ready returns
        /// false without navigating.
        /// </summary>
        private async Task<bool> NavigateWebViewAsync(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                _manager!.LogManager.WriteError("WebView2 Navigation abgebrochen: URL ist leer.");
                return false;
            }

            if (!await EnsureWebViewReadyAsync())
            {
                return false;
            }

            try
            {
                _manager!.LogManager.WriteInfo("WebView2 Navigation startet: " + RedactSensitiveUrl(url));
                webView21.CoreWebView2.Navigate(url);
                return true;
            }
            catch (InvalidOperationException ex) when (IsWebViewInvalidException(ex))
            {
                _manager!.LogManager.WriteError("WebView2 Navigation nach Prozessfehler nicht möglich: " + ex.Message);
                _webViewProcessFailed = true;
                ScheduleReconnect("WebView2 Navigation fehlgeschlagen");
                return false;
            }
        }

        private static string RedactSensitiveUrl(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "(leer)";

            if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri))
            {
                return value.Length > 180 ? value.Substring(0, 180) + "..." : value;
            }

            if (string.IsNullOrWhiteSpace(uri.Query))
            {
                return uri.GetLeftPart(UriPartial.Path);
            }

            // Empty pieces from "&&" are skipped. A key without '=' is treated as having an empty
            // value, so it is logged as "key=<entfernt>".
            string[] parts = uri.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> redacted = new List<string>();
            foreach (string part in parts)
            {
                int separatorIndex = part.IndexOf('=');
                string rawKey = separatorIndex >= 0 ? part.Substring(0, separatorIndex) : part;
                string rawValue = separatorIndex >= 0 ? part.Substring(separatorIndex + 1) : "";
                string key = Uri.UnescapeDataString(rawKey);

                if (key.Equals("uiVersion", StringComparison.OrdinalIgnoreCase)
                    || key.Equals("clientId", StringComparison.OrdinalIgnoreCase)
                    || key.Equals("user", StringComparison.OrdinalIgnoreCase))
                {
                    redacted.Add(key + "=" + Uri.UnescapeDataString(rawValue));
                }
                else
                {
                    redacted.Add(key + "=<entfernt>");
                }
            }

            return uri.GetLeftPart(UriPartial.Path) + "?" + string.Join("&", redacted);
        }

        /// <summary>
        /// Decides by message text alone: the message must mention CoreWebView2 and either a
        /// crashed browser process or a no-longer-valid object, in any case. Other
        /// InvalidOperationExceptions are not matched by the filters that use this.
        /// </summary>
        private static bool IsWebViewInvalidException(InvalidOperationException ex)
        {
            return ex.Message.IndexOf("CoreWebView2", StringComparison.OrdinalIgnoreCase) >= 0
                && (ex.Message.IndexOf("browser process crashed", StringComparison.OrdinalIgnoreCase) >= 0
                    || ex.Message.IndexOf("no longer valid", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Subscribes the five WebView handlers on the current core. A repeated call for the same
        /// core does nothing, so no handler runs twice. When the core has changed, the old one is
        /// detached first.
        /// </summary>
        private void AttachWebViewHandlers()
        {
            var coreWebView = webView21.CoreWebView2;
            if (coreWebView == null)
                return;

            if (_webViewHandlersAttached && ReferenceEquals(_coreWebView, coreWebView))
                return;

            if (_coreWebView != null && !ReferenceEquals(_coreWebView, coreWebView))
            {
                DetachWebViewHandlers();
            }

            _coreWebView = coreWebView;
            coreWebView.NavigationStarting += WebView_NavigationStarting;
            coreWebView.WebResourceResponseReceived += WebView_WebResourceResponseReceived;
            coreWebView.NavigationCompleted += WebView_NavigationCompleted;
            coreWebView.ProcessFailed += WebView_ProcessFailed;
            coreWebView.DOMContentLoaded += WebView_DOMContentLoaded;
            _webViewHandlersAttached = true;
            _manager!.LogManager.WriteInfo("WebView2 Diagnose-Handler registriert.");
        }

        /// <summary>
        /// The flag is set before the call, so a failed clear is logged and not tried again. The
        /// clear goes through the DevTools protocol method Network.clearBrowserCache with empty
        /// parameters.
        /// </summary>
        private async Task ClearWebViewCacheOnceAsync()
        {
            if (_webViewCacheCleared || webView21.CoreWebView2 == null)
                return;

            _webViewCacheCleared = true;
            try
            {
                await webView21.CoreWebView2.CallDevToolsProtocolMethodAsync("Network.clearBrowserCache", "{}");
                _manager!.LogManager.WriteInfo("WebView2 Cache wurde für diesen Start geleert.");
            }
            catch (Exception ex)
            {
                _manager!.LogManager.WriteError("WebView2 Cache konnte nicht geleert werden: " + _manager!.LogManager.GetErrorMessage(ex));
            }
        }

        /// <summary>
        /// Empty, relative or unparsable strings are never treated as a login page.
        /// </summary>
        private bool IsNorriraWebLoginUrl(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri))
            {
                return false;
            }

            string path = uri.AbsolutePath.TrimEnd('/').ToLowerInvariant();
            // Any path ending in "/login" counts, not only the one under norriraweb. The
            // comparison ignores case and a trailing slash.
            return path.EndsWith("/norriraweb/login") || path.EndsWith("/login");
        }

        /// <summary>
        /// Detects the intermediate monitor or queue pages. Because of the short suffixes, any path
        /// ending in /monitor, /monitor-lite or /queue matches, whatever comes before it. Empty or
        /// relative strings do not match.
        /// </summary>
        private bool IsNorriraWebMonitorShellUrl(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri))
            {
                return false;
            }

            // The path is lowercased and trimmed, so "/NorriraWeb/Queue/" matches
            // "/norriraweb/queue".
            string path = uri.AbsolutePath.TrimEnd('/').ToLowerInvariant();
            return path.EndsWith("/norriraweb")
                || path.EndsWith("/norriraweb/monitor")
                || path.EndsWith("/norriraweb/monitor-lite")
                || path.EndsWith("/norriraweb/queue")
                || path.EndsWith("/monitor")
                || path.EndsWith("/monitor-lite")
                || path.EndsWith("/queue");
        }

        /// <summary>
        /// True only when client id, user name and password are all non-blank, which lets a new
        /// token be fetched without asking the user.
        /// </summary>
        private bool HasStoredCredentials()
        {
            return !string.IsNullOrWhiteSpace(_manager!.MyConfig.ClientId)
                && !string.IsNullOrWhiteSpace(_manager!.MyConfig.UserName)
                && !string.IsNullOrWhiteSpace(_manager!.MyConfig.Password);
        }

        /// <summary>
        /// Returns true straight away for a non-login page while the token is valid. A login page
        /// always forces a fresh token, because the site has rejected the current one. Without
        /// stored credentials it gives up; otherwise it fetches again and returns whether that
        /// worked.
        /// </summary>
        private bool EnsureTokenForWebViewFallback(string value)
        {
            if (!IsNorriraWebLoginUrl(value) && IsTokenOk())
                return true;

            if (!HasStoredCredentials())
            {
                _manager!.LogManager.WriteError("WebView Rückfallseite erkannt, aber lokale Zugangsdaten sind unvollständig.");
                return false;
            }

            _manager!.LogManager.WriteInfo("WebView Rückfallseite erkannt. Hole frischen WinMonitor-Token.");
            _manager!.MyConfig.TokenString = null;
            _manager!.MyConfig.Token = null;
            _manager.ApiManager.ResetService();
            GetToken();
            return IsTokenOk();
        }

        /// <summary>
        /// Redirects only when a new token can be used or fetched. Without a token or credentials,
        /// the site's own login page stays visible.
        /// </summary>
        private bool ShouldRedirectWebViewToQueue(string value)
        {
            return (IsNorriraWebLoginUrl(value) || IsNorriraWebMonitorShellUrl(value))
                && (IsTokenOk() || HasStoredCredentials());
        }

        private async Task<bool> NavigateWebViewToQueueAsync(string reason, string fallbackUrl = "")
        {
            string currentUrl = GetCurrentWebViewUrl();
            string urlToTest = string.IsNullOrWhiteSpace(fallbackUrl) ? currentUrl : fallbackUrl;
            if (IsNorriraWebLoginUrl(urlToTest) || IsNorriraWebMonitorShellUrl(urlToTest))
            {
                if (!EnsureTokenForWebViewFallback(urlToTest))
                {
                    return false;
                }
            }

            string queueUrl = GetUrl();
            if (string.IsNullOrWhiteSpace(queueUrl) || queueUrl.Equals("about:blank", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.Equals(currentUrl, queueUrl, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            _manager!.LogManager.WriteInfo(reason);
            return await NavigateWebViewAsync(queueUrl);
        }

        /// <summary>
        /// Runs on the UI thread and keeps at most one restart pending. The restart itself is
        /// posted with BeginInvoke, so an event handler that called this, such as
        /// NavigationStarting, returns before its control is replaced. The async lambda holds the
        /// flag until the restart has fully finished.
        /// </summary>
        private void ScheduleHardWebViewRestartToQueue(string reason, string fallbackUrl = "")
        {
            if (IsDisposed)
                return;

            if (InvokeRequired)
            {
                BeginInvoke(() => ScheduleHardWebViewRestartToQueue(reason, fallbackUrl));
                return;
            }

            if (_hardWebViewRestartScheduled)
                return;

            _hardWebViewRestartScheduled = true;
            BeginInvoke(async () =>
            {
                try
                {
                    await HardRestartWebViewToQueueAsync(reason, fallbackUrl);
                }
                finally
                {
                    _hardWebViewRestartScheduled = false;
                }
            });
        }

        /// <summary>
        /// Checks the token as in EnsureTokenForWebViewFallback, using the address being navigated
        /// to when one is passed. It gives up when no real queue URL can be built. The control is
        /// always recreated, since the flag is cleared and recreate is forced, and then sent to the
        /// queue URL.
        /// </summary>
        private async Task<bool> HardRestartWebViewToQueueAsync(string reason, string fallbackUrl = "")
        {
            string currentUrl = GetCurrentWebViewUrl();
            string urlToTest = string.IsNullOrWhiteSpace(fallbackUrl) ? currentUrl : fallbackUrl;
            if (IsNorriraWebLoginUrl(urlToTest) || IsNorriraWebMonitorShellUrl(urlToTest))
            {
                if (!EnsureTokenForWebViewFallback(urlToTest))
                {
                    return false;
                }
            }

            string queueUrl = GetUrl();
            if (string.IsNullOrWhiteSpace(queueUrl) || queueUrl.Equals("about:blank", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            _manager!.LogManager.WriteInfo(reason + " Harter WebView-Neustart.");
            _webViewProcessFailed = false;
            if (!await EnsureWebViewReadyAsync(recreate: true))
            {
                return false;
            }

            return await NavigateWebViewAsync(queueUrl);
        }

        /// <summary>
        /// Checks every navigation before it starts. A login or intermediate page is cancelled when
        /// a token is available or can be fetched, and a hard restart to the queue URL is scheduled
        /// in its place. The target URL is passed along, because Source still shows the previous
        /// page at this point.
        /// </summary>
        private void WebView_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
        {
            try
            {
                _manager!.LogManager.WriteInfo("WebView2 NavigationStarting: " + RedactSensitiveUrl(e.Uri));
                bool isLoginUrl = IsNorriraWebLoginUrl(e.Uri);
                if (!ShouldRedirectWebViewToQueue(e.Uri))
                {
                    return;
                }

                e.Cancel = true;
                ScheduleHardWebViewRestartToQueue(
                    isLoginUrl
                        ? "WebView Loginseite erkannt. Starte WebView mit WinMonitor-Token hart neu."
                        : "WebView Monitor-Zwischenansicht erkannt. Starte WebView hart neu.",
                    e.Uri);
            }
            catch (Exception ex)
            {
                _manager!.LogManager.WriteError("Login-Redirect im WebView fehlgeschlagen: " + _manager!.LogManager.GetErrorMessage(ex));
            }
        }
        private void EnsureReconnectTimer()
        {
            if (_reconnectTimer != null)
                return;

            _reconnectTimer = new System.Windows.Forms.Timer();
            _reconnectTimer.Tick += ReconnectTimer_Tick;
        }

        /// <summary>
        /// The timer is used as a one-shot. The pending flag is cleared before the await, so
        /// failures during the reconnect can schedule the next attempt.
        /// </summary>
        private async void ReconnectTimer_Tick(object? sender, EventArgs e)
        {
            _reconnectTimer!.Stop();
            _reconnectScheduled = false;
            await ReConnectAsync();
        }

        /// <summary>
        /// Schedules a reconnect with growing delay. Starting from 5, attempts wait 5, 10, 20, 40,
        /// 60, 60 … seconds, and Math.Max keeps at least 2. While one is pending, new requests are
        /// dropped and do not advance the backoff. Calls from other threads are sent to the UI
        /// thread.
        /// </summary>
        private void ScheduleReconnect(string reason, int? statusCode = null)
        {
            if (IsDisposed)
                return;

            if (InvokeRequired)
            {
                BeginInvoke(() => ScheduleReconnect(reason, statusCode));
                return;
            }

            EnsureReconnectTimer();
            if (_reconnectScheduled)
                return;

            int delay = Math.Max(2, _reconnectDelaySeconds);
            _reconnectDelaySeconds = Math.Min(_reconnectDelaySeconds * 2, MaxReconnectDelaySeconds);
            _reconnectScheduled = true;
            _reconnectTimer!.Interval = delay * 1000;
            string statusText = statusCode.HasValue ? $" HTTP {statusCode.Value}" : "";
            _manager!.LogManager.WriteInfo($"Auto-Reconnect in {delay}s (Grund: {reason}{statusText}).");
            _reconnectTimer.Start();
        }

        /// <summary>
        /// Called on any successful response or navigation. It also cancels a reconnect that is
        /// already pending and sets the next delay back to 5 seconds.
        /// </summary>
        private void ResetReconnectBackoff()
        {
            if (IsDisposed)
                return;

            if (InvokeRequired)
            {
                BeginInvoke(ResetReconnectBackoff);
                return;
            }

            _reconnectTimer?.Stop();
            _reconnectScheduled = false;
            _reconnectDelaySeconds = 5;
        }

        /// <summary>
        /// Sees every resource response, including scripts and styles, not only the main page. A
        /// status of 500 or above schedules a reconnect, 2xx and 3xx reset the backoff, and 4xx
        /// changes nothing.
        /// </summary>
        private void WebView_WebResourceResponseReceived(object? sender, CoreWebView2WebResourceResponseReceivedEventArgs e)
        {
            try
            {
                string responseRequestUri = e.Request?.Uri ?? "";
                var response = e.Response;
                if (response == null)
                    return;

                int status = response.StatusCode;
                if (ShouldLogWebResourceResponse(responseRequestUri, status))
                {
                    _manager!.LogManager.WriteInfo($"WebView2 Antwort: HTTP {status} für {RedactSensitiveUrl(responseRequestUri)}");
                }

                if (status >= 500)
                {
                    ScheduleReconnect("HTTP Fehler", status);
                }
                else if (status >= 200 && status < 400)
                {
                    ResetReconnectBackoff();
                }
            }
            catch
            {
                // Reconnect-Diagnose darf nie die WebView-Anzeige stören.
            }
        }

        /// <summary>
        /// Every status of 400 or above is logged. Successful responses are logged only for URIs
        /// that contain one of the markers below, checked without case, to keep the log small.
        /// </summary>
        private static bool ShouldLogWebResourceResponse(string requestUri, int statusCode)
        {
            if (statusCode >= 400)
                return true;

            if (string.IsNullOrWhiteSpace(requestUri))
                return false;

            return requestUri.IndexOf("/queue-lite", StringComparison.OrdinalIgnoreCase) >= 0
                || requestUri.IndexOf("/_framework/", StringComparison.OrdinalIgnoreCase) >= 0
                || requestUri.IndexOf(".styles.css", StringComparison.OrdinalIgnoreCase) >= 0
                || requestUri.IndexOf("blazor", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>
        /// A successful navigation that ended on a login or intermediate page triggers a hard
        /// restart. Otherwise it resets the backoff and checks the DOM, with blank-page recovery
        /// allowed. A failed navigation schedules a reconnect with the WebView error status.
        /// </summary>
        private async void WebView_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            _manager!.LogManager.WriteInfo($"WebView2 NavigationCompleted: Erfolg={e.IsSuccess}, Status={e.WebErrorStatus}, URL={RedactSensitiveUrl(GetCurrentWebViewUrl())}");
            if (e.IsSuccess)
            {
                if (ShouldRedirectWebViewToQueue(GetCurrentWebViewUrl()))
                {
                    ScheduleHardWebViewRestartToQueue("WebView Rückfallansicht nach Navigation erkannt. Starte WebView hart neu.");
                    return;
                }

                ResetReconnectBackoff();
                await LogWebViewDocumentDiagnosticsAsync("NavigationCompleted", recoverIfBlank: true);
            }
            else
            {
                ScheduleReconnect($"Navigation fehlgeschlagen: {e.WebErrorStatus}");
            }
        }

        /// <summary>
        /// The flag makes the next readiness check replace the control, since the old core may no
        /// longer be usable after a process failure.
        /// </summary>
        private void WebView_ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
        {
            _manager!.LogManager.WriteError($"WebView2 Prozessfehler: {e.ProcessFailedKind}");
            _webViewProcessFailed = true;
            ScheduleReconnect($"WebView2 Prozessfehler: {e.ProcessFailedKind}");
        }

        /// <summary>
        /// The DOM check runs without waiting and without recovery. Only NavigationCompleted may
        /// reload a blank page.
        /// </summary>
        private void WebView_DOMContentLoaded(object? sender, CoreWebView2DOMContentLoadedEventArgs e)
        {
            _manager!.LogManager.WriteInfo("WebView2 DOMContentLoaded: " + RedactSensitiveUrl(GetCurrentWebViewUrl()));
            _ = LogWebViewDocumentDiagnosticsAsync("DOMContentLoaded");
        }

        /// <summary>
        /// Waits 1200 ms so the page can render, then runs a script that reports document state.
        /// The script itself blanks token and monitorToken in the query before returning. Missing
        /// fields fall back to "", -1 or false. Errors are logged, never thrown.
        /// </summary>
        private async Task LogWebViewDocumentDiagnosticsAsync(string context, bool recoverIfBlank = false)
        {
            try
            {
                await Task.Delay(1200);
                if (webView21.CoreWebView2 == null)
                    return;

                string script = @"(() => {
  const body = document.body;
  const text = (body && body.innerText ? body.innerText : """").trim();
  const safeSearch = location.search.replace(/([?&](?:token|monitorToken)=)[^&]*/gi, ""$1<entfernt>"");
  return {
    readyState: document.readyState,
    title: document.title || """",
    url: location.origin + location.pathname + safeSearch,
    bodyTextLength: text.length,
    bodyChildCount: body ? body.children.length : -1,
    hasQueueLite: !!document.querySelector("".queue-lite""),
    hasBlazorError: !!document.querySelector(""#blazor-error-ui,.blazor-error-boundary""),
    snippet: text.substring(0, 240)
  };
})()";
                // ExecuteScriptAsync returns the script result serialized as JSON, which JsonNode
                // then parses into the object's fields.
                string result = await webView21.CoreWebView2.ExecuteScriptAsync(script);
                var diagnostic = JsonNode.Parse(result);
                string readyState = diagnostic?["readyState"]?.GetValue<string>() ?? "";
                string title = diagnostic?["title"]?.GetValue<string>() ?? "";
                string url = diagnostic?["url"]?.GetValue<string>() ?? "";
                int bodyTextLength = diagnostic?["bodyTextLength"]?.GetValue<int>() ?? -1;
                int bodyChildCount = diagnostic?["bodyChildCount"]?.GetValue<int>() ?? -1;
                bool hasQueueLite = diagnostic?["hasQueueLite"]?.GetValue<bool>() == true;
                bool hasBlazorError = diagnostic?["hasBlazorError"]?.GetValue<bool>() == true;
                string snippet = diagnostic?["snippet"]?.GetValue<string>() ?? "";

                _manager!.LogManager.WriteInfo(
                    $"WebView2 DOM-Diagnose ({context}): readyState={readyState}, title={title}, bodyTextLength={bodyTextLength}, bodyChildCount={bodyChildCount}, hasQueueLite={hasQueueLite}, hasBlazorError={hasBlazorError}, url={url}, snippet={snippet}");

                // Recovery runs once per form, only when allowed, when no .queue-lite element
                // exists and the body text is exactly empty. A missing length (-1) does not count
                // as blank.
                if (recoverIfBlank && !_blankWebViewRecoveryAttempted && !hasQueueLite && bodyTextLength == 0)
                {
                    _blankWebViewRecoveryAttempted = true;
                    _manager!.LogManager.WriteError("WebView2 zeigt nach erfolgreicher Navigation ein leeres DOM. Cache wird geleert und Queue einmal neu geladen.");
                    await webView21.CoreWebView2.CallDevToolsProtocolMethodAsync("Network.clearBrowserCache", "{}");
                    await NavigateWebViewAsync(GetUrl());
                }
            }
            catch (Exception ex)
            {
                _manager!.LogManager.WriteError("WebView2 DOM-Diagnose fehlgeschlagen: " + _manager!.LogManager.GetErrorMessage(ex));
            }
        }

        private static string GetApplicationVersion()
        {
            Version? version = typeof(FormMonitor).Assembly.GetName().Version;
            if (version == null)
                return "unbekannt";

            return version.Major + "." + version.Minor + "." + version.Build;
        }

        /// <summary>
        /// At start-up it runs silently. From the menu it also shows "up to date", unreadable data
        /// or failure dialogs. A newer version stores its download address, shows a ten-second
        /// balloon whose click opens the download, and asks in a dialog when run manually.
        /// </summary>
        private async Task CheckForUpdatesAsync(bool showUpToDateMessage)
        {
            try
            {
                _manager!.LogManager.WriteInfo("Update-Prüfung gestartet.");
                MonitorReleaseInfo? release = await LoadMonitorReleaseInfoAsync();
                if (release == null || string.IsNullOrWhiteSpace(release.Version))
                {
                    if (showUpToDateMessage)
                    {
                        MessageBox.Show("Update-Informationen konnten nicht gelesen werden.", "Norrira Monitor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    return;
                }

                string currentVersion = GetApplicationVersion();
                _manager!.LogManager.WriteInfo($"Update-Prüfung: installiert={currentVersion}, verfügbar={release.Version}.");

                if (IsNewerVersion(release.Version, currentVersion))
                {
                    // An empty download address in the release data falls back to the fixed
                    // installer address.
                    _latestUpdateDownloadUrl = string.IsNullOrWhiteSpace(release.DownloadUrl) ? MonitorInstallerDownloadUrl : release.DownloadUrl;
                    notifyIcon1.ShowBalloonTip(
                        10000,
                        "Norrira Monitor Update",
                        "Version " + release.Version + " ist verfügbar.",
                        ToolTipIcon.Info);

                    if (showUpToDateMessage)
                    {
                        DialogResult result = MessageBox.Show(
                            $"Version {release.Version} ist verfügbar.\nInstalliert ist Version {currentVersion}.\n\nDownload öffnen?",
                            "Norrira Monitor Update",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Information);
                        if (result == DialogResult.Yes)
                        {
                            OpenUpdateDownload();
                        }
                    }
                }
                else if (showUpToDateMessage)
                {
                    MessageBox.Show(
                        "Norrira Monitor ist aktuell.\nInstallierte Version: " + currentVersion,
                        "Norrira Monitor Update",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                _manager!.LogManager.WriteError("Update-Prüfung fehlgeschlagen: " + _manager!.LogManager.GetErrorMessage(ex));
                if (showUpToDateMessage)
                {
                    ShowUpdateFailureDialog();
                }
            }
        }

        /// <summary>
        /// Offers the log file, or the logs folder while the file does not exist yet, and the
        /// installer download, each handed to the shell.
        /// </summary>
        private void ShowUpdateFailureDialog()
        {
            // Without a known log file, both paths end up empty, so the file check fails and the
            // folder check runs on an empty path.
            string logFile = _manager!.LogManager.CurrentLogFile ?? "";
            string logFolder = Path.GetDirectoryName(logFile) ?? "";
            bool isLogFile = File.Exists(logFile);
            using UpdateFailureDialog dialog = new UpdateFailureDialog(
                isLogFile ? logFile : logFolder,
                isLogFile,
                isLogFile || Directory.Exists(logFolder),
                () =>
                {
                    // The first action opens the log through LogManager when the file exists, and
                    // otherwise hands the folder to the shell.
                    if (isLogFile)
                        _manager!.LogManager.OpenLog();
                    else
                        Process.Start(new ProcessStartInfo { FileName = logFolder, UseShellExecute = true });
                },
                () => Process.Start(new ProcessStartInfo { FileName = Updates.MonitorUpdateBrowserHelp.Resolve(null, MonitorInstallerDownloadUrl).ToString(), UseShellExecute = true }));
            // Shown modally over this form. The using declaration disposes the dialog when the
            // method returns.
            dialog.ShowDialog(this);
        }

        /// <summary>
        /// Compares after removing any pre-release suffix. Example: "1.5.0-beta" against "1.4.2" is
        /// newer. An unreadable latest version never counts as newer; an unreadable current one
        /// always does. A two-part "1.5" ranks below "1.5.0", because the missing build part
        /// compares lower.
        /// </summary>
        private static bool IsNewerVersion(string latestVersion, string currentVersion)
        {
            if (!Version.TryParse(NormalizeVersion(latestVersion), out Version? latest))
                return false;
            if (!Version.TryParse(NormalizeVersion(currentVersion), out Version? current))
                return true;
            return latest > current;
        }

        /// <summary>
        /// Trims the value and cuts at the first '-', so "2.0.1-rc2" gives "2.0.1". Null becomes
        /// "".
        /// </summary>
        private static string NormalizeVersion(string value)
        {
            string version = (value ?? "").Trim();
            int preReleaseIndex = version.IndexOf("-", StringComparison.Ordinal);
            if (preReleaseIndex >= 0)
            {
                version = version.Substring(0, preReleaseIndex);
            }
            return version;
        }

        /// <summary>
        /// Reads JSON with "version" and "downloadUrl" from MonitorReleaseUrl. A missing version
        /// gives "", which the caller reports as unreadable. A missing download address falls back
        /// to the installer constant. A JSON null document returns null.
        /// </summary>
        private async Task<MonitorReleaseInfo?> LoadMonitorReleaseInfoAsync()
        {
            using HttpClient client = new HttpClient();
            using HttpResponseMessage response = await client.GetAsync(_manager!.MyConfig.MonitorReleaseUrl);
            // A non-success status throws. The caller catches the exception and shows the failure
            // dialog only for a manual check.
            response.EnsureSuccessStatusCode();
            // A field that is present but not a string makes GetValue throw, which the caller
            // handles like any other failed check.
            JsonNode? node = JsonNode.Parse(await response.Content.ReadAsStringAsync());
            if (node == null)
                return null;
            return new MonitorReleaseInfo
            {
                Version = node["version"]?.GetValue<string>() ?? "",
                DownloadUrl = node["downloadUrl"]?.GetValue<string>() ?? MonitorInstallerDownloadUrl
            };
        }

        /// <summary>
        /// Holds the release data read from the update feed. Both values default to "".
        /// </summary>
        private sealed class MonitorReleaseInfo
        {
            public string Version { get; init; } = "";
            public string DownloadUrl { get; init; } = "";
        }

        /// <summary>
        /// Only absolute http or https addresses go to the shell. Anything else, including an empty
        /// or relative value, is replaced by the installer address.
        /// </summary>
        private void OpenUpdateDownload()
        {
            string url = string.IsNullOrWhiteSpace(_latestUpdateDownloadUrl) ? MonitorInstallerDownloadUrl : _latestUpdateDownloadUrl;
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? downloadUri)
                || (downloadUri.Scheme != Uri.UriSchemeHttps && downloadUri.Scheme != Uri.UriSchemeHttp))
            {
                url = MonitorInstallerDownloadUrl;
            }
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }

        private void notifyIcon1_BalloonTipClicked(object? sender, EventArgs e)
        {
            OpenUpdateDownload();
        }

        /// <summary>
        /// Coming from minimized, it restores the window, fits it to the screen (the default size
        /// on the first restore) and reloads the page if asked. A maximized window is reset to the
        /// default size. Show and Activate run in every case and bring the window forward.
        /// </summary>
        private void ShowMe(bool refresh)
        {
            if (this.WindowState == FormWindowState.Minimized)
            {
                this.WindowState = FormWindowState.Normal;
                EnsureMonitorWindowBounds(forceDefault: !_windowBoundsInitialized);
                if (refresh)
                {
                    RefreshWebsiteAsync();
                }
            }
            else if (this.WindowState == FormWindowState.Maximized)
            {
                EnsureMonitorWindowBounds(forceDefault: true);
            }

            this.Show();
            this.Activate();
        }

        /// <summary>
        /// Computes a default size that fits the screen. Example: a 1280x720 work area gives
        /// min(1363, max(980, 1200)) = 1200 by min(677, max(560, 640)) = 640, centered. Resizing is
        /// needed when forced or when the outer size is outside the work area or the minimum. A
        /// window fully off-screen is moved 40 px into the work area.
        /// </summary>
        private void EnsureMonitorWindowBounds(bool forceDefault)
        {
            try
            {
                var screen = Screen.FromControl(this);
                var workArea = screen.WorkingArea;
                var defaultSize = new Size(
                    Math.Min(DefaultMonitorClientSize.Width, Math.Max(MinimumMonitorClientSize.Width, workArea.Width - 80)),
                    Math.Min(DefaultMonitorClientSize.Height, Math.Max(MinimumMonitorClientSize.Height, workArea.Height - 80)));

                // The check compares the outer Width and Height, borders included, while the
                // target size is applied to the client area.
                bool needsResize = forceDefault || this.Width > workArea.Width || this.Height > workArea.Height || this.Width < MinimumMonitorClientSize.Width || this.Height < MinimumMonitorClientSize.Height;
                if (needsResize)
                {
                    this.WindowState = FormWindowState.Normal;
                    this.ClientSize = defaultSize;
                    this.Location = new Point(
                        workArea.Left + Math.Max(0, (workArea.Width - this.Width) / 2),
                        workArea.Top + Math.Max(0, (workArea.Height - this.Height) / 2));
                    _manager!.LogManager.WriteInfo($"Monitorfenster gesetzt: {this.Width}x{this.Height} bei {this.Location.X},{this.Location.Y}.");
                }

                // Checked even without a resize, so a window left on a disconnected screen is
                // brought back.
                if (!workArea.IntersectsWith(this.Bounds))
                {
                    this.Location = new Point(workArea.Left + 40, workArea.Top + 40);
                    _manager!.LogManager.WriteInfo($"Monitorfenster war außerhalb des sichtbaren Bereichs und wurde verschoben: {this.Location.X},{this.Location.Y}.");
                }

                _windowBoundsInitialized = true;
            }
            catch (Exception ex)
            {
                _manager!.LogManager.WriteError("Monitorfenster konnte nicht auf Standardgröße gesetzt werden: " + _manager!.LogManager.GetErrorMessage(ex));
            }
        }

		/// <summary>
		/// A tray click shows the window without reloading the page.
		/// </summary>
		private void notifyIcon1_Click(object? sender, EventArgs e)
		{
			ShowMe(false);
		}

		private void FormMonitor_Resize(object? sender, EventArgs e)
		{
		}

		/// <summary>
		/// Closing the window by hand only minimizes it, so the tray icon, timers and WebSocket
		/// keep running. The tray's exit item goes through Application.Exit, which arrives as
		/// ApplicationExitCall and lets the close go ahead.
		/// </summary>
		private void FormMonitor_FormClosing(object? sender, FormClosingEventArgs e)
		{
			// Außer beim Beenden der Anwendung oder beim Herunterfahren wird das Fenster nur minimiert.
			if (e.CloseReason != CloseReason.ApplicationExitCall &&
				e.CloseReason != CloseReason.WindowsShutDown)
			{
				e.Cancel = true;
				this.WindowState = FormWindowState.Minimized;
			}
		}

		private void toolStripMenuItemExit_Click(object? sender, EventArgs e)
		{
			Application.Exit();
		}

		private void toolStripMenuItemLogin_Click(object? sender, EventArgs e)
		{
			ShowLogin();
		}

        /// <summary>
        /// The token is refreshed synchronously first, so the hard restart, which runs later
        /// through BeginInvoke, builds its URL with the new token.
        /// </summary>
        private void toolStripMenuItemReConnect_Click(object? sender, EventArgs e)
        {
            ForceTokenRefresh();
            ScheduleHardWebViewRestartToQueue("Anzeige manuell aktualisiert. Starte WebView hart neu.");
        }
        /// <summary>
        /// A manual check shows a dialog in every outcome, including "up to date".
        /// </summary>
        private async void toolStripMenuItemCheckUpdates_Click(object? sender, EventArgs e)
        {
            await CheckForUpdatesAsync(showUpToDateMessage: true);
        }
        /// <summary>
        /// Also runs when contextMenuStrip1_Opening sets Checked in code. Syncing to true rewrites
        /// the value with the quoted path. Syncing to false deletes the value, even when it points
        /// at another path.
        /// </summary>
        private void toolStripMenuItemAutostart_CheckedChanged(object? sender, EventArgs e)
		{
			SetAutostart(toolStripMenuItemAutostart.Checked);
		}

		/// <summary>
		/// The autostart command always names the executable in the folder that
		/// Tools.GetCurrentPath returns.
		/// </summary>
		private string GetExePath()
		{
			return Path.Combine(_manager!.Tools.GetCurrentPath(), "Norrira.exe");
		}

		private string GetAutostartCommand()
		{
			return QuoteCommandPath(GetExePath());
		}

		/// <summary>
		/// Removes quotes at both ends and then wraps the path in one pair, so quoted and unquoted
		/// input give the same result. Example: C:\App\x.exe and "C:\App\x.exe" both become
		/// "C:\App\x.exe" in quotes.
		/// </summary>
		private static string QuoteCommandPath(string path)
		{
			return "\"" + path.Trim('"') + "\"";
		}

		/// <summary>
		/// Accepts the stored command with or without quotes, compared without case. A null or
		/// blank value never matches.
		/// </summary>
		private static bool IsCurrentAutostartValue(object? value, string exePath)
		{
			string? command = value?.ToString();
			if (string.IsNullOrWhiteSpace(command))
			{
				return false;
			}

			return string.Equals(command, QuoteCommandPath(exePath), StringComparison.OrdinalIgnoreCase)
				|| string.Equals(command, exePath, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Writes or deletes the Run value. A missing Run key leaves everything unchanged.
		/// DeleteValue with false does not throw when the value is already gone. Any registry error
		/// is ignored, so the menu check can differ from the registry until the next Opening sync.
		/// </summary>
		private void SetAutostart(bool autoStart)
		{
			try
			{
				using RegistryKey? key = Registry.CurrentUser.OpenSubKey(AutostartRegistryPath, true);
				if (key == null)
				{
					return;
				}

				if (autoStart)
				{
					key.SetValue(AutostartRegistryValueName, GetAutostartCommand());
				}
				else
				{
					key.DeleteValue(AutostartRegistryValueName, false);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Each time the menu opens, the check mark is set from the registry. It is written only
		/// when it differs, because every assignment fires CheckedChanged and so writes the
		/// registry again. A missing value unchecks the item. A value for a different path counts
		/// as not set.
		/// </summary>
		private void contextMenuStrip1_Opening(object? sender, CancelEventArgs e)
		{
			try
			{
				using RegistryKey? key = Registry.CurrentUser.OpenSubKey(AutostartRegistryPath, true);
				if (key == null)
				{
					return;
				}

				object? currentValue = key.GetValue(AutostartRegistryValueName);
				if (currentValue == null)
				{
					if (toolStripMenuItemAutostart.Checked)
					{
						toolStripMenuItemAutostart.Checked = false;
					}
					return;
				}

				bool isCurrentValue = IsCurrentAutostartValue(currentValue, GetExePath());
				if (toolStripMenuItemAutostart.Checked != isCurrentValue)
				{
					toolStripMenuItemAutostart.Checked = isCurrentValue;
				}
			}
			catch
			{
			}
		}
    }
    
}
