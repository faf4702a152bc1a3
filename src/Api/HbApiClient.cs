using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Milerex.Launcher.Update;

namespace Milerex.Launcher.Api;

/// <summary>
/// Thin client for the Milerex WAR V2 world API and update CDN. One instance per profile.
/// </summary>
public sealed class HbApiClient : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    // No data for this long kills the attempt.
    internal static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(30);
    // Once a host's headers fail it is skipped for the rest of the run — straight onto the mirror.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> Unreachable = new(StringComparer.OrdinalIgnoreCase);
    // An unreachable primary must not hold the launcher's self-update behind a long connect
    // timeout; the release falls through to the mirror.
    internal static readonly TimeSpan PrimaryReleaseBudget = TimeSpan.FromSeconds(3);

    private readonly HttpClient _http;
    private readonly HttpClient _downloads;

    public HbApiClient(HbEnvironment environment)
    {
        Environment = environment;
        // The trailing slash keeps the last segment of BaseAddress when relative paths are
        // resolved against it.
        _http = new HttpClient
        {
            BaseAddress = new Uri(environment.BaseAddress.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(10)
        };
        // Timeout governs headers only; a body on a slow line could never finish inside it.
        _downloads = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
    }

    public HbEnvironment Environment { get; }

    public Task<ContentFeed?> GetPatchNotesAsync(CancellationToken ct = default) =>
        GetAsync<ContentFeed>("/api/world/content/patch_notes", ct);

    /// <summary>The per-file catalogue the launcher restores from on every start.</summary>
    public Task<PatchManifest?> GetPatchManifestAsync(CancellationToken ct = default) =>
        GetAsync<PatchManifest>("/api/launcher/patch_manifest", ct);

    /// <summary>
    /// Primary first, then the mirror; the file must match the manifest's hash.
    /// </summary>
    public async Task<bool> DownloadPatchFileAsync(
        PatchFile file, string version, string destination, CancellationToken ct = default)
    {
        // The expected hash rides in the query, so a file whose content changes gets a new URL and
        // no cache can serve the old bytes for it.
        var relative = "/" + EncodePath(file.Path) + "?h=" + file.Sha256;
        return await DownloadAsync(
            Environment.PayloadBase, Environment.PayloadMirror, relative,
            destination, file.Sha256, file.Path, file.Size, ct);
    }

    // A single-host deployment (the local dev site) has nothing to skip to.
    private static bool TryPrimary(string primary, string mirror) =>
        primary == mirror || !Unreachable.ContainsKey(new Uri(primary).Authority);

    private void MarkUnreachable(string primary)
    {
        // TryAdd succeeds once per authority, so the warning is logged once per host per run even
        // when parallel downloads fail together.
        if (Unreachable.TryAdd(new Uri(primary).Authority, true))
            Logging.Log.Warn(Environment, "download host unreachable, using the mirror for the rest of this run");
    }

    // BaseAddress is immutable after construction, so the mirror is a second URL, not a second client.
    private async Task<bool> DownloadAsync(
        string primary, string mirror, string relative,
        string destination, string expectedSha256, string label, long size, CancellationToken ct,
        IProgress<(long Done, long Total)>? progress = null)
    {
        // A host that cannot answer at all is given up on first: retrying the dead host cost every restore.
        if (TryPrimary(primary, mirror))
        {
            var fetch = await DownloadVerifiedAsync(primary + relative, destination, expectedSha256, label, size, ct, progress);
            // Only HostFailed sends the file to the mirror. A 4xx, an oversize body or a hash
            // mismatch is returned as it stands. A single-host setup returns whatever it got.
            if (fetch != Fetch.HostFailed || primary == mirror)
                return fetch == Fetch.Ok;
            MarkUnreachable(primary);
        }
        return await DownloadVerifiedAsync(mirror + relative, destination, expectedSha256, label, size, ct, progress) == Fetch.Ok;
    }

    // DNS, refused or timed-out connection, reset mid-body. A 403/404 is Failed rather than
    // HostFailed: the host answered.
    private static bool IsHostFailure(Exception ex) =>
        ex is HttpRequestException or HttpIOException;

    private enum Fetch { Ok, Failed, HostFailed }

    // The bytes must hash to the expected value before a caller may use them.
    private async Task<Fetch> DownloadVerifiedAsync(
        string url, string destination, string expectedSha256, string label, long size,
        CancellationToken ct,
        IProgress<(long Done, long Total)>? progress = null)
    {
        // The window is re-armed at most once a second; re-arming on every read would cost more than the transfer.
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The stall window starts before the request, so slow headers count against the same 30 s
        // as a silent body.
        stall.CancelAfter(StallTimeout);
        var token = stall.Token;

        var kept = false;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            using var response = await _downloads.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, token);
            if (!response.IsSuccessStatusCode)
            {
                // A server error counts as a host failure, so it goes straight to the mirror.
                Logging.Log.Error(Environment, $"download failed HTTP {(int)response.StatusCode}: {label}");
                // 5xx means the host is up but not serving, which is treated like a dead host. Any
                // other non-success status means the host answered, so the file fails without
                // trying the mirror.
                return response.StatusCode is >= HttpStatusCode.InternalServerError
                    ? Fetch.HostFailed : Fetch.Failed;
            }

            var cap = SizeCap(size);
            var declared = response.Content.Headers.ContentLength;
            // With no Content-Length, declared is null and the lifted comparison is false. Such a
            // body is only policed by the running count below.
            if (declared > cap)
            {
                Logging.Log.Error(Environment, "download larger than expected, refused: " + label);
                return Fetch.Failed;
            }

            var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(64 * 1024);
            try
            {
                await using var source = await response.Content.ReadAsStreamAsync(token);
                await using var target = new FileStream(
                    destination, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
                using var hash = System.Security.Cryptography.IncrementalHash
                    .CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);

                // Progress uses the server's length when given, otherwise the manifest size, so
                // Total may differ from the bytes finally written.
                var total = declared ?? size;
                var done = 0L;
                var lastBeat = System.Diagnostics.Stopwatch.GetTimestamp();
                int read;
                while ((read = await source.ReadAsync(buffer, token)) > 0)
                {
                    done += read;
                    // Counted before writing, so no byte past the cap ever reaches the file.
                    if (done > cap)
                    {
                        Logging.Log.Error(Environment, "download larger than expected, abandoned: " + label);
                        return Fetch.Failed;
                    }
                    hash.AppendData(buffer, 0, read);
                    await target.WriteAsync(buffer.AsMemory(0, read), token);
                    progress?.Report((done, total));
                    var now = System.Diagnostics.Stopwatch.GetTimestamp();
                    // Re-arming pushes the deadline 30 s past the latest read, so only a full 30 s
                    // without data cancels.
                    if (System.Diagnostics.Stopwatch.GetElapsedTime(lastBeat, now) >= TimeSpan.FromSeconds(1))
                    {
                        stall.CancelAfter(StallTimeout);
                        lastBeat = now;
                    }
                }

                // The hash is produced in lowercase hex; the ignore-case compare also accepts an
                // uppercase manifest value.
                if (!string.Equals(Convert.ToHexStringLower(hash.GetHashAndReset()),
                        expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    Logging.Log.Error(Environment, "hash mismatch, discarded: " + label);
                    return Fetch.Failed;
                }
            }
            finally
            {
                // The using declarations in the try block are disposed before this finally runs,
                // so the rented buffer is no longer read or written when it goes back to the pool.
                System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
            }

            Logging.Log.Info(Environment, $"downloaded {label} ({Sizes.Format(size)})");
            // Set only after the hash matched. Every earlier return or throw leaves kept false,
            // and the partial file is deleted.
            kept = true;
            return Fetch.Ok;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;   // the user's stop reads as cancelled, not as a dead host
        }
        catch (OperationCanceledException)
        {
            // Reached when only the stall token fired: headers or body went quiet for the whole
            // window.
            Logging.Log.Error(Environment, $"download stalled, no data for {StallTimeout.TotalSeconds:0} s: {label}");
            return Fetch.HostFailed;
        }
        catch (Exception ex)
        {
            Logging.Log.Exception(Environment, "download " + label, ex);
            // Connection, DNS and mid-body IO failures go to the mirror. Anything else, such as a
            // local disk error, would fail there too.
            return IsHostFailure(ex) ? Fetch.HostFailed : Fetch.Failed;
        }
        finally
        {
            if (!kept)
                TryDeletePartial(destination);
        }
    }

    // A quarter over the expected size, at least 4 MB more: far above any honest transfer and far
    // below what a caller could waste.
    private static long SizeCap(long size) =>
        size + Math.Max(4L << 20, size / 4);

    // A temp dir disappears with the attempt, but the GameData one outlives it and collides with the
    // installer's work.
    private static void TryDeletePartial(string path)
    {
        // A file already gone, locked or denied is left as is; deletion never throws out of a
        // download.
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Reads the published launcher release, the primary host first under a short budget, then the mirror.
    /// </summary>
    public async Task<LauncherRelease?> GetLauncherReleaseAsync(CancellationToken ct = default)
    {
        // A cache buster, so a stale copy is not served.
        var relative = "/launcher.json?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var primary = Environment.LauncherBase;
        var mirror = Environment.LauncherMirror;
        if (TryPrimary(primary, mirror))
        {
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Only where a mirror exists to fall to: cutting off a single host would waste its one file.
            if (primary != mirror)
                budget.CancelAfter(PrimaryReleaseBudget);
            // The budget token bounds the primary attempt; ct alone tells the callee whether the
            // stop came from the user.
            var (release, conclusive) = await ReadLauncherReleaseAsync(primary + relative, budget.Token, ct);
            if (conclusive || primary == mirror)
                return release;
            MarkUnreachable(primary);
        }
        // The mirror runs under the caller's token only, with no budget, as the last source.
        return (await ReadLauncherReleaseAsync(mirror + relative, ct, ct)).Release;
    }

    // The bool is "the host answered conclusively": a 404, an unreadable document. Server errors,
    // timeouts and connection failures are inconclusive and send the caller to the mirror.
    // The caller's ct has no budget, so a user cancel still reads as Cancelled.
    private async Task<(LauncherRelease? Release, bool Conclusive)> ReadLauncherReleaseAsync(
        string url, CancellationToken token, CancellationToken ct)
    {
        try
        {
            using var response = await _downloads.GetAsync(url, token);
            if (!response.IsSuccessStatusCode)
            {
                Logging.Log.Warn(Environment, $"launcher release unavailable: HTTP {(int)response.StatusCode}");
                // 4xx is conclusive and stays on the primary's answer; 5xx is not and moves to the
                // mirror.
                return (null, response.StatusCode < HttpStatusCode.InternalServerError);
            }
            // A JSON body of null yields a null release that still counts as conclusive.
            return (await response.Content.ReadFromJsonAsync<LauncherRelease>(JsonOptions, token), true);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The user's stop propagates as cancellation.
            throw;
        }
        catch (OperationCanceledException)
        {
            // Our own budget ran out; a dead host reads as a dead host, not as cancellation.
            Logging.Log.Warn(Environment, "launcher release: no answer in time");
            return (null, false);
        }
        catch (Exception ex)
        {
            Logging.Log.Warn(Environment, "launcher release unreadable: " + ex.GetType().Name);
            // A malformed document is conclusive because the host answered; transport failures are
            // not.
            return (null, !IsHostFailure(ex));
        }
    }

    /// <summary>The stable copy's binary, the version declaration's <c>file</c>, verified before it may replace the loader.</summary>
    public Task<bool> DownloadLauncherAsync(
        LauncherRelease release, string destination,
        IProgress<(long Done, long Total)>? progress = null, CancellationToken ct = default) =>
        DownloadAsync(Environment.LauncherBase, Environment.LauncherMirror, "/" + EncodePath(release.File) + "?h=" + release.Sha256,
            destination, release.Sha256, release.File, release.Size, ct, progress);

    /// <summary>
    /// Each segment is escaped but the slashes are kept. Example: "a b/c.pak" becomes
    /// "a%20b/c.pak".
    /// </summary>
    private static string EncodePath(string path) =>
        string.Join('/', path.Split('/').Select(Uri.EscapeDataString));

    /// <summary>
    /// With the leading slash kept, the request would resolve against the host root and drop any
    /// path in BaseAddress.
    /// </summary>
    private static string Relative(string path) => path.TrimStart('/');

    private async Task<T?> GetAsync<T>(string path, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Relative(path));
        using var response = await _http.SendAsync(request, ct);
        await ThrowIfFailedAsync(response, ct);
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct);
    }

    private static async Task ThrowIfFailedAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;

        var message = $"HTTP {(int)response.StatusCode}";
        try
        {
            // Only a JSON object with a non-blank "error" string replaces the status text.
            var error = await response.Content.ReadFromJsonAsync<Dictionary<string, string>>(JsonOptions, ct);
            if (error is not null && error.TryGetValue("error", out var detail) && !string.IsNullOrWhiteSpace(detail))
                message = detail;
        }
        catch
        {
            // Non-JSON error body; keep the status code message.
        }

        // Thrown for every non-success status, so GetAsync never returns a value for a failed
        // request.
        throw new ApiException(response.StatusCode, message);
    }

    public void Dispose()
    {
        // Both clients are owned by this instance and go with it.
        _http.Dispose();
        _downloads.Dispose();
    }
}
