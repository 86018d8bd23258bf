namespace GarneZo.Launcher.Core;

/// <summary>
/// Panel flow rules that are not tied to a visual control.
/// </summary>
public static class AccountPanelFlow
{
    /// <summary>
    /// A public const is compiled into callers, so changing this key means rebuilding them too.
    /// </summary>
    public const string SignedOutKey = "panel.signedout";

    /// <summary>
    /// A stale session is not an error in the panel: it simply means that
    /// there is no content to show and that the normal login state must be
    /// shown instead.
    /// </summary>
    public static bool SignsOut(CharactersResult result) => result.Status == CharactersStatus.SignedOut;

    /// <summary>
    /// Leaving an account must not invalidate the browser flow currently in
    /// progress or an already ready session that can still start the game.
    /// </summary>
    public static bool CanDisconnect(bool connecting, bool launching) => !connecting && !launching;
}
