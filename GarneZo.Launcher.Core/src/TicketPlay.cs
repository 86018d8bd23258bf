namespace GarneZo.Launcher.Core;

/// <summary>The Play-time ticket decision: turns a <see cref="TicketResult"/> into the
/// preflight gate. Pure (the ini write is injected).</summary>
public static class TicketPlay
{
    public const string BusyKey = "play.err.ticket.busy";
    public const string NetworkKey = "play.err.ticket.network";
    public const string ServerKey = "play.err.ticket.server";
    public const string IniKey = "play.err.ticket.ini";

    /// <summary>Maps a ticket outcome to the Play step. A served ticket is written to the
    /// <c>.ini</c> (null clears it). <paramref name="lastKnownRequired"/> is a cached
    /// requirement for when the answer carries none; a failed .ini write blocks Play only
    /// when a ticket is required.</summary>
    public static TicketStep Decide(TicketResult result, bool? lastKnownRequired, Action<string?> writeIni)
    {
        // The answer's own flag wins over the cached one, and with neither the ticket counts as
        // not required. For example, Required null with lastKnownRequired true gives required.
        var required = result.Required ?? lastKnownRequired ?? false;
        if (result.Outcome == TicketOutcome.Issued)
        {
            try
            {
                // Success is returned only after the write. A null ticket in an Issued answer
                // clears the .ini.
                writeIni(result.Ticket);
                return new TicketStep(true, result.Ticket, null, "");
            }
            catch (Exception ex) when (IsIniFailure(ex))
            {
                // When the write fails, the step never carries the ticket, even when Play goes on
                // without it.
                return required
                    ? new TicketStep(false, null, IniKey, "ticket not written: " + ex.Message)
                    : new TicketStep(true, null, null, "ticket not written, starting without (not required): " + ex.Message);
            }
        }

        if (result.Outcome == TicketOutcome.Failed && required)
        {
            // A confirmed requirement (flag in the answer, or the cached one) means the
            // server refuses a ticket-less login: a hard stop with an actionable message.
            var key = result.Failure switch
            {
                TicketFailure.Busy => BusyKey,
                TicketFailure.Network => NetworkKey,
                _ => ServerKey,
            };
            return new TicketStep(false, null, key, result.Error);
        }

        // Outcomes other than Issued and required Failed end here. Any ticket left in the .ini is
        // cleared, so the game starts without one.
        var note = result.Outcome == TicketOutcome.Failed ? result.Error + ", starting without a ticket (not required)" : "";
        // A failed reset never blocks Play; it is only appended to the note.
        try { writeIni(null); }
        catch (Exception ex) when (IsIniFailure(ex)) { note += (note.Length > 0 ? "; " : "") + "ini not reset: " + ex.Message; }
        return new TicketStep(true, null, null, note);
    }

    // Only file failures are caught: a locked, denied or unreadable .ini.
    private static bool IsIniFailure(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or InvalidDataException;
}
