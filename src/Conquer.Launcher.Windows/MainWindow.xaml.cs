/*
 * Keeps a game client folder updated from a release server and starts one of the installed clients
 * or a beta client. When the window loads, it checks once for a release, then checks again for
 * each release the event stream announces, until closing the window cancels the shared token. The
 * updater exists only after the folder passes the write check, and its Release gates the beta
 * launch. The Play button checks whether the folder holds build 5017 or 5065 and prepares its
 * files before starting it. The text box edits the beta settings JSON.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;

namespace Conquer.Launcher.Windows;

/// <summary>The release server and game server that launcher.json, beside the executable, names.</summary>
internal sealed record LauncherSettings(Uri ReleaseAddress, string ServerName, string ServerHost, ushort ServerPort);

public partial class MainWindow : Window
{
    /// <summary>
    /// Used for both the first display and the reload after a save, so the edited JSON always
    /// appears indented.
    /// </summary>
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>
    /// Field initializers run before the constructor body, so a missing launcher.json throws before
    /// the window is built.
    /// </summary>
    private readonly LauncherSettings launcherSettings = JsonSerializer.Deserialize<LauncherSettings>(
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "launcher.json")))!;
    private readonly string clientFolder = ClientDirectory.Locate(AppContext.BaseDirectory);
    private readonly BetaClientSettings betaSettings;
    /// <summary>
    /// Cancelled on Closed, which stops both the first check and the event stream loop.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    /// <summary>
    /// Stays null when the client folder is not writable, so the beta button keeps refusing.
    /// </summary>
    private ClientUpdater? updater;

    public MainWindow()
    {
        InitializeComponent();
        // Uses clientFolder, which the field initializer has already set by this point.
        betaSettings = new BetaClientSettings(Path.Combine(clientFolder, "settings"));
        DisplayMode.ItemsSource = Enum.GetValues<ClientDisplayMode>();
        DisplayMode.SelectedIndex = 0;
        Settings.Text = betaSettings.Read().ToJsonString(Indented);
        Loaded += async (_, _) => await KeepUpdatedAsync();
        Closed += (_, _) => closing.Cancel();
    }

    /// <summary>
    /// The constructor selects index 0, so this cast always sees a ClientDisplayMode.
    /// </summary>
    private ClientDisplayMode SelectedMode => (ClientDisplayMode)DisplayMode.SelectedItem;

    /// <summary>One check at start, then one for every release the event stream announces.</summary>
    private async Task KeepUpdatedAsync()
    {
        if (!ClientDirectory.IsWritable(clientFolder))
        {
            Status.Text = $"The client folder {clientFolder} is not writable, so no update runs.";
            return;
        }

        updater = new ClientUpdater(new HttpClient(), launcherSettings.ReleaseAddress, clientFolder,
            AppContext.BaseDirectory);
        try
        {
            await CheckReleaseAsync(closing.Token);
            // Relative resolution follows Uri rules: a base path /api/ gives /api/events, but /api
            // gives /events.
            await ReleaseEventClient.RunAsync(new Uri(launcherSettings.ReleaseAddress, "events"),
                CheckReleaseAsync, closing.Token);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>The event stream calls this off the UI thread, so the status goes through the Dispatcher.</summary>
    private async Task CheckReleaseAsync(CancellationToken cancellationToken)
    {
        string status;
        try
        {
            // The updater is assigned before the first call, hence the null-forgiving operator.
            status = "Update check: " + await updater!.UpdateAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            status = "Update failed: " + ex.Message;
        }

        await Dispatcher.InvokeAsync(() => Status.Text = status);
    }

    private async void Play_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var classic = await new ClientInstallationVerifier(ClientBuild.Conquer5017).VerifyAsync(clientFolder);
            // If 5017 passes, legacy reuses its result. If 5017 fails, legacy holds the 5065
            // result, so legacy.IsValid is true when either build passes.
            var legacy = classic.IsValid
                ? classic
                : await new ClientInstallationVerifier(ClientBuild.Conquer5065).VerifyAsync(clientFolder);
            if (!legacy.IsValid)
            {
                Status.Text = $"No supported client in {clientFolder}: 5017 {Describe(classic)}, 5065 {Describe(legacy)}.";
                return;
            }

            // The 5017 branch applies the display mode and UI file. Only the 5065 branch writes
            // the server name, host and port.
            if (classic.IsValid)
            {
                await GameSetupFile.SetDisplayModeAsync(clientFolder, SelectedMode);
                await ClassicClientUiFile.HideShoppingMallAsync(clientFolder);
            }
            else
            {
                await LegacyClientPrerequisites.EnsureRegisteredAsync(clientFolder);
                await ServerDatFile.WriteAsync(clientFolder, launcherSettings.ServerName,
                    launcherSettings.ServerHost, launcherSettings.ServerPort);
            }

            // Runs only after every preparation step has finished. A caught exception skips the
            // start.
            Process.Start(GameClientStartInfo.Create(clientFolder));
            Status.Text = "The client has started.";
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or InvalidDataException
            or InvalidOperationException or UnauthorizedAccessException or Win32Exception)
        {
            Status.Text = ex.Message;
        }
    }

    /// <summary>
    /// Appends the hash only when the verifier reported one, giving text such as "Error (hash)".
    /// </summary>
    private static string Describe(ClientVerificationResult result) =>
        result.ActualExecutableSha256 is { } hash ? $"{result.Error} ({hash})" : result.Error.ToString();

    private void PlayBeta_Click(object sender, RoutedEventArgs e)
    {
        if (updater?.Release is not { } release)
        {
            Status.Text = "The beta client needs a successful update check first.";
            return;
        }

        try
        {
            // CreateBeta puts the display settings into the CONQUER_DISPLAY variable, and the next
            // lines parse them back from there.
            var startInfo = GameClientStartInfo.CreateBeta(clientFolder, release, SelectedMode);
            Process.Start(startInfo);
            // Runs only after Process.Start returns, so the display choice is saved only for a
            // launch that started.
            betaSettings.SaveDisplay(JsonNode.Parse(startInfo.Environment["CONQUER_DISPLAY"]!)!.AsObject());
            Status.Text = "The beta client has started.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or Win32Exception)
        {
            Status.Text = ex.Message;
        }
    }

    private void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Text such as an array or a number makes the as-cast yield null, so it fails with
            // this message. Parsing "null" also yields null and fails the same way.
            betaSettings.Save(JsonNode.Parse(Settings.Text) as JsonObject
                ?? throw new JsonException("The settings must be a JSON object."));
            // Shows what Read returns after the save, not the text as typed.
            Settings.Text = betaSettings.Read().ToJsonString(Indented);
            Status.Text = "Settings saved.";
        }
        // Save reads values of the wrong kind as InvalidOperationException or FormatException.
        catch (Exception ex) when (ex is JsonException or ArgumentException
            or InvalidOperationException or FormatException or IOException or UnauthorizedAccessException)
        {
            Status.Text = ex.Message;
        }
    }
}
