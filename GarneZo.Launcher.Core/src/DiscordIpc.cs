using System.Buffers.Binary;
using System.Text;
using System.Text.Json;

namespace GarneZo.Launcher.Core;

/// <summary>A button on the presence activity: its label and the https URL it opens.</summary>
public sealed record PresenceButton(string Label, string Url);

/// <summary>The activity shown while a game session runs. `Start` is when it began (Discord's elapsed clock).</summary>
public sealed record PresenceActivity(
    string Details,
    string LargeImage,
    string LargeText,
    DateTimeOffset Start,
    IReadOnlyList<PresenceButton> Buttons);

/// <summary>
/// The framing and the fixed JSON of Discord's local RPC protocol: every frame is op (int32 LE) · length (int32 LE)
/// · UTF-8 JSON, and the first frame on a connection must be a handshake (op 0) carrying the Discord application id.
/// Pure: encoding, decoding and JSON only, so it is fully testable without a pipe.
/// </summary>
public static class DiscordIpc
{
    /// <summary>Handshake: the first frame on a connection.</summary>
    public const int OpHandshake = 0;
    /// <summary>Regular command/response frame (SET_ACTIVITY).</summary>
    public const int OpFrame = 1;
    /// <summary>Close, in either direction.</summary>
    public const int OpClose = 2;
    /// <summary>Keepalive ping.</summary>
    public const int OpPing = 3;
    /// <summary>The ping's answer.</summary>
    public const int OpPong = 4;

    /// <summary>The pipes Discord opens, '\\.\pipe\discord-ipc-0'..'9'.</summary>
    public const string PipeBaseName = "discord-ipc-";
    /// <summary>How many pipes to try.</summary>
    public const int PipeCount = 10;

    /// <summary>The largest frame body accepted; a bigger length is corrupt framing, never a legitimate command.</summary>
    public const int MaxFrameBytes = 65536;

    /// <summary>Field limits: longer text is clipped, never an error.</summary>
    public const int MaxButtonLabel = 32;
    /// <summary>
    /// Also the limit for large_text.
    /// </summary>
    public const int MaxDetails = 128;
    public const int MaxButtons = 2;

    /// <summary>Wraps a JSON command in the wire frame: op (int32 LE), length (int32 LE), then the UTF-8 bytes.</summary>
    public static byte[] Frame(int op, string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        // The length field is the UTF-8 byte count, not the character count: "{}" gives 10 bytes,
        // op, then 02 00 00 00, then '{' '}'.
        var frame = new byte[8 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(0, 4), op);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4, 4), body.Length);
        body.CopyTo(frame.AsSpan(8));
        return frame;
    }

    /// <summary>The handshake frame's JSON body: protocol version plus the application id.</summary>
    public static string HandshakeJson(string clientId) =>
        Json(w =>
        {
            w.WriteStartObject();
            w.WriteNumber("v", 1);
            w.WriteString("client_id", clientId);
            w.WriteEndObject();
        });

    /// <summary>
    /// A SET_ACTIVITY command. Bounded fields, https-only buttons, no secrets/join/spectate;
    /// <paramref name="activity"/> = null clears the activity. `pid` is always sent.
    /// </summary>
    public static string SetActivityJson(int pid, PresenceActivity? activity, string nonce) =>
        Json(w =>
        {
            w.WriteStartObject();
            w.WriteString("cmd", "SET_ACTIVITY");
            w.WriteStartObject("args");
            // pid is written before the activity branch, so a clearing command carries it too.
            w.WriteNumber("pid", pid);
            if (activity is null)
            {
                // Clearing is sent as an explicit JSON null, not by leaving the key out.
                w.WriteNull("activity");
            }
            else
            {
                w.WriteStartObject("activity");
                w.WriteString("details", Clip(activity.Details, MaxDetails));
                w.WriteStartObject("timestamps");
                // Unix epoch milliseconds.
                w.WriteNumber("start", activity.Start.ToUnixTimeMilliseconds());
                w.WriteEndObject();
                w.WriteStartObject("assets");
                // The image key is written unclipped.
                w.WriteString("large_image", activity.LargeImage);
                w.WriteString("large_text", Clip(activity.LargeText, MaxDetails));
                w.WriteEndObject();
                var buttons = activity.Buttons
                    .Where(b => b.Label.Length > 0 && b.Url.StartsWith("https://", StringComparison.Ordinal))
                    .Take(MaxButtons)
                    .ToList();
                if (buttons.Count > 0)
                {
                    w.WriteStartArray("buttons");
                    foreach (var b in buttons)
                    {
                        w.WriteStartObject();
                        w.WriteString("label", Clip(b.Label, MaxButtonLabel));
                        w.WriteString("url", b.Url);
                        w.WriteEndObject();
                    }
                    w.WriteEndArray();
                }
                // No join/spectate secret.
                w.WriteBoolean("instance", false);
                w.WriteEndObject();
            }
            w.WriteEndObject();
            w.WriteString("nonce", nonce);
            w.WriteEndObject();
        });

    /// <summary>Reads one frame; null at a clean end of stream (Discord closed the pipe between frames).</summary>
    public static async Task<(int Op, string Json)?> ReadFrameAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[8];
        // Null whenever the stream ends inside the header or body, not only between frames; a
        // partial frame is discarded.
        if (!await ReadExactlyAsync(stream, header, ct))
            return null;
        var op = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(0, 4));
        var length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4, 4));
        // Checked before allocating, so a corrupt length cannot trigger a huge array; 0 is allowed
        // and gives an empty body.
        if (length is < 0 or > MaxFrameBytes)
            throw new InvalidDataException($"discord ipc frame of {length} bytes");
        var body = new byte[length];
        if (!await ReadExactlyAsync(stream, body, ct))
            return null;
        return (op, Encoding.UTF8.GetString(body));
    }

    private static async Task<bool> ReadExactlyAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            // ReadAsync may return fewer bytes than asked, hence the loop; 0 means end of stream.
            var n = await stream.ReadAsync(buffer.AsMemory(read), ct);
            if (n == 0)
                return false;
            read += n;
        }
        return true;
    }

    /// <summary>Bare truncation to at most <paramref name="max"/> characters, no escaping; a surrogate pair is never split.</summary>
    private static string Clip(string text, int max) =>
        text.Length <= max ? text : text[..(char.IsHighSurrogate(text[max - 1]) ? max - 1 : max)];

    private static string Json(Action<Utf8JsonWriter> write)
    {
        using var ms = new MemoryStream();
        // The writer is disposed, and so flushed, before the stream is read; reading inside the
        // block could return incomplete JSON.
        using (var w = new Utf8JsonWriter(ms))
            write(w);
        return Encoding.UTF8.GetString(ms.ToArray());
    }
}
