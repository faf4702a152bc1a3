// Stand-in for Projektanker.Icons.Avalonia.MaterialDesign: "mdi-" names drawn from the
// Material.Icons package's glyph data.
using Material.Icons;

namespace Projektanker.Icons.Avalonia.MaterialDesign;

public sealed class MaterialDesignIconProvider : IIconProvider
{
    public string Prefix => "mdi";

    /// <summary>"chevron-down" is the kind ChevronDown.</summary>
    public string? GetPath(string name)
    {
        var kind = string.Concat(name.Split('-', StringSplitOptions.RemoveEmptyEntries)
            .Select(word => char.ToUpperInvariant(word[0]) + word[1..]));
        return Enum.TryParse<MaterialIconKind>(kind, out var icon) ? MaterialIconDataProvider.GetData(icon) : null;
    }
}
