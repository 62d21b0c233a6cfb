/*
 * Sets the screen mode in the client's ini/GameSetUp.ini by writing ScreenModeRecord, as the
 * enum's numeric value, inside the [ScreenMode] section. All other lines are kept as read. The
 * method checks the mode and the file, loads all lines, finds the section ignoring case, then
 * inserts or updates the key. The result is written to a side file and moved over the original.
 */
using System.Text;

namespace Conquer.Launcher;

/// <summary>
/// These numbers are what gets written to the ini file, and the range check in SetDisplayModeAsync
/// assumes the stock modes are 0 through 3. Renumbering would change both.
/// </summary>
public enum ClientDisplayMode
{
    Windowed800By600 = 0,
    Fullscreen800By600 = 1,
    Windowed1024By768 = 2,
    Fullscreen1024By768 = 3,
    Windowed1280By720 = 4,
    Windowed1366By768 = 5,
    Windowed1600By900 = 6,
    Windowed1920By1080 = 7,
    Windowed2560By1440 = 8,
    Windowed3840By2160 = 9
}

/// <summary>Updates only the supported display mode in the local 5017 setup file.</summary>
public static class GameSetupFile
{
    private const string ScreenModeSection = "[ScreenMode]";
    private const string ScreenModeKey = "ScreenModeRecord";

    public static async Task SetDisplayModeAsync(
        string clientDirectory,
        ClientDisplayMode displayMode,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientDirectory);
        // Only the two 800x600 and two 1024x768 modes are accepted; the beta-only resolutions are
        // rejected.
        if (displayMode is < ClientDisplayMode.Windowed800By600 or > ClientDisplayMode.Fullscreen1024By768)
            throw new ArgumentOutOfRangeException(
                nameof(displayMode),
                "Stock supports only its four original display modes.");
        var setupPath = Path.Combine(clientDirectory, "ini", "GameSetUp.ini");
        if (!File.Exists(setupPath))
            throw new FileNotFoundException("The 5017 client display settings file is missing.", setupPath);

        var lines = (await File.ReadAllLinesAsync(setupPath, cancellationToken)).ToList();
        var sectionIndex = lines.FindIndex(line => string.Equals(
            line.Trim(),
            ScreenModeSection,
            StringComparison.OrdinalIgnoreCase));
        if (sectionIndex < 0)
        {
            // Inserting the key at index 0 first and then the header at index 0 leaves the header
            // above the key. For example, Windowed1024By768 makes the file begin with
            // "[ScreenMode]" then "ScreenModeRecord=2".
            lines.Insert(0, $"{ScreenModeKey}={(int)displayMode}");
            lines.Insert(0, ScreenModeSection);
        }
        else
        {
            SetValueInSection(lines, sectionIndex, displayMode);
        }

        var temporaryPath = setupPath + ".new";
        // The file is written as UTF-8 without a byte-order mark, with the platform's line
        // endings.
        await File.WriteAllLinesAsync(temporaryPath, lines, new UTF8Encoding(false), cancellationToken);
        File.Move(temporaryPath, setupPath, overwrite: true);
    }

    private static void SetValueInSection(
        List<string> lines,
        int sectionIndex,
        ClientDisplayMode displayMode)
    {
        for (var index = sectionIndex + 1; index < lines.Count; index++)
        {
            var line = lines[index].Trim();
            if (line.StartsWith('['))
            {
                lines.Insert(index, $"{ScreenModeKey}={(int)displayMode}");
                return;
            }

            var separator = line.IndexOf('=');
            if (separator >= 0 && string.Equals(
                    line[..separator].Trim(),
                    ScreenModeKey,
                    StringComparison.OrdinalIgnoreCase))
            {
                // Only the first matching key is replaced. The whole line is rewritten, so the
                // original spacing and key casing are not kept.
                lines[index] = $"{ScreenModeKey}={(int)displayMode}";
                return;
            }
        }

        lines.Add($"{ScreenModeKey}={(int)displayMode}");
    }
}
