namespace GarneZo.Launcher.Core.Tests;

public sealed class DiskSpaceTests : IDisposable
{
    private const string A = "MirMobile/Content/Paks/a.pak", B = "MirMobile/Content/Paks/b.pak";
    private readonly LaunchFixture _f = new();

    public void Dispose() => _f.Dispose();

    /// <summary>
    /// The first byte tells the two entries apart; the size is the whole length.
    /// </summary>
    private static byte[] Bytes(int size, byte mark) => [mark, .. new byte[size - 1]];

    [Fact]
    public void A_plan_needing_more_than_is_free_reports_the_volume_short()
    {
        var plan = _f.Plan(LaunchFixture.Remote(false,
            LaunchFixture.Entry("client/" + A, Bytes(300, 1)), LaunchFixture.Entry("client/" + B, Bytes(200, 2))));
        var volume = Path.GetPathRoot(Path.GetFullPath(_f.Data))!;

        // Only the data volume is short. Needed is 300 + 200 = 500 against 450 free, so 50 are
        // missing.
        var shortfall = Assert.Single(DiskSpace.Check(plan, _f.Paths, v => v == volume ? 450 : long.MaxValue));

        Assert.Equal((volume, 500L, 450L, 50L), (shortfall.Volume, shortfall.Needed, shortfall.Available, shortfall.Missing));
        Assert.Empty(DiskSpace.Check(plan, _f.Paths, _ => 500));
    }

    [Fact]
    public void Files_replaced_in_place_need_the_peak_less_what_is_already_downloaded()
    {
        _f.Put(A, new byte[300]);
        _f.Put(B, new byte[300]);
        var a = LaunchFixture.Entry("client/" + A, Bytes(300, 1));
        // A 100-byte partial download of a counts as already on disk, leaving 200 of its 300 to
        // fetch.
        var part = _f.NewUpdater().PartPath(a);
        Directory.CreateDirectory(Path.GetDirectoryName(part)!);
        File.WriteAllBytes(part, new byte[100]);
        var plan = _f.Plan(LaunchFixture.Remote(false, a, LaunchFixture.Entry("client/" + B, Bytes(300, 2))));

        // a: 200 more bytes, then its old 300 go; b: 300 at most on top of that. The sum would say 500.
        Assert.Empty(DiskSpace.Check(plan, _f.Paths, _ => 200));
        // At 199 free, the 200-byte peak is one byte short.
        Assert.Equal(200, Assert.Single(DiskSpace.Check(plan, _f.Paths, _ => 199)).Needed);
    }
}
