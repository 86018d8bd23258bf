using System.Text;
using System.Text.Json;

namespace GarneZo.Launcher.Core;

/// <summary>
/// POST /launcher/ticket and classify the reply: issued, not offered (404),
/// or failed with a refusal, server or network cause.
/// </summary>
public static class LauncherTicketClient
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Always plain http; port 80 is left out of the URL.
    /// </summary>
    public static string Url(ServerTarget server) =>
        $"http://{server.Host}" + (server.ApiPort == 80 ? "" : $":{server.ApiPort}") + LauncherTicket.IssuePath;

    /// <param name="http">The shared client used for the request.</param>
    public static async Task<TicketResult> RequestAsync(HttpClient http, ServerTarget server, CancellationToken ct = default)
    {
        // Linking lets either the caller or the 15-second limit stop the request; the catch below
        // tells them apart.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Timeout);
        try
        {
            using var content = new StringContent("{}", Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(Url(server), content, cts.Token);
            // 404 means tickets are not offered, so Required is false and the body is not read.
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                return new(TicketOutcome.NotOffered, null, Required: false);
            }
            // The body is read for error statuses too, so the required flag is reported on
            // failure.
            JsonElement reply = await ReadJsonAsync(response, cts.Token);
            // Only a JSON boolean counts; anything else leaves it unknown as null.
            bool? required = reply.ValueKind == JsonValueKind.Object
                && reply.TryGetProperty("required", out JsonElement r)
                && r.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? r.GetBoolean()
                    : null;
            if (!response.IsSuccessStatusCode)
            {
                // 429: the server withheld the ticket on purpose. Any other
                // status is counted as a network failure.
                TicketFailure kind = response.StatusCode == System.Net.HttpStatusCode.TooManyRequests
                    ? TicketFailure.Busy
                    : TicketFailure.Network;
                return new(TicketOutcome.Failed, null, $"HTTP {(int)response.StatusCode}", kind) { Required = required };
            }
            string? ticket = reply.ValueKind == JsonValueKind.Object
                && reply.TryGetProperty("ticket", out JsonElement t)
                && t.ValueKind == JsonValueKind.String
                    ? t.GetString()
                    : null;
            // A ticket of the wrong format is treated as a server failure.
            return LauncherTicket.IsTicket(ticket)
                ? new(TicketOutcome.Issued, ticket) { Required = required, LoginJitterMaxSec = JitterOf(reply) }
                : new(TicketOutcome.Failed, null, "reply without a ticket", TicketFailure.Server) { Required = required };
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new(TicketOutcome.Failed, null, "timed out", TicketFailure.Network);
        }
        catch (HttpRequestException ex)
        {
            return new(TicketOutcome.Failed, null, ex.Message, TicketFailure.Network);
        }
    }

    /// <summary>
    /// The reply's loginJitterMaxSec, clamped; 0 when absent or not a number.
    /// </summary>
    internal static int JitterOf(JsonElement reply) =>
        reply.ValueKind == JsonValueKind.Object
        && reply.TryGetProperty(LoginJitter.Field, out JsonElement j)
        && j.ValueKind == JsonValueKind.Number
            ? LoginJitter.Clamp(j.GetDouble())
            : 0;

    /// <summary>
    /// Any non-empty body is parsed as JSON, whatever the status; an empty or
    /// unparseable body yields an undefined element.
    /// </summary>
    private static async Task<JsonElement> ReadJsonAsync(HttpResponseMessage response, CancellationToken ct)
    {
        string body = await response.Content.ReadAsStringAsync(ct);
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Cloned because the document is disposed on return.
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            // An empty body also lands here, and the default element has kind Undefined, so every
            // object check fails.
            return default;
        }
    }
}
