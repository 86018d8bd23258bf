using System.Net;

namespace GarneZo.Launcher.Core.Tests;

/// <summary>
/// The launcher's update run (fetch, plan, apply) against a fake update site, with a test key in
/// <see cref="Updater.Trust"/>: the pinned production key stays as it is.
/// </summary>
public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// The seed is static, so every test instance signs with the key that NewUpdater trusts.
    /// </summary>
    private static readonly byte[] Seed = ManifestSigner.GenerateSeed();
    private const string Pak = "client/MirMobile/Content/Paks/pakchunk9.pak";
    private readonly TempDir _dir = new();
    private readonly FakeSite _site = new();
    private readonly UpdaterPaths _paths;

    public UpdaterTests() => _paths = new UpdaterPaths(_dir.At("launcher"), _dir.At("data"), _dir.At("game"));

    public void Dispose() => _dir.Dispose();

    /// <summary>As the launcher builds one per run, with the hash cache loaded from the data folder.</summary>
    private Updater NewUpdater(UpdaterPaths? paths = null, ManifestTrust? trust = null, InstalledEquivalence? equivalent = null) =>
        new(new HttpClient(_site), FakeSite.Base, paths ?? _paths, new ClientFingerprint((paths ?? _paths).ClientRoot),
            HashCache.Load((paths ?? _paths).HashCachePath))
        {
            // A zero backoff lets retries run without waiting.
            Trust = trust ?? new ManifestTrust([ManifestSigner.PublicKeyOf(Seed)]),
            ClientBaseUrl = "https://client.test/",
            RetryBackoff = new Backoff(TimeSpan.Zero, TimeSpan.Zero),
            Equivalent = equivalent,
        };

    /// <summary>Puts the files and their signed manifest on the site.</summary>
    private Manifest Publish(long sequence, params (string Path, byte[] Bytes)[] files)
    {
        var m = Make.Manifest(sequence, files.Select(f => Make.Entry(f.Path, f.Bytes)).ToArray());
        foreach (var (path, bytes) in files) _site.Files[path] = bytes;
        // The updater fetches the signed manifest from this path below the site base.
        _site.Files["manifest.signed.json"] = Make.Envelope(m, Seed);
        return m;
    }

    private string Game(string rel) => Path.Combine(_paths.ClientRoot, rel);

    [Fact]
    public async Task Update_fetches_plans_installs_and_then_finds_nothing_to_do()
    {
        var pak = Make.Bytes(5000, 1);
        var dll = Make.Bytes(300, 2);
        var cfg = "{\"servers\":[]}"u8.ToArray();
        Publish(1_700_000_000, (Pak, pak), ("launcher/GarneZo.Extra.dll", dll), ("config/servers.json", cfg));

        var updater = NewUpdater();
        var remote = await updater.FetchManifestAsync();
        Assert.True(remote.Signed);
        var plan = updater.Plan(remote);
        Assert.Equal(3, plan.PendingCount);
        await updater.ApplyAsync(plan);

        Assert.Equal(pak, File.ReadAllBytes(Game("MirMobile/Content/Paks/pakchunk9.pak")));
        // Launcher files land in the stage, config files in the data folder, and client files
        // under ClientRoot without "client/".
        Assert.Equal(dll, File.ReadAllBytes(Path.Combine(_paths.LauncherStageDir, "GarneZo.Extra.dll")));
        Assert.Equal(cfg, File.ReadAllBytes(Path.Combine(_paths.DataDir, "config", "servers.json")));
        Assert.Equal("v1700000000", Updater.ReadInstalledVersion(_paths));
        // The manifest and the non-client files come from the update site. The pak comes from the
        // ClientBaseUrl host.
        Assert.Equal(["updates.test", "client.test", "updates.test", "updates.test"], _site.Hosts);

        var next = NewUpdater();
        var again = next.Plan(await next.FetchManifestAsync());
        Assert.Equal(0, again.PendingCount);
        // On the next run the staged launcher file is not pending again, but it still calls for a
        // restart.
        Assert.Equal(PlannedState.Staged, again.Files.Single(f => f.Placement.Target == UpdateTarget.Launcher).State);
        Assert.True(again.NeedsRestart);
    }

    [Fact]
    public async Task Fetch_refuses_a_rollback_and_keeps_the_highest_sequence()
    {
        Publish(200);
        await NewUpdater().FetchManifestAsync();
        Publish(200);
        // Republishing the same sequence is accepted. Only a lower one is refused.
        await NewUpdater().FetchManifestAsync(); // the same sequence again is fine
        Publish(100);
        var ex = await Assert.ThrowsAsync<ManifestSignatureException>(() => NewUpdater().FetchManifestAsync());
        Assert.Contains("rollback", ex.Message);
        // The refused manifest leaves the recorded highest sequence at 200.
        Assert.Equal(200, new RollbackGuard(_paths.ManifestSequencePath).Highest);
    }

    [Fact]
    public async Task Fetch_with_the_pinned_key_refuses_a_manifest_signed_by_another_key()
    {
        Publish(1);
        var ex = await Assert.ThrowsAsync<ManifestSignatureException>(() => NewUpdater(trust: ManifestTrust.Pinned).FetchManifestAsync());
        Assert.Contains("does not trust", ex.Message);
        // Because the signature fails first, no sequence is ever recorded.
        Assert.Null(new RollbackGuard(_paths.ManifestSequencePath).Highest);
    }

    /// <summary>
    /// A 503 is retried once and succeeds. A 403 fails at once, and a 404 fails at once as a
    /// signature error.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.ServiceUnavailable, 2, null)]
    [InlineData(HttpStatusCode.Forbidden, 1, typeof(HttpRequestException))]
    [InlineData(HttpStatusCode.NotFound, 1, typeof(ManifestSignatureException))]
    public async Task Fetch_retries_only_transient_failures(HttpStatusCode first, int requests, Type? refused)
    {
        Publish(1);
        _site.Failures.Enqueue(first);
        var fetch = NewUpdater().FetchManifestAsync();
        if (refused is null) Assert.True((await fetch).Signed);
        else await Assert.ThrowsAsync(refused, () => fetch);
        Assert.Equal(requests, _site.Requests.Count);
    }

    [Fact]
    public void Plan_refuses_every_bad_entry_at_once_before_hashing_anything()
    {
        var ok = Make.Bytes(10, 3);
        // The rejects are a case variant of a.bin, a file under Saved, a launcher Mir4G.dll and a
        // malformed hash. The retired pak is accepted but set aside.
        var m = Make.Manifest(1,
            Make.Entry("client/MirMobile/a.bin", ok),
            Make.Entry("CLIENT/MirMobile/A.bin", ok),
            Make.Entry("client/MirMobile/Saved/x.bin", ok),
            Make.Entry("launcher/Mir4G.dll", ok),
            new ManifestEntry("client/MirMobile/b.bin", 10, "abc"),
            Make.Entry(UpdaterPolicy.RetiredKeyPak, ok));
        m.Product = "Other";

        // All rejections come in one exception. A wrong product is reported as "manifest.json",
        // and the first spelling of a.bin is kept.
        var ex = Assert.Throws<UpdatePolicyException>(() => NewUpdater().Plan(m));
        Assert.Equal(["manifest.json", "CLIENT/MirMobile/A.bin", "client/MirMobile/Saved/x.bin", "launcher/Mir4G.dll", "client/MirMobile/b.bin"],
            ex.Rejected.Select(r => r.Path));
        // No hash cache is written, so nothing was hashed before refusing.
        Assert.False(File.Exists(_paths.HashCachePath));

        m.Product = "GarneZo";
        // This removes the four bad entries and keeps a.bin and the retired pak.
        m.Files.RemoveRange(1, 4);
        var plan = NewUpdater().Plan(m);
        Assert.Equal([UpdaterPolicy.RetiredKeyPak], plan.Retired);
        Assert.Single(plan.Files);
    }

    [Fact]
    public void Plan_refuses_to_write_into_the_official_install()
    {
        var paths = _paths with { ClientRoot = @"C:\Wemade\MIR4" };
        var m = Make.Manifest(1, Make.Entry(Pak, Make.Bytes(10, 4)));
        // This ClientRoot is refused with an integrity error before anything is planned.
        Assert.Throws<UpdateIntegrityException>(() => NewUpdater(paths).Plan(m));
    }

    [Fact]
    public void Plan_asks_for_equivalence_only_for_client_files_of_the_manifest_size()
    {
        var delivered = Make.Bytes(64, 7);
        // Only the 64-byte exe matches the manifest size and reaches the equivalence check. The
        // 65-byte one fails on size, and the config is not a client file.
        _dir.Write("game/MirMobile/Binaries/Win64/GarneZo.exe", Make.Bytes(64, 8));
        _dir.Write("game/MirMobile/Binaries/Win64/Mir4G.exe", Make.Bytes(65, 8));
        _dir.Write("data/config/servers.json", Make.Bytes(64, 8));
        var asked = new List<string>();
        var m = Make.Manifest(1,
            Make.Entry("client/" + ClientRules.GatedExe, delivered),
            Make.Entry("client/" + ClientRules.GameExe, delivered),
            Make.Entry("config/servers.json", delivered));

        var plan = NewUpdater(equivalent: (rel, _, _, _) => { asked.Add(rel); return true; }).Plan(m);

        Assert.Equal([ClientRules.GatedExe], asked);
        Assert.Equal([PlannedState.Unchanged, PlannedState.Download, PlannedState.Download], plan.Files.Select(f => f.State));
    }

    /// <summary>A part file left by an earlier run: resumed with a Range request when its prefix
    /// fits, refetched whole when the server ignores the range, the part is too long, or the
    /// resumed file fails its hash.</summary>
    [Theory]
    [InlineData(2000, true, true, 2000L, 1)]
    [InlineData(2000, true, false, 2000L, 1)]
    [InlineData(6000, true, true, null, 1)]
    [InlineData(2000, false, true, 2000L, 2)]
    public async Task Apply_resumes_a_part_file_and_installs_only_verified_bytes(
        int partLength, bool validPrefix, bool honourRange, long? firstRange, int requests)
    {
        var pak = Make.Bytes(5000, 9);
        var m = Publish(1, (Pak, pak));
        _site.HonourRange = honourRange;
        var updater = NewUpdater();
        var entry = m.Files[0];
        // The part file is either a true prefix of the pak or random bytes of the given length.
        var prefix = validPrefix && partLength <= pak.Length ? pak[..partLength] : Make.Bytes(partLength, 10);
        Directory.CreateDirectory(Path.GetDirectoryName(updater.PartPath(entry))!);
        File.WriteAllBytes(updater.PartPath(entry), prefix);

        var plan = updater.Plan(m);
        // The part counts as already fetched: 5000 - 2000 = 3000 bytes remain.
        Assert.Equal(pak.Length - Math.Min(partLength, pak.Length), plan.RemainingBytes);
        await updater.ApplyAsync(plan);

        Assert.Equal(pak, File.ReadAllBytes(Game("MirMobile/Content/Paks/pakchunk9.pak")));
        Assert.Equal(firstRange, _site.Requests[0].From);
        // A bad prefix is resumed, fails its hash and is fetched whole, which takes two requests.
        Assert.Equal(requests, _site.Requests.Count);
        Assert.False(File.Exists(updater.PartPath(entry)));
    }

    [Theory]
    [InlineData(0, 2)] // wrong bytes of the right size: fetched once more, then refused
    [InlineData(1, 1)] // more bytes than the manifest says: refused at once
    public async Task Apply_refuses_a_corrupt_download_and_leaves_the_target_alone(int extra, int requests)
    {
        var m = Publish(1, (Pak, Make.Bytes(5000, 11)));
        // The site serves bytes that differ from the manifest's hash, or its size when extra is 1.
        _site.Files[Pak] = Make.Bytes(5000 + extra, 12);
        var installed = _dir.Write("game/MirMobile/Content/Paks/pakchunk9.pak", Make.Bytes(10, 13));
        var updater = NewUpdater();

        var ex = await Assert.ThrowsAsync<UpdateIntegrityException>(() => updater.ApplyAsync(updater.Plan(m)));

        Assert.Equal(requests, _site.Requests.Count(r => r.Path == Pak));
        Assert.Equal(Make.Bytes(10, 13), File.ReadAllBytes(installed));
        if (extra == 0) Assert.False(File.Exists(updater.PartPath(m.Files[0])));
        // No state file is written, so the installed version does not advance.
        Assert.False(File.Exists(_paths.StatePath));
        Assert.Contains(extra == 0 ? "sha256" : "larger", ex.Message);
    }

    [Fact]
    public async Task Apply_installs_the_game_exes_last_and_Mir4G_exe_at_the_very_end()
    {
        var m = Publish(1,
            ("client/" + ClientRules.GameExe, Make.Bytes(10, 14)),
            ("client/" + ClientRules.GatedExe, Make.Bytes(11, 15)),
            (Pak, Make.Bytes(12, 16)));
        var updater = NewUpdater();
        await updater.ApplyAsync(updater.Plan(m));
        // Other client files come first, then the gated exe, with the game exe last.
        Assert.Equal([Pak, "client/" + ClientRules.GatedExe, "client/" + ClientRules.GameExe],
            _site.Requests.Select(r => r.Path).Where(p => p.StartsWith("client/")));
    }

    [Fact]
    public async Task Apply_of_a_partial_plan_keeps_the_installed_version()
    {
        var m = Publish(1, (Pak, Make.Bytes(12, 17)), ("launcher/GarneZo.Extra.dll", Make.Bytes(13, 18)));
        var updater = NewUpdater();
        await updater.ApplyAsync(updater.Plan(m).WithoutClientDownloads());
        Assert.True(File.Exists(Path.Combine(_paths.LauncherStageDir, "GarneZo.Extra.dll")));
        Assert.False(File.Exists(Game("MirMobile/Content/Paks/pakchunk9.pak")));
        // A partial plan stages the launcher file but leaves the pak unwritten and the installed
        // version unset.
        Assert.Null(Updater.ReadInstalledVersion(_paths));
    }
}
