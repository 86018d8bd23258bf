using System.Net;
using System.Text;

namespace GarneZo.Launcher.Core.Tests;

/// <summary>
/// The launcher login: the reply's classification, the decision it leads to, the message
/// shown for it, the maintenance notice, and the anti-spam wait before it.
/// </summary>
public sealed class LoginTests
{
    private const string Base = "http://game.example:7100";
    private const string Ticket = "T0ken_abcdefghij-1234";
    /// <summary>
    /// TokenID is a braced GUID; "{not-a-token}" is refused further down.
    /// </summary>
    private const string Token = "{0a1b2c3d-0000-1111-2222-333344445555}";
    /// <summary>
    /// Base64 of 16 ASCII bytes; the accepted login decodes it back to "0123456789abcdef".
    /// </summary>
    private static readonly string Key = Convert.ToBase64String(Encoding.ASCII.GetBytes("0123456789abcdef"));

    private static async Task<LauncherLoginResult> Login(HttpStatusCode status, string body)
    {
        using var http = SignInHandler.Client(status, body, out _);
        return await LauncherLoginClient.LoginAsync(http, Base, Ticket, "player01", "pw");
    }

    [Fact]
    public async Task Accepted_login_starts_the_game_with_key_and_token()
    {
        using var http = SignInHandler.Client(HttpStatusCode.OK,
            $$"""{"Code":200,"ProtocolKey":"{{Key}}","TokenID":"{{Token}}","Refresh":"r1","RefreshExpires":"2030-01-02T03:04:05"}""",
            out var handler);
        var credentials = LoginCredentials.WithPassword("player01", "pw", true, "dev", "PC");

        // The trailing slash on the base is not doubled in the login URL.
        var result = await LauncherLoginClient.LoginAsync(http, Base + "/", Ticket, credentials);
        var step = LoginPlay.Decide(result, protocolKeyRequired: true);

        Assert.Equal(Base + "/l/" + Ticket + "/launcher/login", handler.Sent[0].Url);
        // The body carries the password login fields in exactly this order and spelling.
        Assert.Equal("""{"Account":"player01","Password":"pw","Remember":true,"DeviceId":"dev","DeviceName":"PC"}""", handler.Sent[0].Body);
        // A RefreshExpires without an offset is read as UTC.
        Assert.Equal(("player01", "r1", new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero)),
            (result.Account, result.Refresh, result.RefreshExpires));
        Assert.True(step.Start);
        Assert.Equal("0123456789abcdef", Encoding.ASCII.GetString(step.Key!));
        Assert.Equal(Token, step.TokenId);
        Assert.Null(LoginFeedback.KeyFor(step));
        // The refresh token is kept only when the player asked to be remembered.
        Assert.Equal("r1", LoginPlay.TokenToKeep(result, remember: true));
        Assert.Null(LoginPlay.TokenToKeep(result, remember: false));
    }

    [Fact]
    public void Refresh_login_sends_no_account_or_password()
    {
        // A refresh login sends the token and device only, never an account or password.
        Assert.Equal("""{"Refresh":"r0","DeviceId":"dev","DeviceName":"PC"}""",
            LoginCredentials.WithRefresh("r0", "dev", "PC").ToJson());
    }

    /// <summary>
    /// The HTTP status is judged before the body, so a 401 status is Server even with a "banned"
    /// reason. Inside a 200, Code may be a string or a number, but a non-numeric Code is Server. A
    /// ProtocolKey that is malformed or not accepted also fails as Server.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.NotFound, "", LoginOutcome.NotOffered, LoginFailure.None)]
    [InlineData(HttpStatusCode.TooManyRequests, "", LoginOutcome.Failed, LoginFailure.TooManyAttempts)]
    [InlineData(HttpStatusCode.Unauthorized, """{"Code":"401","Reason":"banned"}""", LoginOutcome.Failed, LoginFailure.Server)]
    [InlineData(HttpStatusCode.OK, """{"Code":"401","Reason":"banned"}""", LoginOutcome.Failed, LoginFailure.Banned)]
    [InlineData(HttpStatusCode.OK, """{"Code":"401","Reason":"maintenance"}""", LoginOutcome.Failed, LoginFailure.Maintenance)]
    [InlineData(HttpStatusCode.OK, """{"Code":"401","Reason":"wrong_password"}""", LoginOutcome.InvalidCredentials, LoginFailure.None)]
    [InlineData(HttpStatusCode.OK, """{"Code":"429"}""", LoginOutcome.Failed, LoginFailure.TooManyAttempts)]
    [InlineData(HttpStatusCode.OK, """{"Code":"403"}""", LoginOutcome.Failed, LoginFailure.Session)]
    [InlineData(HttpStatusCode.OK, """{"Code":true}""", LoginOutcome.Failed, LoginFailure.Server)]
    [InlineData(HttpStatusCode.OK, """{"Code":"500"}""", LoginOutcome.Failed, LoginFailure.Server)]
    [InlineData(HttpStatusCode.OK, """{"Code":"200","ProtocolKey":"not base64!"}""", LoginOutcome.Failed, LoginFailure.Server)]
    [InlineData(HttpStatusCode.OK, """{"Code":"200","ProtocolKey":"MDEyMzQ1Njc4OWFiY2Rl"}""", LoginOutcome.Failed, LoginFailure.Server)]
    public async Task Replies_are_classified(HttpStatusCode status, string body, LoginOutcome outcome, LoginFailure failure)
    {
        var result = await Login(status, body);

        Assert.Equal((outcome, failure, (byte[]?)null), (result.Outcome, result.Failure, result.Key));
    }

    [Fact]
    public async Task Refusals_keep_the_refresh_token_except_a_ban()
    {
        // A refused key keeps the refresh token; a ban drops it.
        var badKey = await Login(HttpStatusCode.OK, """{"Code":"200","ProtocolKey":"AAAA","Refresh":"r1"}""");
        var banned = await Login(HttpStatusCode.OK, """{"Code":"401","Reason":"banned","Refresh":"r1"}""");

        Assert.Equal("r1", badKey.Refresh);
        Assert.Null(banned.Refresh);
    }

    [Fact]
    public async Task Maintenance_reply_carries_its_notice_to_the_message()
    {
        var result = await Login(HttpStatusCode.OK,
            """{"Code":"401","Reason":"maintenance","Refresh":"r1","Messages":{"en":" Back at six ","de":"","ja":5}}""");
        var step = LoginPlay.Decide(result, protocolKeyRequired: true);

        Assert.Equal(LoginPlay.MaintenanceKey, LoginFeedback.KeyFor(step));
        Assert.Equal("r1", result.Refresh);
        // The empty and the non-string entries are dropped, so German falls back to English.
        Assert.Equal(["en"], result.Messages!.Keys);
        // The picked notice is trimmed.
        Assert.Equal("Back at six", MaintenanceNotice.Pick(result.Messages, "de"));
    }

    [Fact]
    public async Task Maintenance_reply_without_notices_has_no_map()
    {
        var result = await Login(HttpStatusCode.OK, """{"Code":"401","Reason":"maintenance","Messages":{"en":""}}""");

        // A map whose only entries are empty becomes null rather than empty.
        Assert.Null(result.Messages);
    }

    [Fact]
    public void Notice_is_picked_in_the_language_then_default_then_english()
    {
        var all = new Dictionary<string, string> { ["fr"] = " Bientôt ", ["ko"] = "  ", ["default"] = "Soon", ["en"] = "Back" };
        var english = new Dictionary<string, string> { ["en"] = "Back" };

        // Entries are trimmed. A blank entry falls through to "default", and a null language uses
        // "default" too. English comes last, and with none of the three the result is null.
        Assert.Equal("Bientôt", MaintenanceNotice.Pick(all, "fr"));
        Assert.Equal("Soon", MaintenanceNotice.Pick(all, "ko"));
        Assert.Equal("Soon", MaintenanceNotice.Pick(all, null));
        Assert.Equal("Back", MaintenanceNotice.Pick(english, "fr"));
        Assert.Null(MaintenanceNotice.Pick(new Dictionary<string, string> { ["fr"] = "x" }, "de"));
        Assert.Null(MaintenanceNotice.Pick(null, "en"));
    }

    [Fact]
    public async Task Network_failure_and_timeout_fail_as_network_but_a_caller_cancel_throws()
    {
        using var down = SignInHandler.Throwing(new HttpRequestException("refused"));
        using var slow = SignInHandler.Throwing(new TaskCanceledException());
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();

        var refused = await LauncherLoginClient.LoginAsync(down, Base, Ticket, "player01", "pw");
        var timedOut = await LauncherLoginClient.LoginAsync(slow, Base, Ticket, "player01", "pw");

        // The request exception's message is kept. A TaskCanceledException without a caller cancel
        // is a timeout, while a cancelled caller token is thrown on.
        Assert.Equal((LoginFailure.Network, "refused"), (refused.Failure, refused.Error));
        Assert.Equal((LoginFailure.Network, "timed out"), (timedOut.Failure, timedOut.Error));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => LauncherLoginClient.LoginAsync(down, Base, Ticket, "player01", "pw", cancelled.Token));
    }

    [Fact]
    public async Task Reply_with_a_bad_token_holds_the_start()
    {
        var result = await Login(HttpStatusCode.OK, $$"""{"Code":"200","ProtocolKey":"{{Key}}","TokenID":"{not-a-token}"}""");
        var step = LoginPlay.Decide(result, protocolKeyRequired: false);

        // The reply itself counts as Succeeded; only the decision holds the start and reprompts
        // with NoTokenKey.
        Assert.Equal(LoginOutcome.Succeeded, result.Outcome);
        Assert.Equal((false, true, LoginPlay.NoTokenKey), (step.Start, step.Reprompt, step.MessageKey));
    }

    /// <summary>
    /// Both a "refresh_expired" reason and a refused login that used a remembered token give
    /// ExpiredKey and forget the account.
    /// </summary>
    [Theory]
    [InlineData(null, false, LoginPlay.InvalidKey, false)]
    [InlineData("refresh_expired", false, LoginPlay.ExpiredKey, true)]
    [InlineData(null, true, LoginPlay.ExpiredKey, true)]
    public void Refused_credentials_reopen_the_form_and_a_dead_remembered_token_forgets_the_account(
        string? reason, bool usedRefresh, string key, bool forget)
    {
        var step = LoginPlay.Decide(new LauncherLoginResult(LoginOutcome.InvalidCredentials, Reason: reason), true, usedRefresh);

        Assert.Equal((false, true, key, forget), (step.Start, step.Reprompt, step.MessageKey, step.ForgetAccount));
    }

    [Theory]
    [InlineData(false, true, null)]
    [InlineData(true, false, LoginPlay.ServerKey)]
    public void No_launcher_login_starts_without_a_key_only_when_none_is_required(bool required, bool start, string? key)
    {
        var step = LoginPlay.Decide(new LauncherLoginResult(LoginOutcome.NotOffered), required);

        // NotOffered starts without a key only when none is required. WithoutTicket likewise
        // returns null when nothing is required.
        Assert.Equal((start, null, key), (step.Start, step.Key, step.MessageKey));
        Assert.Equal(required ? LoginPlay.ServerKey : null, LoginPlay.WithoutTicket(required)?.MessageKey);
    }

    [Theory]
    [InlineData(LoginFailure.Network, LoginPlay.NetworkKey)]
    [InlineData(LoginFailure.Session, LoginPlay.SessionKey)]
    [InlineData(LoginFailure.Banned, LoginPlay.BannedKey)]
    [InlineData(LoginFailure.Maintenance, LoginPlay.MaintenanceKey)]
    [InlineData(LoginFailure.TooManyAttempts, LoginPlay.TooManyKey)]
    [InlineData(LoginFailure.Server, LoginPlay.ServerKey)]
    public void Failures_stop_with_their_own_message(LoginFailure failure, string key)
    {
        var step = LoginPlay.Decide(new LauncherLoginResult(LoginOutcome.Failed, null, "why", failure), false);

        // Failures never reopen the form, and the error text is carried as the log.
        Assert.Equal((false, false, key, "why"), (step.Start, step.Reprompt, step.MessageKey, step.Log));
    }

    [Fact]
    public void Only_a_written_token_lets_the_start_go_on()
    {
        // Only Written lets the start go on; Unsupported and Failed both stop with SaveKey.
        Assert.Null(LoginPlay.AfterTokenWrite(TokenWrite.Written));
        Assert.Equal(LoginPlay.SaveKey, LoginPlay.AfterTokenWrite(TokenWrite.Unsupported)?.MessageKey);
        Assert.Equal(LoginPlay.SaveKey, LoginPlay.AfterTokenWrite(TokenWrite.Failed)?.MessageKey);
    }

    [Fact]
    public void Every_key_a_step_can_carry_is_listed_and_after_login_ones_show_under_the_game_headline()
    {
        // This covers every failure, refused credentials, a success without a token and the token
        // write. Each key a step can carry must appear in LoginFeedback.Keys.
        var shown = Enum.GetValues<LoginFailure>()
            .Select(f => LoginPlay.Decide(new LauncherLoginResult(LoginOutcome.Failed, Failure: f), true).MessageKey)
            .Append(LoginPlay.Decide(new LauncherLoginResult(LoginOutcome.InvalidCredentials), true).MessageKey)
            .Append(LoginPlay.Decide(new LauncherLoginResult(LoginOutcome.Succeeded, [1]), true).MessageKey)
            .Append(LoginPlay.AfterTokenWrite(TokenWrite.Failed)!.MessageKey)
            .Append(LoginPlay.KeyPakKey)
            .Append(LoginFeedback.StartKey);

        Assert.All(shown, key => Assert.Contains(key, LoginFeedback.Keys));
        Assert.Equal(LoginFeedback.GameTitleKey, LoginFeedback.TitleFor(LoginPlay.SaveKey));
        Assert.Equal(LoginFeedback.GameTitleKey, LoginFeedback.TitleFor(LoginPlay.KeyPakKey));
        Assert.Equal(LoginFeedback.LoginTitleKey, LoginFeedback.TitleFor(LoginPlay.BannedKey));
        // A stopped step with no message key falls back to ServerKey.
        Assert.Equal(LoginPlay.ServerKey, LoginFeedback.KeyFor(new LoginStep(false, null, false, null, "")));
    }

    /// <summary>
    /// null, NaN and negatives become 0, fractions are truncated, and anything above CapSec is cut
    /// to it.
    /// </summary>
    [Theory]
    [InlineData(null, 0)]
    [InlineData(double.NaN, 0)]
    [InlineData(-3.0, 0)]
    [InlineData(2.9, 2)]
    [InlineData(90.0, LoginJitter.CapSec)]
    public void Server_jitter_is_floored_and_capped(double? maxSec, int expected)
    {
        Assert.Equal(expected, LoginJitter.Clamp(maxSec));
    }

    [Fact]
    public void Refused_credentials_skip_the_wait_so_the_message_shows_at_once()
    {
        // Refused credentials wait 0. A null outcome is still capped.
        Assert.Equal(0, LoginJitter.MaxFor(30, LoginOutcome.InvalidCredentials));
        Assert.Equal(30, LoginJitter.MaxFor(30, LoginOutcome.Failed));
        Assert.Equal(LoginJitter.CapSec, LoginJitter.MaxFor(90, null));
    }

    [Fact]
    public void Drawn_delay_stays_within_the_cap()
    {
        // The delay is max times the draw: 10 s × 0.25 = 2.5 s. A draw above 1 is held to max, and
        // a zero max never draws.
        Assert.Equal(TimeSpan.FromMilliseconds(2500), LoginJitter.Pick(10, () => 0.25));
        Assert.Equal(TimeSpan.FromSeconds(10), LoginJitter.Pick(10, () => 1.7));
        Assert.Equal(TimeSpan.Zero, LoginJitter.Pick(0, () => throw new InvalidOperationException("no draw")));
    }

    [Theory]
    [InlineData(0.5, 1)]
    [InlineData(0.0, 0)]
    public void Countdown_rounds_up_and_never_shows_zero_early(double left, int shown)
    {
        Assert.Equal(shown, LoginJitter.SecondsLeft(TimeSpan.FromSeconds(left)));
    }

    [Fact]
    public async Task Wait_ticks_each_whole_second_down_to_one()
    {
        var ticks = new List<int>();

        // 2.4 s ticks 3, 2, 1: the first tick is the rounded-up total, then one per whole second,
        // never 0.
        var elapsed = await LoginJitter.WaitAsync(TimeSpan.FromSeconds(2.4), ticks.Add, CancellationToken.None, new JumpClock());

        Assert.True(elapsed);
        Assert.Equal([3, 2, 1], ticks);
    }

    [Fact]
    public async Task Cancelled_wait_ends_at_once()
    {
        using var cts = new CancellationTokenSource();
        var ticks = new List<int>();

        // A cancel during the first tick ends the wait with false after that single tick. A zero
        // wait on a cancelled token also gives false.
        var elapsed = await LoginJitter.WaitAsync(TimeSpan.FromSeconds(5), s => { ticks.Add(s); cts.Cancel(); }, cts.Token, new JumpClock());

        Assert.False(elapsed);
        Assert.Equal([5], ticks);
        Assert.False(await LoginJitter.WaitAsync(TimeSpan.Zero, null, cts.Token));
    }
}

/// <summary>A clock whose timers fire at once, moving its time forward by their due time.</summary>
file sealed class JumpClock : TimeProvider
{
    private long _ticks;

    /// <summary>
    /// One timestamp unit is one TimeSpan tick, so timestamps read directly as elapsed ticks.
    /// </summary>
    public override long TimestampFrequency => TimeSpan.TicksPerSecond;

    public override long GetTimestamp() => Interlocked.Read(ref _ticks);

    public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
    {
        // Time moves on before the callback is queued, so the waiter finds the due time passed
        // when it wakes.
        Interlocked.Add(ref _ticks, dueTime.Ticks);
        // Fired off the caller's stack, as a real timer would, after the delay has taken hold of it.
        ThreadPool.QueueUserWorkItem(_ => callback(state));
        return new Fired();
    }

    private sealed class Fired : ITimer
    {
        /// <summary>
        /// The timer has already fired, so it cannot be rescheduled.
        /// </summary>
        public bool Change(TimeSpan dueTime, TimeSpan period) => false;

        public void Dispose() { }

        public ValueTask DisposeAsync() => default;
    }
}
