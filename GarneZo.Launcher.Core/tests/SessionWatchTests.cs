using System.Net;

namespace GarneZo.Launcher.Core.Tests;

/// <summary>
/// The watch over a running game's session: the server may end it, and one failed poll must
/// never read as a logout.
/// </summary>
public sealed class SessionWatchTests
{
    private const string Base = "http://game.example:7100/";
    private const string Ticket = "T0ken_abcdefghij-1234";
    private static readonly TimeSpan Soon = TimeSpan.FromMilliseconds(1);

    [Fact]
    public async Task Server_revoking_the_session_ends_the_game_and_forgets_the_account()
    {
        // Code is accepted both as the string "200" and as the number 200. "playing" keeps polling
        // and "revoked" ends it.
        var replies = new Queue<string>(["""{"Code":"200","State":"playing"}""", """{"Code":200,"State":"revoked"}"""]);
        var handler = new SignInHandler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(replies.Dequeue()) });
        using var http = new HttpClient(handler);

        // Soon keeps the wait between polls at 1 ms, so the test does not stall.
        var action = await SessionWatch.WatchAsync(http, Base, Ticket, () => true, CancellationToken.None, Soon);

        Assert.Equal(new SessionAction(true, true, SessionWatch.RevokedKey), action);
        Assert.Equal(2, handler.Sent.Count);
        // The poll is a GET on /l/{ticket}/launcher/state under the base.
        Assert.Equal((HttpMethod.Get, "http://game.example:7100/l/" + Ticket + "/launcher/state"), (handler.Sent[1].Method, handler.Sent[1].Url));
    }

    [Fact]
    public async Task Game_that_closes_on_its_own_ends_the_watch_without_asking_the_server()
    {
        using var http = SignInHandler.Client(HttpStatusCode.OK, """{"Code":"200","State":"banned"}""", out var handler);
        var running = new Queue<bool>([true, false]);

        var notStarted = await SessionWatch.WatchAsync(http, Base, Ticket, () => false, CancellationToken.None, Soon);
        // The game is checked again after each wait and before polling, so it closing in between
        // sends no request.
        var closedWhileWaiting = await SessionWatch.WatchAsync(http, Base, Ticket, running.Dequeue, CancellationToken.None, Soon);

        Assert.Null(notStarted);
        Assert.Null(closedWhileWaiting);
        Assert.Empty(handler.Sent);
    }

    [Fact]
    public async Task Cancelled_watch_ends_quietly()
    {
        using var http = SignInHandler.Client(HttpStatusCode.OK, """{"Code":"200","State":"playing"}""", out _);
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(50));

        // Cancellation returns null instead of throwing.
        Assert.Null(await SessionWatch.WatchAsync(http, Base, Ticket, () => true, cts.Token, Soon));
    }

    /// <summary>
    /// State names are case sensitive and Code must be 200. Non-JSON bodies and non-success
    /// statuses read as Unknown.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, """{"Code":"200","State":"loggedOut"}""", SessionState.LoggedOut)]
    [InlineData(HttpStatusCode.OK, """{"Code":"200","State":"LoggedOut"}""", SessionState.Unknown)]
    [InlineData(HttpStatusCode.OK, """{"Code":"403","State":"loggedOut"}""", SessionState.Unknown)]
    [InlineData(HttpStatusCode.OK, "<html>", SessionState.Unknown)]
    [InlineData(HttpStatusCode.BadGateway, """{"Code":"200","State":"banned"}""", SessionState.Unknown)]
    public async Task Only_a_well_formed_reply_says_what_happened(HttpStatusCode status, string body, SessionState state)
    {
        using var http = SignInHandler.Client(status, body, out _);

        Assert.Equal(state, await SessionWatch.GetStateAsync(http, Base, Ticket));
    }

    [Fact]
    public async Task Failed_poll_reads_as_unknown()
    {
        using var down = SignInHandler.Throwing(new HttpRequestException("refused"));
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();

        Assert.Equal(SessionState.Unknown, await SessionWatch.GetStateAsync(down, Base, Ticket));
        // A cancelled token also reads as Unknown rather than throwing.
        Assert.Equal(SessionState.Unknown, await SessionWatch.GetStateAsync(down, Base, Ticket, cancelled.Token));
    }

    [Theory]
    [InlineData(SessionState.LoggedOut, SessionWatch.LoggedOutKey)]
    [InlineData(SessionState.Banned, SessionWatch.BannedKey)]
    [InlineData(SessionState.Playing, null)]
    [InlineData(SessionState.Unknown, null)]
    public void Only_an_ended_session_stops_the_game(SessionState state, string? key)
    {
        // Only LoggedOut and Banned act. Both kill the game and forget the account, and Playing
        // and Unknown leave the game alone.
        var action = SessionWatch.Decide(state);

        Assert.Equal(key, action?.MessageKey);
        Assert.Equal(key is not null, action is { Kill: true, ForgetAccount: true });
    }
}
