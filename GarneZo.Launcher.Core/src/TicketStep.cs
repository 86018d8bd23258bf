namespace GarneZo.Launcher.Core;

/// <summary>
/// One step of the launch ticket's lifecycle.
/// </summary>
public sealed record TicketStep(bool Start, string? Ticket, string? MessageKey, string? Log);
