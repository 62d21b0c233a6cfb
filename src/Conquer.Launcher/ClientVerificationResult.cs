/*
 * Holds the outcome of a client check: a validity flag, an error reason (None when valid), and the
 * executable hash when it was computed.
 */
namespace Conquer.Launcher;

public sealed record ClientVerificationResult(
  bool IsValid,
  ClientVerificationError Error,
  string? ActualExecutableSha256)
{
  public static ClientVerificationResult Valid(string hash) => new(
    IsValid: true,
    Error: ClientVerificationError.None,
    ActualExecutableSha256: hash);

  /// <summary>
  /// The hash stays null when the check fails before the executable is hashed.
  /// </summary>
  public static ClientVerificationResult Failed(
    ClientVerificationError error,
    string? hash = null) => new(IsValid: false, Error: error, ActualExecutableSha256: hash);
}
