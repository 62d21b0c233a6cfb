/*
 * Starts the WPF launcher, but first handles two startup jobs. Launched with the registration
 * argument, it acts as a helper: it registers three bundled ActiveX controls with the 32-bit
 * regsvr32 and exits with a status code. Otherwise it deletes any "<exe>.old" file and restarts
 * itself if ClientUpdater applies a pending launcher update. EnsureRegisteredAsync is the other
 * end of the helper path. It finds unregistered controls, hash-checks them, relaunches this same
 * executable elevated with the argument, and then rechecks the registry.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Windows;

namespace Conquer.Launcher.Windows;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // The helper check runs before anything else, so a helper instance never touches updates
        // or the UI. Its exit code becomes the process exit code that EnsureRegisteredAsync reads.
        if (LegacyClientPrerequisites.TryRunRegistrationHelper(e.Args, out var exitCode))
        {
            Shutdown(exitCode);
            return;
        }

        var executable = Environment.ProcessPath;
        if (!string.IsNullOrEmpty(executable))
        {
            TryRemoveSupersededBuild(executable + ".old");
            if (ClientUpdater.ApplyPendingLauncherUpdate(executable))
            {
                try
                {
                    // The new instance is started before this one shuts down. If the restart
                    // fails, the user is told and this instance carries on through base.OnStartup.
                    Process.Start(new ProcessStartInfo(executable) { UseShellExecute = true });
                    Shutdown();
                    return;
                }
                catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
                {
                    MessageBox.Show(
                        "The launcher was updated but could not restart itself. Please close and open it again.",
                        "Conquer Preservation",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
        }

        base.OnStartup(e);
    }

    private static void TryRemoveSupersededBuild(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed cleanup must never prevent the current build from starting.
        }
    }
}

internal static class LegacyClientPrerequisites
{
    /// <summary>
    /// RelativePath is resolved under the client directory, ClassId is looked up under CLSID, and
    /// Sha256 is the expected hex digest of the file.
    /// </summary>
    private sealed record RequiredControl(string RelativePath, string ClassId, string Sha256);

    private const string RegistrationArgument = "--register-legacy-controls";
    private static readonly RequiredControl[] Controls =
    [
        new("zftqat\\TABCTL32.OCX", "{BDC217C5-ED16-11CD-956C-0000C04E4C0A}",
            "D10A197FD53E65DC910CA4AED86CB674C613FF14CE6436D1A445BB27A7A499E0"),
        new("zftqat\\MSINET.OCX", "{48E59293-9880-11CF-9754-00AA00C00908}",
            "E55627932120BE87C7950383A75A5712B0FF2C00B8D18169195AD35BC2502FC2"),
        new("Flash.ocx", "{D27CDB6E-AE6D-11cf-96B8-444553540000}",
            "94058FE5343D8D76D313998E1DB44A0BEDD47184B132FA6C3ACE021CB665D703"),
    ];

    public static async Task EnsureRegisteredAsync(string clientDirectory)
    {
        // Only controls not already registered to this directory's copy are validated. When none
        // are missing, no elevation prompt appears.
        var missing = Controls.Where(control => !IsRegistered(clientDirectory, control)).ToArray();
        if (missing.Length == 0) return;
        ValidateFiles(clientDirectory, missing);

        var executable = Environment.ProcessPath
            ?? throw new InvalidOperationException("The launcher executable path is unavailable.");
        // The "runas" verb with shell execute asks Windows for elevation, so the helper can write
        // registrations that the current process may not be allowed to write.
        var startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        startInfo.ArgumentList.Add(RegistrationArgument);
        // A full path is passed so the elevated helper resolves the same folder even if its
        // working directory differs.
        startInfo.ArgumentList.Add(Path.GetFullPath(clientDirectory));
        using var helper = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Windows did not start the prerequisite repair.");
        await helper.WaitForExitAsync();
        // Every control is rechecked, not only the missing ones, because the helper re-registers
        // all three.
        if (helper.ExitCode != 0 || Controls.Any(control => !IsRegistered(clientDirectory, control)))
            throw new InvalidOperationException(
                "The stock 5065 controls could not be registered. Accept the Windows UAC prompt and try again.");
    }

    /// <summary>
    /// Returns false only when the first argument is not the registration flag, letting normal
    /// startup continue. Exit codes are 0 on success, 2 for a wrong argument count, 3 if regsvr32
    /// did not start, 4 for a caught exception, or regsvr32's own nonzero code. For example,
    /// passing the flag alone gives 2.
    /// </summary>
    public static bool TryRunRegistrationHelper(string[] arguments, out int exitCode)
    {
        exitCode = 0;
        if (arguments.Length == 0 || !string.Equals(
            arguments[0], RegistrationArgument, StringComparison.Ordinal))
            return false;
        if (arguments.Length != 2)
        {
            exitCode = 2;
            return true;
        }

        try
        {
            var clientDirectory = Path.GetFullPath(arguments[1]);
            // The helper re-hashes every file itself before registering anything, so a changed
            // file aborts with code 4.
            ValidateFiles(clientDirectory, Controls);
            // The SysWOW64 copy of regsvr32 is used, matching the Registry32 view that
            // IsRegistered reads back. The /s switch suppresses its dialogs.
            var regsvr32 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "SysWOW64", "regsvr32.exe");
            foreach (var control in Controls)
            {
                using var process = Process.Start(new ProcessStartInfo(regsvr32)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    ArgumentList = { "/s", ControlPath(clientDirectory, control) },
                });
                if (process == null)
                {
                    exitCode = 3;
                    return true;
                }

                process.WaitForExit();
                // Registration stops at the first failure, leaving later controls unregistered.
                if (process.ExitCode != 0)
                {
                    exitCode = process.ExitCode;
                    return true;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or CryptographicException or InvalidOperationException or Win32Exception)
        {
            exitCode = 4;
        }

        return true;
    }

    private static void ValidateFiles(string clientDirectory, IEnumerable<RequiredControl> controls)
    {
        foreach (var control in controls)
        {
            var path = ControlPath(clientDirectory, control);
            if (!File.Exists(path))
                throw new InvalidOperationException("The stock 5065 prerequisite is missing: " + path);
            // A missing file or any digest mismatch throws, so nothing is elevated or registered.
            var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
            if (!string.Equals(hash, control.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "The stock 5065 prerequisite is not authentic: " + path);
        }
    }

    private static bool IsRegistered(string clientDirectory, RequiredControl control)
    {
        try
        {
            using var classes = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.ClassesRoot, Microsoft.Win32.RegistryView.Registry32);
            using var key = classes.OpenSubKey("CLSID\\" + control.ClassId + "\\InprocServer32");
            // The InprocServer32 default value holds the registered file path. A registration
            // pointing at another copy, or at a deleted file, counts as not registered.
            if (key?.GetValue(null) is not string registered
                || string.IsNullOrWhiteSpace(registered)) return false;
            return string.Equals(Path.GetFullPath(registered), ControlPath(clientDirectory, control),
                StringComparison.OrdinalIgnoreCase) && File.Exists(registered);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException)
        {
            // Malformed registry paths make GetFullPath throw ArgumentException. They are treated
            // as unregistered, so a repair is attempted.
            return false;
        }
    }

    /// <summary>
    /// Normalizing the combined path keeps comparisons with registry values from failing over
    /// relative segments or separators.
    /// </summary>
    private static string ControlPath(string clientDirectory, RequiredControl control) =>
        Path.GetFullPath(Path.Combine(clientDirectory, control.RelativePath));
}
