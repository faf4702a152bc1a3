using System.Security.Cryptography;
using System.Text;
using Milerex.Launcher.Update;

namespace Milerex.Launcher.Tests;

public sealed class HwaArchiveTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("hwa-test-").FullName;
    private string ArchivePath => Path.Combine(_dir, "game", "data.hwa");

    public void Dispose()
    {
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    /// <summary>Writes a staged file and describes it as an add.</summary>
    private HwaAdd Stage(string path, string content)
    {
        var bytes = Encoding.UTF8.GetBytes(content);
        var staged = Path.Combine(_dir, Guid.NewGuid().ToString("N"));
        File.WriteAllBytes(staged, bytes);
        return new HwaAdd(path, staged, bytes.Length, Convert.ToHexStringLower(SHA256.HashData(bytes)));
    }

    private static HashSet<string> Wanted(params string[] names) => new(names, StringComparer.OrdinalIgnoreCase);

    private HwaCommit Commit(HashSet<string> wanted, params HwaAdd[] adds)
        => HwaArchive.Commit(ArchivePath, wanted, adds, CancellationToken.None, null, null);

    private HwaArchive Open()
    {
        var archive = HwaArchive.TryOpen(ArchivePath, out var unreadable);
        Assert.Null(unreadable);
        return Assert.IsType<HwaArchive>(archive);
    }

    private static void AssertHolds(HwaArchive archive, HwaAdd add)
    {
        var entry = Assert.IsType<HwaEntry>(archive.Find(add.Path));
        Assert.Equal((add.Size, 0u, add.Sha256), (entry.Size, entry.Flags, entry.Sha256));
        Assert.Equal(add.Sha256, archive.HashEntry(entry));
    }

    private void AssertNoTempFile()
        => Assert.Equal(new[] { "data.hwa" }, Directory.GetFiles(Path.GetDirectoryName(ArchivePath)!).Select(Path.GetFileName));

    [Fact]
    public void CommitIntoAMissingArchiveCreatesItAndReadsBack()
    {
        var a = Stage("maps/a.map", "first");
        var b = Stage("b.txt", "second entry");
        int steps = 0;
        long bytes = 0;

        var outcome = HwaArchive.Commit(ArchivePath, Wanted(a.Path, b.Path), [a, b], CancellationToken.None,
            () => steps++, n => bytes += n);

        Assert.Equal(HwaCommit.Rewritten, outcome);
        Assert.Equal((2, a.Size + b.Size), (steps, bytes));
        using var archive = Open();
        Assert.Equal(2, archive.Entries.Count);
        Assert.Null(archive.Find("missing"));
        // HashEntry is read by parallel workers during a scan.
        Parallel.For(0, 8, _ => { AssertHolds(archive, a); AssertHolds(archive, b); });
        AssertNoTempFile();
    }

    [Fact]
    public void AddingOnlyAppendsAndKeepsTheOldEntries()
    {
        var a = Stage("a", "old");
        var b = Stage("b", "new");
        Commit(Wanted("a"), a);
        var before = new FileInfo(ArchivePath).Length;

        Assert.Equal(HwaCommit.Appended, Commit(Wanted("a", "b"), b));

        Assert.True(new FileInfo(ArchivePath).Length > before);
        using var archive = Open();
        AssertHolds(archive, a);
        AssertHolds(archive, b);
    }

    [Fact]
    public void ReplacingOrDroppingWritesAFreshArchive()
    {
        Commit(Wanted("a", "b"), Stage("a", "one"), Stage("b", "two"));
        var replaced = Stage("a", "one, replaced");

        Assert.Equal(HwaCommit.Rewritten, Commit(Wanted("a", "b"), replaced));
        Assert.Equal(HwaCommit.Rewritten, Commit(Wanted("a")));

        using var archive = Open();
        Assert.Equal(new[] { "a" }, archive.Entries.Keys);
        AssertHolds(archive, replaced);
        AssertNoTempFile();
    }

    [Fact]
    public void NamesAreMatchedIgnoringCase()
    {
        Commit(Wanted("Data/Map.bin"), Stage("Data/Map.bin", "v1"));
        var upper = Stage("DATA/MAP.BIN", "v2");

        Commit(Wanted("data/map.bin"), upper);

        using var archive = Open();
        Assert.True(archive.Entries.ContainsKey("data/MAP.bin"));
        Assert.Single(archive.Entries);
        AssertHolds(archive, upper with { Path = "data/map.bin" });
    }

    [Fact]
    public void UnreadableFilesGiveAReasonAndMissingOnesDoNot()
    {
        Assert.Null(HwaArchive.TryOpen(ArchivePath, out var missing));
        Assert.Null(missing);

        Directory.CreateDirectory(Path.GetDirectoryName(ArchivePath)!);
        File.WriteAllText(ArchivePath, "this is not an archive at all");
        Assert.Null(HwaArchive.TryOpen(ArchivePath, out var garbage));
        Assert.False(string.IsNullOrEmpty(garbage));

        File.Delete(ArchivePath);
        Commit(Wanted("a"), Stage("a", "some content"));
        using (var stream = File.OpenWrite(ArchivePath))
            stream.SetLength(stream.Length - 10);
        Assert.Null(HwaArchive.TryOpen(ArchivePath, out var truncated));
        Assert.False(string.IsNullOrEmpty(truncated));
    }

    [Fact]
    public void ACancelledAppendLeavesTheOldArchiveAsItWas()
    {
        var a = Stage("a", "kept");
        Commit(Wanted("a"), a);
        var before = File.ReadAllBytes(ArchivePath);
        using var cts = new CancellationTokenSource();

        Assert.ThrowsAny<OperationCanceledException>(() => HwaArchive.Commit(ArchivePath, Wanted("a", "b", "c"),
            [Stage("b", "bbbb"), Stage("c", "cccc")], cts.Token, cts.Cancel, null));

        Assert.Equal(before, File.ReadAllBytes(ArchivePath));
        AssertNoTempFile();
    }

    [Fact]
    public void AFailedRewriteLeavesTheOldArchiveAndNoTempFile()
    {
        var a = Stage("a", "kept");
        Commit(Wanted("a", "b"), a, Stage("b", "dropped"));
        var broken = Stage("c", "never arrives");
        File.Delete(broken.StagedPath);

        Assert.Throws<FileNotFoundException>(() => Commit(Wanted("a", "c", "d"), Stage("d", "fine"), broken));

        using var archive = Open();
        Assert.Equal(2, archive.Entries.Count);
        AssertHolds(archive, a);
        AssertNoTempFile();
    }
}
