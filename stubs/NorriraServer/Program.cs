/*
 * Stand-in for the Norrira web API, its queue site, its signal server and its download site, which
 * cannot be had here. It knows one account and serves only what the monitor calls:
 *   GET  /norriraapi/Norrira/Api/v1/authorize       Basic user:password and ClientId header → JWT
 *   GET  /norriraapi/Norrira/Api/v1/maximize        Bearer → true once per client after an item is due
 *   POST /norriraapi/Norrira/Api/v1/registerclient  Bearer → logs the client
 *   POST /norriraapi/Norrira/Api/v1/webhooks        {"address": …} → records a webhook address
 *   GET  /norriraqueue/queue-lite?token=…           the queue page, or 302 to /norriraweb/login
 *   WS   /ws/monitor?clientId=…&user=…&secret=…     sends {"type":"wake"} when an item is due
 *   POST /stub/items (title=…)                      the stand-in's own way to make a queue item due
 *   GET  /NorriraWeb/download/monitor-release       {"version": …, "downloadUrl": …/monitor}
 *   GET  /NorriraWeb/download/monitor               the download: a small text file, no installer
 * Tokens are HS256 JWTs signed with a random key of this run, so a restart makes old tokens invalid.
 * Options: --User, --Password, --ClientId, --WebSocketSecret, --TokenMinutes, --ReleaseVersion.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

// One lock guards the item list, the due counter and every client's last-seen count. Posting to
// /stub/items raises the counter, then tries to send a wake message to every registered socket and
// a POST to every recorded webhook address. Maximize compares the caller's stored count with the
// counter and stores the new count, so several items posted between two calls still give one true.
// Authorize only seeds a client's count when it has none, so items made due before that client's
// first token never count. ClientOf allows no clock skew when it checks a token.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
builder.WebHost.UseShutdownTimeout(TimeSpan.FromSeconds(2));
var app = builder.Build();
var accountUser = app.Configuration["User"] ?? "demo";
var accountPassword = app.Configuration["Password"] ?? "demo";
var accountClientId = app.Configuration["ClientId"] ?? "monitor-1";
var webSocketSecret = app.Configuration["WebSocketSecret"] ?? "stub-secret";
var tokenMinutes = int.Parse(app.Configuration["TokenMinutes"] ?? "60");
var releaseVersion = app.Configuration["ReleaseVersion"] ?? "1.0.0";

var signingKey = new SymmetricSecurityKey(RandomNumberGenerator.GetBytes(32));
var tokenHandler = new JsonWebTokenHandler();
var gate = new object();
var items = new List<string>();
var dueCount = 0;
var dueSeenByClient = new Dictionary<string, int>();
var webhookAddresses = new ConcurrentDictionary<string, DateTime>();
var sockets = new ConcurrentDictionary<WebSocket, string>();
var webhookClient = new HttpClient();
const string Api = "/norriraapi/Norrira/Api/v1";

// The client id of a token whose signature and lifetime are valid, else null.
async Task<string?> ClientOf(string? token)
{
    if (string.IsNullOrEmpty(token))
        return null;
    var result = await tokenHandler.ValidateTokenAsync(token, new TokenValidationParameters
    {
        IssuerSigningKey = signingKey,
        ValidateIssuer = false,
        ValidateAudience = false,
        ClockSkew = TimeSpan.Zero
    });
    return result.IsValid ? result.Claims["client_id"] as string : null;
}

string? BearerOf(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header["Bearer ".Length..].Trim() : null;
}

string BasicOf(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    try
    {
        return header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) ? Encoding.UTF8.GetString(Convert.FromBase64String(header["Basic ".Length..].Trim())) : "";
    }
    catch (FormatException)
    {
        return "";
    }
}

app.UseWebSockets();

app.MapGet(Api + "/authorize", (HttpRequest request) =>
{
    var clientId = request.Headers["ClientId"].ToString();
    if (BasicOf(request) != accountUser + ":" + accountPassword || clientId != accountClientId)
    {
        app.Logger.LogWarning("authorize abgelehnt für Client {ClientId}", clientId);
        return Results.Unauthorized();
    }

    lock (gate)
        dueSeenByClient.TryAdd(clientId, dueCount);
    var token = tokenHandler.CreateToken(new SecurityTokenDescriptor
    {
        Claims = new Dictionary<string, object> { ["sub"] = accountUser, ["client_id"] = clientId },
        Expires = DateTime.UtcNow.AddMinutes(tokenMinutes),
        SigningCredentials = new SigningCredentials(signingKey, SecurityAlgorithms.HmacSha256)
    });
    app.Logger.LogInformation("Token für {User}/{ClientId} ausgestellt, gültig {Minutes} min", accountUser, clientId, tokenMinutes);
    return Results.Json(token);
});

app.MapGet(Api + "/maximize", async (HttpRequest request) =>
{
    var clientId = await ClientOf(BearerOf(request));
    if (clientId == null)
        return Results.Unauthorized();
    lock (gate)
    {
        var seen = dueSeenByClient.TryGetValue(clientId, out var value) ? value : dueCount;
        dueSeenByClient[clientId] = dueCount;
        if (seen < dueCount)
            app.Logger.LogInformation("maximize: true für {ClientId}", clientId);
        return Results.Text(seen < dueCount ? "true" : "false");
    }
});

app.MapPost(Api + "/registerclient", async (HttpRequest request) =>
{
    var clientId = await ClientOf(BearerOf(request));
    if (clientId == null)
        return Results.Unauthorized();
    app.Logger.LogInformation("Client {ClientId} registriert", clientId);
    return Results.Ok();
});

app.MapPost(Api + "/webhooks", (WebhookRegistration registration) =>
{
    if (!Uri.TryCreate(registration.Address, UriKind.Absolute, out _))
        return Results.BadRequest();
    webhookAddresses[registration.Address] = DateTime.Now;
    app.Logger.LogInformation("Webhook-Adresse {Address} registriert", registration.Address);
    return Results.Ok();
});

app.MapGet("/norriraqueue/queue-lite", async (HttpRequest request) =>
{
    if (await ClientOf(request.Query["token"]) == null)
        return Results.Redirect("/norriraweb/login");
    string list;
    lock (gate)
        list = items.Count == 0 ? "<li>Keine fälligen Vorgänge.</li>" : string.Concat(items.Select(item => "<li>" + WebUtility.HtmlEncode(item) + "</li>"));
    return Results.Content("<!doctype html><html><head><meta charset=\"utf-8\"><title>Norrira Queue</title></head><body><h1>Warteschlange</h1><ul class=\"queue-lite\">" + list + "</ul></body></html>", "text/html; charset=utf-8");
});

app.MapGet("/norriraweb/login", () =>
    Results.Content("<!doctype html><html><head><meta charset=\"utf-8\"><title>Norrira Anmeldung</title></head><body><h1>Anmeldung</h1><p>Bitte melden Sie sich an.</p></body></html>", "text/html; charset=utf-8"));

app.Map("/ws/monitor", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest || context.Request.Query["secret"] != webSocketSecret)
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        return;
    }

    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var buffer = new byte[4096];
    var first = await socket.ReceiveAsync(buffer, context.RequestAborted);
    string? token = null;
    try
    {
        using var register = JsonDocument.Parse(buffer.AsMemory(0, first.Count));
        token = register.RootElement.GetProperty("token").GetString();
    }
    catch (Exception ex) when (ex is JsonException || ex is KeyNotFoundException || ex is InvalidOperationException)
    {
    }

    var clientId = await ClientOf(token);
    if (clientId == null)
    {
        app.Logger.LogWarning("WebSocket: Anmeldung mit ungültigem Token abgelehnt");
        await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "Token ungültig", CancellationToken.None);
        return;
    }

    sockets[socket] = clientId;
    app.Logger.LogInformation("WebSocket für {ClientId} verbunden", clientId);
    try
    {
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, context.RequestAborted);
            if (result.MessageType == WebSocketMessageType.Close)
                break;
        }
    }
    catch (Exception ex) when (ex is WebSocketException || ex is OperationCanceledException)
    {
    }
    finally
    {
        sockets.TryRemove(socket, out _);
    }
});

app.MapPost("/stub/items", async (HttpRequest request) =>
{
    var title = request.HasFormContentType ? (await request.ReadFormAsync())["title"].ToString() : request.Query["title"].ToString();
    if (string.IsNullOrWhiteSpace(title))
        return Results.BadRequest("title fehlt");
    lock (gate)
    {
        items.Add(DateTime.Now.ToString("HH:mm:ss") + " " + title);
        dueCount++;
    }

    var wake = Encoding.UTF8.GetBytes("{\"type\":\"wake\"}");
    var woken = 0;
    foreach (var socket in sockets.Keys)
    {
        try
        {
            await socket.SendAsync(wake, WebSocketMessageType.Text, true, CancellationToken.None);
            woken++;
        }
        catch (Exception ex) when (ex is WebSocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
        {
        }
    }

    var notified = 0;
    foreach (var address in webhookAddresses.Keys)
    {
        try
        {
            using var response = await webhookClient.PostAsJsonAsync(address, new { type = "due", title });
            notified++;
        }
        catch (HttpRequestException)
        {
        }
    }

    app.Logger.LogInformation("Vorgang {Title} fällig: {Woken} WebSocket(s), {Notified} Webhook(s)", title, woken, notified);
    return Results.Ok(new { title, webSockets = woken, webhooks = notified });
});

app.MapGet("/NorriraWeb/download/monitor-release", (HttpRequest request) =>
    Results.Json(new { version = releaseVersion, downloadUrl = $"{request.Scheme}://{request.Host}/NorriraWeb/download/monitor" }));

app.MapGet("/NorriraWeb/download/monitor", () =>
    Results.File(Encoding.UTF8.GetBytes($"Norrira Monitor {releaseVersion}: Download der Stand-in, kein Installationsprogramm.\n"), "application/octet-stream", $"Norrira-Monitor-{releaseVersion}.txt"));

app.Run();

internal sealed record WebhookRegistration(string Address);
