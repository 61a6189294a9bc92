using System.Diagnostics;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace SelvaNor;

internal sealed class ManifestRoot
{
    public string version { get; set; } = "";
    public List<ManifestFile> files { get; set; } = new();
}

internal sealed class ManifestFile
{
    public string path { get; set; } = "";
    public string sha256 { get; set; } = "";
    public string url { get; set; } = "";
    public long? size { get; set; }
}

internal sealed class ServerStatus
{
    /// <summary>
    /// Both field spellings are accepted from the status payload.
    /// </summary>
    [JsonPropertyName("game_server")] public bool GameServer { get; set; }
    [JsonPropertyName("gameServerOnline")] public bool GameServerAlt { get; set; }
    [JsonPropertyName("online_players")] public int OnlinePlayers { get; set; }
    [JsonPropertyName("onlinePlayers")] public int OnlinePlayersAlt { get; set; }
}

static class Program
{
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        // Exceptions on the UI thread are shown in a message box instead of ending the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => MessageBox.Show(e.Exception.Message, "LanveTo", MessageBoxButtons.OK, MessageBoxIcon.Error);
        Application.Run(new LauncherForm());
    }
}

internal sealed record UpdateProgress(
    string Phase,
    string Message,
    int Percent,
    int Current,
    int Total,
    long Done,
    long Size,
    double Speed);

// ClientState is persisted between updater runs so a later launch can prove
// that every manifest file is already present without hashing it again.
internal sealed class ClientState
{
    public string version { get; set; } = "";
    public bool clean { get; set; }
    public List<ClientStateFile> files { get; set; } = new();
}

internal sealed class ClientStateFile
{
    public string path { get; set; } = "";
    public string sha256 { get; set; } = "";
    public long size { get; set; }
    public long ticks { get; set; }
}

internal sealed class VerificationException : Exception
{
    public VerificationException(string message) : base(message) { }
}

internal sealed class Updater
{
    public const string DefaultManifestUrl =
        "https://download.gamehost.example/manifest.json";
    private readonly HttpClient http;
    private readonly string root;
    private readonly string statePath;
    private readonly string manifestUrl;
    private readonly HashSet<string> allowedHosts;
    private static readonly HashSet<string> IgnoredNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "manifest.json", "SelvaNor.exe", "SelvaNor.cmd",
        "SelvaNor.ps1", "UpdaterWorker.ps1", "config.json", "README.txt"
    };

    public Updater(string root, string manifestUrl = DefaultManifestUrl, IEnumerable<string>? allowedHosts = null)
    {
        // A full root path is needed for the prefix comparison in SafePath.
        this.root = Path.GetFullPath(root); this.manifestUrl = manifestUrl;
        this.allowedHosts = new(allowedHosts ?? new[] { "download.gamehost.example", "gamehost.example" }, StringComparer.OrdinalIgnoreCase);
        Directory.CreateDirectory(this.root); statePath = Path.Combine(this.root, ".gl-launcher-state-v161.json");
        var handler = new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate, AllowAutoRedirect = true, MaxAutomaticRedirections = 5 };
        // There is no client timeout, so long downloads are bounded only by cancellation.
        http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("SelvaNor/1.6.1");
    }

    public async Task<bool> RunAsync(bool repair, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        progress.Report(new("manifest", "განახლებების შემოწმება...", 1, 0, 0, 0, 0, 0));
        var manifest = await GetManifestAsync(ct); var files = ValidateManifest(manifest); var state = LoadState();
        // The cache is only a hint. It is used only when the previous run ended
        // clean for the same manifest version.
        var cacheMap = state?.clean == true && state.version == manifest.version
            ? state.files.ToDictionary(x => x.path, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, ClientStateFile>();
        var bad = new List<ManifestFile>();
        for (var i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested(); var f = files[i]; var destination = SafePath(f.path); var ok = false;
            if (File.Exists(destination))
            {
                // Exact (path, hash, size, ticks) is a safe cache hit. The client
                // does not need to be hashed on every startup when nothing
                // changed.
                var item = new FileInfo(destination);
                if (cacheMap.TryGetValue(f.path, out var cached)
                    && cached.sha256.Equals(f.sha256, StringComparison.OrdinalIgnoreCase)
                    && cached.size == item.Length
                    && cached.ticks == item.LastWriteTimeUtc.Ticks)
                {
                    ok = true;
                }
                else if (!f.size.HasValue || f.size.Value == item.Length)
                {
                    // A known size that differs marks the file bad without reading it. A missing
                    // size always means hashing the file.
                    ok = await HashMatchesAsync(destination, f.sha256, ct);
                }
            }
            // Missing files are decided here; downloads start only after every
            // file has been checked.
            if (!ok) bad.Add(f);
            progress.Report(new("check", $"ფაილების შემოწმება {i + 1}/{files.Count} — საჭიროა {bad.Count}",
                (i + 1) * 100 / files.Count, i + 1, files.Count, 0, 0, 0));
        }
        // Without repair this only checks. State is saved with clean set to false when anything is
        // bad, so the next run ignores the cache.
        if (!repair)
        {
            await SaveStateAsync(manifest, files, bad.Count == 0, ct);
            progress.Report(new(bad.Count == 0 ? "ready" : "needs_repair", bad.Count == 0 ? "ყველა ფაილი გამართულია" : $"{bad.Count} ფაილს სჭირდება განახლება", 100, files.Count, files.Count, 0, 0, 0));
            return bad.Count == 0;
        }
        for (var i = 0; i < bad.Count; i++) await DownloadWithRetryAsync(bad[i], i + 1, bad.Count, progress, ct);
        // This is reached only after every download has succeeded. Any exception leaves the
        // previous state file untouched.
        await SaveStateAsync(manifest, files, true, ct);
        progress.Report(new("ready", bad.Count == 0 ? "კლიენტი განახლებულია" : $"განახლება დასრულდა — ჩაიწერა {bad.Count} ფაილი", 100, bad.Count, bad.Count, 0, 0, 0));
        return true;
    }

    private async Task<ManifestRoot> GetManifestAsync(CancellationToken ct)
    {
        ValidateUrl(manifestUrl); // Cache-busting must not be able to become a scheme/host bypass.
        // The timestamp query defeats intermediate caches. The base URL was validated just before
        // this.
        var probeUrl = manifestUrl + (manifestUrl.Contains('?') ? '&' : '?') + "_=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        using var request = new HttpRequestMessage(HttpMethod.Get, probeUrl);
        request.Headers.CacheControl = new() { NoCache = true, NoStore = true };
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // Redirects are followed automatically, so the final URI is checked against the host list
        // as well.
        ValidateUrl(response.RequestMessage?.RequestUri?.AbsoluteUri ?? manifestUrl);
        using var stream = await response.Content.ReadAsStreamAsync(ct);
        return await JsonSerializer.DeserializeAsync<ManifestRoot>(stream, cancellationToken: ct)
            ?? throw new InvalidDataException("Manifest-ის ფორმატი არასწორია.");
    }

    private List<ManifestFile> ValidateManifest(ManifestRoot manifest)
    {
        // A duplicate logical path is a hard manifest error. The full set is
        // validated before deciding what to download or change locally.
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var result = new List<ManifestFile>();
        foreach (var raw in manifest.files)
        {
            // Backslashes are normalized first, so "a\b" and "a/b" count as the same duplicate
            // path and hit the same ignore rules.
            var path = raw.path.Replace('\\', '/');
            if (string.IsNullOrWhiteSpace(path) || IgnoredNames.Contains(Path.GetFileName(path))
                || path.StartsWith("Assets/", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("Logs/", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".rar", StringComparison.OrdinalIgnoreCase)
                || path.EndsWith(".7z", StringComparison.OrdinalIgnoreCase))
            {
                // Launcher files, assets, logs and archives are not client files.
                // They remain in place across updates.
                continue;
            }
            // This is called only for validation; it throws on an unsafe path.
            SafePath(path);
            if (!seenPaths.Add(path))
                throw new InvalidDataException("Manifest-ში გზა მეორდება: " + path);
            if (raw.sha256.Length != 64 || !raw.sha256.All(Uri.IsHexDigit))
                throw new InvalidDataException("არასწორი SHA-256: " + path);
            // A null size passes, and only negative values are rejected.
            if (raw.size is < 0)
                throw new InvalidDataException("არასწორი ზომა: " + path);
            ValidateUrl(raw.url);
            raw.path = path; raw.sha256 = raw.sha256.ToLowerInvariant(); result.Add(raw);
        }
        if (result.Count == 0) throw new InvalidDataException("Manifest-ში თამაშის ფაილები არ არის.");
        return result;
    }

    private async Task DownloadWithRetryAsync(ManifestFile f, int index, int total, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        Exception? last = null;
        // This makes at most 5 attempts, with waits of 2, 4, 6 and 8 seconds between them. Passing
        // ct to the delay lets a cancel end the wait.
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            try { await DownloadOnceAsync(f, index, total, progress, ct); return; }
            catch (OperationCanceledException) { throw; }
            // A lost connection keeps the partial .glupdate file, so the next
            // attempt resumes it; a cancel stops at once.
            catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
            {
                last = ex;
                progress.Report(new("retry", $"კავშირი გაწყდა — ცდა {attempt}/5: {f.path}",
                    (index - 1) * 100 / Math.Max(1, total), index, total, 0, f.size ?? 0, 0));
                if (attempt < 5) await Task.Delay(TimeSpan.FromSeconds(Math.Min(12, attempt * 2)), ct);
            }
        }
        throw new IOException("ფაილი 5 ცდის შემდეგაც ვერ ჩამოიტვირთა: " + f.path + ". " + last?.Message, last);
    }

    private async Task DownloadOnceAsync(ManifestFile f, int index, int total, IProgress<UpdateProgress> progress, CancellationToken ct)
    {
        var destination = SafePath(f.path);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var temp = destination + ".glupdate." + f.sha256[..12];
        var offset = File.Exists(temp) ? new FileInfo(temp).Length : 0L;
        // A partial file as long as the expected size or longer leaves nothing to resume (a range
        // from its end is not satisfiable), so the download starts over.
        if (f.size.HasValue && offset >= f.size.Value) { File.Delete(temp); offset = 0; }
        using var request = new HttpRequestMessage(HttpMethod.Get, f.url);
        if (offset > 0) request.Headers.Range = new(offset, null);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        ValidateUrl(response.RequestMessage?.RequestUri?.AbsoluteUri ?? f.url);
        // The server ignored the Range header and sent the whole body, so the partial file is
        // dropped and writing starts over from byte 0. Any other non-206 reply either throws for
        // an error status or throws IOException, which the retry loop picks up. A 416 means the
        // partial file reaches the end already, so it is dropped and the retry starts over.
        if (offset > 0 && response.StatusCode == HttpStatusCode.OK) { offset = 0; File.Delete(temp); }
        else if (offset > 0 && response.StatusCode != HttpStatusCode.PartialContent) { if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable) File.Delete(temp); response.EnsureSuccessStatusCode(); throw new IOException("სერვერმა ჩამოტვირთვის გაგრძელება არ მიიღო."); }
        response.EnsureSuccessStatusCode();
        // When the manifest gives no size, the total is the resumed offset plus the remaining
        // Content-Length. For example, 4 MB already on disk plus a 6 MB body gives 10 MB. If
        // neither is known, the total is 0 and file progress stays at 0.
        var expectedTotal = f.size ?? offset + (response.Content.Headers.ContentLength ?? 0);
        using var input = await response.Content.ReadAsStreamAsync(ct);
        // Close the write handle before verifying/renaming: Windows will not
        // Replace a still-open source even when its bytes hash correctly.
        using (var output = new FileStream(temp, offset == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.Read, 1024 * 1024, true))
        {
            // session counts only the bytes from this request, so the reported speed excludes the
            // resumed offset.
            var buffer = new byte[1024 * 1024]; var done = offset; var watch = Stopwatch.StartNew(); long session = 0;
            while (true)
            {
                var read = await input.ReadAsync(buffer, ct); if (read == 0) break;
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read; session += read;
                var fileProgress = expectedTotal > 0 ? Math.Min(100, (int)(done * 100 / expectedTotal)) : 0;
                // Each file gets an equal share of the overall bar. For example, file 3 of 4 at
                // 50% gives (200 + 50) / 4 = 62.
                var overall = ((index - 1) * 100 + fileProgress) / Math.Max(1, total);
                progress.Report(new("download", $"ჩამოტვირთვა {index}/{total}: {f.path}", overall, index, total, done, expectedTotal, watch.Elapsed.TotalSeconds > 0 ? session / watch.Elapsed.TotalSeconds : 0));
            }
            await output.FlushAsync(ct); output.Close();
            // VerificationException is not in the retry filter, so size and hash mismatches end
            // the update at once. Fetching the same bytes again would fail the same way.
            if (f.size.HasValue && new FileInfo(temp).Length != f.size.Value)
            {
                File.Delete(temp);
                throw new VerificationException("VPS manifest-ში ფაილის ზომა არასწორია: " + f.path + ". VPS-ზე თავიდან შექმენი manifest.json.");
            }
        }
        progress.Report(new("verify", $"SHA-256 შემოწმება: {f.path}", index * 100 / Math.Max(1, total), index, total, 0, 0, 0));
        if (!await HashMatchesAsync(temp, f.sha256, ct))
        { File.Delete(temp); throw new VerificationException("VPS manifest-ში SHA-256 არ ემთხვევა: " + f.path + ". VPS-ზე თავიდან შექმენი manifest.json."); }
        ReplaceSafely(temp, destination);
    }
    private static void ReplaceSafely(string temp, string destination)
    {
        // An IOException is retried with 400, 800, 1200 and 1600 ms sleeps. The fifth failure is
        // not caught.
        for (var attempt = 1; attempt <= 5; attempt++)
        {
            try
            {
                var backup = destination + ".glbackup";
                // A leftover backup from an interrupted replace is removed first.
                if (File.Exists(backup)) File.Delete(backup);
                if (File.Exists(destination))
                {
                    // File.Replace uses the existing destination security/timestamps.
                    // The temporary .glbackup is removed after success.
                    File.Replace(temp, destination, backup, ignoreMetadataErrors: true);
                    if (File.Exists(backup)) File.Delete(backup);
                }
                else File.Move(temp, destination);
                return;
            }
            catch (IOException) when (attempt < 5) { Thread.Sleep(attempt * 400); }
        }
        throw new IOException("ფაილის ჩანაცვლება ვერ მოხერხდა: " + Path.GetFileName(destination) + ". დახურე თამაში ან პროგრამა, რომელიც ამ ფაილს იყენებს.");
    }

    private string SafePath(string relative)
    {
        // Any ':' is rejected, which blocks drive-relative forms like "C:x" and NTFS stream names
        // like "file:stream".
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(':'))
            throw new InvalidDataException("Manifest-ში სახიფათო გზაა.");
        // Reject traversal before normalization can flatten the path away.
        var parts = relative.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        // Windows strips trailing dots and spaces from names, so "a." and "a" would open the same
        // file. Rejecting them keeps each manifest path mapped to exactly one file on disk.
        if (parts.Length == 0 || parts.Any(x => x is "." or ".." || x.EndsWith('.') || x.EndsWith(' ') || x.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            throw new InvalidDataException("Manifest-ში სახიფათო გზაა: " + relative);
        var full = Path.GetFullPath(Path.Combine(root, Path.Combine(parts)));
        // The trailing separator stops a root of C:\Game from also matching C:\Game2\x.
        var prefix = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Full-path rooting check, not a string-prefix check on the relative
        // input. The OrdinalIgnoreCase comparison matches NTFS's default
        // case-insensitive semantics.
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Manifest-ის გზა კლიენტის საქაღალდიდან გადის.");
        return full;
    }

    private void ValidateUrl(string url)
    {
        // HTTPS is required unless "localhost" is an allowed host. The host must always be in the
        // set.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && !allowedHosts.Contains("localhost")) ||
            !allowedHosts.Contains(uri.Host))
            throw new InvalidDataException("ჩამოტვირთვის მისამართი დაუშვებელია: " + url);
    }

    private static async Task<bool> HashMatchesAsync(string path, string expected, CancellationToken ct)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, ct);
        // ToHexString returns uppercase, so the comparison ignores case.
        return Convert.ToHexString(hash).Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    private ClientState? LoadState()
    { try { return File.Exists(statePath) ? JsonSerializer.Deserialize<ClientState>(File.ReadAllText(statePath)) : null; } catch { return null; } }
    private async Task SaveStateAsync(ManifestRoot manifest, List<ManifestFile> files, bool clean, CancellationToken ct)
    {
        // State is a cache of local proof, not a replacement for the manifest.
        // Stored paths are already manifest-relative; recording metadata for
        // every present file makes the next launch a cheap stat instead of a
        // full re-hash of the client.
        var state = new ClientState { version = manifest.version, clean = clean };
        foreach (var file in files)
        {
            var path = SafePath(file.path);
            if (File.Exists(path))
            {
                var info = new FileInfo(path);
                state.files.Add(new() { path = file.path, sha256 = file.sha256, size = info.Length, ticks = info.LastWriteTimeUtc.Ticks });
            }
        }
        // The state is written to a unique temp file and then swapped in, so an interrupted write
        // never leaves a truncated state file.
        var temp = statePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(state), ct); ReplaceSafely(temp, statePath);
    }
}
