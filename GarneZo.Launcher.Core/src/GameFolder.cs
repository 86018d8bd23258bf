namespace GarneZo.Launcher.Core;

/// <summary>Where the game lives beside the launcher, and why a folder cannot hold it.</summary>
public static class GameFolder
{
    private const string WemadeRoot = @"C:\Wemade";

    /// <summary>The game root: <see cref="LauncherConfig.DefaultGameFolder"/> beside the launcher.</summary>
    public static string For(string launcherDir) => Path.Combine(launcherDir, LauncherConfig.DefaultGameFolder);

    /// <summary>
    /// True when <paramref name="root"/> is the official client's own install under C:\Wemade, which
    /// the launcher never writes into. Compared as a Windows path on every system.
    /// </summary>
    public static bool IsWemadeInstall(string root)
    {
        var path = (root ?? "").Replace('/', '\\').TrimEnd('\\');
        return path.Equals(WemadeRoot, StringComparison.OrdinalIgnoreCase)
               || path.StartsWith(WemadeRoot + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Why the game cannot live at <paramref name="root"/>: "temp" under the temp folder (an archive
    /// opened without extracting it), "wemade" in the official install; null when the folder is fine.
    /// </summary>
    public static string? Problem(string root)
    {
        if (IsWemadeInstall(root))
            return "wemade";
        return PathUtil.IsUnder(root, Path.GetTempPath()) ? "temp" : null;
    }

    /// <summary>True when a file can be created in <paramref name="dir"/> (made if missing).</summary>
    public static bool CanWrite(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            var probe = Path.Combine(dir, ".write-" + Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(probe, Array.Empty<byte>());
            File.Delete(probe);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
