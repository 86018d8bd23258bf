using System.Diagnostics;
using System.IO;

namespace GarneZo.Launcher.Core;

/// <summary>
/// The launcher staged its own next build from <c>launcher/...</c>, so launching hands the
/// swap to a PowerShell script, which waits for this process to be gone, copies the staged
/// tree over the launcher folder and starts it again.
/// </summary>
public static class SelfUpdate
{
    /// <summary>
    /// A stage folder that exists but holds no files counts as nothing staged.
    /// </summary>
    public static bool HasStaged(UpdaterPaths paths) =>
        Directory.Exists(paths.LauncherStageDir) && Directory.EnumerateFiles(paths.LauncherStageDir, "*", SearchOption.AllDirectories).Any();

    /// <summary>
    /// Re-hashes everything staged under <c>launcher/</c> against its manifest entry, so a
    /// tampered or corrupt file from a previous run is never handed to the swap script, which
    /// copies unverified. A file that fails, or one that is no longer in the manifest at all
    /// (one removed in a later host version), is deleted; the rest stand. True when the stage
    /// is non-empty afterwards: the caller downloads it again otherwise, instead of starting a
    /// swap that has nothing it can install.
    /// </summary>
    public static bool VerifyStaged(UpdaterPaths paths, Manifest manifest, CancellationToken ct = default)
    {
        if (!Directory.Exists(paths.LauncherStageDir))
        {
            return false;
        }
        // ToList snapshots the listing, since files are deleted inside the loop.
        foreach (var path in Directory.EnumerateFiles(paths.LauncherStageDir, "*", SearchOption.AllDirectories).ToList())
        {
            // With an unsigned manifest no entry is found, so every staged file is deleted and the
            // method returns false.
            var entry = manifest.Signed ? manifest.Find("launcher/" + PathUtil.ToRelative(paths.LauncherStageDir, path)) : null;
            var ok = entry is not null
                && new FileInfo(path).Length == entry.Size
                && FileHasher.Sha256(path, ct: ct) == entry.Sha256;
            if (!ok)
            {
                FileHasher.TryDelete(path);
            }
        }
        return HasStaged(paths);
    }

    /// <summary>Where the script logs a failed copy; beside the staged update so the launcher can tell the player.</summary>
    public static string ErrorLogPath(UpdaterPaths paths) => Path.Combine(paths.UpdatesDir, "apply_launcher_update.log");

    /// <summary>
    /// Waits for the pid, copies the stage over the launcher folder keeping its relative
    /// paths, removes the stage, then starts the new build.
    ///
    /// The copy is not atomic, so when it fails the staged tree is kept and the script leaves
    /// a reason behind in the log, and the launcher is started either way.
    /// </summary>
    public static string BuildScript(UpdaterPaths paths, int pid, string exePath)
    {
        // A quote inside a path is doubled: a'b becomes 'a''b'.
        static string Q(string s) => "'" + s.Replace("'", "''") + "'"; // PowerShell single-quoted string
        // Under ErrorActionPreference Stop, any copy error jumps to the catch; SilentlyContinue
        // keeps an exited pid or the 60 s timeout from throwing; the stage is removed only after a
        // full copy, and finally always restarts the launcher.
        return string.Join("\r\n",
        [
            "$ErrorActionPreference = 'Stop'",
            $"Wait-Process -Id {pid} -Timeout 60 -ErrorAction SilentlyContinue",
            "$stage = " + Q(paths.LauncherStageDir),
            "$dest = " + Q(paths.LauncherDir),
            "$log = " + Q(ErrorLogPath(paths)),
            "$copied = $false",
            "try {",
            "    Get-ChildItem -LiteralPath $stage -Recurse -File | ForEach-Object {",
            "        $rel = $_.FullName.Substring($stage.Length).TrimStart('\\')",
            "        $target = Join-Path $dest $rel",
            "        New-Item -ItemType Directory -Force -Path (Split-Path $target) | Out-Null",
            "        Copy-Item -LiteralPath $_.FullName -Destination $target -Force",
            "    }",
            "    $copied = $true",
            "} catch {",
            "    try { \"$(Get-Date -Format o) $($_.Exception.Message)\" | Out-File -LiteralPath $log -Append -Encoding utf8 } catch { }",
            "} finally {",
            "    if ($copied) { try { Remove-Item -LiteralPath $stage -Recurse -Force } catch { } }",
            "    Start-Process -FilePath " + Q(exePath),
            "}",
            "",
        ]);
    }

    public static void Start(UpdaterPaths paths, string exePath)
    {
        Directory.CreateDirectory(paths.UpdatesDir);
        var script = Path.Combine(paths.UpdatesDir, "apply_launcher_update.ps1");
        // Rewritten on every start, so the script always carries this process's id.
        File.WriteAllText(script, BuildScript(paths, Environment.ProcessId, exePath));
        // The started process is not tracked; the script waits up to 60 s for this pid to exit
        // before copying.
        Process.Start(new ProcessStartInfo
        {
            FileName = GameLauncher.PowerShellPath,
            ArgumentList = { "-NoProfile", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden", "-File", script },
            UseShellExecute = false,
            CreateNoWindow = true,
        });
    }
}
