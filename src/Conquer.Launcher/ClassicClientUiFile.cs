/*
 * Edits two INI layout files in the client's "ini" folder so that the section beginning with the
 * "[0-289]" marker has its x and y lines set to 2048. Each file is read and written as Latin-1. A
 * file is rewritten only when its text changes, and it is replaced by moving a temporary file over
 * it. A missing file, a missing section, or a section without exactly two coordinate lines throws
 * before that file is written.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Conquer.Launcher;

public static partial class ClassicClientUiFile
{
  private static readonly string[] LayoutFiles = ["GUI.ini", "GUI800X600.ini"];
  private const string ShoppingMallDialog = "[0-289]";
  private const int HiddenCoordinate = 2048;

  public static async Task HideShoppingMallAsync(
    string clientDirectory,
    CancellationToken cancellationToken = default)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(clientDirectory);
    foreach (string fileName in LayoutFiles)
    {
      string path = Path.Combine(clientDirectory, "ini", fileName);
      if (!File.Exists(path)) throw new FileNotFoundException(
        "A required 5017 interface layout is missing.", path);
      string original = await File.ReadAllTextAsync(path, Encoding.Latin1, cancellationToken);
      string content = HideDialog(original, fileName);
      // When the coordinates already equal 2048 the text is unchanged, so a repeated run writes
      // nothing.
      if (string.Equals(original, content, StringComparison.Ordinal)) continue;
      string temporaryPath = path + ".new";
      await File.WriteAllTextAsync(temporaryPath, content, Encoding.Latin1, cancellationToken);
      File.Move(temporaryPath, path, overwrite: true);
    }
  }

  private static string HideDialog(string content, string fileName)
  {
    int dialogStart = content.IndexOf(ShoppingMallDialog, StringComparison.Ordinal);
    if (dialogStart < 0) throw new InvalidDataException(
      fileName + " does not define the 5017 Shopping Mall dialog.");
    // The section ends where the next line starts with "[", or at the end of the text.
    int dialogEnd = content.IndexOf(
      "\n[",
      dialogStart + ShoppingMallDialog.Length,
      StringComparison.Ordinal);
    if (dialogEnd < 0) dialogEnd = content.Length;

    string dialog = content[dialogStart..dialogEnd];
    int changedKeys = 0;
    // Multiline makes ^ and $ match each line, and the captured optional \r keeps CRLF endings,
    // e.g. "x=-12\r" becomes "x=2048\r".
    string hidden = CoordinateLine().Replace(dialog, match =>
    {
      ++changedKeys;
      return $"{match.Groups["key"].Value}={HiddenCoordinate}{match.Groups["ending"].Value}";
    });
    // Exactly two coordinate lines must be replaced.
    if (changedKeys != 2) throw new InvalidDataException(
      fileName + " has an unexpected Shopping Mall layout.");

    // Only the section text is swapped; everything before and after it is copied unchanged.
    return string.Concat(
      content.AsSpan(0, dialogStart),
      hidden.AsSpan(),
      content.AsSpan(dialogEnd));
  }

  [GeneratedRegex(
    "^(?<key>x|y)=-?\\d+(?<ending>\\r?)$",
    RegexOptions.Multiline | RegexOptions.CultureInvariant)]
  private static partial Regex CoordinateLine();
}
