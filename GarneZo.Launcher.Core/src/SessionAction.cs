namespace GarneZo.Launcher.Core;

/// <summary>What to do about a session that has checked itself out: stop the game, and whether the
/// saved account leaves with it.</summary>
public sealed record SessionAction(bool Kill, bool ForgetAccount, string MessageKey);
