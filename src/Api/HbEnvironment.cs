using Milerex.Launcher.Update;

namespace Milerex.Launcher.Api;

/// <summary>
/// A server the launcher knows about. Milerex WAR V2 is the only one.
/// </summary>
public sealed record HbEnvironment(
    string Id,
    string DisplayName,
    string BaseAddress,
    string GameServerAddress,
    string PayloadBase,
    string LauncherBase,
    string PayloadMirror,
    string LauncherMirror,
    string Channel,
    string LogTag)
{
    private const string DefaultWebsite = "https://game.example";
    private const string DefaultWorldServer = "203.0.113.10";
    private const string DefaultCdn = "https://cdn.game.example";

    // Lets a tester point a dev build at a local site without rebuilding. Release builds ignore it.
    internal const string SiteVariable = "HBW_LAUNCHER_SITE";

    // The same override for the game server, for testing against a local world build.
    internal const string WorldVariable = "HBW_LAUNCHER_WORLD";

    // Captured once, so every reader in this run sees the same answer.
    private static readonly string Website = SiteOverride(DevValue(SiteVariable)) ?? DefaultWebsite;
    /// <summary>
    /// Static fields initialize in textual order, so Website and WorldServer must stay above
    /// LocalSite and V2, which read them.
    /// </summary>
    private static readonly string WorldServer = WorldOverride(DevValue(WorldVariable)) ?? DefaultWorldServer;

    // A local website serves the downloads as well.
    private static readonly bool LocalSite = Website != DefaultWebsite;

    internal static bool IsDevBuild(string version)
    {
        var parsed = ReleaseVersion.TryParse(version);
        return parsed is not null && parsed.Channel == "DEV";
    }

    // Only a dev build reads the override variables; a release build ignores them outright.
    private static string? DevValue(string variable)
    {
        // Program.Version decides the channel, so a non-DEV or unparsable version never reads the
        // variables.
        if (!IsDevBuild(Program.Version)) return null;
        var value = Environment.GetEnvironmentVariable(variable);
        return string.IsNullOrEmpty(value) ? null : value;
    }

    // Only a bare loopback http(s) origin, so no variable can redirect the launcher to another machine.
    internal static string? SiteOverride(string? requested)
    {
        // Rejects anything that is not absolute http or https, not loopback, or that carries user
        // info, a path, a query or a fragment.
        if (!Uri.TryCreate(requested?.Trim(), UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) || !uri.IsLoopback ||
            uri.UserInfo.Length != 0 || uri.AbsolutePath != "/" ||
            uri.Query.Length != 0 || uri.Fragment.Length != 0)
            return null;
        return uri.GetLeftPart(UriPartial.Authority);
    }

    // The address lands in the login payload, so only localhost or a canonical loopback IP is taken:
    // an override must not be able to divert a player's password to another machine.
    internal static string? WorldOverride(string? requested)
    {
        var value = requested?.Trim();
        if (string.Equals(value, "localhost", StringComparison.OrdinalIgnoreCase))
            return "localhost";
        if (!System.Net.IPAddress.TryParse(value, out var address) ||
            !System.Net.IPAddress.IsLoopback(address) || address.ToString() != value)
            return null;
        return value;
    }

    /// <summary>A loopback website or game server was taken from the launcher's environment rather than published.</summary>
    public static bool DevOverrideActive => Website != DefaultWebsite || WorldServer != DefaultWorldServer;

    /// <summary>
    /// Milerex WAR V2, the only server here. Downloads come from the CDN, or from the website
    /// itself when a local site is in use; the website is always the mirror.
    /// </summary>
    public static readonly HbEnvironment V2 = new(
        Id: "v2",
        DisplayName: "Milerex War V2",
        BaseAddress: Website,
        GameServerAddress: WorldServer,
        PayloadBase: LocalSite ? Website + "/updater_content/files" : DefaultCdn + "/files",
        LauncherBase: LocalSite ? Website + "/updater_content/launcher" : DefaultCdn + "/launcher",
        PayloadMirror: Website + "/updater_content/files",
        LauncherMirror: Website + "/updater_content/launcher",
        Channel: "prod",
        LogTag: "PROD");

    /// <summary>
    /// All and Default point at the same single instance.
    /// </summary>
    public static readonly IReadOnlyList<HbEnvironment> All = [V2];
    public static readonly HbEnvironment Default = V2;
}
