using System.IO.Pipes;
using System.Text.Json;

namespace GarneZo.Launcher.Core.Tests;

public sealed class DiscordPresenceTests : IDisposable
{
    // On Linux a named pipe is a Unix socket in the temp folder: a short name keeps its path within bounds.
    private readonly string _pipes = "gz-" + Guid.NewGuid().ToString("N")[..12] + "-";
    private readonly string _log = Path.Combine(Path.GetTempPath(), "gz-rpc-" + Guid.NewGuid().ToString("N") + ".log");
    /// <summary>
    /// Bounds every wait, so a pipe that never answers fails the test instead of hanging it.
    /// </summary>
    private readonly CancellationTokenSource _cts = new(TimeSpan.FromSeconds(30));
    private static readonly PresenceActivity InGame = new("In game", "logo", "GarneZo", DateTimeOffset.UnixEpoch, []);

    public void Dispose()
    {
        File.Delete(_log);
        _cts.Dispose();
    }

    private NamedPipeServerStream Discord(int index) =>
        new(_pipes + index, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    [Fact]
    public async Task Show_Clear_and_Dispose_reach_Discords_pipe_as_ipc_frames()
    {
        await using var discord = Discord(2);   // pipes 0 and 1 are not there: the next is tried
        var presence = new DiscordPresence("4242", new LauncherLog(_log), _pipes);
        // Both calls come before the server accepts. They are sent in order once the connection is
        // made.
        presence.Show(InGame);
        presence.Clear();
        await discord.WaitForConnectionAsync(_cts.Token);

        async Task<(int Op, JsonElement Body)> Answered()
        {
            var (op, json) = (await DiscordIpc.ReadFrameAsync(discord, _cts.Token))!.Value;
            // Every frame gets a reply before the next one is read.
            await discord.WriteAsync(DiscordIpc.Frame(DiscordIpc.OpFrame, """{"evt":null}"""), _cts.Token);
            return (op, JsonDocument.Parse(json).RootElement);
        }
        var hello = await Answered();
        Assert.Equal((DiscordIpc.OpHandshake, "4242"), (hello.Op, hello.Body.GetProperty("client_id").GetString()));
        var shown = await Answered();
        Assert.Equal("In game", shown.Body.GetProperty("args").GetProperty("activity").GetProperty("details").GetString());
        var cleared = await Answered();
        Assert.Equal(JsonValueKind.Null, cleared.Body.GetProperty("args").GetProperty("activity").ValueKind);

        presence.Dispose();
        // Dispose closes the connection, so the server's next read sees the end of the stream.
        Assert.Null(await DiscordIpc.ReadFrameAsync(discord, _cts.Token));
        Assert.False(File.Exists(_log));   // nothing failed, nothing logged
    }

    [Fact]
    public async Task A_refused_handshake_is_logged_not_thrown()
    {
        await using var discord = Discord(0);
        using var presence = new DiscordPresence("bad", new LauncherLog(_log), _pipes);
        presence.Show(InGame);
        await discord.WaitForConnectionAsync(_cts.Token);
        Assert.Equal(DiscordIpc.OpHandshake, (await DiscordIpc.ReadFrameAsync(discord, _cts.Token))!.Value.Op);
        // A close frame carrying an error code refuses the handshake.
        await discord.WriteAsync(DiscordIpc.Frame(DiscordIpc.OpClose, """{"code":4000,"message":"Invalid Client ID"}"""), _cts.Token);

        // The log is written in the background, so poll for the message; the token's 30 seconds
        // bound the wait.
        while (!File.Exists(_log) || !File.ReadAllText(_log).Contains("Invalid Client ID"))
            await Task.Delay(20, _cts.Token);
        Assert.Contains("discord:", File.ReadAllText(_log));
    }
}
