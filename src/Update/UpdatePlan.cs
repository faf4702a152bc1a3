namespace Milerex.Launcher.Update;

/// <summary>The computed difference between the on-disk build and the manifest:
/// which files we must fetch, which local files the manifest no longer
/// declares, and aggregate numbers the UI can show.
/// </summary>
public sealed class UpdatePlan
{
    public required Api.HbEnvironment Environment { get; init; }
    public required PatchManifest Manifest { get; init; }
    public required ClientState State { get; init; }
    public List<PatchFile> Missing { get; init; } = new();
    public List<PatchFile> Changed { get; init; } = new();

    /// <summary>Local output files the manifest no longer declares.</summary>
    public List<PatchFile> Superseded { get; init; } = new();

    /// <summary>
    /// Missing entries come first, then Changed; the sequence is re-enumerated on every read.
    /// </summary>
    public IEnumerable<PatchFile> ToDownload => Missing.Concat(Changed);
    /// <summary>
    /// Summed as long on each access, e.g. sizes 300 and 700 give 1000.
    /// </summary>
    public long BytesToDownload => ToDownload.Sum(f => f.Size);
    public int FilesToDownload => Missing.Count + Changed.Count;
}
