using System.Text.Json;

namespace GarneZo.Launcher.Core;

/// <summary>
/// Keeps the highest manifest sequence ever accepted, in the launcher's data.
/// No file = no sequence; an unreadable or damaged file = updates refused.
/// </summary>
public sealed class RollbackGuard
{
    private string _path;
    public RollbackGuard(string path)
    {
        _path = path;
    }

    /// <summary>
    /// The file is read on every access, with no copy kept in memory.
    /// </summary>
    public long? Highest => ReadFile(_path);

    public void Accept(long sequence)
    {
        // The stored value only ever rises. An equal or lower sequence causes no write.
        var highest = Highest;
        if (highest != null && sequence <= highest)
            return;

        try
        {
            // GetFullPath gives a bare file name a real directory. Otherwise GetDirectoryName
            // would return "".
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            AtomicFile.Write(_path, JsonSerializer.SerializeToUtf8Bytes(new { sequence, acceptedUtc = DateTime.UtcNow }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new ManifestSignatureException($"the accepted manifest sequence ({_path}) cannot be saved: {ex.Message}");
        }
    }

    private static long? ReadFile(string path)
    {
        byte[] bytes;
        try { bytes = File.ReadAllBytes(path); }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new ManifestSignatureException($"the accepted manifest sequence ({path}) cannot be read: {ex.Message}");
        }
        try { using var doc = JsonDocument.Parse(bytes);
            // The value must be an object with a positive 64-bit integer "sequence". Everything
            // else falls through to the damaged error.
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("sequence", out var s) &&
                s.ValueKind == JsonValueKind.Number && s.TryGetInt64(out var seq) && seq > 0)
                return seq;
        }
        catch (JsonException) { }
        throw new ManifestSignatureException($"the accepted manifest sequence ({path}) is damaged: updates are refused until it is repaired or deleted");
	}
}

/// <summary>Writes to a temporary file, then replaces the target.</summary>
internal static class AtomicFile
{
    public static void Write(string path, byte[] bytes)
    {
        // The temp file sits beside the target. FileMode.Create overwrites a leftover .tmp.
        var tmp = path + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            fs.Write(bytes);
            // The data reaches the disk before the rename makes it visible.
            fs.Flush(flushToDisk: true);
        }
        File.Move(tmp, path, overwrite: true);
    }
}

/// <summary>
/// Allowed links: https on the default port, without credentials, to the site's domain
/// or one of its subdomains.
/// </summary>
public static class SiteLinks
{
    /// <summary>
    /// IdnHost compares the ASCII form of internationalized hosts. A trailing dot is trimmed. The
    /// leading dot in the suffix rejects hosts like "x" + SiteDomain.
    /// </summary>
    public static bool IsAllowed(Uri? uri) =>
        uri is { IsAbsoluteUri: true }
        && uri.Scheme == Uri.UriSchemeHttps
        && uri.IsDefaultPort
        && uri.UserInfo.Length == 0
        && uri.IdnHost.TrimEnd('.').ToLowerInvariant() is var host
        && (host == LauncherConfig.SiteDomain || host.EndsWith("." + LauncherConfig.SiteDomain, StringComparison.Ordinal));
}
