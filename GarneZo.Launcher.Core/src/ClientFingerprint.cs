using System.IO;

namespace GarneZo.Launcher.Core;

/// <summary>
/// Stock client files found outside the client tree. Three checks make the build independent
/// of where the files sit:
/// <list type="bullet">
/// <item><b>location</b>: nothing inside the client root (through junctions and symlinks);</item>
/// <item><b>name</b>: any client tree file name;</item>
/// <item><b>content</b>: the byte SHA-256 matches a client file, whatever the name.</item>
/// </list>
/// When the root is unavailable every check passes.
/// </summary>
public sealed class ClientFingerprint
{
    readonly string? _root;
    readonly HashSet<string> _names = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Files are grouped by byte length, so a content check hashes only client files of the same
    /// size.
    /// </summary>
    readonly Dictionary<long, List<string>> _bySize = new();
    /// <summary>
    /// Client file hashes are keyed by full path, so each one is hashed at most once per instance
    /// and only when a same-size file asks.
    /// </summary>
    readonly Dictionary<string, string> _hashCache = new(StringComparer.OrdinalIgnoreCase);

    public bool Available => _root is not null;

    /// <summary>Files the fingerprint holds; 0 when the root is unavailable.</summary>
    public int FileCount { get; }

    public ClientFingerprint(string clientRoot)
    {
        // A blank or missing root leaves _root null: Available is false, FileCount is 0 and every
        // check passes.
        if (string.IsNullOrWhiteSpace(clientRoot) || !Directory.Exists(clientRoot)) return;
        _root = Path.GetFullPath(clientRoot);

        // Files matching ClientRules.OwnPak are not fingerprinted, so a copy of one is never
        // refused by name or content.
        foreach (var rel in ManifestBuilder.ListFiles(_root, r => ClientRules.OwnPak.IsMatch(r)))
        {
            var full = PathUtil.Combine(_root, rel);
            // Only the bare file name is kept, case-insensitive, so duplicates in different
            // folders count once.
            _names.Add(Path.GetFileName(full));
            var size = new FileInfo(full).Length;
            if (!_bySize.TryGetValue(size, out var list)) _bySize[size] = list = new List<string>();
            list.Add(full);
            FileCount++;
        }
    }

    /// <summary>True when a client tree file has exactly this name.</summary>
    public bool HasName(string fileName) => _names.Contains(fileName);

    /// <summary>
    /// True when some client tree file has exactly these bytes; the path is reported for the
    /// message. Size first (cheap), then one SHA-256 per candidate file, cached.
    /// </summary>
    public bool HasContent(long size, string sha256, out string? clientPath, CancellationToken ct = default)
    {
        clientPath = null;
        // No client file of this size means no match, without hashing anything.
        if (!_bySize.TryGetValue(size, out var list)) return false;

        foreach (var path in list)
        {
            if (!_hashCache.TryGetValue(path, out var hash))
                _hashCache[path] = hash = FileHasher.Sha256(path, null, ct);
            if (string.Equals(hash, sha256, StringComparison.OrdinalIgnoreCase))
            {
                clientPath = path;
                return true;
            }
        }
        return false;
    }

    /// <summary>True when the path is inside the client root, through links as well.</summary>
    public bool Contains(string path)
    {
        if (_root is null) return false;
        if (PathUtil.IsUnder(path, _root)) return true;
        try
        {
            // Only IOException is caught; the link chain is followed to its final target, and a
            // path that is no link yields null.
            var target = new FileInfo(path).ResolveLinkTarget(true);
            return target is not null && PathUtil.IsUnder(target.FullName, _root);
        }
        catch (IOException) { return false; }
    }

    /// <summary>Why this entry is not a deliverable update file; empty when it is.</summary>
    public List<string> Check(string treePath, string localFile, long size, string sha256, CancellationToken ct = default)
    {
        var reasons = new List<string>();
        var placement = UpdaterPolicy.Classify(treePath, out var reason);
        if (placement is null) reasons.Add(reason!);
        // client tree entries are the stock client's own files: only the path rules apply to them
        if (placement?.Target == UpdateTarget.Client) return reasons;

        // Only the file name is compared, so a launcher or config file sharing any client file's
        // name is refused, whatever its folder.
        var flat = Path.GetFileName(PathUtil.Normalize(treePath));
        if (localFile is not null && Contains(localFile))
            reasons.Add("file comes from the client copy");
        if (HasName(flat))
            reasons.Add("same name as a client file");
        // Entries already refused by path still run these checks, so every reason is reported.
        if (HasContent(size, sha256, out var clientPath, ct))
            reasons.Add("same bytes as client file " + clientPath);
        return reasons;
    }
}
