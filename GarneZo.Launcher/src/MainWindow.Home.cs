using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using GarneZo.Launcher.Core;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfVisibility = System.Windows.Visibility;

namespace GarneZo.Launcher;

public partial class MainWindow : Window
{
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // A crash (or Task Manager) can end the launcher with the game still
        // running. The credential then belongs to that game, so tickets are
        // only cleared when no game runs.
        if (!GameLauncher.IsGameRunning())
        {
            // Both are cleared together, so no ticket or protocol key from an earlier run survives
            // into this one.
            ClearLauncherTicket();
            ClearProtocolKey();
        }
        _saved = _accounts.Load();
        _saved2 = _accounts2.Load();
        RefreshAccountUi();
        StartAmbientMotion();
        StartReel();
        PlayIntro();
        FillSettingsForm();
        RefreshRealm();
        RefreshTexts();
        if (App.FromGame)
        {
            Log.Write("launcher-gate", "opened by Mir4G.exe started directly");
            _fromGameNotice = true;
            PlayMessage.Text = Loc.T("play.from_game");
        }
        var newsTask = LoadNewsAsync();
        var checksTask = RunSafetyChecksAsync();
        var updateTask = AutoUpdateAsync();
        var statusTask = RefreshServerStatusAsync();
        _statusTimer.Tick += async (_, _) => await RefreshServerStatusAsync();
        _statusTimer.Start();
        _retryTimer.Tick += (_, _) =>
        {
            // While updates are held, the retry timer keeps running and tries again on its next
            // tick. It stops only once it starts an update.
            if (AutomaticUpdatesHeld)
            {
                return;
            }
            _retryTimer.Stop();
            _ = AutoUpdateAsync();
        };
        _recheckTimer.Tick += (_, _) =>
        {
            // The recheck timer never stops. It skips only the ticks that fall while updates are
            // held.
            if (!AutomaticUpdatesHeld)
            {
                _ = AutoUpdateAsync();
            }
        };
        // Shots are taken from frozen stills; live updates would outrun the
        // capture wait and leave a pending-update Play on the record.
        if (App.ScreenshotDir is null)
        {
            _recheckTimer.Start();
        }
        // The game's own server is the art's authority; the bundled theme is a
        // conservative fallback.
        var artTask = SyncArtAsync();
        // Screenshots and the game watch wait until news, checks, update, status and art have all
        // settled.
        await Task.WhenAll(newsTask, checksTask, updateTask, statusTask, artTask);
        // A game still running at start is watched, so that quitting it
        // clears what this launcher left behind.
        if (GameLauncher.IsGameRunning())
        {
            // The watch runs on its own and is not awaited, so OnLoaded can finish.
            _ = WatchGameAsync();
        }
        if (App.ScreenshotDir is { } shotDir)
        {
            await TakeScreenshotsAsync(shotDir);
        }
    }
    private string HomeArt => RemoteArt.HomeKeyArt[_reel];
    /// <summary>Frames the cached theme provides. A theme without official
    /// stills contributes none and the reel keeps the bundled pair.</summary>
    private static int[] ReelFrames() => [.. Enumerable.Range(0, RemoteArt.HomeKeyArt.Length)
        .Where(i => Art.Has(RemoteArt.HomeKeyArt[i]))];
    private void NormalizeReel()
    {
        var frames = ReelFrames();
        // With no frames the reel index is left alone, so the bundled pair keeps showing. A reel
        // already among the frames needs no change.
        if (frames.Length == 0 || Array.IndexOf(frames, _reel) >= 0)
        {
            return;
        }
        // The current frame belonged to a theme that no longer carries it:
        // continue after it instead of restarting from the first frame.
        _reel = frames.FirstOrDefault(i => i > _reel, frames[0]);
    }
    private static int NextReel(int reel)
    {
        var frames = ReelFrames();
        // -1 means there is nothing to rotate to, because fewer than two frames exist. Otherwise
        // it gives the next frame and wraps, so with frames [0, 2] a reel of 2 gives 0.
        return frames.Length < 2 ? -1 : frames.FirstOrDefault(i => i > reel, frames[0]);
    }
    private void PrefetchAfter(int reel)
    {
        var next = NextReel(reel);
        // A negative index means no next frame, and nothing is prefetched.
        if (next >= 0)
        {
            Art.ImageAsync(RemoteArt.HomeKeyArt[next], ArtDecodeWidth);
        }
    }
    /// <summary>Rotates the home key art on a timer. Reduced motion, a
    /// screenshot run and a minimized window keep the still.</summary>
    private void StartReel()
    {
        UpdateReelIndex();
        if (_closed || ReducedMotion || App.ScreenshotDir is not null || WindowState == WindowState.Minimized)
        {
            return;
        }
        // SyncArtAsync calls StartReel again after new art arrives. The IsEnabled check keeps a
        // running timer from being restarted.
        if (_reelTimer.IsEnabled || ReelFrames().Length < 2)
        {
            return;
        }
        // Removing the handler before adding it keeps exactly one handler attached, however often
        // the timer is set up.
        _reelTimer.Tick -= OnReelTick;
        _reelTimer.Tick += OnReelTick;
        _reelTimer.Start();
        PrefetchAfter(_reel);
    }
    private void OnReelTick(object sender, EventArgs e)
    {
        RotateArt();
    }
    private void RotateArt()
    {
        var next = NextReel(_reel);
        if (next < 0)
        {
            return;
        }
        _reel = next;
        if (HomePage.Visibility == WpfVisibility.Visible)
        {
            ShowArt(HomeArt, animate: true);
        }
    }
    /// <summary>Position of the current art among the frames that have a file,
    /// counting only frames that belong to the current theme.</summary>
    private void UpdateReelIndex()
    {
        var frames = ReelFrames();
        // The counter follows _shownReel, the frame on screen, not _reel. A shown frame that the
        // current theme lacks hides the whole counter.
        var index = Array.IndexOf(frames, _shownReel);
        var visibility = index < 0 ? WpfVisibility.Collapsed : WpfVisibility.Visible;
        ReelTotal.Visibility = ReelSep.Visibility = ReelIndex.Visibility = visibility;
        if (index < 0)
        {
            return;
        }
        // This is a 1-based position, padded to two digits. With frames [0, 2, 3] and frame 2
        // shown, the counter reads "02 / 03".
        ReelIndex.Text = (index + 1).ToString("00");
        ReelTotal.Text = " / " + frames.Length.ToString("00");
    }
    /// <summary>The launcher's own home key art is the official site's visual,
    /// fetched from the game's own server. Without a fetched theme the
    /// launcher keeps the theme it shipped with.</summary>
    private async Task SyncArtAsync()
    {
        int count;
        try
        {
            count = await RemoteArt.SyncAsync(Http, SiteUrl, DataDir);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException)
        {
            Log.Write("art", "official art not fetched: " + ex.Message);
            return;
        }
        if (count == 0 || _closed)
        {
            return;
        }
        Art.Forget();
        NormalizeReel();
        ShowArt(CurrentArt, animate: true);
        StartReel();
        RefreshTexts();
    }
    private async Task LoadNewsAsync()
    {
        var (items, _) = await NewsFeed.LoadAsync(
            Http, SiteUrl, DataDir, Bundled.Text("news.json"));
        _news = items;
        RefreshNews();
    }
    private void RefreshNews()
    {
        var language = Loc.Instance.Language;
        NewsList.ItemsSource = _news.Count == 0
            ? new[] { new NewsRow(Loc.T("home.news.none"), "", "", null, null) }
            : [.. _news.Select(n => (Entry: n.In(language), Link: NewsFeed.ArticleUri(n, language, SiteUrl))).Select(n => new NewsRow(n.Entry.Title, n.Entry.Body, n.Entry.Date ?? "", n.Entry.Tag, n.Link))];
    }
    private void OnNewsClick(object sender, WpfMouseButtonEventArgs e)
    {
        // Only news rows that carry a link react to a click.
        if (sender is not FrameworkElement { DataContext: NewsRow { Link: { } link } })
        {
            return;
        }
        e.Handled = true;
        // Only links that SiteLinks allows are opened. Anything else is logged and dropped.
        if (!SiteLinks.IsAllowed(link))
        {
            Log.Write("news link", "refused " + link);
            return;
        }
        try
        {
            // UseShellExecute is needed to open a URL in the default browser on .NET.
            Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            Log.Write("news link", ex);
        }
    }
    private void RefreshRealm()
    {
        var first = ServerList.Load(DataDir, BundledServers).FirstOrDefault();
        // Without a server entry the realm falls back to the fixed name and an empty region.
        RealmText.Text = first?.Name ?? "GarneZo";
        RealmSub.Text = first?.Region ?? "";
        // With several regions listed, one region line under the realm would be misleading, so it
        // is hidden.
        RealmSub.Visibility = string.IsNullOrEmpty(RealmSub.Text) || _regionStatus.Count > 1
            ? Visibility.Collapsed
            : Visibility.Visible;
    }
    private async Task RefreshServerStatusAsync()
    {
        // Timer ticks can arrive while a probe is still running, and _probing keeps polls from
        // overlapping. A cancelled token means the window is shutting down.
        if (_probing || _statusCts.IsCancellationRequested)
        {
            return;
        }
        _probing = true;
        try
        {
            var downloadTarget = ServiceProbe.DownloadTarget(App.ClientUrlOverride ?? LauncherConfig.ClientUrl, UpdaterUrl);
            Uri? gameTarget;
            try
            {
                gameTarget = ServiceProbe.GameTarget(CurrentServer());
            }
            catch (ServerConfigException)
            {
                gameTarget = null;          // no server to probe; row stays Offline
            }
            var downloadTask = downloadTarget is null
                ? Task.FromResult(ServiceStatus.Offline)
                : _probe.ProbeAsync(downloadTarget, _statusCts.Token);
            var gameTask = gameTarget is null
                ? Task.FromResult(ServiceStatus.Offline)
                : _probe.ProbeAsync(gameTarget, _statusCts.Token);
            // All three probes are started before any await, so they run at the same time.
            var regionsTask = RegionStatusAsync(gameTarget);
            _downloadStatus = await downloadTask;
            _gameStatus = await gameTask;
            _regionStatus = await regionsTask;
            RefreshChips();
        }
        catch (OperationCanceledException)
        {
            // shutting down
        }
        finally
        {
            _probing = false;
        }
    }
    /// <summary>The federation's legs, each probed with the same reachable-path
    /// rules. The directory is re-read on its own cadence rather than per poll.</summary>
    private async Task<IReadOnlyList<(RegionFront Front, ServiceStatus Status)>> RegionStatusAsync(Uri? game)
    {
        if (game is null)
        {
            return [];
        }
        // The directory is read when nothing is known yet or the interval has passed since the
        // last read.
        if (_regions.Count == 0 || DateTime.UtcNow - _regionsReadAt >= RegionListInterval)
        {
            var read = await _probe.RegionsAsync(game, _statusCts.Token);
            // An empty read keeps the last known directory, so one failed fetch does not hide the
            // regions. It is taken only when nothing was known before.
            if (read.Count > 0 || _regions.Count == 0)
            {
                _regions = read;
            }
            // The read time advances even after a failed read, so a failing directory is retried
            // at RegionListInterval and not on every poll.
            _regionsReadAt = DateTime.UtcNow;
        }
        // A single region is already covered by the game row. Region legs are reported only when
        // there are two or more.
        if (_regions.Count < 2)
        {
            return [];
        }
        var statuses = await Task.WhenAll(
            [.. _regions.Select(r => _probe.ProbeFrontAsync(r.Host, r.Port, _statusCts.Token))]);
        // Task.WhenAll returns results in input order, so statuses[i] belongs to _regions[i].
        return [.. _regions.Select((r, i) => (r, statuses[i]))];
    }
    /// <summary>The game server, parsed exactly as the patcher and the game
    /// parse it; no server, no check can run.</summary>
    private static ServerTarget CurrentServer() =>
        ServerTarget.From(
            ServerList.Load(DataDir, BundledServers).FirstOrDefault()
            ?? throw new ServerConfigException("no server in servers.json"));
    /// <summary>Whatever client-patch.json the installation holds, else the
    /// copy bundled with the executable - without which no patch can ever be
    /// available.</summary>
    private static ClientPatcher? CurrentPatcher()
    {
        var data = ClientPatchData.Load(DataDir, Bundled.Text("client-patch.json"));
        return data is null
            ? null
            : new ClientPatcher(data);
    }
    private async Task RunSafetyChecksAsync()
    {
        await _safetyLock.WaitAsync();
        try
        {
            // The result is reset before the check runs, so the chips never show a stale pass
            // while the new check is in progress. _safetyLock keeps two runs from writing these
            // fields at once.
            _safetyOk = false;
            _safetyMessage = "";
            RefreshChips();
            string message;
            try
            {
                message = await SafetyMessageAsync();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                Log.Write("safety check", ex);
                message = Loc.T("play.err.checks");
            }
            _safetyMessage = message;
            PlayMessage.Text = _loginError is not null && message == ReadyMessage()
                ? ""                                    // keep the auth error visible
                : message;
            RefreshChips();
        }
        finally
        {
            _safetyLock.Release();
        }
    }
    private async Task<string> SafetyMessageAsync()
    {
        // Folder problems come first, because every later check reads or writes inside that
        // folder.
        if (FolderMessage() is { } folderProblem)
        {
            return folderProblem;
        }
        _safetyStale = false;
        // ClientStatus, not the updater's keys: telling the player to install
        // what is already there must not happen.
        if (InstallMessage() is { } installProblem)
        {
            _safetyStale = true;
            return installProblem;
        }
        ServerTarget server;
        try
        {
            server = CurrentServer();
        }
        catch (ServerConfigException ex)
        {
            Log.Write("server config", ex.Message);
            return Loc.T("play.err.server");
        }
        if (CurrentPatcher() is { } patcher)
        {
            // Inspect reads the installation on the thread pool to keep the UI responsive.
            var inspected = await Task.Run(() => patcher.Inspect(GameRoot, server));
            if (!inspected.Ready)
            {
                if (inspected.CanPatchLocally)
                {
                    return Loc.T("play.patch.needed");
                }
                Log.Write("client check", string.Join("; ", inspected.Problems));
                return Loc.T("play.err.repair");
            }
        }
        var launcher = NewGameLauncher(server, 1);
        if (launcher is null)
        {
            return Loc.T("play.err.files");
        }
        // One missing file cannot become a false "all clear".
        if (!File.Exists(launcher.ScriptPath))
        {
            Log.Write("launcher files", "missing " + launcher.ScriptPath);
            return Loc.T("play.err.files");
        }
        // The game scripts must actively confirm the installation; any failure
        // keeps Play from starting.
        var result = await launcher.CheckAsync();
        // _safetyOk follows the script result alone. Old firewall rules still leave it true and
        // only change the message.
        _safetyOk = result.Ok;
        if (result.Ok)
        {
            // Old firewall rules that block the game server are reported as
            // their own problem: left quiet, they read as a client that is fine
            // while logins never get through.
            var blocking = await FirewallRuleCheck.FindAsync(server);
            if (blocking.Count == 0)
            {
                return ReadyMessage();
            }
            Log.Write("firewall", "old GarneZo rules block the server: " + string.Join(
                "; ", blocking.Select(r => $"{r.Name} [{r.Program}] {r.RemoteAddresses}")));
            return Loc.T("play.firewall.old");
        }
        Log.Write("safety check", result.ErrorMessage.Length > 0
            ? result.ErrorMessage
            : $"exit code {result.ExitCode}");
        return Loc.T("play.err.checks");
    }
    /// <summary>Why the game folder cannot be played from, or null when it can.</summary>
    private static string? FolderMessage()
    {
        var problem = GameFolder.Problem(GameRoot);
        if (problem is not null)
        {
            Log.Write("game folder", GameRoot + ": " + problem);
            // A folder flagged as temp names the launcher folder in the message. Every other
            // folder problem shares one text.
            return problem == "temp"
                ? Loc.F("play.err.temp", LauncherDir.TrimEnd('\\', '/'))
                : Loc.T("play.err.folder");
        }
        // Files the launcher cannot write to make every launch fail partway.
        if (!GameFolder.CanWrite(DataDir) || !GameFolder.CanWrite(GameRoot))
        {
            Log.Write("game folder", "cannot write to " + LauncherDir);
            return Loc.T("play.err.readonly");
        }
        return null;
    }
    /// <summary>Why the game cannot start yet because the client still has to
    /// be installed or updated. Null when an install is present (even one
    /// that needs fixing).</summary>
    private string? InstallMessage()
    {
        if (_plan is { HasClient: true, Client: not ClientStatus.Ready })
        {
            // For each pending file, the bytes still to fetch are its size minus the part already
            // downloaded, floored at zero. A 100 MB file with 40 MB present counts 60 MB, and a
            // part larger than its entry counts 0.
            var size = FormatBytes(_plan.ClientPending.Sum(f =>
                Math.Max(0, f.Entry.Size - f.PartBytes)));
            return _plan.Client == ClientStatus.NeedsInstall
                ? Loc.F("play.install.auto", size)
                : Loc.F("play.update.auto", size);
        }
        // Without a pending client plan, a client found on disk is enough. Otherwise an offline
        // gate and a plain wait get different texts.
        return ClientRules.IsInstall(GameRoot)
            ? null
            : _updateState == UpdateGateState.Offline
                ? Loc.T("play.blocked.offline")
                : Loc.T("play.install.waiting");
    }
    /// <summary>Playing is allowed only once the update gate lets the player
    /// through and no update or launch is running.</summary>
    private bool CanPlay => !_updating && !_launching
        && UpdateGate.CanPlay(_updateState, _plan);
    /// <summary>Whether the client files are busy: a game is starting or
    /// watched, else the last observed game processes, else a live check.</summary>
    private bool ClientFilesInUse =>
        _gameStarting || _watchingGame || (_gameIdsSnapshot is { } ids
            ? ids.Count > 0
            : GameLauncher.IsGameRunning());       // not yet observed
    /// <summary>Automatic updates wait while a launch runs, the client files
    /// are in use or updates are paused.</summary>
    private bool AutomaticUpdatesHeld =>
        _launching || ClientFilesInUse || _updateState == UpdateGateState.Paused;
    /// <summary>Play's gate line: the state's own reason, except where the
    /// client is the thing in the way.</summary>
    private string? GateMessage()
    {
        // Null means Play has no gate line to show.
        if (UpdateGate.CanPlay(_updateState, _plan) && !_updating)
        {
            return null;
        }
        return _updateState switch
        {
            UpdateGateState.Checking => Loc.T("upd.msg.checking"),
            UpdateGateState.Pending => InstallMessage() ?? PendingMessage(),
            UpdateGateState.Downloading => _plan is { ClientPendingCount: > 0 } && ClientFilesInUse
                ? Loc.T("play.update.aftergame")
                : InstallMessage() ?? PendingMessage(),
            UpdateGateState.Restart => ClientFilesInUse
                ? Loc.T("play.update.restart.aftergame")
                : _restartBlocked ? Loc.T("upd.msg.done.restart")
                : Loc.T("play.update.restarting"),
            UpdateGateState.Offline => Loc.T("play.blocked.offline"),
            UpdateGateState.Refused => Loc.T("play.blocked.refused"),
            UpdateGateState.Failed => _failText?.Invoke() ?? Loc.T("play.blocked.failed"),
            UpdateGateState.Folder => _failText?.Invoke() ?? Loc.T("play.err.folder"),
            UpdateGateState.Paused => Loc.T("play.blocked.paused"),
            _ => Loc.T("upd.msg.checking"),
        };
    }
    private string PendingMessage() => Loc.F("play.update.auto", FormatBytes(_plan?.RemainingBytes ?? 0));
    /// <summary>Patches the client files when the installation allows it, and
    /// refuses to go on when it does not.</summary>
    /// <returns>True when the client is, or has just been made, ready.</returns>
    private async Task<bool> EnsurePatchedAsync(ServerTarget server)
    {
        if (CurrentPatcher() is not { } patcher)
        {
            Log.Write("launcher files", "no client-patch.json (updater copy or bundled)");
            PlayMessage.Text = Loc.T("play.err.files");
            return false;
        }
        var state = await Task.Run(() => patcher.Inspect(GameRoot, server));
        if (state.Ready)
        {
            return true;
        }
        // A missing install, or one this launcher cannot patch locally, is left untouched and Play
        // does not go on.
        if (!state.Installed || !state.CanPatchLocally)
        {
            Log.Write("client check", string.Join("; ", state.Problems));
            PlayMessage.Text = state.Installed
                ? Loc.T("play.err.repair")              // an odd local copy this launcher will not overwrite
                : Loc.T("play.install.waiting");
            return false;
        }
        PlayMessage.Text = Loc.T("play.patch.applying");
        try
        {
            // Apply writes into the game folder off the UI thread and uses the chosen game
            // language.
            await Task.Run(() => patcher.Apply(GameRoot, server, _settings.GameLanguage));
            PlayMessage.Text = Loc.T("play.patch.done");
            return true;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or ServerConfigException)
        {
            Log.Write("client patch", ex);
            PlayMessage.Text = Loc.T("play.err.patch");
            return false;
        }
    }
    /// <summary>Shows the running game as a Discord presence with an elapsed
    /// clock counted from the game's start; cleared when no game runs, the
    /// setting is off or the launcher is closing.</summary>
    private void UpdatePresence()
    {
        try
        {
            // A missing start time, a disabled setting or a closing window each clear the
            // presence.
            if (_gameStartedAt is not { } startedAt || !_settings.DiscordRichPresence || _closed)
            {
                _presence.Clear();
                return;
            }
            _presence.Show(new PresenceActivity(
                Loc.T("rpc.details"),
                LauncherConfig.DiscordLogoUrl,
                "GarneZo",
                startedAt,
                [new PresenceButton(Loc.T("rpc.play"), LauncherConfig.DiscordPlayUrl),
                 new PresenceButton("Discord", LauncherConfig.DiscordInviteUrl)]));
        }
        catch (Exception ex)
        {
            Log.Write("discord", ex);
        }
    }
    /// <summary>Elapsed time counts from the game's own start, not from when
    /// the launcher noticed it. Without any readable start time it falls back
    /// to now.</summary>
    private static DateTimeOffset GameStartTime()
    {
        DateTimeOffset? earliest = null;
        foreach (var id in GameLauncher.GameProcessIds())
        {
            try
            {
                using var process = Process.GetProcessById(id);
                var started = new DateTimeOffset(process.StartTime);
                // A game can run more than one process. The earliest start time among them is
                // kept, so the clock counts from the first one.
                if (earliest is null || started < earliest)
                {
                    earliest = started;
                }
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
                or Win32Exception or NotSupportedException)
            {
                // the process already went away; another game may still stand
            }
        }
        // With no readable start time, the clock starts now.
        return earliest ?? DateTimeOffset.Now;
    }
    private async Task WatchGameAsync()
    {
        // Only one watcher may run. A second call would double the tray and presence updates.
        if (_watchingGame)
        {
            return;
        }
        _watchingGame = true;
        var ended = false;
        try
        {
            // One pass per game this cycle sees begin; a relaunch that arrives
            // while one game runs down starts another pass.
            do
            {
                // Each pass gives the game up to GameAppearTimeout to appear, checking every
                // GamePollInterval.
                var appearBy = DateTime.UtcNow + GameAppearTimeout;
                while (!GameLauncher.IsGameRunning() && DateTime.UtcNow < appearBy)
                {
                    await Task.Delay(GamePollInterval, _statusCts.Token);
                }
                if (!GameLauncher.IsGameRunning())
                {
                    // The game never appeared: leave the launch in a controlled state.
                    _trayFlow.GameNeverAppeared();
                    break;
                }
                RefreshTexts();
                _gameStartedAt = GameStartTime();
                UpdatePresence();
                while (GameLauncher.IsGameRunning())
                {
                    // The tray state is reapplied on every poll while the game runs.
                    ApplyTray(_trayFlow.GameRunning(_settings.MinimizeToTrayOnPlay));
                    await Task.Delay(GamePollInterval, _statusCts.Token);
                }
                // The start time is cleared before the presence update, so the presence is removed
                // once the game exits.
                _gameStartedAt = null;
                UpdatePresence();
                RefreshTexts();
                ApplyTray(_trayFlow.GameExited());
            } while (_trayFlow.WaitingForGame); // a relaunch arrived while that cycle ran down
            ended = true;
        }
        catch (OperationCanceledException)
        {
            // shutting down
        }
        catch (Exception ex)
        {
            Log.Write("game watch", ex);
        }
        finally
        {
            // Whatever way the watch ends, the presence is cleared and the watch flag is released
            // so that a later launch can start a new watch.
            _watchingGame = false;
            _gameStartedAt = null;
            UpdatePresence();
        }
        // The ticket is kept while a new launch is starting, because it may belong to that launch.
        // It is cleared only when no game runs.
        if (!_gameStarting && !_closed && !GameLauncher.IsGameRunning())
        {
            ClearLauncherTicket();
            ClearProtocolKey();
        }
        // An update that found the client busy waits for this moment.
        if (ended && !_closed && !AutomaticUpdatesHeld)
        {
            _ = AutoUpdateAsync();
        }
    }
}
