// Stand-in for the game's site and update server (not part of the launcher): a small HTTP server
// on 127.0.0.1 serving the patch notes, the patch manifest, the client's files and the launcher
// release from a data folder. Layout of the data folder:
//   patch_notes.json          served as it is
//   version.txt               the client version the manifest announces
//   client/                   the client; a top-level folder named *.hwa stands for that archive
//   launcher/Launcher.exe     optional: a published launcher build, and
//   launcher/version.txt      its version, e.g. 1.0.1 or 1.0.1:7+42
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Milerex.Stubs.Server;

public sealed class SiteServer : IDisposable
{
    private const string LauncherFile = "Launcher.exe";
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private HttpListener? _listener;
    private string _data = "";

    private string Client => Path.Combine(_data, "client");
    private string LauncherDir => Path.Combine(_data, "launcher");

    /// <summary>Serves <paramref name="dataDir"/> on 127.0.0.1 (a free port when 0); returns the base address.</summary>
    public string Start(string dataDir, int port = 0)
    {
        _data = Path.GetFullPath(dataDir);
        for (var attempt = 0; ; attempt++)
        {
            var chosen = port != 0 ? port : FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{chosen}/");
            try { listener.Start(); }
            catch (HttpListenerException) when (port == 0 && attempt < 10)
            {
                listener.Close();   // the free port was taken meanwhile: pick another
                continue;
            }
            _listener = listener;
            _ = Task.Run(AcceptLoop);
            return $"http://127.0.0.1:{chosen}";
        }
    }

    /// <summary>A loopback port nothing listens on at the moment.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task AcceptLoop()
    {
        while (_listener is { IsListening: true } listener)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var path = context.Request.Url!.AbsolutePath;
            var (status, body, type) = context.Request.HttpMethod != "GET" ? (405, null, null) : Route(path);
            response.StatusCode = status;
            body ??= JsonSerializer.SerializeToUtf8Bytes(new { error = status == 404 ? "not found" : "not allowed" });
            response.ContentType = type ?? "application/json";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body);
            Console.WriteLine($"{status} {context.Request.HttpMethod} {context.Request.Url.PathAndQuery}");
        }
        catch (ObjectDisposedException) { return; }   // HttpListener answered it itself (a 411, say)
        catch (Exception ex)
        {
            Console.Error.WriteLine("request failed: " + ex.Message);
            try { response.StatusCode = 500; } catch (InvalidOperationException) { }
        }
        finally
        {
            try { response.Close(); } catch (Exception) { }
        }
    }

    private (int Status, byte[]? Body, string? Type) Route(string path)
    {
        const string files = "/updater_content/files/", launcher = "/updater_content/launcher/";
        if (path == "/api/world/content/patch_notes")
            return Found(Path.Combine(_data, "patch_notes.json"), "application/json");
        if (path == "/api/launcher/patch_manifest")
            return Directory.Exists(Client) ? (200, JsonSerializer.SerializeToUtf8Bytes(Manifest(), Json), "application/json") : (404, null, null);
        if (path == launcher + "launcher.json")
            return Release() is { } release ? (200, JsonSerializer.SerializeToUtf8Bytes(release, Json), "application/json") : (404, null, null);
        if (path == launcher + LauncherFile)
            return Found(Path.Combine(LauncherDir, LauncherFile), "application/octet-stream");
        if (path.StartsWith(files, StringComparison.Ordinal) && Segments(path[files.Length..]) is { } segments)
        {
            // The loose file first, else the entry of that name inside an *.hwa folder.
            var loose = Path.Combine([Client, .. segments]);
            if (File.Exists(loose))
                return Found(loose, "application/octet-stream");
            foreach (var archive in Archives())
                if (File.Exists(Path.Combine([archive, .. segments])))
                    return Found(Path.Combine([archive, .. segments]), "application/octet-stream");
        }
        return (404, null, null);
    }

    private static (int, byte[]?, string?) Found(string file, string type) =>
        File.Exists(file) ? (200, File.ReadAllBytes(file), type) : (404, null, null);

    // Plain segments only: nothing that could climb out of the data folder.
    private static string[]? Segments(string escaped)
    {
        var segments = escaped.Split('/').Select(Uri.UnescapeDataString).ToArray();
        return segments.All(s => s.Length > 0 && s != "." && s != ".." && s.IndexOfAny(['/', '\\', ':', '\0']) < 0)
            ? segments : null;
    }

    private IEnumerable<string> Archives() =>
        Directory.Exists(Client)
            ? Directory.EnumerateDirectories(Client).Where(d => d.EndsWith(".hwa", StringComparison.OrdinalIgnoreCase)).Order(StringComparer.Ordinal)
            : [];

    private object Manifest()
    {
        var list = new List<object>();
        foreach (var file in Directory.EnumerateFiles(Client, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var relative = Path.GetRelativePath(Client, file).Replace(Path.DirectorySeparatorChar, '/');
            var slash = relative.IndexOf('/');
            var top = slash < 0 ? null : relative[..slash];
            var archive = top is not null && top.EndsWith(".hwa", StringComparison.OrdinalIgnoreCase) ? top : null;
            list.Add(new PatchEntry(archive is null ? relative : relative[(slash + 1)..], new FileInfo(file).Length, Sha256(file), archive));
        }
        return new
        {
            schema = 1,
            channel = "prod",
            version = ReadVersion(Path.Combine(_data, "version.txt")) ?? "1.0.0",
            generated = Now(),
            files = list,
        };
    }

    private object? Release()
    {
        var binary = Path.Combine(LauncherDir, LauncherFile);
        var full = ReadVersion(Path.Combine(LauncherDir, "version.txt"));
        if (!File.Exists(binary) || full is null)
            return null;
        // The core is the version up to any prerelease or build identity: "1.0.1:7+42" -> "1.0.1".
        var core = full.Split(':', '-', '+')[0];
        return new
        {
            schema = 1,
            version = core,
            release = full == core ? "" : full,
            file = LauncherFile,
            size = new FileInfo(binary).Length,
            sha256 = Sha256(binary),
            published = File.GetLastWriteTimeUtc(binary).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
        };
    }

    private static string? ReadVersion(string file) =>
        File.Exists(file) && File.ReadAllText(file).Trim() is { Length: > 0 } text ? text : null;

    private static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

    private static string Sha256(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    private sealed record PatchEntry(
        [property: JsonPropertyName("path")] string Path,
        [property: JsonPropertyName("size")] long Size,
        [property: JsonPropertyName("sha256")] string Sha256,
        [property: JsonPropertyName("archive")] string? Archive);

    public void Dispose()
    {
        var listener = Interlocked.Exchange(ref _listener, null);
        listener?.Close();
    }
}
