using Milerex.Launcher.Api;
using Milerex.Stubs.Server;

namespace Milerex.Launcher.Tests;

/// <summary>
/// The site and update server stand-in (stubs/Server) serving a temp copy of its sample data on
/// 127.0.0.1, so a test may change what is served without touching stubs/Server/data.
/// </summary>
internal sealed class StandInSite : IDisposable
{
    private readonly SiteServer _server = new();

    public StandInSite()
    {
        Data = Directory.CreateTempSubdirectory("site-data-").FullName;
        var sample = Path.Combine(AppContext.BaseDirectory, "site-data");
        foreach (var file in Directory.EnumerateFiles(sample, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(Data, Path.GetRelativePath(sample, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        Address = _server.Start(Data);
    }

    public string Data { get; }
    public string Address { get; }

    /// <summary>A file in the served data folder, e.g. "client/Game.exe".</summary>
    public string Served(string relative) => Path.Combine(Data, relative);

    /// <summary>The launcher's environment aimed at this server; downloads from <paramref name="primary"/> first when given.</summary>
    public HbEnvironment Env(string? primary = null) => new(
        Id: "v2", DisplayName: "Milerex War V2 (test)", BaseAddress: Address, GameServerAddress: "127.0.0.1",
        PayloadBase: (primary ?? Address) + "/updater_content/files",
        LauncherBase: (primary ?? Address) + "/updater_content/launcher",
        PayloadMirror: Address + "/updater_content/files",
        LauncherMirror: Address + "/updater_content/launcher",
        Channel: "prod", LogTag: "TEST");

    public void Dispose()
    {
        _server.Dispose();
        try { Directory.Delete(Data, recursive: true); } catch (IOException) { }
    }
}
