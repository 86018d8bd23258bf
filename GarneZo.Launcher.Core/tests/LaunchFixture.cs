using System.Security.Cryptography;
using System.Text;

namespace GarneZo.Launcher.Core.Tests;

/// <summary>A launcher folder in temp (game folder and data folder inside, as the launcher lays them out) and update manifests over it.</summary>
internal sealed class LaunchFixture : IDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "gz-launch-" + Guid.NewGuid().ToString("N"));
    public string Game => GameFolder.For(Root);
    public string Data => Path.Combine(Root, "data");
    public UpdaterPaths Paths => new(Root, Data, Game);

    /// <summary>Writes a file under the game folder; its full path.</summary>
    public string Put(string rel, byte[] bytes)
    {
        var path = PathUtil.Combine(Game, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    public static ManifestEntry Entry(string treePath, byte[] bytes) =>
        new(treePath, bytes.Length, Convert.ToHexStringLower(SHA256.HashData(bytes)));

    /// <summary>A manifest as the updater receives it; signed means through ManifestTrust with a test key.</summary>
    public static Manifest Remote(bool signed, params ManifestEntry[] files)
    {
        var manifest = new Manifest { Product = "GarneZo", Version = "1", Sequence = 1, Files = [.. files] };
        if (!signed) return manifest;
        var seed = ManifestSigner.GenerateSeed();
        return new ManifestTrust([ManifestSigner.PublicKeyOf(seed)])
            .Verify(ManifestSigner.Sign(Encoding.UTF8.GetBytes(manifest.ToJson()), seed), null);
    }

    public Updater NewUpdater(InstalledEquivalence? equivalent = null) =>
        new(new HttpClient(), "https://updates.game-portal.example/", Paths, new ClientFingerprint(Game)) { Equivalent = equivalent };

    public UpdatePlan Plan(Manifest remote, InstalledEquivalence? equivalent = null) => NewUpdater(equivalent).Plan(remote);

    public void Dispose()
    {
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
    }
}
