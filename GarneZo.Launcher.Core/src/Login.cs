using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace GarneZo.Launcher.Core;

/*
    Pre-game login: trade the launcher's credentials + the ticket for the protocol key, and
    decide what happens next.

    Payload:  { "Code": 200, "ProtocolKey": "<base64>", "TokenID": ... }  -> start the game
              { "Code": 401, "Reason": "banned" | "maintenance" }        -> refusal message
              401 with any other Reason (wrong credentials, refresh_expired) -> form again
              { "Code": 403 }                                            -> launcher ticket refused
              HTTP 404                                                   -> no launcher login: start without a key unless one is required
              anything else                                              -> server error message
*/

/// <summary>
/// Credentials posted to <c>POST /l/&lt;ticket&gt;/launcher/login</c>.
/// <para>
/// Two shapes travel: password+account (a fresh login, with the "remember" checkbox)
/// and refresh (a remembered token, account cleared).  <c>DeviceId</c>/<c>DeviceName</c>
/// identify this machine on the login server.
/// </para>
/// </summary>
public sealed record LoginCredentials(string? Account, string? Password, string? Refresh, bool Remember, string DeviceId, string DeviceName)
{
    /// <summary>A fresh login: account + password.</summary>
    public static LoginCredentials WithPassword(string account, string password, bool remember, string deviceId, string deviceName)
        => new(account, password, null, remember, deviceId, deviceName);

    /// <summary>A login through a remembered token: no typing involved.</summary>
    public static LoginCredentials WithRefresh(string refresh, string deviceId, string deviceName)
        => new(null, null, refresh, false, deviceId, deviceName);

    /// <summary>
    /// Any non-null Refresh, even an empty one, selects the refresh shape.
    /// </summary>
    public bool UsesRefresh => Refresh is not null;

    /// <summary>
    /// The refresh shape sends no Account, Password or Remember. The password shape always sends
    /// Account and Password, as "" when null.
    /// </summary>
    public string ToJson() => UsesRefresh
        ? JsonSerializer.Serialize(new { Refresh, DeviceId, DeviceName })
        : JsonSerializer.Serialize(new { Account = Account ?? "", Password = Password ?? "", Remember, DeviceId, DeviceName });
}

public static class LauncherLoginClient
{
    public const string LoginPath = "/launcher/login";
    public const string ForgetPath = "/launcher/forget";
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    /// <summary>Where the launcher-login endpoints live:  the server's login address (scheme + port).</summary>
    public static string BaseUrl(ServerTarget server)
        => server.LoginScheme == "https" ? server.LoginBase : "http://" + server.Host + (server.ApiPort == 80 ? "" : ":" + server.ApiPort);

    /// <summary>The URL for the login action on a ticket: /l/&lt;ticket&gt;/launcher/login.</summary>
    public static string Url(string baseUrl, string ticket) => baseUrl.TrimEnd('/') + "/l/" + ticket + LoginPath;

    /// <summary>Password login convenience.</summary>
    public static Task<LauncherLoginResult> LoginAsync(HttpClient http, string baseUrl, string ticket,
                                                       string account, string password, CancellationToken ct = default)
        => LoginAsync(http, baseUrl, ticket, LoginCredentials.WithPassword(account, password, false, "", ""), ct);

    public static async Task<LauncherLoginResult> LoginAsync(HttpClient http, string baseUrl, string ticket,
                                                             LoginCredentials credentials, CancellationToken ct = default)
    {
        // The linked source lets either the caller's token or the timeout stop the request. The
        // catch filter below tells the two apart.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            cts.CancelAfter(Timeout);
            using var content = new StringContent(credentials.ToJson(), Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(Url(baseUrl, ticket), content, cts.Token);

            // A 404 is decided before the body is read. Its content never matters, and it maps to
            // NotOffered, not to a failure.
            if (response.StatusCode == HttpStatusCode.NotFound) return new LauncherLoginResult(LoginOutcome.NotOffered);
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                return new LauncherLoginResult(LoginOutcome.Failed, Error: "too many attempts (HTTP 429)", Failure: LoginFailure.TooManyAttempts);

            // The body is read on every remaining status. An empty or malformed body gives a
            // default element, which Text treats as having no properties.
            var reply = await ReadJsonAsync(response, cts.Token);
            // Any other non-success status, including an HTTP 401 or 403, counts as a server
            // failure. The JSON Code is never consulted for it.
            if (!response.IsSuccessStatusCode)
                return new LauncherLoginResult(LoginOutcome.Failed, Error: $"HTTP {(int)response.StatusCode}", Failure: LoginFailure.Server);

            // Code is read as a JSON number or a string. Any other value, a missing property or
            // an unreadable body reads as null and lands in the "reply without a code" case.
            var code = Code(reply);
            // An empty Refresh string is treated as no token.
            var refresh = Text(reply, "Refresh") is { Length: > 0 } r ? r : null;
            // A missing or unparsable RefreshExpires gives null. A timestamp without an offset is
            // taken as UTC.
            DateTimeOffset? expires = DateTimeOffset.TryParse(Text(reply, "RefreshExpires"), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var e) ? e : null;
            switch (code)
            {
                case "200":
                    // A 200 whose key is missing, is not base64, or fails CheckKey is a failure.
                    // It still carries the refresh token so the caller can keep it.
                    if (!TryDecodeKey(Text(reply, "ProtocolKey"), out var key))
                        return new LauncherLoginResult(LoginOutcome.Failed, Error: "reply without a usable protocol key", Failure: LoginFailure.Server, Refresh: refresh, RefreshExpires: expires);
                    var token = Text(reply, "TokenID");
                    // A TokenID that AccountSave.IsToken rejects becomes null, and Decide then
                    // holds the start. On a refresh login credentials.Account is null, so Account
                    // stays null unless the reply names it.
                    return new LauncherLoginResult(LoginOutcome.Succeeded, key,
                        TokenId: AccountSave.IsToken(token) ? token : null,
                        Account: Text(reply, "Account") ?? credentials.Account,
                        Refresh: refresh, RefreshExpires: expires);
                case "401":
                    switch (Text(reply, "Reason"))
                    {
                        // Banned is the only 401 reason that drops any refresh token in the reply.
                        case "banned":
                            return new LauncherLoginResult(LoginOutcome.Failed, Error: "account suspended (401 banned)",
                                Failure: LoginFailure.Banned, Reason: "banned");
                        case "maintenance":
                            return new LauncherLoginResult(LoginOutcome.Failed, Error: "server in maintenance (401 maintenance)",
                                Failure: LoginFailure.Maintenance, Reason: "maintenance", Messages: MaintenanceNotice.Read(reply), Account: Text(reply, "Account"),
                                Refresh: refresh, RefreshExpires: expires);
                        default:
                            // The Reason travels along so that "refresh_expired" (the remembered token died)
                            // can be told apart from a plain wrong-credentials refusal in LoginPlay.Decide.
                            return new LauncherLoginResult(LoginOutcome.InvalidCredentials, Reason: Text(reply, "Reason"));
                    }
                // Code 429 in the body is treated the same as HTTP 429.
                case "429":
                    return new LauncherLoginResult(LoginOutcome.Failed, Error: "too many attempts (Code 429)",
                        Failure: LoginFailure.TooManyAttempts);
                case "403":
                    // The login server refused the launcher ticket: a session problem, not a credentials one.
                    return new LauncherLoginResult(LoginOutcome.Failed, Error: "launcher ticket refused (Code 403)",
                        Failure: LoginFailure.Session);
                case null:
                    return new LauncherLoginResult(LoginOutcome.Failed, Error: "reply without a code", Failure: LoginFailure.Server,
                        Account: Text(reply, "Account"), Refresh: refresh, RefreshExpires: expires);
                default:
                    return new LauncherLoginResult(LoginOutcome.Failed, Error: "Code " + code, Failure: LoginFailure.Server,
                        Account: Text(reply, "Account"), Refresh: refresh, RefreshExpires: expires);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new LauncherLoginResult(LoginOutcome.Failed, Error: "timed out", Failure: LoginFailure.Network);
        }
        catch (HttpRequestException e)
        {
            return new LauncherLoginResult(LoginOutcome.Failed, Error: e.Message, Failure: LoginFailure.Network);
        }
    }

    /// <summary>Validated by <see cref="ProtocolKeyPak.CheckKey"/>.</summary>
    static bool TryDecodeKey(string? b64, out byte[] key)
    {
        // Key is the empty array on every false return.
        key = Array.Empty<byte>();
        if (string.IsNullOrEmpty(b64)) return false;
        try
        {
            var k = Convert.FromBase64String(b64);
            // Only FormatException and ArgumentException turn into false. Any other exception from
            // decoding or CheckKey escapes LoginAsync.
            ProtocolKeyPak.CheckKey(k);
            key = k;
            return true;
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException) { return false; }
    }

    static async Task<JsonElement> ReadJsonAsync(HttpResponseMessage response, CancellationToken ct)
    {
        var body = await response.Content.ReadAsStringAsync(ct);
        try
        {
            if (body.Length == 0) return default;
            using var doc = JsonDocument.Parse(body);
            // The element is cloned because the document is disposed on return. Without the clone
            // the returned element would point into freed memory.
            return doc.RootElement.Clone();
        }
        catch (JsonException) { return default; }
    }

    /// <summary>
    /// The reply's Code as text, "200" for the number 200 as for the string; null like <see cref="Text"/> otherwise.
    /// </summary>
    internal static string? Code(JsonElement reply)
        => reply.ValueKind == JsonValueKind.Object && reply.TryGetProperty("Code", out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetRawText() : Text(reply, "Code");

    /// <summary>
    /// Numbers, booleans and JSON null read as null, the same as a missing property.
    /// </summary>
    internal static string? Text(JsonElement reply, string name)
        => reply.ValueKind == JsonValueKind.Object && reply.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// Revoke the launcher's remembered token on this login server:  POST
    /// <c>{baseUrl}/launcher/forget</c> with <c>{"Refresh": "..."}</c>.
    /// Best effort: the caller is about to forget the local refresh token anyway.
    /// </summary>
    public static async Task<bool> ForgetAsync(HttpClient http, string baseUrl, string refresh,
                                               CancellationToken ct = default)
    {
        // Unlike LoginAsync, this applies no timeout of its own. Every cancellation, the caller's
        // included, returns false.
        try
        {
            using var content = new StringContent(
                JsonSerializer.Serialize(new { Refresh = refresh }),
                Encoding.UTF8, "application/json");
            // The forget path has no ticket segment.
            using var response = await http.PostAsync(baseUrl.TrimEnd('/') + ForgetPath, content, ct);
            return response.IsSuccessStatusCode;
        }
        catch (OperationCanceledException) { return false; }
        catch (HttpRequestException) { return false; }
    }

    /// <summary>
    /// Empty or malformed bodies give a default element here too.
    /// </summary>
    internal static Task<JsonElement> ReadReplyAsync(HttpResponseMessage response, CancellationToken ct)
        => ReadJsonAsync(response, ct);
}

/// <summary>
/// What a login attempt results in, as a decision:  start the game (with the protocol key and
/// the TokenID), reopen the form with a message, or stop with a message.
/// <para>
/// <c>ForgetAccount</c>: the attempt used the remembered token and it was refused; the caller
/// forgets the saved account and refresh token for the server, so the reopened form is empty
/// and the next attempt goes with the typed password.
/// </para>
/// <para>
/// <c>TokenId</c>: the session TokenID delivered with the server's reply, or null; only set
/// together with <c>Start</c>.
/// </para>
/// </summary>
public sealed record LoginStep(bool Start, byte[]? Key, bool Reprompt, string? MessageKey, string Log,
                               bool ForgetAccount = false, string? TokenId = null);

/// <summary>
/// The login flow's decisions.  The server conversation itself stays in
/// <see cref="LauncherLoginClient"/>.
/// </summary>
public static class LoginPlay
{
    /// <summary>
    /// Each message key here is also listed in LoginFeedback.Keys.
    /// </summary>
    public const string InvalidKey = "play.err.login.invalid";
    public const string NetworkKey = "play.err.login.network";
    public const string ServerKey = "play.err.login.server";
    public const string SessionKey = "play.err.login.session";
    /// <summary>
    /// Decide never returns this key. It is listed in AfterLoginKeys, so it shows under the game
    /// headline.
    /// </summary>
    public const string KeyPakKey = "play.err.login.keypak";
    /// <summary>A remembered token that no longer works (401 refresh_expired).</summary>
    public const string ExpiredKey = "play.err.login.expired";
    /// <summary>Suspended account (401 banned).</summary>
    public const string BannedKey = "play.err.login.banned";
    /// <summary>Server in maintenance (401 maintenance).</summary>
    public const string MaintenanceKey = "play.err.login.maintenance";
    /// <summary>Brute-force lockout (HTTP 429).</summary>
    public const string TooManyKey = "play.err.login.toomany";
    /// <summary>An OK reply without TokenID.</summary>
    public const string NoTokenKey = "play.err.login.notoken";
    /// <summary>
    /// Returned by AfterTokenWrite. It is in AfterLoginKeys, so it appears under the game headline.
    /// </summary>
    public const string SaveKey = "play.err.login.save";

    /// <summary>
    /// The refresh token that should survive this login's reply:  kept only while
    /// "remember" is on.
    /// </summary>
    public static string? TokenToKeep(LauncherLoginResult result, bool remember) => remember ? result.Refresh : null;

    /// <summary>Decide what a login attempt amounts to.
    /// <paramref name="protocolKeyRequired"/> is the server policy;  <paramref name="usedRefresh"/> says whether
    /// the attempt went with the refresh token (the InvalidCredentials disambiguation).</summary>
    public static LoginStep Decide(LauncherLoginResult result, bool protocolKeyRequired, bool usedRefresh = false) => result switch
    {
        // An OK reply without a valid TokenID does not start the game: it is held like a bad key.
        LauncherLoginResult { Outcome: LoginOutcome.Succeeded, TokenId: null } =>
            new LoginStep(false, null, true, NoTokenKey,
                "reply without a valid TokenID: start held (the game has no sign-in of its own)"),
        LauncherLoginResult { Outcome: LoginOutcome.Succeeded } ok =>
            new LoginStep(true, ok.Key, false, null, "", TokenId: ok.TokenId),
        LauncherLoginResult { Outcome: LoginOutcome.InvalidCredentials } bad
            when usedRefresh || bad.Reason == "refresh_expired"
            // The remembered sign-in was refused: the account is forgotten for this machine and
            // the form reopens, now asking for the password.
            => new LoginStep(false, null, true, ExpiredKey,
                "remembered sign-in refused (" + (bad.Reason ?? "401") + "): account forgotten", ForgetAccount: true),
        LauncherLoginResult { Outcome: LoginOutcome.InvalidCredentials } bad
            => new LoginStep(false, null, true, InvalidKey,
                "login refused: wrong account/password"),
        LauncherLoginResult { Outcome: LoginOutcome.NotOffered } none when !protocolKeyRequired =>
            // No launcher login offered: the client starts without a protocol key.
            new LoginStep(true, null, false, null,
                "server offers no launcher login: starting without a protocol key (the client keeps its built-in key)"),
        // The server requires a key and offers none: refusing to launch.
        LauncherLoginResult { Outcome: LoginOutcome.NotOffered } =>
            new LoginStep(false, null, false, ServerKey,
                "server offers no launcher login but a protocol key is required: start aborted (refusing to launch with the built-in key)"),
        var f => new LoginStep(false, null, false, f.Failure switch
        {
            LoginFailure.Network => NetworkKey,
            LoginFailure.Session => SessionKey,
            LoginFailure.Banned => BannedKey,
            LoginFailure.Maintenance => MaintenanceKey,
            LoginFailure.TooManyAttempts => TooManyKey,
            _ => ServerKey,
        }, f.Error),
    };

    /// <summary>
    /// After a successful login reply: the TokenID was written into the account save, or the
    /// start is held.  Only a successful write lets the start go on.
    /// </summary>
    public static LoginStep? AfterTokenWrite(TokenWrite written)
        => written == TokenWrite.Written
            ? null
            : new LoginStep(false, null, true, SaveKey,
                $"TokenID not written into the account save ({written}): start held");

    /// <summary>
    /// No ticket could be obtained at all:  there is no server to log into, so a start without a
    /// protocol key is the right thing when none is required.
    /// </summary>
    public static LoginStep? WithoutTicket(bool protocolKeyRequired)
        => protocolKeyRequired
            ? new LoginStep(false, null, false, ServerKey,
                "a protocol key is required but there is no launcher ticket: start aborted (refusing to launch with the built-in key)")
            : null;
}
