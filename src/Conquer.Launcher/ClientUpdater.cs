using System.Security.Cryptography;
using System.Text.Json;

namespace Conquer.Launcher;

/// <summary>
/// Brings the installed client and launcher files in line with the release server's manifest.
/// The release address must end in '/', since the manifest and every file are read relative to it.
/// </summary>
public sealed class ClientUpdater(
    HttpClient http,
    Uri releaseAddress,
    string clientDirectory,
    string launcherDirectory)
{
    private const string LauncherPrefix = "launcher/";

    /// <summary>
    /// The manifest identity of the last check that ended UpToDate or Updated; null before one has.
    /// </summary>
    public string? Release { get; private set; }

    /// <summary>Paths under "launcher/" belong to the launcher folder, all others to the client.</summary>
    public static string ResolveTarget(
        string clientDirectory,
        string launcherDirectory,
        ClientManifestEntry entry)
        => entry.Path.StartsWith(LauncherPrefix, StringComparison.Ordinal)
            ? Path.GetFullPath(Path.Combine(launcherDirectory, entry.Path[LauncherPrefix.Length..]))
            : Path.GetFullPath(Path.Combine(clientDirectory, entry.Path));

    /// <summary>
    /// Stops at the first failed or altered download, leaving that installed file as it was; only
    /// the caller's cancellation throws.
    /// </summary>
    public async Task<UpdateStatus> UpdateAsync(CancellationToken cancellationToken)
    {
        ClientManifest? manifest;
        try
        {
            manifest = JsonSerializer.Deserialize<ClientManifest>(await http.GetStringAsync(
                new Uri(releaseAddress, "manifest.json"), cancellationToken));
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
            or OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return UpdateStatus.ManifestUnavailable;
        }

        if (manifest?.Files is null)
            return UpdateStatus.ManifestUnavailable;

        var cachePath = Path.Combine(launcherDirectory, "verification-cache.json");
        var cache = await ClientVerificationCache.LoadAsync(cachePath, manifest, cancellationToken);
        var downloaded = false;
        foreach (var entry in manifest.Files)
        {
            var target = ResolveTarget(clientDirectory, launcherDirectory, entry);
            if (cache?.Matches(entry, new FileInfo(target)) == true ||
                await HasContentAsync(target, entry, cancellationToken))
                continue;

            // The download lands beside the target first, so a failed or altered one never
            // replaces an installed file.
            var temporary = target + ".new";
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            try
            {
                using var response = await http.GetAsync(
                    new Uri(releaseAddress, entry.Path),
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken);
                response.EnsureSuccessStatusCode();
                await using var stream = File.Create(temporary);
                await response.Content.CopyToAsync(stream, cancellationToken);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException
                or OperationCanceledException && !cancellationToken.IsCancellationRequested)
            {
                File.Delete(temporary);
                return UpdateStatus.DownloadFailed;
            }

            if (!await HasContentAsync(temporary, entry, cancellationToken))
            {
                File.Delete(temporary);
                return UpdateStatus.HashMismatch;
            }

            // The running launcher cannot be replaced; its download stays as the pending build that
            // ApplyPendingLauncherUpdate moves into place at the next start.
            if (!string.Equals(target, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
                File.Move(temporary, target, overwrite: true);
            downloaded = true;
        }

        await ClientVerificationCache.Capture(clientDirectory, launcherDirectory, manifest)
            .SaveAsync(cachePath, cancellationToken);
        Release = ClientVerificationCache.GetManifestSha256(manifest);
        return downloaded ? UpdateStatus.Updated : UpdateStatus.UpToDate;
    }

    /// <summary>
    /// Moves a pending build (executable + ".new") into place and keeps the current one as ".old".
    /// Returns false when there is none or the swap failed; a failed swap restores the current build.
    /// </summary>
    public static bool ApplyPendingLauncherUpdate(string executable)
    {
        var pending = executable + ".new";
        var previous = executable + ".old";
        if (!File.Exists(pending))
            return false;

        var moved = false;
        try
        {
            File.Move(executable, previous, overwrite: true);
            moved = true;
            File.Move(pending, executable);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try
            {
                if (moved) File.Move(previous, executable);
            }
            catch (Exception restore) when (restore is IOException or UnauthorizedAccessException)
            {
            }

            return false;
        }
    }

    private static async Task<bool> HasContentAsync(
        string path,
        ClientManifestEntry entry,
        CancellationToken cancellationToken)
    {
        var file = new FileInfo(path);
        if (!file.Exists || file.Length != entry.Size)
            return false;

        await using var stream = file.OpenRead();
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
        return string.Equals(hash, entry.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
