using System.Collections.ObjectModel;

namespace GarneZo.Launcher.Core;

/// <summary>The login anti-spam countdown: before the login sequence the launcher waits a
/// random time in [0, cap] where <c>cap</c> comes from the server's
/// <c>loginJitterMaxSec</c>, never above <see cref="CapSec"/>.
/// The wait shows a countdown and ends on a login cancel.</summary>
public static class LoginJitter
{
    public const string Field = "loginJitterMaxSec";
    public const string CountdownKey = "panel.wait.countdown";
    public const string CancelKey = "panel.wait.cancel";
    public const string CancelledKey = "panel.wait.cancelled";
    public const int CapSec = 60;

    /// <summary>Clamps a server value: null, NaN, 0 and negatives disable the wait,
    /// then floor + cap apply.</summary>
    public static int Clamp(double? maxSec)
    {
        // The pattern is false for null, zero, negatives and NaN alike, so each of these returns
        // 0.
        if (maxSec is not > 0) return 0;
        var v = maxSec.Value;
        // The value is floored before the cap: 2.9 gives 2, and 90 gives 60.
        return double.IsNaN(v) ? 0 : (int)Math.Min(Math.Floor(v), CapSec);
    }

    /// <summary>The one cap rule: InvalidCredentials disables the wait (the message must
    /// show immediately), otherwise the clamp.</summary>
    public static int MaxFor(int serverMaxSec, LoginOutcome? lastOutcome)
        => lastOutcome == LoginOutcome.InvalidCredentials ? 0 : Clamp(serverMaxSec);

    /// <summary>Draws the delay for a cap: 0 when disabled, else a uniform value in
    /// [0, cap] after clamping/flooring the value at draw time. <c>unit</c> is the draw
    /// seam tests pin.</summary>
    public static TimeSpan Pick(int maxSec, Func<double> unit)
    {
        var v = Clamp(maxSec);
        if (v == 0) return TimeSpan.Zero;
        // The draw is clamped to [0, 1], so a seam returning out-of-range values stays within the
        // cap. A draw of 0.25 with a cap of 10 gives 2500 ms.
        return TimeSpan.FromMilliseconds(Math.Round(Math.Clamp(unit(), 0, 1) * v * 1000));
    }

    /// <summary>Draws the delay for a cap through the shared system PRNG.</summary>
    public static TimeSpan Pick(int maxSec) => Pick(maxSec, Random.Shared.NextDouble);

    /// <summary>Whole seconds the countdown shows, rounded UP: the displayed count may never
    /// reach 0 while real delay remains (0.5s left shows "1").</summary>
    public static int SecondsLeft(TimeSpan left) =>
        left <= TimeSpan.Zero ? 0 : (int)Math.Ceiling(left.TotalSeconds - 1e-9);

    /// <summary>Waits out <paramref name="delay"/> in slices up to the next whole second,
    /// reporting each new whole-second count through <paramref name="tick"/> (first call
    /// right away, last 1), with ~1 ms of resolution at the end. True on normal elapse;
    /// false when cancelled (the wait ends at once).</summary>
    public static async Task<bool> WaitAsync(TimeSpan delay, Action<int>? tick, CancellationToken ct, TimeProvider? clock = null)
    {
        clock ??= TimeProvider.System;
        // The token is checked before the delay, so a cancelled token returns false even for a
        // zero delay.
        if (ct.IsCancellationRequested) return false;
        if (delay <= TimeSpan.Zero) return true;
        var start = clock.GetTimestamp();
        // Only a cancel of this token maps to false; any other OperationCanceledException
        // propagates.
        try
        {
            while (true)
            {
                // Elapsed time is measured from one fixed start each pass, so late wake-ups don't
                // add up.
                var left = delay - clock.GetElapsedTime(start);
                var s = SecondsLeft(left);
                if (s == 0) return true;
                tick?.Invoke(s);
                // Each sleep lasts only until the shown count drops by one. With 2.4 s left the
                // tick shows 3, the slice is 0.4 s, and the next pass shows 2.
                var slice = left - TimeSpan.FromSeconds(s - 1);
                // This delay runs on the supplied TimeProvider, so a fake clock drives the whole
                // wait.
                await Task.Delay(slice <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : slice, clock, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return false; }
    }

    /// <summary>Lang keys the countdown needs.</summary>
    public static IReadOnlyList<string> TextKeys { get; } =
        new ReadOnlyCollection<string>([CountdownKey, CancelKey, CancelledKey]);
}
