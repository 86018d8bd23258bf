namespace GarneZo.Launcher.Core;

/// <summary>
/// Two-client coordination. Two clients, each with its own TokenID.
/// </summary>
public sealed record SlotView(int Slot, SlotState State, bool Enabled, string StatusKey, string? Reason);

public static class ClientSlots
{
    public const int Count = 2;

    public static bool IsSlot(int slot) => slot is >= 1 and <= Count;

    public static readonly TimeSpan FreshFor = TimeSpan.FromMinutes(8);

    /// <summary>
    /// Fresh means not spent and signed within the last 8 minutes: signed at 10:00 passes until
    /// just before 10:08. A SignedAt later than now fails.
    /// </summary>
    public static bool IsFresh(ConnectedSession? session, DateTimeOffset now) =>
        session is not null && !session.Used && now - session.SignedAt < FreshFor && now >= session.SignedAt;

    /// <summary>
    /// Null or blank names never match, not even each other. The comparison ignores case and
    /// surrounding spaces.
    /// </summary>
    public static bool SameAccount(string? a, string? b) =>
        !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b)
        && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Which slots look open. Assignment is by PID, attach order
    /// when two are running without saved PIDs.</summary>
    public static bool[] Open(
        IReadOnlyList<int?> pids, IReadOnlyCollection<int> running, IReadOnlyList<bool>? startedWithoutPid = null)
    {
        var open = new bool[Count];
        var assigned = 0;

        for (var i = 0; i < Count && i < pids.Count; i++)
        {
            if (pids[i] is { } pid && running.Contains(pid))
            {
                open[i] = true;
                assigned++;
            }
        }

        // A slot that was started without a recorded PID takes a running
        // process that no saved PID accounts for before any other slot does.
        var orphans = running.Distinct().Count() - assigned;
        // Duplicates in running count once. Example: pids [100, null] and running {100, 200, 300}
        // give slot 1 by PID and 2 orphans; slot 2 takes one, the other stays unassigned.
        for (var i = 0; i < Count && orphans > 0 && startedWithoutPid is not null && i < startedWithoutPid.Count; i++)
        {
            if (!open[i] && startedWithoutPid[i])
            {
                open[i] = true;
                orphans--;
            }
        }

        // The rest attach in slot order.
        for (var i = 0; i < Count && orphans > 0; i++)
        {
            if (!open[i])
            {
                open[i] = true;
                orphans--;
            }
        }

        return open;
    }

    /// <summary>One slot's display state. Priority: client open → starting
    /// → waiting to start → updating → needs account → ready.</summary>
    public static SlotView View(int slot, bool open, int? starting, string? updatesReason, bool hasAccount)
    {
        // Order matters: while any slot is starting, every other closed slot waits. Only
        // NeedsAccount and Ready are enabled.
        if (open)
        {
            return new(slot, SlotState.Open, false, "panel.client.open", null);
        }

        if (starting == slot)
        {
            return new(slot, SlotState.Starting, false, "panel.client.starting", null);
        }

        if (starting is not null)
        {
            return new(slot, SlotState.Waiting, false, "panel.client.wait", null);
        }

        if (updatesReason is not null)
        {
            return new(slot, SlotState.Updating, false, "panel.client.updating", updatesReason);
        }

        if (!hasAccount)
        {
            return new(slot, SlotState.NeedsAccount, true, "panel.client.other", null);
        }

        return new(slot, SlotState.Ready, true, "panel.client.ready", null);
    }
}
