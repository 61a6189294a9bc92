// Stand-in for the game's download host (https://download.gamehost.example) and the portal's status API
// (https://game-portal.example/api/server-status), so the launcher can be tried on this machine.
// Usage: DownloadHost FOLDER STATUS_JSON CERT_PEM KEY_PEM; serves HTTPS on 127.0.0.1:443.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

var folder = Path.GetFullPath(args[0]); var statusFile = Path.GetFullPath(args[1]);
var certificate = X509Certificate2.CreateFromPemFile(args[2], args[3]);
var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate)));
var app = builder.Build();

// The manifest is built from the folder's files on each request, in the shape ManifestRoot/ManifestFile read.
app.MapGet("/manifest.json", () => new
{
    version = "stand-in",
    files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(file =>
    {
        var path = Path.GetRelativePath(folder, file).Replace('\\', '/');
        using var stream = File.OpenRead(file);
        return new { path, sha256 = Convert.ToHexStringLower(SHA256.HashData(stream)), size = stream.Length,
            url = "https://download.gamehost.example/files/" + string.Join('/', path.Split('/').Select(Uri.EscapeDataString)) };
    }).ToList()
});
// Range processing lets a paused or cut download resume with 206.
app.MapGet("/files/{**path}", (string path) => Results.File(Path.Combine(folder, path), "application/octet-stream", enableRangeProcessing: true));
app.MapGet("/api/server-status", () => Results.Text(File.ReadAllText(statusFile), "application/json"));
app.Run();
