using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using Milerex.Launcher.Api;
using Milerex.Launcher.Logging;

namespace Milerex.Launcher.Update;

/// <summary>
/// Putting the launcher where the game lives, and taking it away again. The
/// install record says whether the launcher created the folder or adopted a client
/// already there, which decides how much an uninstall removes.
/// </summary>
public static class Installer
{
    /// <summary>The folder the game goes in, and the name of its Start menu and Apps &amp; features entries.</summary>
    private const string FolderName = "Milerex War V2";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MilerexWarV2";

    /// <summary>ERROR_CANCELLED: the player declined the elevation prompt.</summary>
    private const int ErrorCancelled = 1223;

    public static string CurrentExecutable => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, InstallPaths.LauncherFileName);

    public static bool IsInstalledHere() => !string.IsNullOrEmpty(InstallRecord.Load().InstalledAt);

    /// <summary>The folder the install strip offers first, in the per-user programs folder.</summary>
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", FolderName);

    /// <summary>The text as it stands (never normalised, the caller compares it), or its subfolder when it names a folder in use.</summary>
    public static string ResolveInstallTarget(string requested)
    {
        try
        {
            // Relative text would be resolved against the working folder; Validate refuses it.
            if (Path.IsPathFullyQualified(requested) && Directory.Exists(requested) &&
                !IsEmpty(requested) && !IsInstallOrClient(requested))
                return Path.Combine(requested, FolderName);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An unreadable folder is not redirected; Validate reports it.
        }
        return requested;
    }

    /// <summary>
    /// Null when <paramref name="directory"/> can take an install, else the reason shown to the
    /// player. With <paramref name="requireMarker"/> it must hold the record PrepareInstall left.
    /// </summary>
    public static string? Validate(string directory, bool requireMarker = false)
    {
        if (string.IsNullOrWhiteSpace(directory))
            return "Choose a folder to install to.";
        if (!Path.IsPathFullyQualified(directory))
            return "Enter the folder's full path.";
        try
        {
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
            if (string.Equals(full, Path.TrimEndingDirectorySeparator(Path.GetPathRoot(full) ?? ""), PathComparison))
                return "Choose a folder, not a whole drive.";
            if (IsSystemFolder(full))
                return "That is a system folder. Choose a folder of its own for the game.";
            if (File.Exists(full))
                return "That is a file, not a folder.";
            if (Directory.Exists(full) && !IsEmpty(full) && !IsInstallOrClient(full))
                return "That folder already holds other files. Choose an empty folder.";
            if (requireMarker && !InstallPaths.IsPlainFile(InstallPaths.RecordPathFor(full)))
                return "That folder was not prepared for an install.";
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return exception is IOException or UnauthorizedAccessException
                ? "That folder cannot be read."
                : "That is not a usable folder path.";
        }
    }

    /// <summary>
    /// Creates the folder and leaves the install record in it, or throws what Validate refuses.
    /// As the elevated <c>--prepare-install</c> step it also lets the non-elevated launcher write there.
    /// </summary>
    public static void PrepareInstall(string directory) => Prepare(directory, grantUsers: true);

    /// <summary>
    /// Prepares <paramref name="target"/> (elevated when this process cannot write there), copies
    /// the launcher in and starts it with <c>--installed</c>. Null on success, else the message.
    /// </summary>
    public static string? InstallTo(string target)
    {
        if (Validate(target) is { } problem)
            return problem;
        // A trailing separator would escape the closing quote of the elevated command line.
        target = Path.TrimEndingDirectorySeparator(target);
        try
        {
            // The nearest folder that exists decides whether this process can create and write it.
            var probe = target;
            while (!Directory.Exists(probe) && Path.GetDirectoryName(probe) is { Length: > 0 } parent)
                probe = parent;
            // Writable already, so no one else needs letting in.
            if (Log.IsWritable(probe))
                Prepare(target, grantUsers: false);
            else if (PrepareElevated(target) is { } elevatedProblem)
                return elevatedProblem;

            var installed = Path.Combine(target, InstallPaths.LauncherFileName);
            // Installing over the folder this copy runs from leaves the file as it is.
            if (!string.Equals(Path.GetFullPath(installed), Path.GetFullPath(CurrentExecutable), PathComparison))
                File.Copy(CurrentExecutable, installed, overwrite: true);
            Log.Info("launcher copied to the install folder, starting it");
            Process.Start(new ProcessStartInfo(installed, ["--installed"]) { WorkingDirectory = target, UseShellExecute = false })?.Dispose();
            return null;
        }
        catch (InvalidOperationException exception)
        {
            // Prepare's refusal carries Validate's reason.
            Log.Warn("install refused: " + exception.Message);
            return exception.Message;
        }
        catch (Exception exception)
        {
            Log.Exception(null, "install", exception);
            return Strings.T("install_failed");
        }
    }

    /// <summary>Stamps the record under the install root with the install time.</summary>
    public static void CompleteInstall()
    {
        var record = InstallRecord.Load();
        record.InstalledAt = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        record.Save();
        Log.Info("install completed");
    }

    /// <summary>Once installed, a Start menu entry (an Internet Shortcut) where the system has that folder. Idempotent.</summary>
    public static void EnsureStartMenuShortcut()
    {
        try
        {
            if (!IsInstalledHere() || ShortcutPath() is not { } path)
                return;
            // Rewritten only when it is missing or points elsewhere, so a start costs nothing.
            if (File.Exists(path) && File.ReadAllText(path) == ShortcutContents())
                return;
            File.WriteAllText(path, ShortcutContents());
            Log.Info("Start menu entry written");
        }
        catch (Exception exception)
        {
            Log.Warn($"could not write the Start menu entry: {exception.GetType().Name}");
        }
    }

    /// <summary>The per-user Apps &amp; features entry for the install at <paramref name="root"/>.</summary>
    public static void RegisterWithWindows(string root, string executable, long bytes)
    {
        try
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException();
            using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
            key.SetValue("DisplayName", FolderName);
            key.SetValue("DisplayIcon", executable + ",0");
            key.SetValue("DisplayVersion", Program.DisplayVersion);
            key.SetValue("Publisher", "Milerex War");
            key.SetValue("InstallLocation", root);
            key.SetValue("UninstallString", $"\"{executable}\" --uninstall");
            key.SetValue("QuietUninstallString", $"\"{executable}\" --uninstall --quiet");
            // In KB.
            key.SetValue("EstimatedSize", (int)Math.Clamp(bytes / 1024, 0, int.MaxValue), RegistryValueKind.DWord);
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        catch (Exception exception)
        {
            Log.Warn($"could not register in Apps & features: {exception.GetType().Name}");
        }
    }

    /// <summary>
    /// Removes the install under Root: the whole folder when the launcher created it, only its own
    /// files when it adopted a client, and its entries. (false, reason) with nothing touched when
    /// this is no install; (true, reason) when something stayed.
    /// </summary>
    public static (bool Removed, string? Reason) Uninstall()
    {
        var root = InstallPaths.Root;
        if (!IsInstalledHere())
            return (false, $"{root} is not a Milerex War V2 install.");
        var createdByLauncher = InstallRecord.Load().CreatedByLauncher;
        Log.Info($"uninstalling {(createdByLauncher ? "the whole folder" : "the launcher's files")} at {root}");
        RemoveEntries(root);

        // A process's working folder cannot be deleted on Windows.
        if (IsInside(Environment.CurrentDirectory, root))
            Environment.CurrentDirectory = Path.GetTempPath();
        var stayed = new List<string>();
        if (createdByLauncher)
        {
            Delete(root, stayed);
        }
        else
        {
            Delete(InstallPaths.LauncherDirectory, stayed);
            // The old layout's record and settings at the root, with their interrupted writes.
            var files = new List<string>
            {
                InstallPaths.LegacyInstallRecord, InstallPaths.LegacyInstallRecord + InstallRecord.TempSuffix,
                InstallPaths.LegacySettings, InstallPaths.LegacySettings + InstallRecord.TempSuffix,
            };
            foreach (var executable in new[] { Path.Combine(root, InstallPaths.LauncherFileName), CurrentExecutable })
            {
                files.Add(executable);
                files.AddRange(LauncherUpdate.SiblingSuffixes.Select(suffix => executable + suffix));
            }
            // Self-update downloads sit beside the running copy.
            if (IsInside(CurrentExecutable, root))
                files.AddRange(Directory.EnumerateFiles(root, LauncherUpdate.StagedPattern));
            // The running copy's files count only when it runs from this install.
            foreach (var file in files.Where(file => IsInside(file, root)).Distinct())
                Delete(file, stayed);
        }

        if (stayed.Count == 0)
            return (true, null);
        var names = string.Join(", ", stayed.Take(5).Select(path => Path.GetFileName(Path.TrimEndingDirectorySeparator(path))));
        return (true, $"Milerex War V2 was uninstalled, but some files could not be removed ({names}" +
                      $"{(stayed.Count > 5 ? ", ..." : "")}). Delete them from {root} once the launcher has closed.");
    }

    /// <summary>Prepares the folder; see <see cref="PrepareInstall"/>.</summary>
    private static void Prepare(string directory, bool grantUsers)
    {
        if (Validate(directory) is { } problem)
            throw new InvalidOperationException(problem);
        var wasEmpty = !Directory.Exists(directory) || IsEmpty(directory);
        Directory.CreateDirectory(directory);

        var recordPath = InstallPaths.RecordPathFor(directory);
        // A record already there keeps its data, including who created the folder.
        if (!InstallPaths.IsPlainFile(recordPath))
        {
            var legacy = InstallPaths.LegacyRecordPathFor(directory);
            var record = InstallPaths.IsPlainFile(legacy)
                ? InstallRecord.LoadFrom(legacy)
                : new InstallRecord { CreatedByLauncher = wasEmpty };
            record.SaveTo(recordPath);
            // SaveTo only logs its failures, and the marker is what the caller relies on.
            if (!InstallPaths.IsPlainFile(recordPath))
                throw new IOException("the install record could not be written");
        }
        Log.Info($"install folder prepared at {directory}");

        if (grantUsers && OperatingSystem.IsWindows())
        {
            try
            {
                // Modify for the built-in Users, inherited, so the launcher started without
                // elevation can write the client and its updates.
                var folder = new DirectoryInfo(directory);
                var security = folder.GetAccessControl();
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                    FileSystemRights.Modify, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
                folder.SetAccessControl(security);
            }
            catch (Exception exception)
            {
                Log.Warn($"could not open the install folder to users: {exception.GetType().Name}");
            }
        }
    }

    /// <summary>Runs <c>--prepare-install</c> elevated; null when the folder was prepared, else the message for the player.</summary>
    private static string? PrepareElevated(string target)
    {
        Log.Info("install folder not writable, preparing it elevated");
        int exitCode;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(CurrentExecutable, $"--prepare-install \"{target}\"")
                { Verb = "runas", UseShellExecute = true });
            if (process is null)
                return Strings.T("install_failed");
            process.WaitForExit();
            exitCode = process.ExitCode;
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == ErrorCancelled)
        {
            Log.Info("elevation declined");
            return "Installing to that folder needs administrator rights. Choose another folder, or accept the prompt.";
        }
        catch (Exception exception)
        {
            // Where the platform cannot elevate, the start throws.
            Log.Warn($"could not start the elevated install step: {exception.GetType().Name}");
            return Strings.T("install_failed");
        }
        if (exitCode == 0 && Validate(target, requireMarker: true) is null)
            return null;
        Log.Error($"elevated install step failed with exit code {exitCode}");
        return Strings.T("install_failed");
    }

    /// <summary>A launcher install (its record, new or old) or a game client.</summary>
    private static bool IsInstallOrClient(string directory) =>
        InstallPaths.IsPlainFile(InstallPaths.RecordPathFor(directory)) ||
        InstallPaths.IsPlainFile(InstallPaths.LegacyRecordPathFor(directory)) ||
        File.Exists(Path.Combine(directory, Path.GetFileName(InstallPaths.GameExecutable(HbEnvironment.V2))));

    private static bool IsEmpty(string directory) => !Directory.EnumerateFileSystemEntries(directory).Any();

    /// <summary>
    /// Folders no game belongs in: the system's own (with all below them), the program folders,
    /// the user profile and its parent, and other systems' top-level folders.
    /// </summary>
    private static bool IsSystemFolder(string full)
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var folders = new[]
            {
                Environment.SpecialFolder.Windows, Environment.SpecialFolder.System, Environment.SpecialFolder.SystemX86,
                Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.CommonProgramFiles, Environment.SpecialFolder.CommonProgramFilesX86,
                Environment.SpecialFolder.CommonApplicationData,
            }.Select(Environment.GetFolderPath)
            .Append(profile).Append(Path.GetDirectoryName(profile) ?? "")
            .Concat(OperatingSystem.IsWindows() ? [] :
                "bin boot dev etc home lib lib64 media mnt opt proc root run sbin srv sys tmp usr var".Split(' ').Select(name => "/" + name));
        var within = OperatingSystem.IsWindows()
            ? [Environment.GetFolderPath(Environment.SpecialFolder.Windows)]
            : new[] { "/boot", "/dev", "/etc", "/proc", "/sys" };
        return folders.Any(folder => folder.Length > 0 && string.Equals(full, Path.TrimEndingDirectorySeparator(folder), PathComparison)) ||
               within.Any(folder => folder.Length > 0 && IsInside(full, folder));
    }

    /// <summary>Whether <paramref name="path"/> is <paramref name="folder"/> or below it.</summary>
    private static bool IsInside(string path, string folder) =>
        Path.GetRelativePath(folder, path) is var relative && relative != ".." && !Path.IsPathRooted(relative) &&
        !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal);

    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>The Start menu entry's path, or null where there is no Start menu folder.</summary>
    private static string? ShortcutPath()
    {
        var programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        return programs.Length > 0 && Directory.Exists(programs) ? Path.Combine(programs, FolderName + ".url") : null;
    }

    private static string ShortcutContents() =>
        $"[InternetShortcut]\r\nURL={new Uri(CurrentExecutable).AbsoluteUri}\r\nIconFile={CurrentExecutable}\r\nIconIndex=0\r\n";

    /// <summary>Removes the Start menu and Apps &amp; features entries, unless they are another install's.</summary>
    private static void RemoveEntries(string root)
    {
        try
        {
            if (ShortcutPath() is { } path && File.Exists(path) && File.ReadAllText(path) == ShortcutContents())
                File.Delete(path);
        }
        catch (Exception exception)
        {
            Log.Warn($"could not remove the Start menu entry: {exception.GetType().Name}");
        }
        try
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException();
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
            {
                if (key is null || (key.GetValue("InstallLocation") is string location &&
                    !string.Equals(Path.TrimEndingDirectorySeparator(location), Path.TrimEndingDirectorySeparator(root), PathComparison)))
                    return;
            }
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
        }
        catch (Exception exception)
        {
            Log.Warn($"could not remove the Apps & features entry: {exception.GetType().Name}");
        }
    }

    /// <summary>
    /// Deletes a file, link or folder with all below it, never following a link (the link goes, its
    /// target stays). What cannot go is added to <paramref name="stayed"/>, not again for its parents.
    /// </summary>
    private static void Delete(string path, List<string> stayed)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists && !Directory.Exists(path) && info.LinkTarget is null)
                return;
            var folder = (info.Attributes & FileAttributes.Directory) != 0;
            if (folder && !InstallPaths.IsLink(path))
            {
                foreach (var entry in Directory.EnumerateFileSystemEntries(path).ToList())
                    Delete(entry, stayed);
            }
            // Read-only (a folder icon's mark, or a file's) would block the delete.
            if ((info.Attributes & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(path, info.Attributes & ~FileAttributes.ReadOnly);
            // Not recursive: the folder is empty by now, and a folder link goes without its target.
            if (folder)
                Directory.Delete(path, recursive: false);
            else
                File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log.Warn($"could not remove {Path.GetFileName(path)}: {exception.GetType().Name}");
            if (!stayed.Any(entry => IsInside(entry, path)))
                stayed.Add(path);
        }
    }
}
