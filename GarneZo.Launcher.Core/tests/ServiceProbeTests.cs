using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace GarneZo.Launcher.Core.Tests;

public class ServiceProbeTests
{
    /// <summary>
    /// FrontServerList arrives as a JSON string holding an object, while MaintenanceList is a plain
    /// object.
    /// </summary>
    const string Regions = """
        {"Data":{"FrontServerList":"{\"EU1\":\"eu.game.test:7000\",\"EU2\":\"eu2.game.test:7001\"}",
                 "MaintenanceList":{"EU2":true}}}
        """;

    [Fact]
    public async Task Status_probe_reads_download_host_game_front_and_regions()
    {
        var clock = new Clock();
        var asked = new List<string>();
        var probe = new ServiceProbe(new HttpClient(new SignInHandler(r =>
        {
            asked.Add($"{r.Method} {r.RequestUri}");
            // Each request moves the clock by the simulated trip: 40 ms for the download host, 180
            // ms for the others.
            clock.Ms += r.RequestUri!.Host.StartsWith("download") ? 40 : 180;
            // HEAD probes get 404 and still count as online, since any HTTP reply shows the
            // service answered.
            return r.Method == HttpMethod.Post ? Reply(Regions) : new HttpResponseMessage(HttpStatusCode.NotFound);
        })), clock)
        { ConnectFront = (host, _, _) => { clock.Ms += host == "eu.game.test" ? 300 : 20; return ValueTask.CompletedTask; } };

        // The updater URL is cut to scheme and authority; path and query are dropped.
        var download = ServiceProbe.DownloadTarget(null, "https://download.game.test/updater/?x=1")!;
        var game = ServiceProbe.GameTarget(new ServerTarget("front.game.test", 7100));
        Assert.Equal("https://download.game.test/", download.ToString());
        Assert.Equal(StatusLevel.Good, (await probe.ProbeAsync(download)).Level);
        var front = await probe.ProbeAsync(game);
        // 180 ms falls in the Fair band (100 to 249 ms).
        Assert.Equal((true, 180, StatusLevel.Fair), (front.Online, front.LatencyMs, front.Level));

        var regions = await probe.RegionsAsync(game);
        Assert.Equal(["EU1", "EU2"], regions.Select(r => r.Key));
        Assert.Equal([false, true], regions.Select(r => r.Maintenance));
        // Regions come from a POST to /version/check on the game's API. Every other request is
        // HEAD.
        Assert.Contains("POST http://front.game.test:7100/version/check", asked);
        Assert.All(asked.Where(a => !a.StartsWith("POST")), a => Assert.StartsWith("HEAD ", a));
        var legs = await Task.WhenAll(regions.Select(r => probe.ProbeFrontAsync(r.Host, r.Port)));
        // EU2 being under maintenance does not stop its leg being probed: 300 ms rates Poor and 20
        // ms rates Good.
        Assert.Equal([StatusLevel.Poor, StatusLevel.Good], legs.Select(s => s.Level));
    }

    /// <summary>
    /// Under 100 ms is Good, 100 to 249 is Fair, and from 250 it is Poor. Online with no latency is
    /// Poor, and offline ignores the latency.
    /// </summary>
    [Theory]
    [InlineData(true, 99, StatusLevel.Good)]
    [InlineData(true, 100, StatusLevel.Fair)]
    [InlineData(true, 250, StatusLevel.Poor)]
    [InlineData(true, null, StatusLevel.Poor)]
    [InlineData(false, 10, StatusLevel.Offline)]
    public void Level_bands(bool online, int? ms, StatusLevel level) =>
        Assert.Equal(level, new ServiceStatus(online, ms).Level);

    /// <summary>
    /// A blank client value falls back to the updater URL. A present non-HTTP one gives null
    /// without that fallback.
    /// </summary>
    [Theory]
    [InlineData(" ", "http://upd.test:8080/a/", "http://upd.test:8080/")]
    [InlineData("ftp://files.test/", "https://upd.test/", null)]
    [InlineData(null, "not a url", null)]
    public void Download_target_is_the_authority_of_an_http_url(string? client, string updater, string? expected) =>
        Assert.Equal(expected, ServiceProbe.DownloadTarget(client, updater)?.ToString());

    [Fact]
    public async Task Probe_keeps_the_faster_trip_and_only_a_failed_first_trip_is_offline()
    {
        var clock = new Clock();
        int n = 0;
        var twice = new ServiceProbe(new HttpClient(new SignInHandler(_ =>
        {
            // Two trips of 150 and 70 ms report 70. A 500 status still counts as online.
            clock.Ms += ++n == 1 ? 150 : 70;
            return new HttpResponseMessage(HttpStatusCode.InternalServerError);
        })), clock);
        Assert.Equal(70, (await twice.ProbeAsync(new Uri("https://h.test/"))).LatencyMs);

        n = 0;
        var secondFails = new ServiceProbe(new HttpClient(new SignInHandler(_ =>
        {
            // When only the second trip throws, the first result stands.
            if (++n == 2) throw new HttpRequestException("reset");
            clock.Ms += 120; return new HttpResponseMessage(HttpStatusCode.OK);
        })), clock);
        Assert.Equal(new ServiceStatus(true, 120), await secondFails.ProbeAsync(new Uri("https://h.test/")));

        // When the first trip fails, the probe reports offline.
        var down = new ServiceProbe(new HttpClient(new SignInHandler(_ => throw new HttpRequestException("refused"))), clock);
        Assert.Equal(ServiceStatus.Offline, await down.ProbeAsync(new Uri("https://h.test/")));
    }

    [Fact]
    public async Task Front_probe_maps_timeout_and_refusal_to_offline_but_passes_caller_cancellation()
    {
        // The stub hangs until cancelled. The probe's own 50 ms timeout reads as offline, but a
        // cancelled caller token throws.
        var hangs = new ServiceProbe(clock: new Clock())
        {
            Timeout = TimeSpan.FromMilliseconds(50),
            ConnectFront = async (_, _, ct) => await Task.Delay(Timeout.Infinite, ct),
        };
        Assert.Equal(ServiceStatus.Offline, await hangs.ProbeFrontAsync("eu.game.test", 7000));
        var refused = new ServiceProbe { ConnectFront = (_, _, _) => throw new SocketException((int)SocketError.ConnectionRefused) };
        Assert.Equal(ServiceStatus.Offline, await refused.ProbeFrontAsync("eu.game.test", 7000));
        using var cts = new CancellationTokenSource();
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => hangs.ProbeFrontAsync("eu.game.test", 7000, cts.Token));
    }

    [Fact]
    public async Task Region_read_failures_give_an_empty_list()
    {
        var game = new Uri("http://front.game.test:7100/");
        // Each reply below yields an empty list. They are a non-success status with a valid body,
        // a non-JSON body, and a valid body padded past MaxReplyChars.
        HttpResponseMessage[] replies =
        [
            new(HttpStatusCode.ServiceUnavailable) { Content = new StringContent(Regions) },
            Reply("{not json"),
            Reply(Regions + new string(' ', RegionFront.MaxReplyChars)),
        ];
        foreach (var reply in replies)
            Assert.Empty(await new ServiceProbe(new HttpClient(new SignInHandler(_ => reply))).RegionsAsync(game));
        Assert.Empty(await new ServiceProbe(new HttpClient(new SignInHandler(_ => throw new HttpRequestException()))).RegionsAsync(game));
    }

    [Fact]
    public void Parse_drops_malformed_entries_and_caps_accepted_ones()
    {
        // Nine more valid regions push the count past MaxRegions.
        var many = string.Join(",", Enumerable.Range(1, 9).Select(i => $"\"AS{i}\":\"as{i}.test:7000\""));
        // The first four keys have refused shapes. The next four carry a bad value: port 0, no
        // port, a number and an invalid host.
        var json = "{\"Data\":{\"FrontServerList\":{" +
            "\"E1\":\"a.test:1\",\"EU123\":\"a.test:1\",\"A1B2\":\"a.test:1\",\"eu1\":\"a.test:1\"," +
            "\"EU1\":\"a.test:0\",\"EU2\":\"a.test\",\"EU3\":5,\"EU4\":\"bad host!:80\"," +
            "\"APAC12\":\"10.0.0.5:7000\"," + many + "}," +
            "\"MaintenanceList\":{\"APAC12\":\"true\",\"AS1\":1,\"AS2\":true}}}";
        // Order is kept and the list is cut at MaxRegions, which is why the last region kept is
        // AS7.
        var regions = RegionFront.Parse(JsonDocument.Parse(json).RootElement);
        Assert.Equal(RegionFront.MaxRegions, regions.Count);
        Assert.Equal(new RegionFront("APAC12", "10.0.0.5", 7000, false), regions[0]);
        Assert.Equal("APAC", regions[0].Group);
        // Only JSON true marks maintenance. The string "true" and the number 1 do not.
        Assert.Equal(["AS2"], regions.Where(r => r.Maintenance).Select(r => r.Key));
        Assert.Equal("AS7", regions[^1].Key);
    }

    /// <summary>
    /// Any shape without a usable list gives an empty result, never an exception.
    /// </summary>
    [Theory]
    [InlineData("[]")]
    [InlineData("{\"Data\":\"x\"}")]
    [InlineData("{\"Data\":{}}")]
    [InlineData("{\"Data\":{\"FrontServerList\":\"[1,2]\"}}")]
    [InlineData("{\"Data\":{\"FrontServerList\":\"{broken\"}}")]
    public void Parse_without_a_usable_list_is_empty(string json) =>
        Assert.Empty(RegionFront.Parse(JsonDocument.Parse(json).RootElement));

    static HttpResponseMessage Reply(string body) => new(HttpStatusCode.OK) { Content = new StringContent(body) };
}

/// <summary>Milliseconds that a test advances by hand, so latencies are exact.</summary>
file sealed class Clock : TimeProvider
{
    public long Ms;
    /// <summary>
    /// A frequency of 1000 makes one timestamp unit one millisecond, so elapsed time is the
    /// difference in Ms.
    /// </summary>
    public override long TimestampFrequency => 1000;
    public override long GetTimestamp() => Ms;
}
