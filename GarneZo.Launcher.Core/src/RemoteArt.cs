using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace GarneZo.Launcher.Core;

/// <summary>
/// Art the launcher shows around its own chrome, fetched from the site under
/// assets/official/. Best effort: the bundled copy is always there to fall back on.
/// </summary>
public static class RemoteArt
{
    /// <summary>under the data dir, so a fetched background survives offline</summary>
    public const string Folder = "art";

    /// <summary>on the site, anchored under its own base path</summary>
    public const string SitePath = "assets/official/";

    /// <summary>
    /// Bounds the fetch, so a server cannot make the launcher take more than this.
    /// </summary>
    public const int MaxBytes = 2 * 1024 * 1024;

    /// <summary>the Updates backdrop</summary>
    public const string UpdatesKeyArt = "keyart/loading-merchant.jpg";

    /// <summary>the Settings backdrop</summary>
    public const string SettingsKeyArt = "keyart/heaventraning-bg-03.jpg";

    /// <summary>a fetched copy younger than this is kept rather than fetched again</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(14);

    /// <summary>the home backdrops, shown in sequence</summary>
    public static readonly string[] HomeKeyArt = ["keyart/loading-008.jpg", "keyart/loading-karma.jpg", "keyart/loading-002.jpg", "keyart/loading-000.jpg", "keyart/loading-blackdragon-dungeon.jpg"];

    /// <summary>
    /// 5 home + 2 backdrops + 8 emblems + 8 portraits = 23 files, each of which must match Allowed
    /// or UriOf drops it.
    /// </summary>
    public static IReadOnlyList<string> Files { get; } = HomeKeyArt
        .Append(UpdatesKeyArt)
        .Append(SettingsKeyArt)
        .Concat(Enumerable.Range(1, 8).Select(i => $"classes/emblem-{i}.png"))
        .Concat(Enumerable.Range(1, 8).Select(i => $"classes/portrait-{i}.png"))
        .ToArray();

    /// <summary>
    /// Only the names the launcher actually uses, under the two folders it uses them from,
    /// so nothing like <c>../</c> gets through.
    /// </summary>
    private static readonly Regex Allowed = new("^(keyart|classes)/[a-z0-9-]+\\.(jpg|png)$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Lowercase letters, digits and hyphens, one folder deep: "Keyart/a.JPG" and "keyart/a/b.jpg"
    /// are both refused.
    /// </summary>
    public static bool IsAllowedPath(string relative) => Allowed.IsMatch(relative);

    public static Uri? UriOf(string siteUrl, string relative)
    {
        if (!IsAllowedPath(relative))
        {
            return null;
        }
        try
        {
            var root = new Uri(siteUrl.EndsWith('/') ? siteUrl : siteUrl + "/", UriKind.Absolute);
            var uri = new Uri(root, SitePath + relative);
            // belt and braces: the picker's own link check, over this root
            return SiteLinks.IsAllowed(uri) ? uri : null;
        }
        catch (UriFormatException)
        {
            return null;
        }
    }

    /// <summary>where a fetched copy of the file lives</summary>
    public static string LocalPath(string dataDir, string relative) =>
        PathUtil.Combine(Path.Combine(dataDir, Folder), relative);

    /// <summary>
    /// Bytes are what the site serves, not what the URL says: a mis-mounted file must not
    /// end up as the image the launcher tries to decode.
    /// </summary>
    public static bool LooksLikeImage(string relative, ReadOnlySpan<byte> bytes) =>
        relative.EndsWith(".jpg", StringComparison.Ordinal)
            ? bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF
            : relative.EndsWith(".png", StringComparison.Ordinal)
                && bytes.Length > 8
                && bytes[..8].SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });

    public static async Task<int> SyncAsync(HttpClient http, string siteUrl, string dataDir, DateTime? nowUtc = null, CancellationToken ct = default)
    {
        // nowUtc lets a caller fix the clock for the freshness check.
        var now = nowUtc ?? DateTime.UtcNow;
        var written = 0;
        foreach (var relative in Files)
        {
            if (ct.IsCancellationRequested)
            {
                // Cancellation stops before the next file and returns the count written so far.
                break;
            }
            string local;
            try
            {
                local = LocalPath(dataDir, relative);
                // fresh enough: not fetched again
                if (File.Exists(local) && now - File.GetLastWriteTimeUtc(local) < MaxAge)
                {
                    continue;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // A failure here skips only this file; the rest of the list still syncs.
                continue;
            }
            if (await FetchAsync(http, siteUrl, relative, local, ct))
            {
                written++;
            }
        }
        return written;
    }

    /// <summary>true when a new copy landed on disk</summary>
    private static async Task<bool> FetchAsync(HttpClient http, string siteUrl, string relative, string local, CancellationToken ct)
    {
        var uri = UriOf(siteUrl, relative);
        if (uri is null)
        {
            return false;
        }
        // The part file sits beside the target, so the final move is a rename within one folder.
        var part = local + ".part";
        try
        {
            // Headers-only completion lets the size checks run before the body is read.
            using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }
            // A missing Content-Length compares false here, leaving the streaming cap below to
            // bound the body.
            if (response.Content.Headers.ContentLength > MaxBytes)
            {
                return false;
            }
            await using var body = await response.Content.ReadAsStreamAsync(ct);
            using var buffer = new MemoryStream();
            var chunk = new byte[64 * 1024];
            int n;
            while ((n = await body.ReadAsync(chunk, ct)) > 0)
            {
                buffer.Write(chunk, 0, n);
                // Checked after every chunk, so at most MaxBytes plus one 64 KiB chunk is ever
                // held.
                if (buffer.Length > MaxBytes)
                {
                    return false;
                }
            }
            var data = buffer.ToArray();
            // The content check runs before anything touches disk, so a rejected body never
            // replaces a good copy.
            if (!LooksLikeImage(relative, data))
            {
                return false;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
            // staged then moved over, so a half download never replaces the last good copy
            await File.WriteAllBytesAsync(part, data, ct);
            File.Move(part, local, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or OperationCanceledException or IOException or UnauthorizedAccessException)
        {
            try
            {
                if (File.Exists(part))
                {
                    File.Delete(part);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // best effort
            }
            return false;
        }
    }
}
