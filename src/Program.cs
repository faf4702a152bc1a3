using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Milerex.Launcher.Api;
using Milerex.Launcher.Logging;
using Milerex.Launcher.Update;
using Projektanker.Icons.Avalonia;
using Projektanker.Icons.Avalonia.MaterialDesign;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Milerex.Launcher;

/// <summary>
/// Entry point. Parses the few command lines the launcher understands - the
/// ordinary launch, the elevated install preparation, and the uninstall -
/// before any UI is started, because "--version" must not need a working
/// Avalonia and the elevated preparation must not open a window.
/// </summary>
internal static class Program
{
    // The one-instance lock. A Mutex rather than a PID file, because it is
    // released by the OS when the process dies - a PID file would leave a
    // crashed launcher looking like a running one until a human deleted it.
    //
    // "Local\" is per logon session.
    private const string InstanceMutexName = "Local\\GartaVo";

    // How long a launcher started by a hand-over waits for the previous one
    // to release the lock before carrying on without it.
    private static readonly TimeSpan HandoverWait = TimeSpan.FromSeconds(15);

    /// <summary>
    /// A direct Win32 message box, for messages that must be seen when no
    /// Avalonia window exists. This binary is WinExe, so Console.Error
    /// reaches nobody.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int MessageBoxW(nint owner, string text, string caption, uint type);

    /// <summary>MB_*: OK button, and the note/error icons.</summary>
    private const uint MB_OK = 0x00000000, MB_ICONERROR = 0x00000010, MB_ICONINFORMATION = 0x00000040;

    [STAThread]
    public static int Main(string[] args)
    {
        // Checked before logging or anything else starts, so printing the version writes no log
        // and needs no writable folder.
        if (args.Contains("--version"))
        {
            Console.Out.WriteLine(Version);
            return 0;
        }

        var uninstalling = args.Contains("--uninstall");

        // The uninstall log goes to the temp folder, because the launcher's own folder is what is
        // being removed.
        Log.Start(Version, uninstalling ? Path.Combine(Path.GetTempPath(), "GartaVoUninstallLog") : null);

        if (HbEnvironment.DevOverrideActive)
            Log.Warn("DEV build: addressing a local test server (HBW_LAUNCHER_SITE / HBW_LAUNCHER_WORLD)");

        // Uninstall logs to the temp folder and shows its own messages.
        if (uninstalling)
            return RunUninstall(quiet: args.Contains("--quiet"));

        // Everything else writes into the launcher's own folder. If that
        // folder cannot be written to, say so here, while there is still
        // somewhere to put it.
        if (!RequireWritableHome())
            return 3;

        // The elevated prepare-install hand-over. Handled before the instance
        // lock and before any Avalonia work, because it must not open a
        // window and reports its result through its exit code alone.
        var prepareAt = Array.IndexOf(args, "--prepare-install");
        // A missing directory after the flag is passed on as null, and RunPrepareInstall answers
        // it with exit code 2.
        if (prepareAt >= 0)
            return RunPrepareInstall(prepareAt + 1 < args.Length ? args[prepareAt + 1] : null);

        // One launcher at a time. A launcher that is starting from a
        // hand-over (--installed, --updated, --rolledback) may find the
        // previous one still closing, so it gets a window to take the lock,
        // while an ordinary launch that finds it held exits.
        if (!TryTakeInstanceLock(args.Contains("--installed") || args.Contains("--updated") || args.Contains("--rolledback") ? HandoverWait : TimeSpan.Zero, out var instanceMutex))
        {
            Log.Warn("another launcher is already running, exiting");
            MessageBoxW(nint.Zero,
                "Milerex War V2 is already running.\n\nLook for its window, or close it first.",
                "Milerex War V2", MB_ICONINFORMATION);
            // Exit codes: 0 success, 1 failure, 2 missing prepare directory, 3 folder not
            // writable, 4 another launcher running.
            return 4;
        }

        try
        {
            return RunLauncher(args);
        }
        finally
        {
            // Normal process exit releases it even so, but release it
            // explicitly rather than relying on the OS.
            try {
                // Runs after the window has closed. If the lock was never taken, instanceMutex is
                // null and nothing is released.
                instanceMutex?.ReleaseMutex();
            } catch (ApplicationException) {
                // This thread does not own it.
            }

            instanceMutex?.Dispose();
        }
    }

    /// <summary>
    /// Takes the one-instance lock, waiting up to <paramref name="wait"/> for
    /// another launcher to release it if one was asked for.
    ///
    /// Failing to take it at all is treated as "carry on without it" rather
    /// than as fatal: refusing to launch because the lock is unavailable
    /// would be worse than the problem it guards against.
    /// </summary>
    private static bool TryTakeInstanceLock(TimeSpan wait, out Mutex? mutex)
    {
        // Stays null whenever the method returns true without owning the lock, so the caller's
        // release and dispose do nothing.
        mutex = null;

        try {
            var candidate = new Mutex(initiallyOwned: false, InstanceMutexName);

            bool taken;
            try {
                // With a zero wait this only polls the lock once, so an ordinary launch that finds
                // it held fails straight away.
                taken = candidate.WaitOne(wait);
            } catch (AbandonedMutexException) {
                // The previous owner died without releasing it; the wait
                // still hands ownership to this thread.
                taken = true;
            }

            // Holding on to the Mutex object keeps the lock owned. Disposing it would let another
            // launcher take the lock.
            if (taken)
            {
                mutex = candidate;
                return true;
            }

            candidate.Dispose();
            if (wait > TimeSpan.Zero)
            {
                // A hand-over whose predecessor will not exit is not a reason
                // to abandon the hand-over.
                Log.Warn("the previous launcher did not exit in time, carrying on without the instance lock");
                // Returns true without owning the lock, so for a while two launchers can run at
                // once.
                return true;
            }
            return false;
        } catch (Exception ex) {
            Log.Warn("instance lock unavailable, carrying on without it: " + ex.GetType().Name);
            // Any failure to create or wait on the mutex lets this launch go ahead, with the mutex
            // left null.
            return true;
        }
    }

    private static int RunLauncher(string[] args)
    {
        // See LauncherUpdate.RollBackIfUnconfirmed. A --installed, --updated
        // or --rolledback hand-over is not checked for an unconfirmed update.
        if (!args.Contains("--installed") && !args.Contains("--updated") && !args.Contains("--rolledback"))
        {
            // A true result means this process has dealt with a rollback and has nothing more to
            // show, so it exits with 0 and no window.
            if (LauncherUpdate.RollBackIfUnconfirmed())
                return 0;
        }

        if (args.Contains("--installed"))
        {
            // An elevated hand-over must not be treated as a finished install
            // unless the folder actually validates as one.
            var verified = Installer.Validate(InstallPaths.Root, requireMarker: true);
            // Validate returns null when the folder passes; otherwise it returns the reason, which
            // is logged.
            if (verified is null)
            {
                // A failure here is logged and the launcher still starts, with ContinueInstall
                // set.
                try { Installer.CompleteInstall(); }
                catch (Exception ex) { Log.Exception(null, "completing install", ex); }
                // Only once the folder is confirmed ours.
                FileTypeIcon.Ensure();
            }
            else
                Log.Error("--installed: not completing install, this folder failed Validate: " + verified);

            // Set before the app is built, so the window can read it.
            ContinueInstall = true;
        }

        if (args.Contains("--updated") || args.Contains("--rolledback"))
        {
            // A relaunch after a launcher update or its rollback.
            JustUpdated = true;
        }

        try
        {
            // This blocks until the last window closes, so the exit code below is only decided
            // once the app has ended.
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            // Only a genuinely unhandled exception lands here, and it must say
            // something rather than vanish.
            Log.Exception(null, "fatal: unhandled exception", ex, interruption: true);
            Log.Info("launcher exiting with failure");
            return 1;
        }
        Log.Info("launcher exiting normally");
        return 0;
    }

    /// <summary>
    /// Set by <c>--installed</c>: this process was started by an install
    /// hand-over. See <see cref="Installer.CompleteInstall"/>.
    /// </summary>
    public static bool ContinueInstall { get; private set; }

    /// <summary>
    /// Set by <c>--updated</c> or <c>--rolledback</c>: this process was
    /// relaunched after a launcher update or its rollback.
    /// </summary>
    public static bool JustUpdated { get; private set; }

    /// <summary>
    /// <c>--prepare-install &lt;dir&gt;</c>: the elevated step that prepares
    /// an install directory. No UI is created, deliberately.
    /// </summary>
    private static int RunPrepareInstall(string? directory)
    {
        // Return codes are read by the process that started this elevated step, since there is no
        // window to report through.
        if (string.IsNullOrWhiteSpace(directory))
        {
            Log.Error("--prepare-install needs a directory");
            return 2;
        }

        try
        {
            Log.Info($"preparing install at {directory} (elevated)");
            // Every exception is caught and turned into exit code 1, so the elevated process never
            // ends with an unhandled error.
            Installer.PrepareInstall(directory);
            return 0;
        }
        catch (Exception ex)
        {
            Log.Exception(null, "prepare-install failed", ex, interruption: true);
            return 1;
        }
    }

    /// <summary>
    /// Whether the launcher's own directory can be written to. Probed rather
    /// than inferred, because a per-folder deny can override admin rights.
    /// </summary>
    private static bool RequireWritableHome()
    {
        var home = Log.LauncherDirectory;
        // This check comes before the instance lock, so an unwritable folder is reported even when
        // another launcher is running.
        if (Log.IsWritable(home))
            return true;

        Log.Error($"launcher directory is not writable: {home}");
        MessageBoxW(nint.Zero,
            "Milerex War V2 cannot write to its own folder:\n\n" + home + "\n\n" +
            "The launcher keeps its logs, its game files and its downloads here, so it cannot continue.\n\n" +
            "Move it somewhere you can write to - your Desktop or Documents - and run it again.",
            "Milerex War V2", MB_ICONERROR);
        return false;
    }

    private static int RunUninstall(bool quiet)
    {
        Log.Info($"uninstall requested (quiet: {quiet})");
        try
        {
            // Folder icons are removed before the uninstall is tried, so they are gone even if the
            // uninstall is refused.
            FolderIcons.Remove();

            // The file association points at this launcher binary, so it is
            // only removed once the uninstall went ahead.
            var (removed, reason) = Installer.Uninstall();
            // A true result with a null reason means the uninstall fully worked, and a true result
            // with a reason means it partly did.
            if (removed)
                FileTypeIcon.Remove();

            if (!removed)
            {
                Log.Error("uninstall refused: " + reason);
                if (!quiet)
                    MessageBoxW(nint.Zero,
                        "Milerex War V2 could not be uninstalled:\n\n" + reason + "\n\n" +
                        "Nothing was removed. If you believe this folder IS your Milerex War V2 install, " +
                        "delete it yourself once the launcher is closed.",
                        "Milerex War V2", MB_ICONERROR);
                // A refused uninstall exits with 1 whether or not quiet is set; quiet only
                // suppresses the message box.
                return 1;
            }

            // A partial uninstall carries a reason too; the user is told
            // about the part that did not go.
            if (reason is not null)
                Log.Info("uninstall partially complete: " + reason);
            // With quiet set, a partial uninstall is logged only.
            if (reason is not null && !quiet)
                MessageBoxW(nint.Zero, reason, "Milerex War V2", MB_ICONINFORMATION);
            else if (reason is null)
                Log.Info("uninstall complete");

            return 0;
        }
        catch (Exception ex)
        {
            Log.Exception(null, "uninstall failed", ex, interruption: true);
            return 1;
        }
    }

    /// <summary>Shown in the window title and header.</summary>
    public static string Version
    {
        get
        {
            // AssemblyInformationalVersion rather than AssemblyVersion: the
            // informational version can carry a pre-release tag, which is not
            // a valid AssemblyVersion.
            var info = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                       ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";

            // A version in the release form is shown as it is.
            if (ReleaseVersion.TryParse(info) is not null)
                return info;

            // Anything else is shown without its "+..." build metadata.
            var plus = info.IndexOf('+');
            // With plus > 0, "1.2.3-dev+abc" shows as "1.2.3-dev". A string that starts with "+"
            // is shown unchanged.
            return plus > 0 ? info[..plus] : info;
        }
    }

    /// <summary>
    /// The visible version (<c>major.minor.patch</c>), without the build
    /// identity. See <see cref="VersionDetail"/> for the full form.
    /// </summary>
    public static string DisplayVersion => ReleaseVersion.TryParse(Version)?.Core ?? Version;

    /// <summary>
    /// The build's full version and its identity: build id, commit and
    /// channel.
    /// </summary>
    public static string VersionDetail
    {
        get
        {
            // The version is parsed again from the text already trimmed by Version, so a release
            // form keeps its build data here.
            var version = ReleaseVersion.TryParse(Version);
            if (version is null)
                return "Launcher " + Version;

            // With no build id, build reads "no build id". With one, it reads like "build 42
            // (abc123)".
            var build = version.BuildHigh is null
                ? "no build id"
                : $"build {version.BuildId} ({version.CommitPrefix})";
            // An empty channel is shown as "production".
            var channel = version.Channel.Length > 0 ? version.Channel : "production";

            return $"Launcher {version.Original} - {build}, {channel}";
        }
    }

    /// <summary>
    /// The Avalonia builder, with the icon provider registered.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        // IconProvider.Current is process-global. Without it every "mdi:*"
        // glyph renders as nothing.
        IconProvider.Current.Register<MaterialDesignIconProvider>();

        // The builder is returned unstarted; RunLauncher starts it with the classic desktop
        // lifetime.
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
    }
}
