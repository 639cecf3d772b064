/*
 * The constructor picks a free loopback port, starts an HttpListener on it and runs an accept loop
 * on the thread pool. Each request is recorded in Requests before the handler answers it. Closing
 * the listener in Dispose makes the pending GetContextAsync throw, which ends the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Norrira.Tests;

/// <summary>
/// A small HTTP server on 127.0.0.1 for the tests; it records every request and answers through the
/// handler it is given.
/// </summary>
internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new HttpListener();

    /// <summary>
    /// Query and Headers are the listener's own collections from the request.
    /// </summary>
    public sealed record Recorded(string Method, string Path, NameValueCollection Query, NameValueCollection Headers, string Body);

    public LocalServer(Func<HttpListenerContext, Task> handle)
    {
        // HttpListener prefixes must end with a slash, so Url ends with "/" and callers append
        // relative paths to it.
        Url = "http://127.0.0.1:" + FreePort() + "/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    return;
                }

                var request = context.Request;
                // The body is read completely here so that the recorded request holds it; a
                // request without a body records "".
                var body = request.HasEntityBody ? new StreamReader(request.InputStream).ReadToEnd() : "";
                // The request is recorded before the handler sends the answer, so once a client
                // has its response the request is already in the queue for the test to read.
                Requests.Enqueue(new Recorded(request.HttpMethod, request.Url.AbsolutePath, request.QueryString, request.Headers, body));
                await handle(context);
            }
        });
    }

    /// <summary>
    /// Answers each request with the status and body that the function gives for its path.
    /// </summary>
    public LocalServer(Func<string, (int Status, string Body)> answer)
        : this(context => Reply(context, answer(context.Request.Url.AbsolutePath)))
    {
    }

    public string Url { get; }

    public ConcurrentQueue<Recorded> Requests { get; } = new ConcurrentQueue<Recorded>();

    /// <summary>
    /// Binding port 0 makes the OS choose a free port; stopping the probe frees it again for the
    /// caller.
    /// </summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static Task Reply(HttpListenerContext context, (int Status, string Body) answer)
    {
        var bytes = Encoding.UTF8.GetBytes(answer.Body);
        context.Response.StatusCode = answer.Status;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        // Closing the response sends it to the client.
        context.Response.Close();
        return Task.CompletedTask;
    }

    public void Dispose() => _listener.Close();
}
