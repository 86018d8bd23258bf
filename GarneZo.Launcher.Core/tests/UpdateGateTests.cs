namespace GarneZo.Launcher.Core.Tests;

public class UpdateGateTests
{
    [Fact]
    public void Update_cycle_waits_for_the_game_then_opens_play_once_the_plan_is_empty()
    {
        var remote = LaunchFixture.Remote(true);
        var plan = Plan(remote, (UpdateTarget.Client, PlannedState.Download), (UpdateTarget.Data, PlannedState.Unchanged));

        // While the game runs, a pending client download waits. Settle keeps Pending, and play
        // stays closed.
        var last = UpdateGate.Next(plan, gameRunning: true, restartAllowed: true);
        Assert.Equal(AutoUpdateAction.WaitForGame, last);
        Assert.Equal(UpdateGateState.Pending, UpdateGate.Settle(UpdateGateState.Pending, last));
        Assert.False(UpdateGate.CanPlay(UpdateGateState.Pending, plan));
        Assert.Equal(AutoUpdateAction.Download, UpdateGate.Next(plan, gameRunning: false, restartAllowed: true));

        var done = Plan(remote, (UpdateTarget.Client, PlannedState.Unchanged));
        Assert.Equal(AutoUpdateAction.None, UpdateGate.Next(done, false, true));
        // Play opens only when the state is UpToDate and nothing is pending.
        Assert.True(UpdateGate.CanPlay(UpdateGateState.UpToDate, done));
    }

    [Fact]
    public void Play_needs_a_signed_complete_plan_without_a_restart()
    {
        var signed = LaunchFixture.Remote(true);
        // Play is refused for a null plan, an unsigned manifest, a pending download, a staged
        // launcher that needs a restart, and an offline state.
        Assert.False(UpdateGate.CanPlay(UpdateGateState.UpToDate, null!));
        Assert.False(UpdateGate.CanPlay(UpdateGateState.UpToDate, Plan(LaunchFixture.Remote(false))));
        Assert.False(UpdateGate.CanPlay(UpdateGateState.UpToDate, Plan(signed, (UpdateTarget.Data, PlannedState.Download))));
        Assert.False(UpdateGate.CanPlay(UpdateGateState.UpToDate, Plan(signed, (UpdateTarget.Launcher, PlannedState.Staged))));
        Assert.False(UpdateGate.CanPlay(UpdateGateState.Offline, Plan(signed)));
    }

    /// <summary>
    /// An unsigned plan never acts. A staged launcher restarts only when allowed and the game is
    /// closed.
    /// </summary>
    [Theory]
    [InlineData(false, UpdateTarget.Launcher, PlannedState.Download, true, true, AutoUpdateAction.None)]
    [InlineData(true, UpdateTarget.Launcher, PlannedState.Download, true, true, AutoUpdateAction.Download)]
    [InlineData(true, UpdateTarget.Launcher, PlannedState.Staged, false, true, AutoUpdateAction.Restart)]
    [InlineData(true, UpdateTarget.Launcher, PlannedState.Staged, false, false, AutoUpdateAction.None)]
    [InlineData(true, UpdateTarget.Launcher, PlannedState.Staged, true, true, AutoUpdateAction.WaitForGame)]
    public void Next_action(bool signed, UpdateTarget target, PlannedState state, bool gameRunning, bool restartAllowed, AutoUpdateAction next) =>
        Assert.Equal(next, UpdateGate.Next(Plan(LaunchFixture.Remote(signed), (target, state)), gameRunning, restartAllowed));

    [Fact]
    public void Settle_fails_only_a_pending_state_not_left_waiting_for_the_game()
    {
        // A pending state settled by any action other than waiting becomes Failed. Other states
        // are kept as they are.
        Assert.Equal(UpdateGateState.Failed, UpdateGate.Settle(UpdateGateState.Pending, AutoUpdateAction.Download));
        Assert.Equal(UpdateGateState.Paused, UpdateGate.Settle(UpdateGateState.Paused, AutoUpdateAction.None));
    }

    [Fact]
    public void Running_game_keeps_client_files_out_of_the_download()
    {
        var plan = Plan(LaunchFixture.Remote(true), (UpdateTarget.Client, PlannedState.Download), (UpdateTarget.Launcher, PlannedState.Download));
        // While the game runs, client files are stripped and the copy is marked Partial. The
        // original plan keeps both files.
        var launcherOnly = UpdateGate.ToDownload(plan, gameRunning: true);
        Assert.Equal((1, 0, true), (launcherOnly.PendingCount, launcherOnly.ClientPendingCount, launcherOnly.Partial));
        Assert.Same(plan, UpdateGate.ToDownload(plan, gameRunning: false));
        Assert.Equal(2, plan.PendingCount);
    }

    /// <summary>
    /// 0 failures wait nothing and 4 wait 8 s. int.MaxValue is held at the 15 s cap without
    /// overflowing.
    /// </summary>
    [Theory]
    [InlineData(0, 0)]
    [InlineData(4, 8)]
    [InlineData(int.MaxValue, 15)]
    public void Download_backoff_doubles_up_to_its_cap(int failures, int seconds) =>
        Assert.Equal(TimeSpan.FromSeconds(seconds), Backoff.Download.Delay(failures));

    [Fact]
    public void Retries_back_off_and_reset_when_up_to_date_or_retried_by_hand()
    {
        var retries = new RetrySchedule();
        var now = DateTime.UtcNow;
        // A refused update is not retried.
        Assert.Null(retries.After(UpdateGateState.Refused, false, 1, now));
        // Each Offline retry doubles the wait: 15, 30 then 60 s.
        Assert.Equal(new TimeSpan?[] { TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60) },
            Enumerable.Range(0, 3).Select(_ => retries.After(UpdateGateState.Offline, false, 1, now)));
        // Manual resets the count, so the next failure waits 15 s again.
        retries.Manual();
        Assert.Equal(TimeSpan.FromSeconds(15), retries.After(UpdateGateState.Failed, false, 1, now));
        for (int i = 0; i < 10; i++) retries.After(UpdateGateState.Failed, false, 1, now);
        // After twelve failures in a row, the wait is capped at 5 minutes.
        Assert.Equal(TimeSpan.FromMinutes(5), retries.After(UpdateGateState.Failed, false, 1, now));
        // Being up to date stops retries and clears the failure count.
        Assert.Null(retries.After(UpdateGateState.UpToDate, false, 1, now));
        Assert.Equal(0, retries.Failures);
    }

    [Fact]
    public void Integrity_failures_hold_the_download_per_sequence_then_stop()
    {
        var retries = new RetrySchedule();
        var now = DateTime.UtcNow;
        // An integrity failure holds the download for 30 minutes, but only for that sequence.
        Assert.Equal(TimeSpan.FromMinutes(30), retries.After(UpdateGateState.Failed, true, 7, now));
        Assert.True(retries.HoldsDownload(7, now));
        Assert.False(retries.HoldsDownload(8, now));
        // 20 minutes into the hold, 10 remain.
        Assert.Equal(TimeSpan.FromMinutes(10), retries.ResumesIn(7, now.AddMinutes(20)));
        Assert.False(retries.HoldsDownload(7, now.AddMinutes(30)));

        // Manual does not clear integrity failures for the sequence. Its failures wait 30, 60 and
        // 60 minutes, then the fourth stops for good.
        retries.Manual();
        Assert.Equal(TimeSpan.FromMinutes(60), retries.After(UpdateGateState.Failed, true, 7, now));
        Assert.Equal(TimeSpan.FromMinutes(60), retries.After(UpdateGateState.Failed, true, 7, now));
        Assert.Null(retries.After(UpdateGateState.Failed, true, 7, now));
        Assert.True(retries.HoldsDownload(7, now.AddYears(1)));
        Assert.Null(retries.ResumesIn(7, now));

        // A new sequence starts again at 30 minutes, and the count covers only that sequence.
        Assert.Equal(TimeSpan.FromMinutes(30), retries.After(UpdateGateState.Failed, true, 8, now));
        Assert.Equal(1, retries.IntegrityFailures);
    }

    static UpdatePlan Plan(Manifest remote, params (UpdateTarget Target, PlannedState State)[] files)
    {
        var plan = new UpdatePlan { Remote = remote };
        foreach (var (target, state) in files)
        {
            // Each path is unique by its index. The empty hash is never checked because the gate
            // does not hash.
            var rel = $"{target}/{plan.Files.Count}.bin";
            plan.Files.Add(new PlannedFile(new ManifestEntry(rel, 10, ""), new UpdatePlacement(target, rel), rel, state) { Exists = true });
        }
        return plan;
    }
}
