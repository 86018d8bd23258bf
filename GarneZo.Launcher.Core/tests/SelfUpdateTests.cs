namespace GarneZo.Launcher.Core.Tests;

/// <summary>
/// The launcher's own update: the staged files checked before the swap, the swap script, and the
/// guard that stops a failing restart from looping. The script itself needs PowerShell and is not run.
/// </summary>
public sealed class SelfUpdateTests : IDisposable
{
    private readonly TempDir _dir = new();
    private readonly UpdaterPaths _paths;

    public SelfUpdateTests() => _paths = new UpdaterPaths(_dir.At("launcher"), _dir.At("data"), _dir.At("game"));

    public void Dispose() => _dir.Dispose();

    private string Stage(string name, byte[] bytes) => _dir.Write(Path.Combine("data", "updates", "launcher", name), bytes);

    /// <summary>
    /// The manifest lists two files. Staged are one match, one file of a listed name with the wrong
    /// bytes, and one file the manifest does not list.
    /// </summary>
    [Fact]
    public void VerifyStaged_keeps_only_files_the_signed_manifest_delivers()
    {
        var seed = ManifestSigner.GenerateSeed();
        var good = Make.Bytes(20, 1);
        var m = Make.Manifest(1, Make.Entry("launcher/GarneZo.Launcher.exe", good), Make.Entry("launcher/GarneZo.Core.dll", Make.Bytes(20, 2)));
        // Checking against the generated key yields the signed manifest that VerifyStaged needs.
        var signed = new ManifestTrust([ManifestSigner.PublicKeyOf(seed)]).Verify(Make.Envelope(m, seed), null);
        var keep = Stage("GarneZo.Launcher.exe", good);
        var tampered = Stage("GarneZo.Core.dll", Make.Bytes(20, 3));
        var stray = Stage("GarneZo.Old.dll", good);

        // The call still succeeds after deleting files: it keeps what matches and removes the
        // rest.
        Assert.True(SelfUpdate.VerifyStaged(_paths, signed));
        Assert.True(File.Exists(keep));
        Assert.False(File.Exists(tampered));
        Assert.False(File.Exists(stray));

        // The same files against an unsigned copy of the manifest: nothing is trusted.
        Assert.False(SelfUpdate.VerifyStaged(_paths, Manifest.FromJson(m.ToJson())));
        // Without a signature even the matching file goes, so the stage ends empty.
        Assert.False(File.Exists(keep));
        Assert.False(SelfUpdate.HasStaged(_paths));
    }

    [Fact]
    public void Script_waits_for_the_launcher_quotes_its_paths_and_removes_the_stage_only_after_a_copy()
    {
        // The apostrophe in the folder name tests quoting: a PowerShell single-quoted string
        // doubles it ('').
        var paths = new UpdaterPaths(_dir.At("it's launcher"), _dir.At("data"), "");
        var script = SelfUpdate.BuildScript(paths, 4242, _dir.At("it's launcher/GarneZo.Launcher.exe"));

        Assert.Contains("Wait-Process -Id 4242", script);
        Assert.Contains("$dest = '" + _dir.At("it''s launcher") + "'", script);
        Assert.Contains("$stage = '" + paths.LauncherStageDir + "'", script);
        // The stage is removed only after a copy, so a failed copy leaves the files for the next
        // try.
        Assert.Contains("if ($copied) { try { Remove-Item -LiteralPath $stage", script);
        Assert.EndsWith("Start-Process -FilePath '" + _dir.At("it''s launcher/GarneZo.Launcher.exe") + "'\r\n}\r\n", script);
    }

    [Fact]
    public void Guard_allows_two_attempts_per_sequence_and_a_damaged_record_blocks_until_cleared()
    {
        // Each sequence gets two attempts and the third is refused. A new sequence starts its own
        // count.
        var guard = new SelfUpdateGuard(_paths.SelfUpdateGuardPath);
        Assert.True(guard.TryBegin(7));
        Assert.True(guard.TryBegin(7));
        Assert.False(guard.TryBegin(7));
        Assert.False(guard.Allows(7));
        Assert.True(guard.TryBegin(8));
        Assert.True(guard.Allows(8));

        // An unreadable record blocks every sequence until Clear, so a damaged file cannot restart
        // the loop.
        File.WriteAllText(_paths.SelfUpdateGuardPath, "{ broken");
        Assert.False(guard.Allows(9));
        Assert.False(guard.TryBegin(9));
        guard.Clear();
        Assert.True(guard.TryBegin(9));
    }
}
