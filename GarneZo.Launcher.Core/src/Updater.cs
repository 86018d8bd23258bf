using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace GarneZo.Launcher.Core;

/// <summary>
/// One-shot driver for the launcher's update flow. Every path comes from <see cref="UpdaterPaths"/>
/// and every setting from a property, so the launcher decides which update server, data folder and
/// target folder a run uses.
/// <para>
/// Lifecycle: <c>FetchManifestAsync</c> → <c>Plan</c> → read <c>plan.Pending</c> → <c>ApplyAsync</c>.
/// Progress reporting is throttled (see <see cref="ProgressInterval"/>).
/// </para>
/// </summary>
public sealed class Updater
{
    private readonly HttpClient _http;
    private readonly Uri _base;
    // Own server for the client tree; client files come from _base when null.
    private Uri? _clientBase;
    private readonly UpdaterPaths _paths;
    private readonly ClientFingerprint _client;
    private readonly HashCache _hashes;

    /// <summary>How often progress callbacks fire. Forced reports always go through, so the final state is
    /// never missed.</summary>
    public TimeSpan ProgressInterval { get; init; } = TimeSpan.FromMilliseconds(100);

    /// <summary>Verifies the signed manifest; defaults to the pinned key.</summary>
    public ManifestTrust Trust { get; init; } = ManifestTrust.Pinned;

    /// <summary>Transport budget per attempt for the signed document.</summary>
    public TimeSpan ManifestTimeout { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>Hard cap for the signed manifest (16 MiB).</summary>
    public long MaxSignedManifestBytes { get; init; } = ManifestSigner.MaxEnvelopeBytes;

    /// <summary>Attempts for the manifest fetch.</summary>
    public int ManifestAttempts { get; init; } = 3;

    /// <summary>Attempts per file download pass.</summary>
    public int DownloadAttempts { get; init; } = 5;

    /// <summary>Delays between failed attempts.</summary>
    public Backoff RetryBackoff { get; init; } = Backoff.Download;

    /// <summary>The signed manifest's patch paks (path, size) — the file set the patch info save must describe.</summary>
    private List<(string Path, long Size)> _manifestPaks = new();

    /// <summary>Interval of the mid-scan hash-cache save, so an interrupted run keeps the already-hashed
    /// files recognized.</summary>
    public TimeSpan HashSaveInterval { get; init; } = TimeSpan.FromSeconds(5);

    /// <param name="baseUrl">Absolute http or https directory URL of the update server.</param>
    /// <param name="paths">The folders this run works in.</param>
    /// <param name="client">Fingerprint of the installed client, used to check manifest entries.</param>
    /// <param name="hashes">Shared so the launcher and this updater reuse each other's hash work.</param>
    public Updater(HttpClient http, string baseUrl, UpdaterPaths paths, ClientFingerprint client, HashCache? hashes = null)
    {
        _http = http;
        _base = NormalizeBase(baseUrl);
        _paths = paths;
        _client = client;
        // When no cache is shared, a cache is loaded from this run's own path.
        _hashes = hashes ?? HashCache.Load(paths.HashCachePath);
    }

    /// <summary>Optional check whether a client file whose bytes differ from the manifest is still
    /// equivalent to it. Evaluated only when the hashes differ and only for client files.</summary>
    public InstalledEquivalence? Equivalent { get; init; }

    /// <summary>The manifest-described ini the launcher wrote a ticket into; it is accepted when it
    /// matches what was delivered.</summary>
    public string? TicketedIni { get; init; }

    /// <summary>Base URL of the client tree's own server. Optional.</summary>
    public string? ClientBaseUrl
    {
        get => _clientBase?.ToString();
        // A blank value means the client files come from _base.
        init => _clientBase = string.IsNullOrWhiteSpace(value) ? null : NormalizeBase(value);
    }

    /// <summary>Makes a base URL end with '/' so relative paths resolve inside it, and validates it.</summary>
    public static Uri NormalizeBase(string baseUrl)
    {
        var s = baseUrl.Trim();
        if (!s.EndsWith('/')) s += '/';
        // Relative or malformed URLs throw here.
        var uri = new Uri(s, UriKind.Absolute);
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("updater URL must be http or https: " + baseUrl);
        return uri;
    }

    /// <summary>Manifest path → download URL. Escapes per segment but leaves '/' as the path separator.
    /// Client files come from the client server when one is set.</summary>
    public Uri FileUri(string treePath)
    {
        var rel = PathUtil.Normalize(treePath);
        var baseUri = _clientBase != null && rel.StartsWith("client/", StringComparison.Ordinal) ? _clientBase : _base;
        // Each segment is escaped on its own: "a b/c#d" becomes "a%20b/c%23d".
        return new Uri(baseUri, string.Join('/', rel.Split('/').Select(Uri.EscapeDataString)));
    }

    /// <summary>Fetches manifest.signed.json from the server root and verifies it against <see cref="Trust"/>.
    /// Retries on transient transport failures only.</summary>
    public async Task<Manifest> FetchManifestAsync(CancellationToken ct = default)
    {
        var bytes = (await WithRetriesAsync(ManifestAttempts, async () =>
        {
            // HttpClient.Timeout cannot be combined with the shared client; bound one attempt here.
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Each retry gets a fresh deadline linked to the caller's token.
            attempt.CancelAfter(ManifestTimeout);
            try
            {
                using var response = await _http.GetAsync(
                    new Uri(_base, ManifestSigner.SignedFileName), HttpCompletionOption.ResponseHeadersRead, attempt.Token);
                if (response.StatusCode == HttpStatusCode.NotFound)
                    throw new ManifestSignatureException("the update site has no signed manifest");
                response.EnsureSuccessStatusCode();
                // Headers-only completion above keeps the body unbuffered until this capped read.
                return await ReadLimitedAsync(response.Content, MaxSignedManifestBytes, attempt.Token);
            }
            catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
            {
                // Only the per-attempt deadline lands here. It is rewrapped as TimeoutException so
                // IsTransient retries it. A caller cancellation passes the filter by and stays an
                // OperationCanceledException.
                throw new TimeoutException($"no signed manifest within {ManifestTimeout.TotalSeconds:0.#} s", e);
            }
        }, ct))!;
        // Verification runs once on the final bytes, outside the retry loop, so a bad signature or
        // rollback is never retried.
        return Trust.Verify(bytes, new RollbackGuard(_paths.ManifestSequencePath));
    }

    /// <summary>Body capped against a server that omits or lies about Content-Length: the claim is
    /// checked first, and the stream is counted regardless of what was claimed.</summary>
    private static async Task<byte[]> ReadLimitedAsync(HttpContent content, long limit, CancellationToken ct)
    {
        if (content.Headers.ContentLength is { } length && length > limit)
            throw new ManifestSignatureException($"the signed manifest is too large ({length} bytes)");
        await using var input = await content.ReadAsStreamAsync(ct);
        using var buffer = new MemoryStream();
        var chunk = new byte[80 * 1024];
        int n;
        while ((n = await input.ReadAsync(chunk, ct)) > 0)
        {
            // Checked before writing, so the buffer never grows past the limit. At 16 MiB, a body
            // 1 byte over throws.
            if (buffer.Length + n > limit)
                throw new ManifestSignatureException($"the signed manifest is too large (over {limit} bytes)");
            buffer.Write(chunk, 0, n);
        }
        return buffer.ToArray();
    }

    /// <summary>True for failures that are likely temporary, so the work is retried with <see cref="Backoff"/>:
    /// 5xx and 408/429 responses, connection failures without a status, stream errors and timeouts.
    /// Other statuses, integrity errors and a caller cancellation are final.</summary>
    public static bool IsTransient(Exception ex, CancellationToken ct)
    {
        if (ct.IsCancellationRequested) return false; // the whole wait was cancelled: a retry must not resurrect it
        return ex switch
        {
            HttpRequestException { StatusCode: { } s } => (int)s >= 500 || s == HttpStatusCode.RequestTimeout || s == HttpStatusCode.TooManyRequests,
            HttpRequestException => true, // no status: the connection itself failed
            // The bytes behind the URL are what failed; a retry cannot help.
            UpdateIntegrityException => false,
            System.IO.IOException => true,
            TaskCanceledException or TimeoutException => true, // our per-attempt timeout
            _ => false,
        };
    }

    /// <summary>Runs <paramref name="action"/> up to <paramref name="attempts"/> times, waiting
    /// <see cref="RetryBackoff"/> between failed tries.</summary>
    private async Task<T> WithRetriesAsync<T>(int attempts, Func<Task<T>> action, CancellationToken ct)
    {
        // The filter fails on the last attempt, so its exception escapes. With 3 attempts, there
        // are at most 2 delays. An attempts value of 0 or less still runs once.
        for (int attempt = 1; ; attempt++)
        {
            try { return await action(); }
            catch (Exception ex) when (attempt < attempts && IsTransient(ex, ct))
            {
                // A cancellation during the wait throws from here rather than starting another
                // attempt.
                await Task.Delay(RetryBackoff.Delay(attempt), ct);
            }
        }
    }

    /// <summary>Validates the manifest, then diffs it against the local trees. Every entry is checked
    /// before any hash is read; invalid paths, bad sizes or hashes and duplicate case-insensitive paths
    /// throw <see cref="UpdatePolicyException"/>.</summary>
    public UpdatePlan Plan(Manifest remote, IProgress<OpProgress>? progress = null, CancellationToken ct = default)
    {
        var problems = new List<Rejection>();
        if (!string.Equals(remote.Product, UpdaterManifestBuilder.Product, StringComparison.Ordinal))
            problems.Add(new Rejection("manifest.json", new[] { $"product is '{remote.Product}', expected 'GarneZo'" }));

        // One set for retired and working entries, so a path listed both ways, or twice with
        // different case, is caught.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var work = new List<ManifestEntry>();
        var retired = new List<string>();
        foreach (var e in remote.Files)
        {
            if (UpdaterPolicy.IsRetired(e.Path))
            {
                // Retired entries are neither validated nor hashed nor downloaded.
                if (!seen.Add(PathUtil.Normalize(e.Path)))
                    problems.Add(new Rejection(e.Path, new[] { "listed twice" }));
                else
                    retired.Add(e.Path);
                continue;
            }
            work.Add(e);
            var rejected = _client.Check(e.Path, null, e.Size, e.Sha256, ct);
            if (e.Size < 0 || e.Sha256.Length != 64) rejected.Add("bad size or sha256");
            if (!seen.Add(PathUtil.Normalize(e.Path))) rejected.Add("listed twice");
            if (rejected.Count > 0) problems.Add(new Rejection(e.Path, rejected));
        }
        // Every entry is checked before throwing, so one exception lists all rejected paths, and
        // nothing has been hashed yet.
        if (problems.Count > 0)
            throw new UpdatePolicyException(problems);

        var plan = new UpdatePlan { Remote = remote };
        plan.Retired.AddRange(retired);
        var placements = work.Select(e => (Entry: e, Placement: UpdaterPolicy.Classify(e.Path, out _)!))
                             .ToList();

        // Resolving targets up front makes a missing or refused game folder throw before any
        // hashing.
        var targets = placements.Select(p => TargetPath(p.Placement)).ToList();
        // The patch paks of the client tree, which the patch info save is compared against.
        _manifestPaks = SavePatchInfo.PatchPaks(placements.Where(p => p.Placement.Target == UpdateTarget.Client)
            .Select(p => (p.Placement.RelativePath, p.Entry.Size))).ToList();
        long total = 0, done = 0;
        // Plan progress counts bytes hashed, so the total is the local sizes. Missing files add 0.
        foreach (var t in targets) total += File.Exists(t) ? new FileInfo(t).Length : 0;

        var report = Throttle(progress);
        try
        {
            for (int i = 0; i < placements.Count; i++)
            {
                var (e, placement) = placements[i];
                report(new OpProgress(i, placements.Count, done, total, e.Path), false);

                var localPath = targets[i];
                // -1 marks an absent file, as distinct from an empty one; ExistingBytes clamps it
                // to 0.
                long localSize = File.Exists(localPath) ? new FileInfo(localPath).Length : -1;
                int fileIndex = i;
                var state = Matches(placement, localPath, e, n =>
                {
                    done += n;
                    report(new OpProgress(fileIndex, placements.Count, done, total, e.Path), false);
                }, ct) ? PlannedState.Unchanged : PlannedState.Download;

                // A launcher file already verified in the stage folder needs no download.
                if (state == PlannedState.Download && placement.Target == UpdateTarget.Launcher
                    && Matches(placement, PathUtil.Combine(_paths.LauncherStageDir, placement.RelativePath), e, null, ct))
                    state = PlannedState.Staged;

                var part = PartPath(e);
                // Clamped because a part longer than the entry is discarded on download.
                long partBytes = state == PlannedState.Download && File.Exists(part)
                    ? Math.Min(new FileInfo(part).Length, e.Size) : 0;

                plan.Files.Add(new PlannedFile(e, placement, localPath, state)
                {
                    Exists = localSize >= 0,
                    ExistingBytes = Math.Max(0, localSize),
                    PartBytes = partBytes,
                });
                // A periodic save plus the final save in finally keep hashes computed before an
                // exception or cancellation.
                _hashes.SaveIfDue(HashSaveInterval);
            }
        }
        finally { _hashes.Save(); }

        // Forced report with done = total, even when size mismatches skipped hashing and done fell
        // short.
        report(new OpProgress(placements.Count, placements.Count, total, total, ""), true);
        return plan;
    }

    /// <summary>Full local target path for any placement.</summary>
    public string TargetPath(UpdatePlacement p) => p.Target switch
    {
        UpdateTarget.Client => PathUtil.Combine(ClientRootChecked(), p.RelativePath),
        UpdateTarget.Launcher => PathUtil.Combine(_paths.LauncherDir, p.RelativePath),
        _ => PathUtil.Combine(_paths.DataDir, p.RelativePath),
    };

    /// <summary>The game folder; refuses a missing one and a `C:\Wemade` install.</summary>
    private string ClientRootChecked()
    {
        if (string.IsNullOrWhiteSpace(_paths.ClientRoot))
            throw new DirectoryNotFoundException("no game folder set");
        if (GameFolder.IsWemadeInstall(_paths.ClientRoot))
            throw new UpdateIntegrityException(_paths.ClientRoot,
                "refusing to write into C:\\Wemade");
        return _paths.ClientRoot;
    }

    /// <summary>Local file already equals the manifest entry? The patch info save is compared against the
    /// manifest's patch paks, a ticketed ini against what was delivered; otherwise size first, then SHA-256
    /// through <see cref="HashCache"/>, and for client files finally <see cref="Equivalent"/>.
    /// <paramref name="onBytes"/> counts only what is really read.</summary>
    private bool Matches(UpdatePlacement placement, string path, ManifestEntry e,
        Action<long>? onBytes, CancellationToken ct)
    {
        // The patch info save returns its own verdict and never falls through to the size and hash
        // check.
        if (placement.Target == UpdateTarget.Client
            && string.Equals(PathUtil.Normalize(placement.RelativePath), UpdaterPolicy.PatchInfoSave, StringComparison.OrdinalIgnoreCase))
            return SavePatchInfo.IsUpToDate(path, e, _manifestPaks, f => _hashes.Sha256(f, onBytes, ct));
        // The ini the launcher injected the ticket into no longer matches the manifest bytes: accept it
        // when it matches what was delivered.
        if (placement.Target == UpdateTarget.Client && TicketedIni != null
            && string.Equals(PathUtil.Normalize(placement.RelativePath), PathUtil.Normalize(TicketedIni), StringComparison.OrdinalIgnoreCase)
            && LauncherTicket.IniMatchesDelivered(path, e))
            return true;
        // A size mismatch decides without reading the file.
        if (!File.Exists(path) || new FileInfo(path).Length != e.Size) return false;
        if (_hashes.Sha256(path, onBytes, ct) == e.Sha256) return true;
        // Equivalence is consulted only for client files whose size matches and whose hash
        // differs.
        return placement.Target == UpdateTarget.Client && Equivalent != null
               && Equivalent(placement.RelativePath, path, e, ct);
    }

    /// <summary>Install order, lower first: everything that is not a game executable, then the other game
    /// executables, then Mir4G.exe last.</summary>
    public static int InstallRank(UpdatePlacement p)
    {
        if (p.Target != UpdateTarget.Client || !ClientRules.IsGameExe(p.RelativePath)) return 0;
        return PathUtil.Normalize(p.RelativePath).Equals(ClientRules.GameExe, StringComparison.OrdinalIgnoreCase) ? 2 : 1;
    }

    /// <summary>Downloads, verifies and installs every pending file. Progress counts downloaded bytes
    /// against the manifest sizes.</summary>
    public async Task ApplyAsync(UpdatePlan plan, IProgress<OpProgress>? progress = null, CancellationToken ct = default)
    {
        // The sort is stable, so files keep manifest order within a rank. For example, config
        // files take rank 0, other game executables rank 1, and Mir4G.exe rank 2.
        var pending = plan.Pending.OrderBy(f => InstallRank(f.Placement)).ToList(); // stable: keeps the manifest order inside a rank
        long total = pending.Sum(f => f.Entry.Size);
        long done = 0;

        var report = Throttle(progress);

        try
        {
            for (int i = 0; i < pending.Count; i++)
            {
                var f = pending[i];
                int fileIndex = i;
                long before = done;
                // Forced so that the name of each new file is shown even inside the throttle
                // window.
                report(new OpProgress(i, pending.Count, done, total, f.Entry.Path), true);

                // Verified temp file next to the target; nothing touches the target before the hash matches.
                var part = await DownloadVerifiedAsync(f.Entry, n =>
                {
                    done += n;
                    report(new OpProgress(fileIndex, pending.Count, done, total, f.Entry.Path), false);
                }, ct);

                // A failed pass that is resumed reports its prefix twice. With a 10 MiB entry, a
                // pass that writes 4 MiB and then fails, followed by a resumed pass that reports
                // those 4 MiB again plus 6 MiB, counts 14 MiB. This line resets the total to
                // before + 10 MiB.
                done = before + f.Entry.Size; // settle any over-count from a restart
                Install(f, part);
            }
        }
        finally { _hashes.Save(); }

        // The state file goes last, and only for a complete update.
        if (!plan.Partial)
        {
            // Reached only when every install succeeded, because an exception skips this.
            // ReadInstalledVersion then still returns the previous version.
            Directory.CreateDirectory(_paths.UpdatesDir);
            File.WriteAllText(_paths.StatePath,
                JsonSerializer.Serialize(new
                {
                    version = plan.Remote.Version,
                    packagedAt = DateTime.UtcNow,
                }, Manifest.JsonOptions));
        }

        report(new OpProgress(pending.Count, pending.Count, total, total, ""), true);
    }

    /// <summary>Wraps <paramref name="progress"/> so callbacks fire at most every <see cref="ProgressInterval"/>;
    /// forced reports always go through. Shared by plan and apply loops.</summary>
    private Action<OpProgress, bool> Throttle(IProgress<OpProgress>? progress)
    {
        if (progress == null) return (_, _) => { };
        // MinValue lets the first unforced report through.
        var last = DateTime.MinValue;
        return (p, force) =>
        {
            var now = DateTime.UtcNow;
            // Dropped reports are not deferred; the forced report at the end carries the final
            // state.
            if (!force && now - last < ProgressInterval) return;
            last = now;
            progress.Report(p);
        };
    }

    /// <summary>Version the local update state points at; null when there are no updates.</summary>
    public static string? ReadInstalledVersion(UpdaterPaths paths)
    {
        try
        {
            // A missing or unparsable state file reads as no installed version.
            if (!File.Exists(paths.StatePath)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(paths.StatePath));
            return doc.RootElement.TryGetProperty("version", out var v) ? v.GetString() : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The part path mirrors the manifest path under the staging folder, so distinct entries get
    /// distinct parts.
    /// </summary>
    public string PartPath(ManifestEntry e) => PathUtil.Combine(_paths.StagingDir, e.Path) + ".part";

    /// <summary>Download + verify, streaming through a per-file `.part` temp file with ranged resume. Each pass
    /// retries transient transport failures (<c>IsTransient</c>) up to <see cref="DownloadAttempts"/> times.
    /// A `.part` already at the manifest size is not downloaded again. A download whose hash does not match
    /// is deleted and fetched once more; a second mismatch throws. Returns the verified temp file path; the
    /// caller moves it into place.</summary>
    /// <param name="onBytes">Bytes confirmed so far, including previously downloaded parts.</param>
    public async Task<string> DownloadVerifiedAsync(ManifestEntry e, Action<long>? onBytes = null, CancellationToken ct = default)
    {
        var part = PartPath(e);
        // Non-client files must not carry the same bytes as a file of the installed client.
        bool isClient = UpdaterPolicy.Classify(e.Path, out _)?.Target == UpdateTarget.Client;
        // Round 0 and round 1; the second hash mismatch throws.
        for (int corrupt = 0; ; corrupt++) // two tries at most
        {
            // Counted bytes are reported back negative when the file is discarded.
            long counted = 0;
            await WithRetriesAsync(DownloadAttempts, async () =>
            {
                await DownloadResumableAsync(
                    FileUri(e.Path), part, e.Size,
                    n => { counted += n; onBytes?.Invoke(n); }, ct);
                return true;
            }, ct);

            var actual = FileHasher.Sha256(part, null, ct);
            if (actual == e.Sha256)
            {
                // Only the non-client files are checked; the part is deleted before throwing, so
                // it cannot be resumed later.
                if (!isClient && _client.HasContent(e.Size, actual, out var installed, ct))
                {
                    FileHasher.TryDelete(part);
                    throw new UpdateIntegrityException(e.Path, "same bytes as client file " + installed);
                }
                return part; // verified — nothing touches the target before its hash matches
            }
            FileHasher.TryDelete(part); // corrupted download: start over
            // Subtracts everything this round reported, including any prefix counted twice across
            // retries, so progress falls back to where the file started.
            onBytes?.Invoke(-counted);
            if (corrupt == 1)
                throw new UpdateIntegrityException(e.Path, "sha256 does not match the manifest");
        }
    }

    /// <summary>Single download pass; resumes from <paramref name="part"/> when the server answers the range.
    /// A file already at the expected size is accepted without touching the network.</summary>
    public async Task DownloadResumableAsync(Uri uri, string part, long expectedSize,
        Action<long>? onBytes, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(part)!);
        long existing = File.Exists(part) ? new FileInfo(part).Length : 0;
        // A part longer than the file cannot be a prefix of it.
        if (existing > expectedSize) { FileHasher.TryDelete(part); existing = 0; } // not a prefix of ours
        // A zero-byte entry is never accepted here; it always makes a request, which creates the
        // empty file.
        if (existing == expectedSize && expectedSize > 0)
        {
            onBytes?.Invoke(existing);
            return;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        if (existing > 0)
            request.Headers.Range = new RangeHeaderValue(existing, null);

        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            // Our prefix is no valid prefix of the served file (server replaced it): start from scratch.
            FileHasher.TryDelete(part);
            // With the part deleted, the repeat request carries no Range header.
            await DownloadResumableAsync(uri, part, expectedSize, onBytes, ct);
            return;
        }
        response.EnsureSuccessStatusCode();

        // Appends only when the server answers 206 starting exactly at our prefix. A 200 reply to
        // a range request carries the whole file, so FileMode.Create truncates the stale prefix.
        bool append = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent
                      && response.Content.Headers.ContentRange?.From == existing;
        if (append)
            onBytes?.Invoke(existing);
        // Counting starts at the prefix length, so the size cap below covers the whole file and
        // not just this response.
        long counted = append ? existing : 0;

        await using var input = await response.Content.ReadAsStreamAsync(ct);
        await using var output = new FileStream(part,
            append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024);

        var buffer = new byte[64 * 1024];
        int read;
        while ((read = await input.ReadAsync(buffer, ct)) > 0)
        {
            counted += read;
            // An oversize body is an integrity error, which IsTransient never retries.
            if (counted > expectedSize)
                throw new UpdateIntegrityException(uri.ToString(), "larger than the manifest says");
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
            onBytes?.Invoke(read);
        }
    }

    /// <summary>Moves a verified download into its final place: client files into the game folder,
    /// launcher files into the launcher stage folder, everything else to its target path. The verified
    /// hash is remembered so the next run recognizes the file.</summary>
    private void Install(PlannedFile f, string part)
    {
        var target = f.Placement.Target switch
        {
            UpdateTarget.Client => PathUtil.Combine(ClientRootChecked(), f.Placement.RelativePath),
            UpdateTarget.Launcher => PathUtil.Combine(_paths.LauncherStageDir, f.Placement.RelativePath),
            _ => f.TargetPath,
        };
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Move(part, target, overwrite: true);
        // The hash is recorded under the target path, after the move, so the next Plan finds it.
        _hashes.Remember(target, f.Entry.Sha256);
        // Saved per file, so an interrupted apply still recognizes what was installed.
        _hashes.Save();
    }

}
