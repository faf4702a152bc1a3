using System.Security.Cryptography;
using Milerex.Launcher.Api;
using Milerex.Launcher.Update;
using Milerex.Stubs.Server;

namespace Milerex.Launcher.Tests;

/// <summary>
/// The launcher's jobs against the site and update server stand-in (stubs/Server) on 127.0.0.1:
/// client update and repair, patch notes, the self-update check, and the download's error paths.
/// </summary>
public class ServerJobTests
{
    /// <summary>
    /// Loose is served as a plain file in the client folder; Archived is stored as an entry inside
    /// the Archive file, not as a file on disk.
    /// </summary>
    private const string Loose = "Contents/config/client.ini", Archived = "maps/harbour.map", Archive = "data.hwa";

    /// <summary>
    /// Gives the record an install time, then saves it back with everything else it holds.
    /// </summary>
    private static void MarkInstalled()
    {
        var record = InstallRecord.Load();
        record.InstalledAt = "2025-01-01T00:00:00Z";
        record.Save();
    }

    /// <summary>
    /// Plans, applies and asserts that the apply succeeded, then returns the plan that was applied.
    /// </summary>
    private static async Task<UpdatePlan> CheckAndApplyAsync(UpdateService service)
    {
        var plan = await service.CheckAsync(null, default);
        Assert.True(await service.ApplyAsync(plan, null, default));
        return plan;
    }

    /// <summary>
    /// Throws with the reason the archive could not be read, so a failing test shows the cause.
    /// </summary>
    private static HwaArchive OpenArchive(TestRoot root) =>
        HwaArchive.TryOpen(root.File(Archive), out var unreadable) ?? throw new Xunit.Sdk.XunitException("archive: " + unreadable);

    // ---- client update: check, download, install into place and into the archive, verify ----

    [Fact]
    public async Task ClientUpdate_InstallsLooseAndArchivedFiles_ThenReportsReady()
    {
        using var root = new TestRoot();
        using var site = new StandInSite();
        MarkInstalled();
        using var api = new HbApiClient(site.Env());
        var service = new UpdateService(api);

        var first = await CheckAndApplyAsync(service);
        Assert.Equal(ClientState.NotInstalled, first.State);   // no Game.exe yet
        // The first plan counts five files to download from the sample data.
        Assert.Equal(5, first.FilesToDownload);

        // A fresh check after applying shows the state the apply left behind.
        var after = await service.CheckAsync(null, default);
        Assert.Equal(ClientState.Ready, after.State);
        Assert.Equal(ClientState.UpToDate, after.State);
        Assert.Equal(File.ReadAllBytes(site.Served("client/" + Loose)), File.ReadAllBytes(root.File(Loose)));
        Assert.True(File.Exists(root.File("Game.exe")));
        Assert.False(File.Exists(root.File(Archived)));   // archived files live only in the archive
        using (var archive = OpenArchive(root))
        {
            Assert.NotNull(archive.Find(Archived));
            Assert.NotNull(archive.Find("strings.txt"));
            // The entry's recorded size equals the length of the file served for that path.
            Assert.Equal(File.ReadAllBytes(site.Served("client/data.hwa/" + Archived)).Length, archive.Find(Archived)!.Size);
        }
        // The record keeps the version the apply installed for the v2 environment.
        Assert.Equal("1.0.0", InstallRecord.Load().VersionFor("v2"));
        Assert.True(await service.VerifyBeforeLaunchAsync(after.Manifest, null, default));

        // The server publishes a changed file: an update is offered for it alone.
        File.AppendAllText(site.Served("client/" + Loose), "fullscreen=0\n");
        // Raising the served version is what makes the check offer the change.
        File.WriteAllText(site.Served("version.txt"), "1.0.1");
        var update = await CheckAndApplyAsync(service);
        Assert.Equal(ClientState.UpdateAvailable, update.State);
        // Only the changed loose file is queued; files that are already current are skipped.
        Assert.Equal([Loose], update.ToDownload.Select(f => f.Path));
        Assert.Equal(ClientState.Ready, (await service.CheckAsync(null, default)).State);
        Assert.EndsWith("fullscreen=0\n", File.ReadAllText(root.File(Loose)));
        Assert.Equal("1.0.1", InstallRecord.Load().VersionFor("v2"));
    }

    // ---- play: a damaged archive entry is dropped before launch, and the next update repairs it ----

    [Fact]
    public async Task DamagedArchiveEntry_FailsVerification_IsDropped_AndRepaired()
    {
        using var root = new TestRoot();
        using var site = new StandInSite();
        MarkInstalled();
        using var api = new HbApiClient(site.Env());
        var service = new UpdateService(api);
        var manifest = (await CheckAndApplyAsync(service)).Manifest;

        // The entry's data offset is read first, with the archive closed again before the raw
        // write.
        long offset;
        using (var archive = OpenArchive(root))
            offset = archive.Find(Archived)!.Offset;
        using (var file = new FileStream(root.File(Archive), FileMode.Open, FileAccess.ReadWrite))
        {
            file.Position = offset;
            var b = file.ReadByte();
            file.Position = offset;
            // XOR with 0xFF changes every bit, so the byte always differs from what it was.
            file.WriteByte((byte)(b ^ 0xFF));
        }

        // Verification fails and drops the damaged entry from the archive rather than leaving it
        // in place.
        Assert.False(await service.VerifyBeforeLaunchAsync(manifest, null, default));
        using (var archive = OpenArchive(root))
        {
            Assert.Null(archive.Find(Archived));
            Assert.NotNull(archive.Find("strings.txt"));   // the sound entry stays
        }

        var plan = await service.CheckAsync(null, default);
        Assert.Equal(ClientState.UpdateAvailable, plan.State);
        // The dropped entry shows up as missing, so the next check plans an update for that entry
        // alone.
        Assert.Equal([Archived], plan.Missing.Select(f => f.Path));
        Assert.True(await service.ApplyAsync(plan, null, default));
        Assert.Equal(ClientState.Ready, (await service.CheckAsync(null, default)).State);
        // After the repair the same manifest verifies again.
        Assert.True(await service.VerifyBeforeLaunchAsync(manifest, null, default));
    }

    // ---- patch notes ----

    [Fact]
    public async Task PatchNotes_AreRead_AndATranslatedEntryLocalizes()
    {
        using var root = new TestRoot();
        using var site = new StandInSite();
        using var api = new HbApiClient(site.Env());

        var feed = await api.GetPatchNotesAsync();

        Assert.NotNull(feed);
        // The sample feed holds four entries, one of which keeps its Markdown in the body.
        Assert.Equal(4, feed.Entries.Length);
        Assert.Contains(feed.Entries, e => e.Body.Contains("**first release**"));
        // The translated entry is found by its title_es key; its body is empty and its content is
        // in three items.
        var evt = feed.Entries.Single(e => e.Translations?.ContainsKey("title_es") == true);
        Assert.Equal("", evt.Body);
        Assert.Equal(3, evt.Items.Length);
        var es = evt.Localized("es");
        Assert.Equal("Evento de fin de semana", es.Title);
        Assert.StartsWith("Experiencia doble", es.Items[0]);
        Assert.Equal(evt.Title, evt.Localized("fr").Title);   // no French: English stays
    }

    // ---- launcher self-update check ----

    [Theory]
    [InlineData("1.0.1:7+42", true)]
    [InlineData("1.0.0", false)]   // the running build (Program.Version in tests)
    public async Task LauncherRelease_NewerBuildIsOffered_RunningOneIsNot(string published, bool offered)
    {
        using var root = new TestRoot();
        using var site = new StandInSite();
        // The served launcher folder holds the binary and a version text; the check compares that
        // text against the running version.
        Directory.CreateDirectory(site.Served("launcher"));
        var binary = RandomNumberGenerator.GetBytes(2048);
        File.WriteAllBytes(site.Served("launcher/Launcher.exe"), binary);
        File.WriteAllText(site.Served("launcher/version.txt"), published);
        using var api = new HbApiClient(site.Env());

        var release = await LauncherUpdate.CheckAsync(api);

        // Only the newer published build is offered; the running one gives null.
        Assert.Equal(offered, release is not null);
        if (release is null) return;
        // Version keeps only the release part, while FullVersion keeps the channel and build id as
        // published.
        Assert.Equal("1.0.1", release.Version);
        Assert.Equal(published, release.FullVersion);
        var target = root.File("Launcher.next");
        // The download writes exactly the served bytes to the target.
        Assert.True(await api.DownloadLauncherAsync(release, target));
        Assert.Equal(binary, File.ReadAllBytes(target));
    }

    [Fact]
    public async Task LauncherRelease_NoneWhenTheServerHasNoBinary()
    {
        using var root = new TestRoot();
        using var site = new StandInSite();
        using var api = new HbApiClient(site.Env());
        // The launcher folder is never created here, so the check finds no release and returns
        // null.
        Assert.Null(await LauncherUpdate.CheckAsync(api));
    }

    // ---- download error paths ----

    private static async Task<PatchFile> ServedFileAsync(HbApiClient api, string path) =>
        (await api.GetPatchManifestAsync())!.Files.Single(f => f.Path == path);

    [Fact]
    public async Task Download_FallsBackToTheMirror_WhenThePrimaryIsDown()
    {
        using var root = new TestRoot();
        using var site = new StandInSite();
        using var api = new HbApiClient(site.Env(primary: "http://127.0.0.1:" + SiteServer.FreePort()));
        var file = await ServedFileAsync(api, Archived);
        var target = root.File("download.part");

        // The mirror's copy is the archived entry's served file, byte for byte.
        Assert.True(await api.DownloadPatchFileAsync(file, "1.0.0", target));
        Assert.Equal(File.ReadAllBytes(site.Served("client/data.hwa/" + Archived)), File.ReadAllBytes(target));
    }

    [Fact]
    public async Task Download_RefusesAWrongHash_LeavingNoFile()
    {
        using var root = new TestRoot();
        using var site = new StandInSite();
        using var api = new HbApiClient(site.Env());
        var file = await ServedFileAsync(api, Loose);
        var target = root.File("download.part");

        // With the manifest hash replaced by another value the download returns false and deletes
        // what it wrote.
        Assert.False(await api.DownloadPatchFileAsync(file with { Sha256 = new string('0', 64) }, "1.0.0", target));
        Assert.False(File.Exists(target));
    }

    [Fact]
    public async Task Download_RefusesAnOversizeBody_LeavingNoFile()
    {
        using var root = new TestRoot();
        using var site = new StandInSite();
        File.WriteAllBytes(site.Served("client/big.bin"), new byte[5 << 20]);   // past the cap's 4 MB slack
        using var api = new HbApiClient(site.Env());
        var file = await ServedFileAsync(api, "big.bin");
        var target = root.File("download.part");

        // A declared size of 100 bytes puts the 5 MiB body past the cap, so the download stops,
        // returns false and leaves no file.
        Assert.False(await api.DownloadPatchFileAsync(file with { Size = 100 }, "1.0.0", target));
        Assert.False(File.Exists(target));
    }
}
