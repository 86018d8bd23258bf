using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace GarneZo.Launcher.Core;

/// <summary>
/// The `/l/&lt;ticket&gt;` URL prefix the client's ServerInfoURL uses to carry a
/// launcher ticket. It is inserted just before the
/// `/serverinfo/serverinfo.json` path.
/// </summary>
public static class LauncherTicket
{
    public const string Prefix = "/l/";

    public const string IssuePath = "/launcher/ticket";

    /// <summary>
    /// 16 to 128 URL-safe characters, so a ticket never needs escaping inside the URL.
    /// </summary>
    private static readonly Regex TicketRx = new("^[A-Za-z0-9_-]{16,128}$", RegexOptions.CultureInvariant);

    // Only a segment directly ahead of the trailing serverinfo path.
    private static readonly Regex InUrlRx = new(@"/l/[A-Za-z0-9_-]+(?=/serverinfo/serverinfo\.json$)", RegexOptions.CultureInvariant);

    public static bool IsTicket(string? ticket) => ticket is not null && TicketRx.IsMatch(ticket);

    /// <summary>
    /// Strip any /l/&lt;ticket&gt; segment from a ServerInfoURL.
    /// </summary>
    public static string Strip(string url) => InUrlRx.Replace(url, "", 1);

    /// <summary>
    /// A null ticket yields the plain URL.
    /// </summary>
    public static string WithTicket(string url, string? ticket)
    {
        // Stripping first replaces an existing ticket instead of stacking a second segment.
        string bare = Strip(url);
        if (ticket is null)
        {
            return bare;
        }
        if (!IsTicket(ticket))
        {
            throw new ArgumentException("not a launcher ticket", nameof(ticket));
        }
        // Checked only after the null return, so clearing works on a URL of any shape.
        if (!bare.EndsWith("/serverinfo/serverinfo.json", StringComparison.Ordinal))
        {
            throw new InvalidDataException($"ServerInfoURL {bare} does not end in /serverinfo/serverinfo.json");
        }
        return bare[..^"/serverinfo/serverinfo.json".Length] + Prefix + ticket + "/serverinfo/serverinfo.json";
    }

    /// <summary>
    /// The file is read as Latin-1 so every byte round-trips unchanged. A file
    /// that does not hold exactly one ServerInfoURL line is refused rather
    /// than patched.
    /// </summary>
    public static byte[] Apply(byte[] ini, string? ticket) =>
        Encoding.Latin1.GetBytes(ReplaceUrl(Encoding.Latin1.GetString(ini), url => WithTicket(url, ticket)));

    /// <summary>
    /// The ini text with its single ServerInfoURL value replaced by <paramref name="next"/> of it;
    /// the rest of the text stays as it was.
    /// </summary>
    internal static string ReplaceUrl(string text, Func<string, string> next)
    {
        MatchCollection lines = LineRx.Matches(text);
        // Zero or several matches would make the target ambiguous.
        if (lines.Count != 1)
        {
            throw new InvalidDataException("buildversion.ini has no single ServerInfoURL line");
        }
        Match line = lines[0];
        var value = line.Groups[2];
        // The captured value runs to the line end, so trailing blanks are trimmed for the URL and
        // then kept by resuming the copy after the trimmed length. The line break is never
        // captured.
        string url = value.Value.TrimEnd();
        return text[..value.Index] + next(url) + text[(value.Index + url.Length)..];
    }

    /// <summary>
    /// Written through a temporary file and moved into place, so no reader
    /// sees a torn write. An unchanged file is not rewritten.
    /// </summary>
    public static void Write(string iniPath, string? ticket)
    {
        byte[] current = File.ReadAllBytes(iniPath);
        byte[] next = Apply(current, ticket);
        // Skipping an identical rewrite leaves the file's timestamps untouched.
        if (next.AsSpan().SequenceEqual(current))
        {
            return;
        }
        string tmp = iniPath + ".quavetec.tmp";
        File.WriteAllBytes(tmp, next);
        File.Move(tmp, iniPath, overwrite: true);
    }

    /// <summary>
    /// Restore the plain (ticket-free) URL. true = the file was changed.
    /// </summary>
    public static bool Clear(string iniPath)
    {
        try
        {
            if (!File.Exists(iniPath))
            {
                return false;
            }
            byte[] current = File.ReadAllBytes(iniPath);
            // Checked here as well because Write skips an unchanged file without reporting it.
            if (Apply(current, null).AsSpan().SequenceEqual(current))
            {
                return false;
            }
            Write(iniPath, null);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// true when the file carries a ticket and, with the ticket stripped,
    /// matches the manifest entry's size and SHA-256; false otherwise,
    /// including a missing or unreadable file.
    /// </summary>
    public static bool IniMatchesDelivered(string path, ManifestEntry entry)
    {
        try
        {
            var bytes = File.ReadAllBytes(path);
            var current = Apply(bytes, null);
            // A file with no ticket to strip counts as not delivered. The size check avoids
            // hashing a file that cannot match.
            if (current.AsSpan().SequenceEqual(bytes) || current.Length != entry.Size)
            {
                return false;
            }
            // Case is ignored because ToHexString gives uppercase.
            return string.Equals(Convert.ToHexString(SHA256.HashData(current)), entry.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return false;
        }
    }

    // Group 1 is the key and optional opening quote, group 2 the URL value up
    // to a closing quote or the end of the line.
    internal static readonly Regex LineRx = new("(?m)^(\\s*ServerInfoURL\\s*=\\s*\"?)([^\"\\r\\n]*)", RegexOptions.CultureInvariant);
}
