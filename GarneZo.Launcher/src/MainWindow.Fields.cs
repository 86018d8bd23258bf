using System.Threading;
using System.Windows;
using System.Windows.Media.Animation;
using GarneZo.Launcher.Core;

namespace GarneZo.Launcher;

/// <summary>The window's state that the other MainWindow parts read and write.</summary>
public partial class MainWindow : Window
{
    // ── settings and accounts ──────────────────────────────────────────────
    /// <summary>Loaded first thing in the constructor; Save and a language pick replace it once the
    /// file is written, and Reset only refills the form.</summary>
    private LauncherSettings _settings;

    /// <summary>The remembered account of client 1 and of client 2; null when none is remembered.</summary>
    private SavedAccount? _saved, _saved2;

    /// <summary>The characters of client 1's account; null until read, and again after sign-out.</summary>
    private CharactersResult? _characters;

    /// <summary>The client the sign-in form is open for; null while the form is closed.</summary>
    private int? _formSlot;

    /// <summary>Whether the form's sign-in goes on to start the client.</summary>
    private bool _launchAfterSignIn;

    /// <summary>The refusal on show (its key and the reply's maintenance notices); null when none.</summary>
    private (string Key, IReadOnlyDictionary<string, string>? Notices)? _loginError;

    /// <summary>Set while the launcher edits the form itself, so OnLoginEdited keeps the refusal.</summary>
    private bool _launcherEdit;

    /// <summary>The screenshot run's fixed client buttons, in place of the live ones; null outside that run.</summary>
    private (bool[] open, string? updatesReason)? _shotSlots;

    // ── launch and game ────────────────────────────────────────────────────
    private bool _launching, _gameStarting, _watchingGame, _closed;

    /// <summary>The client whose launch is under way; null when none is.</summary>
    private int? _startingSlot;

    /// <summary>The game's start time for the presence clock; null when no game runs.</summary>
    private DateTimeOffset? _gameStartedAt;

    /// <summary>The game process ids read once for a whole repaint; null outside one.</summary>
    private IReadOnlyList<int>? _gameIdsSnapshot;

    /// <summary>The message key of a session the server closed; it replaces the ready text.</summary>
    private string? _sessionNotice;

    /// <summary>Whether the launcher was opened by the game exe started directly.</summary>
    private bool _fromGameNotice;

    // ── updates ────────────────────────────────────────────────────────────
    private UpdateGateState _updateState;
    private UpdatePlan? _plan;
    private int _pendingCount;
    private bool _updating, _restartBlocked, _integrityFailed;

    /// <summary>The running update cycle, handed back to a second caller while it runs.</summary>
    private Task? _cycle;

    private CancellationTokenSource? _updateCts;

    /// <summary>The last signed manifest fetched, that staged launcher files are verified against.</summary>
    private Manifest? _signedManifest;

    /// <summary>The reason a failed state shows, computed when shown so it follows the language.</summary>
    private Func<string>? _failText;

    // ── safety checks and status ───────────────────────────────────────────
    private bool _safetyOk, _safetyStale, _probing;
    private ServiceStatus? _downloadStatus, _gameStatus;
    private DateTime _regionsReadAt;

    // ── view ───────────────────────────────────────────────────────────────
    private TrayIcon? _tray;

    /// <summary>The ambient loops, paused while the window is hidden or minimized.</summary>
    private Storyboard? _ambient;

    /// <summary>Counts backdrop crossfades; only the latest may clear the previous layer.</summary>
    private int _fade;
}
