/*
 * Keeps one WebSocket connection to the signal server on a background task and raises OnWake when
 * a wake message arrives. Start cancels any earlier run, builds the URL with client id, user and
 * secret in the query, and launches RunAsync. RunAsync connects, sends a register message and
 * reads until the socket closes, then retries every five seconds until Stop cancels it. OnWake
 * fires on that background thread, so handlers touching Windows Forms controls must marshal to the
 * UI thread.
 */
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Norrira.Win.Monitor.Main;

/// <summary>
/// WebSocket-Client für das Echtzeitsignal. Typ "wake" meldet kurz vor Fälligkeit.
/// </summary>
public class WebSocketManager
{
    private readonly Manager _manager;
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _cts;
    private Task? _worker;
    private string _url = "";
    private string _secret = "";
    private string _clientId = "";
    private string _userName = "";
    private string _token = "";

    public event Action? OnWake;

    public WebSocketManager(Manager manager)
    {
        _manager = manager;
    }

    public void Start(string url, string secret, string clientId, string userName, string token)
    {
        // Cancels the earlier loop before its fields are overwritten.
        Stop();
        _url = AppendQuery(url, clientId, userName, secret);
        _secret = secret;
        _clientId = clientId;
        _userName = userName;
        _token = token;
        _cts = new CancellationTokenSource();
        // The current token is captured here, so a later Start that creates a new source leaves
        // the old loop cancelled.
        var cancellationToken = _cts.Token;
        _worker = Task.Run(() => RunAsync(cancellationToken));
    }

    public void Stop()
    {
        try {
            if (_cts != null)
                _cts.Cancel();
        }
        catch {
        }

        try {
            if (_socket != null)
                _socket.Dispose();
        }
        catch {
        }
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                _socket?.Dispose();
                _socket = new ClientWebSocket();
                // Proxys wie ngrok können offene, scheinbar untätige WebSockets abbrechen.
                // Der Client hält deshalb zusätzlich von selbst einen Heartbeat.
                _socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(30);
                var uri = new Uri(_url);
                // The logged address hides the secret and every other query value except clientId
                // and user.
                _manager.LogManager.WriteInfo("Verbinde WebSocket " + RedactSensitiveUri(uri) + " …");
                await _socket.ConnectAsync(uri, cancellationToken);
                await SendRegisterAsync(cancellationToken);
                await ReceiveLoopAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                _manager.LogManager.WriteError("WebSocket Fehler: " + _manager.LogManager.GetErrorMessage(ex));
            }

            try
            {
                // Waits five seconds after every end of a connection, clean or failed;
                // cancellation during the wait ends the loop.
                await Task.Delay(5000, cancellationToken);
            }
            catch (TaskCanceledException)
            {
                break;
            }
        }
    }

    private async Task SendRegisterAsync(CancellationToken cancellationToken)
    {
        var json = JsonSerializer.Serialize(new {
            kind = "register",
            clientId = _clientId,
            user = _userName,
            token = _token,
            secret = _secret
        });
        var bytes = Encoding.UTF8.GetBytes(json);
        await _socket!.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancellationToken);
    }

    private async Task ReceiveLoopAsync(CancellationToken cancellationToken)
    {
        // Each ReceiveAsync result is decoded and handled on its own, with up to 2048 bytes per
        // call.
        var buffer = new byte[2048];
        while (!cancellationToken.IsCancellationRequested && _socket!.State == WebSocketState.Open)
        {
            WebSocketReceiveResult result;
            try
            {
                result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            if (result.MessageType == WebSocketMessageType.Close)
            {
                _manager.LogManager.WriteInfo("WebSocket geschlossen.");
                return;
            }

            var msg = Encoding.UTF8.GetString(buffer, 0, result.Count);
            HandleMessage(msg);
        }
    }

    private void HandleMessage(string message)
    {
        // Accepts the bare text wake or any text containing the quoted word, with case ignored;
        // for example, {"type":"WAKE"} raises OnWake.
        var msg = message.Trim().ToLower();
        if (msg == "wake" || msg.Contains("\"wake\""))
            OnWake?.Invoke();
    }

    /// <summary>
    /// Adds escaped clientId, user and secret after any existing query; for example, a base ending
    /// ?a=1 gives ?a=1&amp;clientId=…&amp;user=…&amp;secret=…. On a parse error the base URL is
    /// returned unchanged.
    /// </summary>
    private string AppendQuery(string baseUrl, string clientId, string userName, string secret)
    {
        try
        {
            var b = new UriBuilder(baseUrl);
            var query = new StringBuilder(b.Query);
            void add(string key, string value)
            {
                if (query.Length > 0) query.Append("&");
                query.Append(Uri.EscapeDataString(key));
                query.Append("=");
                query.Append(Uri.EscapeDataString(value));
            }
            // UriBuilder.Query includes the leading question mark, which is removed here so it is
            // not doubled when the query is assigned back.
            if (query.Length > 0 && query[0] == '?') query.Remove(0, 1);
            add("clientId", clientId ?? "");
            add("user", userName ?? "");
            add("secret", secret ?? "");
            b.Query = query.ToString();
            return b.Uri.ToString();
        }
        catch
        {
            return baseUrl;
        }
    }

    /// <summary>
    /// Rebuilds the query with clientId and user shown decoded and every other value replaced by
    /// &lt;entfernt&gt;, so the secret value does not appear in the result.
    /// </summary>
    private static string RedactSensitiveUri(Uri uri)
    {
        var builder = new UriBuilder(uri) { Query = "" };
        var values = new List<string>();
        foreach (var pair in uri.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = pair.IndexOf('=');
            var key = separator >= 0 ? pair[..separator] : pair;
            var value = separator >= 0 ? pair[(separator + 1)..] : "";
            var decoded = Uri.UnescapeDataString(key).ToLowerInvariant();
            values.Add(decoded == "clientid" || decoded == "user" ? Uri.UnescapeDataString(key) + "=" + Uri.UnescapeDataString(value) : Uri.UnescapeDataString(key) + "=<entfernt>");
        }
        builder.Query = string.Join("&", values);
        return builder.Uri.ToString();
    }
}
