/*
 * Finds the client folder relative to the launcher and tests whether a folder accepts new files.
 */
namespace Conquer.Launcher;

public static class ClientDirectory
{
  private static readonly string[] CandidateRelativePaths = [".", "../client", "client"];

  /// <summary>
  /// Candidates are tried in order: the launcher folder, a sibling "client" and a child "client".
  /// The first that holds Conquer.exe wins; otherwise the launcher's full path is returned even
  /// though it has no executable.
  /// </summary>
  public static string Locate(string launcherDirectory)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(launcherDirectory);

    foreach (string relativePath in CandidateRelativePaths)
    {
      string candidate = Path.GetFullPath(Path.Combine(launcherDirectory, relativePath));
      if (File.Exists(Path.Combine(candidate, "Conquer.exe"))) return candidate;
    }

    return Path.GetFullPath(launcherDirectory);
  }

  public static bool IsWritable(string directory)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(directory);
    if (!Directory.Exists(directory)) return false;

    // The probe name is unique and the file uses DeleteOnClose, so it removes itself when the
    // stream is disposed. Access or IO errors mean the folder is not writable; other exceptions
    // propagate.
    string probePath = Path.Combine(directory, $".launcher-write-probe-{Guid.NewGuid():N}");
    try
    {
      using FileStream stream = File.Create(
        probePath,
        bufferSize: 1,
        FileOptions.DeleteOnClose);
      return true;
    }
    catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
    {
      return false;
    }
  }
}
