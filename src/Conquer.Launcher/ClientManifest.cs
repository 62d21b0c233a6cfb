using System.Text.Json;

namespace Conquer.Launcher;

/// <summary>
/// One released file: Path is relative with '/' separators, Sha256 is the hex hash of its bytes.
/// </summary>
public sealed record ClientManifestEntry(string Path, long Size, string Sha256);

/// <summary>The release server's list of every file the client and launcher should hold.</summary>
public sealed record ClientManifest(IReadOnlyList<ClientManifestEntry> Files)
{
    /// <summary>
    /// Default serializer options, so the text (and so the manifest identity) is the same wherever
    /// it is produced; this is what the release server serves as manifest.json.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this);
}
