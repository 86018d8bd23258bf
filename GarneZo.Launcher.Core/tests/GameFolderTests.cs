namespace GarneZo.Launcher.Core.Tests;

public sealed class GameFolderTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "gz-folder-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    [Fact]
    public void Problem_names_a_temp_folder_and_the_official_install_and_passes_any_other()
    {
        // A folder under the temp path is reported as "temp".
        Assert.Equal("temp", GameFolder.Problem(GameFolder.For(_dir)));
        // The official install check ignores case, separator style and a trailing separator. A
        // folder whose name only starts the same way is not the install.
        Assert.Equal("wemade", GameFolder.Problem(@"C:\Wemade\MIR4"));
        Assert.Equal("wemade", GameFolder.Problem("c:/wemade/"));
        // A folder at the root of the temp drive is not under the temp path, so it passes.
        Assert.Null(GameFolder.Problem(GameFolder.For(Path.Combine(Path.GetPathRoot(Path.GetTempPath())!, "GarneZo"))));
        Assert.False(GameFolder.IsWemadeInstall(@"C:\WemadeGames\GarneZo"));
    }

    [Fact]
    public void CanWrite_makes_the_folder_leaves_nothing_behind_and_refuses_one_that_cannot_be()
    {
        var game = Path.Combine(_dir, "Game");
        // CanWrite creates a missing folder and removes its own probe, leaving the folder empty.
        Assert.True(GameFolder.CanWrite(game));
        Assert.Empty(Directory.EnumerateFileSystemEntries(game));

        File.WriteAllText(Path.Combine(_dir, "file"), "");
        // A path below a regular file cannot be created, which gives false rather than an
        // exception.
        Assert.False(GameFolder.CanWrite(Path.Combine(_dir, "file", "Game")));
    }
}
