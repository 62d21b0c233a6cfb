/*
 * Checks that a client folder holds the expected build. Conquer.exe must exist, the trimmed text
 * of version.dat must equal the build's version, and the executable's SHA-256 must match. The
 * checks run in that order and stop at the first failure, which becomes the error in the result.
 * The computed hash is returned whether it matches or not.
 */
using System.Security.Cryptography;

namespace Conquer.Launcher;

public sealed class ClientInstallationVerifier(ClientBuild expectedBuild)
{
  public async Task<ClientVerificationResult> VerifyAsync(
    string clientDirectory,
    CancellationToken cancellationToken = default)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(clientDirectory);
    string executablePath = Path.Combine(clientDirectory, "Conquer.exe");
    if (!File.Exists(executablePath))
      return ClientVerificationResult.Failed(ClientVerificationError.ExecutableMissing);

    string versionPath = Path.Combine(clientDirectory, "version.dat");
    if (!File.Exists(versionPath))
      return ClientVerificationResult.Failed(ClientVerificationError.VersionFileMissing);
    // Trimming lets a trailing newline or spaces pass, but the comparison stays ordinal and
    // case-sensitive.
    string version = (await File.ReadAllTextAsync(versionPath, cancellationToken)).Trim();
    if (!string.Equals(version, expectedBuild.Version, StringComparison.Ordinal))
      return ClientVerificationResult.Failed(ClientVerificationError.WrongVersion);

    // FileShare.Read lets other processes read the file, but not write it, while it is being
    // hashed.
    await using FileStream executable = new(
      executablePath,
      FileMode.Open,
      FileAccess.Read,
      FileShare.Read,
      bufferSize: 128 * 1024,
      FileOptions.Asynchronous | FileOptions.SequentialScan);
    // ToHexString produces uppercase, and the ignore-case comparison also accepts an expected hash
    // written in lowercase.
    string actualHash = Convert.ToHexString(
      await SHA256.HashDataAsync(executable, cancellationToken));
    return string.Equals(actualHash, expectedBuild.ExecutableSha256, StringComparison.OrdinalIgnoreCase)
      ? ClientVerificationResult.Valid(actualHash)
      : ClientVerificationResult.Failed(
        ClientVerificationError.ExecutableHashMismatch,
        actualHash);
  }
}
