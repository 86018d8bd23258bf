/*
 * Pure rules for the update gate: exponential backoff delays, whether the game may start, and
 * which automatic step comes next for an update plan.
 */
namespace GarneZo.Launcher.Core;

public sealed record Backoff(TimeSpan First, TimeSpan Max)
{
	public static readonly Backoff Download = new Backoff(TimeSpan.FromSeconds(1.0), TimeSpan.FromSeconds(15.0));

	public TimeSpan Delay(int failures)
	{
		if (failures <= 0 || First <= TimeSpan.Zero)
		{
			return TimeSpan.Zero;
		}

		// Doubles from First per failure, kept in double and compared with Max before the cast so
		// large counts cannot overflow; Download gives 1, 2, 4, 8, then 15 seconds.
		int exponent = Math.Min(failures - 1, 30);
		double ticks = First.Ticks * Math.Pow(2.0, exponent);
		if (!(ticks >= Max.Ticks))
		{
			return TimeSpan.FromTicks((long)ticks);
		}

		return Max;
	}
}

public static class UpdateGate
{
	public static readonly TimeSpan RecheckInterval = TimeSpan.FromMinutes(15.0);

	public static readonly Backoff RetryBackoff = new Backoff(TimeSpan.FromSeconds(15.0), TimeSpan.FromMinutes(5.0));

	public static bool CanPlay(UpdateGateState state, UpdatePlan plan)
	{
		if (state == UpdateGateState.UpToDate)
		{
			Manifest remote;
			if (plan != null && (remote = plan.Remote) != null && remote.Signed && plan.PendingCount == 0)
			{
				return !plan.NeedsRestart;
			}

			return false;
		}

		return false;
	}

	public static AutoUpdateAction Next(UpdatePlan plan, bool gameRunning, bool restartAllowed)
	{
		// Unlike CanPlay, plan and plan.Remote must be non-null here.
		if (!plan.Remote.Signed)
		{
			return AutoUpdateAction.None;
		}

		if (plan.PendingCount > 0)
		{
			if (gameRunning && plan.PendingCount <= plan.ClientPendingCount)
			{
				return AutoUpdateAction.WaitForGame;
			}

			return AutoUpdateAction.Download;
		}

		if (!plan.NeedsRestart)
		{
			return AutoUpdateAction.None;
		}

		if (!gameRunning)
		{
			if (!restartAllowed)
			{
				return AutoUpdateAction.None;
			}

			return AutoUpdateAction.Restart;
		}

		return AutoUpdateAction.WaitForGame;
	}

	public static UpdatePlan ToDownload(UpdatePlan plan, bool gameRunning)
	{
		if (!gameRunning || plan.ClientPendingCount <= 0)
		{
			return plan;
		}

		return plan.WithoutClientDownloads();
	}

	public static UpdateGateState Settle(UpdateGateState state, AutoUpdateAction last)
	{
		// A Pending state becomes Failed unless the last action was waiting for the game.
		if (state != UpdateGateState.Pending || last == AutoUpdateAction.WaitForGame)
		{
			return state;
		}

		return UpdateGateState.Failed;
	}

	public static bool RetriesByItself(UpdateGateState state)
	{
		return state is UpdateGateState.Offline or UpdateGateState.Failed;
	}
}
