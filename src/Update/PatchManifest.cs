/*
 * Gives the JSON shape of a patch manifest: schema, channel, version and generated text, plus one
 * entry per file with its path, byte size, SHA-256 and an optional archive name. Keys missing from
 * the JSON keep the empty defaults below rather than null.
 */
using System.Text.Json.Serialization;

namespace Milerex.Launcher.Update;

/// <summary>
/// The patch manifest served beside a client build.
/// </summary>
public sealed record PatchManifest
{
    public const int CurrentSchema = 1;

    [JsonPropertyName("schema")] public int Schema { get; init; }
    [JsonPropertyName("channel")] public string Channel { get; init; } = "";
    [JsonPropertyName("version")] public string Version { get; init; } = "";
    [JsonPropertyName("generated")] public string Generated { get; init; } = "";
    [JsonPropertyName("files")] public PatchFile[] Files { get; init; } = Array.Empty<PatchFile>();

    /// <summary>
    /// Never writes every property, null ones included; Archive overrides this on its own
    /// declaration, so an entry without an archive leaves that key out.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };
}

public sealed record PatchFile
{
    [JsonPropertyName("path")] public string Path { get; init; } = "";
    [JsonPropertyName("size")] public long Size { get; init; }
    [JsonPropertyName("sha256")] public string Sha256 { get; init; } = "";
    [JsonPropertyName("archive")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Archive { get; init; }
}
