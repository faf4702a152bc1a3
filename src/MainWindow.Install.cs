/*
 * Drives the PLAY press and the Install folder strip. OnPlayAsync marks the environment's
 * PlayState busy with a fresh cancellation source and asks UpdateService for a plan. It then
 * branches on the client state: open the strip, download and apply through
 * DownloadAndInstallAsync, or verify and start the game through LaunchGame; its finally clears
 * Busy again. Status and progress reach the screen only through Report and SetStatus, which post
 * to the UI thread. The strip's four fields work together: a folder that resolves somewhere else
 * needs a second confirm, and a successful InstallTo closes this window.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Milerex.Launcher.Api;
using Milerex.Launcher.Logging;
using Milerex.Launcher.Update;

namespace Milerex.Launcher;

// Playing, updating, launching, and the Install folder strip.
public partial class MainWindow
{
    /// <summary>
    /// The resolved target the user has been shown and has accepted. Every edit, error or reopening
    /// sets it back to null, so the next confirm resolves the folder again.
    /// </summary>
    private string? _confirmedInstallTarget;
    /// <summary>
    /// True while the strip is shown. ApplyPlayPanel checks it first, so the Install band wins over
    /// every other mode.
    /// </summary>
    private bool _installOpen;
    /// <summary>
    /// True once the target has been redirected. It switches the confirm label and the subfolder
    /// line to their "here" wording.
    /// </summary>
    private bool _installHere;
    /// <summary>
    /// Set for the duration of Installer.InstallTo. It stops a second install from starting and
    /// stops HideInstall from closing the strip.
    /// </summary>
    private bool _installing;

    /// <summary>
    /// The returned task is discarded. OnPlayAsync catches its own exceptions, so none is left
    /// unobserved.
    /// </summary>
    private void OnPlay(object? sender, RoutedEventArgs e) => _ = OnPlayAsync();

    // _api is read once, so every step works on the environment the press was made for.
    private async Task OnPlayAsync()
    {
        var api = _api;
        var environment = api.Environment;
        var state = StateFor(environment);
        // A second press while a check or download runs for this environment does nothing.
        if (state.Busy) return;

        var service = new UpdateService(api);
        // Busy is set before the first await, so RefreshManifestStateAsync leaves this environment
        // alone until the finally clears it.
        state.Busy = true;
        state.Cancellation = new CancellationTokenSource();
        state.Error = false;
        state.Status = "";
        ApplyPlayPanel();

        // The environment is captured here, so reports keep landing in this state even if the
        // window later shows another environment.
        var progress = new Progress<UpdateProgress>(p => Report(environment, p));
        try
        {
            Log.Info(environment, $"play pressed in state {state.Client}");
            // This token is the one the window's Closed handler cancels for every PlayState.
            var plan = await service.CheckAsync(progress, state.Cancellation.Token);
            // Marks the first answer as received, so ApplyPlayPanel stops showing the
            // waiting-for-check band.
            state.ManifestKnown = true;
            state.Client = plan.State;

            switch (plan.State)
            {
                case ClientState.Unavailable:
                    SetStatus(environment, UnavailableMessage, true);
                    break;
                // The client is missing and the launcher is not running from the install folder. A
                // folder has to be chosen first, so the strip opens instead of a download.
                case ClientState.NotInstalled when !Installer.IsInstalledHere():
                    SetStatus(environment, "", false);
                    ShowInstall();
                    break;
                // Running from the install folder with the client missing: download it there
                // rather than asking for a folder.
                case ClientState.NotInstalled:
                case ClientState.UpdateAvailable:
                    // This also handles a missing client when the launcher runs from the install
                    // folder, because the case above did not match.
                    await DownloadAndInstallAsync(service, plan, progress);
                    break;
                case ClientState.Ready:
                    // Verify before the game starts, with the progress shown.
                    if (!await service.VerifyBeforeLaunchAsync(plan.Manifest, progress, state.Cancellation.Token))
                    {
                        // A file changed or went missing since the check: this lands on the same
                        // repair as UpdateAvailable.
                        Log.Warn(environment, "files changed between check and launch, repairing");
                        state.Client = ClientState.UpdateAvailable;
                        SetStatus(environment, "Game files need repair", true);
                        break;
                    }
                    SetStatus(environment, "Client is up to date", false);
                    // On success LaunchGame closes the window, so nothing after it needs to run.
                    LaunchGame(environment);
                    break;
            }
        }
        catch (OperationCanceledException)
        {
            // Reached when the window closes mid-check or mid-download and the Closed handler
            // cancels the token.
            SetStatus(environment, "Cancelled", true);
        }
        catch (Exception ex)
        {
            Log.Exception(environment, "play failed", ex, true);
            SetStatus(environment, "Something went wrong - see the log", true);
        }
        finally
        {
            // Busy is cleared before the source is disposed and nulled. ApplyPlayPanel is posted
            // rather than called, so it runs after the status reports already queued by Report.
            state.Busy = false;
            state.Cancellation?.Dispose();
            state.Cancellation = null;
            Dispatcher.UIThread.Post(ApplyPlayPanel);
        }
    }

    /// <summary>
    /// Downloads and applies the plan for its environment. Whenever it refuses or fails, it leaves
    /// Client at UpdateAvailable so the button offers the retry. It expects the caller to have
    /// created state.Cancellation.
    /// </summary>
    private async Task DownloadAndInstallAsync(UpdateService service, UpdatePlan plan, IProgress<UpdateProgress> progress)
    {
        var environment = plan.Environment;
        var state = StateFor(environment);

        // Checked before downloading, not only at launch - otherwise a whole patch downloads and
        // only then turns out not to be applicable.
        if (UpdateService.IsGameRunning(environment))
        {
            Log.Info(environment, "update not started, the game is running");
            state.Client = ClientState.UpdateAvailable;
            SetStatus(environment, "Close the game first, then try again", true);
            return;
        }

        // Cancellation is non-null here because OnPlayAsync creates it before calling in. A false
        // result leaves the files to a later press.
        if (!await service.ApplyAsync(plan, progress, state.Cancellation!.Token))
        {
            state.Client = ClientState.UpdateAvailable;
            SetStatus(environment, "Update failed - see the log", true);
            return;
        }

        state.Client = ClientState.Ready;
        // Shows the parsed core of the version when it parses, and the raw manifest string
        // otherwise.
        var version = ReleaseVersion.TryParse(plan.Manifest.Version)?.Core ?? plan.Manifest.Version;
        SetStatus(environment, "Updated to " + version, false);

        // Only a copy running from the install folder registers with Windows. The size passed is
        // the sum of the manifest file sizes; for example, files of 10 and 20 bytes report 30.
        if (Installer.IsInstalledHere())
        {
            long installedBytes = 0;
            foreach (var f in plan.Manifest.Files) installedBytes += f.Size;
            Installer.RegisterWithWindows(
                InstallPaths.Root,
                Installer.CurrentExecutable,
                installedBytes);
        }
    }

    /// <summary>
    /// Starts the client from its own directory, with arguments built from the display options. On
    /// success the launcher closes; on a start failure the exception message is shown and the
    /// window stays open.
    /// </summary>
    private void LaunchGame(HbEnvironment environment)
    {
        var exe = InstallPaths.GameExecutable(environment);
        if (!File.Exists(exe))
        {
            SetStatus(environment, "The game is not installed", true);
            return;
        }
        FolderIcons.Ensure();
        try
        {
            // With UseShellExecute off, the child process's environment can carry the extra
            // variable set here.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
            {
                Arguments = LaunchArguments(environment),
                WorkingDirectory = InstallPaths.ClientDirectory(environment),
                UseShellExecute = false,
                Environment = { ["HBW_V2_VERIFIED"] = "1" },
            });
            Log.Info(environment, "game started, closing the launcher");
            SetStatus(environment, "Game running", false);
            // Close is posted at Background priority, so the status report SetStatus has just
            // queued is handled first.
            Dispatcher.UIThread.Post(Close, DispatcherPriority.Background);
        }
        catch (Exception ex)
        {
            Log.Exception(environment, "game launch", ex, true);
            SetStatus(environment, "Could not start the game: " + ex.Message, true);
        }
    }

    // Opens the Install folder strip on the default folder.
    private void ShowInstall()
    {
        // The folder is reset to the default each time, dropping earlier edits and any pending
        // confirmation.
        InstallPath.Text = Installer.DefaultDirectory;
        InstallError.IsVisible = false;
        _confirmedInstallTarget = null;
        SetInstallLabel(false);
        UpdateInstallSubfolder();
        _installOpen = true;
        ApplyPlayPanel();
        // Focusing is deferred, so it happens once the strip has been made visible.
        Dispatcher.UIThread.Post(() => InstallPath.Focus(), DispatcherPriority.Input);
    }

    private void HideInstall()
    {
        // An install has no cancel token, so the strip stays open while one runs.
        if (_installing || !_installOpen) return;
        _installOpen = false;
        ApplyPlayPanel();
        InstallError.IsVisible = false;
        _confirmedInstallTarget = null;
        SetInstallLabel(false);
    }
    /// <summary>
    /// Sets both the flag and the confirm button text. Callers pass false together with clearing
    /// _confirmedInstallTarget.
    /// </summary>
    private void SetInstallLabel(bool here)
    {
        _installHere = here;
        InstallConfirm.Content = Strings.T(here ? "install_here" : "install");
    }
    // Names where the game is going: the chosen folder, or the folder the install was
    // redirected to.
    private string InstallSubfolderText()
    {
        // For example, " D:\Games " trims to "D:\Games" and, when not redirected, is formatted
        // with install_to. An empty box gives an empty line.
        var folder = (InstallPath.Text ?? "").Trim();
        return _installHere ? Strings.F("install_redirect", folder)
            : folder.Length > 0 ? Strings.F("install_to", folder) : "";
    }

    /// <summary>
    /// Any folder change drops a pending confirmation, so a redirect accepted for an old path
    /// cannot carry over to a new one.
    /// </summary>
    private void UpdateInstallSubfolder()
    {
        _confirmedInstallTarget = null;
        SetInstallLabel(false);
        InstallSubfolder.Text = InstallSubfolderText();
    }
    private void OnInstallCancel(object? sender, RoutedEventArgs e) => HideInstall();

    // Enter confirms and Escape closes; any other key edits the folder, so a pending
    // confirmation is reset.
    private void OnInstallKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                OnInstallConfirm(sender, new RoutedEventArgs());
                break;
            case Key.Escape:
                HideInstall();
                break;
            default:
                // Returns without marking the key handled, so the text box still receives it; the
                // shown folder is updated once the text box has taken the key.
                Dispatcher.UIThread.Post(UpdateInstallSubfolder, DispatcherPriority.Background);
                return;
        }
        // Only Enter and Escape get here, so they are the only keys marked handled.
        e.Handled = true;
    }
    /// <summary>
    /// An async void event handler. Picker failures are caught and logged without an environment,
    /// since the strip is not tied to one.
    /// </summary>
    private async void OnInstallBrowse(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The platform's own picker.
            var result = await StorageProvider.OpenFolderPickerAsync(
                new FolderPickerOpenOptions { Title = Strings.T("install_pick"), AllowMultiple = false });
            if (result.Count > 0)
            {
                var path = result[0].Path.LocalPath;
                if (!string.IsNullOrEmpty(path))
                {
                    // A fixed subfolder name is appended, so the game goes into its own folder
                    // inside the picked one.
                    InstallPath.Text = Path.Combine(path, "Milerex War V2");
                    UpdateInstallSubfolder();
                }
            }
        }
        catch (Exception ex)
        {
            Log.Exception(null, "folder picker", ex, false);
        }
    }

    private void OnInstallConfirm(object? sender, RoutedEventArgs e)
    {
        InstallAsync();
    }

    /// <summary>
    /// Confirmation takes two presses when the folder is redirected. Example: the request "C:\X"
    /// resolves to "C:\X\Y". The first press writes the target into the box, stores it and returns.
    /// On the second press the shown path is resolved again; if it gives the same target, it
    /// matches the stored one and goes on to validation. A path that resolves to itself needs one
    /// press.
    /// </summary>
    private async Task InstallAsync()
    {
        if (_installing) return;
        var requested = (InstallPath.Text ?? "").Trim();
        var target = Installer.ResolveInstallTarget(requested);
        if (!string.Equals(target, _confirmedInstallTarget, StringComparison.Ordinal))
        {
            if (!string.Equals(target, requested, StringComparison.Ordinal))
            {
                // Redirected: show where the game will actually go and wait for a second press
                // to confirm it.
                InstallPath.Text = target;
                SetInstallLabel(true);
                InstallSubfolder.Text = InstallSubfolderText();
                InstallError.IsVisible = false;
                _confirmedInstallTarget = target;
                return;
            }
            _confirmedInstallTarget = target;
        }
        // Validate returns a message to show, or null when the target is acceptable.
        var problem = Installer.Validate(target);
        if (problem is not null)
        {
            InstallError.Text = problem;
            InstallError.IsVisible = true;
            _confirmedInstallTarget = null;
            SetInstallLabel(false);
            return;
        }

        // Confirm is re-enabled only on failure, because success closes the window.
        InstallConfirm.IsEnabled = false;
        InstallError.IsVisible = false;
        _installing = true;
        string? error;
        try
        {
            // Runs on a thread-pool thread so the window keeps responding. A null result means
            // success; any other value is the message to show.
            error = await Task.Run(() => Installer.InstallTo(target));
        }
        catch (Exception ex)
        {
            Log.Exception(null, "install", ex, true);
            error = Strings.T("install_failed");
        }
        finally
        {
            // Cleared in finally, so even after a thrown install the strip can close and a retry
            // can start.
            _installing = false;
        }

        if (error is not null)
        {
            InstallError.Text = error;
            InstallError.IsVisible = true;
            InstallConfirm.IsEnabled = true;
            _confirmedInstallTarget = null;
            SetInstallLabel(false);
            return;
        }

        // Leave straight away - the installed copy takes over from here.
        Log.Info("handing over to the installed copy");
        Close();
    }
}
