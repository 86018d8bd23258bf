using System.Text;

namespace GarneZo.Launcher.Core.Tests;

/// <summary>
/// The client saves the launcher writes and reads: the account save that carries the TokenID,
/// and the patch info save that records which paks are complete.
/// </summary>
public sealed class AccountSaveTests : IDisposable
{
    /// <summary>
    /// Tokens are hex GUIDs in braces. The unsupported cases below drop the braces or use a non-hex
    /// digit, and the two constants have the same length.
    /// </summary>
    private const string Token = "{0a1b2c3d-0000-1111-2222-333344445555}";
    private const string Token2 = "{ffffffff-eeee-dddd-cccc-bbbbaaaa9999}";

    /// <summary>
    /// Each test gets its own folder, because xUnit builds a new instance per test, so saves never
    /// leak between tests.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "gz-save-" + Guid.NewGuid().ToString("N"));

    public AccountSaveTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    private string Sav(string name = "AccountLocalSave1.sav") => Path.Combine(_dir, name);

    /// <summary>The login record exactly as a fresh save carries it for <paramref name="token"/>.</summary>
    private byte[] LoginRecord(string token)
    {
        // A throwaway file with a random name, so building the expected record never touches the
        // save under test.
        var path = Sav(Guid.NewGuid().ToString("N"));
        Assert.Equal(TokenWrite.Written, AccountSave.TryWrite(path, token));
        var fresh = File.ReadAllBytes(path);
        // The slice starts just past the class name's zero. The 13 bytes cut from the end are
        // "None" as a length-prefixed string (4 + 5) plus the 4 zeros.
        var cls = Encoding.ASCII.GetBytes(AccountSave.ClassName + "\0");
        // A fresh save is the header ending in the class name, the record, "None" and 4 zeros.
        return fresh[(fresh.AsSpan().IndexOf(cls) + cls.Length)..^13];
    }

    [Fact]
    public void Token_is_handed_over_replaced_in_place_and_neutralized_when_the_game_closes()
    {
        // Client 2 gets its own numbered save next to the game's; see the path asserted below.
        var path = AccountSave.PathIn(_dir, 2);

        var first = AccountSave.TryWrite(path, Token);
        // Taken after the first write. Replacing the token and neutralizing must both keep this
        // exact length.
        var size = new FileInfo(path).Length;
        var second = AccountSave.TryWrite(path, Token2);
        var closed = AccountSave.Neutralize(path);

        Assert.Equal(Path.Combine(_dir, "MirMobile/SaveData/Saved/SaveGames/AccountLocalSave2.sav"), path);
        Assert.Equal([TokenWrite.Written, TokenWrite.Written, TokenWrite.Written], [first, second, closed]);
        Assert.Equal(AccountSave.DeadToken, AccountSave.Read(path));
        Assert.Equal(size, new FileInfo(path).Length);
        // The backup is taken once, before the first rewrite, and never refreshed.
        Assert.Equal(Token, AccountSave.Read(path + AccountSave.BackupSuffix));
        // The rewrite goes through this temporary file, which must be gone once the move is done.
        Assert.False(File.Exists(path + ".m4e-tmp"));
    }

    [Fact]
    public void Client_one_uses_the_games_own_save() =>
        Assert.Equal(AccountSave.PathIn(_dir), AccountSave.PathIn(_dir, 1));

    [Fact]
    public void Same_token_again_leaves_the_save_untouched()
    {
        AccountSave.TryWrite(Sav(), Token);

        Assert.Equal(TokenWrite.Written, AccountSave.TryWrite(Sav(), Token));
        // No backup, because an unchanged token means nothing was rewritten.
        Assert.False(File.Exists(Sav() + AccountSave.BackupSuffix));
    }

    [Theory]
    [InlineData("0a1b2c3d-0000-1111-2222-333344445555")]
    [InlineData("{0a1b2c3d-0000-1111-2222-33334444555g}")]
    public void Not_a_token_is_unsupported_and_writes_nothing(string token)
    {
        Assert.Equal(TokenWrite.Unsupported, AccountSave.TryWrite(Sav(), token));
        // Refused before any I/O, so no save is created.
        Assert.False(File.Exists(Sav()));
        Assert.Null(AccountSave.Read(Sav()));
    }

    [Fact]
    public void Save_without_a_login_record_gets_one_after_a_leading_mac_address()
    {
        // The login record must land right after this leading property, not at the end before
        // "None".
        var mac = Gvas.Str("m_MacAddress", "00-11-22");
        var other = Gvas.Str("Other", "x");
        File.WriteAllBytes(Sav(), [.. Gvas.Header(AccountSave.ClassName), .. mac, .. other, .. Gvas.None, 0, 0, 0, 0]);

        Assert.Equal(TokenWrite.Written, AccountSave.TryWrite(Sav(), Token));

        Assert.Equal([.. Gvas.Header(AccountSave.ClassName), .. mac, .. LoginRecord(Token), .. other, .. Gvas.None, 0, 0, 0, 0],
            File.ReadAllBytes(Sav()));
        Assert.True(File.Exists(Sav() + AccountSave.BackupSuffix));
    }

    [Fact]
    public void Doubled_login_records_become_one_where_the_first_stood()
    {
        var other = Gvas.Str("Other", "x");
        File.WriteAllBytes(Sav(),
            [.. Gvas.Header(AccountSave.ClassName), .. LoginRecord(Token), .. other, .. LoginRecord(Token), .. Gvas.None, 0, 0, 0, 0]);

        // Two login records make the token ambiguous, so Read gives nothing.
        Assert.Null(AccountSave.Read(Sav()));
        Assert.Equal(TokenWrite.Written, AccountSave.TryWrite(Sav(), Token2));

        Assert.Equal([.. Gvas.Header(AccountSave.ClassName), .. LoginRecord(Token2), .. other, .. Gvas.None, 0, 0, 0, 0],
            File.ReadAllBytes(Sav()));
    }

    [Theory]
    [InlineData("other class")]
    [InlineData("long tail")]
    [InlineData("truncated")]
    public void Save_of_a_shape_not_accounted_for_is_left_alone(string shape)
    {
        // Three shapes: another save class, 65 bytes after "None" instead of 4 zeros, and a string
        // property cut 3 bytes short.
        byte[] save = shape switch
        {
            "other class" => [.. Gvas.Header("/Script/MirMobile.Other"), .. Gvas.None, 0, 0, 0, 0],
            "long tail" => [.. Gvas.Header(AccountSave.ClassName), .. Gvas.None, .. new byte[65]],
            _ => [.. Gvas.Header(AccountSave.ClassName), .. Gvas.Str("Other", "x")[..^3]],
        };
        File.WriteAllBytes(Sav(), save);

        Assert.Equal(TokenWrite.Unsupported, AccountSave.TryWrite(Sav(), Token));
        // An unsupported save stays byte for byte as it was.
        Assert.Equal(save, File.ReadAllBytes(Sav()));
    }

    [Fact]
    public void Failed_write_leaves_no_temporary_file()
    {
        // A folder where the save should be: the final move cannot replace it.
        Directory.CreateDirectory(Sav());

        Assert.Equal(TokenWrite.Failed, AccountSave.TryWrite(Sav(), Token));
        // Even when the move fails, the temporary file is removed.
        Assert.False(File.Exists(Sav() + ".m4e-tmp"));
    }

    /// <summary>
    /// Builds a patch info save: an array of PatchFileInfo structs, each with a Name and an
    /// optional Size. A null table version leaves out the IntProperty.
    /// </summary>
    private static byte[] PatchSave(int? tableVersion, params (string Name, string? Size)[] paks)
    {
        byte[] elements = [.. paks.SelectMany(p =>
            Gvas.Str("Name", p.Name).Concat(p.Size is null ? [] : Gvas.Str("Size", p.Size)).Concat(Gvas.None))];
        // An empty array holds only its count, with no inner struct tag.
        byte[] value = paks.Length == 0
            ? BitConverter.GetBytes(0)
            : [.. BitConverter.GetBytes(paks.Length),
               .. Gvas.Tag("m_PatchFileInfos", "StructProperty", elements.Length, [.. Gvas.F("PatchFileInfo"), .. new byte[16], 0]),
               .. elements];
        return [.. Gvas.Header(SavePatchInfo.ClassName),
            .. Gvas.Tag("m_PatchFileInfos", "ArrayProperty", value.Length, [.. Gvas.F("StructProperty"), 0]), .. value,
            .. tableVersion is { } v ? [.. Gvas.Tag("m_nDataTableVersion", "IntProperty", 4, 0), .. BitConverter.GetBytes(v)] : Array.Empty<byte>(),
            .. Gvas.None, 0, 0, 0, 0];
    }

    [Fact]
    public void Patch_save_that_records_every_manifest_pak_is_up_to_date()
    {
        // Only .pak files directly under MirMobile/Patches count, as bare names. Backslashes are
        // accepted; subfolders, other extensions and Content/Paks are not.
        var paks = SavePatchInfo.PatchPaks([
            ("MirMobile/Patches/A.pak", 10), (@"MirMobile\Patches\TA_7.pak", 5), ("MirMobile/Patches/sub/B.pak", 3),
            ("MirMobile/Patches/readme.txt", 1), ("MirMobile/Content/Paks/C.pak", 4)]).ToList();
        var delivered = new ManifestEntry("MirMobile/SaveData/Saved/SaveGames/PatchInfos_GlobalBetaBuild.sav", 9999, "00");
        var path = Path.Combine(_dir, "PatchInfos.sav");
        // The recorded name differs only in case and still matches.
        File.WriteAllBytes(path, PatchSave(7, ("a.pak", "10")));
        // The hash delegate never matches the delivered "00", so the record alone makes this one
        // up to date.
        var complete = SavePatchInfo.IsUpToDate(path, delivered, paks, _ => "ff");
        // Recorded size 9 against the manifest's 10 makes the pak incomplete.
        File.WriteAllBytes(path, PatchSave(7, ("A.pak", "9")));
        var halfDone = SavePatchInfo.IsUpToDate(path, delivered, paks, _ => "ff");

        Assert.Equal([("A.pak", 10L), ("TA_7.pak", 5L)], paks);
        Assert.True(complete);
        Assert.False(halfDone);
    }

    [Fact]
    public void Without_a_usable_record_size_and_hash_decide()
    {
        var path = Path.Combine(_dir, "PatchInfos.sav");
        // Ten zero bytes do not parse as a save, so the file's size and hash decide.
        File.WriteAllBytes(path, new byte[10]);
        var paks = new[] { ("A.pak", 10L) };

        // Hashes compare case-insensitively: "AB" matches "ab".
        Assert.True(SavePatchInfo.IsUpToDate(path, new ManifestEntry("p", 10, "AB"), paks, _ => "ab"));
        // With differing hashes, the 10-byte file passes a delivered size of 8 and fails one of
        // 12.
        Assert.True(SavePatchInfo.IsUpToDate(path, new ManifestEntry("p", 8, "AB"), paks, _ => "cd"));
        Assert.False(SavePatchInfo.IsUpToDate(path, new ManifestEntry("p", 12, "AB"), paks, _ => "cd"));
        // A missing file is never up to date, even against size 0.
        Assert.False(SavePatchInfo.IsUpToDate(path + ".missing", new ManifestEntry("p", 0, "AB"), paks, _ => "cd"));
        File.WriteAllBytes(path, PatchSave(null));
        Assert.False(SavePatchInfo.IsUpToDate(path, new ManifestEntry("p", 1, "AB"), [], _ => "cd"));
    }

    [Fact]
    public void Record_holds_what_the_client_wrote_and_misses_wrong_sizes()
    {
        var info = SavePatchInfo.TryParse(PatchSave(7, ("A.pak", "10"), ("B.pak", null), ("TA_6.pak", "1")))!;

        Assert.Equal(7, info.DataTableVersion);
        // Record keys are lower-cased. A pak written without Size records an empty size, which
        // matches no manifest size.
        Assert.Equal("", info.Paks["b.pak"]);
        // A matches at 10. B (empty size), C (not recorded) and TA_6 (1 against 2) are missing.
        // TA_7, absent from the record, is not listed.
        Assert.Equal(["B.pak", "C.pak", "TA_6.pak"],
            info.Missing([("A.pak", 10), ("B.pak", 0), ("C.pak", 1), ("TA_6.pak", 2), ("TA_7.pak", 3)]));
    }

    [Theory]
    [InlineData("other class")]
    [InlineData("no array")]
    [InlineData("nameless pak")]
    [InlineData("truncated")]
    public void Record_of_another_shape_is_rejected(string shape)
    {
        // Another class over a patch body, an empty save, a pak with an empty name, and a save cut
        // 20 bytes short.
        byte[] save = shape switch
        {
            "other class" => [.. Gvas.Header(AccountSave.ClassName), .. PatchSave(1, ("A.pak", "1"))[Gvas.Header(SavePatchInfo.ClassName).Length..]],
            "no array" => [.. Gvas.Header(SavePatchInfo.ClassName), .. Gvas.None, 0, 0, 0, 0],
            "nameless pak" => PatchSave(null, ("", "1")),
            _ => PatchSave(null, ("A.pak", "1"))[..^20],
        };

        Assert.Null(SavePatchInfo.TryParse(save));
    }
}

/// <summary>Writes the few GVAS pieces these saves are made of, the way the game lays them down.</summary>
file static class Gvas
{
    public static byte[] None => F("None");

    /// <summary>
    /// A length-prefixed ASCII string whose count includes the zero: "None" is 5,0,0,0, then
    /// N,o,n,e,0, 9 bytes in all.
    /// </summary>
    public static byte[] F(string s) => [.. BitConverter.GetBytes(s.Length + 1), .. Encoding.ASCII.GetBytes(s + "\0")];

    /// <summary>Name, type, value size, array index, then the type's own header ending in the no-GUID flag.</summary>
    public static byte[] Tag(string name, string type, int size, params byte[] header) =>
        [.. F(name), .. F(type), .. BitConverter.GetBytes(size), 0, 0, 0, 0, .. header];

    /// <summary>
    /// The value size covers the string's 4-byte length, its characters and the zero: "x" gives 6.
    /// </summary>
    public static byte[] Str(string name, string value) => [.. Tag(name, "StrProperty", value.Length + 5, 0), .. F(value)];

    /// <summary>Magic, two versions, the engine version, the branch, a custom-version format and an empty table.</summary>
    public static byte[] Header(string saveClass) =>
        [.. "GVAS"u8, 2, 0, 0, 0, 10, 2, 0, 0, .. new byte[10], .. F("++UE4+Release"), 3, 0, 0, 0, 0, 0, 0, 0, .. F(saveClass)];
}
