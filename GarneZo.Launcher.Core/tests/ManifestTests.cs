namespace GarneZo.Launcher.Core.Tests;

/// <summary>The manifest's on-disk form and the path rules every manifest path goes through.</summary>
public sealed class ManifestTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void Manifest_saves_and_loads_in_its_signed_form()
    {
        var m = new Manifest { Sequence = 9, Files = { new ManifestEntry("client/MirMobile/a.pak", 3, new string('a', 64)) } };
        var path = _dir.At("out/manifest.json");
        m.Save(path);
        m.Version = "2";
        m.Save(path);

        var json = File.ReadAllText(path);
        Assert.Contains("\"sha256\"", json);
        Assert.DoesNotContain("product", json);
        Assert.DoesNotContain("signed", json, StringComparison.OrdinalIgnoreCase);
        Assert.False(File.Exists(path + ".tmp"));
        var back = Manifest.Load(path);
        Assert.Equal(("2", 9L, 3L, false), (back.Version, back.Sequence, back.TotalBytes, back.Signed));
        Assert.Same(back.Files[0], back.Find("\\CLIENT\\MirMobile\\A.pak"));

        Assert.Empty(Manifest.FromJson("{}").Files);
        Assert.Throws<InvalidDataException>(() => Manifest.FromJson("null"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("../x")]
    [InlineData("a/./b")]
    [InlineData("a//b")]
    public void Combine_refuses_paths_that_leave_the_root_or_have_empty_segments(string rel)
    {
        Assert.Throws<InvalidDataException>(() => PathUtil.Combine(_dir.Root, rel));
    }

    [Fact]
    public void Combine_and_IsUnder_keep_to_the_root()
    {
        Assert.Equal(Path.Combine(_dir.Root, "a", "b.pak"), PathUtil.Combine(_dir.Root, "\\a\\b.pak"));
        Assert.True(PathUtil.IsUnder(_dir.Root, _dir.Root + Path.DirectorySeparatorChar));
        Assert.True(PathUtil.IsUnder(_dir.At("a/b"), _dir.Root));
        Assert.False(PathUtil.IsUnder(_dir.Root + "2", _dir.Root));
        Assert.Equal("a/b.pak", PathUtil.ToRelative(_dir.Root, _dir.At("a/b.pak")));
    }

    [Theory]
    [InlineData(1, 4, 100, 200, 0.5)]
    [InlineData(1, 4, 0, 0, 0.25)]
    [InlineData(0, 0, 0, 0, 0.0)]
    public void Progress_fraction_is_by_bytes_when_known_else_by_files(int files, int filesTotal, long bytes, long bytesTotal, double fraction)
    {
        Assert.Equal(fraction, new OpProgress(files, filesTotal, bytes, bytesTotal, "").Fraction);
    }
}
