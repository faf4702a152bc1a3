/*
 * Records that System.Text.Json fills from a content feed of entries. Localized returns copies
 * whose titles and item lists come from per-language extra properties, falling back to the base
 * values.
 */
using System.Text.Json.Serialization;

namespace Milerex.Launcher.Api;

public sealed record ContentFeed
{
    [JsonPropertyName("version")]
    public string Version { get; init; }

    [JsonPropertyName("entries")]
    public ContentEntry[] Entries { get; init; } = Array.Empty<ContentEntry>();

    /// <summary>
    /// Non-destructive: builds a new feed with every entry localized, and leaves this instance
    /// unchanged.
    /// </summary>
    public ContentFeed Localized(string code) =>
        this with { Entries = Entries.Select(e => e.Localized(code)).ToArray() };
}

public sealed record ContentEntry
{
    [JsonPropertyName("tag")]
    public string Tag { get; init; }

    [JsonPropertyName("version")]
    public string Version { get; init; }

    [JsonPropertyName("date")]
    public string Date { get; init; }

    [JsonPropertyName("title")]
    public string Title { get; init; }

    [JsonPropertyName("body")]
    public string Body { get; init; }

    [JsonPropertyName("items")]
    public string[] Items { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Collects every JSON property not mapped above, such as "title_de" or "items_de", which
    /// Localized reads by key.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Translations { get; init; }

    public ContentEntry Localized(string code)
    {
        // For "en", or when the JSON had no extra properties, the same instance is returned.
        if (code == "en" || Translations is null)
            return this;

        // The translation is used only when it is a JSON string. Any other kind is ignored.
        var title = Translations.TryGetValue("title_" + code, out var t) && t.ValueKind == System.Text.Json.JsonValueKind.String
            ? t.GetString()
            : null;
        // Non-string array elements are dropped, so [1, "a"] yields ["a"].
        var items = Translations.TryGetValue("items_" + code, out var list) && list.ValueKind == System.Text.Json.JsonValueKind.Array
            ? list.EnumerateArray().Where(x => x.ValueKind == System.Text.Json.JsonValueKind.String).Select(x => x.GetString()!).ToArray()
            : null;
        // A blank title or an empty item list keeps the base value. Tag, Version, Date and Body
        // are never localized. For example, "title_de": "Neu" with "items_de": [] gives Title
        // "Neu" and the original Items.
        return this with
        {
            Title = string.IsNullOrWhiteSpace(title) ? Title : title,
            Items = items is { Length: > 0 } ? items : Items
        };
    }
}
