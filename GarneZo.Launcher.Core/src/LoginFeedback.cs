using System.Linq;

namespace GarneZo.Launcher.Core;

/// <summary>
/// The message keys a login decision can show, and the headline each one is shown under.
/// </summary>
public static class LoginFeedback
{
    public const string StartKey = "play.err.start";

    /// <summary>Headlines:  one for refusals at login time, one for failures after the login went through.</summary>
    public const string LoginTitleKey = "login.error.label";
    public const string GameTitleKey = "login.error.game";

    /// <summary>The headline for a message key shown at login time (<see cref="KeyFor"/>).</summary>
    public static string TitleFor(string key)
        => AfterLoginKeys.Contains(key) ? GameTitleKey : LoginTitleKey;

    /// <summary>The message key to show for a step, or null when the step starts the game.</summary>
    public static string? KeyFor(LoginStep step)
        => step.Start ? null : step.MessageKey ?? LoginPlay.ServerKey;

    /// <summary>
    /// Every message key a LoginStep can carry, plus StartKey.
    /// </summary>
    public static IReadOnlyList<string> Keys { get; } =
    [
        LoginPlay.InvalidKey,
        LoginPlay.NetworkKey,
        LoginPlay.ServerKey,
        LoginPlay.SessionKey,
        LoginPlay.KeyPakKey,
        LoginPlay.ExpiredKey,
        LoginPlay.BannedKey,
        LoginPlay.MaintenanceKey,
        LoginPlay.TooManyKey,
        LoginPlay.NoTokenKey,
        LoginPlay.SaveKey,
        StartKey,
    ];

    /// <summary>
    /// Only keys in this list switch TitleFor to the game headline. Every other key, including one
    /// KeyFor falls back to, gets the login headline.
    /// </summary>
    public static IReadOnlyList<string> AfterLoginKeys { get; } =
    [
        LoginPlay.KeyPakKey,
        LoginPlay.SaveKey,
        StartKey,
    ];
}
