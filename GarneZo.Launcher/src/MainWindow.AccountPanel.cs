using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using GarneZo.Launcher.Core;

namespace GarneZo.Launcher;

/// <summary>The account panel: the sign-in form, the signed-in state with both clients' Play,
/// the sign-in itself (ticket, countdown, login) and the hand-over to the game.</summary>
public partial class MainWindow : Window
{
    /// <summary>The play line's height while no refusal shows: three rows (a refusal shrinks it to one).</summary>
    private const double PlayLineMaxHeight = 48;

    /// <summary>Set while a sign-in runs, so the form and the buttons cannot start a second one.</summary>
    private bool _connecting;

    /// <summary>The countdown's cancel; null while no countdown runs.</summary>
    private CancellationTokenSource? _waitCts;

    /// <summary>The last ticket reply's requirement, for a reply that carries none.</summary>
    private bool? _ticketRequired;

    /// <summary>The last login's outcome: after wrong credentials the next try skips the countdown.</summary>
    private LoginOutcome? _lastLoginOutcome;

    private static Visibility Shown(bool shown) => shown ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>A region key as the player reads it: its group's name and the key's number
    /// ("EU1" → "Europe 1"); a group without a name of its own shows the key as the server sent it.</summary>
    private static string RegionName(string key)
    {
        var group = RegionFront.GroupOf(key);
        var name = group.ToUpperInvariant() switch
        {
            "EU" => Loc.T("region.eu"),
            "ASIA" => Loc.T("region.asia"),
            _ => null,
        };
        return name is null ? key : name + (key.Length > group.Length ? " " + key[group.Length..] : "");
    }

    private async void OnPlay(object sender, RoutedEventArgs e) => await LaunchAsync(1);

    private async void OnPlay2(object sender, RoutedEventArgs e) => await LaunchAsync(2);

    private void OnCancelWait(object sender, RoutedEventArgs e) => _waitCts?.Cancel();

    /// <summary>The form's submit: signs the typed account in for the form's client and, when the
    /// form was opened by Play, starts that client with the new session.</summary>
    private async void OnSignIn(object sender, RoutedEventArgs e)
    {
        if (_connecting || _launching) return;
        var slot = _formSlot ?? 1;
        var launchAfter = _launchAfterSignIn;
        ServerTarget server;
        try { server = CurrentServer(); }
        catch (ServerConfigException ex) { Log.Write("server config", ex.Message); PlayMessage.Text = Loc.T("play.err.server"); return; }
        ClearLoginError();
        var session = await SignInAsync(server, slot, withAccountPanel: true, accountName: null);
        if (session is null) return;
        DropSession(slot);
        _sessions[slot] = session;
        _formSlot = null;
        _launchAfterSignIn = false;
        LauncherEdit(() => PasswordBox.Clear());   // the password is not kept once it has been used
        RefreshTexts();
        if (launchAfter) await LaunchAsync(slot);
    }

    /// <summary>Opens the sign-in form for a client, starting from the account it last used.</summary>
    private void OpenForm(int slot, bool launchAfter)
    {
        _formSlot = slot;
        _launchAfterSignIn = launchAfter;
        // A launcher edit, so a refusal that led here stays on show.
        LauncherEdit(() =>
        {
            AccountBox.Text = _sessions[slot]?.Account ?? SavedFor(slot)?.Account ?? "";
            PasswordBox.Clear();
        });
        RefreshAccountUi();
        FocusLogin();
    }

    /// <summary>Forgets a client's session; its key bytes are zeroed so nothing of it can still be handed over.</summary>
    private void DropSession(int slot)
    {
        if (_sessions[slot]?.Key is { } key) Array.Clear(key);
        _sessions[slot] = null!;
    }

    /// <summary>The panel: the form, or client 1's account with its characters and both clients' buttons.</summary>
    private void RefreshAccountUi()
    {
        // A signed-out character read is no error: client 1 simply shows the sign-in form again.
        var signedOut = _characters is { } read && AccountPanelFlow.SignsOut(read);
        var account = signedOut ? null : _sessions[1]?.Account ?? _saved?.Account;
        LoginPanel.Visibility = Shown(_formSlot is not null || account is null);
        AccountPanel.Visibility = Shown(account is not null && _formSlot != 1);
        AccountName.Text = account ?? "";
        var rows = account is not null && _characters is { Status: CharactersStatus.Ok } listed
            ? listed.Characters.Select(CharacterRow.Of).ToArray()
            : [];
        CharacterList.ItemsSource = rows;
        CharacterList.Visibility = Shown(rows.Length > 0);
        if (signedOut && PlayMessage.Text == ReadyMessage()) PlayMessage.Text = Loc.T(AccountPanelFlow.SignedOutKey);

        // The screenshot run shows fixed client states; otherwise the running game processes decide
        // which clients are open, and the update gate's line is what keeps a closed client waiting.
        var (open, updatesReason) = _shotSlots is { } shot
            ? (shot.open, shot.updatesReason)
            : (ClientSlots.Open(_clientPids[1..], _gameIdsSnapshot ?? GameLauncher.GameProcessIds(), _startedWithoutPid[1..]), GateMessage());
        foreach (var (slot, button, text, dot) in new[] { (1, PlayButton, Client1Text, Client1Dot), (2, Play2Button, Client2Text, Client2Dot) })
        {
            var name = _sessions[slot]?.Account ?? SavedFor(slot)?.Account;
            var view = ClientSlots.View(slot, open[slot - 1], _startingSlot, updatesReason, name is not null);
            button.IsEnabled = view.Enabled && !_connecting;
            // StatusKey is one of ClientSlots.View's panel.client.* keys.
            text.Text = name is null ? Loc.T(view.StatusKey) : name + " · " + Loc.T(view.StatusKey);
            dot.Visibility = Shown(view.State == SlotState.Open);
        }
        SignInButton.IsEnabled = !_connecting && !_launching;
        SwitchAccountButton.IsEnabled = AccountPanelFlow.CanDisconnect(_connecting, _launching);
    }

    /// <summary>Signs a client in: the launcher ticket into buildversion.ini, the login countdown,
    /// then the launcher login with the remembered token (<paramref name="accountName"/> given) or
    /// the form's account and password. Null when refused, cancelled or the account is client 1's
    /// while signing in client 2; the panel shows why when <paramref name="withAccountPanel"/>.</summary>
    private async Task<ConnectedSession?> SignInAsync(ServerTarget server, int slot, bool withAccountPanel, string? accountName)
    {
        void Refuse(string key, IReadOnlyDictionary<string, string>? notices = null)
        {
            if (withAccountPanel) ShowLoginError(key, notices);
        }
        bool UsedByClient1(string? name) =>
            ClientSlots.SameAccount(name, _sessions[1]?.Account) || ClientSlots.SameAccount(name, _slotAccount[1]);

        var saved = accountName is null ? null : SavedFor(slot);
        var account = accountName ?? AccountBox.Text.Trim();
        if (slot == 2 && UsedByClient1(account))
        {
            Refuse("panel.client2.same");
            return null;
        }
        // Read before any wait, so what counts is what was submitted.
        var credentials = saved is not null
            ? LoginCredentials.WithRefresh(saved.Refresh, saved.DeviceId, AccountStore.DeviceName())
            : LoginCredentials.WithPassword(account, PasswordBox.Password, RememberBox.IsChecked == true, _accounts.DeviceId(), AccountStore.DeviceName());
        var baseUrl = LauncherLoginClient.BaseUrl(server);
        _connecting = true;
        RefreshAccountUi();
        try
        {
            var ticket = await LauncherTicketClient.RequestAsync(Http, server);
            var step = TicketPlay.Decide(ticket, _ticketRequired, t => LauncherTicket.Write(BuildVersionIniPath(), t));
            _ticketRequired = ticket.Required ?? _ticketRequired;
            if (step.Log is { Length: > 0 }) Log.Write("launcher ticket", step.Log);
            if (!step.Start)
            {
                Refuse(step.MessageKey ?? TicketPlay.ServerKey);
                return null;
            }
            if (step.Ticket is null)
            {
                // No ticket, no server to log into: the client starts without a key unless one is required.
                if (LoginPlay.WithoutTicket(_settings.ProtocolKeyRequired) is { } held)
                {
                    Log.Write("launcher login", held.Log);
                    Refuse(LoginFeedback.KeyFor(held) ?? LoginPlay.ServerKey);
                    return null;
                }
                return new ConnectedSession(account, baseUrl, "", "", null!, DateTimeOffset.UtcNow);
            }

            // The anti-spam wait the ticket reply asks for, shown as a countdown the player can cancel.
            using (var wait = CancellationTokenSource.CreateLinkedTokenSource(_statusCts.Token))
            {
                _waitCts = wait;
                WaitPanel.Visibility = Shown(withAccountPanel);
                bool waited;
                try
                {
                    waited = await LoginJitter.WaitAsync(
                        LoginJitter.Pick(LoginJitter.MaxFor(ticket.LoginJitterMaxSec, _lastLoginOutcome)),
                        s => WaitText.Text = Loc.F(LoginJitter.CountdownKey, s), wait.Token);
                }
                finally
                {
                    _waitCts = null;
                    WaitPanel.Visibility = Visibility.Collapsed;
                }
                if (!waited)
                {
                    Log.Write("launcher login", $"sign-in of client {slot} cancelled during the countdown");
                    if (withAccountPanel) PlayMessage.Text = Loc.T(LoginJitter.CancelledKey);
                    return null;
                }
            }

            var result = await LauncherLoginClient.LoginAsync(Http, baseUrl, step.Ticket, credentials);
            _lastLoginOutcome = result.Outcome;
            var login = LoginPlay.Decide(result, _settings.ProtocolKeyRequired, credentials.UsesRefresh);
            if (login.Log.Length > 0) Log.Write("launcher login", login.Log);
            var name = result.Account ?? account;
            // A refused remembered token is forgotten; any refresh token the reply carries is kept
            // while "remember" is on (a remembered account stays remembered).
            if (login.ForgetAccount)
            {
                if (slot == 2) ForgetClient2(name);
                else ForgetAccount(name);
            }
            else if (LoginPlay.TokenToKeep(result, credentials.UsesRefresh || credentials.Remember) is { } keep)
            {
                Remember(slot, new SavedAccount(name, keep, credentials.DeviceId));
            }
            if (!login.Start)
            {
                if (login.Reprompt) LauncherEdit(() => PasswordBox.Clear());
                Refuse(LoginFeedback.KeyFor(login) ?? LoginPlay.ServerKey, result.Messages);
                return null;
            }
            // The reply may name the account otherwise than it was typed.
            if (slot == 2 && UsedByClient1(name))
            {
                if (login.Key is { } key) Array.Clear(key);
                Refuse("panel.client2.same");
                return null;
            }
            Log.Write("launcher login", $"client {slot} signed in" + (login.Key is null ? " (no protocol key)" : ""));
            // Without a launcher login there is no server session to watch, so no ticket is kept.
            return new ConnectedSession(name, baseUrl, result.Outcome == LoginOutcome.Succeeded ? step.Ticket : "",
                login.TokenId ?? "", login.Key!, DateTimeOffset.UtcNow);
        }
        finally
        {
            _connecting = false;
            RefreshAccountUi();
        }
    }

    /// <summary>Hands a session over to the game: the protocol key pak, then the TokenID into this
    /// client's account save; the key is spent only once both are in. False when anything was not
    /// handed over (the refusal is shown).</summary>
    private bool Deliver(ConnectedSession session, int slot)
    {
        if (session.Key is { Length: > 0 } key)
        {
            var pak = ProtocolKeyPak.TryWrite(GameRoot, key);
            if (!pak.Written)
            {
                Log.Write("protocol key", pak.Error);
                ShowLoginError(pak.TemplateBroken ? LoginPlay.KeyPakKey : LoginFeedback.StartKey);
                return false;
            }
            Log.Write("protocol key", "wrote the key pak");
        }
        if (session.TokenId.Length > 0)
        {
            var path = AccountSave.PathIn(GameRoot, slot);
            var written = AccountSave.TryWrite(path, session.TokenId);
            if (LoginPlay.AfterTokenWrite(written) is { } held)
            {
                Log.Write("account save", held.Log);
                ShowLoginError(LoginFeedback.KeyFor(held) ?? LoginPlay.SaveKey);
                return false;
            }
            // Recorded so the TokenID is neutralized once this client closes.
            InjectedSaves[slot] = path;
            Log.Write("account save", $"TokenID of client {slot} written");
        }
        session.SpendKey();
        return true;
    }
}
