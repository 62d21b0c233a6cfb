/*
 * Records which installed client files last matched the expected manifest, keyed by file size and
 * last-write time, so an unchanged file can be accepted without rehashing. Capture builds a
 * snapshot from files on disk whose length matches the manifest, and SaveAsync writes it as
 * indented JSON through a temporary file. LoadAsync reads it back and keeps only entries the
 * current manifest names, and Matches decides per entry whether the recorded identity still holds.
 * Each snapshot is tagged with a SHA-256 of the manifest's JSON text, and LoadAsync compares that
 * tag to decide whether entries stored without a hash may take the manifest's hash.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Conquer.Launcher;

/// <summary>Steady-state metadata proving these exact files passed complete hashing.</summary>
public sealed record VerifiedFile(long Size, long LastWriteTimeUtcTicks, string? Sha256 = null);

/// <summary>Complete successful hash snapshot keyed by the identity of the expected manifest.</summary>
public sealed record ClientVerificationCache(
    string ManifestSha256,
    IReadOnlyDictionary<string, VerifiedFile> Files)
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Convert.ToHexString yields uppercase hex, so the comparison in LoadAsync is case-insensitive
    /// and still accepts a lowercase stored value.
    /// </summary>
    public static string GetManifestSha256(ClientManifest manifest)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(manifest.ToJson())));

    public static async Task<ClientVerificationCache?> LoadAsync(
        string path,
        ClientManifest manifest,
        CancellationToken cancellationToken)
    {
        try
        {
            if (!File.Exists(path))
                return null;

            await using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 16 * 1024,
                useAsync: true);
            var cache = await JsonSerializer.DeserializeAsync<ClientVerificationCache>(stream, JsonOptions, cancellationToken);
            // A missing file, a null document or a document without Files all give null, the same
            // result as unreadable JSON.
            if (cache?.Files == null)
                return null;

            var sameKnownManifest = string.Equals(
                cache.ManifestSha256,
                GetManifestSha256(manifest),
                StringComparison.OrdinalIgnoreCase);
            // Only paths the current manifest lists are copied, so entries for files no longer
            // expected are dropped. The new map ignores case in its keys, which Matches relies on
            // for its lookup.
            var files = new Dictionary<string, VerifiedFile>(StringComparer.OrdinalIgnoreCase);
            foreach (var expected in manifest.Files)
            {
                if (!cache.Files.TryGetValue(expected.Path, out var verified) || verified is null)
                    continue;

                // Missing hashes default to the current identity only for the same known release.
                var hash = verified.Sha256 ??
                    (sameKnownManifest ? expected.Sha256 : null);
                // If a stored entry has no hash and the snapshot came from a different manifest,
                // hash stays null and the entry is dropped, so Matches returns false for that
                // file.
                if (hash is not null)
                    files[expected.Path] = verified with { Sha256 = hash };
            }

            // Keeps the snapshot's own manifest tag, not the current manifest's.
            return new ClientVerificationCache(cache.ManifestSha256, files);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// All four checks must pass. For example, a file rewritten with the same length still fails,
    /// because its last-write ticks differ from the recorded ones. A manifest entry whose hash or
    /// size changed also fails, even if the disk file is untouched.
    /// </summary>
    public bool Matches(ClientManifestEntry entry, FileInfo file)
        => Files.TryGetValue(entry.Path, out var verified) &&
            string.Equals(verified.Sha256, entry.Sha256, StringComparison.OrdinalIgnoreCase) &&
            verified.Size == entry.Size &&
            verified.Size == file.Length &&
            verified.LastWriteTimeUtcTicks == file.LastWriteTimeUtc.Ticks;

    /// <summary>Capture identities of the installed files whose sizes match the manifest.</summary>
    public static ClientVerificationCache Capture(
        string clientDirectory,
        string launcherDirectory,
        ClientManifest manifest)
    {
        var files = new Dictionary<string, VerifiedFile>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in manifest.Files)
        {
            var info = new FileInfo(ClientUpdater.ResolveTarget(clientDirectory, launcherDirectory, entry));
            // Files that are absent or have the wrong length get no entry, so Matches returns
            // false for them.
            if (info.Exists && info.Length == entry.Size)
                files[entry.Path] = new VerifiedFile(info.Length, info.LastWriteTimeUtc.Ticks, entry.Sha256);
        }

        return new ClientVerificationCache(GetManifestSha256(manifest), files);
    }

    public async Task SaveAsync(string path, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // Writing to a side file and then moving it over the target means an interrupted write
        // does not replace the existing cache.
        var temporary = path + ".new";
        try
        {
            await using (var stream = new FileStream(
                temporary,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 16 * 1024,
                useAsync: true))
            {
                await JsonSerializer.SerializeAsync(stream, this, JsonOptions, cancellationToken);
            }
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An I/O or permission failure is not rethrown. The previous cache file stays as it
            // was, and the partial temporary file is removed.
            TryDelete(temporary);
        }
    }

    /// <summary>
    /// Best-effort cleanup: a failed delete is ignored so it cannot hide the save failure that
    /// triggered it.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
