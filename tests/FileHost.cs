/*
 * Serves an in-memory file set over HttpListener on a port picked free at construction, and
 * handles each request on its own task. Handle builds the manifest from Files unless Manifest
 * replaces it. It reads an open-ended Range as a start offset and logs every answer to Requests,
 * which callers read under its lock. CutAfter cuts one file response short, and CutWhen sets how
 * long that response stays open before it is aborted.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SelvaNor.Tests;

// A plain-HTTP download host on localhost: serves manifest.json and /files/PATH, honours Range unless told not to
// (416 for a range from the end on), and can cut one response after CutAfter bytes, once CutWhen is cancelled.
internal sealed class FileHost : IDisposable
{
    readonly HttpListener listener = new();
    public readonly string Url;
    public readonly Dictionary<string, byte[]> Files = new();
    public readonly List<string> Requests = new();
    public object[]? Manifest;
    public bool IgnoreRange;
    public int CutAfter = -1;
    /// <summary>
    /// Starts already cancelled, so by default a cut response is aborted as soon as its bytes are
    /// flushed.
    /// </summary>
    public CancellationToken CutWhen = new(true);

    public FileHost()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        // Binding port 0 lets the system pick a free port, which the listener then claims under a
        // localhost prefix.
        Url = $"http://localhost:{((IPEndPoint)probe.LocalEndpoint).Port}/"; probe.Stop();
        listener.Prefixes.Add(Url); listener.Start();
        _ = Task.Run(async () => { while (true) { var context = await listener.GetContextAsync(); _ = Task.Run(() => Handle(context)); } });
    }

    public object Entry(string path, byte[] content, string? url = null) =>
        new { path, sha256 = Sha256(content), size = (long?)content.Length, url = url ?? Url + "files/" + path };

    public static string Sha256(byte[] data) { using var sha = SHA256.Create(); return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(); }

    void Handle(HttpListenerContext context)
    {
        var path = context.Request.Url.AbsolutePath; var range = context.Request.Headers["Range"]; var response = context.Response;
        var body = path == "/manifest.json"
            ? Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { version = "1", files = Manifest ?? Files.Select(f => Entry(f.Key, f.Value)).ToArray() }))
            : Files[Uri.UnescapeDataString(path.Substring("/files/".Length))];
        var from = range != null && !IgnoreRange ? int.Parse(range.Substring("bytes=".Length).TrimEnd('-')) : 0;
        // For a 4000-byte body, bytes=1000- gives 206 with bytes 1000-3999/4000, bytes=4000- gives
        // 416, and no range or bytes=0- gives 200.
        response.StatusCode = from == 0 ? 200 : from < body.Length ? 206 : 416;
        if (response.StatusCode == 206) response.AddHeader("Content-Range", $"bytes {from}-{body.Length - 1}/{body.Length}");
        lock (Requests) Requests.Add($"{path} {range} {response.StatusCode}".Replace("  ", " "));
        if (response.StatusCode == 416) { response.Close(); return; }
        response.ContentLength64 = body.Length - from;
        // Exchange gives the cut to one file response only and resets it to -1, so later requests,
        // such as a retry, get the full body.
        var cut = path == "/manifest.json" ? -1 : Interlocked.Exchange(ref CutAfter, -1);
        response.OutputStream.Write(body, from, cut >= 0 ? cut : body.Length - from);
        if (cut < 0) { response.Close(); return; }
        response.OutputStream.Flush(); CutWhen.WaitHandle.WaitOne(10000); response.Abort();
    }

    public void Dispose() => listener.Close();
}
