namespace GarneZo.Launcher.Core;

/// <summary>A volume an update would run out of room on: what it needs there, what is free, and the difference.</summary>
public sealed record DiskShortfall(string Volume, long Needed, long Available)
{
    public long Missing => Needed - Available;
}

/// <summary>Whether the volumes an update writes to have room for it, asked before any download starts.</summary>
public static class DiskSpace
{
    /// <summary>
    /// The volumes without room for <paramref name="plan"/>'s pending files; empty when it fits.
    /// The files are walked as <see cref="Updater.ApplyAsync"/> installs them, one after the other:
    /// each downloads what it still lacks into the staging folder, then moves into place, and a
    /// replaced file frees its bytes once the new one stands. A volume needs the peak of that walk,
    /// not the sum, so an update that replaces large files in place is not refused for room it never
    /// uses at once.
    /// </summary>
    /// <param name="freeBytes">Free bytes of a volume (its root path); null reads the drive.</param>
    public static List<DiskShortfall> Check(UpdatePlan plan, UpdaterPaths paths, Func<string, long>? freeBytes)
    {
        var used = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var peak = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        void Use(string volume, long bytes)
        {
            used[volume] = used.GetValueOrDefault(volume) + bytes;
            peak[volume] = Math.Max(peak.GetValueOrDefault(volume), used[volume]);
        }

        var staging = Volume(paths.StagingDir);
        foreach (var f in plan.Pending.OrderBy(f => Updater.InstallRank(f.Placement)))
        {
            // A part already on disk is already counted out of the free space.
            Use(staging, Math.Max(0, f.Entry.Size - f.PartBytes));
            // Launcher files go to the stage folder; the running launcher's own files stay until the restart.
            var launcher = f.Placement.Target == UpdateTarget.Launcher;
            var target = Volume(launcher ? paths.LauncherStageDir : f.TargetPath);
            if (!string.Equals(target, staging, StringComparison.OrdinalIgnoreCase))
            {
                // A move across volumes is a copy: the whole file lands there before the part goes.
                Use(target, f.Entry.Size);
                Use(staging, -f.Entry.Size);
            }
            if (!launcher)
                Use(target, -f.ExistingBytes);
        }

        var shortfalls = new List<DiskShortfall>();
        foreach (var (volume, needed) in peak)
        {
            if (needed <= 0 || Free(volume, freeBytes) is not { } available || available >= needed)
                continue;
            shortfalls.Add(new DiskShortfall(volume, needed, available));
        }
        return shortfalls;
    }

    private static string Volume(string path) => Path.GetPathRoot(Path.GetFullPath(path)) ?? path;

    /// <summary>Null when the drive cannot be read: the update then goes ahead rather than being refused blind.</summary>
    private static long? Free(string volume, Func<string, long>? freeBytes)
    {
        if (freeBytes is not null) return freeBytes(volume);
        try
        {
            return new DriveInfo(volume).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}
