// Stand-in for the Projektanker.Icons.Avalonia provider registry (see Icon.cs).
namespace Projektanker.Icons.Avalonia;

/// <summary>Turns a value such as "mdi-chevron-down" into SVG path data on a 24 unit square.</summary>
public interface IIconProvider
{
    /// <summary>The prefix of the values this provider knows, such as "mdi".</summary>
    string Prefix { get; }

    /// <summary>The path data for the name after the prefix, or null when there is none.</summary>
    string? GetPath(string name);
}

/// <summary>The providers registered for this process.</summary>
public sealed class IconProvider
{
    internal const double GlyphSize = 24;

    private readonly Dictionary<string, IIconProvider> _providers = new(StringComparer.Ordinal);

    public static IconProvider Current { get; } = new();

    public IconProvider Register<T>() where T : IIconProvider, new()
    {
        var provider = new T();
        lock (_providers)
            _providers[provider.Prefix] = provider;
        return this;
    }

    internal string? GetPath(string? value)
    {
        var dash = value?.IndexOf('-') ?? -1;
        if (dash <= 0)
            return null;
        IIconProvider? provider;
        lock (_providers)
            _providers.TryGetValue(value![..dash], out provider);
        return provider?.GetPath(value![(dash + 1)..]);
    }
}
