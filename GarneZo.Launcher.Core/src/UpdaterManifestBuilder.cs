using System.Security.Cryptography;

namespace GarneZo.Launcher.Core;

/// <summary>One refused entry: relative path plus why.</summary>
public sealed record Rejection(string Path, IReadOnlyList<string> Reasons);

/// <summary>
/// Manifest the publisher signs, plus what was left out of it. <see cref="Ok"/> is false
/// whenever anything was refused.
/// </summary>
public sealed class UpdaterBuildResult
{
    public Manifest Manifest { get; init; } = new();
    public List<Rejection> Rejected { get; } = new();
    public bool Ok => Rejected.Count == 0;
}

/// <summary>
/// Walks the update source and decides, for every file, whether it may be delivered:
/// <see cref="UpdaterPolicy"/> by path, <see cref="ClientFingerprint"/> against the stock client.
/// A refused file is never signed into the manifest.
/// </summary>
public static class UpdaterManifestBuilder
{
    public const string ManifestFileName = "manifest.json";
    public const string Product = "GarneZo";

    public const string HashCacheFileName = ".hashcache.json";

    /// <summary>
    /// These names are skipped only at the top of the source folder (see the filter below); a
    /// README.md or manifest.json one folder down is still listed and classified. The builder's own
    /// outputs and temp files are listed so a rerun never picks them up.
    /// </summary>
    static readonly HashSet<string> RootIgnored = new(StringComparer.OrdinalIgnoreCase)
    {
        ManifestFileName,
        "README.md",
        ".gitignore",
        ".gitattributes",
        "web.config",              // local IIS bits for the updater folder
        ".htaccess",                    // unused Apache fallback
        "build_manifest.ps1", HashCacheFileName, HashCacheFileName + ".tmp",
        ManifestFileName + ".tmp", ManifestSigner.SignedFileName, ManifestSigner.SignedFileName + ".tmp",
    };

    public static UpdaterBuildResult Build(
        string sourceDir,
        ClientFingerprint client,
        string version,
        IProgress<OpProgress>? progress = null,
        CancellationToken ct = default,
        HashCache? hashes = null,
        long sequence = 0)
    {
        if (hashes is null) hashes = HashCache.InMemory();
        if (!Directory.Exists(sourceDir)) throw new DirectoryNotFoundException(sourceDir);
        // Checked once for the whole folder; otherwise every launcher and config file would be
        // refused one by one as coming from the client copy.
        if (client.Contains(sourceDir))
            throw new InvalidOperationException($"the source folder {sourceDir} is inside the client copy");

        var files = ManifestBuilder.ListFiles(sourceDir, rel => !rel.Contains('/') && RootIgnored.Contains(rel));

        var result = new UpdaterBuildResult
        {
            Manifest = new Manifest
            {
                Product = Product,
                Version = version,
                CreatedUtc = DateTime.UtcNow,
                Sequence = sequence > 0 ? sequence : DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            },
        };

        for (var i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var rel = files[i];
            progress?.Report(new OpProgress(i, files.Count, 0, 0, rel));

            var local = PathUtil.Combine(sourceDir, rel);
            var size = new FileInfo(local).Length;
            // Every listed file is hashed, refused ones too, so the cache also covers them on the
            // next run.
            var sha = hashes.Sha256(local, null, ct); // hashed once; the client fingerprint reuses it

            var reasons = client.Check(rel, local, size, sha, ct);
            // A refused file carries all its reasons, not just the first one found.
            if (reasons.Count > 0) { result.Rejected.Add(new Rejection(rel, reasons)); continue; }
            result.Manifest.Files.Add(new ManifestEntry(rel, size, sha));
        }
        progress?.Report(new OpProgress(files.Count, files.Count, 0, 0, ""));

        // the CEF helper must be in the tree (as ".blocked"), or every CEF page stays black
        var missingHelper = UpdaterPolicy.MissingCefHelper(files);
        if (missingHelper is not null)
            result.Rejected.Add(new Rejection(UpdaterPolicy.CefHelperEntry, new[] { missingHelper }));

        return result;
    }

    /// <summary>Builds, and writes manifest.json in the source folder when everything passed.</summary>
    /// <remarks>
    /// The hash cache is saved in the finally, whatever happened: the work before a cancel or a
    /// refused entry is exactly the work the next run would otherwise redo.
    /// </remarks>
    public static UpdaterBuildResult BuildAndWrite(
        string sourceDir, ClientFingerprint client, string version, string? outPath = null,
        HashCache? hashes = null, IProgress<OpProgress>? progress = null, long sequence = 0)
    {
        UpdaterBuildResult result;
        // With no hashes given, Build uses an in-memory cache and nothing is saved here.
        try { result = Build(sourceDir, client, version, progress, hashes: hashes, sequence: sequence); }
        finally { hashes?.Save(); }
        // On any refusal nothing is written, and a manifest already at that path stays as it was.
        if (result.Ok)
            result.Manifest.Save(outPath ?? Path.Combine(sourceDir, ManifestFileName));

        return result;
    }
}
