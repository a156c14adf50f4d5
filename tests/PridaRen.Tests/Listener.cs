/*
 * Answers every loopback request from a background loop with the current Status and Body. Before
 * answering, it records the request's Authorization header, raw URL and body, so a test can change
 * Status between calls and then assert what the client sent. Dispose closes the HttpListener,
 * which ends the loop.
 */
using System.Net;
using System.Net.Sockets;

namespace PridaRen.Tests;

/// <summary>A loopback HTTP server the test starts itself: it answers every request with Status and Body.</summary>
sealed class Listener : IDisposable
{
    readonly HttpListener http = new();
    public readonly string Url = $"http://127.0.0.1:{FreePort()}/";
    public int Status = 200;
    public byte[] Body = "réponse"u8.ToArray();
    public string? LastBody;
    public string? LastAuthorization;
    public string? LastUrl;

    public Listener()
    {
        http.Prefixes.Add(Url);
        http.Start();
        _ = Serve();
    }

    /// <summary>A loopback port where nothing listens.</summary>
    public static int FreePort()
    {
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    async Task Serve()
    {
        while (http.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener makes the pending wait throw, and that ends the loop.
            try { context = await http.GetContextAsync(); }
            catch { return; }
            LastAuthorization = context.Request.Headers["Authorization"];
            LastUrl = context.Request.RawUrl;
            LastBody = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            // Set before the body is written, since the status goes out with the first write.
            context.Response.StatusCode = Status;
            await context.Response.OutputStream.WriteAsync(Body);
            context.Response.Close();
        }
    }

    public void Dispose() => http.Close();
}
