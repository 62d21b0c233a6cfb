/*
 * Tests for locating and checking the installed classic client: ClientDirectory's search and write
 * probe, the installation verifier, the process start info for both clients, and the editors for
 * GameSetUp.ini, GUI.ini and Server.dat. Each test works in its own TestFolder. The file editors
 * are checked for their exact output and also for leaving a file as it was when they refuse.
 */
using System.Security.Cryptography;
using System.Text;

namespace Conquer.Launcher.Tests;

public class ClientFilesTests
{
    [Fact]
    public void Locate_checks_the_launcher_folder_then_the_sibling_then_the_child_client_folder()
    {
        using var folder = new TestFolder();
        var launcher = Path.Combine(folder.Path, "launcher");
        Directory.CreateDirectory(launcher);
        // With no Conquer.exe anywhere, Locate falls back to the launcher folder itself. The
        // writes that follow show the order of preference: an executable in the launcher folder
        // beats one in the sibling client folder, and that one beats the child client folder.
        Assert.Equal(launcher, ClientDirectory.Locate(launcher));
        folder.Write("launcher/client/Conquer.exe", "");
        Assert.Equal(Path.Combine(launcher, "client"), ClientDirectory.Locate(launcher));
        folder.Write("client/Conquer.exe", "");
        Assert.Equal(Path.Combine(folder.Path, "client"), ClientDirectory.Locate(launcher));
        folder.Write("launcher/Conquer.exe", "");
        Assert.Equal(launcher, ClientDirectory.Locate(launcher));
    }

    [Fact]
    public void IsWritable_is_true_for_an_existing_folder_and_false_for_a_missing_one()
    {
        using var folder = new TestFolder();
        Assert.True(ClientDirectory.IsWritable(folder.Path));
        Assert.False(ClientDirectory.IsWritable(Path.Combine(folder.Path, "missing")));
        // The write probe must leave no file behind in the folder it tested.
        Assert.Empty(Directory.GetFiles(folder.Path));
    }

    [Fact]
    public async Task Verifier_reports_each_failure_and_accepts_the_expected_build()
    {
        using var folder = new TestFolder();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("client")));
        // The expected hash is passed in lower case, while Convert.ToHexString gives upper case,
        // so the verifier's hash comparison must ignore case.
        var verifier = new ClientInstallationVerifier(new ClientBuild("5017", hash.ToLowerInvariant()));
        // Each step fixes one fault, which shows the order of the checks: the executable first,
        // then the version file, then its version, then the hash. "5017\r\n" passes, so the line
        // break after the version is ignored.
        Assert.Equal(ClientVerificationError.ExecutableMissing, (await verifier.VerifyAsync(folder.Path)).Error);
        folder.Write("Conquer.exe", "client");
        Assert.Equal(ClientVerificationError.VersionFileMissing, (await verifier.VerifyAsync(folder.Path)).Error);
        folder.Write("version.dat", "5065\r\n");
        Assert.Equal(ClientVerificationError.WrongVersion, (await verifier.VerifyAsync(folder.Path)).Error);
        folder.Write("version.dat", "5017\r\n");
        Assert.Equal(ClientVerificationResult.Valid(hash), await verifier.VerifyAsync(folder.Path));
        folder.Write("Conquer.exe", "altered");
        var altered = await verifier.VerifyAsync(folder.Path);
        Assert.Equal(ClientVerificationError.ExecutableHashMismatch, altered.Error);
        // On a mismatch, the result reports the hash of the file actually found, not the expected
        // one.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("altered"))), altered.ActualExecutableSha256);
    }

    [Fact]
    public void Start_info_runs_the_classic_client_with_blacknull_and_the_beta_client_through_its_environment()
    {
        var classic = GameClientStartInfo.Create("/games/conquer");
        Assert.Equal((Path.Combine("/games/conquer", "Conquer.exe"), "blacknull", "/games/conquer"),
            (classic.FileName, classic.Arguments, classic.WorkingDirectory));

        var beta = GameClientStartInfo.CreateBeta("/games/conquer", "release-1");
        Assert.Equal(Path.Combine("/games/conquer", "ConquerBeta.exe"), beta.FileName);
        Assert.Equal("release-1", beta.Environment["CONQUER_CLIENT_BUILD"]);
        Assert.Equal("/games/conquer", beta.Environment["CONQUER_CONTENT_ROOT"]);
        // Without a display mode, the beta client gets no CONQUER_DISPLAY variable at all.
        Assert.False(beta.Environment.ContainsKey("CONQUER_DISPLAY"));

        // A mode becomes a JSON object with state and size. Fullscreen1024By768 maps to
        // borderlessFullscreen.
        Assert.Equal("""{"state":"borderlessFullscreen","size":{"width":1024,"height":768}}""",
            GameClientStartInfo.CreateBeta("/c", "r", ClientDisplayMode.Fullscreen1024By768).Environment["CONQUER_DISPLAY"]);
        Assert.Equal("""{"state":"windowed","size":{"width":1920,"height":1080}}""",
            GameClientStartInfo.CreateBeta("/c", "r", ClientDisplayMode.Windowed1920By1080).Environment["CONQUER_DISPLAY"]);
    }

    /// <summary>
    /// The four cases: an existing ScreenModeRecord is replaced in place; a missing one is added at
    /// the end of its section, before the next section or at the end of the file; and a missing
    /// [ScreenMode] section is added at the top.
    /// </summary>
    [Theory]
    [InlineData("[Other]\nA=1\n[ScreenMode]\nScreenModeRecord=0\nB=2\n", "[Other]\nA=1\n[ScreenMode]\nScreenModeRecord=3\nB=2\n")]
    [InlineData("[ScreenMode]\nB=2\n[Other]\n", "[ScreenMode]\nB=2\nScreenModeRecord=3\n[Other]\n")]
    [InlineData("[ScreenMode]\nB=2\n", "[ScreenMode]\nB=2\nScreenModeRecord=3\n")]
    [InlineData("[Other]\n", "[ScreenMode]\nScreenModeRecord=3\n[Other]\n")]
    public async Task GameSetupFile_sets_the_mode_in_its_section(string before, string after)
    {
        using var folder = new TestFolder();
        var path = folder.Write("ini/GameSetUp.ini", before);
        await GameSetupFile.SetDisplayModeAsync(folder.Path, ClientDisplayMode.Fullscreen1024By768);
        // The expected text uses Environment.NewLine, so the file is written back with the
        // platform's line endings whatever endings it had before.
        Assert.Equal(after.Replace("\n", Environment.NewLine), File.ReadAllText(path));
    }

    [Fact]
    public async Task GameSetupFile_refuses_the_beta_only_modes_and_a_missing_file()
    {
        using var folder = new TestFolder();
        var path = folder.Write("ini/GameSetUp.ini", "[ScreenMode]\nScreenModeRecord=0\n");
        // A mode the classic client cannot use throws ArgumentOutOfRangeException before the file
        // is touched, and a missing GameSetUp.ini throws FileNotFoundException.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(
            () => GameSetupFile.SetDisplayModeAsync(folder.Path, ClientDisplayMode.Windowed1280By720));
        Assert.Equal("[ScreenMode]\nScreenModeRecord=0\n", File.ReadAllText(path));
        File.Delete(path);
        await Assert.ThrowsAsync<FileNotFoundException>(
            () => GameSetupFile.SetDisplayModeAsync(folder.Path, ClientDisplayMode.Windowed800By600));
    }

    [Fact]
    public async Task ClassicClientUiFile_moves_only_the_shopping_mall_dialog_off_screen()
    {
        using var folder = new TestFolder();
        // Only the x and y of [0-289] are changed, to 2048. The neighbouring sections, and the w
        // key in the same section, keep their values, and both GUI files get the same edit.
        const string layout = "[0-288]\r\nx=10\r\ny=20\r\n[0-289]\r\nx=-5\r\ny=300\r\nw=40\r\n[0-290]\r\nx=1\r\ny=2\r\n";
        var paths = new[] { folder.Write("ini/GUI.ini", layout), folder.Write("ini/GUI800X600.ini", layout) };
        await ClassicClientUiFile.HideShoppingMallAsync(folder.Path);
        foreach (var path in paths)
            Assert.Equal(layout.Replace("x=-5\r\ny=300", "x=2048\r\ny=2048"), File.ReadAllText(path));
    }

    [Theory]
    [InlineData("[0-288]\nx=1\ny=2\n")]
    [InlineData("[0-289]\nx=1\n[0-290]\ny=2\n")]
    public async Task ClassicClientUiFile_refuses_a_layout_without_the_dialog_or_its_coordinates(string layout)
    {
        using var folder = new TestFolder();
        var path = folder.Write("ini/GUI.ini", layout);
        folder.Write("ini/GUI800X600.ini", layout);
        await Assert.ThrowsAsync<InvalidDataException>(() => ClassicClientUiFile.HideShoppingMallAsync(folder.Path));
        Assert.Equal(layout, File.ReadAllText(path));
        File.Delete(path);
        // GUI800X600.ini still exists at this point, so the editor needs GUI.ini as well and won't
        // settle for either file alone.
        await Assert.ThrowsAsync<FileNotFoundException>(() => ClassicClientUiFile.HideShoppingMallAsync(folder.Path));
    }

    [Fact]
    public async Task ServerDatFile_writes_one_server_and_refuses_values_that_break_its_lines()
    {
        using var folder = new TestFolder();
        await ServerDatFile.WriteAsync(folder.Path, "Classic", "127.0.0.1", 5816);
        var lines = File.ReadAllText(Path.Combine(folder.Path, "Server.dat")).Split("\r\n");
        // Elements 8 through 11 hold the one server, numbered 1, with its name written twice. The
        // empty last element shows that the file ends with CRLF.
        Assert.Equal(["Server1=Classic", "Ip1=127.0.0.1", "Port1=5816", "ServerName1=Classic"], lines[8..12]);
        Assert.Equal("", lines[^1]);
        // A name containing '=', LF or CR, or made of whitespace only, is refused, and so is a
        // host containing '='.
        foreach (var bad in new[] { "a=b", "a\nb", "a\rb", " " })
            await Assert.ThrowsAsync<ArgumentException>(() => ServerDatFile.WriteAsync(folder.Path, bad, "host", 1));
        await Assert.ThrowsAsync<ArgumentException>(() => ServerDatFile.WriteAsync(folder.Path, "name", "a=b", 1));
    }
}
