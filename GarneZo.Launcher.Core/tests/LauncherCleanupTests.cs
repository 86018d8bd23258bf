using System.Reflection;

namespace GarneZo.Launcher.Core.Tests;

public sealed class LauncherCleanupTests : IDisposable
{
    /// <summary>The launcher as a single-file bundle sees itself: an assembly without a file.</summary>
    private sealed class SingleFileAssembly : Assembly
    {
        /// <summary>
        /// A single-file bundle reports its assembly with an empty Location.
        /// </summary>
        public override string Location => "";
        public override AssemblyName GetName(bool copiedName) => new("GarneZo.Launcher");
        public override AssemblyName[] GetReferencedAssemblies() => [new("GarneZo.Launcher.Core")];
    }

    private readonly string _dir = Path.Combine(Path.GetTempPath(), "gz-cleanup-" + Guid.NewGuid().ToString("N"));
    private string Logs => Path.Combine(_dir, "data", "logs");
    private string Exe => Path.Combine(_dir, "GarneZo.Launcher.exe");

    public LauncherCleanupTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    private void Write(params string[] names)
    {
        foreach (var name in names) File.WriteAllText(Path.Combine(_dir, name), name);
    }

    [Fact]
    public void Leftovers_beside_a_single_file_launcher_go_and_the_old_log_moves_to_the_logs()
    {
        string[] leftovers = ["GarneZo.Launcher.dll", "GarneZo.Launcher.pdb", "GarneZo.Launcher.deps.json",
            "GarneZo.Launcher.runtimeconfig.json", "GarneZo.Launcher.Core.dll"];
        string[] others = ["GarneZo.Launcher.exe", "GarneZo.Tools.dll", "readme.txt"];
        Write([.. leftovers, .. others, "launcher.log"]);

        // With no manifest names, only the launcher's own build leftovers go. launcher.log moves
        // into the logs as launcher.old.log and is reported among the removed.
        var removed = LauncherCleanup.RunIfSingleFile(new SingleFileAssembly(), _dir, Logs, null, Exe);

        Assert.Equal(leftovers.Append("launcher.log").Order(), removed.Order());
        Assert.All(others, name => Assert.True(File.Exists(Path.Combine(_dir, name)), name));
        Assert.Equal("launcher.log", File.ReadAllText(Path.Combine(Logs, "launcher.old.log")));
    }

    [Fact]
    public void With_the_manifest_names_undelivered_launcher_files_go_and_delivered_ones_stay()
    {
        // readme.txt is never among the removed here, while GarneZo.Tools.dll goes because this
        // manifest does not deliver it.
        Write("GarneZo.Launcher.exe", "GarneZo.Launcher.Core.dll", "GarneZo.Tools.dll", "readme.txt");
        // Only entries under launcher/ count, reduced to their file names.
        var names = LauncherCleanup.DeliveredLauncherNames(["launcher/GarneZo.Launcher.Core.dll",
            "client/MirMobile/Binaries/Win64/Mir4G.exe", "config/servers.json"]);
        Assert.Equal(["GarneZo.Launcher.Core.dll"], names);

        // The running exe stays though this manifest does not deliver it.
        Assert.Equal(["GarneZo.Tools.dll"], LauncherCleanup.RunIfSingleFile(new SingleFileAssembly(), _dir, Logs, names, Exe));
        // A launcher run from separate files needs them all.
        Assert.Empty(LauncherCleanup.RunIfSingleFile(typeof(LauncherCleanup).Assembly, _dir, Logs, [], Exe));
        // Even with an empty name list, the separate-files run leaves the Core dll in place.
        Assert.True(File.Exists(Path.Combine(_dir, "GarneZo.Launcher.Core.dll")));
    }
}
