using System.Security.Cryptography;
using System.Text;

namespace GarneZo.Launcher.Core.Tests;

/// <summary>
/// The key pak that hands the protocol key to the game. The pinned template is game data this
/// repository does not carry, so the pak is built here from the parts that work without it,
/// and a missing or other template must be reported rather than written.
/// </summary>
public sealed class ProtocolKeyPakTests : IDisposable
{
    private static readonly byte[] Key = Encoding.ASCII.GetBytes("0123456789abcdef");
    private static readonly byte[] Native = Encoding.ASCII.GetBytes("The Four Great H");

    private readonly string _root = Path.Combine(Path.GetTempPath(), "gz-pak-" + Guid.NewGuid().ToString("N"));

    public ProtocolKeyPakTests() => Directory.CreateDirectory(_root);

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>A uexp with the native key in <paramref name="cells"/> cells between filler bytes.</summary>
    private static byte[] Uexp(int cells) =>
        [.. Enumerable.Range(0, cells).SelectMany(i => new byte[] { (byte)i, 0xFF }.Concat(Native)), 0xEE];

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Key_from_the_login_is_not_written_over_a_missing_or_unpinned_template(bool present)
    {
        var template = present ? (new byte[] { 1 }, Uexp(ProtocolKeyPak.CellCount)) : (null!, null!);

        var result = ProtocolKeyPak.TryWrite(_root, Key, () => template);

        Assert.False(result.Written);
        Assert.True(result.TemplateBroken);
        Assert.Equal(present ? "key pak template does not match its pinned sha256" : "key pak template missing from the launcher", result.Error);
        Assert.False(File.Exists(ProtocolKeyPak.PathFor(_root)));
    }

    [Fact]
    public void Bad_key_is_refused_before_the_template_is_read()
    {
        var read = false;

        var result = ProtocolKeyPak.TryWrite(_root, new byte[15], () => { read = true; return (null!, null!); });

        Assert.Equal((false, false), (result.Written, result.TemplateBroken));
        Assert.False(read);
    }

    [Theory]
    [InlineData("0123456789abcde")]
    [InlineData("0123456789abcd\u007f")]
    [InlineData("0123456789abcd\n")]
    public void Unusable_key_never_reaches_the_game(string key)
    {
        Assert.Throws<ArgumentException>(() => ProtocolKeyPak.CheckKey(Encoding.ASCII.GetBytes(key)));
    }

    [Fact]
    public void Key_with_a_space_is_usable()
    {
        ProtocolKeyPak.CheckKey(Encoding.ASCII.GetBytes("0123 456789abcde"));
    }

    [Fact]
    public void Every_cell_gets_the_key_and_nothing_else_changes()
    {
        var uexp = Uexp(ProtocolKeyPak.CellCount);

        var patched = ProtocolKeyPak.PatchUexp(uexp, Key);

        Assert.Equal(uexp.Length, patched.Length);
        Assert.Empty(ProtocolKeyPak.KeyCells(patched));
        Assert.Equal(Encoding.Latin1.GetString(uexp).Replace("The Four Great H", "0123456789abcdef"), Encoding.Latin1.GetString(patched));
        Assert.Equal(ProtocolKeyPak.CellCount, ProtocolKeyPak.KeyCells(uexp).Length);
    }

    [Theory]
    [InlineData(ProtocolKeyPak.CellCount - 1)]
    [InlineData(ProtocolKeyPak.CellCount + 1)]
    public void Template_with_another_cell_count_is_refused(int cells)
    {
        Assert.Throws<InvalidDataException>(() => ProtocolKeyPak.PatchUexp(Uexp(cells), Key));
    }

    [Fact]
    public void Pak_holds_each_entry_under_the_mount_with_offsets_sizes_and_hashes_that_agree()
    {
        byte[] uasset = [1, 2, 3], uexp = [.. Enumerable.Range(0, 300).Select(i => (byte)i)];

        var pak = ProtocolKeyPak.WritePak(ProtocolKeyPak.Mount,
            [(ProtocolKeyPak.AssetRoot + ".uasset", uasset), (ProtocolKeyPak.AssetRoot + ".uexp", uexp)]);

        // Footer: magic, version, index offset, index size, SHA-1 of the index.
        var footer = pak.AsSpan(pak.Length - 44);
        var indexAt = BitConverter.ToInt64(footer[8..]);
        var index = pak.AsSpan((int)indexAt, (int)BitConverter.ToInt64(footer[16..]));
        Assert.Equal((0x5A6F12E1u, 3), (BitConverter.ToUInt32(footer), BitConverter.ToInt32(footer[4..])));
        Assert.Equal(SHA1.HashData(index), footer[24..].ToArray());
        Assert.Equal(pak.Length - 44, indexAt + index.Length);

        var at = 0;
        Assert.Equal(ProtocolKeyPak.Mount, ReadString(index, ref at));
        Assert.Equal(2, BitConverter.ToInt32(index[at..]));
        at += 4;
        foreach (var (path, data) in new[] { (".uasset", uasset), (".uexp", uexp) })
        {
            Assert.Equal(ProtocolKeyPak.AssetRoot + path, ReadString(index, ref at));
            var offset = (int)BitConverter.ToInt64(index[at..]);
            var record = index.Slice(at + 8, 45);
            at += 8 + 45;
            Assert.Equal((long)data.Length, BitConverter.ToInt64(record));
            Assert.Equal((long)data.Length, BitConverter.ToInt64(record[8..]));
            Assert.Equal(0, BitConverter.ToInt32(record[16..]));   // no compression
            Assert.Equal(SHA1.HashData(data), record.Slice(20, 20).ToArray());
            // Not encrypted, no compression blocks.
            Assert.Equal(new byte[5], record[40..].ToArray());
            // The copy of the record ahead of the data carries offset 0, then the data follows.
            Assert.Equal(0, BitConverter.ToInt64(pak.AsSpan(offset)));
            Assert.Equal(record.ToArray(), pak.AsSpan(offset + 8, 45).ToArray());
            Assert.Equal(data, pak.AsSpan(offset + 53, data.Length).ToArray());
        }
        Assert.Equal(index.Length, at);
    }

    private static string ReadString(ReadOnlySpan<byte> b, ref int at)
    {
        var length = BitConverter.ToInt32(b[at..]);
        var text = Encoding.UTF8.GetString(b.Slice(at + 4, length - 1));
        at += 4 + length;
        return text;
    }

    [Fact]
    public void Clear_removes_the_pak_and_a_leftover_temp_and_says_whether_a_pak_was_there()
    {
        var path = ProtocolKeyPak.PathFor(_root);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, [1]);
        File.WriteAllBytes(path + ".m4e.tmp", [1]);

        Assert.True(ProtocolKeyPak.Clear(_root));
        Assert.False(File.Exists(path + ".m4e.tmp"));
        File.WriteAllBytes(path + ".m4e.tmp", [1]);
        Assert.False(ProtocolKeyPak.Clear(_root));
        Assert.False(File.Exists(path + ".m4e.tmp"));
        Assert.Equal(Path.Combine(_root, "MirMobile/Content/Paks/GarneZo_Key_P.pak"), path);
    }
}
