namespace GarneZo.Launcher.Core;

/// <summary>
/// The minimize-to-tray-on-launch state machine.
///
/// Pressing Play with "minimize to tray" enabled hides the window once the game is running,
/// and closing the game brings the window back (so you can start another).
///
/// Pure state + events and one effect enum, so every branch is unit-testable without a UI
/// thread — the platform layer runs the actual window operations.
/// </summary>
public sealed class TrayFlow
{
    public bool InTray { get; private set; }

    /// <summary>True between Play and the moment the game process truly comes up.</summary>
    public bool WaitingForGame { get; private set; }

    /// <summary>
    /// The user pressed Play. The window is hidden later, on <see cref="GameRunning"/> — if it were
    /// hidden now, a launch that never reached the game would strand the user in the tray
    /// with nothing to tell them what happened.
    /// </summary>
    public void PlayPressed() => WaitingForGame = true;

    /// <summary>The game process is up. Returns <see cref="TrayAction.HideToTray"/> the first time after Play.</summary>
    public TrayAction GameRunning(bool minimizeToTray)
    {
        // The platform may report the running game repeatedly. Only the first report after Play
        // can hide the window.
        if (!WaitingForGame)
        {
            return TrayAction.None;
        }

        // Cleared even when nothing is hidden, so later reports cannot hide a window the user kept
        // visible.
        WaitingForGame = false;

        // The setting is read when the game comes up, not when Play was pressed.
        if (!minimizeToTray || InTray)
        {
            return TrayAction.None;
        }

        InTray = true;
        return TrayAction.HideToTray;
    }

    /// <summary>The launch failed and the game never came up; stop waiting and stay visible.</summary>
    public void GameNeverAppeared() => WaitingForGame = false;

    /// <summary>The game closed. If still in tray, bring the window back so another character can be launched.</summary>
    public TrayAction GameExited() => Leave(TrayAction.Restore);

    /// <summary>The user asked to show the window from the tray.</summary>
    public TrayAction ShowRequested() => Leave(TrayAction.Restore);

    /// <summary>The user explicitly asked to quit. Always exits, regardless of tray state.</summary>
    public TrayAction ExitRequested()
    {
        // Cleared so a later GameExited or ShowRequested returns None.
        InTray = false;
        return TrayAction.Exit;
    }

    /// <summary>Handles an event only if currently in tray; otherwise no effect.</summary>
    private TrayAction Leave(TrayAction action)
    {
        // If the window is already visible, for example after ShowRequested, a later GameExited
        // does nothing.
        if (!InTray)
        {
            return TrayAction.None;
        }

        InTray = false;
        return action;
    }
}
