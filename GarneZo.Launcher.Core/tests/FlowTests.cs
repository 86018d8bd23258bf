namespace GarneZo.Launcher.Core.Tests;

/// <summary>
/// Tests for the tray, the transfer meter and the client slot rules.
/// </summary>
public class FlowTests
{
    [Fact]
    public void Tray_hides_once_the_game_runs_and_comes_back_when_it_exits()
    {
        var tray = new TrayFlow();
        tray.PlayPressed();
        // Only the first GameRunning after a Play hides the window; a repeat gives None, and so
        // does a second GameExited.
        Assert.Equal(TrayAction.HideToTray, tray.GameRunning(minimizeToTray: true));
        Assert.Equal(TrayAction.None, tray.GameRunning(minimizeToTray: true));
        Assert.Equal(TrayAction.Restore, tray.GameExited());
        Assert.Equal(TrayAction.None, tray.GameExited());
        Assert.False(tray.InTray);
    }

    [Fact]
    public void Tray_stays_visible_without_the_setting_or_a_game_and_exit_always_exits()
    {
        var tray = new TrayFlow();
        // A running game with no Play pressed before it never hides the window.
        Assert.Equal(TrayAction.None, tray.GameRunning(true));
        tray.PlayPressed();
        Assert.Equal(TrayAction.None, tray.GameRunning(false));
        Assert.Equal(TrayAction.None, tray.GameRunning(true));
        tray.PlayPressed();
        // GameNeverAppeared drops the pending Play, so a later GameRunning does nothing.
        tray.GameNeverAppeared();
        Assert.Equal(TrayAction.None, tray.GameRunning(true));

        tray.PlayPressed();
        tray.GameRunning(true);
        // Show restores while the game still runs, so the later exit has nothing left to restore.
        Assert.Equal(TrayAction.Restore, tray.ShowRequested());
        Assert.Equal(TrayAction.None, tray.GameExited());
        tray.PlayPressed();
        tray.GameRunning(true);
        // Exit is answered every time, even once the tray has been left.
        Assert.Equal(TrayAction.Exit, tray.ExitRequested());
        Assert.Equal(TrayAction.None, tray.ShowRequested());
        Assert.Equal(TrayAction.Exit, tray.ExitRequested());
    }

    [Fact]
    public void Meter_reports_speed_and_time_left_without_resumed_bytes()
    {
        var meter = new TransferMeter();
        var t = DateTime.UnixEpoch;
        meter.Add(0, t);
        // A single sample gives no rate, so there is no estimate.
        Assert.Null(meter.Remaining(100));
        // Credited bytes were resumed, not transferred: the first second counts (1000 - 600) / 1 s
        // = 400 B/s.
        meter.Credit(600);
        meter.Add(1000, t.AddSeconds(1));
        Assert.Equal(400, meter.BytesPerSecond);
        // Over two seconds, (5_000_600 - 600) / 2 s = 2_500_000 B/s, and 10_000_000 bytes left at
        // that rate take 4 s.
        meter.Add(5_000_600, t.AddSeconds(2));
        Assert.Equal(2_500_000, meter.BytesPerSecond);
        Assert.Equal(TimeSpan.FromSeconds(4), meter.Remaining(10_000_000));
    }

    [Fact]
    public void Meter_needs_a_quarter_second_drops_old_samples_and_never_goes_negative()
    {
        var meter = new TransferMeter { Window = TimeSpan.FromSeconds(5) };
        var t = DateTime.UnixEpoch;
        meter.Add(0, t);
        meter.Add(1000, t.AddMilliseconds(200));
        // 200 ms between samples is under the quarter-second minimum, so the rate stays 0.
        Assert.Equal(0, meter.BytesPerSecond);
        meter.Add(10_000, t.AddSeconds(4));
        meter.Add(20_000, t.AddSeconds(10));   // the two oldest fall out of the window
        // The samples at 4 s and 10 s remain: (20_000 - 10_000) / 6 s is about 1666.67 B/s.
        Assert.Equal(10_000 / 6.0, meter.BytesPerSecond, 6);
        meter.Credit(1_000_000);
        meter.Add(21_000, t.AddSeconds(11));
        // A credit larger than the bytes gained would make the rate negative; it is floored at 0
        // and Remaining gives null.
        Assert.Equal(0, meter.BytesPerSecond);
        Assert.Null(meter.Remaining(1));
    }

    [Fact]
    public void Slots_show_open_clients_and_offer_play_on_a_fresh_session_only()
    {
        Assert.Equal(SlotState.Open, ClientSlots.View(1, true, null, null, true).State);

        var signed = DateTimeOffset.UnixEpoch.AddHours(10);
        var session = new ConnectedSession("Player", "https://a.test/", "t", "1", [1, 2], signed);
        // A session is fresh from its signing time up to, but not including, 8 minutes later. A
        // time before signing is not fresh.
        Assert.True(ClientSlots.IsFresh(session, signed.AddMinutes(8).AddTicks(-1)));
        Assert.False(ClientSlots.IsFresh(session, signed.AddMinutes(8)));
        Assert.False(ClientSlots.IsFresh(session, signed.AddTicks(-1)));
        Assert.False(ClientSlots.IsFresh(null, signed));
        // Once SpendKey zeroes the key, the session stops being fresh even inside the window.
        session.SpendKey();
        Assert.Equal([0, 0], session.Key);
        Assert.False(ClientSlots.IsFresh(session, signed.AddMinutes(1)));
    }

    /// <summary>
    /// Rows: the repeated pid 5 fills one slot only. The pidless flags steer the single process to
    /// the second slot. Slot 2 stays closed while its pid 7 is not running and opens once it is.
    /// </summary>
    [Theory]
    [InlineData(new[] { 0, 0 }, new[] { 5, 5 }, null, "True,False")]
    [InlineData(new[] { 0, 0 }, new[] { 5 }, new[] { false, true }, "False,True")]
    [InlineData(new[] { 0, 7 }, new[] { 5 }, null, "True,False")]
    [InlineData(new[] { 0, 7 }, new[] { 5, 7, 9 }, null, "True,True")]
    public void Open_assigns_unclaimed_processes_to_pidless_starts_then_in_slot_order(int[] pids, int[] running, bool[]? pidless, string open) =>
        Assert.Equal(open, string.Join(",", ClientSlots.Open(
            pids.Select(p => p == 0 ? (int?)null : p).ToList(), running, pidless)));

    [Fact]
    public void Slot_view_priority_and_accounts()
    {
        // Starting and Waiting disable the slot; only NeedsAccount and Ready leave it enabled.
        Assert.Equal((SlotState.Starting, false), Pair(ClientSlots.View(1, false, 1, "busy", true)));
        Assert.Equal((SlotState.Waiting, false), Pair(ClientSlots.View(2, false, 1, null, true)));
        var updating = ClientSlots.View(1, false, null, "upd", true);
        Assert.Equal((SlotState.Updating, "upd"), (updating.State, updating.Reason));
        Assert.Equal((SlotState.NeedsAccount, true), Pair(ClientSlots.View(2, false, null, null, false)));
        Assert.Equal((SlotState.Ready, true), Pair(ClientSlots.View(2, false, null, null, true)));

        // Account names match ignoring surrounding blanks and case; blank or null names never
        // match.
        Assert.True(ClientSlots.SameAccount(" Player ", "player"));
        Assert.False(ClientSlots.SameAccount(" ", " "));
        Assert.False(ClientSlots.SameAccount(null, "player"));
    }

    static (SlotState, bool) Pair(SlotView v) => (v.State, v.Enabled);
}
