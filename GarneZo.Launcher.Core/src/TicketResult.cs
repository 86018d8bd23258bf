namespace GarneZo.Launcher.Core;

/// <summary>
/// The classified reply of a ticket request.
/// </summary>
public sealed record TicketResult(
    TicketOutcome Outcome,
    string? Ticket = null,
    string Error = "",
    TicketFailure Failure = TicketFailure.None,
    bool? Required = null,
    int LoginJitterMaxSec = 0);
