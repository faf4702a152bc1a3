using Milerex.Launcher.Api;
using Milerex.Launcher.Logging;

namespace Milerex.Launcher.Update;

/// <summary>
/// Tidying an install: moving the launcher's old layout into its own folder,
/// and removing root files the game has retired.
/// </summary>
internal static class InstallTidy
{
    /// <summary>
    /// Root-level files the game has retired. The generic names among them
    /// only go when the launcher put them there, see <see cref="GenericNames"/>.
    /// </summary>
    internal static readonly string[] RetiredRootFiles =
    {
        "GameGodot.exe",
        "NOTICE.txt", "TERMS.txt", "CREDITS.txt",
        "sfml-audio-3.dll", "sfml-graphics-3.dll", "sfml-system-3.dll", "sfml-window-3.dll",
        "glew32.dll",
    };

    /// <summary>Names common enough that another program may own a file by them.</summary>
    private static readonly HashSet<string> GenericNames = new(
        new[] { "NOTICE.txt", "TERMS.txt", "CREDITS.txt" },
        StringComparer.OrdinalIgnoreCase);

    /// <summary>The most of a file's size the <see cref="OurNoticeLine"/> test reads.</summary>
    internal const long OurNoticeMaxBytes = 64 * 1024;

    /// <summary>The line our own notice file carries.</summary>
    internal const string OurNoticeLine = "Copyright (c) Milerex War. All rights reserved.";

    /// <summary>
    /// Moves what the old layout kept at the install root into the launcher
    /// folder: the install record, the settings, the logs and the download
    /// staging. Nothing else moves until the record has, and nothing moves when
    /// the launcher folder is a link.
    /// </summary>
    public static void MoveOldLayout()
    {
        try
        {
            // Nothing moves while this start is still unconfirmed.
            if (LauncherUpdate.StartUnconfirmed)
                return;
            string legacyLogs = Log.LegacyLogDirectory;
            string legacyStaging = InstallPaths.LegacyStagingRoot;
            // Only folders holding a recognised log file move, so an unrelated "logs" folder at
            // the root is left alone.
            bool movesLogs = Directory.Exists(legacyLogs) && !InstallPaths.IsLink(legacyLogs) &&
                             Log.HoldsKnownLogFile(legacyLogs);
            bool movesStaging = !InstallPaths.IsLink(legacyStaging) &&
                                HbEnvironment.All.Any(environment =>
                                    Directory.Exists(Path.Combine(legacyStaging, environment.Id)));
            // The cheap existence checks run before IsInstalledHere, so installs with nothing to
            // move skip it.
            if (!(File.Exists(InstallPaths.LegacyInstallRecord) ||
                  File.Exists(InstallPaths.LegacySettings) ||
                  movesLogs || movesStaging))
            {
                return;
            }
            if (!Installer.IsInstalledHere())
                return;
            if (InstallPaths.IsLink(InstallPaths.LauncherDirectory))
            {
                // Files left at the root stay readable from there.
                Log.Warn("the launcher folder is a link, old launcher files left at the root");
                return;
            }
            // Captured before the move, since a successful move deletes the old record.
            bool recordWasThereFirst = File.Exists(InstallPaths.LegacyInstallRecord);
            // Everything else waits on the record; if it stays at the root, settings, logs and
            // staging stay too.
            if (!InstallRecord.MoveToLauncherFolder())
                return;
            // The temp file is an interrupted write's leaving - once moved, the
            // record is never written to the root.
            TryDelete(InstallPaths.LegacyInstallRecord + InstallRecord.TempSuffix);
            bool movedAnything = recordWasThereFirst;
            movedAnything |= MoveSettings();
            if (movesLogs && Log.AdoptOldLogs(legacyLogs))
            {
                movedAnything = true;
                RemoveIfEmpty(legacyLogs);
            }
            if (movesStaging)
            {
                foreach (HbEnvironment environment in HbEnvironment.All)
                    movedAnything |= MoveStaging(environment.Id);
                RemoveIfEmpty(legacyStaging);
            }
            if (movedAnything)
                Log.Info("old install layout moved into the launcher folder");
        }
        catch (Exception exception)
        {
            Log.Warn("could not move the old install layout: " + exception.GetType().Name);
        }
    }

    private static bool MoveSettings()
    {
        string old = InstallPaths.LegacySettings;
        // A stale temp file from an old settings write is dropped even when no settings move.
        TryDelete(old + InstallRecord.TempSuffix);
        if (!InstallPaths.IsPlainFile(old))
            return false;
        try
        {
            // Current settings win; the old copy is dropped rather than merged.
            if (File.Exists(InstallPaths.Settings))
                File.Delete(old);
            else
                File.Move(old, InstallPaths.Settings);
            return true;
        }
        catch (Exception exception)
        {
            Log.Warn("could not move the launcher settings: " + exception.GetType().Name);
            return false;
        }
    }

    private static bool MoveStaging(string environmentId)
    {
        string old = Path.Combine(InstallPaths.LegacyStagingRoot, environmentId);
        if (!Directory.Exists(old) || InstallPaths.IsLink(old))
            return false;
        string current = Path.Combine(InstallPaths.StagingRoot, environmentId);
        try
        {
            if (Directory.Exists(current))
            {
                // The running copy already stages here, so the old staging is dropped.
                Directory.Delete(old, recursive: true);
            }
            else
            {
                Directory.CreateDirectory(InstallPaths.StagingRoot);
                // Moves per environment, so one that fails leaves the others' moves intact.
                Directory.Move(old, current);
            }
            return true;
        }
        catch (Exception exception)
        {
            Log.Warn("could not move the old download staging: " + exception.GetType().Name);
            return false;
        }
    }

    private static void RemoveIfEmpty(string folder)
    {
        // A folder holding only its icon's desktop.ini counts as empty: the icon
        // is removed first. Any other entry left behind blocks the removal.
        try
        {
            // Anything other than desktop.ini means the folder is still in use; nothing is
            // touched.
            if (Directory.EnumerateFileSystemEntries(folder)
                .Any(entry => !Path.GetFileName(entry).Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            FolderIcons.RemoveFrom(folder);
            // Checked again after removing the icon, since the icon step may leave other files.
            if (Directory.EnumerateFileSystemEntries(folder).Any())
                return;
            // Folder icons set the read-only attribute, which would block the delete.
            File.SetAttributes(folder, File.GetAttributes(folder) & ~FileAttributes.ReadOnly);
            Directory.Delete(folder);
        }
        catch (Exception exception)
        {
            Log.Warn("could not remove an emptied old folder: " + exception.GetType().Name);
        }
    }

    /// <summary>
    /// A NOTICE.txt under the size cap with our notice text on one of its
    /// lines. Size first, so the line test never reads a large file.
    /// </summary>
    private static bool IsOurNotice(string name, string path)
    {
        if (!name.Equals("NOTICE.txt", StringComparison.OrdinalIgnoreCase))
            return false;
        try
        {
            // Length is checked before any read, so a large file is never loaded into memory.
            if (new FileInfo(path).Length >= OurNoticeMaxBytes)
                return false;
            using StringReader reader = new(File.ReadAllText(path));
            for (string? line = reader.ReadLine(); line != null; line = reader.ReadLine())
            {
                if (line == OurNoticeLine)
                    return true;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
        return false;
    }

    /// <summary>
    /// Removes the retired root files for <paramref name="environment"/> once its
    /// manifest names <c>Game.exe</c>, directly or as an archive, and the install
    /// is the launcher's own. A file the manifest still names stays, and the
    /// generic names only go when the launcher installed them or they carry our
    /// notice.
    /// </summary>
    public static void RemoveRetiredFiles(
        HbEnvironment environment,
        PatchManifest manifest,
        Func<string, bool> launcherInstalledLoose)
    {
        try
        {
            HashSet<string> manifestNames = new(
                manifest.Files.Select(file => file.Path).Concat(
                    manifest.Files.Where(file => file.Archive is not null).Select(file => file.Archive!)),
                StringComparer.OrdinalIgnoreCase);
            // Game.exe in the manifest marks a layout where the retired files are no longer
            // needed; without it nothing is removed.
            if (!manifestNames.Contains("Game.exe"))
                return;
            // Only an install the launcher owns is tidied, so other programs' folders are never
            // cleaned.
            if (!Installer.IsInstalledHere())
                return;
            string gameDir = InstallPaths.ClientDirectory(environment);
            foreach (string name in RetiredRootFiles)
            {
                // A name the manifest still lists is current, even if it appears among the retired
                // files.
                if (manifestNames.Contains(name))
                    continue;
                string path = Path.Combine(gameDir, name);
                // Links are never deleted; generic names need proof they are ours, either recorded
                // as installed loose files or carrying our notice.
                if (!InstallPaths.IsPlainFile(path) ||
                    (GenericNames.Contains(name) && !launcherInstalledLoose(name) && !IsOurNotice(name, path)))
                {
                    continue;
                }
                try
                {
                    File.Delete(path);
                    Log.Info(environment, $"removed {name}, no longer part of the game");
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // A file still in use is left for a later run.
                    Log.Info(environment, name + " not removed yet (" + exception.GetType().Name + "), will retry");
                }
            }
        }
        catch (Exception exception)
        {
            Log.Warn(environment, "could not remove retired files: " + exception.GetType().Name);
        }
    }

    /// <summary>Removes a leftover file, silently when it cannot.</summary>
    private static void TryDelete(string path)
    {
        try
        {
            // Links are left alone.
            if (InstallPaths.IsPlainFile(path))
                File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
