using System.ComponentModel;
using System.Diagnostics;

namespace GarneZo.Launcher.Core;

/// <summary>
/// What a run of the launch script reported: Ok when it exited 0, its message on stderr (empty when
/// it gave none) and, for play, the game's process id it printed (null when it printed none).
/// </summary>
public sealed record LaunchScriptResult(bool Ok, int ExitCode, string ErrorMessage, int? GamePid = null);

/// <summary>
/// Starts the game for one client through the bundled <c>launch_official.ps1</c>, and finds the
/// game's processes. The script does the start, so what it checks and what it runs can be read as
/// one plain file beside the launcher.
/// </summary>
public sealed class GameLauncher
{
    // Process names of the game executables ClientRules knows: the stub or game Mir4G, the gated exe
    // and its former name.
    private static readonly string[] GameProcessNames = [.. ClientRules.GameExes.Select(Path.GetFileNameWithoutExtension)];

    private readonly LauncherSettings _settings;
    private readonly string _gameRoot;
    private readonly ServerTarget _server;

    public GameLauncher(LauncherSettings settings, string launcherDir, ServerTarget server, string scriptsDir)
    {
        _settings = settings;
        _gameRoot = GameFolder.For(launcherDir);
        _server = server;
        ScriptPath = Path.Combine(scriptsDir, LauncherConfig.LaunchScriptName);
    }

    /// <summary>The exe the script starts, relative to the game root (with a gate, the patched game, not the stub).</summary>
    public string GameExe { get; init; } = ClientRules.GameExe;

    /// <summary>Which client this start is for (1 or 2); the script names it in its messages.</summary>
    public int ClientIndex { get; init; } = 1;

    /// <summary>The bundled launch script, as <see cref="Bundled.ExtractScripts"/> writes it into the scripts folder.</summary>
    public string ScriptPath { get; }

    /// <summary>Windows PowerShell under the system folder, never whatever "powershell" the PATH finds first.</summary>
    public static string PowerShellPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");

    /// <summary>Runs the script's check: the game folder, the game exe and the server's name are all there to start with.</summary>
    public Task<LaunchScriptResult> CheckAsync() => RunAsync("check");

    /// <summary>Runs the script's play: starts the game exe with the settings' resolution; the result carries its process id.</summary>
    public Task<LaunchScriptResult> PlayAsync() => RunAsync("play");

    private async Task<LaunchScriptResult> RunAsync(string mode)
    {
        var start = new ProcessStartInfo
        {
            FileName = PowerShellPath,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in new[]
                 {
                     "-NoProfile", "-ExecutionPolicy", "Bypass", "-File", ScriptPath, "-Mode", mode,
                     "-GameRoot", _gameRoot, "-GameExe", GameExe,
                     "-ResX", _settings.ResX.ToString(), "-ResY", _settings.ResY.ToString(),
                     "-ServerHost", _server.Host, "-ClientIndex", ClientIndex.ToString(),
                 })
            start.ArgumentList.Add(arg);
        try
        {
            using var process = Process.Start(start)!;
            // Both streams are read while the script runs, so a full pipe can never stall it.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            var pid = mode == "play" ? ReportedPid(await output) : null;
            return new LaunchScriptResult(process.ExitCode == 0, process.ExitCode, (await error).Trim(), pid);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            // PowerShell itself could not be started: a failed run like any other, never a crash.
            return new LaunchScriptResult(false, -1, ex.Message);
        }
    }

    /// <summary>The last line of the script's output that is a process id; null when there is none.</summary>
    private static int? ReportedPid(string output) =>
        output.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(line => int.TryParse(line, out var id) && id > 0 ? id : (int?)null)
            .LastOrDefault(id => id is not null);

    /// <summary>The ids of every running game process, whichever client started it.</summary>
    public static List<int> GameProcessIds()
    {
        var ids = new List<int>();
        foreach (var name in GameProcessNames)
        {
            foreach (var process in Process.GetProcessesByName(name))
            {
                using (process)
                    ids.Add(process.Id);
            }
        }
        return ids;
    }

    /// <summary>True while any game process runs.</summary>
    public static bool IsGameRunning() => GameProcessIds().Count > 0;

    /// <summary>
    /// True while the game process <paramref name="pid"/> runs; a reused id now held by another
    /// program does not count. With no id, any game process counts.
    /// </summary>
    public static bool IsGameRunning(int? pid)
    {
        if (pid is not { } id) return IsGameRunning();
        try
        {
            using var process = Process.GetProcessById(id);
            return GameProcessNames.Contains(process.ProcessName, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return false;   // gone
        }
    }

    /// <summary>Ends the game process <paramref name="pid"/>, or with no id every game process; the count that ended.</summary>
    public static int KillGame(int? pid)
    {
        var ended = 0;
        foreach (var id in pid is { } one ? (IsGameRunning(one) ? [one] : []) : GameProcessIds())
        {
            try
            {
                using var process = Process.GetProcessById(id);
                process.Kill();
                ended++;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
            {
                // already gone, or not ours to end
            }
        }
        return ended;
    }
}
