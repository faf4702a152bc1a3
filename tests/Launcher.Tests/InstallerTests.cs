using Milerex.Launcher.Logging;
using Milerex.Launcher.Update;

namespace Milerex.Launcher.Tests;

/// <summary>The install, its folder checks and the uninstall, through the code the program runs.</summary>
public sealed class InstallerTests
{
    static InstallerTests()
    {
        // Logging starts once per process; kept out of the test folders, which are deleted.
        Log.Start("test", Path.Combine(Path.GetTempPath(), "launcher-tests-log"));
    }

    /// <summary>Leaves an install record in <paramref name="folder"/>, stamped as installed.</summary>
    private static void Installed(string folder, bool createdByLauncher) =>
        new InstallRecord { CreatedByLauncher = createdByLauncher, InstalledAt = "2024-01-01T00:00:00Z" }
            .SaveTo(InstallPaths.RecordPathFor(folder));

    [Fact]
    public void PrepareInstallArgument_NeedsAFolder_AndLeavesTheMarker()
    {
        using var root = new TestRoot();
        var target = root.File("Games");

        Assert.Equal(2, Program.Main(new[] { "--prepare-install" }));
        Assert.Equal(0, Program.Main(new[] { "--prepare-install", target }));

        Assert.True(File.Exists(InstallPaths.RecordPathFor(target)));
        Assert.True(InstallRecord.LoadFrom(InstallPaths.RecordPathFor(target)).CreatedByLauncher);
        Assert.Null(Installer.Validate(target, requireMarker: true));
    }

    [Fact]
    public void UninstallArgument_RefusesWhatIsNoInstall_AndRemovesAnInstall()
    {
        using var root = new TestRoot();
        File.WriteAllText(root.File("keep.txt"), "mine");

        Assert.Equal(1, Program.Main(new[] { "--uninstall", "--quiet" }));
        Assert.True(File.Exists(root.File("keep.txt")));

        Installed(root.Path, createdByLauncher: true);
        Assert.Equal(0, Program.Main(new[] { "--uninstall", "--quiet" }));
        Assert.False(Directory.Exists(root.Path));
    }

    [Fact]
    public void Uninstall_OfAnAdoptedClient_KeepsTheGame()
    {
        using var root = new TestRoot();
        File.WriteAllText(root.File("Game.exe"), "game");
        File.WriteAllText(root.File(InstallPaths.LauncherFileName), "launcher");
        File.WriteAllText(root.File(InstallPaths.SettingsFileName), "{}");
        Installed(root.Path, createdByLauncher: false);

        Assert.Equal((true, (string?)null), Installer.Uninstall());

        Assert.True(File.Exists(root.File("Game.exe")));
        Assert.False(File.Exists(root.File(InstallPaths.LauncherFileName)));
        Assert.False(File.Exists(root.File(InstallPaths.SettingsFileName)));
        Assert.False(Directory.Exists(InstallPaths.LauncherDirectory));
    }

    [Fact]
    public void ResolveInstallTarget_RedirectsOnlyAFolderInUse()
    {
        using var root = new TestRoot();
        var inUse = Directory.CreateDirectory(root.File("Downloads")).FullName;
        File.WriteAllText(Path.Combine(inUse, "photo.jpg"), "x");
        var empty = Directory.CreateDirectory(root.File("Empty")).FullName + Path.DirectorySeparatorChar;
        var client = Directory.CreateDirectory(root.File("Client")).FullName;
        File.WriteAllText(Path.Combine(client, "Game.exe"), "game");

        Assert.Equal(Path.Combine(inUse, "Milerex War V2"), Installer.ResolveInstallTarget(inUse));
        // Unredirected text comes back exactly as given, trailing separator and all.
        Assert.Same(empty, Installer.ResolveInstallTarget(empty));
        Assert.Same(client, Installer.ResolveInstallTarget(client));
    }

    [Fact]
    public void Validate_RefusesWhatCannotTakeAnInstall()
    {
        using var root = new TestRoot();
        var file = root.File("notes.txt");
        File.WriteAllText(file, "x");
        var inUse = Directory.CreateDirectory(root.File("Downloads")).FullName;
        File.WriteAllText(Path.Combine(inUse, "photo.jpg"), "x");
        var client = Directory.CreateDirectory(root.File("Client")).FullName;
        File.WriteAllText(Path.Combine(client, "Game.exe"), "game");

        Assert.NotNull(Installer.Validate(file));
        Assert.NotNull(Installer.Validate(Path.GetPathRoot(root.Path)!));
        Assert.NotNull(Installer.Validate(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
        Assert.NotNull(Installer.Validate(inUse));
        Assert.NotNull(Installer.Validate("relative/folder"));

        Assert.Null(Installer.Validate(root.File("New")));
        Assert.Null(Installer.Validate(client));
        // A client that was never prepared has no marker.
        Assert.NotNull(Installer.Validate(client, requireMarker: true));
    }

    [Fact]
    public void PrepareThenComplete_MakesTheFolderAnInstall()
    {
        using var root = new TestRoot();

        Installer.PrepareInstall(root.Path);
        Assert.False(Installer.IsInstalledHere());

        Installer.CompleteInstall();
        Assert.True(Installer.IsInstalledHere());
        Assert.True(InstallRecord.Load().CreatedByLauncher);
    }

    [Fact]
    public void PrepareInstall_RefusesAFolderInUse_AndLeavesNoMarker()
    {
        using var root = new TestRoot();
        var inUse = Directory.CreateDirectory(root.File("Downloads")).FullName;
        File.WriteAllText(Path.Combine(inUse, "photo.jpg"), "x");

        var refused = Assert.Throws<InvalidOperationException>(() => Installer.PrepareInstall(inUse));

        Assert.Equal(Installer.Validate(inUse), refused.Message);
        Assert.False(Directory.Exists(Path.Combine(inUse, InstallPaths.LauncherFolderName)));
    }
}
