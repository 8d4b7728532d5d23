using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Rensadex.Tray.Tests;

/// <summary>
/// Plays the node: an HttpListener on a free loopback port that answers each request from the
/// handler and records "METHOD /path Authorization" for every request it was sent.
/// </summary>
sealed class FakeNode : IDisposable
{
    private readonly HttpListener _listener = new();

    internal string BaseUrl { get; } = $"http://127.0.0.1:{FreePort()}";
    internal List<string> Requests { get; } = new();

    internal FakeNode(Func<HttpListenerRequest, (int Status, string Json)> handler)
    {
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            // GetContextAsync throws once the listener is closed, which ends the loop.
            while (true)
            {
                var context = await _listener.GetContextAsync();
                lock (Requests)
                    Requests.Add($"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath} {context.Request.Headers["Authorization"]}");
                var (status, json) = handler(context.Request);
                var bytes = Encoding.UTF8.GetBytes(json);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        });
    }

    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}
