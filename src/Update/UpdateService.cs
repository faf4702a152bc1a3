using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Milerex.Launcher.Api;
using Milerex.Launcher.Logging;

namespace Milerex.Launcher.Update
{
    /// <summary>
    /// Reads and validates the manifest, verifies what is on disk, stages downloads and installs
    /// them. Progress is coalesced so the UI is not flooded by long scans.
    /// </summary>
    public sealed class UpdateService
    {
        private readonly HbApiClient _api;
        private const int MaxConcurrentDownloads = 12;
        private const int DownloadRetries = 3;

        public UpdateService(HbApiClient api) => _api = api;

        public async Task<UpdatePlan> CheckAsync(IProgress<UpdateProgress>? progress, CancellationToken ct)
        {
            var env = _api.Environment;
            // Wrapping a null progress still yields a non-null Coalescing, whose Report returns at
            // once, so the null-conditional calls below always call it.
            progress = new Coalescing(progress);
            progress?.Report(new UpdateProgress("Checking for updates", 0, 0));

            var manifest = await TryFetchManifestAsync(ct).ConfigureAwait(false);
            if (manifest is null)
                return Unavailable(env);

            Log.Info(env, $"manifest {manifest.Version}, {manifest.Files.Length} files");

            var installed = Installer.IsInstalledHere() && File.Exists(InstallPaths.GameExecutable(env));
            var scan = await ScanAsync(env, manifest, progress, ct).ConfigureAwait(false);

            // A missing executable or foreign install outranks the scan, so even a complete scan
            // reports NotInstalled. Loose copies alone, with nothing to download, still make an
            // update available.
            var state = !installed ? ClientState.NotInstalled
                : scan.FilesToDownload > 0 || scan.Superseded.Count > 0 ? ClientState.UpdateAvailable
                : ClientState.UpToDate;

            Log.Info(env, $"scan: {scan.Missing.Count} missing, {scan.Changed.Count} changed"
                + (scan.Superseded.Count > 0 ? $", {scan.Superseded.Count} loose copies to remove" : "")
                + $" -> {state}");
            return new UpdatePlan
            {
                Environment = env,
                Manifest = manifest,
                State = state,
                Missing = scan.Missing,
                Changed = scan.Changed,
                Superseded = scan.Superseded,
            };
        }

        /// <summary>
        /// The manifest, or <see langword="null"/> when it cannot be had or has nothing usable in
        /// it.
        /// </summary>
        public async Task<PatchManifest?> TryFetchManifestAsync(CancellationToken ct)
        {
            var env = _api.Environment;
            try
            {
                var manifest = await _api.GetPatchManifestAsync(ct).ConfigureAwait(false);
                var problem = Validate(manifest, env);
                // A null manifest is rejected by Validate first, so the extra null test only
                // narrows the type for the compiler. The problem text is always set whenever this
                // branch logs.
                if (problem is not null || manifest is null)
                {
                    Log.Error(env, "patch manifest rejected: " + problem);
                    return null;
                }
                return manifest;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (ApiException ex)
            {
                Log.Error(env, "patch manifest unavailable: " + ex.Message);
                return null;
            }
            catch (Exception ex)
            {
                Log.Exception(env, "patch manifest fetch", ex, false);
                return null;
            }
        }

        private static UpdatePlan Unavailable(HbEnvironment environment) => new()
        {
            Environment = environment,
            Manifest = new PatchManifest(),
            State = ClientState.Unavailable,
        };

        /// <summary>
        /// The directory name an update is staged under: the release version's path segment, or
        /// the manifest version as it stands when it does not parse.
        /// </summary>
        internal static string StagingSegment(string manifestVersion) =>
            ReleaseVersion.TryParse(manifestVersion)?.PathSegment ?? manifestVersion;

        private static string? Validate(PatchManifest manifest, HbEnvironment environment)
        {
            if (manifest is null) return "empty response";
            if (manifest.Schema != PatchManifest.CurrentSchema)
                return $"schema {manifest.Schema}, this launcher understands {PatchManifest.CurrentSchema}";
            if (string.IsNullOrWhiteSpace(manifest.Version)) return "no version";
            var releaseVersion = ReleaseVersion.TryParse(manifest.Version);
            if (releaseVersion is null)
                return $"version is not in the versioning standard's form: '{manifest.Version}'";
            // The staging directory is named from this segment, so a segment that is not a safe
            // path segment is refused before any directory is created from it.
            if (!InstallPaths.IsSafePathSegment(releaseVersion.PathSegment))
                return $"version is not a safe path segment: '{manifest.Version}'";
            if (!string.Equals(manifest.Channel, environment.Channel, StringComparison.OrdinalIgnoreCase))
                return $"channel '{manifest.Channel}', expected '{environment.Channel}'";
            if (manifest.Files.Length == 0) return "no files";
            foreach (var file in manifest.Files)
            {
                if (InstallPaths.ResolveInsideClient(environment, file.Path) is null)
                    return "path escapes the client directory or is launcher-owned: '" + file.Path + "'";
                if (file.Size < 0) return "negative size for '" + file.Path + "'";
                // The hash must be exactly 64 hex digits, the length of a SHA-256 digest in hex.
                // Either case is accepted because every comparison later ignores case.
                if (file.Sha256.Length != 64 || !file.Sha256.All(Uri.IsHexDigit))
                    return "malformed hash for '" + file.Path + "'";
            }
            return ValidateArchives(manifest, environment);
        }

        private static string? ValidateArchives(PatchManifest manifest, HbEnvironment environment)
        {
            HashSet<string>? allPaths = null;
            var delivered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in manifest.Files)
            {
                if (file.Archive is null) continue;
                if (!file.Archive.EndsWith(".hwa", StringComparison.OrdinalIgnoreCase)
                    || InstallPaths.ResolveInsideClient(environment, file.Archive) is null)
                    return "archive is not an .hwa inside the client directory, or is launcher-owned: '" + file.Archive + "'";
                // The set of all manifest paths is built once, lazily, and only when some file
                // names an archive. A manifest with no archived files never pays for it.
                allPaths ??= new HashSet<string>(manifest.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
                if (allPaths.Contains(file.Archive))
                    return "'" + file.Archive + "' is both an archive and a file in the manifest";
                // An archive entry stores its path length in 16 bits, so a path whose UTF-8 form
                // exceeds 65535 bytes cannot be written. The limit counts bytes, not characters:
                // 30000 three-byte characters come to 90000 bytes and are rejected.
                if (Encoding.UTF8.GetByteCount(file.Path) > ushort.MaxValue)
                    return "path too long for an archive entry: '" + file.Path + "'";
                // The key joins archive and path with '|', compared case-insensitively. "a.hwa"
                // with "X/y" and "A.HWA" with "x/Y" collide and reject the manifest.
                if (!delivered.Add(file.Archive + "|" + file.Path))
                    return $"'{file.Path}' is listed twice for '{file.Archive}' (or differs only in case)";
            }
            return null;
        }

        private static Task<ScanResult> ScanAsync(HbEnvironment environment, PatchManifest manifest,
            IProgress<UpdateProgress>? progress, CancellationToken ct)
            => ScanFilesAsync(environment, manifest, progress, rehashArchived: false, ct);

        /// <param name="rehashArchived">
        /// Re-hashes archived content instead of trusting the digest the archive records for it.
        /// Used only before launch.
        /// </param>
        private static async Task<ScanResult> ScanFilesAsync(HbEnvironment environment, PatchManifest manifest,
            IProgress<UpdateProgress>? progress, bool rehashArchived, CancellationToken ct)
        {
            var result = new ScanResult();
            if (!Directory.Exists(InstallPaths.ClientDirectory(environment)))
            {
                result.Missing.AddRange(manifest.Files);
                return result;
            }

            // Progress is measured in bytes, so a large file advances the bar more than many small
            // ones.
            long total = manifest.Files.Sum(f => f.Size);
            long done = 0;
            var gate = new object();

            await Task.Run(() =>
            {
                // The archives are opened once for the whole scan and shared read-only by the
                // parallel workers. The finally block disposes them even when the scan is
                // cancelled.
                var archives = OpenArchives(environment, manifest.Files);
                try
                {
                    var isLooseInstall = LooseInstalls(InstallRecord.Load(), environment.Id);
                    // Half the cores are used, at least one, which leaves room for the UI while
                    // hashing.
                    Parallel.ForEach(manifest.Files, new ParallelOptions
                    {
                        MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2),
                        CancellationToken = ct,
                    }, file =>
                    {
                        var local = InstallPaths.ResolveInsideClient(environment, file.Path);
                        // A path that does not resolve was already rejected by Validate. It is
                        // skipped here rather than counted, so it is neither missing nor changed.
                        if (local is null) return;
                        bool missing, changed;
                        bool superseded = false;
                        if (file.Archive is not null)
                        {
                            var archive = archives.GetValueOrDefault(file.Archive);
                            var actual = archive?.Find(file.Path);
                            missing = actual is null;
                            // With no usable archive, actual is null and the file counts as
                            // missing rather than changed, so it is fetched again.
                            changed = actual is not null && !EntryMatches(archive!, actual, file, rehashArchived);
                            // A loose copy is only a leftover of a release this launcher installed.
                            // Anything else in the folder is the player's data (characters,
                            // configs, screenshots) - never touched.
                            superseded = !missing && !changed && isLooseInstall(file.Path) && File.Exists(local);
                        }
                        else
                        {
                            var info = new FileInfo(local);
                            missing = !info.Exists;
                            // The size is compared first, so a file of the wrong length is flagged
                            // without being hashed.
                            changed = !missing && (info.Length != file.Size || !string.Equals(HashFile(local), file.Sha256, StringComparison.OrdinalIgnoreCase));
                        }
                        if (missing || changed || superseded)
                        {
                            // Order within a list does not matter; UI descriptions depend only on the counts.
                            lock (gate)
                            {
                                // The categories exclude one another, missing before changed
                                // before superseded, so each file lands in one list only.
                                if (missing) result.Missing.Add(file);
                                else if (changed) result.Changed.Add(file);
                                else result.Superseded.Add(file);
                            }
                        }
                        progress?.Report(new UpdateProgress("Verifying game files", Interlocked.Add(ref done, file.Size), total));
                    });
                }
                finally { DisposeAll(archives); }
            }, ct).ConfigureAwait(false);

            return result;
        }

        /// <summary>
        /// An archive entry matches when it is unflagged and its size and recorded digest agree
        /// with the manifest; with <paramref name="rehash"/> its content is hashed as well.
        /// </summary>
        private static bool EntryMatches(HwaArchive archive, HwaEntry entry, PatchFile file, bool rehash)
            => entry.Flags == 0
                && entry.Size == file.Size
                && string.Equals(entry.Sha256, file.Sha256, StringComparison.OrdinalIgnoreCase)
                && (!rehash || string.Equals(archive.HashEntry(entry), file.Sha256, StringComparison.OrdinalIgnoreCase));

        private static Dictionary<string, HwaArchive?> OpenArchives(HbEnvironment environment, IEnumerable<PatchFile> files)
        {
            var archives = new Dictionary<string, HwaArchive?>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (var name in files.Select(f => f.Archive).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    var local = InstallPaths.ResolveInsideClient(environment, name);
                    HwaArchive? archive = null;
                    if (local is not null)
                    {
                        archive = HwaArchive.TryOpen(local, out var unreadable);
                        // A missing or unreadable archive is always repairable - its files fall
                        // through to re-download. Say why, rather than repairing silently.
                        if (unreadable is not null)
                            Log.Warn(environment, $"{name} cannot be used ({unreadable}), its files will be fetched again");
                    }
                    archives[name] = archive;
                }
                return archives;
            }
            catch
            {
                DisposeAll(archives);
                throw;
            }
        }

        private static void DisposeAll(Dictionary<string, HwaArchive?> archives)
        {
            foreach (var archive in archives.Values)
                archive?.Dispose();
        }

        /// <summary>
        /// Whether a path on disk is a launcher install this installation is responsible for - the
        /// only files the launcher may clean up after. Everything else in the folder is the
        /// player's own data.
        /// </summary>
        private static Func<string, bool> LooseInstalls(InstallRecord record, string environmentId)
        {
            if (!record.Channels.TryGetValue(environmentId, out var channelRecord)
                || channelRecord.Version.Length == 0)
                return _ => false;
            // Installs recorded before loose tracking existed count every copy as one of ours.
            if (channelRecord.Loose is null) return _ => true;
            var recorded = new HashSet<string>(channelRecord.Loose, StringComparer.OrdinalIgnoreCase);
            // The method group binds Contains on the set, so the returned predicate keeps using
            // the set it was built from even if the record changes later.
            return recorded.Contains;
        }

        /// <summary>
        /// SHA-256 of a file as lower-case hex, streamed through a pooled 1 MiB buffer.
        /// </summary>
        internal static string HashFile(string path)
        {
            // The rented array may be larger than 1 MiB, which is harmless because reads use the
            // whole rented length.
            var buffer = ArrayPool<byte>.Shared.Rent(1024 * 1024);
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    hash.AppendData(buffer, 0, read);
                // The lower-case hex matches the manifest digests, and the comparisons ignore case
                // in any event.
                return Convert.ToHexStringLower(hash.GetHashAndReset());
            }
            finally { ArrayPool<byte>.Shared.Return(buffer); }
        }

        /// <returns><see langword="true"/> when the staged files are installed and verified.</returns>
        public async Task<bool> ApplyAsync(UpdatePlan plan, IProgress<UpdateProgress>? progress, CancellationToken ct)
        {
            var environment = plan.Environment;
            progress = new Coalescing(progress);
            var staging = InstallPaths.StagingDirectory(environment, StagingSegment(plan.Manifest.Version));
            Log.Info(environment, $"applying {plan.Manifest.Version}: {plan.FilesToDownload} file(s), {Sizes.Format(plan.BytesToDownload)}");

            // Staging is kept only while downloads are in flight. If the download is aborted or
            // partly fails, what arrived survives for reuse by the next attempt. Any other exit
            // clears the staging directory in the finally block.
            bool keepStaging = false;
            try
            {
                // Other versions' staging is removed before this one is created. The staging for
                // this same version is kept, so its intact files can be reused.
                ClearOtherStaging(environment, staging);
                Directory.CreateDirectory(staging);
                Directory.CreateDirectory(InstallPaths.ClientDirectory(environment));
                keepStaging = true;
                var staged = await DownloadAsync(plan, staging, progress, ct).ConfigureAwait(false);
                if (staged is null)
                    return false; // aborted, or some files failed after retries
                // From here on staging is disposable: once the download has finished, every
                // failure or success path deletes it.
                keepStaging = false;

                // Staged files are verified by hash before anything touches the client directory,
                // so a bad download never replaces a good installed file.
                if (!await VerifyAsync(environment, staged, f => f.StagedPath, "downloaded", archived: false, progress, ct).ConfigureAwait(false))
                {
                    // Never install something that does not match the manifest.
                    Log.Error(environment, "downloaded files failed verification, nothing installed");
                    return false;
                }

                progress?.Report(new UpdateProgress("Installing", 0, staged.Count));
                await InstallStagedAsync(environment, plan.Manifest, staged, progress, ct).ConfigureAwait(false);

                // Archived files are checked by reading them back out of the archive, because the
                // install moved them in and no loose copy remains.
                if (!await VerifyAsync(environment, staged, f => f.FinalPath, "installed", archived: true, progress, ct).ConfigureAwait(false))
                {
                    // Do not record the version: the next check will detect the difference and repair.
                    Log.Error(environment, "installed files failed verification - version NOT recorded, the next check will repair");
                    return false;
                }

                // Superseded copies are removed only after the installed result verified, so a
                // loose copy is never deleted while its archive copy is still in doubt.
                var stuck = await RemoveSupersededAsync(plan, staged, ct).ConfigureAwait(false);
                // The loose set is read from the record before RecordVersion rewrites it, so
                // tidying judges ownership by the previous release's record.
                var isLooseInstall = LooseInstalls(InstallRecord.Load(), environment.Id);
                // Loose files this release leaves on disk. `stuck` copies could not be removed and
                // are still on disk, so they stay on the record.
                InstallRecord.RecordVersion(environment.Id, plan.Manifest.Version, LooseRecord(plan.Manifest, stuck));
                Log.Info(environment, "applied " + plan.Manifest.Version);
                // Best-effort cleanup after the new release is verified and recorded, so a failure
                // here never fails the update.
                InstallTidy.RemoveRetiredFiles(environment, plan.Manifest, isLooseInstall);
                return true;
            }
            catch (OperationCanceledException)
            {
                Log.Info(environment, "update cancelled");
                return false;
            }
            catch (Exception ex)
            {
                // A non-cancellation failure may leave staged files in an unknown state, so
                // staging is discarded rather than reused.
                keepStaging = false;
                Log.Exception(environment, "update failed", ex, true);
                return false;
            }
            finally
            {
                if (!keepStaging)
                {
                    // Best-effort: a failure only leaves the staging directory behind.
                    try { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
                    catch (Exception ex) { Log.Warn(environment, "could not clear staging: " + ex.GetType().Name); }
                }
            }
        }

        /// <summary>
        /// Drops leftovers of previous (possibly interrupted) updates.
        /// </summary>
        private static void ClearOtherStaging(HbEnvironment environment, string keep)
        {
            var root = Path.Combine(InstallPaths.StagingRoot, environment.Id);
            if (!Directory.Exists(root)) return;
            try
            {
                foreach (var entry in Directory.EnumerateFileSystemEntries(root))
                {
                    // Comparing the whole path ignores case, so the current version's staging
                    // survives however its casing differs.
                    if (string.Equals(entry, keep, StringComparison.OrdinalIgnoreCase)) continue;
                    if (Directory.Exists(entry)) Directory.Delete(entry, recursive: true);
                    else File.Delete(entry);
                }
            }
            catch (Exception ex)
            {
                Log.Warn(environment, "could not clear old staging: " + ex.GetType().Name);
            }
        }

        /// <returns>Staged files, or <see langword="null"/> when any file could not be downloaded.</returns>
        private async Task<List<StagedFile>?> DownloadAsync(UpdatePlan plan, string staging, IProgress<UpdateProgress>? progress, CancellationToken ct)
        {
            var environment = plan.Environment;
            var pending = plan.ToDownload.ToList();
            var staged = new List<StagedFile>(pending.Count);
            long total = plan.BytesToDownload;
            long done = 0;
            var gate = new object();
            bool failed = false;
            int reused = 0;

            using var throttle = new SemaphoreSlim(MaxConcurrentDownloads);
            async Task One(PatchFile file)
            {
                await throttle.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    // After one file fails, queued files return without downloading. A file
                    // already in progress still stops its retries through batchFailed.
                    if (failed) return;
                    var local = InstallPaths.ResolveInsideClient(environment, file.Path);
                    var archivePath = file.Archive is null ? null : InstallPaths.ResolveInsideClient(environment, file.Archive);
                    if (local is null || (file.Archive is not null && archivePath is null))
                    {
                        // A manifest path that escapes the client directory is never written.
                        Log.Error(environment, "refusing path outside the client: " + file.Path);
                        // Setting failed to true is never undone, so a race between writers can
                        // only set it and never loses a failure.
                        failed = true;
                        return;
                    }
                    // Manifest paths use '/', which is turned into the platform separator so
                    // staging mirrors the client layout.
                    var stagedPath = Path.Combine(staging, file.Path.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(stagedPath)!);

                    // A file already staged intact by an earlier attempt is kept: only what did
                    // not arrive is downloaded again.
                    if (await Task.Run(() => IsStagedIntact(stagedPath, file), ct).ConfigureAwait(false))
                    {
                        Interlocked.Increment(ref reused);
                    }
                    else if (!await DownloadWithRetryAsync(plan, file, stagedPath, () => failed, ct).ConfigureAwait(false))
                    {
                        failed = true;
                        return;
                    }

                    // The lock guards both the list and the byte counter, so each report shows a
                    // count and byte total taken together.
                    lock (gate)
                    {
                        staged.Add(new StagedFile(file, stagedPath, local, archivePath));
                        done += file.Size;
                        progress?.Report(new UpdateProgress($"Downloading  {staged.Count} / {pending.Count} files", done, total));
                    }
                }
                finally { throttle.Release(); }
            }

            // After a failure the remaining files are skipped; staging is kept, so a later attempt
            // reuses what already arrived.
            await Task.WhenAll(pending.Select(One)).ConfigureAwait(false);
            if (reused > 0)
                Log.Info(environment, $"kept {reused} file(s) already staged for this version");
            return failed ? null : staged;
        }

        private async Task<bool> DownloadWithRetryAsync(UpdatePlan plan, PatchFile file, string stagedPath,
            Func<bool> batchFailed, CancellationToken ct)
        {
            // The loop makes up to DownloadRetries + 1 attempts, 4 in all, waiting 1 s, 2 s and
            // then 4 s between them.
            for (int attempt = 0; ; attempt++)
            {
                if (await _api.DownloadPatchFileAsync(file, plan.Manifest.Version, stagedPath, ct).ConfigureAwait(false))
                    return true;
                // The retry stops once another file has failed the batch, since the result would
                // be discarded anyway.
                if (attempt >= DownloadRetries || batchFailed())
                    return false;
                Log.Warn(plan.Environment, $"download failed, retrying ({attempt + 1}/{DownloadRetries}): {file.Path}");
                // The delay honours ct, so a cancellation during the backoff throws instead of
                // waiting.
                await Task.Delay(TimeSpan.FromSeconds(1 << attempt), ct).ConfigureAwait(false);
            }
        }

        private static bool IsStagedIntact(string path, PatchFile file)
        {
            // A locked or unreadable staged file counts as not intact and is downloaded again.
            try { return File.Exists(path) && FileFault(path, file) is null; }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Whether the installed game client is running. Name alone is not proof enough, so
        /// candidates are confirmed by their main-module path - another program of the same name is
        /// never mistaken for the client. Processes the launcher cannot inspect are left out.
        /// </summary>
        public static bool IsGameRunning(HbEnvironment environment)
            => IsRunning(environment, InstallPaths.GameExecutable(environment));

        /// <summary>
        /// Any running process whose main-module path matches the installed client executable.
        /// </summary>
        private static bool IsRunning(HbEnvironment environment, string executable)
        {
            // Both sides are normalised with GetFullPath and compared ignoring case, so relative
            // or differently cased forms of the same path match.
            var expected = Path.GetFullPath(executable);
            Process[] candidates;
            try { candidates = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(expected)); }
            catch (Exception ex)
            {
                Log.Warn(environment, "could not list running processes: " + ex.GetType().Name);
                return false;
            }
            try
            {
                foreach (var candidate in candidates)
                {
                    try
                    {
                        // MainModule can throw for elevated or exiting processes. Those are
                        // skipped, so this check can report false while such a process is in fact
                        // the client.
                        var path = candidate.MainModule?.FileName;
                        if (path is not null && string.Equals(Path.GetFullPath(path), expected, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
                    {
                        // Not ours to inspect, or it exited between list and inspection - keep looking.
                    }
                }
                return false;
            }
            finally { foreach (var candidate in candidates) candidate.Dispose(); }
        }

        /// <summary>
        /// Checks downloaded files against their staged positions, and installed files against
        /// theirs. Hashes on the ThreadPool - inline it would freeze the UI for seconds.
        /// <paramref name="archived"/> also reads installed files out of their archives, so the
        /// copy that will actually run is the one that gets checked.
        /// </summary>
        private static async Task<bool> VerifyAsync(HbEnvironment environment, List<StagedFile> files,
            Func<StagedFile, string> locate, string stage, bool archived,
            IProgress<UpdateProgress>? progress, CancellationToken ct)
        {
            // Both the totals and the progress are in bytes from the manifest entry, not from the
            // files on disk.
            long total = files.Sum(f => f.Entry.Size);
            long done = 0;
            int failures = 0;
            await Task.Run(() =>
            {
                var archives = archived ? OpenArchives(environment, files.Select(f => f.Entry)) : null;
                try
                {
                    Parallel.ForEach(files, new ParallelOptions
                    {
                        MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2),
                        CancellationToken = ct,
                    }, file =>
                    {
                        // An archived entry is gone as a loose file after the install moved it,
                        // so the installed copy is read back out of the archive itself.
                        var fault = archived && file.Entry.Archive is not null
                            ? EntryFault(archives![file.Entry.Archive], file.Entry)
                            : FileFault(locate(file), file.Entry);
                        if (fault is not null)
                        {
                            Interlocked.Increment(ref failures);
                            Log.Error($"{stage} file failed verification ({fault}): {file.Entry.Path}");
                        }
                        progress?.Report(new UpdateProgress($"Verifying {stage} files", Interlocked.Add(ref done, file.Entry.Size), total));
                    });
                }
                finally { if (archives is not null) DisposeAll(archives); }
            }, ct).ConfigureAwait(false);

            if (failures > 0)
            {
                Log.Error($"{failures} of {files.Count} {stage} file(s) failed verification");
                return false;
            }
            Log.Info($"verified {files.Count} {stage} file(s)");
            return true;
        }

        /// <summary>Null when the file matches its manifest entry; otherwise the kind of fault.</summary>
        private static string? FileFault(string path, PatchFile file)
        {
            var info = new FileInfo(path);
            if (!info.Exists) return "missing";
            if (info.Length != file.Size) return "wrong size";
            return string.Equals(HashFile(path), file.Sha256, StringComparison.OrdinalIgnoreCase) ? null : "hash mismatch";
        }

        /// <summary>Null when the archive entry matches its manifest entry; otherwise the fault.</summary>
        private static string? EntryFault(HwaArchive? archive, PatchFile file)
        {
            var actual = archive?.Find(file.Path);
            if (actual is null) return "missing";
            // Entry flags other than zero are reported as "wrong size" too, since only an
            // unflagged entry of the manifest size can match.
            if (actual.Flags != 0 || actual.Size != file.Size) return "wrong size";
            return string.Equals(archive!.HashEntry(actual), file.Sha256, StringComparison.OrdinalIgnoreCase) ? null : "hash mismatch";
        }

        /// <summary>
        /// Loose files before archives.
        /// </summary>
        private static async Task InstallStagedAsync(HbEnvironment environment, PatchManifest manifest,
            List<StagedFile> staged, IProgress<UpdateProgress>? progress, CancellationToken ct)
        {
            await Task.Run(() =>
            {
                int done = 0;
                void Step() => progress?.Report(new UpdateProgress("Installing", Math.Min(++done, staged.Count), staged.Count));

                // Loose files go in first, and the archives are rewritten after them.
                foreach (var file in staged.Where(f => f.ArchivePath is null))
                {
                    ct.ThrowIfCancellationRequested();
                    Directory.CreateDirectory(Path.GetDirectoryName(file.FinalPath)!);
                    // A move with overwrite replaces the installed file in one step per file, and
                    // the staged copy is consumed by it.
                    File.Move(file.StagedPath, file.FinalPath, overwrite: true);
                    Step();
                }

                // Grouping walks every archive the manifest names, not only those with downloads,
                // so an archive can also be cleaned of entries the manifest has dropped.
                foreach (var archive in manifest.Files
                    .Where(f => f.Archive is not null)
                    .GroupBy(f => f.Archive, StringComparer.OrdinalIgnoreCase))
                {
                    ct.ThrowIfCancellationRequested();
                    var archivePath = InstallPaths.ResolveInsideClient(environment, archive.Key!)
                        ?? throw new InvalidOperationException("archive outside the client: " + archive.Key);
                    // Every path the manifest wants for this archive, whether or not it changed -
                    // unchanged entries are kept as they are (see HwaArchive.Commit).
                    var wanted = archive.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    var adds = staged
                        .Where(s => s.ArchivePath is not null && string.Equals(s.Entry.Archive, archive.Key, StringComparison.OrdinalIgnoreCase))
                        .Select(s => new HwaAdd(s.Entry.Path, s.StagedPath, s.Entry.Size, s.Entry.Sha256))
                        .ToList();
                    // A repair whose entries all still verify has nothing to add, but may contain an
                    // entry the manifest has moved elsewhere - one commit cleans that up too.
                    if (adds.Count > 0 || HoldsUnlisted(archivePath, wanted))
                    {
                        // The commit is given every wanted path, so an entry outside that set is
                        // dropped and an unchanged one is carried over.
                        var outcome = HwaArchive.Commit(archivePath, wanted, adds, ct, Step, null);
                        Log.Info(environment, $"{archive.Key}: {adds.Count} file(s) " + (outcome == HwaCommit.Appended ? "appended" : "written into a fresh archive"));
                    }
                }
            }, ct).ConfigureAwait(false);
            Log.Info(environment, $"installed {staged.Count} file(s)");
        }

        /// <summary>Whether an archive holds any entry the manifest no longer lists.</summary>
        private static bool HoldsUnlisted(string archivePath, IReadOnlySet<string> wanted)
        {
            using var archive = HwaArchive.TryOpen(archivePath, out _);
            // An archive that cannot be opened reports no unlisted entries, so it is only
            // rewritten when something is added to it.
            return archive is not null && archive.Entries.Keys.Any(name => !wanted.Contains(name));
        }

        /// <summary>
        /// Deletes loose files that duplicate a verified archive entry - leftovers of earlier loose
        /// installs, which would shadow the archive and drift away from the manifest.
        /// Runs only after the result verified: every candidate is checked against its archive
        /// first, so a file whose archive entry does not match is never deleted. With the loose
        /// file gone, the entry recorded in the archive is what runs.
        /// </summary>
        /// <returns>Paths that could not be removed - still on disk.</returns>
        private static async Task<List<string>> RemoveSupersededAsync(UpdatePlan plan, List<StagedFile> staged,
            CancellationToken ct)
        {
            var environment = plan.Environment;
            var isLooseInstall = LooseInstalls(InstallRecord.Load(), environment.Id);
            // Loose files recorded as this installation's are the only candidates: the launcher
            // may remove what it put there, and nothing else in the folder.
            var candidates = plan.Superseded.Concat(staged.Select(s => s.Entry).Where(f => f.Archive is not null))
                .Where(f => isLooseInstall(f.Path))
                .ToList();
            var stuck = new List<string>();
            if (candidates.Count == 0)
                return stuck;

            await Task.Run(() =>
            {
                var archives = OpenArchives(environment, candidates);
                try
                {
                    int removed = 0;
                    foreach (var file in candidates)
                    {
                        ct.ThrowIfCancellationRequested();
                        var local = InstallPaths.ResolveInsideClient(environment, file.Path);
                        // A candidate whose loose copy is already gone needs no removal and is not
                        // recorded as stuck.
                        if (local is null || !File.Exists(local)) continue;
                        var archive = archives.GetValueOrDefault(file.Archive!);
                        var entry = archive?.Find(file.Path);
                        if (archive is null || entry is null || !EntryMatches(archive, entry, file, rehash: false))
                        {
                            // The archive holds no matching entry: the loose copy is the good one
                            // and stays.
                            Log.Warn(environment, "kept the loose copy, its archive does not hold it: " + file.Path);
                            stuck.Add(file.Path);
                            continue;
                        }
                        try
                        {
                            var attributes = File.GetAttributes(local);
                            // The read-only attribute is cleared first, because File.Delete would
                            // otherwise fail on a read-only file.
                            if (attributes.HasFlag(FileAttributes.ReadOnly))
                                File.SetAttributes(local, attributes & ~FileAttributes.ReadOnly);
                            File.Delete(local);
                            removed++;
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                        {
                            Log.Warn(environment, $"could not remove the loose copy of {file.Path} ({ex.GetType().Name})");
                            stuck.Add(file.Path);
                        }
                    }
                    if (removed > 0)
                        Log.Info(environment, $"removed {removed} loose cop{(removed == 1 ? "y" : "ies")} now held by an archive");
                }
                finally { DisposeAll(archives); }
            }, ct).ConfigureAwait(false);
            return stuck;
        }

        /// <summary>
        /// The loose files a release leaves on disk: its non-archived files, plus archived copies
        /// that could not be removed.
        /// </summary>
        private static List<string> LooseRecord(PatchManifest manifest, List<string> stuck)
            => manifest.Files.Where(f => f.Archive is null).Select(f => f.Path).Concat(stuck).ToList();

        /// <summary>
        /// Checks what is on disk before the game starts, re-hashing archived content. Anything
        /// missing, changed or shadowed by a loose copy is reported so the caller can block the
        /// launch.
        /// </summary>
        public async Task<bool> VerifyBeforeLaunchAsync(PatchManifest manifest, IProgress<UpdateProgress>? progress, CancellationToken ct)
        {
            // This scan rehashes archived content instead of trusting digests recorded at install,
            // since the archive may have been damaged since.
            var scan = await ScanFilesAsync(_api.Environment, manifest, new Coalescing(progress), rehashArchived: true, ct).ConfigureAwait(false);
            bool ok = scan.FilesToDownload == 0 && scan.Superseded.Count == 0;
            // Taken before the record may change below.
            var previouslyLoose = LooseInstalls(InstallRecord.Load(), _api.Environment.Id);
            if (!ok)
            {
                Log.Warn(_api.Environment, $"pre-launch verification failed: {scan.Missing.Count} missing, {scan.Changed.Count} changed, {scan.Superseded.Count} loose copies shadowing an archive");
                // Archived entries whose content no longer hashes right are dropped from their
                // archives, so the next check fetches them again.
                await DropDamagedEntriesAsync(manifest, scan.Changed.Where(f => f.Archive is not null).ToList(), ct).ConfigureAwait(false);
            }
            else if (InstallRecord.Load().VersionFor(_api.Environment.Id) != manifest.Version)
            {
                // All files already verify but the record does not name this version - note it
                // now so later runs know what is in place.
                InstallRecord.RecordVersion(_api.Environment.Id, manifest.Version, LooseRecord(manifest, new List<string>()));
                Log.Info(_api.Environment, "verified " + manifest.Version + " in place, recorded");
            }
            if (ok)
                InstallTidy.RemoveRetiredFiles(_api.Environment, manifest, previouslyLoose);
            return ok;
        }

        /// <summary>
        /// Removes named entries from archives whose content is known-bad, one rewrite per
        /// archive. Best-effort - a failure leaves the archive as it was.
        /// </summary>
        private async Task DropDamagedEntriesAsync(PatchManifest manifest, List<PatchFile> damaged, CancellationToken ct)
        {
            if (damaged.Count == 0) return;
            var environment = _api.Environment;
            await Task.Run(() =>
            {
                foreach (var archive in damaged.GroupBy(f => f.Archive!, StringComparer.OrdinalIgnoreCase))
                {
                    var archivePath = InstallPaths.ResolveInsideClient(environment, archive.Key);
                    if (archivePath is null) continue;
                    var gone = archive.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // Everything the manifest wants in this archive, minus the damaged entries.
                    var wanted = manifest.Files.Where(f => f.Archive is not null
                            && string.Equals(f.Archive, archive.Key, StringComparison.OrdinalIgnoreCase))
                        .Select(f => f.Path).Where(path => !gone.Contains(path))
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        // No additions are given, so the damaged entries are simply omitted from
                        // the rewrite. The same call prunes anything else the manifest no longer
                        // lists.
                        HwaArchive.Commit(archivePath, wanted, Array.Empty<HwaAdd>(), ct, null, null);
                        Log.Warn(environment, $"{archive.Key}: {gone.Count} damaged entr{(gone.Count == 1 ? "y" : "ies")} dropped, the next check fetches them again");
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        Log.Warn(environment, archive.Key + ": could not drop damaged entries (" + ex.GetType().Name + ")");
                    }
                }
            }, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Caps progress reports to ~20/s regardless of how many files are being hashed - otherwise
        /// a dispatcher post per file overwhelms the UI thread during a long scan.
        /// </summary>
        private sealed class Coalescing : IProgress<UpdateProgress>
        {
            private readonly IProgress<UpdateProgress>? _inner;
            private const long MinIntervalMs = 50;
            private long _lastTicks;

            public Coalescing(IProgress<UpdateProgress>? inner) => _inner = inner;

            public void Report(UpdateProgress value)
            {
                if (_inner is null) return;
                var now = Environment.TickCount64;
                var last = Interlocked.Read(ref _lastTicks);
                // TickCount64 is monotonic, so a clock change cannot stall or flood the reports.
                // With a 50 ms interval at most about 20 reports a second reach the inner
                // progress.
                if (now - last < MinIntervalMs) return;
                // Only the caller whose CompareExchange wins forwards the report, so two threads
                // passing the interval check together still produce one report. The final report
                // of a run may be dropped, so a consumer must not rely on seeing done == total.
                if (Interlocked.CompareExchange(ref _lastTicks, now, last) != last) return;
                _inner.Report(value);
            }
        }

        private sealed class ScanResult
        {
            public List<PatchFile> Missing { get; } = new();
            public List<PatchFile> Changed { get; } = new();

            /// <summary>
            /// Archived entries that exist as loose files and verify - leftovers of installed
            /// archived releases, removed once the update is in (see <see cref="RemoveSupersededAsync"/>).
            /// </summary>
            public List<PatchFile> Superseded { get; } = new();
            public int FilesToDownload => Missing.Count + Changed.Count;
        }

        /// <summary>
        /// FinalPath is the resolved loose location even for archived files. ArchivePath set to
        /// non-null is what marks an entry as destined for an archive.
        /// </summary>
        private sealed record StagedFile(PatchFile Entry, string StagedPath, string FinalPath, string? ArchivePath);
    }
}
