using System.Net;
using System.Text;

namespace GarneZo.Launcher.Core.Tests;

/// <summary>
/// The launcher ticket: asking the server for one, writing it into buildversion.ini, and the
/// Play decision between the two.
/// </summary>
public sealed class LauncherTicketTests : IDisposable
{
    /// <summary>
    /// A well-formed ticket; the tests rely on "short" and a ticket with '/' being refused.
    /// </summary>
    private const string Ticket = "T0ken_abcdefghij-1234";
    private const string Bare = "http://game.example:7100/serverinfo/serverinfo.json";
    /// <summary>
    /// The ticket goes in as an /l/{ticket} segment between the host and the serverinfo path.
    /// </summary>
    private const string Ticketed = "http://game.example:7100/l/" + Ticket + "/serverinfo/serverinfo.json";

    // A Latin-1 byte and blanks after the URL: both must survive every rewrite unchanged.
    private static readonly byte[] Ini = Encoding.Latin1.GetBytes(
        "[Build]\r\nName=Caf\u00e9\r\nServerInfoURL=" + Bare + "  \r\nVersion=7\r\n");

    /// <summary>
    /// Only the host is given; the URLs expected below show the default port as 7100.
    /// </summary>
    private static readonly ServerTarget Server = new("game.example");

    private readonly string _dir = Path.Combine(Path.GetTempPath(), "gz-ticket-" + Guid.NewGuid().ToString("N"));

    public LauncherTicketTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    private static string Text(byte[] ini) => Encoding.Latin1.GetString(ini);

    [Fact]
    public async Task Issued_ticket_is_written_into_the_ini_and_cleared_after_the_game()
    {
        var ini = Path.Combine(_dir, "buildversion.ini");
        File.WriteAllBytes(ini, Ini);
        using var http = SignInHandler.Client(HttpStatusCode.OK,
            $$"""{"ticket":"{{Ticket}}","required":true,"loginJitterMaxSec":12.7}""", out var handler);

        var result = await LauncherTicketClient.RequestAsync(http, Server);
        // Decide gets the writer, so a failed ini rewrite is judged as part of the decision.
        var step = TicketPlay.Decide(result, null, t => LauncherTicket.Write(ini, t));

        Assert.Equal((HttpMethod.Post, "http://game.example:7100/launcher/ticket"), (handler.Sent[0].Method, handler.Sent[0].Url));
        // A jitter of 12.7 seconds is truncated to 12.
        Assert.Equal((TicketOutcome.Issued, true, 12), (result.Outcome, result.Required, result.LoginJitterMaxSec));
        Assert.Equal(new TicketStep(true, Ticket, null, ""), step);
        Assert.Equal(Text(Ini).Replace(Bare, Ticketed), Text(File.ReadAllBytes(ini)));
        // Clear gives back the ini byte for byte, trailing blanks and the Latin-1 byte included.
        Assert.True(LauncherTicket.Clear(ini));
        Assert.Equal(Ini, File.ReadAllBytes(ini));
    }

    /// <summary>
    /// 404 means tickets are not offered, not a failure. 429 is Busy and still reads required from
    /// the body. A non-JSON 500 is Network. A 200 with an empty body, a ticket that is too short or
    /// a non-boolean required is a Server failure.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.NotFound, """{"required":true}""", TicketOutcome.NotOffered, TicketFailure.None, false)]
    [InlineData(HttpStatusCode.TooManyRequests, """{"required":true}""", TicketOutcome.Failed, TicketFailure.Busy, true)]
    [InlineData(HttpStatusCode.InternalServerError, "oops", TicketOutcome.Failed, TicketFailure.Network, null)]
    [InlineData(HttpStatusCode.OK, """{"ticket":"short","required":"yes"}""", TicketOutcome.Failed, TicketFailure.Server, null)]
    [InlineData(HttpStatusCode.OK, "", TicketOutcome.Failed, TicketFailure.Server, null)]
    public async Task Replies_are_classified(HttpStatusCode status, string body, TicketOutcome outcome, TicketFailure failure, bool? required)
    {
        using var http = SignInHandler.Client(status, body, out _);

        var result = await LauncherTicketClient.RequestAsync(http, Server);

        Assert.Equal((outcome, failure, required, (string?)null), (result.Outcome, result.Failure, result.Required, result.Ticket));
    }

    [Fact]
    public async Task Network_failure_and_timeout_fail_as_network_but_a_caller_cancel_throws()
    {
        using var down = SignInHandler.Throwing(new HttpRequestException("refused"));
        using var slow = SignInHandler.Throwing(new TaskCanceledException());
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();

        var refused = await LauncherTicketClient.RequestAsync(down, Server);
        var timedOut = await LauncherTicketClient.RequestAsync(slow, Server);

        // The request exception's message is kept as the error. A TaskCanceledException without a
        // caller cancel counts as a timeout, but a cancelled caller token is thrown on.
        Assert.Equal((TicketOutcome.Failed, TicketFailure.Network, "refused"), (refused.Outcome, refused.Failure, refused.Error));
        Assert.Equal((TicketOutcome.Failed, TicketFailure.Network, "timed out"), (timedOut.Outcome, timedOut.Failure, timedOut.Error));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => LauncherTicketClient.RequestAsync(down, Server, cancelled.Token));
    }

    [Fact]
    public void Url_leaves_out_port_80()
    {
        // Port 80 is left out of the URL.
        Assert.Equal("http://game.example/launcher/ticket", LauncherTicketClient.Url(new ServerTarget("game.example", 80)));
    }

    [Fact]
    public void Apply_replaces_a_ticket_instead_of_stacking_and_null_restores_the_plain_url()
    {
        var first = LauncherTicket.Apply(Ini, Ticket);
        // Applying over a ticketed URL replaces its segment instead of adding a second one.
        var second = LauncherTicket.Apply(first, "Other_ticket_00000000");

        Assert.Equal(Text(Ini).Replace(Bare, Ticketed.Replace(Ticket, "Other_ticket_00000000")), Text(second));
        // A null ticket strips the segment and restores the original bytes exactly.
        Assert.Equal(Ini, LauncherTicket.Apply(second, null));
    }

    [Fact]
    public void Apply_keeps_the_quotes_of_a_quoted_url()
    {
        var ini = Encoding.Latin1.GetBytes("ServerInfoURL = \"" + Bare + "\"\n");

        // The spaces around '=' and the quotes survive the rewrite.
        Assert.Equal("ServerInfoURL = \"" + Ticketed + "\"\n", Text(LauncherTicket.Apply(ini, Ticket)));
    }

    /// <summary>
    /// No URL, two URLs, or a URL without the serverinfo path all throw InvalidDataException.
    /// </summary>
    [Theory]
    [InlineData("Version=7\r\n")]
    [InlineData("ServerInfoURL=" + Bare + "\r\nServerInfoURL=" + Bare + "\r\n")]
    [InlineData("ServerInfoURL=http://game.example:7100/other.json\r\n")]
    public void Apply_refuses_an_ini_without_one_usable_url(string ini)
    {
        Assert.Throws<InvalidDataException>(() => LauncherTicket.Apply(Encoding.Latin1.GetBytes(ini), Ticket));
    }

    [Fact]
    public void WithTicket_refuses_what_is_not_a_ticket()
    {
        Assert.Throws<ArgumentException>(() => LauncherTicket.WithTicket(Bare, "bad/char_in_the_ticket"));
    }

    [Fact]
    public void Strip_removes_only_the_segment_before_the_serverinfo_path()
    {
        // Only an /l/ segment followed by the serverinfo path is stripped; other paths stay as
        // they are.
        Assert.Equal(Bare, LauncherTicket.Strip(Ticketed));
        Assert.Equal("http://h/l/" + Ticket + "/other", LauncherTicket.Strip("http://h/l/" + Ticket + "/other"));
    }

    [Fact]
    public void Clear_reports_no_change_for_a_plain_missing_or_unusable_ini()
    {
        var plain = Path.Combine(_dir, "plain.ini");
        var odd = Path.Combine(_dir, "odd.ini");
        File.WriteAllBytes(plain, Ini);
        File.WriteAllText(odd, "Version=7\r\n");

        // A plain ini, an ini without the URL and a missing file all give false without throwing,
        // and the plain file is left untouched.
        Assert.False(LauncherTicket.Clear(plain));
        Assert.False(LauncherTicket.Clear(odd));
        Assert.False(LauncherTicket.Clear(Path.Combine(_dir, "missing.ini")));
        Assert.Equal(Ini, File.ReadAllBytes(plain));
    }

    [Theory]
    [InlineData(TicketFailure.Busy, TicketPlay.BusyKey)]
    [InlineData(TicketFailure.Network, TicketPlay.NetworkKey)]
    [InlineData(TicketFailure.Server, TicketPlay.ServerKey)]
    public void Required_ticket_that_failed_stops_play_with_its_cause(TicketFailure failure, string key)
    {
        var written = new List<string?>();

        // The answer carries no flag, so the cached requirement decides.
        var step = TicketPlay.Decide(new TicketResult(TicketOutcome.Failed, null, "HTTP 429", failure), true, written.Add);

        // Play stops, nothing is written to the ini, and the error text is carried as the log.
        Assert.Equal(new TicketStep(false, null, key, "HTTP 429"), step);
        Assert.Empty(written);
    }

    [Fact]
    public void Answer_flag_wins_over_the_cached_requirement_and_play_goes_on_with_the_ini_reset()
    {
        var written = new List<string?>();

        // Required false in the answer overrides the cached true: play starts, and the ini is
        // reset by writing null.
        var step = TicketPlay.Decide(new TicketResult(TicketOutcome.Failed, null, "HTTP 500", TicketFailure.Network, Required: false), true, written.Add);

        Assert.True(step.Start);
        Assert.Null(step.MessageKey);
        Assert.Contains("starting without a ticket", step.Log);
        Assert.Equal([null], written);
    }

    [Fact]
    public void Not_offered_clears_the_ini_and_a_failed_reset_does_not_block()
    {
        // NotOffered writes null to clear the ini; a failing write is only logged and play still
        // starts.
        var step = TicketPlay.Decide(new TicketResult(TicketOutcome.NotOffered), true,
            _ => throw new IOException("locked"));

        Assert.True(step.Start);
        Assert.Equal("ini not reset: locked", step.Log);
    }

    [Theory]
    [InlineData(true, false, TicketPlay.IniKey)]
    [InlineData(false, true, null)]
    public void Failed_ini_write_blocks_only_a_required_ticket(bool required, bool start, string? key)
    {
        var result = new TicketResult(TicketOutcome.Issued, Ticket, Required: required);

        // For an issued ticket whose ini write fails, required blocks with IniKey; otherwise play
        // starts without the ticket.
        var step = TicketPlay.Decide(result, null, _ => throw new UnauthorizedAccessException("denied"));

        Assert.Equal((start, null, key), (step.Start, step.Ticket, step.MessageKey));
    }
}
