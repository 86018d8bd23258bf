namespace GarneZo.Launcher.Core;

public static class ManifestBuilder
{
    /// <summary>Relative, normalized, ordinal-sorted file list (size + hash math goes through here).</summary>
    public static List<string> ListFiles(string root, Func<string, bool>? exclude = null)
    {
        // Replacing the default skip list means hidden and system files are listed. Linked files
        // and directories are skipped, and an unreadable directory throws instead of dropping
        // files.
        var opts = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = false };
        return Directory.EnumerateFiles(root, "*", opts)
            .Select(f => PathUtil.ToRelative(root, f))
            .Where(r => exclude is null || !exclude(r))
            .OrderBy(r => r, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Builds a manifest by Sha256-hashing every file under <paramref name="root"/>.
    /// Progress is reported before each file, with the bytes of the files finished so far.</summary>
    public static Manifest Build(string root, Func<string, bool>? exclude = null, IProgress<OpProgress>? progress = null, CancellationToken ct = default)
    {
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException(root);
        var rels = ListFiles(root, exclude);
        // All sizes are read up front for the byte total. A file that changes before hashing keeps
        // the size read here.
        var sizes = rels.Select(f => new FileInfo(PathUtil.Combine(root, f)).Length).ToList();
        var bytesTotal = sizes.Sum();
        long bytesDone = 0;
        var manifest = new Manifest { CreatedUtc = DateTime.UtcNow };
        for (var i = 0; i < rels.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            // This is reported before hashing file i, so i files are done at this point.
            progress?.Report(new OpProgress(i, rels.Count, bytesDone, bytesTotal, rels[i]));
            var hash = FileHasher.Sha256(PathUtil.Combine(root, rels[i]), null, ct);
            bytesDone += sizes[i];
            manifest.Files.Add(new ManifestEntry(rels[i], sizes[i], hash));
        }
        // The final report shows 100% with no current file.
        progress?.Report(new OpProgress(rels.Count, rels.Count, bytesTotal, bytesTotal, ""));
        return manifest;
    }
}
