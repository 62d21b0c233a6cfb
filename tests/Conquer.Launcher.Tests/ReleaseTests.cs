/*
 * Tests for ReleaseEventClient, ClientVerificationCache and ClientUpdater, all using a TestHandler
 * in place of the network. Entry builds a manifest entry from text, so its size and hash match
 * what ReleaseServer serves for that same text. A failure is staged by serving different text, or
 * by not serving the file at all.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Conquer.Launcher.Tests;

public class ReleaseTests
{
    /// <summary>
    /// The trailing '/' is needed: ClientUpdater resolves manifest.json and every file path
    /// relative to this address.
    /// </summary>
    private static readonly Uri ReleaseAddress = new("http://release.test/");

    /// <summary>
    /// Size is the UTF-8 byte count and the hash is upper-case hex, matching the length check and
    /// the case-insensitive hash check the updater uses.
    /// </summary>
    private static ClientManifestEntry Entry(string path, string content) => new(
        path, Encoding.UTF8.GetByteCount(content), Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))));

    /// <summary>Serves the manifest and the given file contents, 404 for anything else.</summary>
    private static TestHandler ReleaseServer(ClientManifest manifest, Dictionary<string, string> files) => new(request =>
    {
        var path = request.RequestUri!.AbsolutePath.TrimStart('/');
        return path == "manifest.json" ? TestHandler.Text(manifest.ToJson())
            : files.TryGetValue(path, out var content) ? TestHandler.Text(content)
            : new HttpResponseMessage(HttpStatusCode.NotFound);
    });

    [Fact]
    public async Task RunAsync_checks_once_for_each_new_well_formed_release_revision()
    {
        var first = new string('a', 64);
        var second = new string('B', 64);
        // The stream holds the first release, a comment line, the same release again, a release
        // one character short, an "other" event, a data line with no event name, and then the
        // second release. The test expects only the first announcement and the final release event
        // to start a check.
        var stream = $"event: release\ndata: {first}\n\n: keep-alive\n\nevent: release\ndata: {first}\n\n" +
            $"event: release\ndata: {first[1..]}\n\nevent: other\ndata: {second}\n\ndata: {second}\n\n" +
            $"event: release\ndata: {second}\n\n";
        var handler = new TestHandler(_ => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(stream, Encoding.UTF8, "text/event-stream"),
        });
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        var checks = 0;

        await ReleaseEventClient.RunAsync(new HttpClient(handler), new Uri(ReleaseAddress, "events"),
            _ => { checks++; return Task.CompletedTask; }, stop.Token);

        Assert.Equal(2, checks);
        // One request in total: the client made no second request before the one-second token
        // ended it, and RunAsync returned without throwing.
        Assert.Equal(1, handler.Requests);
    }

    [Fact]
    public async Task Verification_cache_matches_only_files_unchanged_since_capture()
    {
        using var folder = new TestFolder();
        var manifest = new ClientManifest([Entry("Conquer.exe", "client"), Entry("launcher/Launcher.exe", "launcher"), Entry("missing.dat", "x")]);
        var client = folder.Write("Conquer.exe", "client");
        folder.Write("launcher/Launcher.exe", "launcher");
        var cachePath = Path.Combine(folder.Path, "cache", "verification-cache.json");
        await ClientVerificationCache.Capture(folder.Path, Path.Combine(folder.Path, "launcher"), manifest)
            .SaveAsync(cachePath, CancellationToken.None);

        var cache = await ClientVerificationCache.LoadAsync(cachePath, manifest, CancellationToken.None);
        Assert.Equal(ClientVerificationCache.GetManifestSha256(manifest), cache!.ManifestSha256);
        // Capture records only the files that exist, so missing.dat is absent. The keys are the
        // manifest paths, which keep the "launcher/" prefix.
        Assert.Equal(["Conquer.exe", "launcher/Launcher.exe"], cache.Files.Keys.Order());
        Assert.True(cache.Matches(manifest.Files[0], new FileInfo(client)));
        Assert.False(cache.Matches(manifest.Files[2], new FileInfo(Path.Combine(folder.Path, "missing.dat"))));
        var changed = new ClientManifest([Entry("Conquer.exe", "CLIENT")]);
        var reloaded = await ClientVerificationCache.LoadAsync(cachePath, changed, CancellationToken.None);
        // Loading with a different manifest still returns a cache, but an entry whose expected
        // hash has changed no longer matches.
        Assert.False(reloaded!.Matches(changed.Files[0], new FileInfo(client)));
        File.SetLastWriteTimeUtc(client, DateTime.UtcNow.AddDays(-1));
        // Changing only the write time breaks the match, so the cache depends on the file's
        // timestamp as well as its content.
        Assert.False(cache.Matches(manifest.Files[0], new FileInfo(client)));
        File.WriteAllText(cachePath, "{");
        // A cache file that fails to parse loads as null rather than throwing.
        Assert.Null(await ClientVerificationCache.LoadAsync(cachePath, manifest, CancellationToken.None));
    }

    [Fact]
    public async Task Update_installs_the_release_then_finds_it_up_to_date()
    {
        using var folder = new TestFolder();
        var (client, launcher) = (Path.Combine(folder.Path, "client"), Path.Combine(folder.Path, "launcher"));
        var manifest = new ClientManifest([Entry("Conquer.exe", "client"), Entry("ini/GUI.ini", "[0-289]"), Entry("launcher/Launcher.dll", "launcher")]);
        var handler = ReleaseServer(manifest, new() { ["Conquer.exe"] = "client", ["ini/GUI.ini"] = "[0-289]", ["launcher/Launcher.dll"] = "launcher" });
        var updater = new ClientUpdater(new HttpClient(handler), ReleaseAddress, client, launcher);

        // The first run downloads all three files. "launcher/Launcher.dll" lands in the launcher
        // folder without its prefix, and the cache is saved there.
        Assert.Equal(UpdateStatus.Updated, await updater.UpdateAsync(CancellationToken.None));
        Assert.Equal("[0-289]", File.ReadAllText(Path.Combine(client, "ini", "GUI.ini")));
        Assert.Equal("launcher", File.ReadAllText(Path.Combine(launcher, "Launcher.dll")));
        Assert.Equal(ClientVerificationCache.GetManifestSha256(manifest), updater.Release);
        Assert.True(File.Exists(Path.Combine(launcher, "verification-cache.json")));

        var requests = handler.Requests;
        Assert.Equal(UpdateStatus.UpToDate, await updater.UpdateAsync(CancellationToken.None));
        // The second run makes exactly one request, for the manifest, because every file is found
        // current without being downloaded again.
        Assert.Equal(requests + 1, handler.Requests);
    }

    [Fact]
    public async Task Update_keeps_the_installed_file_when_a_download_fails_or_differs()
    {
        using var folder = new TestFolder();
        var installed = folder.Write("Conquer.exe", "old");
        var manifest = new ClientManifest([Entry("Conquer.exe", "new")]);

        var altered = new ClientUpdater(new HttpClient(ReleaseServer(manifest, new() { ["Conquer.exe"] = "bad" })), ReleaseAddress, folder.Path, folder.Path);
        Assert.Equal(UpdateStatus.HashMismatch, await altered.UpdateAsync(CancellationToken.None));
        var missing = new ClientUpdater(new HttpClient(ReleaseServer(manifest, new())), ReleaseAddress, folder.Path, folder.Path);
        Assert.Equal(UpdateStatus.DownloadFailed, await missing.UpdateAsync(CancellationToken.None));

        // Neither failure changes the installed file or leaves a ".new" file behind. No cache file
        // is written either, since both runs return before the cache is saved.
        Assert.Equal("old", File.ReadAllText(installed));
        Assert.Equal([installed], Directory.GetFiles(folder.Path));
        Assert.Null(altered.Release);
    }

    /// <summary>
    /// The first case fails at the HTTP request, the second at parsing truncated JSON, and the
    /// third parses to a manifest whose Files is null; all three report ManifestUnavailable.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.NotFound, "")]
    [InlineData(HttpStatusCode.OK, "{\"Files\":")]
    [InlineData(HttpStatusCode.OK, "{}")]
    public async Task Update_reports_an_unusable_manifest(HttpStatusCode status, string body)
    {
        using var folder = new TestFolder();
        var handler = new TestHandler(_ => new HttpResponseMessage(status) { Content = new StringContent(body) });
        var updater = new ClientUpdater(new HttpClient(handler), ReleaseAddress, folder.Path, folder.Path);
        Assert.Equal(UpdateStatus.ManifestUnavailable, await updater.UpdateAsync(CancellationToken.None));
        Assert.Null(updater.Release);
    }

    [Fact]
    public void ApplyPendingLauncherUpdate_swaps_in_the_pending_build_and_keeps_the_previous_one()
    {
        using var folder = new TestFolder();
        var executable = folder.Write("Launcher.exe", "current");
        // With no ".new" file, the method returns false and leaves the executable as it is.
        Assert.False(ClientUpdater.ApplyPendingLauncherUpdate(executable));
        folder.Write("Launcher.exe.new", "pending");
        // An existing ".old" must be overwritten by the current build, not block the swap.
        folder.Write("Launcher.exe.old", "older");

        Assert.True(ClientUpdater.ApplyPendingLauncherUpdate(executable));
        Assert.Equal("pending", File.ReadAllText(executable));
        Assert.Equal("current", File.ReadAllText(executable + ".old"));
        Assert.False(File.Exists(executable + ".new"));
    }
}
