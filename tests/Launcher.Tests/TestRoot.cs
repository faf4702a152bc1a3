using Milerex.Launcher.Logging;

// The launcher keeps its folder in process-wide state (Log.StateDirectory), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Milerex.Launcher.Tests;

/// <summary>A fresh folder standing in for the launcher's own folder while a test runs.</summary>
internal sealed class TestRoot : IDisposable
{
    public TestRoot()
    {
        Path = Directory.CreateTempSubdirectory("launcher-test-").FullName;
        Log.StateDirectory = Path;
    }

    public string Path { get; }

    public string File(string relative) => System.IO.Path.Combine(Path, relative);

    public void Dispose()
    {
        Log.StateDirectory = null;
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}
