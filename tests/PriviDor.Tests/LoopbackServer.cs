using System.Net;
using System.Net.Sockets;
using System.Text;
using PriviDor.Models;

namespace PriviDor.Tests;

/// <summary>
/// A small HTTP server on 127.0.0.1 that answers GET with the bodies mapped to each path (query
/// strings ignored) and 404 otherwise, standing in for the game's portal.
/// </summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _routes = new();

    public string Url { get; } = $"http://127.0.0.1:{FreePort()}";
    /// <summary>Wait before each answer, for tests that cancel a download under way.</summary>
    public TimeSpan Delay { get; set; }

    public LoopbackServer()
    {
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = ServeAsync();
    }

    public void Map(string path, byte[] body) => _routes[path] = body;
    public void Map(string path, string body) => Map(path, Encoding.UTF8.GetBytes(body));

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(Delay);
                    if (_routes.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
                    {
                        context.Response.ContentLength64 = body.Length;
                        await context.Response.OutputStream.WriteAsync(body);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
                catch (Exception) { }
            });
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>Keeps every report, synchronously, in the order given.</summary>
public sealed class ProgressLog : IProgress<PatchProgress>
{
    public List<PatchProgress> Reports { get; } = new();
    public void Report(PatchProgress value) { lock (Reports) Reports.Add(value); }
}
