namespace GarneZo.Launcher.Core.Tests;

public sealed class BundledFilesTests : IDisposable
{
    /// <summary>
    /// The folder is never created up front; the loaders create what they need under it.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "gz-bundled-" + Guid.NewGuid().ToString("N"));
    private string Data => Path.Combine(_dir, "data");

    public void Dispose()
    {
        // Only present if a test wrote something into it.
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    [Fact]
    public void The_bundled_files_load_with_the_launchers_own_loaders()
    {
        var server = ServerTarget.From(Assert.Single(ServerList.Load(Data, Bundled.Text(Bundled.ServersJson))));
        Assert.NotEmpty(NewsFeed.Parse(Bundled.Text(Bundled.NewsJson)));
        // As the launcher does before every check and start: extract the scripts, then find the launch script.
        var scripts = Bundled.ExtractScripts(Path.Combine(Data, "scripts"));
        // The script path must point at a file the extraction actually wrote.
        Assert.True(File.Exists(new GameLauncher(new LauncherSettings(), _dir, server, scripts).ScriptPath));
    }

    [Fact]
    public void Client_patch_data_comes_from_the_tree_alone()
    {
        // Nothing is bundled: before the updater fetched the tree's copy, there is no patch data.
        Assert.Null(ClientPatchData.Load(Data, Bundled.Text(Bundled.ClientPatchJson)));
        var tree = Path.Combine(Data, "config", "client-patch.json");
        Directory.CreateDirectory(Path.GetDirectoryName(tree)!);
        // A tree copy with login slots and a gate object loads and keeps its gate.
        File.WriteAllText(tree, $$"""
            {"installedExe": "{{ClientRules.GatedExe}}", "loginSlots": [64], "buildVersion": {"path": "b.ini"}, "gate": {} }
            """);
        var fromTree = ClientPatchData.Load(Data, Bundled.Text(Bundled.ClientPatchJson))!;
        Assert.Equal((ClientRules.GatedExe, true), (fromTree.InstalledExe, fromTree.Gate is not null));

        // This tree copy names another exe, has no login slots and has no gate. It loads as
        // nothing, just like the bundled text.
        File.WriteAllText(tree, """{"installedExe": "x.exe", "loginSlots": [], "buildVersion": {"path": "b.ini"}}""");
        Assert.Null(ClientPatchData.Load(Data, Bundled.Text(Bundled.ClientPatchJson)));
    }
}
