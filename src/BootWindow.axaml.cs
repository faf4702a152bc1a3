using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Milerex.Launcher.Api;
using Milerex.Launcher.Logging;
using Milerex.Launcher.Update;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace Milerex.Launcher;

// Shown in place of MainWindow while the startup update check runs. Closing
// it shuts the launcher down.
public partial class BootWindow : Window
{
    // Set before any deliberate Close(), so the Closed handler does not shut
    // the app down.
    bool _windowClosed;

    public BootWindow()
    {
        InitializeComponent();

        // Use the stored language so the boot window is already localized on
        // first open.
        Strings.Set(LauncherSettings.InitialLanguage(HbEnvironment.Default));
        BootHeadline.Text = Strings.T("st_checking");

        Closed += (_, _) =>
        {
            // A deliberate close has set the flag, so only a user close reaches ConfirmStart and
            // the shutdown.
            if (_windowClosed) return;
            _windowClosed = true;
            Log.Info("boot window closed, shutting down");
            LauncherUpdate.ConfirmStart();
            Shutdown();
        };
    }

    // Runs the one startup check and shows the launcher when done. Any outcome
    // short of "a replacement launcher was launched" — no update, offline, a
    // failed download — shows the normal launcher.
    public async Task RunAsync()
    {
        try
        {
            // Launched by the updater: the update was just applied, so there
            // is nothing to check here.
            if (Program.JustUpdated || Program.ContinueInstall)
            {
                ShowLauncher();
                return;
            }

            using var api = new HbApiClient(HbEnvironment.Default);
            var release = await LauncherUpdate.CheckAsync(api, System.Threading.CancellationToken.None);
            if (release is null)
            {
                ShowLauncher();
                return;
            }

            SetHeadline(Strings.F("boot_updating", release.DisplayVersion));
            SetDetail(Strings.F("size_of", 0, Sizes.Format(release.Size)));
            BootProgress.IsIndeterminate = false;
            // IProgress invokes on the UI thread (captured synchronization
            // context), so the handler can write the controls directly.
            var progress = new Progress<(long read, long total)>(p =>
            {
                // A total of zero or less means the size is unknown; the bar keeps its last value
                // and only the text updates.
                if (p.total > 0)
                    BootProgress.Value = p.read / (double)p.total;
                SetDetail(Strings.F("size_of", Sizes.Format(p.read), Sizes.Format(p.total)));
            });
            if (await LauncherUpdate.ApplyAsync(api, release, progress, System.Threading.CancellationToken.None))
            {
                SetHeadline(Strings.T("boot_restarting"));
                SetDetail("");
                Log.Info("closing for the replacement launcher");
                // Flag first: the Shutdown below closes this window, and without the flag the
                // Closed handler would run its own close path and call ConfirmStart.
                _windowClosed = true;
                Shutdown();
                return;
            }
            ShowLauncher();
        }
        catch (Exception ex)
        {
            // Any failure falls back to the normal launcher, so no startup error can leave only
            // this window open.
            Log.Exception(null, "startup update check", ex, true);
            ShowLauncher();
        }
    }

    void ShowLauncher()
    {
        // A user close can land while the check is still awaiting; opening MainWindow then would
        // bring back an app that is shutting down.
        if (_windowClosed) return;
        var main = new MainWindow();
        // MainWindow must be the lifetime's main window before this window closes, so the app
        // stays open on the new window.
        if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes
                .IClassicDesktopStyleApplicationLifetime lifetime)
            lifetime.MainWindow = main;
        main.Show();
        // Set before Close() so the Closed handler treats this as a hand-off to MainWindow, not a
        // user close that ends the app.
        _windowClosed = true;
        Close();
    }

    void SetHeadline(string text) => BootHeadline.Text = text;
    void SetDetail(string text) => BootDetail.Text = text;

    static void Shutdown()
    {
        if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes
                .IClassicDesktopStyleApplicationLifetime lifetime)
            lifetime.Shutdown();
    }

    // Window drag from the surface, left button only.
    void OnDragSurfacePressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }
}
