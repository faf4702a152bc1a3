/*
 * Checks the pure rules the launcher's jobs rely on: version parsing and ordering, when a
 * published launcher release is usable and newer, which manifest paths may land in the client
 * folder, which overrides count as loopback, status translation, feed localization, log rolling
 * and launch arguments. Tests that touch process-wide state (Console.Out, the language in Strings,
 * the log path) restore it in a finally block, so a failing assertion can't leak into the next
 * test.
 */
using System.Reflection;
using System.Text.Json;
using Milerex.Launcher.Api;
using Milerex.Launcher.Logging;
using Milerex.Launcher.Update;

namespace Milerex.Launcher.Tests;

/// <summary>The rules the launcher's jobs rest on, in the first commit's own code.</summary>
public class RulesTests
{
    [Fact]
    public void VersionFlagPrintsTheVersionThroughMain()
    {
        var output = new StringWriter();
        var previous = Console.Out;
        // Console.Out is process-wide, so it is swapped only around Main and put back even if Main
        // throws.
        Console.SetOut(output);
        try
        {
            Assert.Equal(0, Program.Main(["--version"]));
        }
        finally
        {
            Console.SetOut(previous);
        }
        Assert.Equal(Program.Version, output.ToString().Trim());
        // The printed version must itself parse, so the self-update check can compare against it.
        Assert.NotNull(ReleaseVersion.TryParse(Program.Version));
    }

    [Fact]
    public void ReleaseVersionParsesTheStandardAndItsBuildIdentity()
    {
        // The text splits as release "2.1.0", prerelease "beta.3", channel "nightly" after the
        // colon, and build id "84+31883" after the channel's first dot; PathSegment swaps the
        // colon for an underscore.
        var full = ReleaseVersion.TryParse("2.1.0-beta.3:nightly.84+31883")!;
        Assert.Equal((2, 1, 0), (full.Major, full.Minor, full.Patch));
        Assert.Equal("beta.3", full.Prerelease);
        Assert.Equal("nightly", full.Channel);
        Assert.Equal("84+31883", full.BuildId);
        Assert.Equal("2.1.0-beta.3_nightly.84+31883", full.PathSegment);
        Assert.Equal("DEV", ReleaseVersion.TryParse("1.0.0:DEV")!.Channel);
        Assert.True(ReleaseVersion.TryParse("1.0.0")!.IsReleaseOnly);

        // Each string is rejected: too few or too many numbers, leading zeros, a leading '+', an
        // empty prerelease or channel, a prerelease part with a leading zero, an empty identifier
        // and the other channel forms listed.
        foreach (var bad in new[] { "", "1.0", "1.0.0.0", "01.0.0", "+1.0.0", "1.0.0-", "1.0.0-01", "1.0.0:", "1.0.0:dev1", "1.0.0:a.70000+1", "1.0.0-a..b" })
            Assert.Null(ReleaseVersion.TryParse(bad));
    }

    [Fact]
    public void ReleaseVersionOrdersByReleaseOnly()
    {
        static ReleaseVersion V(string text) => ReleaseVersion.TryParse(text)!;
        // Numbers compare as numbers, so 10 beats 9, and a release beats any of its prereleases.
        Assert.True(V("1.0.10").IsNewerThan(V("1.0.9")));
        Assert.True(V("1.0.0").IsNewerThan(V("1.0.0-rc.1")));
        // More prerelease identifiers win when the rest are equal, numeric identifiers compare
        // numerically (11 beats 2), and a text identifier beats a numeric one.
        Assert.True(V("1.0.0-beta.1").IsNewerThan(V("1.0.0-beta")));
        Assert.True(V("1.0.0-beta.11").IsNewerThan(V("1.0.0-beta.2")));
        Assert.True(V("1.0.0-alpha").IsNewerThan(V("1.0.0-1")));
        // Channel and build id take no part in ordering, so a later nightly of the same release is
        // not newer.
        Assert.True(V("2.1.0:nightly.84+31883").IsSameRelease(V("2.1.0")));
        Assert.False(V("2.1.0:nightly.85+1").IsNewerThan(V("2.1.0:nightly.84+1")));
    }

    /// <summary>
    /// Builds a release that passes every check by default, so each case below breaks exactly one
    /// field.
    /// </summary>
    private static LauncherRelease Release(string version, string release = "", int schema = 1) => new()
    {
        Schema = schema, Version = version, Release = release, File = "Launcher.exe", Size = 10, Sha256 = new string('a', 64),
    };

    [Fact]
    public void LauncherReleaseIsUsableOnlyWhenComplete()
    {
        // A usable release has schema 1, a plain release version, a Release field that is empty or
        // the same release, a 64-character hash, a positive size and a file name.
        Assert.True(Release("1.0.1").IsUsable());
        Assert.True(Release("1.0.1", "1.0.1:6+1").IsUsable());
        Assert.False(Release("1.0.1", schema: 2).IsUsable());
        Assert.False(Release("1.0.1-rc.1").IsUsable());
        Assert.False(Release("1.0.1:DEV").IsUsable());
        Assert.False(Release("1.0.1", "1.0.2").IsUsable());
        Assert.False((Release("1.0.1") with { Sha256 = "abc" }).IsUsable());
        Assert.False((Release("1.0.1") with { Size = 0 }).IsUsable());
        Assert.False((Release("1.0.1") with { File = "" }).IsUsable());
    }

    [Fact]
    public void LauncherReleaseIsNewerOnlyThanAnOlderParsedBuild()
    {
        // The running version is parsed first; "unknown" does not parse, so nothing is offered,
        // and an unusable release is never newer.
        Assert.True(Release("1.0.1").IsNewerThan("1.0.0:DEV"));
        Assert.False(Release("1.0.0").IsNewerThan("1.0.0"));
        Assert.False(Release("1.0.1").IsNewerThan("unknown"));
        Assert.False(Release("1.0.1", schema: 2).IsNewerThan("1.0.0"));
        Assert.False(Release("1.0.1", "1.0.1-rc.1").IsNewerThan("1.0.1"));
    }

    [Fact]
    public void ManifestPathsResolveOnlyInsideTheClientAndOffTheLauncherFiles()
    {
        using var root = new TestRoot();
        var environment = HbEnvironment.V2;
        // Forward-slash manifest paths resolve under the test root for the V2 environment.
        Assert.Equal(Path.Combine(root.Path, "Sprites", "a.png"), InstallPaths.ResolveInsideClient(environment, "Sprites/a.png"));
        Assert.Equal(Path.Combine(root.Path, "Game.exe"), InstallPaths.ResolveInsideClient(environment, "Game.exe"));
        // Rejected: empty or blank, traversal, rooted or drive paths, dot segments, segments
        // ending in a space or dot, empty segments, and any path landing on the launcher's own
        // folder, logs, saves, executable, record or temp files, with the logs folder matched
        // regardless of case.
        foreach (var bad in new[] { "", " ", "../x", "a/../b", "/etc/passwd", "C:x", "a/./b", "a /b", "a./b", "a//b",
                     "launcher/x", "LOGS/launcher.log", "save/1.sav", "Launcher.exe", "install-v2.json", "launcher-settings.json.tmp" })
            Assert.Null(InstallPaths.ResolveInsideClient(environment, bad));

        // Backslashes are accepted here, and "/" counts as owned; only top-level names match, so
        // "Contents/launcher" and "Launcher.exe.txt" are not owned.
        Assert.True(InstallPaths.IsLauncherOwned(@"staging\v2\x"));
        Assert.True(InstallPaths.IsLauncherOwned("Launcher.exe.old"));
        Assert.True(InstallPaths.IsLauncherOwned("Launcher.1.0.1.new"));
        Assert.True(InstallPaths.IsLauncherOwned("install-v2.json.tmp"));
        Assert.True(InstallPaths.IsLauncherOwned("/"));
        Assert.False(InstallPaths.IsLauncherOwned("Contents/launcher"));
        Assert.False(InstallPaths.IsLauncherOwned("Launcher.exe.txt"));
    }

    [Fact]
    public void OverridesTakeOnlyALoopbackOrigin()
    {
        // Surrounding whitespace and a trailing slash are trimmed; only an http or https origin on
        // a loopback host passes, with no user info, path, query or fragment.
        Assert.Equal("http://127.0.0.1:5000", HbEnvironment.SiteOverride(" http://127.0.0.1:5000/ "));
        Assert.Equal("https://localhost", HbEnvironment.SiteOverride("https://localhost"));
        foreach (var bad in new[] { null, "", "http://example.com", "ftp://127.0.0.1", "http://user@127.0.0.1",
                     "http://127.0.0.1/api", "http://127.0.0.1/?a=1", "http://127.0.0.1/#x", "127.0.0.1" })
            Assert.Null(HbEnvironment.SiteOverride(bad));

        // The host is lowercased; other private addresses, padded or hex forms of the loopback
        // address and names other than localhost are refused.
        Assert.Equal("localhost", HbEnvironment.WorldOverride("LocalHost"));
        Assert.Equal("127.0.0.1", HbEnvironment.WorldOverride("127.0.0.1"));
        Assert.Equal("::1", HbEnvironment.WorldOverride("::1"));
        foreach (var bad in new[] { null, "10.0.0.1", "127.000.0.1", "0x7f000001", "game.example" })
            Assert.Null(HbEnvironment.WorldOverride(bad));
    }

    [Fact]
    public void StatusLinesAreTranslatedWithTheirTails()
    {
        try
        {
            // Strings holds the current language process-wide, hence the reset to English in
            // finally.
            Strings.Set("es");
            Assert.Equal("es", Strings.Current);
            Assert.Equal(Strings.T("st_ready"), Strings.Status("Ready"));
            Assert.NotEqual("Ready", Strings.Status("Ready"));
            // A status with a tail is matched by its fixed start and rebuilt with the translated
            // format, while a placeholder in the text passes through as is.
            Assert.Equal(Strings.F("st_updated", "1.2.3"), Strings.Status("Updated to 1.2.3"));
            Assert.Contains("{x}", Strings.Status("Could not start the game: {x}"));
            // Matching is case-sensitive, so "ready" is left untouched.
            Assert.Equal("ready", Strings.Status("ready"));
            // An unknown language falls back to English, and statuses then stay in English.
            Strings.Set("xx");
            Assert.Equal("en", Strings.Current);
            Assert.Equal("Ready", Strings.Status("Ready"));
        }
        finally
        {
            Strings.Set("en");
        }
    }

    [Fact]
    public void FeedEntriesLocalizeWhereATranslationExists()
    {
        // The second entry's Spanish title is blank and its Spanish items are not strings, yet
        // deserialization still succeeds.
        var feed = JsonSerializer.Deserialize<ContentFeed>("""
            {"version":"3","entries":[
              {"title":"Patch","items":["a","b"],"title_es":"Parche","items_es":["uno"],"items_pt":[]},
              {"title":"Only English","items":["x"],"title_es":"  ","items_es":[1]}]}
            """)!;
        var spanish = feed.Localized("es");
        Assert.Equal("Parche", spanish.Entries[0].Title);
        Assert.Equal(["uno"], spanish.Entries[0].Items);
        // Where the translation is blank or unusable the English title and items stay.
        Assert.Equal("Only English", spanish.Entries[1].Title);
        Assert.Equal(["x"], spanish.Entries[1].Items);
        // An empty translated list counts as missing, so Portuguese keeps the English items.
        Assert.Equal(["a", "b"], feed.Localized("pt").Entries[0].Items);
        // Localized builds a new feed and leaves the original entries unchanged.
        Assert.Equal("Patch", feed.Entries[0].Title);
    }

    [Fact]
    public void LogRollsItsGenerationsAndKeepsEachEntryOnOneLine()
    {
        using var root = new TestRoot();
        // Log keeps its file path in a private static field, so the test points it at the temp
        // root by reflection and restores it in finally.
        var pathField = typeof(Log).GetField("_path", BindingFlags.NonPublic | BindingFlags.Static)!;
        var previous = pathField.GetValue(null);
        var live = root.File("launcher.log");
        pathField.SetValue(null, live);
        try
        {
            // A 5 MiB live log is rolled before the next write: live to .1, .1 to .2, .2 to .3,
            // and the old .3 is dropped, so no .4 appears.
            File.WriteAllBytes(live, new byte[5 * 1024 * 1024]);
            for (var generation = 1; generation <= 3; generation++)
                File.WriteAllText(root.File($"launcher.{generation}.log"), "generation " + generation);

            Log.Warn("first\r\nsecond\tthird é");

            Assert.Equal(5 * 1024 * 1024, new FileInfo(root.File("launcher.1.log")).Length);
            Assert.Equal("generation 1", File.ReadAllText(root.File("launcher.2.log")));
            Assert.Equal("generation 2", File.ReadAllText(root.File("launcher.3.log")));
            Assert.False(File.Exists(root.File("launcher.4.log")));
            // The new live log holds one line: CR and LF each become a space, the tab becomes a
            // space and the non-ASCII letter becomes '?'.
            var line = Assert.Single(File.ReadAllLines(live));
            Assert.EndsWith("[APP ] [WARN ] first  second third ?", line);
        }
        finally
        {
            pathField.SetValue(null, previous);
        }
    }

    [Fact]
    public void LaunchArgumentsFollowTheOptionsKeptInTheRecord()
    {
        using var root = new TestRoot();
        // Reads the options back from the install record each time, so every call reflects the
        // last RecordOptions.
        string Arguments(bool installedHere)
        {
            var (chosen, windowed, doubleSize, lockMouse) = InstallRecord.LoadOptions();
            return MainWindow.BuildLaunchArguments("127.0.0.1", installedHere, chosen, windowed, doubleSize, lockMouse);
        }

        // With nothing recorded only the no-update flag and the world address are passed.
        Assert.Equal("noupd -ip=127.0.0.1", Arguments(installedHere: true));
        InstallRecord.RecordOptions(displayChosen: true, windowed: true, doubleSize: true, lockMouse: true);
        Assert.Equal("noupd -ip=127.0.0.1 window -dsz -lockmouse", Arguments(installedHere: true));
        // Options are passed only when the game was installed here.
        Assert.Equal("noupd -ip=127.0.0.1", Arguments(installedHere: false));
        InstallRecord.RecordOptions(displayChosen: true, windowed: false, doubleSize: true, lockMouse: true);
        // With windowed off, a chosen display gives fullscreen, and the double-size and mouse-lock
        // flags are dropped.
        Assert.Equal("noupd -ip=127.0.0.1 -display Fullscreen", Arguments(installedHere: true));

        // An old record at the root without an install time still counts, and keeps what is recorded.
        File.WriteAllText(root.File(InstallPaths.InstallRecordFileName), "{}");
        InstallRecord.RecordOptions(displayChosen: true, windowed: true, doubleSize: false, lockMouse: false);
        // Only windowed is recorded now, so "window" is the one option added.
        Assert.Equal("noupd -ip=127.0.0.1 window", Arguments(installedHere: true));
    }
}
