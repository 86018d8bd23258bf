using System.Text;

namespace GarneZo.Launcher.Core.Tests;

public sealed class ClientPatchingTests : IDisposable
{
    private const string Exe = ClientRules.GameExe;
    private const string Ini = "MirMobile/Content/additional/buildversion.ini";
    private const string Movie = "MirMobile/Content/Movies/intro.bin";
    private static readonly ServerTarget Server = new("s.game-portal.example");
    /// <summary>
    /// A stock ini pointing at another host, with CRLF line ends and a quoted URL.
    /// </summary>
    private static readonly byte[] OldIni =
        "[Info]\r\nServerInfoURL=\"http://old.game-portal.example:7100/serverinfo/serverinfo.json\"\r\n"u8.ToArray();

    private readonly LaunchFixture _f = new();
    /// <summary>
    /// The login URL goes into the slots at offsets 64 and 160. The movie gets two bytes written at
    /// offset 2.
    /// </summary>
    private readonly ClientPatcher _patcher = new(ClientPatchData.Parse($$"""
        {"installedExe": "{{Exe}}", "loginSlots": [64, 160], "buildVersion": {"path": "{{Ini}}"},
         "files": [{"path": "{{Movie}}", "edits": [{"offset": 2, "hex": "beef"}]}]}
        """)!);

    public void Dispose() => _f.Dispose();

    /// <summary>
    /// A 256-byte exe whose bytes 1..255 differ, so a write at the wrong place shows. A different
    /// first byte gives a different exe.
    /// </summary>
    private static byte[] Stock(byte first = 0) => [first, .. Enumerable.Range(1, 255).Select(i => (byte)i)];

    private void Install(byte[] exe, byte[] ini)
    {
        _f.Put(Exe, exe);
        _f.Put(Ini, ini);
        // Eight bytes is enough for the two-byte edit at offset 2.
        _f.Put(Movie, new byte[8]);
    }

    [Fact]
    public void Apply_patches_the_client_for_the_server_and_Inspect_then_finds_it_ready()
    {
        Install(Stock(), OldIni);
        var before = _patcher.Inspect(_f.Game, Server);
        Assert.True(before is { Installed: true, Ready: false, CanPatchLocally: true }, string.Join("; ", before.Problems));

        _patcher.Apply(_f.Game, Server, "ko");

        var after = _patcher.Inspect(_f.Game, Server);
        Assert.True(after.Ready, string.Join("; ", after.Problems));
        var exe = File.ReadAllBytes(PathUtil.Combine(_f.Game, Exe));
        // The language-specific login URL sits in ASCII at slot 160.
        Assert.Equal(Server.LoginUrl("ko"), Encoding.ASCII.GetString(exe, 160, Server.LoginUrl("ko").Length));
        // The backup holds the exe as it was before patching.
        Assert.Equal(Stock(), File.ReadAllBytes(PathUtil.Combine(_f.Game, Exe) + ClientPatcher.OrigSuffix));
        // The launcher's own ticket in the ServerInfoURL still counts as this server; another server does not.
        LauncherTicket.Write(PathUtil.Combine(_f.Game, Ini), new string('t', 20));
        Assert.True(_patcher.Inspect(_f.Game, Server).Ready);
        Assert.False(_patcher.Inspect(_f.Game, new ServerTarget("t.game-portal.example")).Ready);
    }

    [Fact]
    public void Patching_after_an_update_replaced_the_exe_keeps_the_newer_exe()
    {
        Install(Stock(), OldIni);
        _patcher.Apply(_f.Game, Server, "en");
        // An update puts a newer, unpatched exe of another size in place.
        byte[] newer = [.. Stock(first: 7), .. new byte[64]];
        _f.Put(Exe, newer);

        _patcher.Apply(_f.Game, Server, "en");

        var exe = File.ReadAllBytes(PathUtil.Combine(_f.Game, Exe));
        // The patched exe is built from the newer exe, not from the older backup.
        Assert.Equal(_patcher.BuildPatchedExe(newer, Server, "en"), exe);
        var state = _patcher.Inspect(_f.Game, Server);
        Assert.True(state.Ready, string.Join("; ", state.Problems));
    }

    [Fact]
    public void A_delivered_exe_patched_here_in_another_language_still_plans_as_delivered()
    {
        // Delivered as ClientTreeBuilder builds it: language "en".
        var delivered = _patcher.BuildPatchedExe(Stock(), Server, "en");
        Install(delivered, OldIni);
        _patcher.Apply(_f.Game, Server, "ja");
        // The updater's hook as the launcher's NewUpdater sets it.
        InstalledEquivalence equivalent = (rel, file, entry, ct) =>
            string.Equals(PathUtil.Normalize(rel), _patcher.Data.InstalledExe, StringComparison.OrdinalIgnoreCase)
            && _patcher.MatchesDelivered(file, entry, Server, ct);

        var plan = _f.Plan(LaunchFixture.Remote(false, LaunchFixture.Entry("client/" + Exe, delivered)), equivalent);
        // Patching the "en" delivery again in "ja" must not make the updater download it anew.
        Assert.Equal(PlannedState.Unchanged, Assert.Single(plan.Files).State);

        var newer = _patcher.BuildPatchedExe(Stock(first: 9), Server, "en");
        plan = _f.Plan(LaunchFixture.Remote(false, LaunchFixture.Entry("client/" + Exe, newer)), equivalent);
        // A delivery built from another stock exe is a real change and is downloaded.
        Assert.Equal(PlannedState.Download, Assert.Single(plan.Files).State);
    }

    [Fact]
    public void Inspect_tells_a_missing_client_from_one_it_cannot_patch_here()
    {
        Assert.False(_patcher.Inspect(_f.Game, Server).Installed);

        Install(new byte[100], OldIni);   // the slot at 160 lies past this exe's end
        Assert.True(_patcher.Inspect(_f.Game, Server) is { Installed: true, Ready: false, CanPatchLocally: false });

        Install(Stock(), "[Info]\r\n"u8.ToArray());   // no ServerInfoURL line to point at the server
        Assert.True(_patcher.Inspect(_f.Game, Server) is { Installed: true, Ready: false, CanPatchLocally: false });
        // A client it cannot patch locally makes Apply throw.
        Assert.Throws<InvalidDataException>(() => _patcher.Apply(_f.Game, Server, "en"));
    }

    [Fact]
    public void Apply_keeps_the_ticket_a_sign_in_wrote_before_the_patch()
    {
        Install(Stock(), OldIni);
        var ini = PathUtil.Combine(_f.Game, Ini);
        var ticket = new string('k', 24);
        // The ticket is written before Apply and must survive it.
        LauncherTicket.Write(ini, ticket);

        _patcher.Apply(_f.Game, Server, "en");

        Assert.Contains(LauncherTicket.WithTicket(Server.ServerInfoUrl, ticket), File.ReadAllText(ini));
        Assert.True(_patcher.Inspect(_f.Game, Server).Ready);
    }
}
