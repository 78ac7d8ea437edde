/*
 * Serves one HTML string over loopback HTTP. The constructor picks a free port, starts an
 * HttpListener on it and answers requests in a background loop until Dispose closes the listener.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LearningUtils.Core.Tests;

/// <summary>Serves one page at its root on a loopback port; other paths answer 404.</summary>
public sealed class Site : IDisposable
{
    private readonly HttpListener _listener = new();
    public string Url { get; }

    public Site(string html)
    {
        // Port 0 makes the OS choose a free port, which is read back and then released for the
        // HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var ctx = await _listener.GetContextAsync();
                ctx.Response.StatusCode = ctx.Request.Url!.AbsolutePath == "/" ? 200 : 404;
                ctx.Response.ContentType = "text/html; charset=utf-8";
                // The same body is written for a 404 as for a 200.
                await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(html));
                ctx.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
