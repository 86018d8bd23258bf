/*
 * Drives the launcher window's tray hiding, update runs, self-update restart and language pickers.
 * An update run starts in AutoUpdateAsync and goes through RunCycleAsync, which calls
 * CheckUpdatesAsync to fetch the manifest and build a plan, and then RunUpdateAsync when
 * UpdateGate asks for a download, checking again after each successful download. The methods share
 * state through fields: _plan, _updateState, _failText, _signedManifest, _updating,
 * _integrityFailed and _restartBlocked. _retries and _retryTimer schedule later automatic runs. UI
 * texts are set on the UI thread, while building the updater, planning and applying run through
 * Task.Run.
 */
using GarneZo.Launcher.Core;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;

namespace GarneZo.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Carries out what the tray flow decided. None does nothing. HideToTray hides the window
    /// behind a tray icon. Restore hides the icon and raises the window. Exit disposes the icon and
    /// closes the window. Any exception falls back to showing the window, so the user is never left
    /// with neither a window nor an icon.
    /// </summary>
    private void ApplyTray(TrayAction action)
    {
        if (action == TrayAction.None)
        {
            return;
        }
        try
        {
            switch (action)
            {
                case TrayAction.HideToTray:
                    // The icon is built once and reused across hides until DisposeTray clears the
                    // field. Its exit callback is queued on the window's dispatcher, so disposal
                    // and Close run after the icon's own callback has returned.
                    _tray ??= new TrayIcon(
                        () => ApplyTray(_trayFlow.ShowRequested()),
                        () => Dispatcher.BeginInvoke(new Action(() => ApplyTray(_trayFlow.ExitRequested()))));
                    _tray.Visible = true;
                    // Ambient playback pauses while hidden; BringToFront resumes it.
                    _ambient?.Pause(this);
                    Hide();
                    break;
                case TrayAction.Restore:
                    if (_tray != null)
                    {
                        _tray.Visible = false;
                    }
                    BringToFront();
                    RefreshTexts();
                    break;
                case TrayAction.Exit:
                    DisposeTray();
                    // Guards against calling Close on a window that is already closing or closed.
                    if (!_closed)
                    {
                        Close();
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            // The tray failed: the window remains the way back
            Log.Write("tray", ex);
            // Called for its effect on the flow state, so the flow no longer reports the window as
            // in the tray; its returned action is ignored because Show is done directly below.
            _trayFlow.ShowRequested();
            DisposeTray();
            if (!_closed)
            {
                Show();
            }
        }
    }

    private void BringToFront()
    {
        if (_closed)
        {
            return;
        }
        // Show comes before the state change and Activate, since a hidden window cannot be
        // restored or activated.
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        _ambient?.Resume(this);
        Activate();
        // Setting Topmost on and then straight off raises the window above others without leaving
        // it pinned on top.
        Topmost = true;
        Topmost = false;
    }

    /// <summary>
    /// Outside entry point for raising the window. While the window is in the tray it goes through
    /// the tray flow, so the icon is hidden and the flow state stays consistent. Otherwise it
    /// raises the window directly.
    /// </summary>
    public void BringBack()
    {
        if (_closed)
        {
            return;
        }
        if (_trayFlow.InTray)
        {
            ApplyTray(_trayFlow.ShowRequested());
            return;
        }
        BringToFront();
    }

    private void DisposeTray()
    {
        try
        {
            _tray?.Dispose();
        }
        catch (Exception ex)
        {
            Log.Write("tray", ex);
        }
        // The field is cleared even if Dispose threw, so a later HideToTray builds a fresh icon
        // instead of reusing a broken one.
        _tray = null;
    }

    // New for each run: the patcher and the server can change between two runs.
    private Updater NewUpdater()
    {
        // The patcher is read first. A server configuration error leaves server null, which makes
        // Equivalent false for every file, so every file is then compared the normal way.
        var patcher = CurrentPatcher();
        ServerTarget? server = null;
        try { server = CurrentServer(); } catch (ServerConfigException) { }
        // The hash cache is loaded from disk on each call, so every run starts from the latest
        // saved hashes.
        return new Updater(Http, UpdaterUrl, Paths, new ClientFingerprint(GameRoot), HashCache.Load(Paths.HashCachePath))
        {
            ClientBaseUrl = App.ClientUrlOverride ?? LauncherConfig.ClientUrl,
            Equivalent = (rel, file, entry, ct) => patcher != null && server != null
                && string.Equals(PathUtil.Normalize(rel), patcher.Data.InstalledExe, StringComparison.OrdinalIgnoreCase)
                && patcher.MatchesDelivered(file, entry, server, ct),
            TicketedIni = patcher?.Data.BuildVersion.Path ?? "MirMobile/Content/additional/buildversion.ini",
        };
    }

    /// <summary>
    /// Renames the executable from its older name to the one the remote manifest now delivers. It
    /// does this only when the manifest lists that path and no client files are in use. It runs
    /// before planning, so the plan sees the renamed file in place instead of scheduling a fresh
    /// download.
    /// </summary>
    private void MigrateGatedExe(Manifest remote)
    {
        if (ClientFilesInUse || remote.Find("client/MirMobile/Binaries/Win64/GarneZo.exe") == null)
        {
            return;
        }
        if (ClientRules.MigrateGatedExe(GameRoot, "MirMobile/Binaries/Win64/GarneZo.exe"))
        {
            Log.Write("update", "renamed Mir4G-QUAVETEC.exe to GarneZo.exe");
        }
    }

    /// <summary>
    /// Runs after planning, because ClientRules decides from the plan whether the verified new
    /// executable is present before it deletes the leftover one.
    /// </summary>
    private void RemoveLegacyGatedExe(UpdatePlan plan)
    {
        if (ClientFilesInUse)
        {
            return; // das Spiel kann die Datei noch halten
        }

        if (ClientRules.RemoveLegacyGatedExe(GameRoot, plan))
        {
            Log.Write("update", "deleted the orphan Mir4G-QUAVETEC.exe next to the verified GarneZo.exe");
        }
    }

    // One run at a time: a start during a run gets the running task back.
    private Task AutoUpdateAsync(bool manual = false)
    {
        var running = _cycle;
        if (running != null && !running.IsCompleted)
        {
            return running;
        }
        // A pending automatic retry is stopped so it cannot start a second run during this one.
        _retryTimer.Stop();
        if (manual)
        {
            // A user-started run tells the retry policy, which can then reset its hold or backoff.
            _retries.Manual();
        }
        // The task is kept in _cycle so later calls and FailRestart can tell whether a run is
        // still going.
        return _cycle = RunCycleAsync(manual);
    }

    private async Task RunCycleAsync(bool manual)
    {
        bool installed = false, clientInstalled = false, wasInstall = false;
        AutoUpdateAction last = AutoUpdateAction.None;
        long sequence = 0;
        bool held = false;
        // Reset for each run, because RunUpdateAsync sets it and the finally block reads it to
        // choose the retry.
        _integrityFailed = false;
        try
        {
            // At most three rounds. A successful download continues to a fresh check, so one run
            // can download, check again, and then act on a restart or a remaining download. Every
            // other outcome leaves the loop.
            for (int round = 0; round < 3; round++)
            {
                await CheckUpdatesAsync();
                // Screenshot mode stops after a single check and never downloads.
                if (App.ScreenshotDir != null)
                {
                    break;
                }
                var plan = _plan;
                // Only a check that produced a plan carries on. Refused, Offline, Folder and
                // Failed states end the rounds.
                if (plan == null || _updateState is not (UpdateGateState.Pending or UpdateGateState.Restart or UpdateGateState.UpToDate))
                {
                    break;
                }
                sequence = plan.Remote.Sequence;
                var guard = new SelfUpdateGuard(Paths.SelfUpdateGuardPath);
                // When no restart is needed, the self-update guard is cleared, which resets the
                // counted restart attempts.
                if (!plan.NeedsRestart)
                {
                    guard.Clear();
                    _restartBlocked = false;
                }
                var inUse = ClientFilesInUse;
                last = UpdateGate.Next(plan, inUse, guard.Allows(plan.Remote.Sequence));
                if (last == AutoUpdateAction.Download)
                {
                    // Automatic runs honour a hold on a sequence whose downloads keep failing,
                    // while manual runs skip it. A held run reports an integrity block and stops.
                    if (!manual && _retries.HoldsDownload(sequence, DateTime.UtcNow))
                    {
                        held = true;
                        _updateState = UpdateGateState.Failed;
                        _failText = () => Loc.T("play.blocked.integrity");
                        ShowUpdateMessage(_failText());
                        break;
                    }
                    var downloading = UpdateGate.ToDownload(plan, inUse);
                    // Recorded before the download, because the plan passed in describes what this
                    // round installs.
                    wasInstall |= downloading.Client == ClientStatus.NeedsInstall;
                    var client = downloading.ClientPendingCount > 0;
                    if (!await RunUpdateAsync(downloading))
                    {
                        // A false result that leaves the state at Pending while the game holds
                        // client files comes from the game-running refusal in RunUpdateAsync. It
                        // is recorded as WaitForGame so Settle treats it as waiting, not as a
                        // failure.
                        if (_updateState != UpdateGateState.Pending || !ClientFilesInUse)
                        {
                            break;
                        }
                        last = AutoUpdateAction.WaitForGame;
                        break;
                    }
                    installed = true;
                    clientInstalled |= client;
                    continue;
                }
                if (last == AutoUpdateAction.Restart)
                {
                    // The automatic restart can still be put off by RestartForUpdate itself, if
                    // the game is running or the guard refuses.
                    RestartForUpdate(true);
                    break;
                }
                // None together with a needed restart means the guard refused another attempt.
                // _restartBlocked lets the Retry button restart by hand.
                if (last == AutoUpdateAction.None && plan.NeedsRestart)
                {
                    _restartBlocked = true;
                }
                break; // gewartet oder Stand erreicht
            }

            // Settle can turn the state into a failure when the rounds ended with files still
            // pending, for example after three downloads that each left more to fetch.
            var settled = UpdateGate.Settle(_updateState, last);
            if (settled != _updateState)
            {
                Log.Write("update cycle", $"files still pending after the update rounds ({_plan?.PendingCount ?? 0})");
                _updateState = settled;
                _failText = () => Loc.T("play.blocked.incomplete");
                ShowUpdateMessage(_failText());
            }
            if (_closed)
            {
                return; // ein beendetes Fenster wird nicht mehr angefasst
            }
            if (installed)
            {
                await LoadNewsAsync();
                RefreshRealm();
            }
            // Safety checks run again after any install, or when an earlier result was marked
            // stale, but only once play is allowed.
            var ready = UpdateGate.CanPlay(_updateState, _plan);
            if (ready && (installed || _safetyStale))
            {
                await RunSafetyChecksAsync();
            }
            if (ready && clientInstalled && _safetyOk)
            {
                PlayMessage.Text = wasInstall ? Loc.T("play.install.done") : Loc.T("play.update.done");
            }
        }
        catch (Exception ex)
        {
            Log.Write("update cycle", ex);
            _updateState = UpdateGateState.Failed;
        }
        finally
        {
            if (!_closed && App.ScreenshotDir == null)
            {
                var now = DateTime.UtcNow;
                // A held run waits until its sequence's hold ends. Otherwise the policy picks a
                // delay from the final state and the integrity flag, and returns null when there
                // should be no retry.
                var retry = held ? _retries.ResumesIn(sequence, now) : _retries.After(_updateState, _integrityFailed, sequence, now);
                if (retry != null)
                {
                    // The timer never fires sooner than one second. A suggested 200 ms becomes 1
                    // s, while 5 minutes stays 5 minutes.
                    _retryTimer.Interval = retry.Value > TimeSpan.FromSeconds(1) ? retry.Value : TimeSpan.FromSeconds(1);
                    _retryTimer.Start();
                }
                else if (_integrityFailed || held)
                {
                    Log.Write("update", "a download keeps failing verification: no automatic retry for this update (Retry or a new publication)");
                }
            }
            if (!_closed)
            {
                RefreshTexts();
            }
        }
    }

    private async Task CheckUpdatesAsync()
    {
        // Skipped while a download is running. The state and _plan are then left as they were, and
        // RunCycleAsync works from the earlier plan.
        if (_updating)
        {
            return;
        }
        CheckButton.IsEnabled = false;
        _updateState = UpdateGateState.Checking;
        _failText = null;
        UpdMessage.Text = Loc.T("upd.msg.checking");
        UpdInstalled.Text = Updater.ReadInstalledVersion(Paths) ?? Loc.T("upd.none");
        RefreshTexts();
        // Progress is created on the UI thread, so its handler updates the controls there even
        // when reports come from the planning task.
        var progress = new Progress<OpProgress>(p =>
        {
            // Fortschritt erst bei grossen Pruefungen anzeigen (ab 64 MiB)
            if (p.BytesTotal < 64L * 1024 * 1024 || _updateState != UpdateGateState.Checking)
            {
                return;
            }
            UpdMessage.Text = Loc.F("upd.msg.checkingfiles", $"{p.Fraction:P0}");
            UpdProgress.Value = p.Fraction;
        });
        try
        {
            // Building the updater loads the hash cache and fingerprint from disk, so it runs off
            // the UI thread.
            var updater = await Task.Run(() => NewUpdater());
            var remote = await updater.FetchManifestAsync(default);
            // Kept for RestartForUpdate, which checks staged launcher files against this signed
            // manifest.
            _signedManifest = remote;
            MigrateGatedExe(remote);
            _plan = await Task.Run(() => updater.Plan(remote, progress, default));
            RemoveLegacyGatedExe(_plan);
            // Passes the launcher file names that the manifest delivers, taken from its file
            // paths.
            CleanUpOldLauncher(LauncherCleanup.DeliveredLauncherNames(remote.Files.Select(f => f.Path)));
            _pendingCount = _plan.PendingCount;
            UpdAvailable.Text = remote.Version ?? "?";
            UpdPending.Text = _pendingCount.ToString();
            // Pending files take precedence over a needed restart, so the restart is only offered
            // once nothing is left to download.
            _updateState = _plan.PendingCount > 0 ? UpdateGateState.Pending
                : _plan.NeedsRestart ? UpdateGateState.Restart
                : UpdateGateState.UpToDate;
            UpdMessage.Text = _plan.PendingCount > 0 ? Loc.F("upd.msg.pending", _plan.PendingCount, FormatBytes(_plan.RemainingBytes))
                : _plan.NeedsRestart ? Loc.T("upd.msg.done.restart")
                : Loc.T("upd.msg.uptodate");
        }
        catch (UpdatePolicyException ex)
        {
            // A policy refusal and a bad signature both give Refused. The plan is cleared so
            // nothing can be applied from this manifest.
            _plan = null;
            _updateState = UpdateGateState.Refused;
            UpdMessage.Text = Loc.T("upd.msg.refused");
            Log.Write("update refused", string.Join(" / ", ex.Rejected.Select(r => r.Path + ": " + string.Join("; ", r.Reasons))));
            UpdPending.Text = "—";
        }
        catch (ManifestSignatureException ex)
        {
            _plan = null;
            _updateState = UpdateGateState.Refused;
            UpdMessage.Text = Loc.T("upd.msg.refused");
            Log.Write("update refused", ex.Message);
            UpdPending.Text = "—";
        }
        catch (UpdateIntegrityException ex)
        {
            // An integrity problem found while checking points to the install folder rather than
            // to the network.
            _plan = null;
            _updateState = UpdateGateState.Folder;
            _failText = () => Loc.T("play.err.folder");
            UpdMessage.Text = _failText();
            Log.Write("update check", ex);
            UpdPending.Text = "—";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or TimeoutException or JsonException
                                   or ArgumentException or UriFormatException or IOException or UnauthorizedAccessException)
        {
            // Network, timeout, parsing, address and file access errors count as offline, which
            // leaves the available version unknown.
            _plan = null;
            _updateState = UpdateGateState.Offline;
            UpdMessage.Text = Loc.T("upd.msg.offline");
            Log.Write("update check", ex);
            UpdAvailable.Text = "—";
            UpdPending.Text = "—";
        }
        finally
        {
            // Runs on every outcome, so the check button is always enabled again.
            UpdProgress.Value = 0;
            CheckButton.IsEnabled = true;
            RefreshTexts();
        }
    }

    private async void OnCheckUpdates(object sender, RoutedEventArgs e)
    {
        // Starts a manual run, or joins the run already in progress.
        await AutoUpdateAsync(true);
    }

    private async void OnRetryUpdates(object sender, RoutedEventArgs e)
    {
        // When an automatic restart was refused, Retry restarts by hand. The manual path in
        // RestartForUpdate skips the attempt guard and the game check.
        if (_updateState == UpdateGateState.Restart && _restartBlocked)
        {
            RestartForUpdate(false);
            return;
        }
        await AutoUpdateAsync(true);
    }

    private async Task<bool> RunUpdateAsync(UpdatePlan plan)
    {
        // Returns false without changing any state while another download runs or in screenshot
        // mode.
        if (_updating || App.ScreenshotDir != null)
        {
            return false;
        }
        var folder = FolderMessage();
        if (folder != null)
        {
            _updateState = UpdateGateState.Folder;
            _failText = () => folder;
            ShowUpdateMessage(folder);
            return false;
        }
        // The state is left unchanged here. RunCycleAsync reads a still-Pending state with client
        // files in use as waiting for the game.
        if (plan.ClientPendingCount > 0 && ClientFilesInUse)
        {
            ShowUpdateMessage(Loc.T("upd.msg.gamerunning"));
            return false;
        }
        var shortfalls = DiskSpace.Check(plan, Paths, null);
        if (shortfalls.Count > 0)
        {
            // Every short volume is logged, but only the first is shown to the user.
            var first = shortfalls[0];
            Log.Write("disk space", string.Join("; ", shortfalls.Select(x => $"{x.Volume} needs {x.Needed}, has {x.Available}")));
            _updateState = UpdateGateState.Failed;
            _failText = () => Loc.F("play.err.space", FormatBytes(first.Missing), first.Volume);
            ShowUpdateMessage(_failText());
            return false;
        }
        if (plan.ClientPendingCount > 0)
        {
            Log.Write("update", $"client: {plan.ClientPendingCount} files to install into {GameRoot}");
        }

        // Set only after all the early returns, since the finally block that clears it covers only
        // the transfer below.
        _updating = true;
        _updateState = UpdateGateState.Downloading;
        // Kept in a field so OnCancelUpdates can cancel this transfer.
        var cts = _updateCts = new CancellationTokenSource();
        CheckButton.IsEnabled = false;
        CancelButton.Visibility = Visibility.Visible;
        HomeProgress.Visibility = Visibility.Visible;
        HomeProgress.Value = UpdProgress.Value = 0;
        RefreshTexts();
        ShowUpdateMessage(InstallMessage() ?? PendingMessage());

        var meter = new TransferMeter();
        // Maps each pending path, ignoring case, to the bytes already on disk from an earlier
        // partial download.
        var partBytes = plan.Pending.ToDictionary(f => f.Entry.Path, f => f.PartBytes, StringComparer.OrdinalIgnoreCase);
        var current = "";
        var progress = new Progress<OpProgress>(p =>
        {
            // parts already started do not count towards the speed
            if (p.Current.Length > 0 && p.Current != current)
            {
                current = p.Current;
                // Each path is credited once, when progress first reports it. A file with 30 MiB
                // already on disk adds those 30 MiB as credit, not as transfer speed.
                meter.Credit(partBytes.GetValueOrDefault(current));
            }
            meter.Add(p.BytesDone, DateTime.UtcNow);
            HomeProgress.Value = UpdProgress.Value = p.Fraction;
            var text = Loc.F("upd.msg.progress", FormatBytes(p.BytesDone), FormatBytes(p.BytesTotal), FormatBytes((long)meter.BytesPerSecond));
            UpdMessage.Text = text;
            PlayMessage.Text = text;
        });
        try
        {
            var updater = NewUpdater();
            await Task.Run(() => updater.ApplyAsync(plan, progress, cts.Token));
            // Set only when no check stored a manifest, so a restart can still be verified.
            _signedManifest ??= plan.Remote;
            UpdMessage.Text = plan.NeedsRestart ? Loc.T("upd.msg.done.restart") : Loc.T("upd.msg.done");
            // Going back to Pending lets the next check in RunCycleAsync decide what remains to be
            // done.
            _updateState = UpdateGateState.Pending;
            return true;
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Only cancellation through this run's own token counts as a pause. Any other
            // cancellation, such as a timeout, is a failure.
            _updateState = UpdateGateState.Paused;
            ShowUpdateMessage(Loc.T("upd.msg.cancelled"));
            return false;
        }
        catch (OperationCanceledException ex)
        {
            Log.Write("update", ex);
            _updateState = UpdateGateState.Failed;
            ShowUpdateMessage(Loc.T("upd.msg.failed"));
            return false;
        }
        catch (UnauthorizedAccessException ex)
        {
            Log.Write("update", ex);
            // An access error is first checked against the folder, to tell an unusable install
            // folder apart from a single failed file.
            var unusable = FolderMessage();
            if (unusable != null)
            {
                _updateState = UpdateGateState.Folder;
                _failText = () => unusable;
                ShowUpdateMessage(unusable);
                return false;
            }
            _updateState = UpdateGateState.Failed;
            ShowUpdateMessage(Loc.T("upd.msg.failed"));
            return false;
        }
        catch (UpdateIntegrityException ex)
        {
            Log.Write("update", ex);
            // The flag makes the retry policy in RunCycleAsync treat repeated verification
            // failures differently.
            _integrityFailed = true;
            _updateState = UpdateGateState.Failed;
            _failText = () => Loc.T("play.blocked.integrity");
            ShowUpdateMessage(_failText());
            return false;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            Log.Write("update", ex);
            _updateState = UpdateGateState.Failed;
            ShowUpdateMessage(Loc.T("upd.msg.failed"));
            return false;
        }
        finally
        {
            _updating = false;
            CancelButton.Visibility = Visibility.Collapsed;
            HomeProgress.Visibility = Visibility.Collapsed;
            CheckButton.IsEnabled = true;
            RefreshTexts();
        }
    }

    private void ShowUpdateMessage(string text)
    {
        // The same text goes to both the update panel and the play area.
        UpdMessage.Text = text;
        PlayMessage.Text = text;
    }

    private void OnCancelUpdates(object sender, RoutedEventArgs e)
    {
        // Does nothing when no transfer has started.
        _updateCts?.Cancel();
    }

    private void OnRestart(object sender, RoutedEventArgs e)
    {
        RestartForUpdate(false);
    }

    private void RestartForUpdate(bool automatic)
    {
        // Automatic restarts are put off while the game runs. Each one uses up an attempt from the
        // guard for the plan's sequence, and once the attempts run out Retry must restart by hand.
        if (automatic)
        {
            if (ClientFilesInUse)
            {
                Log.Write("self-update", "automatic restart put off: the game runs or is starting");
                RefreshTexts();
                return;
            }
            var guard = new SelfUpdateGuard(Paths.SelfUpdateGuardPath);
            var plan = _plan;
            if (plan == null || !guard.TryBegin(plan.Remote.Sequence))
            {
                Log.Write("self-update", "automatic restart put off (attempts used up)");
                _restartBlocked = true;
                RefreshTexts();
                return;
            }
            ShowUpdateMessage(Loc.T("play.update.restarting"));
        }
        try
        {
            // restart only if the staged files match the signed manifest
            var manifest = _signedManifest;
            // Restarts only when the stored manifest is signed and the staged launcher files
            // verify against it.
            if (manifest == null || !manifest.Signed || !SelfUpdate.VerifyStaged(Paths, manifest, default))
            {
                Log.Write("self-update", "staged launcher files do not match the signed manifest: not restarting");
                FailRestart();
                return;
            }
            // Falls back to the launcher path in its own folder when the process path is not
            // available.
            SelfUpdate.Start(Paths, Environment.ProcessPath ?? Path.Combine(LauncherDir, "GarneZo.Launcher.exe"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or Win32Exception)
        {
            Log.Write("self-update", ex);
            FailRestart();
            return;
        }
        // The single-instance hold is released before closing, so the restarted launcher can
        // start.
        App.ReleaseSingleInstance();
        Close();
    }

    private void FailRestart()
    {
        _updateState = UpdateGateState.Failed;
        _failText = () => Loc.T("upd.msg.failed");
        ShowUpdateMessage(_failText());
        var cycle = _cycle;
        // A retry is scheduled only when no update run is active, because an active run's finally
        // block schedules its own retry.
        if ((cycle == null || cycle.IsCompleted) && !_closed)
        {
            var retry = _retries.After(_updateState, false, _plan?.Remote.Sequence ?? 0, DateTime.UtcNow);
            if (retry != null)
            {
                _retryTimer.Interval = retry.Value;
                _retryTimer.Start();
            }
        }
        RefreshTexts();
    }

    private void FillSettingsForm(LauncherSettings? shown = null)
    {
        // Shows the given settings, for example values not yet saved, or else the current ones.
        var s = shown ?? _settings;
        TrayCheckBox.IsChecked = s.MinimizeToTrayOnPlay;
        DiscordCheckBox.IsChecked = s.DiscordRichPresence;
        FillLanguageChoices(LangChoices, "lang", s.Language, false);
        FillLanguageChoices(GameLangChoices, "gamelang", s.GameLanguage, true);
        ResXBox.Text = s.ResX.ToString();
        ResYBox.Text = s.ResY.ToString();
    }

    /// <summary>
    /// Rebuilds the panel with one radio button per language, grouped by name. Tag holds the code
    /// that SelectedCode reads back. If selected is not in the list, no button starts checked.
    /// </summary>
    private static void FillLanguageChoices(Panel panel, string group, string selected, bool withCode)
    {
        panel.Children.Clear();
        foreach (var code in LauncherSettings.Languages)
        {
            // Each name is tagged with its own language, so WPF renders it as text in that
            // language.
            var name = new TextBlock { Text = Loc.LanguageName(code), Language = XmlLanguage.GetLanguage(code) };
            object content = name;
            if (withCode)
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(name);
                row.Children.Add(new TextBlock { Text = code, FontSize = 10.5, Opacity = 0.55, Margin = new Thickness(7, 2, 0, 0) });
                content = row;
            }
            panel.Children.Add(new RadioButton
            {
                Style = (Style)Application.Current.FindResource("Segment"),
                GroupName = group,
                Tag = code,
                Content = content,
                IsChecked = code == selected,
            });
        }
    }

    private static string SelectedCode(Panel panel, string fallback)
    {
        // Returns fallback when no button is checked, for example when the saved code is not among
        // the listed languages.
        return panel.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true)?.Tag as string ?? fallback;
    }

    private void OnLanguagePopupOpened(object sender, EventArgs e)
    {
        // The menu is rebuilt on each opening. Handlers are attached after IsChecked was set, so
        // the initial selection does not fire OnLanguagePicked.
        FillLanguageChoices(LangMenu, "chip", _settings.Language, false);
        foreach (var choice in LangMenu.Children.OfType<RadioButton>())
        {
            choice.Checked += OnLanguagePicked;
            choice.Click += (_, _) => CloseLanguageMenu();
        }
        // Focus is set later, at input priority, once the popup content exists, and only if the
        // popup is still open by then.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
        {
            if (LangPopup.IsOpen)
            {
                var first = LangMenu.Children.OfType<RadioButton>().FirstOrDefault();
                if (first != null)
                {
                    Keyboard.Focus(first);
                }
            }
        }));
    }

    private void CloseLanguageMenu()
    {
        // Focus goes back to the chip only if it was inside the menu, so keyboard users keep their
        // place.
        var hadFocus = LangMenu.IsKeyboardFocusWithin;
        LangPopup.IsOpen = false;
        if (hadFocus)
        {
            LangChip.Focus();
        }
    }
}
