using System.Text;
using System.Text.RegularExpressions;

namespace GarneZo.Launcher.Core;

/// <summary>
/// Writes the account token (<c>TokenID</c>) into the client save
/// (AccountLocalSave1.sav, UE4 SaveGameSystem, GVAS).
/// </summary>
public static class AccountSave
{
    public const string RelativePath = "MirMobile/SaveData/Saved/SaveGames/AccountLocalSave1.sav";
    public const string BackupSuffix = ".m4e-backup";
    public const string DeadToken = "{00000000-0000-0000-0000-000000000000}";
    /// <summary>
    /// 36 GUID characters plus two braces. DeadToken has the same length, so neutralizing is an
    /// in-place write too.
    /// </summary>
    public const int TokenLength = 38;
    public const string ClassName = "/Script/MirMobile.AccountLocalSave";
    private const string LoginInfoName = "AccountLoginInfo";

    /// <summary>
    /// Checks the braces and hex or hyphen characters only; where the hyphens sit is not checked.
    /// </summary>
    private static readonly Regex TokenPattern = new(@"^\{[0-9a-fA-F-]{36}\}$", RegexOptions.CultureInvariant);

    public static string PathIn(string gameRoot) => PathUtil.Combine(gameRoot, RelativePath);

    /// <param name="clientIndex">0 or 1 is the game's own save; two or
    /// more is a separate copy for another client.</param>
    public static string PathIn(string gameRoot, int clientIndex) =>
        clientIndex > 1 && RelativePath.EndsWith("1.sav", StringComparison.Ordinal)
            ? PathUtil.Combine(gameRoot, RelativePath[..^"1.sav".Length] + clientIndex + ".sav")
            : PathIn(gameRoot);

    public static bool IsToken(string? token) =>
        token is not null && token.Length == TokenLength && TokenPattern.IsMatch(token);

    /// <summary>
    /// Writes the token in place: replaces the existing 38 ASCII characters
    /// (same length, offsets untouched). A save without one is rebuilt whole;
    /// a shape we cannot account for is Unsupported — the game then runs the
    /// normal login.
    /// </summary>
    public static TokenWrite TryWrite(string savPath, string token)
    {
        if (!IsToken(token))
        {
            return TokenWrite.Unsupported;
        }

        byte[] data;
        try
        {
            if (!File.Exists(savPath))
            {
                // No save yet: create its directory and write a fresh one.
                var directory = Path.GetDirectoryName(savPath);
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // No backup here, since there is no earlier file to copy.
                return Replace(savPath, Template(token), false);
            }

            data = File.ReadAllBytes(savPath);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return TokenWrite.Failed;
        }

        // -1 also covers several TokenIDs or a malformed value; Rebuild then keeps exactly one
        // login record.
        var offset = FindValue(data);
        if (offset < 0)
        {
            // No TokenID: rebuild the save whole.
            var rebuilt = Rebuild(data, token);
            return rebuilt is null ? TokenWrite.Unsupported : Replace(savPath, rebuilt, true);
        }

        var bytes = Encoding.ASCII.GetBytes(token);
        // The same token is already stored, so nothing is written and neither the backup nor the
        // file changes.
        if (data.AsSpan(offset, TokenLength).SequenceEqual(bytes))
        {
            return TokenWrite.Written;
        }

        // Same length as the old value, so every size field in the save stays valid.
        bytes.CopyTo(data, offset);
        return Replace(savPath, data, true);
    }

    /// <summary>
    /// Writes a temporary file, then replaces the save in one move: neither
    /// the game nor an antivirus scanner ever reads a half-written file. A
    /// failed attempt leaves no temporary file behind.
    /// </summary>
    private static TokenWrite Replace(string savPath, byte[] data, bool backup)
    {
        var temporary = savPath + ".m4e-tmp";
        try
        {
            var backupPath = savPath + BackupSuffix;
            // Created once and never refreshed, so later writes leave the earliest backed-up save
            // intact.
            if (backup && !File.Exists(backupPath))
            {
                File.Copy(savPath, backupPath);
            }

            File.WriteAllBytes(temporary, data);
            File.Move(temporary, savPath, true);
            return TokenWrite.Written;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // Cleanup errors are swallowed; the result is Failed either way.
            try { File.Delete(temporary); } catch (Exception ignored) when (ignored is IOException or UnauthorizedAccessException) { }
            return TokenWrite.Failed;
        }
    }

    /// <summary>When the game closes: the stale token must not be
    /// reused. Failure is non-blocking.</summary>
    public static TokenWrite Neutralize(string savPath) => TryWrite(savPath, DeadToken);

    /// <summary>Token as in the save, or null when the file does not exist /
    /// cannot be decoded.</summary>
    public static string? Read(string savPath)
    {
        try
        {
            var data = File.ReadAllBytes(savPath);
            var offset = FindValue(data);
            return offset < 0 ? null : Encoding.ASCII.GetString(data, offset, TokenLength);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Offset of the 38 characters of the TokenID StrProperty value,
    /// or -1 when the save's shape is unsupported: no TokenID, more than one,
    /// no terminating zero or a value that is not a token.</summary>
    internal static int FindValue(byte[] data)
    {
        Span<byte> span = data;
        var header = span.IndexOf(Header);
        // Searching from header + 1 skips the first match, so a second TokenID header is found and
        // the shape is rejected.
        if (header < 0 || span[(header + 1)..].IndexOf(Header) >= 0)
        {
            return -1;
        }

        var offset = header + Header.Length;
        // Needs the 38 token bytes plus the terminating NUL inside the data.
        if (offset + TokenLength + 1 > data.Length || data[offset + TokenLength] != 0)
        {
            return -1;
        }

        for (var i = 0; i < TokenLength; i++)
        {
            // Only printable ASCII is allowed; control or non-ASCII bytes reject the value before
            // it is decoded.
            if (data[offset + i] is < 32 or > 126)
            {
                return -1;
            }
        }

        return !IsToken(Encoding.ASCII.GetString(data, offset, TokenLength)) ? -1 : offset;
    }

    /// <summary>The AccountLoginInfo record carrying the token.</summary>
    internal static byte[] LoginInfo(string token) =>
        GvasWriter.Struct(
            LoginInfoName,
            "AccountLoginInfo",
            GvasWriter.Str("TokenID", token),
            GvasWriter.Str("BuildName", "GlobalBetaBuild"),
            GvasWriter.Int("ChannelType", 8),
            GvasWriter.Bool("IsSteamLinked", true));

    /// <summary>Fresh save the way the game writes one itself: one AccountLogin-
    /// Info record, the catch-all None terminator and a 4-byte zero.</summary>
    internal static byte[] Template(string token)
    {
        var login = LoginInfo(token);
        var none = GvasWriter.FString("None");
        // The trailing 4 bytes are the zero written at the end of the save.
        var output = new byte[TemplateHeader.Length + login.Length + none.Length + 4];
        Span<byte> target = output;
        TemplateHeader.CopyTo(target);
        var position = TemplateHeader.Length;
        new ReadOnlySpan<byte>(login).CopyTo(target[position..]);
        position += login.Length;
        new ReadOnlySpan<byte>(none).CopyTo(target[position..]);
        position += none.Length;
        output[position++] = 0;
        output[position++] = 0;
        output[position++] = 0;
        output[position] = 0;
        return output;
    }

    /// <summary>
    /// Constructs a fresh save whenever <see cref="FindValue"/> cannot locate a
    /// proper TokenID. The intact records are copied through verbatim and
    /// <c>AccountLoginInfo</c> is (re)inserted ahead of the catch-all None
    /// terminator. A save of another class, with a long tail after its records,
    /// or whose records the codec cannot parse, stays Unsupported and the game
    /// runs its own login.
    /// </summary>
    internal static byte[]? Rebuild(byte[] data, string token)
    {
        try
        {
            var reader = new GvasReader(data);
            if (reader.Header() != ClassName)
            {
                return null;
            }

            // Everything before this offset, header included, is copied through unchanged.
            var recordStart = (int)reader.Pos;
            var records = new List<(string Name, int Start, int End)>();
            while (true)
            {
                var at = (int)reader.Pos;
                var tag = reader.Tag();
                if (tag is null)
                {
                    break;
                }

                reader.Seek(reader.Pos + tag.Size);
                records.Add((tag.Name, at, (int)reader.Pos));
            }

            var tail = data.AsSpan((int)reader.Pos);
            // More than 64 bytes after the records is a shape this code does not account for.
            if (tail.Length > 64)
            {
                return null;
            }

            // Every AccountLoginInfo record is dropped, and one fresh record is inserted where the
            // first one stood.
            var content = records.Where(p => p.Name != LoginInfoName).ToList();
            var insertAt = records.FindIndex(p => p.Name == LoginInfoName);
            if (insertAt < 0)
            {
                // With no login record, it goes after a leading m_MacAddress, or first otherwise.
                insertAt = content.Count > 0 && content[0].Name == "m_MacAddress" ? 1 : 0;
            }
            else
            {
                // This is the position among kept records: [m_MacAddress, AccountLoginInfo, X,
                // AccountLoginInfo] gives content [m_MacAddress, X] and insertAt 1.
                insertAt = records.Take(insertAt).Count(p => p.Name != LoginInfoName);
            }

            var output = new List<byte>(data.Length + 256);
            output.AddRange(data.AsSpan(0, recordStart).ToArray());
            // Runs Count + 1 times so the record can also go after the last kept one.
            for (var index = 0; index <= content.Count; index++)
            {
                if (index == insertAt)
                {
                    output.AddRange(LoginInfo(token));
                }

                if (index < content.Count)
                {
                    output.AddRange(data.AsSpan(content[index].Start, content[index].End - content[index].Start).ToArray());
                }
            }

            output.AddRange(GvasWriter.FString("None"));
            output.AddRange(tail.ToArray());

            var rebuilt = output.ToArray();
            // The result must pass the same check as an in-place write, or the rebuild is
            // rejected.
            return FindValue(rebuilt) < 0 ? null : rebuilt;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static byte[] BuildHeader()
    {
        var b = new List<byte>();
        b.AddRange(BitConverter.GetBytes(8)); // length of "TokenID\0"
        b.AddRange(Encoding.ASCII.GetBytes("TokenID\0"));
        b.AddRange(BitConverter.GetBytes(12));
        b.AddRange(Encoding.ASCII.GetBytes("StrProperty\0"));
        // Property size 43 = 4-byte string length + 39 bytes of token and NUL.
        b.AddRange(BitConverter.GetBytes(43L));
        // One zero byte sits between the size and the value.
        b.Add(0);
        // 39 = 38 token characters + terminating NUL, which is what FindValue checks for.
        b.AddRange(BitConverter.GetBytes(39));
        // followed by FString(38 + NUL); start of the token string
        return [.. b];
    }

    public static readonly byte[] Header = BuildHeader();

    /// <summary>GVAS header of a save written by the game itself, ending in
    /// the save class name.</summary>
    internal static readonly byte[] TemplateHeader = Convert.FromBase64String(
        "R1ZBUwIAAAAKAgAABAAbAAIAAAAAABMAAAArK1VFNCtSZWxlYXNlLTQuMjcAAwAAADYAAABOfOeCpUMjM8UTa7TzDTGXAAAAAO0KMRFhTVUuo5pnrywIocURAAAA83q7JINPRlbCLS8f/5atSQUAAAApI6V2tUUjCUHYrpjYai/PBQAAAAdpvF+uQMhVhPFnjj/x/14BAAAAEuQm+01LFR8KVXKTcC8dlgMAAAD6evX8g0J2UFjmqbkyLaD/RAAAACLVVJy+TyaoRgchlNCCtGErAAAA5DLYsA1PiR+3fs+sokr9NgoAAAAoQ8bhU00sooaObKOMvRdkAAAAADzBXjf7SOQG8IQAtX5xKiYEAAAA7Wiw5OlClPQL2jGiQbtGLigAAAA/dPzPgESwQ98UkZNzIB0XJQAAALVJK7DpRCC7tzIEo2AD5FIDAAAAXBDkpLVJoVnEQMWn7t9+VAAAAADJMcg53EfmWhecRJp8jhw+AAAAADMb8HiYT+rr6oS0uaJaucwOAAAADzgxZuBDTS0nzwmAWqlWaQAAAACfi/gS/Ep1iAzZfKYpvTo4LQAAAEznWnsQTHDSmFdYqVoqIQsNAAAAGGkp191L1h2oZOKdhDjBPAMAAAB4UqHC/krnv/+QF2xV9x1TAQAAANSjrG7BTOxA7YuGt8WPQgkDAAAA3XXlKSdGo+B20hCd6twsIxEAAABdpkOvR0nTf44+c5gFu8HZDwAAAOxsJmuPS8ce2eQLowf8QgkBAAAAYT33DepHP6LpiSe3mklBDAEAAACGGB1ghE9krN7TFqrWx+oNLwAAAGhjCOdYTCNrcBs5hJFeJhYBAAAA1rz/nVgBT0mCEiHiiKiSPAoAAACs0K7yb0H+mn+qZIb81ib6AQAAAAsfTxelRca06C4/sX2R+9AKAAAAg0r5NWxAWOL1CRijfCQQlikAAABuwY+24kIbi1whU7T+RIgFAQAAAAaF4bLCz3NCu/ROpQe6i3UBAAAANon1ZLpCG/2Jcpa6TvrQ1QEAAAAn2A5vlUgJpo2ZkZykDhiQAgAAAOeef3E6SbDpMpGziAeBOBsIAAAAUDJoVK9ImYCWmMiLt/mt+wAAAAAZTQxDcElUcWmbaYflsJDfDwAAAL0y/qoUTJVTJV5qtt3RMhABAAAAjuGvI1hO4UxSwmGNt75TuQsAAADqt2KkOk6Z9B/swZmy4SSCBAAAAL39tS4QTawBj/M2gdqlkzMFAAAATzWdUC9J5vayhUmnHGM8BwAAAABA61ZK3BH1EH4005LnasmyAgAAAABKiteXRljotRmourRGfUgSAAAAhvh5VR9MOpN7CLqDL7lhYwIAAABSvi9hC0BT2pFPDZF8hbGfAQAAADZ6I6TJQerK+Biij/MbaFgEAAAAdT9OgElLiHAGjNak3LZ+PAUAAADyCmj7o0vvWbUZqLo9RMhzAgAAAA63UJkXThq0DfrMu9Z/gVcBAAAAllGWq/wI2EWNIte3nlateAEAAAAjAAAAL1NjcmlwdC9NaXJNb2JpbGUuQWNjb3VudExvY2FsU2F2ZQA=");
}
