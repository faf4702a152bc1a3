using System.Text.Json.Serialization;

namespace Milerex.Launcher.Update;

/// <summary>
/// The launcher's release metadata as the update feed publishes it. Every
/// consumer requires <see cref="Schema"/> to be <see cref="CurrentSchema"/>
/// before reading the rest.
/// </summary>
public sealed record LauncherRelease
{
    /// <summary>The schema this reader understands.</summary>
    public const int CurrentSchema = 1;

    [JsonPropertyName("schema")] public int Schema { get; init; }
    // The release's version core. Empty when the JSON carried no version key.
    [JsonPropertyName("version")] public string Version { get; init; } = "";

    /// <summary>
    /// The full release version – <c>"1.0.1+6"</c> – when the manifest carries one;
    /// empty when it carries only the core.
    /// </summary>
    [JsonPropertyName("release")] public string Release { get; init; } = "";

    /// <summary>The release archive's file name. Empty when the key is absent.</summary>
    [JsonPropertyName("file")] public string File { get; init; } = "";

    /// <summary>
    /// Zero when the key is absent, which IsUsable refuses.
    /// </summary>
    [JsonPropertyName("size")] public long Size { get; init; }
    [JsonPropertyName("sha256")] public string Sha256 { get; init; } = "";
    [JsonPropertyName("published")] public string Published { get; init; } = "";

    /// <summary>
    /// The release as a <see cref="ReleaseVersion"/>: from the full release
    /// version when the manifest carries one, from the core otherwise. Null
    /// when it does not parse.
    /// </summary>
    public ReleaseVersion? PublishedVersion =>
        ReleaseVersion.TryParse(Release.Length > 0 ? Release : Version);

    /// <summary>The version to show people: the release's core.</summary>
    public string DisplayVersion => PublishedVersion?.Core ?? Version;

    /// <summary>The full release version when the manifest carries one, the core otherwise.</summary>
    public string FullVersion => Release.Length > 0 ? Release : Version;

    /// <summary>
    /// Whether this release is strictly newer than <paramref name="running"/> (this launcher's own build
    /// identity) per <see cref="ReleaseVersion"/>. False when either side fails to parse or the schema
    /// isn't one this reader understands.
    /// </summary>
    public bool IsNewerThan(string running)
    {
        // An unknown schema may mean fields differently, so it never counts as newer.
        if (Schema != CurrentSchema)
            return false;
        if (PublishedVersion is not { } mine)
            return false;
        if (ReleaseVersion.TryParse(running) is not { } theirs)
            return false;
        return mine.IsNewerThan(theirs);
    }

    /// <summary>
    /// Whether the download and install step can trust this metadata: a schema this reader understands,
    /// a release version without prerelease tag whose full release agrees with its core, an archive to
    /// fetch, its size and a SHA-256 hash.
    /// </summary>
    public bool IsUsable()
    {
        if (Schema != CurrentSchema)
            return false;
        // The core must parse with no prerelease tag and carry release-only form; a full release,
        // when present, must share that core with no prerelease tag either, e.g. "1.0.1" with "1.0.1+6".
        return ReleaseVersion.TryParse(Version) is { Prerelease: "" } parsedVersion &&
               parsedVersion.IsReleaseOnly &&
               (Release.Length == 0 ||
                ReleaseVersion.TryParse(Release) is { Prerelease: "" } releaseVersion &&
                releaseVersion.Core == parsedVersion.Core) &&
               File.Length > 0 && Size > 0 && Sha256.Length == 64;
    }
}
