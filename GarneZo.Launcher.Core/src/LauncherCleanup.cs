using System.Reflection;

namespace GarneZo.Launcher.Core;

/// <summary>
/// Removes what an earlier launcher left beside a launcher that now runs as one single-file exe:
/// the dlls, symbols and runtime files that the exe now carries inside itself, and launcher files
/// the signed manifest no longer delivers. An old log is moved into the logs folder, never deleted:
/// it may be the record a player is asked for.
/// </summary>
public static class LauncherCleanup
{
    /// <summary>The file names the manifest delivers into the launcher folder (its <c>launcher/</c> entries).</summary>
    public static List<string> DeliveredLauncherNames(IEnumerable<string> manifestPaths) =>
        manifestPaths.Select(p => UpdaterPolicy.Classify(p, out _))
            .Where(p => p?.Target == UpdateTarget.Launcher)
            .Select(p => p!.RelativePath)
            .ToList();

    /// <summary>
    /// When <paramref name="assembly"/> runs from a single-file bundle (it has no file of its own),
    /// deletes from <paramref name="launcherDir"/> its own and its references' <c>.dll</c>/<c>.pdb</c>
    /// and its <c>.deps.json</c>/<c>.runtimeconfig.json</c>; with <paramref name="manifestNames"/>,
    /// also the launcher files (GarneZo*.exe|dll) the manifest does not deliver. A name the manifest
    /// delivers and the running exe are always kept. Returns the names removed; nothing happens for
    /// a launcher that runs from separate files.
    /// </summary>
    public static List<string> RunIfSingleFile(
        Assembly assembly, string launcherDir, string logsDir, IEnumerable<string>? manifestNames, string? processPath)
    {
        var removed = new List<string>();
        if (!string.IsNullOrEmpty(assembly.Location) || string.IsNullOrEmpty(processPath))
            return removed;

        var keep = new HashSet<string>(manifestNames ?? [], StringComparer.OrdinalIgnoreCase) { Path.GetFileName(processPath) };
        var leftovers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var own = assembly.GetName().Name;
        leftovers.Add(own + ".deps.json");
        leftovers.Add(own + ".runtimeconfig.json");
        foreach (var name in assembly.GetReferencedAssemblies().Select(a => a.Name).Prepend(own))
        {
            leftovers.Add(name + ".dll");
            leftovers.Add(name + ".pdb");
        }
        try
        {
            // Only the manifest can say which launcher files are still wanted, so without it none is touched.
            if (manifestNames is not null)
            {
                foreach (var file in Directory.EnumerateFiles(launcherDir, "GarneZo*"))
                {
                    var name = Path.GetFileName(file);
                    if (UpdaterPolicy.Classify("launcher/" + name, out _) is { Target: UpdateTarget.Launcher })
                        leftovers.Add(name);
                }
            }
            foreach (var name in leftovers.Where(n => !keep.Contains(n)))
            {
                if (FileHasher.TryDelete(Path.Combine(launcherDir, name)))
                    removed.Add(name);
            }

            var oldLog = Path.Combine(launcherDir, LauncherConfig.LogFileName);
            var movedLog = Path.Combine(logsDir, Path.ChangeExtension(LauncherConfig.LogFileName, ".old.log"));
            if (File.Exists(oldLog) && !File.Exists(movedLog))
            {
                Directory.CreateDirectory(logsDir);
                File.Move(oldLog, movedLog);
                removed.Add(LauncherConfig.LogFileName);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Leftovers are harmless: what could not go now is tried again at the next start.
        }
        return removed;
    }
}
