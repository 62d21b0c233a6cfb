/*
 * Builds the process start settings for launching the game client from its install directory.
 * Create starts the stock executable with a fixed argument. CreateBeta starts the beta executable
 * with no arguments and passes its content root, diagnostics folder, title, build and optional
 * display mode as environment variables. Both go through the private Create, which sets the
 * working directory to the client directory.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Conquer.Launcher;

public static class GameClientStartInfo
{
    public static ProcessStartInfo Create(string clientDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientDirectory);
        return Create(clientDirectory, "Conquer.exe", "blacknull");
    }

    public static ProcessStartInfo CreateBeta(
        string clientDirectory,
        string release,
        ClientDisplayMode? displayMode = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(clientDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(release);
        var info = Create(clientDirectory, "ConquerBeta.exe", string.Empty);
        info.Environment["CONQUER_CONTENT_ROOT"] = clientDirectory;
        info.Environment["CONQUER_DIAGNOSTICS_ROOT"] = Path.Combine(
            clientDirectory,
            "logs",
            "debug-sessions");
        info.Environment["CONQUER_CLIENT_TITLE"] = "beta";
        info.Environment["CONQUER_CLIENT_BUILD"] = release;
        // With no display mode, CONQUER_DISPLAY is left unset.
        if (displayMode is { } mode)
        {
            // Each fullscreen mode shares its size with the matching windowed mode. An undefined
            // enum value throws here.
            var (width, height) = mode switch
            {
                ClientDisplayMode.Windowed800By600 or ClientDisplayMode.Fullscreen800By600 => (800, 600),
                ClientDisplayMode.Windowed1024By768 or ClientDisplayMode.Fullscreen1024By768 => (1024, 768),
                ClientDisplayMode.Windowed1280By720 => (1280, 720),
                ClientDisplayMode.Windowed1366By768 => (1366, 768),
                ClientDisplayMode.Windowed1600By900 => (1600, 900),
                ClientDisplayMode.Windowed1920By1080 => (1920, 1080),
                ClientDisplayMode.Windowed2560By1440 => (2560, 1440),
                ClientDisplayMode.Windowed3840By2160 => (3840, 2160),
                _ => throw new ArgumentOutOfRangeException(nameof(displayMode))
            };
            // For example, Fullscreen1024By768 serializes as
            // {"state":"borderlessFullscreen","size":{"width":1024,"height":768}}, while
            // Windowed1280By720 gives state "windowed".
            var state = mode is ClientDisplayMode.Fullscreen800By600 or ClientDisplayMode.Fullscreen1024By768
                ? "borderlessFullscreen"
                : "windowed";
            info.Environment["CONQUER_DISPLAY"] = JsonSerializer.Serialize(new
            {
                state,
                size = new { width, height }
            });
        }
        return info;
    }

    /// <summary>
    /// UseShellExecute must be false for the Environment entries set in CreateBeta to apply when
    /// the process starts.
    /// </summary>
    private static ProcessStartInfo Create(
        string clientDirectory,
        string executableName,
        string arguments) =>
        new()
        {
            FileName = Path.Combine(clientDirectory, executableName),
            Arguments = arguments,
            WorkingDirectory = clientDirectory,
            UseShellExecute = false
        };
}
