/*
 * A small HTTP server on a loopback port runs in the background so tests can point clients at
 * BaseUrl, pick each response through a handler and read back every request. One loop serves
 * requests one at a time and records each one before its handler runs. Dispose closes the
 * listener, which makes the pending GetContextAsync throw and ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WhisprFree.Tests;

/// <summary>One request as the loopback server received it.</summary>
internal sealed record ReceivedRequest(string Method, string Path, WebHeaderCollection Headers, string Body);

/// <summary>
/// An HttpListener on 127.0.0.1 at a free port, answering every request with the handler's
/// status and body, and recording what it received.
/// </summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<ReceivedRequest, (int Status, byte[] Body)> _handler;

    public LoopbackServer(Func<ReceivedRequest, (int Status, byte[] Body)> handler)
    {
        _handler = handler;
        // Binding to port 0 lets the OS choose a free port. The TcpListener is stopped so that
        // HttpListener can claim that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        // The serving loop is started without awaiting, so the constructor returns as soon as the
        // listener is up.
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }
    public List<ReceivedRequest> Requests { get; } = new();

    /// <summary>
    /// Helper that turns a status and a UTF-8 string into the handler's return shape.
    /// </summary>
    public static (int, byte[]) Text(int status, string body) => (status, Encoding.UTF8.GetBytes(body));

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // After Close, GetContextAsync throws, and returning here ends the serving task
            // quietly.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            using var reader = new StreamReader(context.Request.InputStream);
            var request = new ReceivedRequest(context.Request.HttpMethod, context.Request.Url!.AbsolutePath,
                (WebHeaderCollection)context.Request.Headers, await reader.ReadToEndAsync());
            // The list is appended from the serving task while tests read it, hence the lock.
            lock (Requests) Requests.Add(request);

            var (status, body) = _handler(request);
            context.Response.StatusCode = status;
            // Setting the length before writing lets the response go out with a Content-Length
            // header.
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
