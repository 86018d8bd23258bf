/*
 * Finds official-service host names and public IPv4 literals embedded in client files, in both
 * single-byte ASCII and UTF-16LE form. ScanTree lists the client's files, drops the ones IsExempt
 * rejects, and hands each file's bytes to Scan. Scan searches a case-folded copy for each entry of
 * Domains, extends each match back to the start of its host name, filters allow-lists and
 * company-name strings, then merges in ScanIpv4's results. IPv4 candidates must be well-formed
 * dotted quads outside the ranges in Ipv4NotPublic and must not sit in a context marking them as
 * an OID, version or similar value.
 */
namespace GarneZo.Launcher.Core;

using System.Text;

/// <summary>
/// An official host or public IPv4 literal found in a client file.
/// </summary>
public sealed record OfficialHostHit(string Path, long Offset, bool Utf16, string Host);

public static class OfficialHosts
{
    /// <summary>
    /// A host counts when it equals an entry or ends with "." plus the entry; entries must be
    /// lowercase, because they are searched in ASCII-lowered bytes and compared against lowered
    /// text.
    /// </summary>
    public static readonly string[] Domains =
    {
        "wemade.com", "wemadenext.com", "wemixnetwork.com", "wemixplay.com", "wemix.com",
        "mir4global.com", "mir4.co.kr",
        "firebaseapp.com", "firebaseio.com", "firebase.com",
        "appspot.com", "googleapis.com", "google.com", "googleusercontent.com",
        "gstatic.com", "googleplay.com",
        "facebook.com", "fbcdn.net", "apple.com", "xsolla.com",
        "epicgames.com", "epicgames.net", "unrealengine.com",
        "steamcommunity.com", "steampowered.com",
        "qcloud.com", "globalgme.com", "gmertc.com",
        "geforce.com", "nvidiagrid.net", "nvidia.com", "wellbia.com", "appsflyer.com",
        "kakao.com", "naver.com", "myqcloud.com", "tencentcloudapi.com",
        "tencent-cloud.com", "tencent-cloud.net", "tencent.com",
        "qq.com", "gtimg.com", "gtimg.cn", "gvt1.com", "gvt2.com",
        "googlevideo.com", "youtube.com", "ytimg.com", "ggpht.com",
        "doubleclick.net", "google-analytics.com", "googletagmanager.com",
        "googlesyndication.com", "googleadservices.com", "app-measurement.com",
        "crashlytics.com", "sentry.io", "amplitude.com", "adjust.com", "branch.io",
    };

    /// <summary>Hosts under an official domain that are never reported.</summary>
    public static readonly HashSet<string> AllowedHosts = new(StringComparer.Ordinal)
    {
        "type.googleapis.com",
    };

    /// <summary>(client path, host) pairs that are not reported.</summary>
    public static readonly HashSet<(string Path, string Host)> AllowedFileHosts =
    [
        ("Engine/Content/SlateDebug/Fonts/LastResort.ttf", "fonts.apple.com"),
    ];

    /// <summary>
    /// Parsed once into NotPublicNets when the type initializes, so a malformed entry throws there
    /// rather than during a scan.
    /// </summary>
    public static readonly string[] Ipv4NotPublic =
    {
        "0.0.0.0/8", "10.0.0.0/8", "100.64.0.0/10", "127.0.0.0/8", "169.254.0.0/16",
        "172.16.0.0/12", "192.0.0.0/24", "192.0.2.0/24", "192.88.99.0/24", "192.168.0.0/16",
        "198.18.0.0/15", "198.51.100.0/24", "203.0.113.0/24", "224.0.0.0/4", "240.0.0.0/4",
    };

    private static readonly (uint Net, uint Mask)[] NotPublicNets =
        Ipv4NotPublic.Select(c =>
        {
            var parts = c.Split('/');
            int len = int.Parse(parts[1]);
            // For /12 the mask is 0xFFFFFFFF << 20 = 0xFFF00000; /0 is special-cased because C#
            // masks a uint shift count to five bits, so shifting by 32 would leave all ones.
            uint mask = len == 0 ? 0 : 0xFFFFFFFFu << (32 - len);
            return (ToUInt(parts[0].Split('.').Select(int.Parse).ToArray()) & mask, mask);
        }).ToArray();

    // X.520 attributeTypes (2.5.4.*) and X.509 extensions (2.5.29.*).
    private static readonly string[] OidPrefixes = { "2.5.4.", "2.5.29." };

    private static readonly string[] ExemptSuffixes = { ".pak", ".ucas", ".utoc", ".sig" };

    /// <summary>
    /// Files the scan skips: anything under the CEF directory or with a container or
    /// signature suffix, unless it is one of our own paks.
    /// </summary>
    public static bool IsExempt(string rel)
    {
        // Normalizing first lets the forward-slash CEF prefix and the OwnPak pattern match
        // regardless of the caller's separators.
        rel = PathUtil.Normalize(rel);
        // Checked before the suffix test, so a matching pak is scanned even though it ends in
        // .pak.
        if (ClientRules.OwnPak.IsMatch(rel)) return false;
        return rel.StartsWith("Engine/Binaries/ThirdParty/CEF3/", StringComparison.OrdinalIgnoreCase)
            || ExemptSuffixes.Any(s => rel.EndsWith(s, StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsPublicIpv4(string text)
    {
        var o = text.Split('.');
        if (o.Length != 4) return false;
        if (o.Any(p => p.Length is > 3 or 0 || !p.All(char.IsAsciiDigit) || (p.Length > 1 && p[0] == '0')))
            return false;
        var oct = o.Select(int.Parse).ToArray();
        // A three-digit value such as 256 passes the length filter and is caught here.
        if (oct.Any(b => b > 255)) return false;
        var addr = ToUInt(oct);
        return !NotPublicNets.Any(n => (addr & n.Mask) == n.Net);
    }

    /// <summary>
    /// An octet of 128 or more shifted by 24 sets the int sign bit; the cast to uint keeps the
    /// bits, so 203 becomes 0xCB000000.
    /// </summary>
    private static uint ToUInt(int[] o) => (uint)((o[0] << 24) | (o[1] << 16) | (o[2] << 8) | o[3]);

    // Host-label bytes: [A-Za-z0-9.-].
    private static bool IsHostByte(byte b) => b is (>= 0x30 and <= 0x39) or (>= 0x41 and <= 0x5A)
                                                   or (>= 0x61 and <= 0x7A) or (0x2D or 0x2E);

    /// <summary>
    /// Every official host and public IPv4 literal embedded in data, ASCII and
    /// UTF-16LE, case-insensitive.
    /// </summary>
    public static List<OfficialHostHit> Scan(ReadOnlySpan<byte> data, string rel = "")
    {
        rel = PathUtil.Normalize(rel);
        var hits = new Dictionary<(long Offset, bool Utf16), string>();
        // Only A–Z are folded, in a copy; matching is case-insensitive while the reported host is
        // read from the original bytes and keeps its case. UTF-16 patterns still match because
        // their high bytes are zero.
        var folded = data.ToArray();
        for (int i = 0; i < folded.Length; i++)
            if (folded[i] is >= 0x41 and <= 0x5A) folded[i] += 0x20;
        ReadOnlySpan<byte> low = folded;
        foreach (var utf16 in new[] { false, true })
        {
            int width = utf16 ? 2 : 1;
            foreach (var dom in Domains)
            {
                var pat = utf16 ? Encoding.Unicode.GetBytes(dom) : Encoding.ASCII.GetBytes(dom);
                for (int at = 0; ;)
                {
                    int i = low[at..].IndexOf(pat);
                    if (i < 0) break;
                    i += at;
                    // Advancing one byte past each match finds overlapping hits and UTF-16 text at
                    // odd offsets.
                    at = i + 1;
                    int end = i + pat.Length;
                    // A host character after the match is allowed only as a single trailing dot.
                    if (HostChar(data, end, width))
                    {
                        // "google.com." at the end of a sentence is kept, while "google.community"
                        // or "google.com.x" are skipped.
                        if (!IsChar(data, end, width, (byte)'.')) continue;
                        if (HostChar(data, end + width, width)) continue;
                    }
                    // Walk to the label start: same host-byte set and parity.
                    int start = i;
                    while (HostChar(data, start - width, width)) start -= width;
                    var sb = new StringBuilder((end - start) / width);
                    for (int k = start; k < end; k += width) sb.Append((char)data[k]);
                    var host = sb.ToString();
                    var lower = host.ToLowerInvariant();
                    // Rejects a match that is the tail of a longer label: "notgoogle.com" neither
                    // equals "google.com" nor ends with ".google.com".
                    if (lower != dom && !lower.EndsWith("." + dom, StringComparison.Ordinal))
                        continue;
                    if (AllowedHosts.Contains(lower)) continue;
                    if (AllowedFileHosts.Contains((rel, lower))) continue;
                    // A host that is part of a company-name string is not reported.
                    if (IsCompanyName(data, start, end, width)) continue;
                    // Several domain entries can yield a host at the same start; only the longest
                    // per start and encoding is kept.
                    if (hits.TryGetValue((start, utf16), out var prev) && host.Length <= prev.Length)
                        continue;
                    hits[(start, utf16)] = host;
                }
            }
        }
        // TryAdd keeps a domain hit when an IPv4 literal has the same key.
        foreach (var (ip, utf16, host) in ScanIpv4(data))
            hits.TryAdd((ip, utf16), host);
        // Hits are ordered by offset, with ASCII before UTF-16 at equal offsets.
        return hits
            .OrderBy(kv => kv.Key.Offset).ThenBy(kv => kv.Key.Utf16)
            .Select(kv => new OfficialHostHit(rel, kv.Key.Offset, kv.Key.Utf16, kv.Value))
            .ToList();
    }

    /// <summary>
    /// Every embedded public IPv4 literal, ASCII and UTF-16LE.
    /// </summary>
    public static List<(long Offset, bool Utf16, string Ip)> ScanIpv4(ReadOnlySpan<byte> data)
    {
        var found = new List<(long Offset, bool Utf16, string Ip)>();
        foreach (var utf16 in new[] { false, true })
        {
            int width = utf16 ? 2 : 1;
            // The index steps one byte even in UTF-16 mode, so literals at odd offsets are also
            // tried.
            for (int i = 0; i + width <= data.Length; i++)
            {
                // At a run boundary, start of the outermost dotted-quad candidate.
                if (!IsDigit(data, i, width) || IsDigit(data, i - width, width)
                    || IsChar(data, i - width, width, (byte)'.')) continue;
                int k = i;
                var sb = new StringBuilder(15);
                bool ok = true;
                for (int q = 0; q < 4 && ok; q++)
                {
                    if (q > 0)
                    {
                        if (!IsChar(data, k, width, (byte)'.')) { ok = false; break; }
                        sb.Append('.');
                        k += width;
                    }
                    int n = 0;
                    // Taking the low byte alone is enough because IsDigit has checked that the
                    // UTF-16 high byte is zero.
                    while (IsDigit(data, k, width)) { sb.Append((char)data[k]); k += width; n++; }
                    if (n is 0 or > 3) ok = false;
                }
                // A trailing ".digit" means a longer dotted sequence such as "1.2.3.4.5", which is
                // not an address. A failed candidate does not resume past k, but the following
                // digits are skipped by the run-boundary test.
                if (!ok || (IsChar(data, k, width, (byte)'.') && IsDigit(data, k + width, width))) continue;
                var text = sb.ToString();
                if (IsPublicIpv4(text) && !Ipv4ContextExempt(data, i, width, text))
                    found.Add((i, utf16, text));
                // Resume after the matched literal.
                i = k - 1;
            }
        }
        return found;
    }

    private static bool IsCompanyName(ReadOnlySpan<byte> data, int start, int end, int width)
    {
        // Catches text such as "wemade.com Co., Ltd." following the host.
        if (IsChar(data, end, width, (byte)' ') && IsChar(data, end + width, width, (byte)'C')
            && IsChar(data, end + 2 * width, width, (byte)'o')) return true;
        int n = Math.Max(0, start - 16 * width);
        var window = new List<byte>(data[n..start].ToArray());
        // Removing every zero byte collapses UTF-16 characters and null padding, so a
        // "CompanyName" key separated from its value by terminators still ends the window.
        if (width == 2) window.RemoveAll(b => b == 0);
        if (window.Count < "CompanyName".Length) return false;
        for (int j = 0; j < "CompanyName".Length; j++)
            if (window[window.Count - "CompanyName".Length + j] != (byte)"CompanyName"[j])
                return false;
        return true;
    }

    /// <summary>
    /// Dotted quads that are not addresses: OID prefixes, a length-prefixed value
    /// followed by two zero bytes, a preceding minus sign, or a preceding
    /// <c>version</c> key.
    /// </summary>
    private static bool Ipv4ContextExempt(ReadOnlySpan<byte> data, int start, int width, string text)
    {
        if (OidPrefixes.Any(p => text.StartsWith(p, StringComparison.Ordinal))) return true;
        var afterEnd = start + text.Length;
        // ASCII only: a 01 00 pair and a length byte equal to the text's length before the
        // literal, with two zero bytes after it.
        if (width == 1 && start >= 3 && afterEnd + 2 <= data.Length
            && data[start - 3] == 0x01 && data[start - 2] == 0x00 && data[start - 1] == text.Length
            && data[afterEnd] == 0x00 && data[afterEnd + 1] == 0x00)
            return true;
        int n = Math.Max(0, start - 24 * width);
        var window = new List<byte>(data[n..start].ToArray());
        if (width == 2) window.RemoveAll(b => b == 0);
        if (window.Count > 0 && window[^1] == 0x2D) return true;     // preceded by a minus sign
        int j = window.Count;
        while (j > 0 && window[j - 1] is 0x20 or 0x3A or 0x3D or 0x22 or 0x27) j--;
        if (j < "version".Length) return false;
        for (int k = 0; k < "version".Length; k++)
        {
            byte b = window[j - "version".Length + k];
            if (b is >= 0x41 and <= 0x5A) b += 0x20;
            if (b != (byte)"version"[k]) return false;
        }
        return true;
    }

    /// <summary>
    /// Out-of-range indices give false, so callers can probe start - width or end + width without
    /// their own bounds checks.
    /// </summary>
    private static bool IsDigit(ReadOnlySpan<byte> data, int i, int width)
        => i >= 0 && i + width <= data.Length && data[i] is >= 0x30 and <= 0x39
           && (width == 1 || data[i + 1] == 0);

    private static bool IsChar(ReadOnlySpan<byte> data, int i, int width, byte c)
        => i >= 0 && i + width <= data.Length && data[i] == c && (width == 1 || data[i + 1] == 0);

    private static bool HostChar(ReadOnlySpan<byte> data, int i, int width)
        => i >= 0 && i + width <= data.Length && IsHostByte(data[i]) && (width == 1 || data[i + 1] == 0);

    /// <summary>Files of the built client carrying an official host, exemptions applied.</summary>
    public static List<OfficialHostHit> ScanTree(string clientRoot, Action<string>? log = null)
    {
        var all = new List<OfficialHostHit>();
        // A missing root yields an empty list rather than an error.
        if (!Directory.Exists(clientRoot)) return all;
        foreach (var rel in ManifestBuilder.ListFiles(clientRoot))
        {
            if (IsExempt(rel)) continue;
            // Each file is read whole into memory before scanning.
            var hits = Scan(File.ReadAllBytes(PathUtil.Combine(clientRoot, rel)), rel);
            if (hits.Count > 0) log?.Invoke($"{rel}: {hits.Count} official host(s)");
            all.AddRange(hits);
        }
        return all;
    }
}
