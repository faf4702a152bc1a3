using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Milerex.Launcher.Logging;

namespace Milerex.Launcher.Update;

/// <summary>
/// What the launcher installed, per environment – stored as JSON in the launcher's folder.
/// </summary>
/// <remarks>
/// Each environment is a complete client tree, so the record keeps one entry
/// per channel.
/// </remarks>
public sealed class InstallRecord
{
    /// <summary>The suffix an interrupted atomic write leaves on the record's file name.</summary>
    internal const string TempSuffix = ".tmp";

    /// <summary>
    /// Case-insensitive names let records written with other casing still load.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>Guards every read-change-write of the record.</summary>
    private static readonly object RecordGate = new();

    [JsonPropertyName("schema")] public int Schema { get; set; } = 1;
    [JsonPropertyName("channels")] public Dictionary<string, ChannelRecord> Channels { get; set; } = new();
    [JsonPropertyName("installedAt")] public string? InstalledAt { get; set; }

    /// <summary>
    /// Whether this install was put on the machine by the launcher, rather than
    /// adopted from a client that was already there.
    /// </summary>
    [JsonPropertyName("createdByLauncher")] public bool CreatedByLauncher { get; set; }

    /// <summary>
    /// Whether display options have been chosen at all. The display options are
    /// kept in the record rather than in launcher-settings.json, since they
    /// belong to the installed client.
    /// </summary>
    [JsonPropertyName("displayChosen")] public bool DisplayChosen { get; set; }

    /// <summary>Whether the client is to run in a window.</summary>
    [JsonPropertyName("windowed")] public bool Windowed { get; set; }

    /// <summary>Whether the window is to be twice the game's size.</summary>
    [JsonPropertyName("doubleSize")] public bool DoubleSize { get; set; }

    /// <summary>Whether the mouse is to be held inside the window while playing.</summary>
    [JsonPropertyName("lockMouse")] public bool LockMouse { get; set; }

    /// <summary>
    /// The display options as the launcher last wrote them, or all false when
    /// nothing has been recorded yet. Read from whichever record is current.
    /// </summary>
    public static (bool DisplayChosen, bool Windowed, bool DoubleSize, bool LockMouse) LoadOptions()
    {
        // Reads without the gate; a concurrent write is a rename, so the read sees the old or new
        // file whole.
        InstallRecord record = Load();
        return (record.DisplayChosen, record.Windowed, record.DoubleSize, record.LockMouse);
    }

    /// <summary>Records the display options in the install record.</summary>
    public static void RecordOptions(bool displayChosen, bool windowed, bool doubleSize, bool lockMouse)
    {
        // Load and save share one gate so another writer's change between them is not lost.
        lock (RecordGate)
        {
            // Written back where it was read, so the next load sees the change.
            string path = InstallPaths.FindRecordIn(InstallPaths.Root);
            InstallRecord record = LoadFrom(path);
            record.DisplayChosen = displayChosen;
            record.Windowed = windowed;
            record.DoubleSize = doubleSize;
            record.LockMouse = lockMouse;
            record.SaveTo(path);
        }
    }

    /// <summary>
    /// Records the installed version for one environment. Read, change and
    /// write back under one gate, so callers on different threads cannot lose
    /// each other's changes.
    /// </summary>
    public static void RecordVersion(string environmentId, string version, List<string>? loose = null)
    {
        lock (RecordGate)
        {
            // Written back to whichever record is current, where Load reads it: an old record
            // that still counts keeps counting until it is moved.
            string path = InstallPaths.FindRecordIn(InstallPaths.Root);
            InstallRecord record = LoadFrom(path);
            record.SetVersion(environmentId, version, loose);
            record.SaveTo(path);
        }
    }

    /// <summary>The installed version for <paramref name="environmentId"/>, or null when that tree has never been installed.</summary>
    public string? VersionFor(string environmentId) =>
        Channels.TryGetValue(environmentId, out ChannelRecord? channel) && channel.Version.Length > 0
            ? channel.Version
            : null;

    /// <summary>
    /// Reads the record, treating a missing or unreadable file as no versions
    /// installed.
    /// </summary>
    public static InstallRecord Load() =>
        LoadFrom(InstallPaths.FindRecordIn(InstallPaths.Root));

    /// <summary>
    /// Moves a record left at the install root by the old layout into the
    /// launcher's subfolder. The copy is read back before the old record is
    /// deleted, so a failure midway costs nothing, and a link or anything else
    /// that is not a plain file is left alone. True means the old record is
    /// gone or was never there.
    /// </summary>
    internal static bool MoveToLauncherFolder()
    {
        lock (RecordGate)
        {
            string old = InstallPaths.LegacyInstallRecord;
            string current = InstallPaths.InstallRecord;
            try
            {
                // No old record means nothing to move, which counts as done.
                if (!File.Exists(old))
                    return true;
                // A linked old record is left in place and the move reports failure.
                if (!InstallPaths.IsPlainFile(old))
                    return false;
                if (!InstallPaths.IsPlainFile(current))
                {
                    // Copying to a temp name first keeps a partly written file from being taken as
                    // the record.
                    string temp = current + TempSuffix;
                    Directory.CreateDirectory(Path.GetDirectoryName(current)!);
                    byte[] contents = File.ReadAllBytes(old);
                    using (FileStream stream = new(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        stream.Write(contents, 0, contents.Length);
                        // Flushed to disk before the rename, so the copy survives a power loss
                        // before the old one is deleted.
                        stream.Flush(flushToDisk: true);
                    }
                    // No overwrite: if a record appeared meanwhile, the move throws and is caught
                    // below instead of clobbering it.
                    File.Move(temp, current, overwrite: false);
                    string? copiedAt = LoadFrom(current).InstalledAt;
                    // A copy without an install time, or with a different one, is not trusted; it
                    // is removed and the old record stays.
                    if (copiedAt == null || copiedAt != LoadFrom(old).InstalledAt)
                    {
                        Log.Warn("install record copy did not read back the same, keeping the old one");
                        File.Delete(current);
                        return false;
                    }
                    Log.Info("install record moved into the launcher folder");
                }
                else if (string.IsNullOrEmpty(LoadFrom(current).InstalledAt))
                {
                    return false;
                }
                // Reached only once the current record is known to hold an install time.
                File.Delete(old);
                return true;
            }
            catch (Exception exception)
            {
                Log.Warn("could not move the install record: " + exception.GetType().Name);
                return false;
            }
        }
    }

    /// <summary>Reads the record at <paramref name="path"/>, or an empty one when it is missing or unreadable.</summary>
    public static InstallRecord LoadFrom(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<InstallRecord>(File.ReadAllText(path), Options) ?? new InstallRecord();
        }
        catch (Exception exception)
        {
            // Only the exception type is logged, never the path or contents.
            Log.Warn("install record unreadable, treating as empty: " + exception.GetType().Name);
        }
        return new InstallRecord();
    }

    /// <summary>
    /// Sets the installed version for one environment, stamped now. Without
    /// new loose files the ones recorded before are kept.
    /// </summary>
    public void SetVersion(string environmentId, string version, List<string>? loose = null)
    {
        // The entry is replaced whole, so a stale AppliedUtc never survives a version change.
        Channels[environmentId] = new ChannelRecord
        {
            Version = version,
            AppliedUtc = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            Loose = loose ?? (Channels.TryGetValue(environmentId, out ChannelRecord? previous) ? previous.Loose : null),
        };
    }

    /// <summary>Writes the record to its place in the launcher folder.</summary>
    public void Save() => SaveTo(InstallPaths.InstallRecord);

    /// <summary>Writes the record to <paramref name="path"/>, logging a failure.</summary>
    public void SaveTo(string path)
    {
        try
        {
            WriteReplacing(path, JsonSerializer.Serialize(this, Options) + "\n");
        }
        catch (Exception exception)
        {
            Log.Warn($"could not write the install record to {path}: {exception.GetType().Name}");
        }
    }

    /// <summary>
    /// Writes <paramref name="contents"/> to <paramref name="path"/> through a temp file beside it.
    /// Throws on failure, leaving no temp file.
    /// </summary>
    internal static void WriteReplacing(string path, string contents)
    {
        string temp = path + TempSuffix;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Write-then-rename: a crash mid-write must never leave a half-written file.
            File.WriteAllText(temp, contents);
            // Overwriting rename replaces the old file in one step.
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception)
        {
            // A leftover temp file is cleaned up; failure to do so is ignored since the caller
            // hears of the main failure.
            try { File.Delete(temp); } catch (Exception) { }
            throw;
        }
    }

    /// <summary>
    /// One tree's record: its version, when it was applied, and the loose
    /// files installed for it.
    /// </summary>
    public sealed class ChannelRecord
    {
        /// <summary>
        /// An empty version means not installed; VersionFor returns null for it.
        /// </summary>
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("appliedUtc")] public string AppliedUtc { get; set; } = "";
        [JsonPropertyName("loose")] public List<string>? Loose { get; set; }
    }
}
