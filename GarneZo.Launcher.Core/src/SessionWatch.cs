using System.Net.Http;
using System.Text.Json;

namespace GarneZo.Launcher.Core;

/// <summary>
/// Polls the backend for the game session.
///
/// The launcher asks the backend directly:
///
///     GET /l/{ticket}/launcher/state  ->  { Code, State }
///
/// This class is the pure half: URL, reply parsing, and the decision the state machine
/// takes. <see cref="GetStateAsync"/> and <see cref="WatchAsync"/> are the I/O around it,
/// kept testable with an injected HttpClient.
/// </summary>
public static class SessionWatch
{
    public const string StatePath = "/launcher/state";

    /// <summary>Localization keys; the launcher applies the active language.</summary>
    public const string LoggedOutKey = "play.session.loggedout";
    public const string RevokedKey = "play.session.revoked";
    public const string BannedKey = "play.session.banned";

    /// <summary>
    /// Each poll is capped at 3 s, so with the 4 s delay one watch cycle takes at most about 7 s.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(4);
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Only these three states end the watch. Playing and Unknown yield null, so the watch keeps
    /// polling.
    /// </summary>
    public static SessionAction? Decide(SessionState state) => state switch
    {
        SessionState.LoggedOut => new SessionAction(true, true, LoggedOutKey),
        SessionState.Revoked => new SessionAction(true, true, RevokedKey),
        SessionState.Banned => new SessionAction(true, true, BannedKey),
        _ => null,
    };

    /// <summary>
    /// Matching is exact and case-sensitive. Any other text becomes Unknown, which Decide ignores.
    /// </summary>
    public static SessionState Parse(string state) => state switch
    {
        "playing" => SessionState.Playing,
        "loggedOut" => SessionState.LoggedOut,
        "revoked" => SessionState.Revoked,
        "banned" => SessionState.Banned,
        _ => SessionState.Unknown,
    };

    /// <summary>
    /// The ticket is inserted as given, without escaping. Example: base "b/" and ticket "t" give
    /// "b/l/t/launcher/state".
    /// </summary>
    public static string Url(string baseUrl, string ticket)
        => baseUrl.TrimEnd('/') + "/l/" + ticket + StatePath;

    /// <summary>
    /// Unknown covers every way the check itself can fail: no connection, a non-2xx
    /// status, a malformed reply, a timeout. Callers watch repeatedly, so one failed
    /// poll must never read as a logout.
    /// </summary>
    public static async Task<SessionState> GetStateAsync(
        HttpClient http, string baseUrl, string ticket, CancellationToken ct = default)
    {
        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Linked so the caller's token still cancels the request, while the 3 s limit applies to
        // this call only.
        cts.CancelAfter(Timeout);

        try
        {
            using HttpResponseMessage response = await http.GetAsync(Url(baseUrl, ticket), cts.Token);
            if (!response.IsSuccessStatusCode)
            {
                return SessionState.Unknown;
            }

            JsonElement reply = await LauncherLoginClient.ReadReplyAsync(response, cts.Token);
            // A 2xx reply whose body Code is not "200" is still treated as Unknown.
            if (LauncherLoginClient.Code(reply) != "200")
            {
                return SessionState.Unknown;
            }

            return Parse(LauncherLoginClient.Text(reply, "State"));
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or JsonException)
        {
            // Because of the filter, a caller's cancellation also lands here as Unknown instead of
            // throwing. Other exception types propagate.
            return SessionState.Unknown;
        }
    }

    /// <summary>
    /// Polls until the game closes or the backend reports trouble.
    ///
    /// Returns the action to take, or null if the game simply ended on its own or the
    /// watch was cancelled.
    /// </summary>
    public static async Task<SessionAction?> WatchAsync(
        HttpClient http,
        string baseUrl,
        string ticket,
        Func<bool> gameRunning,
        CancellationToken ct,
        TimeSpan? interval = null)
    {
        TimeSpan every = interval ?? Interval;

        // Cancellation during the delay is caught below, so the watch ends with null rather than
        // an exception.
        try
        {
            // The game is checked before the first delay. If it is not running, nothing is polled.
            while (!ct.IsCancellationRequested && gameRunning())
            {
                // The delay comes first, so the first poll happens one interval after the watch
                // starts.
                await Task.Delay(every, ct);

                // The game may have closed while we slept.
                if (!gameRunning())
                {
                    return null;
                }

                SessionAction? action = Decide(await GetStateAsync(http, baseUrl, ticket, ct));
                if (action is not null)
                {
                    return action;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }

        return null;
    }
}
