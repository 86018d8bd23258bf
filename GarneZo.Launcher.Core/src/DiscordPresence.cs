using System.IO.Pipes;
using System.Text.Json;

namespace GarneZo.Launcher.Core;

/// <summary>
/// The running game as a Discord rich presence, spoken in <see cref="DiscordIpc"/>'s frames over
/// Discord's local pipe (<c>pipeBaseName</c> + 0 .. <see cref="DiscordIpc.PipeCount"/> - 1). Best
/// effort: the commands run one at a time off the caller's thread, so a missing or slow Discord
/// never holds the window, and every failure is logged and dropped, never thrown. A dropped
/// connection is opened again by the next <see cref="Show"/>.
/// </summary>
public sealed class DiscordPresence : IDisposable
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromMilliseconds(200);
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(5);

    private readonly string _applicationId;
    private readonly LauncherLog _log;
    private readonly string _pipeBaseName;
    private readonly object _gate = new();
    private Task _queue = Task.CompletedTask;
    private bool _disposed;
    // Touched only by queued work, which runs one command at a time.
    private NamedPipeClientStream? _pipe;

    public DiscordPresence(string applicationId, LauncherLog log, string pipeBaseName)
    {
        _applicationId = applicationId;
        _log = log;
        _pipeBaseName = pipeBaseName;
    }

    /// <summary>Shows <paramref name="activity"/>, connecting to Discord first when needed.</summary>
    public void Show(PresenceActivity activity) => Enqueue(() => SendAsync(activity, connect: true));

    /// <summary>Clears the activity; with no connection there is nothing shown to clear.</summary>
    public void Clear() => Enqueue(() => SendAsync(null, connect: false));

    /// <summary>Closes the pipe, which drops the presence on Discord's side; later calls do nothing.</summary>
    public void Dispose()
    {
        // One lock around both, so no Show slips in after the close and opens the pipe again.
        lock (_gate)
        {
            Enqueue(() =>
            {
                Disconnect();
                return Task.CompletedTask;
            });
            _disposed = true;
        }
    }

    private void Enqueue(Func<Task> work)
    {
        lock (_gate)
        {
            if (_disposed) return;
            _queue = _queue.ContinueWith(async _ =>
            {
                try
                {
                    await work();
                }
                catch (Exception ex)
                {
                    _log.Write("discord", ex);
                    Disconnect();
                }
            }, TaskScheduler.Default).Unwrap();
        }
    }

    private async Task SendAsync(PresenceActivity? activity, bool connect)
    {
        if (_pipe is null && (!connect || !await ConnectAsync()))
            return;
        using var timeout = new CancellationTokenSource(ReplyTimeout);
        var json = DiscordIpc.SetActivityJson(Environment.ProcessId, activity, Guid.NewGuid().ToString());
        await _pipe!.WriteAsync(DiscordIpc.Frame(DiscordIpc.OpFrame, json), timeout.Token);
        var reply = await ReplyAsync(timeout.Token);
        // Discord answers a command it refused with an ERROR event; the connection itself stays good.
        using var doc = JsonDocument.Parse(reply);
        if (doc.RootElement.TryGetProperty("evt", out var evt) && evt.ValueKind == JsonValueKind.String && evt.GetString() == "ERROR")
            _log.Write("discord", "activity refused: " + reply);
    }

    /// <summary>The first pipe that answers, handshaken; false when none does (Discord is not running, not a failure).</summary>
    private async Task<bool> ConnectAsync()
    {
        for (var i = 0; i < DiscordIpc.PipeCount; i++)
        {
            var pipe = new NamedPipeClientStream(".", _pipeBaseName + i, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                await pipe.ConnectAsync((int)ConnectTimeout.TotalMilliseconds);
            }
            catch (Exception ex) when (ex is TimeoutException or IOException)
            {
                await pipe.DisposeAsync();
                continue;
            }
            _pipe = pipe;
            using var timeout = new CancellationTokenSource(ReplyTimeout);
            await pipe.WriteAsync(DiscordIpc.Frame(DiscordIpc.OpHandshake, DiscordIpc.HandshakeJson(_applicationId)), timeout.Token);
            await ReplyAsync(timeout.Token);   // READY; a refused application id comes back as a close
            return true;
        }
        return false;
    }

    /// <summary>Reads up to the answer to the frame just sent, answering Discord's pings on the way.</summary>
    /// <exception cref="IOException">Discord closed the connection</exception>
    private async Task<string> ReplyAsync(CancellationToken ct)
    {
        while (true)
        {
            var (op, json) = await DiscordIpc.ReadFrameAsync(_pipe!, ct) ?? throw new IOException("Discord closed the pipe");
            if (op == DiscordIpc.OpFrame)
                return json;
            if (op == DiscordIpc.OpClose)
                throw new IOException("Discord closed the connection: " + json);
            if (op == DiscordIpc.OpPing)
                await _pipe!.WriteAsync(DiscordIpc.Frame(DiscordIpc.OpPong, json), ct);
        }
    }

    private void Disconnect()
    {
        _pipe?.Dispose();
        _pipe = null;
    }
}
