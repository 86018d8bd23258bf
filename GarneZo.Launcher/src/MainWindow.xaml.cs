using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Threading;
using GarneZo.Launcher.Core;

namespace GarneZo.Launcher;

public partial class MainWindow : Window
{
    /// <summary>Client slot → the running process id, kept until that process is seen closing.</summary>
    private readonly int?[] _clientPids = new int?[3];

    /// <summary>Slot → whether the running client started without a reported process id.</summary>
    private readonly bool[] _startedWithoutPid = new bool[3];

    /// <summary>Slot → the account the running client uses, kept until that client is seen closing.</summary>
    private readonly string[] _slotAccount = new string[3];

    /// <summary>Slot → the watch that client's own session is being watched with — replaced when the client starts another game, so
    /// one game can only ever be ended by its own watch.</summary>
    private readonly CancellationTokenSource?[] _slotWatch = new CancellationTokenSource?[3];

    private readonly string?[] _statusSaid = new string?[3];

    // ── State ──────────────────────────────────────────────────────────────
    // The logged-in client per slot.

    private readonly ConnectedSession[] _sessions = new ConnectedSession[3];
    private readonly System.Windows.Threading.DispatcherTimer _statusTimer = new() { Interval = StatusInterval },
        _recheckTimer = new() { Interval = UpdateGate.RecheckInterval },
        _retryTimer = new();

    private IReadOnlyList<RegionFront> _regions = Array.Empty<RegionFront>();

    private IReadOnlyList<(RegionFront Front, ServiceStatus Status)> _regionStatus =
        Array.Empty<(RegionFront, ServiceStatus)>();
    private readonly ServiceProbe _probe = new();
    private readonly CancellationTokenSource _statusCts = new();
    private List<NewsItem> _news = new();
    /// <summary>Safety checks that are waiting to run again; the schedule owns counting these retries.</summary>
    private readonly RetrySchedule _retries = new();
    /// <summary>Serializes updater checks, patch snapshots, and file replacement so startup and user clicks cannot race.</summary>
    private readonly SemaphoreSlim _safetyLock = new(1, 1);

    // ── updates ────────────────────────────────────────────────────────────
    private string _safetyMessage = "";

    // ── tray, presence, remembered accounts ────────────────────────────────
    private readonly TrayFlow _trayFlow = new();
    private readonly DiscordPresence _presence = new("YOUR_DISCORD_APPLICATION_ID", Log, "discord-ipc-");
    private readonly AccountStore _accounts = new(null, "account.bin");
    private readonly AccountStore _accounts2 = AccountStore.ForClient(2, null);

    // ── view ───────────────────────────────────────────────────────────────
    private int _reel = App.ScreenshotDir is null ? DateTime.Now.DayOfYear % RemoteArt.HomeKeyArt.Length : 0;
    private readonly DispatcherTimer _reelTimer = new() { Interval = ReelInterval };
    private int _shownReel = -1;

    public MainWindow()
    {
        // Runs before anything else loads, with no manifest names, so only leftovers found next to
        // a single-file launcher are removed.
        CleanUpOldLauncher(null);
        Art.DownloadRoot = Path.Combine(DataDir, "art");   // art the launcher downloaded itself — see Art.Install
        Art.Install(Application.Current.Resources);
        InitializeComponent();
        Grain.Fill = MakeGrain();           // film-grain overlay (procedural)

        NormalizeReel();
        // Shown before InitializeComponent finishes layout so the first frame already has the home
        // art.
        ShowArt(HomeArt, animate: false, wait: true);   // before layout so the start frame is known
        _settings = LauncherSettings.Load(SettingsPath);
        ApplyLanguage(_settings.Language);
        Loc.Instance.PropertyChanged += (_, _) => RefreshTexts();
        VersionText.Text = "GarneZo Launcher v" + (typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");

        Loaded += OnLoaded;

        StateChanged += (_, _) =>
        {
            // The ambient layers stop with the window: nobody sees a minimized frame.
            if (WindowState == WindowState.Minimized) { _ambient?.Pause(this); _reelTimer.Stop(); }
            else { _ambient?.Resume(this); StartReel(); }
        };

        // ALWAYS remove the tray before the process leaves, by every route: closing the window, the Exit menu, a logoff, and
        // an unhandled exception. Any survivor is an icon you can neither click nor close.
        Application.Current.Exit += (_, _) => DisposeTray();
        Application.Current.DispatcherUnhandledException += (_, _) => DisposeTray();
        AppDomain.CurrentDomain.UnhandledException += (_, _) => DisposeTray();

        Closed += (_, _) =>
        {
            // Set first so watches finishing during shutdown skip their cleanup and UI updates.
            _closed = true;
            DisposeTray();
            _presence.Dispose();   // drop the rich presence and close the pipe
            _ambient?.Stop(this);
            _reelTimer.Stop();
            _statusTimer.Stop();
            _recheckTimer.Stop();
            _retryTimer.Stop();
            // Cancelling the shared token stops every slot watch, since each is linked to it.
            _statusCts.Cancel();
        };
    }

    private void ApplyLanguage(string language)
    {
        Application.Current.Resources["GameFont"] = Art.FontFor(language);
        Loc.Instance.Language = language;
        LangChipText.Text = Loc.LanguageName(Loc.Instance.Language);
    }

    private static string UpdaterUrl => App.UpdaterUrlOverride ?? "https://game-portal.example/updater/";

    private static string SiteUrl => App.SiteUrlOverride ?? "https://game-portal.example/";

    private static string BundledServers => Bundled.Text("servers.json");

    private static void CleanUpOldLauncher(IEnumerable<string>? manifestLauncherNames)
    {
        var removed = LauncherCleanup.RunIfSingleFile(typeof(App).Assembly, LauncherDir, LogsDir, manifestLauncherNames, Environment.ProcessPath);
        if (removed.Count > 0)
            Log.Write("cleanup", "removed old launcher files: " + string.Join(", ", removed));
    }

    private GameLauncher? NewGameLauncher(ServerTarget server, int clientIndex = 1)
    {
        if (!ExtractScripts()) return null;
        return new GameLauncher(_settings, LauncherDir, server, ScriptsDir)
        {
            GameExe = InstalledGameExe(),
            ClientIndex = clientIndex,
        };
    }

    private static string InstalledGameExe() =>
        CurrentPatcher()?.Data.InstalledExe ?? "MirMobile/Binaries/Win64/Mir4G.exe";

    private string ReadyMessage() =>
        Loc.T(_sessionNotice ?? (_fromGameNotice ? "play.from_game" : "play.checks.ok"));

    private static string BuildVersionIniPath() =>
        PathUtil.Combine(GameRoot, CurrentPatcher()?.Data.BuildVersion.Path ?? "MirMobile/Content/additional/buildversion.ini");

    private static void ClearLauncherTicket()
    {
        if (LauncherTicket.Clear(BuildVersionIniPath()))
            Log.Write("launcher ticket", "removed from buildversion.ini");
    }

    private static void ClearProtocolKey()
    {
        if (ProtocolKeyPak.Clear(GameRoot))
            Log.Write("protocol key", "removed the key pak");
        // Clearing the key pak also neutralizes every injected account save, so no client's token
        // outlives the key.
        NeutralizeAccountSave();
    }

    private static void NeutralizeAccountSave()
    {
        // The keys are copied first because each call removes its own entry from the dictionary.
        foreach (var slot in InjectedSaves.Keys.ToArray())
            NeutralizeAccountSave(slot);
    }

    private static void NeutralizeAccountSave(int slot)
    {
        // Remove returns false for a slot with no injected save, so neutralizing twice or for an
        // unused slot does nothing.
        if (!InjectedSaves.Remove(slot, out var path)) return;
        Log.Write("account save", $"TokenID of client {slot} neutralized: " + AccountSave.Neutralize(path));
    }

    private SavedAccount? SavedFor(int slot) => slot == 2 ? _saved2 : _saved;

    private void Remember(int slot, SavedAccount account)
    {
        var store = slot == 2 ? _accounts2 : _accounts;
        if (slot == 2) _saved2 = account;
        else _saved = account;
        if (!store.Save(account))
            Log.Write("account", $"could not remember the account of client {slot} ({store.Name})");
    }

    private void ForgetClient2(string account)
    {
        _accounts2.Forget();
        _saved2 = null;
        if (_formSlot == 2)
        {
            AccountBox.Text = account;
            PasswordBox.Clear();
        }
        RefreshAccountUi();
    }

    private void ForgetAccount(string account)
    {
        _accounts.Forget();
        _saved = null;
        AccountBox.Text = account;
        PasswordBox.Clear();
        RefreshAccountUi();
    }

    private void FocusLogin()
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            // Runs at Input priority so focus lands after the panel's visibility has been updated;
            // an empty account name takes focus before the password.
            if (LoginPanel.Visibility != Visibility.Visible) { PlayButton.Focus(); return; }
            if (string.IsNullOrWhiteSpace(AccountBox.Text)) { AccountBox.Focus(); return; }
            PasswordBox.Focus();
        }));
    }

    private void ShowLoginError(string key, IReadOnlyDictionary<string, string>? notices = null)
    {
        _loginError = (key, notices);
        RenderLoginError();
        LoginErrorScroll.ScrollToTop();
        // Screen readers announce the refusal once the box has been laid out.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (_loginError is not null)
                UIElementAutomationPeer.CreatePeerForElement(LoginErrorText)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }));
    }

    private void ClearLoginError()
    {
        if (_loginError is null) return;
        _loginError = null;
        RenderLoginError();
    }

    private void RenderLoginError()
    {
        if (_loginError is not { } error)
        {
            LoginError.Visibility = Visibility.Collapsed;
            PlayMessage.MaxHeight = PlayLineMaxHeight;
            LoginErrorTitle.Text = LoginErrorText.Text = "";
            AutomationProperties.SetName(LoginErrorText, "");
            return;
        }
        var (key, notices) = error;
        var title = Loc.T(LoginFeedback.TitleFor(key));
        var text = Loc.T(key);
        var notice = MaintenanceNotice.Pick(notices, Loc.Instance.Language);
        if (notice is not null) text = text + Environment.NewLine + notice;
        LoginErrorTitle.Text = title;
        LoginErrorText.Text = text;
        AutomationProperties.SetName(LoginErrorText, title + ". " + text);
        LoginError.Visibility = Visibility.Visible;
        // While a refusal shows, the play line shrinks to one row and the ready text is removed so
        // the two don't say opposite things.
        PlayMessage.MaxHeight = 16;
        if (PlayMessage.Text == ReadyMessage()) PlayMessage.Text = "";
    }

    private void OnLoginEdited(object sender, RoutedEventArgs e)
    {
        // Edits made by the launcher itself (LauncherEdit) must not clear a refusal it just
        // showed.
        if (_launcherEdit || _loginError is null) return;
        ClearLoginError();
        RefreshTexts();
    }

    private void LauncherEdit(Action edit)
    {
        _launcherEdit = true;
        try { edit(); }
        finally { _launcherEdit = false; }
    }

    private void OnSwitchAccount(object sender, RoutedEventArgs e)
    {
        if (_saved is { } saved)
        {
            // The forget request is fire-and-forget; only a bad server config is caught here, and
            // the local account is forgotten either way.
            try { _ = LauncherLoginClient.ForgetAsync(Http, LauncherLoginClient.BaseUrl(CurrentServer()), saved.Refresh); }
            catch (ServerConfigException ex) { Log.Write("server config", ex.Message); }
        }
        ClearLoginError();
        DropSession(1); _characters = null;
        ForgetAccount("");
        AccountBox.Focus();
    }

    private static bool ExtractScripts()
    {
        if (Bundled.TryExtractScripts(ScriptsDir, out var error)) return true;
        Log.Write("launcher files", error);
        return false;
    }

    private static string GameRoot => GameFolder.For(LauncherDir);

    private UpdaterPaths Paths => new(LauncherDir, DataDir, GameRoot);

    // ── actions ────────────────────────────────────────────────────────────
    private async Task LaunchAsync(int slot)
    {
        _launching = true;
        _startingSlot = slot;   // this account's server rows animate while it connects
        _fromGameNotice = false;
        _sessionNotice = null;
        RefreshTexts();
        try
        {
            // Silent and blocking.
            await AutoUpdateAsync();
            // The launch stops when updates block play or the folder is not a game install; the
            // message prefers the gate reason, then the install reason.
            if (!UpdateGate.CanPlay(_updateState, _plan) || !ClientRules.IsInstall(GameRoot))
            {
                PlayMessage.Text = GateMessage() ?? InstallMessage() ?? Loc.T("play.install.waiting");
                return;
            }
            _gameStarting = true;   // the game is loading
            ServerTarget server;
            try { server = CurrentServer(); }
            catch (ServerConfigException ex) { Log.Write("server config", ex.Message); PlayMessage.Text = Loc.T("play.err.server"); return; }
            // Patching happens after the server is known, since a failed patch ends the launch
            // before any launcher scripts run.
            if (!await EnsurePatchedAsync(server)) return;
            var launcher = NewGameLauncher(server, slot);
            if (launcher is null || !File.Exists(launcher.ScriptPath)) { if (launcher is not null) Log.Write("launcher files", "missing " + launcher.ScriptPath); PlayMessage.Text = Loc.T("play.err.files"); return; }

            // Safety checks right before launch (not as a gate): if anything is wrong, refuse with that reason instead of launching
            // (and handing over the logged-in ticket). Only the reason shows — the raw check output never does.
            var check = await launcher.CheckAsync();
            if (!check.Ok)
            {
                Log.Write("safety check", check.ErrorMessage.Length > 0 ? check.ErrorMessage : $"exit code {check.ExitCode}");
                await RunSafetyChecksAsync();   // fold the reason into the result list too
                PlayMessage.Text = Loc.T("play.err.checks");
                return;
            }

            // A client whose session is no longer fresh signs in again with its saved account, or opens the form.
            var session = _sessions[slot];
            // A stale or missing session is refreshed before anything is handed over; its key
            // bytes are zeroed first so they do not linger after being replaced.
            if (!ClientSlots.IsFresh(session, DateTimeOffset.UtcNow))
            {
                if (session?.Key is { } key) Array.Clear(key);
                var account = SavedFor(slot);
                // The saved account is reused only when it is the one this slot last used, or when
                // client 2 has never had a session; otherwise the form opens.
                if (account is not null && (ClientSlots.SameAccount(account.Account, session?.Account) || slot == 2 && session == null))
                {
                    // Client 2 never signs in with the account client 1 is using.
                    if (slot != 2 || !ClientSlots.SameAccount(account.Account, _sessions[1]?.Account)
                        && !ClientSlots.SameAccount(account.Account, _slotAccount[1]))
                    {
                        session = await SignInAsync(server, slot, withAccountPanel: true, accountName: account.Account);
                        // The old session is dropped only after the new sign-in succeeds, so a
                        // failed sign-in leaves the slot as it was.
                        if (session is not null) { DropSession(slot); _sessions[slot] = session; }
                        else { if (SavedFor(slot) is null) OpenForm(slot, launchAfter: true); return; }
                    }
                    else { OpenForm(slot, launchAfter: true); return; }
                }
                else { OpenForm(slot, launchAfter: true); return; }
            }
            // When nothing was handed over, the staging is removed only if no game runs; with a
            // game running, only this client's save is neutralized so the other client keeps its
            // ticket.
            if (!Deliver(session, slot))
            {
                // Nothing was handed over: drop the leftover staging when no game is running, otherwise neutralize this client's save.
                if (!GameLauncher.IsGameRunning())
                {
                    ClearLauncherTicket(); ClearProtocolKey(); return;
                }
                NeutralizeAccountSave(slot);
                return;
            }
            // Marked used only after a successful hand-over, so a session that was never delivered
            // can still be delivered later.
            session.Used = true;

            // Open the game client.
            var play = await launcher.PlayAsync();
            if (play.Ok)
            {
                Log.Write("account panel", $"client {slot} started"
                    + (play.GamePid is not null ? "" : " (no process id reported)"));
                // A null pid is stored as null and flagged separately, so the watch falls back to
                // watching any game process.
                _clientPids[slot] = play.GamePid;
                _startedWithoutPid[slot] = play.GamePid is null;
                _slotAccount[slot] = session.Account;
                PlayMessage.Text = Loc.T("play.started");
                _trayFlow.PlayPressed();
                // Both watches are started without awaiting; each one catches its own exceptions
                // so a failure cannot reach the dispatcher.
                WatchGameAsync();
                WatchSlotAsync(slot, session, play.GamePid);
            }
            else
            {
                Log.Write("game start", play.ErrorMessage.Length > 0 ? play.ErrorMessage : $"exit code {play.ExitCode}");
                // The game never opened: drop the staging the script wrote, so a second Play signs in again instead of replaying them.
                if (!GameLauncher.IsGameRunning()) { ClearLauncherTicket(); ClearProtocolKey(); }
                else NeutralizeAccountSave(slot);
                await RunSafetyChecksAsync();   // the start failure may be a freshly broken file
                PlayMessage.Text = Loc.T("play.err.start");
            }
        }
        finally
        {
            // Cleared in finally so a launch that returns early or throws never leaves the Play
            // button disabled.
            _launching = _gameStarting = false;
            _startingSlot = null;
            var kept = PlayMessage.Text;
            RefreshTexts();   // while launching, the button was disabled — put back what remains true
            // RefreshTexts may overwrite the message; the launch's own message is restored unless
            // a gate message now takes precedence.
            if (kept.Length > 0 && GateMessage() is null) PlayMessage.Text = kept;
        }
    }

    // This poll detects the game process exiting on its own. One game, one watch: a client that is played again gets a fresh
    // watch and drops the one it replaced.
    private async Task WatchSlotAsync(int slot, ConnectedSession session, int? pid)
    {
        // Cancelling the previous watch first means the game it was watching can no longer be
        // ended by it; the finally block below only clears the slot if it still holds this watch's
        // own source.
        _slotWatch[slot]?.Cancel();
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_statusCts.Token);
        _slotWatch[slot] = cts;
        // With a process id only that process counts as running; without one, any game process
        // keeps the watch alive, so a pid-less client is watched as long as any client runs.
        var running = pid is not null ? () => GameLauncher.IsGameRunning(pid) : (Func<bool>)GameLauncher.IsGameRunning;
        try
        {
            // Wait for the process to appear; bail out if it doesn't within the grace period.
            var appearBy = DateTime.UtcNow + GameAppearTimeout;
            // The loop ends either when the game appears or after GameAppearTimeout; when it never
            // appears, the session watch below still runs and sees the game as not running.
            while (!running() && DateTime.UtcNow < appearBy)
                await Task.Delay(GamePollInterval, cts.Token);

            RefreshTexts();
            SessionAction? closed = null;
            // A session with an empty ticket is never watched against the server; only the wait
            // for the game to close remains.
            if (session.Ticket.Length > 0)
                closed = await SessionWatch.WatchAsync(Http, session.BaseUrl, session.Ticket, running, cts.Token);
            // A result that arrives after this watch was replaced, or after the window closed, is
            // ignored so an old game's closing cannot end or forget a newer session.
            if (closed is not null && !cts.IsCancellationRequested && !_closed)
            {
                Log.Write("session", $"the server closed the session of client {slot} ({closed.MessageKey})");
                if (closed.Kill)
                    Log.Write("session", $"ended {GameLauncher.KillGame(pid)} game process(es)");
                ClearLoginError();
                // Each remembered account is forgotten only when it matches the closed session's
                // account, so ending client 2 never wipes client 1's saved sign-in.
                if (closed.ForgetAccount && ClientSlots.SameAccount(_saved?.Account, session.Account)) ForgetAccount(session.Account);
                if (closed.ForgetAccount && ClientSlots.SameAccount(_saved2?.Account, session.Account)) ForgetClient2(session.Account);
                // The slot is dropped when it still holds this session or another session for the
                // same account; a different account signed in since then is kept.
                if (_sessions[slot] == session || ClientSlots.SameAccount(_sessions[slot]?.Account, session.Account)) { DropSession(slot); if (slot == 1) _characters = null; }
                _sessionNotice = closed.MessageKey;
                PlayMessage.Text = Loc.T(closed.MessageKey);
            }
            while (running()) await Task.Delay(GamePollInterval, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;   // this watch was replaced — by a newer watch on the same client, or the launcher closing
        }
        catch (Exception ex)
        {
            Log.Write("session watch", ex);   // let fire-and-forget not crash the window
        }
        finally
        {
            // Compared by reference so a newer watch on the same slot is never cleared by an older
            // one finishing.
            if (_slotWatch[slot] == cts) _slotWatch[slot] = null;
            // Clean up once the game is seen closing, so nothing stale carries over to whatever runs next.
            if (!_closed && !running())
            {
                // The pid is cleared only when it still matches this watch's, so a newer client's
                // pid in the same slot survives.
                if (_clientPids[slot] == pid) _clientPids[slot] = null;
                if (pid is null) _startedWithoutPid[slot] = false;
                _slotAccount[slot] = null;
                NeutralizeAccountSave(slot);
                // The shared ticket and key are cleared only when no other game is running and
                // none is starting, because a second client may still need them.
                if (!_gameStarting && !GameLauncher.IsGameRunning())
                { ClearLauncherTicket(); ClearProtocolKey(); }
                RefreshTexts();
            }
        }
    }

    // ── screenshot capture (--screenshots=DIR) ──────────────────────
    private async Task TakePanelScreenshotsAsync(string dir)
    {
        var remembered = _saved;
        var remembered2 = _saved2;
        // Saved accounts are set aside so the form shows typed names, and restored at the end.
        _saved = null; _saved2 = null;   // the form then lets an account be typed
        // Connected panel with characters, no internet needed.
        _sessions[1] = new ConnectedSession("EternalA", "", "", "", null, DateTimeOffset.UtcNow);
        _characters = new(CharactersStatus.Ok, "GarneZo", new[]
        {
            new PanelCharacter("Aurelia", 2, 78, 412850, "Eternal", 6, DateTimeOffset.UtcNow.AddHours(-3), "EU1", "GarneZo"),
            new PanelCharacter("Kaito",   5, 64, 238410, "Eternal", 6, DateTimeOffset.UtcNow.AddDays(-2),  "EU1", "GarneZo"),
            new PanelCharacter("Mirelle", 7, 41,  96120, null,      0, null,                              "EU1", "GarneZo"),
            new PanelCharacter("Sakura",  1, 23,  31870, null,      0, null,                              "ASIA1", "GarneZo ASIA"),
        });
        // Three languages of the connected panel — one asset picture, only its captions change (translated strings + font).
        ClearLoginError();   // a refusal shown earlier in the same process would leak into the clean shots
        var ready = (new[] { false, false }, (string?)null);
        foreach (var lang in new[] { "es", "en", "ko" })
        {
            ApplyLanguage(lang);
            ShowPage(NavHome);
            _shotSlots = ready;
            RefreshTexts();
            PlayMessage.Text = "";
            // Without a status line there is nothing to retry, so the button is hidden for the
            // shot.
            if (_shotSlots?.updatesReason is null) RetryButton.Visibility = Visibility.Collapsed;
            await Task.Delay(700);
            SaveShot(Path.Combine(dir, $"panel_connected_{lang}.png"));
        }
        // Loading state.
        ApplyLanguage("es");
        _shotSlots = (new[] { false, false }, Loc.F("play.update.auto", FormatBytes(48_300_000)));
        RefreshTexts();
        PlayMessage.Text = _shotSlots.Value.updatesReason;
        if (_shotSlots?.updatesReason is null) RetryButton.Visibility = Visibility.Collapsed;
        await Task.Delay(600);
        SaveShot(Path.Combine(dir, "panel_updating_es.png"));
        // Client 2: the form for a second account.
        _shotSlots = ready;
        OpenForm(2, launchAfter: true);
        LauncherEdit(() => AccountBox.Text = "EternalB");
        PlayMessage.Text = "";
        if (_shotSlots?.updatesReason is null) RetryButton.Visibility = Visibility.Collapsed;
        await Task.Delay(600);
        SaveShot(Path.Combine(dir, "panel_client2_form_es.png"));
        LauncherEdit(() => AccountBox.Text = "eternala");   // the other account's refusal
        ShowLoginError("panel.client2.same");
        if (_shotSlots?.updatesReason is null) RetryButton.Visibility = Visibility.Collapsed;
        await Task.Delay(600);
        SaveShot(Path.Combine(dir, "panel_client2_same_es.png"));
        ClearLoginError();
        _formSlot = null; _launchAfterSignIn = false;
        _sessions[2] = new ConnectedSession("EternalB", "", "", "", null, DateTimeOffset.UtcNow);
        _shotSlots = (new[] { true, true }, null);   // both clients running: two green dots
        RefreshTexts();
        PlayMessage.Text = Loc.T("play.started");
        if (_shotSlots?.updatesReason is null) RetryButton.Visibility = Visibility.Collapsed;
        await Task.Delay(600);
        SaveShot(Path.Combine(dir, "panel_two_clients_es.png"));
        _shotSlots = (new[] { true, false }, null);   // client 2 closed
        RefreshTexts();
        PlayMessage.Text = "";
        if (_shotSlots?.updatesReason is null) RetryButton.Visibility = Visibility.Collapsed;
        await Task.Delay(600);
        SaveShot(Path.Combine(dir, "panel_client1_open_es.png"));   // client 1's own button, client 2's closed
        _shotSlots = null;
        for (var s = 1; s <= ClientSlots.Count; s++) DropSession(s);
        _characters = null;
        LauncherEdit(() => { AccountBox.Text = ""; PasswordBox.Clear(); });
        RefreshTexts();
        PlayMessage.Text = "";
        if (_shotSlots?.updatesReason is null) RetryButton.Visibility = Visibility.Collapsed;
        await Task.Delay(600);
        SaveShot(Path.Combine(dir, "panel_form_es.png"));
        _saved = remembered; _saved2 = remembered2;
        RefreshTexts();
    }
}
