using Milerex.Launcher.Api;
using Milerex.Launcher.Logging;

namespace Milerex.Launcher.Update;

/// <summary>Where the launcher keeps things on this machine.</summary>
/// <remarks>
/// The launcher lives in its own subfolder (<see cref="LauncherFolderName"/>),
/// with its settings and install record inside it. The folder root is the game’s
/// folder, so everything else there is the game’s own: game files, saves, config.
/// Files the old layout kept at the root are still found there.
/// </remarks>
public static class InstallPaths
{
    /// <summary>Where new downloads are unpacked before being put in place.</summary>
    private const string StagingFolderName = "staging";

    /// <summary>The subfolder of the install that holds the launcher’s own files.</summary>
    public const string LauncherFolderName = "launcher";

    /// <summary>The install record’s file name, inside the launcher’s subfolder.</summary>
    public const string InstallRecordFileName = "install-v2.json";

    /// <summary>The launcher’s settings file name, inside the launcher’s subfolder.</summary>
    public const string SettingsFileName = "launcher-settings.json";

    /// <summary>The launcher’s own file name.</summary>
    public const string LauncherFileName = "Launcher.exe";

    /// <summary>
    /// Top-level folders the launcher owns or keeps apart from the game: its own
    /// files, its logs, the staging it unpacks updates in, and the appdata, cache
    /// and save folders. No manifest entry may write into them.
    /// </summary>
    private static readonly string[] LauncherOwnedDirectories =
        { LauncherFolderName, "logs", StagingFolderName, "appdata", "cache", "save" };

    /// <summary>Characters the filesystem will not accept in a file name.</summary>
    private static readonly char[] UnusableInName = Path.GetInvalidFileNameChars();

    /// <summary>The install directory.</summary>
    public static string Root => Log.StateDirectory;

    /// <summary>The client directory for <paramref name="environment"/>: the install folder itself.</summary>
    public static string ClientDirectory(HbEnvironment environment) => Root;

    /// <summary>The game executable for <paramref name="environment"/>.</summary>
    public static string GameExecutable(HbEnvironment environment) =>
        Path.Combine(ClientDirectory(environment), "Game.exe");

    /// <summary>The staging directory for one environment and version.</summary>
    public static string StagingDirectory(HbEnvironment environment, string version) =>
        Path.Combine(StagingRoot, environment.Id, version);

    /// <summary>Where new downloads are unpacked, under the launcher’s own folder.</summary>
    public static string StagingRoot => Path.Combine(LauncherDirectory, StagingFolderName);

    /// <summary>Where downloads were unpacked before the move into the launcher folder.</summary>
    public static string LegacyStagingRoot => Path.Combine(Root, StagingFolderName);

    /// <summary>The folder that holds the launcher’s own files: its settings, its record, its staging.</summary>
    public static string LauncherDirectory => Path.Combine(Root, LauncherFolderName);

    /// <summary>The install record’s path inside the launcher folder.</summary>
    public static string InstallRecord => RecordPathFor(Root);

    /// <summary>Where the install record is kept by copies before the launcher folder existed.</summary>
    public static string LegacyInstallRecord => LegacyRecordPathFor(Root);

    /// <summary>The install record’s path under <paramref name="root"/>, inside the launcher folder.</summary>
    public static string RecordPathFor(string root) => Path.Combine(root, LauncherFolderName, InstallRecordFileName);

    /// <summary>The record’s place before the launcher folder existed.</summary>
    public static string LegacyRecordPathFor(string root) => Path.Combine(root, InstallRecordFileName);

    /// <summary>
    /// Where this install keeps its record: the launcher folder’s copy, unless
    /// that folder is a link, or an old record is still beside it and the new
    /// one does not say when it was installed. Then the old record counts until
    /// <see cref="Update.InstallRecord.MoveToLauncherFolder"/> has moved it.
    /// </summary>
    public static string FindRecordIn(string root)
    {
        // The current record wins only when it is a plain file, the launcher folder is no link,
        // and either no old record sits beside it or the new one carries an install time.
        string current = RecordPathFor(root);
        string old = LegacyRecordPathFor(root);
        // A linked launcher folder may be shared with another install, so its record is never
        // taken as this install's.
        bool foldersShared = IsLink(Path.Combine(root, LauncherFolderName));
        if (IsPlainFile(current) && !foldersShared)
        {
            // A current record without an install time may be a half-finished move, so an old
            // record still present is preferred over it.
            if (!IsPlainFile(old) ||
                !string.IsNullOrEmpty(Update.InstallRecord.LoadFrom(current).InstalledAt))
                return current;
        }
        // Also the answer when neither file exists; callers reading it then get an empty record.
        return old;
    }

    /// <summary>A regular file, not a link.</summary>
    internal static bool IsPlainFile(string path)
    {
        try
        {
            FileInfo info = new(path);
            // A reparse point is a link or junction, so it is refused even when the target exists.
            return info.Exists && (info.Attributes & FileAttributes.ReparsePoint) == 0;
        }
        catch
        {
            // Any failure to inspect the path reads as no plain file, so callers skip it.
            return false;
        }
    }

    /// <summary>A path that is a link, or nothing this process may inspect counts as one.</summary>
    internal static bool IsLink(string path)
    {
        try
        {
            // A missing path is no link; this check must come first or the attribute read below
            // would throw and report a link.
            if (!File.Exists(path) && !Directory.Exists(path))
                return false;
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch
        {
            // Failing to inspect counts as a link, so callers leave the path alone rather than
            // follow it.
            return true;
        }
    }

    /// <summary>The settings file the launcher writes.</summary>
    public static string Settings => Path.Combine(LauncherDirectory, SettingsFileName);

    /// <summary>Where settings were kept before the launcher folder existed, still read as a fallback.</summary>
    public static string LegacySettings => Path.Combine(Root, SettingsFileName);

    /// <summary>
    /// The settings file to read: the current one once it exists, the old one
    /// until then.
    /// </summary>
    public static string SettingsForReading =>
        File.Exists(Settings) ? Settings : (File.Exists(LegacySettings) ? LegacySettings : Settings);

    /// <summary>
    /// Whether a manifest entry would touch what the launcher owns in the
    /// install folder: its folders, its record and settings, and its own
    /// executable with the copies it keeps beside it. Both separators count as
    /// separators.
    /// </summary>
    internal static bool IsLauncherOwned(string relativePath)
    {
        // Both separators split, so "launcher\x" and "launcher/x" are judged alike.
        string[] segments = relativePath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        // A path with no segments names the root itself, which a manifest may never write.
        if (segments.Length == 0)
            return true;
        foreach (string owned in LauncherOwnedDirectories)
        {
            if (segments[0].Equals(owned, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        // The launcher's own files below all sit at the top level.
        if (segments.Length > 1)
            return false;
        string name = segments[0];
        if (name.Equals(InstallRecordFileName, StringComparison.OrdinalIgnoreCase))
            return true;
        if (name.Equals(SettingsFileName, StringComparison.OrdinalIgnoreCase) ||
            name.Equals(SettingsFileName + Update.InstallRecord.TempSuffix, StringComparison.OrdinalIgnoreCase))
            return true;
        if (name.Equals(InstallRecordFileName + Update.InstallRecord.TempSuffix, StringComparison.OrdinalIgnoreCase))
            return true;
        // The launcher's executable, its sibling copies and any replacement it downloads.
        foreach (string executable in new[] { Path.GetFileName(Installer.CurrentExecutable), LauncherFileName })
        {
            string executableBase = Path.GetFileNameWithoutExtension(executable);
            if (name.Equals(executable, StringComparison.OrdinalIgnoreCase))
                return true;
            foreach (string suffix in LauncherUpdate.SiblingSuffixes)
            {
                if (name.Equals(executable + suffix, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            // Matches names such as "Launcher.x.new", the replacement a self-update downloads
            // beside the executable.
            if (name.StartsWith(executableBase + ".", StringComparison.OrdinalIgnoreCase) &&
                name.EndsWith(".new", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Resolves a path taken from a manifest to an absolute path strictly
    /// inside the client folder for <paramref name="environment"/> — the tree
    /// a patch is allowed to write into — or null if it would land anywhere
    /// else or on the launcher's own files. Compared case-insensitively.
    /// </summary>
    public static string? ResolveInsideClient(HbEnvironment environment, string relativePath)
    {
        // Empty or whitespace-only paths would resolve to the client root itself.
        if (string.IsNullOrWhiteSpace(relativePath))
            return null;
        // A colon could name a drive or an alternate data stream.
        if (relativePath.Contains(':'))
            return null;
        // Rooted paths never resolve inside the client.
        if (relativePath.StartsWith('/') || relativePath.StartsWith('\\') || Path.IsPathRooted(relativePath))
            return null;
        // Segment by segment: GetFullPath collapses spellings such as '.' and
        // '..', so checking only the collapsed result would accept paths the
        // manifest never meant.
        foreach (string segment in relativePath.Split('/', '\\'))
        {
            // One bad segment rejects the whole path: "a/../b" fails here though it would collapse
            // to a path inside the root.
            if (!IsSafePathSegment(segment))
                return null;
        }
        // The root gets a trailing separator, so a sibling folder whose name
        // starts with the root's cannot pass the prefix test.
        string root = Path.GetFullPath(ClientDirectory(environment));
        string full;
        // GetFullPath throws on malformed paths; those are refused rather than propagated.
        try { full = Path.GetFullPath(Path.Combine(root, relativePath)); }
        catch { return null; }
        // With root "C:\Game", "C:\GameOther\x" would pass a bare prefix test; "C:\Game\" stops
        // it.
        if (!root.EndsWith(Path.DirectorySeparatorChar))
            root += Path.DirectorySeparatorChar;
        // Also rejects the root itself, since its full path lacks the trailing separator.
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            return null;
        // The launcher's own files are off limits even inside the client.
        return IsLauncherOwned(full.Substring(root.Length)) ? null : full;
    }

    /// <summary>
    /// Whether one segment of a manifest path is a plain name: not empty, not
    /// '.' or '..', without slashes, colons or characters a file name cannot
    /// hold, and without a trailing space or period, which Windows would trim.
    /// </summary>
    internal static bool IsSafePathSegment(string segment) =>
        segment.Length > 0 &&
        segment != "." && segment != ".." &&
        segment.IndexOfAny(new[] { '/', '\\', ':' }) < 0 &&
        segment.IndexOfAny(UnusableInName) < 0 &&
        segment == segment.TrimEnd(' ', '.');
}
