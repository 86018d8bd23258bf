using System.Text;
using System.Text.Json.Nodes;

namespace GarneZo.Launcher.Core.Tests;

/// <summary>
/// The publish side: build the updater manifest from a source folder, keep the signing key in a
/// file, sign the folder, and the launcher-side check of the envelope.
/// </summary>
public sealed class PublisherTests : IDisposable
{
    private const string Helper = "client/" + UpdaterPolicy.CefHelper;
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>The stock client the source folder is checked against.</summary>
    private ClientFingerprint Client()
    {
        _dir.Write("stock/MirMobile/Binaries/Win64/Mir4G.exe", Make.Bytes(100, 1));
        _dir.Write("stock/Engine/Binaries/Win64/GarneZo.Shared.dll", Make.Bytes(101, 2));
        return new ClientFingerprint(_dir.At("stock"));
    }

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    [Fact]
    public void Publish_builds_the_manifest_signs_the_folder_and_the_launcher_accepts_it()
    {
        _dir.Write("src/" + Helper, Make.Bytes(30, 3));
        _dir.Write("src/client/MirMobile/Content/Paks/pakchunk1.pak", Make.Bytes(40, 4));
        _dir.Write("src/launcher/GarneZo.Launcher.exe", Make.Bytes(50, 5));
        _dir.Write("src/config/servers.json", "{}"u8.ToArray());
        _dir.Write("src/README.md", "notes"u8.ToArray());

        var built = UpdaterManifestBuilder.BuildAndWrite(_dir.At("src"), Client(), "1.2", sequence: Now);
        Assert.True(built.Ok);
        var pub = ManifestSigner.CreateKeyFile(_dir.At("keys/signing.key"));
        var signed = ManifestSigner.SignFolder(_dir.At("src"), ManifestSigner.ReadKeyFile(_dir.At("keys/signing.key")));
        Assert.True(signed.Signed);

        var envelope = File.ReadAllBytes(_dir.At("src/" + ManifestSigner.SignedFileName));
        var accepted = new ManifestTrust([pub]).Verify(envelope, null);
        Assert.Equal("1.2", accepted.Version);
        Assert.Equal([Helper, "client/MirMobile/Content/Paks/pakchunk1.pak", "config/servers.json", "launcher/GarneZo.Launcher.exe"],
            accepted.Files.Select(f => f.Path));
        Assert.Equal(Make.Sha(Make.Bytes(50, 5)), accepted.Find("launcher/GarneZo.Launcher.exe")!.Sha256);
    }

    [Fact]
    public void Build_refuses_stock_client_files_and_a_missing_CEF_helper_and_writes_nothing()
    {
        var client = Client();
        _dir.Write("src/launcher/Mir4G.exe", Make.Bytes(100, 1));
        _dir.Write("src/launcher/GarneZo.Shared.dll", Make.Bytes(7, 6));
        _dir.Write("src/config/copy.json", Make.Bytes(101, 2));
        _dir.Write("src/client/MirMobile/Saved/Config/x.ini", Make.Bytes(8, 7));
        _dir.Write("src/launcher/GarneZo.Ok.dll", Make.Bytes(9, 8));

        var result = UpdaterManifestBuilder.BuildAndWrite(_dir.At("src"), client, "1.2");

        Assert.False(result.Ok);
        var reasons = result.Rejected.ToDictionary(r => r.Path, r => string.Join("; ", r.Reasons));
        Assert.Equal(5, reasons.Count);
        Assert.Contains("never delivered", reasons["client/MirMobile/Saved/Config/x.ini"]);
        Assert.Contains("denylist", reasons["launcher/Mir4G.exe"]);
        Assert.Contains("same bytes as client file", reasons["launcher/Mir4G.exe"]);
        Assert.Contains("same name as a client file", reasons["launcher/GarneZo.Shared.dll"]);
        Assert.Contains("same bytes as client file", reasons["config/copy.json"]);
        Assert.Contains("CEF", reasons[UpdaterPolicy.CefHelperEntry]);
        Assert.Equal(["launcher/GarneZo.Ok.dll"], result.Manifest.Files.Select(f => f.Path));
        Assert.False(File.Exists(_dir.At("src/manifest.json")));

        Assert.Throws<InvalidOperationException>(() => UpdaterManifestBuilder.Build(_dir.At("stock/Engine"), client, "1.2"));
    }

    [Fact]
    public void Key_file_is_never_overwritten()
    {
        var path = _dir.At("signing.key");
        var pub = ManifestSigner.CreateKeyFile(path);
        Assert.ThrowsAny<IOException>(() => ManifestSigner.CreateKeyFile(path));
        Assert.Equal(pub, ManifestSigner.PublicKeyOf(ManifestSigner.ReadKeyFile(path)));
    }

    [Theory]
    [InlineData("# only a comment\n\n")]
    [InlineData("# header\nnot base64!\n")]
    [InlineData("AAECAwQFBgcICQoLDA0ODw==")]
    public void Key_file_without_a_usable_seed_is_refused(string text)
    {
        File.WriteAllText(_dir.At("bad.key"), text);
        Assert.Throws<InvalidDataException>(() => ManifestSigner.ReadKeyFile(_dir.At("bad.key")));
    }

    /// <summary>Writes src/manifest.json; <paramref name="signedBefore"/> first signs an older
    /// manifest into the folder.</summary>
    private string Folder(long sequence, string product = "GarneZo", Manifest? signedBefore = null, byte[]? seed = null)
    {
        if (signedBefore is not null)
            _dir.Write("src/" + ManifestSigner.SignedFileName, Make.Envelope(signedBefore, seed!));
        var m = Make.Manifest(sequence, Make.Entry("launcher/GarneZo.A.dll", [1]));
        m.Product = product;
        _dir.Write("src/manifest.json", Encoding.UTF8.GetBytes(m.ToJson()));
        return _dir.At("src");
    }

    [Theory]
    [InlineData("no-sequence", "no sequence")]
    [InlineData("future", "more than a day ahead")]
    [InlineData("product", "not 'GarneZo'")]
    [InlineData("rollback", "older than the signed")]
    [InlineData("resign-other", "already signed for other content")]
    public void SignFolder_refuses_what_launchers_would_refuse_and_keeps_the_old_envelope(string kind, string message)
    {
        var seed = ManifestSigner.GenerateSeed();
        var now = Now;
        var before = Make.Manifest(now - 100, Make.Entry("launcher/GarneZo.B.dll", [2]));
        var dir = kind switch
        {
            "no-sequence" => Folder(0),
            "future" => Folder(now + 2 * 86400),
            "product" => Folder(now, product: "Other"),
            "rollback" => Folder(now - 200, signedBefore: before, seed: seed),
            _ => Folder(now - 100, signedBefore: before, seed: seed),
        };
        var envelope = Path.Combine(dir, ManifestSigner.SignedFileName);
        byte[]? Old() => File.Exists(envelope) ? File.ReadAllBytes(envelope) : null;
        var old = Old();

        var ex = Assert.Throws<InvalidOperationException>(() => ManifestSigner.SignFolder(dir, seed));

        Assert.Contains(message, ex.Message);
        Assert.Equal(old, Old());
    }

    [Fact]
    public void SignFolder_signs_the_same_bytes_again_and_a_future_sequence_only_when_forced()
    {
        var seed = ManifestSigner.GenerateSeed();
        var dir = Folder(Now - 10);
        var first = ManifestSigner.SignFolder(dir, seed);
        Assert.Equal(first.Sequence, ManifestSigner.SignFolder(dir, seed).Sequence);

        dir = Folder(Now + 2 * 86400);
        Assert.True(ManifestSigner.SignFolder(dir, seed, forceSequence: true).Signed);

        var now = DateTimeOffset.FromUnixTimeSeconds(1_700_000_000);
        ManifestSigner.CheckSequenceNotInFuture(1_700_086_400, false, now);
        Assert.Throws<InvalidOperationException>(() => ManifestSigner.CheckSequenceNotInFuture(1_700_086_401, false, now));
    }

    /// <summary>Envelopes the launcher must refuse, each for its own reason.</summary>
    [Theory]
    [InlineData("not-json", "malformed")]
    [InlineData("format", "unknown signed manifest format")]
    [InlineData("algorithm", "unsupported signature algorithm")]
    [InlineData("unsigned", "not signed")]
    [InlineData("unknown-key", "does not trust")]
    [InlineData("base64", "malformed (base64)")]
    [InlineData("tampered", "signature is not valid")]
    [InlineData("no-sequence", "has no sequence")]
    [InlineData("not-a-manifest", "does not parse")]
    public void Verify_refuses_a_bad_envelope(string kind, string message)
    {
        var seed = ManifestSigner.GenerateSeed();
        var trust = new ManifestTrust([ManifestSigner.PublicKeyOf(seed)]);
        var m = Make.Manifest(5);
        JsonObject Env(byte[] envelope) => JsonNode.Parse(envelope)!.AsObject();
        var env = Env(Make.Envelope(m, seed));
        switch (kind)
        {
            case "format": env["format"] = 2; break;
            case "algorithm": env["algorithm"] = "RSA"; break;
            case "unsigned": env.Remove("signature"); break;
            case "unknown-key": env["keyId"] = "0011223344556677"; break;
            case "base64": env["signature"] = "not base64!"; break;
            case "tampered": env["manifest"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(Make.Manifest(6).ToJson())); break;
            case "no-sequence": env = Env(Make.Envelope(Make.Manifest(0), seed)); break;
            case "not-a-manifest": env = Env(ManifestSigner.Sign("null"u8.ToArray(), seed)); break;
        }
        var bytes = kind == "not-json" ? "{\"format\":"u8.ToArray() : Encoding.UTF8.GetBytes(env.ToJsonString());

        var ex = Assert.Throws<ManifestSignatureException>(() => trust.Verify(bytes, null));
        Assert.Contains(message, ex.Message);
    }

    [Fact]
    public void RollbackGuard_only_rises_and_a_damaged_record_refuses_every_manifest()
    {
        var seed = ManifestSigner.GenerateSeed();
        var trust = new ManifestTrust([ManifestSigner.PublicKeyOf(seed)]);
        var guard = new RollbackGuard(_dir.At("data/manifest-sequence.json"));
        Assert.Null(guard.Highest);

        trust.Verify(Make.Envelope(Make.Manifest(50), seed), guard);
        trust.Verify(Make.Envelope(Make.Manifest(50), seed), guard);
        Assert.Throws<ManifestSignatureException>(() => trust.Verify(Make.Envelope(Make.Manifest(49), seed), guard));
        guard.Accept(10);
        Assert.Equal(50, guard.Highest);

        File.WriteAllText(_dir.At("data/manifest-sequence.json"), "{\"sequence\":0}");
        var ex = Assert.Throws<ManifestSignatureException>(() => trust.Verify(Make.Envelope(Make.Manifest(60), seed), guard));
        Assert.Contains("damaged", ex.Message);
    }
}
