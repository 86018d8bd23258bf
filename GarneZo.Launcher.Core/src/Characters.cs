namespace GarneZo.Launcher.Core;

/// <summary>
/// The account panel's character list: its status, the realm it was read from and the characters.
/// </summary>
public sealed record CharactersResult(
    CharactersStatus Status,
    string Realm,
    IReadOnlyList<PanelCharacter> Characters);

/// <summary>
/// One character as the panel shows it. Clan is null, and ClanId 0, for a character without a clan;
/// LastLogin is null when the server does not know it.
/// </summary>
public sealed record PanelCharacter(
    string Name,
    int ClassId,
    int Level,
    long CombatPoint,
    string? Clan,
    int ClanId,
    DateTimeOffset? LastLogin,
    string Region,
    string Realm);
