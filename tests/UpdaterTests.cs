/*
 * Drives the Updater against a local FileHost, writing into a fresh temp folder that Dispose
 * deletes. Run sets repair to true to download and to false to only check the folder. Tests read
 * the outcome from the return value, the last reported phase, the files on disk and the host's log
 * of /files requests. Some tests preset the host's Manifest, part files or cut settings to steer
 * one case.
 */
using System.Text.Json;
using Xunit;

namespace SelvaNor.Tests;

public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// The GUID keeps each test's folder apart, so no test sees another test's files.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "selvanor-tests-" + Guid.NewGuid().ToString("N"));
    readonly FileHost host = new();

    public void Dispose() { host.Dispose(); if (Directory.Exists(root)) Directory.Delete(root, true); }

    /// <summary>
    /// Calls the callback on the reporting thread before Report returns, so captured phases are in
    /// place when Run finishes and a cancel can land mid-download.
    /// </summary>
    sealed class SyncProgress(Action<UpdateProgress> report) : IProgress<UpdateProgress> { public void Report(UpdateProgress value) => report(value); }

    // The form builds its Updater and runs it the same way; localhost is the Updater's own allowance for plain HTTP.
    Task<bool> Run(bool repair, Action<UpdateProgress>? report = null, CancellationToken ct = default) =>
        new Updater(root, host.Url + "manifest.json", ["localhost"]).RunAsync(repair, new SyncProgress(report ?? (_ => { })), ct);

    static byte[] Bytes(int length, int seed) { var data = new byte[length]; new Random(seed).NextBytes(data); return data; }
    string Local(string path) => Path.Combine(root, path);
    /// <summary>
    /// Handler tasks append to Requests concurrently, hence the lock; filtering to /files/ leaves
    /// the manifest fetches out of the counts.
    /// </summary>
    string[] FileRequests() { lock (host.Requests) return host.Requests.Where(r => r.StartsWith("/files/")).ToArray(); }

    [Fact]
    public async Task RepairDownloadsMissingFilesAndACheckAfterwardsPasses()
    {
        host.Files["system/L2.exe"] = Bytes(300_000, 1); host.Files["data/a.dat"] = Bytes(10, 2);
        Assert.True(await Run(true));
        Assert.Equal(host.Files["system/L2.exe"], File.ReadAllBytes(Local("system/L2.exe")));
        Assert.Equal(host.Files["data/a.dat"], File.ReadAllBytes(Local("data/a.dat")));
        Assert.Equal(2, FileRequests().Length);
        var last = default(UpdateProgress);
        Assert.True(await Run(false, p => last = p));
        Assert.Equal("ready", last!.Phase);
        // The check pass still makes two file requests in total, so it verifies local files
        // without downloading.
        Assert.Equal(2, FileRequests().Length);
    }

    [Fact]
    public async Task CheckOnlyFindsAChangedFileAndDownloadsNothing()
    {
        host.Files["a.dat"] = Bytes(1000, 1); host.Files["b.dat"] = Bytes(1000, 2);
        Assert.True(await Run(true));
        // Same size, different bytes: only the hash shows the change, and the check must leave the
        // file as it is.
        var changed = Bytes(1000, 3); File.WriteAllBytes(Local("b.dat"), changed);
        var last = default(UpdateProgress);
        Assert.False(await Run(false, p => last = p));
        Assert.Equal("needs_repair", last!.Phase);
        Assert.Equal(2, FileRequests().Length);
        Assert.Equal(changed, File.ReadAllBytes(Local("b.dat")));
    }

    [Fact]
    public async Task APausedDownloadKeepsItsPartFileAndRepairResumesItWithARange()
    {
        host.Files["big.bin"] = Bytes(400_000, 1); host.CutAfter = 100_000;
        using var pause = new CancellationTokenSource(); host.CutWhen = pause.Token;
        // The host sends 100000 bytes and then holds the response. The first download report
        // cancels the pause, which both cancels Run and releases the held response.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Run(true, p => { if (p.Phase == "download") pause.Cancel(); }, pause.Token));
        var part = new FileInfo(Directory.GetFiles(root, "big.bin.glupdate.*").Single()).Length;
        Assert.InRange(part, 1, 100_000);
        Assert.True(await Run(true));
        Assert.Equal($"/files/big.bin bytes={part}- 206", FileRequests().Last());
        Assert.Equal(host.Files["big.bin"], File.ReadAllBytes(Local("big.bin")));
        Assert.Empty(Directory.GetFiles(root, "*.glupdate.*"));
    }

    [Fact]
    public async Task APartFileStartsOverWhenTheServerAnswersTheRangeWith200()
    {
        host.Files["big.bin"] = Bytes(4000, 1); host.IgnoreRange = true; Directory.CreateDirectory(root);
        // A 1000-byte part is already present. The host ignores the Range and answers 200, so the
        // Updater must write from the start and not append.
        File.WriteAllBytes(Local("big.bin.glupdate." + FileHost.Sha256(host.Files["big.bin"]).Substring(0, 12)), Bytes(1000, 9));
        Assert.True(await Run(true));
        Assert.Equal("/files/big.bin bytes=1000- 200", FileRequests().Single());
        Assert.Equal(host.Files["big.bin"], File.ReadAllBytes(Local("big.bin")));
    }

    [Fact]
    public async Task ACompletePartFileLeftByAFailedReplaceIsDroppedAndFetchedAgain()
    {
        var data = Bytes(4000, 1); var sha = FileHost.Sha256(data); host.Files["big.bin"] = data; Directory.CreateDirectory(root);
        // With size 4000 known, the complete part is dropped and fetched once without a range.
        // With no size, bytes=4000- gets 416, then a full fetch follows.
        foreach (var (size, requests) in new[] { ((long?)data.Length, "/files/big.bin 200"), (null, "/files/big.bin bytes=4000- 416,/files/big.bin 200") })
        {
            File.WriteAllBytes(Local("big.bin.glupdate." + sha.Substring(0, 12)), data); File.Delete(Local("big.bin")); lock (host.Requests) host.Requests.Clear();
            host.Manifest = [new { path = "big.bin", sha256 = sha, size, url = host.Url + "files/big.bin" }];
            Assert.True(await Run(true));
            Assert.Equal(requests, string.Join(",", FileRequests()));
            Assert.Equal(data, File.ReadAllBytes(Local("big.bin")));
        }
    }

    [Fact]
    public async Task ALostConnectionIsRetriedAndResumed()
    {
        // CutWhen stays cancelled, so the cut connection drops at once. The Updater reports retry
        // and resumes with a range that the host answers with 206.
        host.Files["big.bin"] = Bytes(400_000, 1); host.CutAfter = 100_000;
        var phases = new List<string>();
        Assert.True(await Run(true, p => phases.Add(p.Phase)));
        Assert.Contains("retry", phases);
        Assert.EndsWith(" 206", FileRequests().Last());
        Assert.Equal(host.Files["big.bin"], File.ReadAllBytes(Local("big.bin")));
    }

    [Fact]
    public async Task TheManifestIsRejectedWholeForAnUnsafeOrBrokenEntry()
    {
        var data = Bytes(10, 1); var good = host.Entry("data/ok.dat", data);
        // Each manifest pairs a valid entry with one bad one: a path that leaves the root, a
        // backslash path, a short hash, and a URL on another host.
        object[][] manifests =
        [
            [good, host.Entry("../outside.dat", data)],
            [good, host.Entry("data\\ok.dat", data)],
            [good, new { path = "data/bad.dat", sha256 = "abc", size = 10, url = host.Url + "files/data/bad.dat" }],
            [good, host.Entry("data/far.dat", data, "http://elsewhere.example/far.dat")],
        ];
        host.Files["data/ok.dat"] = data;
        foreach (var manifest in manifests)
        {
            host.Manifest = manifest;
            await Assert.ThrowsAsync<InvalidDataException>(() => Run(true));
        }
        Assert.Empty(FileRequests());
        Assert.False(File.Exists(Local("data/ok.dat")));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(root)!, "outside.dat")));
    }

    [Fact]
    public async Task LauncherFilesAssetsLogsAndArchivesAreSkipped()
    {
        var data = Bytes(10, 1);
        // Only data/ok.dat is fetched. The launcher exe, config.json, Assets, Logs and .zip
        // entries are passed over.
        foreach (var name in new[] { "SelvaNor.exe", "config.json", "Assets/bg.jpg", "Logs/today.log", "patch.zip", "data/ok.dat" }) host.Files[name] = data;
        Assert.True(await Run(true));
        Assert.Equal(new[] { "/files/data/ok.dat 200" }, FileRequests());
        host.Files.Remove("data/ok.dat");
        // With only skipped entries left, the manifest is refused as a whole.
        await Assert.ThrowsAsync<InvalidDataException>(() => Run(true));
    }

    [Fact]
    public async Task AHashMismatchEndsTheUpdateAndLeavesNoTempFile()
    {
        host.Files["a.dat"] = Bytes(1000, 1);
        // The manifest hash belongs to other content. The one download fails verification without
        // a retry and leaves neither a.dat nor its part file.
        host.Manifest = [host.Entry("a.dat", Bytes(1000, 2))];
        await Assert.ThrowsAsync<VerificationException>(() => Run(true));
        Assert.Single(FileRequests());
        Assert.Empty(Directory.GetFiles(root, "a.dat*"));
    }

    [Fact]
    public void ServerStatusReadsBothFieldSpellings()
    {
        // Snake-case fields fill GameServer and OnlinePlayers, and camel-case fields fill the Alt
        // properties.
        var snake = JsonSerializer.Deserialize<ServerStatus>("{\"game_server\":true,\"online_players\":12}")!;
        var camel = JsonSerializer.Deserialize<ServerStatus>("{\"gameServerOnline\":true,\"onlinePlayers\":7}")!;
        Assert.True(snake.GameServer); Assert.Equal(12, snake.OnlinePlayers);
        Assert.True(camel.GameServerAlt); Assert.Equal(7, camel.OnlinePlayersAlt);
    }
}
