using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarneZo.Launcher.Core;

/// <summary>One file in a manifest. <c>Path</c> is always relative, forward-slashed,
/// ordinal sort.</summary>
public sealed record ManifestEntry(string Path, long Size, string Sha256);

/// <summary>The on-disk description of a client build. The signed updater wraps exactly
/// these bytes.</summary>
public sealed class Manifest
{
    public int Format { get; set; } = 1;
    public string? Product { get; set; }
    public string? Version { get; set; }
    /// <summary>
    /// This default stays only when the JSON has no createdUtc field.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    /// <summary>Seconds since the Unix epoch. 0 = unknown (older build).</summary>
    public long Sequence { get; set; }
    /// <summary>
    /// A manifest without a files field loads with this empty list.
    /// </summary>
    public List<ManifestEntry> Files { get; set; } = [];
    /// <summary>Only set when loading from disk: where the file list lives.</summary>
    public string? SourceRoot { get; set; }
    /// <summary>Only set when this manifest was accepted from a SIGNED envelope
    /// (<see cref="ManifestTrust"/>). UI gating state only.</summary>
    [JsonIgnore]
    public bool Signed { get; internal set; }

    /// <summary>
    /// TotalBytes is not serialized; it sums the entries and is 0 for an empty list.
    /// </summary>
    [JsonIgnore]
    public long TotalBytes => Files.Sum(f => f.Size);

    /// <summary>
    /// These options shape the on-disk bytes, which the signature covers byte for byte. Sha256 is
    /// written as "sha256", and unset Product, Version and SourceRoot are left out.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);
    /// <summary>
    /// A JSON literal null deserializes to null and becomes an InvalidDataException.
    /// </summary>
    public static Manifest FromJson(string json) =>
        JsonSerializer.Deserialize<Manifest>(json, JsonOptions) ?? throw new InvalidDataException("empty manifest");

    public static Manifest Load(string path) => FromJson(File.ReadAllText(path));
    public void Save(string path)
    {
        // GetFullPath turns a bare file name into a path in the current directory, so dir is only
        // empty for a root.
        var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Written to a temp file first, then moved over the target.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, ToJson());
        // The move overwrites any existing target. A failed write leaves the previous file in
        // place, possibly next to a stray .tmp.
        File.Move(tmp, path, true);
    }

    /// <summary>Case-insensitive lookup by relative path.</summary>
    public ManifestEntry? Find(string relPath) =>
        Files.FirstOrDefault(f => string.Equals(f.Path, PathUtil.Normalize(relPath), StringComparison.OrdinalIgnoreCase));
}

/// <summary>Normalized progress snapshot shared by build/verify/repair.</summary>
public readonly record struct OpProgress(int FilesDone, int FilesTotal, long BytesDone, long BytesTotal, string Current)
{
    /// <summary>0..1. Byte fraction when known; otherwise the file-count fraction
    /// (the normalized view the UI shows in both cases).</summary>
    public double Fraction => BytesTotal > 0
        ? Math.Clamp(BytesDone / (double)BytesTotal, 0, 1)
        : FilesTotal > 0 ? FilesDone / (double)FilesTotal : 0;
}

/// <summary>Paths inside manifests are relative with '/' separators; on disk we use the
/// OS separator. <see cref="Combine"/> refuses anything that escapes the root.</summary>
public static class PathUtil
{
    /// <summary>
    /// "\data\a.pak" becomes "data/a.pak". Dot segments are kept here; Combine rejects them.
    /// </summary>
    public static string Normalize(string relPath) => relPath.Replace('\\', '/').TrimStart('/');

    public static string ToRelative(string root, string fullPath) =>
        Normalize(Path.GetRelativePath(root, fullPath));

    public static string Combine(string root, string relPath)
    {
        var rel = Normalize(relPath);
        // This rejects empty and rooted paths, plus any "..", "." or empty segment such as "a//b"
        // or a trailing slash.
        if (rel.Length == 0 || Path.IsPathRooted(rel) || rel.Split('/').Any(p => p is ".." or "." or ""))
            throw new InvalidDataException("unsafe path in manifest: " + relPath);
        // Separators are converted back to the OS form before the join.
        var full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator stops "C:\game" from accepting "C:\game2\x". The comparison
        // ignores case.
        if (!full.StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("path escapes the root: " + relPath);
        return full;
    }

    /// <summary>True when <paramref name="path"/> is inside (or equal to) <paramref name="root"/>.</summary>
    public static bool IsUnder(string path, string root)
    {
        // Both sides end in a separator, so equal paths pass and sibling prefixes fail.
        var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var r = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return full.StartsWith(r, StringComparison.OrdinalIgnoreCase);
    }
}
