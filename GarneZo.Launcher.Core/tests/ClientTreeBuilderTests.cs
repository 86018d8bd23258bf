namespace GarneZo.Launcher.Core.Tests;

/// <summary>
/// What the client tree build refuses before it links anything. Hard links need Windows, so the
/// linking itself is not run here.
/// </summary>
public sealed class ClientTreeBuilderTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    [Theory]
    [InlineData("gate-without-stub", typeof(InvalidOperationException))]
    [InlineData("stub-without-gate", typeof(InvalidOperationException))]
    [InlineData("no-reference", typeof(DirectoryNotFoundException))]
    [InlineData("tree-inside-reference", typeof(InvalidOperationException))]
    [InlineData("reference-inside-tree", typeof(InvalidOperationException))]
    [InlineData("no-cef-helper", typeof(InvalidDataException))]
    public void Build_refuses_an_unsafe_layout_before_touching_the_disk(string kind, Type refused)
    {
        // Gate data without a stub, or a stub without gate data, is refused.
        var gate = kind == "gate-without-stub" ? new GatePatch() : null;
        var patcher = new ClientPatcher(new ClientPatchData(ClientRules.GatedExe, [0],
            new BuildVersionPatch("MirMobile/Content/additional/buildversion.ini"), [], gate));
        byte[]? stub = kind == "stub-without-gate" ? [0x4D, 0x5A] : null;
        _dir.Write("ref/MirMobile/Binaries/Win64/Mir4G.exe", new byte[64]);
        // Every case but one has the CEF helper in the reference folder.
        if (kind != "no-cef-helper")
            _dir.Write("ref/" + UpdaterPolicy.CefHelperSource, [1]);
        var (reference, tree) = kind switch
        {
            "no-reference" => (_dir.At("missing"), _dir.At("tree")),
            "tree-inside-reference" => (_dir.At("ref"), _dir.At("ref/tree")),
            "reference-inside-tree" => (_dir.At("ref"), _dir.Root),
            _ => (_dir.At("ref"), _dir.At("tree")),
        };
        // Snapshot of the folder: every refusal must leave the disk exactly as it was.
        var before = _dir.Listing();

        Assert.Throws(refused, () => ClientTreeBuilder.Build(reference, tree, patcher, new ServerTarget("play.test"), gateStub: stub));

        Assert.Equal(before, _dir.Listing());
    }

    [Fact]
    public void Patch_paks_whose_names_differ_only_in_case_are_refused()
    {
        // Lookups ignore case, so "ta_2.PAK" finds TA_2.pak. Two names that differ only in case
        // throw instead.
        Assert.Equal(6, ClientTreeBuilder.PakSizes([("TA_1.pak", 5), ("TA_2.pak", 6)])["ta_2.PAK"]);
        Assert.Throws<InvalidDataException>(() => ClientTreeBuilder.PakSizes([("TA_1.pak", 5), ("ta_1.PAK", 5)]));
    }
}
