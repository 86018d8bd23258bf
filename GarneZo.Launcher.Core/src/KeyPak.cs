using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GarneZo.Launcher.Core;

/// <summary>
/// Replaces MadCore's <c>GarneZo_Key_P.pak</c>, the pak that carries the game's protocol
/// key. The pak is built from a bundled template whose key cells are overwritten, so only
/// those bytes change.
/// </summary>
public static class ProtocolKeyPak
{
    /// <summary>
    /// FileName is also the last segment of RelativePath, so renaming it also changes where the pak
    /// is written.
    /// </summary>
    public const string FileName = "GarneZo_Key_P.pak";

    /// <summary>under the client root; matches where MadCore put it</summary>
    public const string RelativePath = "MirMobile/Content/Paks/" + FileName;

    /// <summary>
    /// Written as the pak's mount point; the entry paths below it are AssetRoot plus .uasset or
    /// .uexp.
    /// </summary>
    public const string Mount = "../../../MirMobile/Content/";
    public const string AssetRoot = "Data/Prerequisite/STRING_BUILTIN";

    /// <summary>the key length the template's cells hold</summary>
    public const int KeyLength = 16;

    /// <summary>
    /// The template's uexp must hold the native key exactly this many times; PatchUexp refuses any
    /// other count.
    /// </summary>
    public const int CellCount = 8;

    /// <summary>
    /// Written beside the target and moved over it, so the client never sees
    /// a half-written pak.
    /// </summary>
    private const string TempSuffix = ".m4e.tmp";

    /// <summary>The embedded key bytes the stock pak carries.</summary>
    private static readonly byte[] NativeKey = Encoding.ASCII.GetBytes("The Four Great H");

    /// <summary>sha256 of the template files</summary>
    public const string UassetSha256 = "38ac4276ef42e0992606d69544844417c3c60e68eae49e1675d3c9f30d4d345a";
    /// <summary>
    /// Both pins are lowercase hex, matching what Sha returns; an uppercase pin would never compare
    /// equal.
    /// </summary>
    public const string UexpSha256 = "4c5c47b7859b1bdbf914994a3022fd55d5ed4134d979af4c7eab6150234f4a5d";

    /// <summary>
    /// The template shipped with the launcher, verified against the pinned sha256 on every use.
    /// The copy next to MadCore is never read: MadCore is untrusted.
    /// </summary>
    public static (byte[] uasset, byte[] uexp) BundledTemplate() => (
        Bundled.Bytes("STRING_BUILTIN.uasset"),
        Bundled.Bytes("STRING_BUILTIN.uexp"));

    /// <summary>
    /// The reason the pak cannot be written, if there is one. Missing bytes count as broken:
    /// the launcher ships this template, so a missing one is a damaged install, not normal
    /// state, and the caller must be able to report it.
    /// </summary>
    public static string? TemplateProblem(byte[]? uasset, byte[]? uexp)
    {
        // Null is reported before any hashing, so a missing template never reaches SHA256.
        if (uasset is null || uexp is null) { return "key pak template missing from the launcher"; }
        return Sha(uasset) != UassetSha256 || Sha(uexp) != UexpSha256
            ? "key pak template does not match its pinned sha256"
            : null;
    }

    /// <summary>the bundled template, verified; throws on a bad one (a damaged install)</summary>
    public static (byte[] uasset, byte[] uexp) Template() => Checked(BundledTemplate());

    /// <summary>
    /// Hands back the same arrays it was given; only their hashes are checked, nothing is copied.
    /// </summary>
    private static (byte[] uasset, byte[] uexp) Checked((byte[] uasset, byte[] uexp) template)
    {
        var problem = TemplateProblem(template.uasset, template.uexp);
        return problem is null
            ? (template.uasset, template.uexp)
            : throw new InvalidDataException(problem);
    }

    /// <summary>offsets in the uexp at which the native key occurs</summary>
    public static int[] KeyCells(byte[] uexp)
    {
        var offsets = new List<int>();
        var span = uexp.AsSpan();
        var pos = 0;
        while (true)
        {
            // The match index is relative to the slice that starts at pos, hence pos + index
            // below.
            var index = span[pos..].IndexOf(NativeKey);
            if (index < 0)
            {
                break;
            }
            offsets.Add(pos + index);
            // Advancing one byte past the match start, not past the whole key, also counts
            // overlapping occurrences.
            pos += index + 1;
        }
        return offsets.ToArray();
    }

    /// <summary>
    /// Rejects an unusable key so it never reaches the game. Printable ASCII only.
    /// </summary>
    public static void CheckKey(byte[] key)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (key.Length != KeyLength)
        {
            throw new ArgumentException($"the protocol key must be {KeyLength} bytes", nameof(key));
        }
        // Accepts 32..126 inclusive: a space is allowed, while control bytes and 127 are rejected.
        if (key.Any(b => b is < 32 or > 126))
        {
            throw new ArgumentException("the protocol key must be printable ASCII", nameof(key));
        }
    }

    /// <summary>The host's uexp with the key written over each of its cells, everything else kept.</summary>
    public static byte[] PatchUexp(byte[] uexp, byte[] key)
    {
        CheckKey(key);
        var cells = KeyCells(uexp);
        // The count is checked before cloning, so a template with extra or missing copies is
        // refused rather than half patched.
        if (cells.Length != CellCount)
        {
            throw new InvalidDataException($"expected {CellCount} cells with the native key, found {cells.Length}");
        }
        // The clone leaves the caller's array holding the native key.
        var result = (byte[])uexp.Clone();
        foreach (var offset in cells)
        {
            // The key and NativeKey are both 16 bytes, so each copy replaces exactly one cell and
            // the uexp length is unchanged.
            key.CopyTo(result, offset);
        }
        return result;
    }

    /// <summary>A complete v3 pak carrying the template with the cells set to <paramref name="key"/>.</summary>
    public static byte[] Build(byte[] key) => Build(key, BundledTemplate);

    /// <summary>Shared by <see cref="Build(byte[])"/> and <see cref="TryWrite"/> so only one reads the template.</summary>
    private static byte[] Build(byte[] key, Func<(byte[] uasset, byte[] uexp)> template)
    {
        // The key is checked before the template is read, so a bad key fails as ArgumentException,
        // which TryWrite reports apart from a broken template.
        CheckKey(key);
        var (uasset, uexp) = Checked(template());
        return WritePak(Mount, new[]
        {
            ($"{AssetRoot}.uasset", uasset),
            ($"{AssetRoot}.uexp", PatchUexp(uexp, key)),
        });
    }

    /// <summary>
    /// Writes a version 3 flat pak with no compression and no encryption: each entry stored
    /// uncompressed, then the index under the given mount, then the trailing footer. Pak-index
    /// offsets are absolute, so the index is built once the entry offsets are known.
    /// </summary>
    public static byte[] WritePak(string mount, IReadOnlyList<(string path, byte[] data)> files)
    {
        const uint magic = 0x5A6F12E1;
        using var data = new MemoryStream();
        using var index = new MemoryStream();
        foreach (var (path, bytes) in files)
        {
            // the entry record after its offset; the copy ahead of the data carries offset 0,
            // the index copy the entry's real offset
            var tail = EntryTail(bytes);
            // Entries come first from position 0, so this is the entry's absolute offset in the
            // finished pak.
            var offset = data.Position;
            Write64(data, 0);
            data.Write(tail);
            data.Write(bytes);
            WriteFString(index, path);
            Write64(index, offset);
            index.Write(tail);
        }

        using (var directory = new MemoryStream())
        {
            WriteFString(directory, mount);
            directory.Write(BitConverter.GetBytes(files.Count));
            index.WriteTo(directory);
            var dir = directory.ToArray();
            // The index starts right after the last entry's data; the footer records this offset.
            var dirOffset = data.Position;
            data.Write(dir);
            // Footer order: magic, version, index offset, index length, SHA-1 of the index bytes.
            data.Write(BitConverter.GetBytes(magic));
            data.Write(BitConverter.GetBytes(3)); // version 3
            Write64(data, dirOffset);
            Write64(data, dir.Length);
            data.Write(SHA1.HashData(dir));
            return data.ToArray();
        }
    }

    private static byte[] EntryTail(byte[] data)
    {
        using var tail = new MemoryStream();
        // Stored size, then uncompressed size; they are equal because nothing is compressed.
        Write64(tail, data.Length);
        Write64(tail, data.Length);
        tail.Write(BitConverter.GetBytes(0)); // CompressionMethod: none
        tail.Write(SHA1.HashData(data));
        // Every tail is 8 + 8 + 4 + 20 + 1 + 4 = 45 bytes, whatever the entry.
        tail.WriteByte(0);
        tail.Write(BitConverter.GetBytes(0u));
        return tail.ToArray();
    }

    private static void Write64(Stream s, long v) => s.Write(BitConverter.GetBytes(v));

    private static void WriteFString(Stream s, string text)
    {
        // The length prefix counts UTF-8 bytes plus the NUL, not characters: "Data/x" is written
        // as 7.
        var bytes = Encoding.UTF8.GetBytes(text + '\0');
        s.Write(BitConverter.GetBytes(bytes.Length));
        s.Write(bytes);
    }

    /// <summary>where the pak lives under the client root</summary>
    public static string PathFor(string clientRoot) => PathUtil.Combine(clientRoot, RelativePath);

    /// <summary>Writes the pak for <paramref name="key"/>, replacing the one MadCore installed.</summary>
    public static void Write(string clientRoot, byte[] key) => Write(clientRoot, key, BundledTemplate);

    /// <summary>Shared by <see cref="Write(string, byte[])"/> and <see cref="TryWrite"/>, so the template is read once.</summary>
    private static void Write(string clientRoot, byte[] key, Func<(byte[] uasset, byte[] uexp)> template)
    {
        var data = Build(key, template);
        var path = PathFor(clientRoot);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // a pak that is already correct is left as it is
        if (SameBytes(path, data))
        {
            return;
        }
        // The temp sits in the same folder, so the move below is a rename on one volume.
        var temp = path + TempSuffix;
        File.WriteAllBytes(temp, data);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>true only when the file is readable and holds exactly <paramref name="data"/>; any I/O fault means "rewrite"</summary>
    private static bool SameBytes(string path, byte[] data)
    {
        try
        {
            var info = new FileInfo(path);
            // Length is compared first, so a file of a different size is never read.
            return info.Exists
                && info.Length == data.Length
                && File.ReadAllBytes(path).AsSpan().SequenceEqual(data);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Writes the pak, reporting a missing or damaged template apart from other failures
    /// instead of throwing.
    /// </summary>
    public static KeyPakWrite TryWrite(
        string clientRoot, byte[] key, Func<(byte[] uasset, byte[] uexp)>? template = null)
    {
        try
        {
            Write(clientRoot, key, template ?? BundledTemplate);
            return new(Written: true, TemplateBroken: false, Error: "");
        }
        catch (InvalidDataException e)
        {
            // InvalidDataException comes only from the template check or the cell count, both
            // faults of the template.
            return new(Written: false, TemplateBroken: true, Error: e.Message);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // ArgumentException here covers a key that CheckKey rejected.
            return new(Written: false, TemplateBroken: false, Error: e.Message);
        }
    }

    /// <summary>
    /// Removes the patch, and any half-written temp left by an interrupted write too.
    /// Reports whether the pak was actually removed, so the caller does not announce
    /// a reset that did nothing.
    /// </summary>
    public static bool Clear(string clientRoot)
    {
        try
        {
            var path = PathFor(clientRoot);
            var temp = path + TempSuffix;
            // The temp goes first, so a leftover one is removed even when no pak exists; that case
            // still returns false.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
            if (!File.Exists(path))
            {
                return false;
            }
            File.Delete(path);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Lowercased so it compares equal to the pinned constants.
    /// </summary>
    private static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();
}

/// <summary>
/// What happened to the protocol pak after pointing at a server. <see cref="TemplateBroken"/>
/// is its own flag rather than a substring of <see cref="Error"/>, so "did not write" is
/// never confused with "the bundled template is damaged".
/// </summary>
public sealed record KeyPakWrite(bool Written, bool TemplateBroken, string Error);
