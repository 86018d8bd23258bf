using System.Text.Json;

namespace GarneZo.Launcher.Core.Tests;

public class DiscordIpcTests
{
    /// <summary>
    /// The start keeps its milliseconds in the JSON (123 at the end), so it is not cut to seconds.
    /// </summary>
    static readonly DateTimeOffset Start = DateTimeOffset.FromUnixTimeMilliseconds(1_700_000_000_123);

    [Fact]
    public async Task Handshake_and_activity_frames_read_back_from_a_trickling_pipe()
    {
        // Non-ASCII text, so the frame length must count UTF-8 bytes rather than characters.
        var activity = new PresenceActivity("In game · é", "logo", "GarneZo", Start,
            [new("Play", LauncherConfig.DiscordPlayUrl), new("Join", LauncherConfig.DiscordInviteUrl)]);
        var bytes = DiscordIpc.Frame(DiscordIpc.OpHandshake, DiscordIpc.HandshakeJson("123"))
            .Concat(DiscordIpc.Frame(DiscordIpc.OpFrame, DiscordIpc.SetActivityJson(42, activity, "n1"))).ToArray();
        // One byte per read forces the reader to loop until each header and body is complete.
        using var pipe = new Trickle(bytes);

        var hello = (await DiscordIpc.ReadFrameAsync(pipe, default))!.Value;
        Assert.Equal((0, """{"v":1,"client_id":"123"}"""), hello);
        var set = (await DiscordIpc.ReadFrameAsync(pipe, default))!.Value;
        Assert.Equal(DiscordIpc.OpFrame, set.Op);
        var root = JsonDocument.Parse(set.Json).RootElement;
        var act = root.GetProperty("args").GetProperty("activity");
        Assert.Equal(("SET_ACTIVITY", "n1", 42), (root.GetProperty("cmd").GetString(), root.GetProperty("nonce").GetString(),
            root.GetProperty("args").GetProperty("pid").GetInt32()));
        Assert.Equal("In game · é", act.GetProperty("details").GetString());
        Assert.Equal(1_700_000_000_123, act.GetProperty("timestamps").GetProperty("start").GetInt64());
        Assert.Equal(2, act.GetProperty("buttons").GetArrayLength());
        // The activity always carries instance = false.
        Assert.False(act.GetProperty("instance").GetBoolean());
        // A stream that ends cleanly between frames reads as closed, not as an error.
        Assert.Null(await DiscordIpc.ReadFrameAsync(pipe, default));
    }

    [Fact]
    public void Frame_length_counts_utf8_bytes_little_endian()
    {
        // The op, then the body length, each 4 bytes little-endian. "é" is one character but 2
        // UTF-8 bytes, so the length is 2.
        Assert.Equal(new byte[] { 3, 0, 0, 0, 2, 0, 0, 0, (byte)'{', (byte)'}' }, DiscordIpc.Frame(DiscordIpc.OpPing, "{}"));
        Assert.Equal(new byte[] { 1, 0, 0, 0, 2, 0, 0, 0, 0xC3, 0xA9 }, DiscordIpc.Frame(1, "é"));
    }

    [Theory]
    [InlineData(new byte[] { 1, 0, 0, 0, 5, 0, 0, 0, 1, 2 })]
    [InlineData(new byte[] { 1, 0, 0 })]
    public async Task Stream_ending_inside_a_frame_reads_as_closed(byte[] bytes) =>
        Assert.Null(await DiscordIpc.ReadFrameAsync(new MemoryStream(bytes), default));

    [Fact]
    public async Task Corrupt_length_is_refused_before_reading_the_body()
    {
        var header = new byte[8];
        // The length field sits at offset 4. One past the maximum throws even though no body bytes
        // follow.
        BitConverter.TryWriteBytes(header.AsSpan(4), DiscordIpc.MaxFrameBytes + 1);
        await Assert.ThrowsAsync<InvalidDataException>(() => DiscordIpc.ReadFrameAsync(new MemoryStream(header), default));
    }

    [Fact]
    public async Task Empty_body_is_a_frame()
    {
        Assert.Equal((DiscordIpc.OpClose, ""), await DiscordIpc.ReadFrameAsync(new MemoryStream(DiscordIpc.Frame(2, "")), default));
    }

    [Fact]
    public void Activity_clips_text_and_keeps_at_most_two_https_buttons()
    {
        // The 200-character texts are clipped to MaxDetails. Among the buttons, http and empty
        // labels are dropped, the 40-character label is cut to 32, and only the first two
        // remaining are kept.
        var activity = new PresenceActivity(new string('d', 200), "logo", new string('t', 200), Start,
        [
            new("Plain", "http://a.test/"), new("", "https://a.test/"), new(new string('b', 40), "https://a.test/1"),
            new("Two", "https://a.test/2"), new("Three", "https://a.test/3"),
        ]);
        var act = JsonDocument.Parse(DiscordIpc.SetActivityJson(1, activity, "n")).RootElement.GetProperty("args").GetProperty("activity");
        Assert.Equal(DiscordIpc.MaxDetails, act.GetProperty("details").GetString()!.Length);
        Assert.Equal(DiscordIpc.MaxDetails, act.GetProperty("assets").GetProperty("large_text").GetString()!.Length);
        Assert.Equal([new string('b', 32), "Two"], act.GetProperty("buttons").EnumerateArray().Select(b => b.GetProperty("label").GetString()));

        // With no https button left, the buttons property is left out entirely.
        var none = activity with { Buttons = [new("Plain", "http://a.test/")] };
        Assert.False(JsonDocument.Parse(DiscordIpc.SetActivityJson(1, none, "n")).RootElement
            .GetProperty("args").GetProperty("activity").TryGetProperty("buttons", out _));
    }

    [Fact]
    public void Clearing_sends_a_null_activity_with_the_pid() =>
        Assert.Equal("""{"cmd":"SET_ACTIVITY","args":{"pid":9,"activity":null},"nonce":"c"}""", DiscordIpc.SetActivityJson(9, null, "c"));
}

/// <summary>Hands out one byte per read, as a pipe may.</summary>
file sealed class Trickle(byte[] bytes) : MemoryStream(bytes)
{
    /// <summary>
    /// An empty buffer still asks for 0 bytes, so Math.Min keeps the slice in range.
    /// </summary>
    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default) =>
        base.ReadAsync(buffer[..Math.Min(1, buffer.Length)], ct);
}
