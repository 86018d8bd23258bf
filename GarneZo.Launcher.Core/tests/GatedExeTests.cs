namespace GarneZo.Launcher.Core.Tests;

public sealed class GatedExeTests : IDisposable
{
    private static readonly byte[] GameBytes = [1, 2, 3, 4];
    private readonly LaunchFixture _f = new();

    public void Dispose() => _f.Dispose();

    /// <summary>
    /// The manifest delivers only the gated exe under client/, with the same bytes the tests put on
    /// disk.
    /// </summary>
    private static Manifest Delivering(bool signed) =>
        LaunchFixture.Remote(signed, LaunchFixture.Entry("client/" + ClientRules.GatedExe, GameBytes));

    [Fact]
    public void The_legacy_gated_exe_is_renamed_and_then_plans_as_delivered()
    {
        var legacy = _f.Put(ClientRules.LegacyGatedExe, GameBytes);

        // After the rename the file on disk is the one the plan expects, so it plans as Unchanged
        // and is not downloaded again.
        Assert.True(ClientRules.MigrateGatedExe(_f.Game, ClientRules.GatedExe));

        Assert.False(File.Exists(legacy));
        Assert.Equal(PlannedState.Unchanged, Assert.Single(_f.Plan(Delivering(signed: true)).Files).State);
        // A second migration finds nothing to rename and returns false.
        Assert.False(ClientRules.MigrateGatedExe(_f.Game, ClientRules.GatedExe));
    }

    [Theory]
    [InlineData(true, true, true)]     // signed plan, new exe verified: the orphan goes
    [InlineData(false, true, false)]   // unsigned list: proves nothing
    [InlineData(true, false, false)]   // the new exe is still to be downloaded
    public void The_orphan_legacy_exe_goes_only_after_a_verified_plan(bool signed, bool newExeVerified, bool removed)
    {
        var legacy = _f.Put(ClientRules.LegacyGatedExe, GameBytes);
        _f.Put(ClientRules.GatedExe, newExeVerified ? GameBytes : [9]);
        // With the new name taken, the legacy file is not renamed over it.
        Assert.False(ClientRules.MigrateGatedExe(_f.Game, ClientRules.GatedExe));   // the new name is taken

        // Removal needs both a signed manifest and a plan that found the new exe matching.
        Assert.Equal(removed, ClientRules.RemoveLegacyGatedExe(_f.Game, _f.Plan(Delivering(signed))));
        Assert.Equal(!removed, File.Exists(legacy));
    }
}
