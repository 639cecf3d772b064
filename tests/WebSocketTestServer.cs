/*
 * The constructor starts listening on a port the OS chooses, and Url is built from that port.
 * ServeOneAsync accepts one client, completes the handshake, reads one masked client frame, sends
 * one text frame back and returns the request line and the decoded message. Dispose stops the
 * listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Norrira.Tests;

/// <summary>
/// Mono's HttpListener cannot accept WebSockets, so this serves one WebSocket connection on
/// 127.0.0.1 by hand (RFC 6455 handshake and frames): it keeps the request line, reads the first
/// text message and sends one text message back.
/// </summary>
internal sealed class WebSocketTestServer : IDisposable
{
    private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

    public WebSocketTestServer()
    {
        _listener.Start();
    }

    public string Url => "ws://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port + "/ws/monitor";

    public async Task<(string RequestLine, string FirstMessage)> ServeOneAsync(string reply)
    {
        using var client = await _listener.AcceptTcpClientAsync();
        var stream = client.GetStream();
        var header = new StringBuilder();
        // The header is read one byte at a time up to the blank line, so no byte of the first
        // frame is taken into the header.
        while (!header.ToString().EndsWith("\r\n\r\n"))
            header.Append((char)(await ReadAsync(stream, 1))[0]);
        var lines = header.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        var key = Array.Find(lines, line => line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase)).Substring("Sec-WebSocket-Key:".Length).Trim();
        // The accept value is the Base64 SHA-1 of the client key followed by the fixed GUID that
        // the WebSocket handshake defines.
        var accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await WriteAsync(stream, Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n"));

        // A client frame is masked: two header bytes, an extended length for 126, four mask bytes.
        var frame = await ReadAsync(stream, 2);
        // The low seven bits hold the length; the value 126 means a 16-bit length follows, and
        // only that form and the short form are read here.
        var length = frame[1] & 0x7F;
        if (length == 126)
        {
            var extended = await ReadAsync(stream, 2);
            // The extended length is big-endian: bytes 0x01 and 0x2C give 300.
            length = extended[0] << 8 | extended[1];
        }
        var mask = await ReadAsync(stream, 4);
        var payload = await ReadAsync(stream, length);
        // Each payload byte is XORed with mask byte i % 4 to undo the client's masking.
        for (var i = 0; i < payload.Length; i++)
            payload[i] ^= mask[i % 4];

        var answer = Encoding.UTF8.GetBytes(reply);
        // 0x81 is a final text frame. The single length byte has no mask bit, so the reply must be
        // shorter than 126 bytes.
        await WriteAsync(stream, new byte[] { 0x81, (byte)answer.Length });
        await WriteAsync(stream, answer);
        // lines[0] is the request line, such as "GET /ws/monitor?... HTTP/1.1".
        return (lines[0], Encoding.UTF8.GetString(payload));
    }

    private static async Task<byte[]> ReadAsync(Stream stream, int count)
    {
        var buffer = new byte[count];
        for (var read = 0; read < count;)
        {
            // A read can return fewer bytes than asked for, so the loop continues until count
            // bytes have arrived; 0 means the peer has closed the connection.
            var got = await stream.ReadAsync(buffer, read, count - read);
            if (got == 0)
                throw new EndOfStreamException();
            read += got;
        }
        return buffer;
    }

    private static Task WriteAsync(Stream stream, byte[] bytes) => stream.WriteAsync(bytes, 0, bytes.Length);

    public void Dispose() => _listener.Stop();
}
