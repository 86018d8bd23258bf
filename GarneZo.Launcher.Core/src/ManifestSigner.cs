using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace GarneZo.Launcher.Core;

public sealed class ManifestSignatureException : Exception
{
    public ManifestSignatureException(string message) : base(message) { }
}

/// <summary>The manifest signing lives on the <b>publish side only</b>, the launcher has
/// a verify-only copy in <see cref="ManifestTrust"/>. The signature covers
/// <c>domain || manifest.json bytes</c> (Ed25519, BouncyCastle), sealed in an
/// AQMANIFEST-shaped <c>.signed.json</c>. The key never leaves the signing machine.</summary>
public static class ManifestSigner
{
    public const string SignedFileName = "manifest.signed.json";
    /// <summary>The envelope field value the launcher demands.</summary>
    public const string Algorithm = "Ed25519";
    /// <summary>
    /// This is 16 MiB: 16 × 1024 × 1024 bytes.
    /// </summary>
    public const long MaxEnvelopeBytes = 16777216L;
    /// <summary>Written on its own line inside the key file, readers skip comment lines.</summary>
    private const string KeyFileHeader = "# GarneZo updater signing key (Ed25519 seed, base64). PRIVATE: never commit it, never copy it to the VPS.";

    /// <summary>Domain separation for Ed25519 with the BouncyCastle default context
    /// (empty): the signed message is <c>domain || manifest bytes</c>, never the bare
    /// manifest bytes, so a signature over a bare manifest cannot be replayed as a
    /// manifest.signed.json and vice versa.</summary>
    public static readonly byte[] Domain = "GarneZo updater manifest v1\n"u8.ToArray();

    /// <summary>A manifest sequence (unix seconds) this far AHEAD of the publishing
    /// machine's clock: confirm-and-force instead of silently publishing. Clients accept
    /// a seq only ≥ their last TRUSTED one, so a single typo'd clock like this puts
    /// later releases out of reach of every installed launcher until it catches up.</summary>
    public static readonly TimeSpan MaxSequenceAhead = TimeSpan.FromDays(1);

    public static void CheckSequenceNotInFuture(long sequence, bool force, DateTimeOffset? now = null)
    {
        var unix = (now ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds();
        // With now at 1,700,000,000, sequences up to 1,700,086,400 pass; anything higher needs
        // force.
        if (sequence > unix + (long)MaxSequenceAhead.TotalSeconds && !force)
            throw new InvalidOperationException(
                $"sequence {sequence} is more than a day ahead of now ({unix}): launchers that accept it would refuse " +
                "every later manifest with a lower one (use --force-sequence only if that is really meant)");
    }

    /// <summary>A fresh 32-byte Ed25519 seed.</summary>
    public static byte[] GenerateSeed() =>
        RandomNumberGenerator.GetBytes(32);

    /// <summary>The public half of a seed: the 32 bytes the launcher embeds.</summary>
    public static byte[] PublicKeyOf(byte[] seed) =>
        new Ed25519PrivateKeyParameters(CheckSeed(seed), 0).GeneratePublicKey().GetEncoded();

    /// <summary>8 public-key bytes in lowercase hex: a diagnostic label INSIDE the
    /// envelope, never authority.</summary>
    public static string KeyId(byte[] publicKey) =>
        Convert.ToHexString(SHA256.HashData(publicKey), 0, 8).ToLowerInvariant();

    /// <summary>What the signature commits to: <see cref="Domain"/> then the manifest
    /// bytes verbatim.</summary>
    internal static byte[] Message(byte[] manifestBytes) => [.. Domain, .. manifestBytes];

    /// <summary>An AQMANIFEST-shaped envelope over <paramref name="manifestBytes"/>:
    /// the manifest is carried verbatim (base64 inside the envelope) so the signature
    /// never depends on how a JSON parser would re-encode it.</summary>
    public static byte[] Sign(byte[] manifestBytes, byte[] seed)
    {
        // The seed is read from offset 0. CheckSeed throws for any length other than 32 bytes.
        var key = new Ed25519PrivateKeyParameters(CheckSeed(seed), 0);
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        // The signed message is the Domain prefix followed by the manifest bytes. A verifier must
        // rebuild exactly this concatenation.
        var message = Message(manifestBytes);
        signer.BlockUpdate(message, 0, message.Length);
        var envelope = new JsonObject
        {
            ["format"] = 1,
            ["algorithm"] = Algorithm,
            ["keyId"] = KeyId(key.GeneratePublicKey().GetEncoded()),
            ["manifest"] = Convert.ToBase64String(manifestBytes),
            ["signature"] = Convert.ToBase64String(signer.GenerateSignature()),
        };
        // Indenting changes only the envelope layout. The manifest inside is base64, so its bytes
        // stay as signed.
        return Encoding.UTF8.GetBytes(envelope.ToJsonString(new() { WriteIndented = true }));
    }

    /// <summary>Reads <c>dir/manifest.json</c>, sanity-checks it (sequence, product, no
    /// rollback against an existing envelope), signs it into <c>dir/manifest.signed.json</c>
    /// after verifying the envelope with the launcher's own check, and writes it
    /// atomically. <paramref name="forceSequence"/> only lifts the guard in
    /// <see cref="CheckSequenceNotInFuture"/>.</summary>
    public static Manifest SignFolder(string dir, byte[] seed, bool forceSequence = false)
    {
        // These raw bytes are what gets signed; parsing them serves only the checks below.
        var manifestBytes = File.ReadAllBytes(System.IO.Path.Combine(dir, "manifest.json"));
        var manifest = Manifest.FromJson(Encoding.UTF8.GetString(manifestBytes));
        // Sequence 0 means unknown and is refused; negative values are refused too.
        if (manifest.Sequence <= 0)
            throw new InvalidOperationException("manifest.json has no sequence: rebuild it");
        CheckSequenceNotInFuture(manifest.Sequence, forceSequence);
        // The comparison is ordinal and case-sensitive, and a missing product fails it.
        if (!string.Equals(manifest.Product, UpdaterManifestBuilder.Product, StringComparison.Ordinal))
            throw new InvalidOperationException($"manifest.json is for '{manifest.Product}', not '{UpdaterManifestBuilder.Product}'");
        var envelopeFile = System.IO.Path.Combine(dir, SignedFileName);
        // Rolling the sequence BACK is a hard error: launchers refuse a lower sequence
        // than one they trusted. Re-signing the SAME bytes is allowed.
        if (File.Exists(envelopeFile) && Unverified(File.ReadAllBytes(envelopeFile)) is { } previous)
        {
            // The old envelope is read without checking its signature. One that doesn't parse is
            // skipped and overwritten with no rollback check.
            if (manifest.Sequence < previous.manifest.Sequence)
                throw new InvalidOperationException(
                    $"manifest.json sequence {manifest.Sequence} is older than the signed {previous.manifest.Sequence}: launchers would refuse it");
            // Bytes are compared, not content, so the same manifest with different whitespace
            // counts as other content.
            if (manifest.Sequence == previous.manifest.Sequence &&
                !manifestBytes.AsSpan().SequenceEqual(previous.bytes))
                throw new InvalidOperationException(
                    $"sequence {manifest.Sequence} was already signed for other content: rebuild the manifest");
        }
        // The envelope is written only after the Verify call below returns.
        var envelope = Sign(manifestBytes, seed);
        // Self-check: never publish an envelope this key would refuse.
        var verified = new ManifestTrust([PublicKeyOf(seed)]).Verify(envelope, null);
        AtomicFile.Write(envelopeFile, envelope);
        return verified;
    }

    /// <summary>The signature is NOT checked here: only used to compare against an
    /// envelope about to be overwritten.</summary>
    private static (byte[] bytes, Manifest manifest)? Unverified(byte[] envelope)
    {
        try
        {
            var node = JsonNode.Parse(envelope);
            // A missing or non-string field, bad base64 or bad manifest JSON all land in the catch
            // and yield null.
            var bytes = Convert.FromBase64String(node?["manifest"]?.GetValue<string>() ?? "");
            return (bytes, Manifest.FromJson(Encoding.UTF8.GetString(bytes)));
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or FormatException or InvalidOperationException or InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>Writes a new seed file (CreateNew: an existing key is NEVER overwritten)
    /// and returns its public key.</summary>
    public static byte[] CreateKeyFile(string path)
    {
        // Each call makes a new seed; it is only kept through the file below.
        var seed = GenerateSeed();
        var dir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // CreateNew throws when the file exists, before anything is written, and the new seed is
        // then discarded. UTF-8 without BOM keeps the header line exactly as written.
        using (var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (var sw = new StreamWriter(fs, new UTF8Encoding(false)))
            sw.Write(KeyFileHeader + "\n" + Convert.ToBase64String(seed) + "\n");
        return PublicKeyOf(seed);
    }

    public static byte[] ReadKeyFile(string path)
    {
        // Lines are trimmed, then blank and '#' lines are skipped. Only the first remaining line
        // is read as the key.
        var line = File.ReadAllLines(path).Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0 && !l.StartsWith('#'))
            ?? throw new InvalidDataException(path + ": no key");
        // Bad base64 becomes InvalidDataException; a wrong length throws from CheckSeed with its
        // own message.
        try { return CheckSeed(Convert.FromBase64String(line)); }
        catch (FormatException) { throw new InvalidDataException(path + ": not a signing key"); }
    }

    /// <summary>
    /// Only the length is checked: any 32 bytes are accepted as a seed.
    /// </summary>
    private static byte[] CheckSeed(byte[] seed) =>
        seed.Length == 32 ? seed : throw new InvalidDataException("an Ed25519 private key is 32 bytes");
}
