using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace GarneZo.Launcher.Core;

/// <summary>How a service shows in the overview.</summary>
public sealed record ServiceStatus(bool Online, int? LatencyMs)
{
    public const int GoodMs = 100;
    public const int FairMs = 250;
    public static readonly ServiceStatus Offline = new(false, null);
    /// <summary>
    /// 99 ms is Good, 100 is Fair and 250 is Poor. Online with a null latency falls through to
    /// Poor, since comparisons with null are false.
    /// </summary>
    public StatusLevel Level =>
        !Online ? StatusLevel.Offline
        : LatencyMs < GoodMs ? StatusLevel.Good
        : LatencyMs < FairMs ? StatusLevel.Fair : StatusLevel.Poor;
}

/// <summary>Round trip of the download host and the game front.</summary>
public sealed class ServiceProbe
{
    readonly HttpClient _http;
    readonly TimeProvider _clock;

    /// <summary>A test hands in its own handler and clock; the launcher takes the defaults.</summary>
    public ServiceProbe(HttpClient? http = null, TimeProvider? clock = null)
    {
        _http = http ?? new HttpClient();
        _clock = clock ?? TimeProvider.System;
    }

    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>Where game files come from: the client's own update download host, falling back
    /// to the background download's.</summary>
    public static Uri? DownloadTarget(string? clientUrl, string updaterUrl)
    {
        if (string.IsNullOrWhiteSpace(clientUrl)) clientUrl = updaterUrl;
        return Uri.TryCreate(clientUrl?.Trim(), UriKind.Absolute, out var uri) &&
            uri.Scheme is "http" or "https"
            ? new Uri(uri.GetLeftPart(UriPartial.Authority) + "/") : null;
    }

    /// <summary>The game front, at its own address.</summary>
    public static Uri GameTarget(ServerTarget server) =>
        new($"http://{server.Host}:{server.ApiPort}/");

    /// <summary>The faster of up to two roundtrips; a failed one ends the probe.</summary>
    public async Task<ServiceStatus> ProbeAsync(Uri target, CancellationToken ct = default)
    {
        int? best = null;
        for (int i = 0; i < 2; i++)
        {
            if (await RoundTripAsync(target, ct) is not { } ms) break;
            // If the first roundtrip succeeds and the second fails, the first time stands and the
            // service shows online. Only a failed first try gives Offline.
            best = Math.Min(best ?? ms, ms);
        }
        return best is null ? ServiceStatus.Offline : new ServiceStatus(true, best);
    }

    /// <summary>The time a TCP connection to the game front takes.</summary>
    public async Task<ServiceStatus> ProbeFrontAsync(string host, int port, CancellationToken ct = default)
    {
        using var timeout = new CancellationTokenSource(Timeout);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        // A timeout surfaces as OperationCanceledException and maps to Offline. Cancellation
        // through the caller's token is not caught and propagates.
        try
        {
            using Socket socket = new(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            // The clock starts after the socket is created, so only the connect is timed.
            long start = _clock.GetTimestamp();
            await (ConnectFront ?? ((h, p, t) => socket.ConnectAsync(h, p, t)))(host, port, cts.Token);
            return new ServiceStatus(true, (int)Math.Round(_clock.GetElapsedTime(start).TotalMilliseconds));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return ServiceStatus.Offline; }
        catch (SocketException) { return ServiceStatus.Offline; }
    }

    /// <summary>Replaceable in a test. Real calls reach the game's own front.</summary>
    public Func<string, int, CancellationToken, ValueTask>? ConnectFront { get; init; }

    /// <summary>The regions behind a front and which of them are down, asked of the
    /// front. Any failure is an empty answer, never an error.</summary>
    public async Task<IReadOnlyList<RegionFront>> RegionsAsync(Uri gameTarget, CancellationToken ct = default)
    {
        using var timeout = new CancellationTokenSource(Timeout);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        // A timeout and the listed failures give an empty list. The caller's own cancellation
        // still propagates.
        try
        {
            using var content = new StringContent("{}", System.Text.Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync(
                new Uri(gameTarget, RegionFront.VersionCheckPath), content, cts.Token);
            if (!response.IsSuccessStatusCode) return Array.Empty<RegionFront>();
            string body = await response.Content.ReadAsStringAsync(cts.Token);
            // The limit is checked in characters on the whole body once it has been read, before
            // any parsing.
            if (body.Length > RegionFront.MaxReplyChars) return Array.Empty<RegionFront>();
            using var reply = System.Text.Json.JsonDocument.Parse(body);
            return RegionFront.Parse(reply.RootElement);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return Array.Empty<RegionFront>(); }
        catch (Exception e) when (e is HttpRequestException or System.Text.Json.JsonException
            or InvalidOperationException or UriFormatException) { return Array.Empty<RegionFront>(); }
    }

    async Task<int?> RoundTripAsync(Uri target, CancellationToken ct)
    {
        // HEAD, not GET: the answer is the roundtrip, and the body is never read.
        using var timeout = new CancellationTokenSource(Timeout);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        // The time covers everything up to the response headers, including any connection setup.
        long start = _clock.GetTimestamp();
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, target);
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            // Any HTTP answer counts, whatever its status. Only a timeout or a transport failure
            // gives null.
            return (int)Math.Round(_clock.GetElapsedTime(start).TotalMilliseconds);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
        catch (HttpRequestException) { return null; }
    }
}

/// <summary>One region behind a game's front, as its version/check reply names it.</summary>
public sealed record RegionFront(string Key, string Host, int Port, bool Maintenance)
{
    /// <summary>The front's path for the reply that lists its regions.</summary>
    public const string VersionCheckPath = "version/check";

    /// <summary>A longer reply is refused without being parsed.</summary>
    public const int MaxReplyChars = 65536;

    /// <summary>At most this many regions are taken from a reply.</summary>
    public const int MaxRegions = 8;

    public string Group => GroupOf(Key);

    public override string ToString() => $"RegionFront {{ Key = {Key}, Host = {Host}, Port = {Port}, Maintenance = {Maintenance}, Group = {Group} }}";

    /// <summary>The region key without its trailing digits.</summary>
    public static string GroupOf(string key) => key.TrimEnd("0123456789".ToCharArray());

    /// <summary>The regions in a version/check reply, in the order the front lists them.
    /// Malformed entries drop out.</summary>
    public static IReadOnlyList<RegionFront> Parse(System.Text.Json.JsonElement reply)
    {
        if (reply.ValueKind != System.Text.Json.JsonValueKind.Object ||
            !reply.TryGetProperty("Data", out var data) ||
            data.ValueKind != System.Text.Json.JsonValueKind.Object) return Array.Empty<RegionFront>();
        using var list = List(data, "FrontServerList");
        using var maint = List(data, "MaintenanceList");
        if (list is null) return Array.Empty<RegionFront>();
        var result = new List<RegionFront>();
        foreach (var entry in list.RootElement.EnumerateObject())
        {
            // The cap counts only accepted entries, so skipped entries never use up a slot.
            if (result.Count >= MaxRegions) break;
            if (!IsKey(entry.Name) || entry.Value.ValueKind != System.Text.Json.JsonValueKind.String ||
                !TryAddress(entry.Value.GetString(), out var host, out var port)) continue;
            // Only a JSON true marks maintenance. A "true" string or 1 does not, and a region
            // missing from the list is up.
            bool down = maint is not null && maint.RootElement.TryGetProperty(entry.Name, out var m) &&
                m.ValueKind == System.Text.Json.JsonValueKind.True;
            result.Add(new RegionFront(entry.Name, host, port, down));
        }
        return result;
    }

    /// <summary>A list arrives either as a string holding JSON or as an object.
    /// null when it is missing or not a map.</summary>
    static System.Text.Json.JsonDocument? List(System.Text.Json.JsonElement data, string name)
    {
        if (!data.TryGetProperty(name, out var value)) return null;
        try
        {
            // Either branch yields a new document that the caller must dispose; Parse does so with
            // using.
            var doc = value.ValueKind == System.Text.Json.JsonValueKind.String
                ? System.Text.Json.JsonDocument.Parse(value.GetString()!)
                : value.ValueKind == System.Text.Json.JsonValueKind.Object
                    ? System.Text.Json.JsonDocument.Parse(value.GetRawText()) : null;
            // A list whose JSON is an array or a scalar is disposed and treated as missing.
            if (doc is not null && doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
            { doc.Dispose(); return null; }
            return doc;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    // A group of at least two capital letters and 1 or 2 digits, 3 to 12 characters in all.
    static bool IsKey(string key)
    {
        if (!(key.Length >= 3 && key.Length <= 12)) return false;
        var group = GroupOf(key);
        // "EU1" and "APAC12" pass. "EU123" has three digits and "E1" one letter. "A1B2" fails
        // because its group "A1B" holds a digit.
        return group.Length >= 2 && group.All(char.IsAsciiLetterUpper)
            && key.Length - group.Length is >= 1 and <= 2;
    }

    public static bool TryAddress(string? text, out string host, out int port)
    {
        host = ""; port = 0;
        int colon = text?.LastIndexOf(':') ?? -1;
        if (colon <= 0 || !int.TryParse(text!.AsSpan(colon + 1), out port) ||
            port is < 1 or > 65535) return false;
        host = text![..colon];
        return host.Length <= 253 && (System.Net.IPAddress.TryParse(host, out _) ||
            Uri.CheckHostName(host) == UriHostNameType.Dns);
    }
}
