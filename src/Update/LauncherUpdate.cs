using System.Diagnostics;
using Milerex.Launcher.Api;
using Milerex.Launcher.Logging;

namespace Milerex.Launcher.Update;

/// <summary>
/// The launcher replacing itself. Windows will not overwrite a running executable,
/// but it will let a running executable be renamed out of the way, so the new one
/// takes the place and the old is deleted once nothing holds it.
/// If anything goes wrong the old launcher is put back, so a bad download cannot
/// leave the launcher unable to start at all.
/// </summary>
public static class LauncherUpdate
{
    public static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(6);

    const string OldSuffix = ".old";
    const string NewSuffix = ".new";
    const string PendingSuffix = ".pending";
    const string RejectedSuffix = ".rejected";
    const string BadSuffix = ".bad";

    // Everything that can sit beside the launcher during self-update. The asset
    // check uses it to know a launcher directory's own files are expected.
    internal static readonly string[] SiblingSuffixes =
        { OldSuffix, PendingSuffix, RejectedSuffix, BadSuffix };

    public const string UpdatedArgument = "--updated";
    public const string RolledBackArgument = "--rolledback";

    // Bounded retries with a constant delay: no jitter, nothing to synchronise.
    const int ReleaseAttempts = 12;
    const int ReleaseDelayMs = 250;

    /// <summary>
    /// True when the marker left by a self-update is still present. After an update the
    /// new launcher must ConfirmStart once its window is up; if it never does, the next
    /// run treats that as a launcher that cannot open at all and puts the old one back.
    /// Window state is what is tested, not process lifetime: a launcher that throws early
    /// exits quickly too, and only its window tells the two apart.
    /// </summary>
    internal static bool StartUnconfirmed => File.Exists(Installer.CurrentExecutable + PendingSuffix);


    /// <summary>The file name the next build is downloaded to.</summary>
    internal static string StagedName(string version) =>
        Path.GetFileNameWithoutExtension(Installer.CurrentExecutable) + "." + version + NewSuffix;

    /// <summary>What any leftover download of our own looks like.</summary>
    internal static string StagedPattern =>
        Path.GetFileNameWithoutExtension(Installer.CurrentExecutable) + ".*" + NewSuffix;

    /// <summary>
    /// What the running build becomes for the moment. It cannot simply be deleted:
    /// doing that to the executable in use throws, but renaming it out of the way is
    /// allowed and leaves a slot for the new build.
    /// </summary>
    internal static string DisplacedName => Installer.CurrentExecutable + OldSuffix;

    /// <summary>The published launcher release, or null if there is no newer one.</summary>
    public static async Task<LauncherRelease?> CheckAsync(HbApiClient api, CancellationToken ct = default)
    {
        // This runs at startup, so a hung request is cut short and treated as
        // "no update" rather than holding the launcher up.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(CheckTimeout);

        LauncherRelease? release;
        try
        {
            release = await api.GetLauncherReleaseAsync(timeout.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            Log.Warn(api.Environment, "launcher release check timed out");
            return null;
        }

        if (release is null)
            return null;

        if (!release.IsUsable())
        {
            Log.Warn(api.Environment, "launcher release is incomplete, ignoring");
            return null;
        }

        var current = Program.Version;
        if (!release.IsNewerThan(current))
        {
            Log.Debug(api.Environment, $"launcher up to date ({current}, published {release.FullVersion})");
            return null;
        }

        // Checked after the version comparison, so a rejection matters only while it names the
        // build that is still being published.
        if (IsRejected(release))
        {
            Log.Info(api.Environment, $"launcher {release.FullVersion} was rolled back before, not offering it again");
            return null;
        }

        Log.Info(api.Environment, $"launcher update available: {current} -> {release.FullVersion}");
        return release;
    }

    // A release that was downloaded, installed and rolled back must not be offered on
    // every later start. It moves on only when the published build does.
    static bool IsRejected(LauncherRelease release)
    {
        try
        {
            var marker = Installer.CurrentExecutable + RejectedSuffix;
            return File.Exists(marker)
                && string.Equals(File.ReadAllText(marker).Trim(), release.Sha256,
                    StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            // A marker that cannot be read is not worth offering the rollback again.
            Log.Warn($"rejected-launcher memory could not be read: {ex.GetType().Name}");
            // Returns false, so an unreadable marker makes the release be offered again rather
            // than suppressed.
            return false;
        }
    }

    /// <summary>
    /// Downloads the new launcher, puts it in place of this one and restarts.
    /// Returns true when the new launcher is running (the caller must then exit);
    /// false when nothing was changed and this launcher should carry on.
    /// </summary>
    public static async Task<bool> ApplyAsync(HbApiClient api, LauncherRelease release,
        IProgress<(long Received, long Total)>? progress = null, CancellationToken ct = default)
    {
        var current = Installer.CurrentExecutable;
        var directory = Path.GetDirectoryName(current)!;
        var staged = Path.Combine(directory, StagedName(release.Version));
        var displaced = current + OldSuffix;

        try
        {
            // Being started from a locked folder is one of the ordinary reasons it will not write.
            if (!Log.IsWritable(directory))
            {
                Log.Warn(api.Environment, "launcher directory is not writable, skipping self-update");
                return false;
            }

            // Anything here is a previous attempt that was interrupted before its own
            // clean-up.
            ClearStagedDownloads(directory);

            // Verification happens inside DownloadLauncherAsync: a file that fails it
            // never reaches `staged`, so the running launcher is untouched on any failure.
            if (!await api.DownloadLauncherAsync(release, staged, progress, ct))
            {
                Log.Error(api.Environment, "launcher update failed verification, nothing replaced");
                // The staged path may hold a partial or failed file. Removing it keeps the next
                // ClearStagedDownloads from having to deal with it.
                TryDelete(staged);
                return false;
            }

            // Outside Windows only a file marked executable starts: the download takes the running
            // launcher's mode.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(staged, File.GetUnixFileMode(current));

            // A file left by an earlier self-update is cleared before reusing the slot,
            // so a retry is not refused just because last time did not finish tidying up.
            TryDelete(displaced);
            // A .old file that survives TryDelete is still locked, and File.Move below would fail
            // on it, so the update stops before anything moves.
            if (File.Exists(displaced))
            {
                Log.Warn(api.Environment, "previous launcher could not be cleared, skipping self-update");
                TryDelete(staged);
                return false;
            }

            // Only after all of that does anything move. The only window where this
            // install has no working launcher is between these two renames, so they
            // run back to back and never across an await.
            File.Move(current, displaced);
            try
            {
                // If this rename throws, the running build is sitting under the .old name and the
                // executable path is empty until the catch restores it.
                File.Move(staged, current);
            }
            catch
            {
                // Putting the displaced build back before rethrowing keeps the executable path
                // occupied, so a failed second rename never leaves the install without a launcher.
                File.Move(displaced, current);
                throw;
            }

            // The marker names the launcher this build replaced. Nothing is deleted
            // until that build proves it can make a window.
            WritePending(api, current, release);

            Log.Info(api.Environment, $"launcher replaced, restarting as {release.FullVersion}");
            try
            {
                Process.Start(new ProcessStartInfo(current)
                {
                    Arguments = UpdatedArgument,
                    WorkingDirectory = directory,
                    UseShellExecute = true, // normal user rights
                });
            }
            catch (Exception ex)
            {
                Log.Exception(api.Environment, "starting the replacement launcher", ex);
                // The new launcher never began, so the next run's marker must not blame it.
                TryDelete(current + PendingSuffix);
                // The swap has already happened here, so the replacement is checked on disk and
                // the previous build is put back if it does not match.
                RestoreIfNotIntact(api, current, displaced, release);
                return false;
            }
            return true;
        }
        catch (OperationCanceledException)
        {
            // Nothing was replaced, so nothing is left to put back.
            TryDelete(staged);
            // Rethrown so the caller sees the cancellation, unlike other failures which are
            // reported as false.
            throw;
        }
        catch (Exception ex)
        {
            Log.Exception(api.Environment, "launcher self-update", ex);
            TryDelete(staged);
            return false;
        }
    }

    // Checks the replacement is actually there and is this build, rather than trusting
    // the rename that set it in place. Done here and not only on the next run, because
    // the next run cannot react: by then the user has been told an update is available
    // while the launcher on disk cannot start.
    static void RestoreIfNotIntact(HbApiClient api, string current, string displaced, LauncherRelease release)
    {
        if (IsIntact(current, release))
        {
            Log.Info(api.Environment, "replacement launcher is intact on disk, it will start next time");
            return;
        }

        Log.Error(api.Environment, "replacement launcher is not intact after the swap, restoring the previous one");
        if (!File.Exists(displaced))
        {
            Log.Error(api.Environment, "no previous launcher to restore, the install has no working launcher");
            return;
        }

        // The broken replacement has to be gone before the previous build can be moved into its
        // path. Without it, the move below would throw.
        TryDelete(current);
        if (File.Exists(current))
        {
            Log.Error(api.Environment, "could not clear the replacement, previous launcher not restored");
            return;
        }

        try
        {
            File.Move(displaced, current);
            Log.Info(api.Environment, "previous launcher restored");
        }
        catch (Exception ex)
        {
            Log.Exception(api.Environment, "restoring the previous launcher", ex);
        }
    }

    // Hashes the file rather than trusting that the rename happened or that the file
    // is there. Cheap at launcher size, and the release carries the sha256.
    static bool IsIntact(string path, LauncherRelease release)
    {
        try
        {
            // A missing file counts as not intact, which sends RestoreIfNotIntact down the restore
            // path.
            if (!File.Exists(path)) return false;
            return string.Equals(UpdateService.HashFile(path), release.Sha256,
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            Log.Warn($"replacement launcher could not be read: {ex.GetType().Name}");
            return false;
        }
    }

    // Failure leaves a launcher that behaves exactly as before, just without the
    // protection this marker adds.
    static void WritePending(HbApiClient api, string current, LauncherRelease release)
    {
        try
        {
            // The marker holds the new build's sha256, which RollBackIfUnconfirmed compares
            // against the running file.
            File.WriteAllText(current + PendingSuffix, release.Sha256);
        }
        catch (Exception ex)
        {
            Log.Warn(api.Environment, $"could not write the start marker, this update has no rollback: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// Called by the new launcher once its window is up. A fresh single-file launcher
    /// may not be deletable straight away.
    /// </summary>
    public static void ConfirmStart()
    {
        var current = Installer.CurrentExecutable;
        TryDelete(current + PendingSuffix);

        var leftovers = new[] { current + OldSuffix, current + BadSuffix };
        // Nothing to clear is the common case after a normal start, so it returns without any
        // extra work.
        if (!leftovers.Any(File.Exists))
            return;

        foreach (var f in leftovers) TryDelete(f);

        // Files still held are retried in the background. Never blocks the launcher.
        if (!leftovers.Any(File.Exists))
        {
            Log.Info("previous launcher removed");
            return;
        }

        // Fire-and-forget: up to 12 attempts 250 ms apart, about 3 s in all, then whatever remains
        // is left for a later run.
        _ = Task.Run(() =>
        {
            int attempt = 0;
            while (attempt < ReleaseAttempts && leftovers.Any(File.Exists))
            {
                Thread.Sleep(ReleaseDelayMs);
                foreach (var f in leftovers) TryDelete(f);
                attempt++;
            }
            Log.Info(leftovers.Any(File.Exists)
                ? "previous launcher still locked, will clear on a later run"
                : "previous launcher removed");
        });
    }

    /// <summary>
    /// Restores the previous launcher when the one last started never won its window.
    /// This is what protects against a new launcher that dies before it can check for
    /// updates again, since that same code path is the one that would have to repair it.
    /// Returns true when a rollback was performed and the caller must exit.
    /// </summary>
    public static bool RollBackIfUnconfirmed()
    {
        var current = Installer.CurrentExecutable;
        var marker = current + PendingSuffix;
        var previous = current + OldSuffix;
        var bad = current + BadSuffix;
        var rejected = current + RejectedSuffix;

        try
        {
            if (!File.Exists(marker)) return false;

            var expectedSha = File.ReadAllText(marker).Trim();
            var hasPrevious = File.Exists(previous);

            // The marker is named for a build and the other half is a file with a
            // predictable name. Require both before treating it as proof: that the
            // previous launcher is there, and that it is the build this marker names.
            if (!(hasPrevious && string.Equals(UpdateService.HashFile(current), expectedSha, StringComparison.OrdinalIgnoreCase)))
            {
                Log.Warn(hasPrevious
                    ? "start marker names a different build than the one running, ignoring it"
                    : "start marker found but the previous launcher is gone, nothing to roll back to");
                TryDelete(marker);
                return false;
            }

            Log.Error("the last start of this launcher never reached its window, rolling back to the previous build");

            // Same move as the update itself: this launcher steps aside, the old one returns.
            TryDelete(bad);
            // The running build is renamed rather than deleted, because Windows refuses to delete
            // an executable that is in use but does allow renaming it.
            File.Move(current, bad);
            try
            {
                File.Move(previous, current);
            }
            catch
            {
                // Mirrors the update swap: if the previous build cannot return, the current build
                // is moved back so the path is never left empty.
                File.Move(bad, current);
                throw;
            }

            // The replacement stays on disk as `.bad` for diagnosis, and this marker must
            // not still point at it. The build is remembered as the one that did not work,
            // so the next run does not fetch it again. A different build moves on from that.
            try
            {
                // Moving the marker keeps its sha256 as the rejected build, which IsRejected
                // compares against the published release. Overwrite replaces any older rejection.
                File.Move(marker, rejected, overwrite: true);
            }
            catch (Exception ex)
            {
                Log.Warn($"could not remember the rejected build: {ex.GetType().Name}");
                TryDelete(marker);
            }
        }
        catch (Exception ex)
        {
            Log.Exception(null, "rolling back the launcher", ex);
            return false;
        }

        try
        {
            // Runs outside the try above, so it is reached only after a complete rollback.
            Process.Start(new ProcessStartInfo(current)
            {
                Arguments = RolledBackArgument,
                WorkingDirectory = Path.GetDirectoryName(current)!,
                UseShellExecute = true,
            });
            Log.Info("previous launcher restored and started");
            return true;
        }
        catch (Exception ex)
        {
            // The files are already the old ones, so the next manual start is the old launcher.
            Log.Exception(null, "starting the restored launcher", ex);
            // True even though the start failed: the old files are already back, so this process
            // must still exit.
            return true;
        }
    }

    // Deliberately the same directory the staged real launcher will be verified under.
    static void ClearStagedDownloads(string directory)
    {
        string[] leftovers;
        try { leftovers = Directory.GetFiles(directory, StagedPattern); }
        catch (Exception ex)
        {
            Log.Warn($"staged launcher downloads could not be listed: {ex.GetType().Name}");
            return;
        }
        foreach (var f in leftovers)
        {
            // Re-checks the suffix because the wildcard match in Directory.GetFiles can be looser
            // than the pattern suggests.
            if (f.EndsWith(NewSuffix, StringComparison.OrdinalIgnoreCase))
                TryDelete(f);
        }
    }

    static void TryDelete(string path)
    {
        // Best effort: failures are swallowed, so callers that depend on the outcome check
        // File.Exists afterwards.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
