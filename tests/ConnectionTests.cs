/*
 * Tests the monitor's HTTP API client, its WebSocket client and its webhook manager against
 * servers on 127.0.0.1. Most tests write a Norrira.ini whose WebApiUrl points at a LocalServer,
 * build a Manager on it with MonitorIni.Start, call one client method and then check both the
 * result and the requests the server recorded. The WebSocket test uses WebSocketTestServer instead
 * and gets the client's handshake line and first message back from ServeOneAsync once the client
 * has been stopped.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Norrira.Win.Monitor.Main;
using Xunit;

namespace Norrira.Tests;

public class ConnectionTests
{
    private static Manager StartAgainst(LocalServer server)
        => MonitorIni.Start($"[Config]\r\nWebApiUrl={server.Url}api/\r\n[{{user}}]\r\nClientId=monitor-1\r\nUserName=anna\r\nPassword=geheim\r\n");

    [Fact]
    public void GetTokenSendsCredentialsAndKeepsTheTokenWithoutQuotes()
    {
        // The body has spaces and quotes around the token, so the two asserts below show that
        // GetToken strips both.
        using var server = new LocalServer(path => (200, " \"a.b.c\" "));
        var manager = StartAgainst(server);

        Assert.Equal("a.b.c", manager.ApiManager.GetToken());
        // The second call must not reach the server: Single below fails if two requests were
        // recorded, so the token from the first call is kept.
        Assert.Equal("a.b.c", manager.ApiManager.GetToken());
        var request = server.Requests.Single();
        Assert.Equal("GET /api/authorize", request.Method + " " + request.Path);
        // Basic credentials are the Base64 of the UTF-8 text "user:password" taken from the user
        // section.
        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("anna:geheim")), request.Headers["Authorization"]);
        Assert.Equal("monitor-1", request.Headers["ClientId"]);
        Assert.True(manager.ApiManager.IsServiceOk());
    }

    [Fact]
    public void GetTokenRefusedGivesEmptyTokenAndAnErrorLine()
    {
        // A refusal with status 401 and an empty body.
        using var server = new LocalServer(path => (401, ""));
        var manager = StartAgainst(server);

        Assert.Equal("", manager.ApiManager.GetToken());
        Assert.False(manager.ApiManager.IsServiceOk());
        // Errors are logged with the "[####]" marker, the method name and the HTTP status.
        Assert.Contains("[####] ApiManager.GetToken: HTTP 401", MonitorIni.Log());
    }

    [Fact]
    public void MaximizeIsTrueOnlyForTheBodyTrueAndRegisterClientPostsTheBearerToken()
    {
        // The lambda below reads this variable on each request, so assigning a new tuple in the
        // loop changes what later /maximize calls receive.
        var maximizeAnswer = (Status: 200, Body: "true");
        using var server = new LocalServer(path => path.EndsWith("/maximize") ? maximizeAnswer : (200, "a.b.c"));
        var manager = StartAgainst(server);
        // The token is put into MyConfig first; Maximize and RegisterClient send it as a Bearer
        // header.
        manager.MyConfig.TokenString = manager.ApiManager.GetToken();

        Assert.True(manager.ApiManager.Maximize());
        Assert.Equal("Bearer a.b.c", server.Requests.Last().Headers["Authorization"]);
        // A quoted true, a capitalised True and a true body under status 401 each give false; in
        // these cases only status 200 with the exact body true gives true.
        foreach (var other in new[] { (200, "\"true\""), (200, "True"), (401, "true") })
        {
            maximizeAnswer = other;
            Assert.False(manager.ApiManager.Maximize());
        }

        manager.ApiManager.RegisterClient();
        var register = server.Requests.Last();
        Assert.Equal("POST /api/registerclient", register.Method + " " + register.Path);
        Assert.Equal("Bearer a.b.c", register.Headers["Authorization"]);
    }

    [Fact]
    public async Task WebSocketManagerRegistersAndRaisesOnWake()
    {
        using var server = new WebSocketTestServer();
        // ServeOneAsync starts before the client connects; the listener already accepts, so the
        // connection waits until the server reads it.
        var served = server.ServeOneAsync("{\"type\":\"wake\"}");
        var manager = MonitorIni.Start("[Config]\r\n");
        var webSocketManager = new WebSocketManager(manager);
        using var woken = new ManualResetEventSlim();
        webSocketManager.OnWake += woken.Set;

        webSocketManager.Start(server.Url, "s3 cret", "monitor-1", "anna", "a.b.c");
        try
        {
            Assert.True(woken.Wait(TimeSpan.FromSeconds(10)));
        }
        finally
        {
            // Stop runs in finally so that the client is stopped even when the wake event never
            // came.
            webSocketManager.Stop();
        }

        var (requestLine, registerMessage) = await served;
        // The space in the secret is sent as %20 in the query string.
        Assert.Equal("GET /ws/monitor?clientId=monitor-1&user=anna&secret=s3%20cret HTTP/1.1", requestLine);
        using var register = JsonDocument.Parse(registerMessage);
        Assert.Equal("register", register.RootElement.GetProperty("kind").GetString());
        Assert.Equal("monitor-1", register.RootElement.GetProperty("clientId").GetString());
        Assert.Equal("anna", register.RootElement.GetProperty("user").GetString());
        Assert.Equal("a.b.c", register.RootElement.GetProperty("token").GetString());
        // The register message repeats the same values as JSON properties next to "kind".
        Assert.Equal("s3 cret", register.RootElement.GetProperty("secret").GetString());
    }

    [Fact]
    public async Task WebHookManagerRegistersItsAddressAndAnswersMessagesWithOk()
    {
        using var server = new LocalServer(path => (200, ""));
        var manager = StartAgainst(server);
        // A free port is probed so the webhook listener can bind the address.
        var address = "http://127.0.0.1:" + LocalServer.FreePort() + "/notifications/";

        // The address is posted as a JSON object with a single "address" property.
        await manager.WebHookManager.RegisterClientAsync(server.Url + "webhooks", address);
        var register = server.Requests.Single();
        Assert.Equal("POST /webhooks", register.Method + " " + register.Path);
        Assert.StartsWith("application/json", register.Headers["Content-Type"]);
        Assert.Equal("{\"address\":\"" + address + "\"}", register.Body);

        manager.WebHookManager.StartListening(address);
        // The raw client announces 100 body bytes, sends only a few and then closes, so the
        // listener receives a broken request. The real POST that follows must still be answered
        // with "OK".
        using (var dropped = new TcpClient("127.0.0.1", new Uri(address).Port))
        {
            var head = Encoding.ASCII.GetBytes("POST /notifications/ HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: 100\r\n\r\n{\"type\"");
            dropped.GetStream().Write(head, 0, head.Length);
        }
        // The ten-second timeout makes a listener that stops answering fail the test instead of
        // hanging it.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        var answer = await client.PostAsync(address, new StringContent("{\"type\":\"due\"}"));
        Assert.Equal("OK", await answer.Content.ReadAsStringAsync());
    }
}
