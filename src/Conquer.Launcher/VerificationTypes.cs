namespace Conquer.Launcher;

/// <summary>Result of verifying an installed client directory.</summary>
public enum ClientVerificationError
{
    None = 0,
    ExecutableMissing,
    VersionFileMissing,
    WrongVersion,
    ExecutableHashMismatch
}

public enum UpdateStatus
{
    UpToDate = 0,
    Updated,
    ManifestUnavailable,
    DownloadFailed,
    HashMismatch
}
