/*
 * Checks a signed manifest envelope, a JSON object carrying a format number, algorithm name, key
 * id, base64 manifest and base64 signature. The constructor indexes each trusted Ed25519 public
 * key by ManifestSigner.KeyId, so Verify can pick the key the envelope names. Verify checks size,
 * shape, algorithm, presence of a signature and the key, then the signature over
 * ManifestSigner.Message(payload), and only then parses the payload as a Manifest. With a
 * RollbackGuard, a lower sequence is refused and the accepted one is recorded before the manifest
 * is marked signed.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace GarneZo.Launcher.Core;

/// <summary>
/// Unwraps the signed manifest, refuses what is unreadable, in the wrong format, unsigned, or
/// signed by a key other than those this program trusts, then refuses any return to an
/// older version (rollback), as recorded by <see cref="RollbackGuard"/>.
/// </summary>
public sealed class ManifestTrust
{
    /// <summary>
    /// The 16 MiB cap is checked before any JSON parsing.
    /// </summary>
    private const long MaxEnvelopeBytes = 16 * 1024 * 1024;

    /// <summary>
    /// Ordinal lookup by key id; two keys with the same id leave only the later one.
    /// </summary>
    private readonly Dictionary<string, byte[]> _keys = new(StringComparer.Ordinal);

    public ManifestTrust(IEnumerable<byte[]> publicKeys)
    {
        foreach (var key in publicKeys)
        {
            if (key.Length != Ed25519.PublicKeySize)
                throw new ArgumentException("an Ed25519 public key is 32 bytes");
            _keys[ManifestSigner.KeyId(key)] = key;
        }

        // With no keys every envelope would be untrusted, so construction fails instead.
        if (_keys.Count == 0)
            throw new ArgumentException("no trusted key");
    }

    /// <summary>
    /// Verifies the signed envelope and returns the manifest it holds, marked signed.
    /// If <paramref name="guard"/> is given, a sequence older than the one already accepted is refused.
    /// </summary>
    /// <exception cref="ManifestSignatureException">Envelope refused.</exception>
    public Manifest Verify(byte[] envelope, RollbackGuard? guard)
    {
        if (envelope.Length > MaxEnvelopeBytes)
            throw new ManifestSignatureException($"the signed manifest is too large ({envelope.Length} bytes)");

        string? algorithm, keyId, manifestBase64, signatureBase64;
        try
        {
            if (JsonNode.Parse(envelope) is not JsonObject root)
                throw new ManifestSignatureException("the signed manifest is not a JSON object");
            // A missing format yields null, which is not 1; a non-numeric format throws and is
            // caught below.
            if (root["format"]?.GetValue<int>() != 1)
                throw new ManifestSignatureException("unknown signed manifest format");
            algorithm = root["algorithm"]?.GetValue<string>();
            keyId = root["keyId"]?.GetValue<string>();
            manifestBase64 = root["manifest"]?.GetValue<string>();
            signatureBase64 = root["signature"]?.GetValue<string>();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException or ArgumentException)
        {
            // Parse errors and values of the wrong JSON type both end up here as one refusal.
            throw new ManifestSignatureException($"the signed manifest is malformed ({ex.Message})");
        }

        if (algorithm != ManifestSigner.Algorithm)
            throw new ManifestSignatureException($"unsupported signature algorithm '{algorithm}'");
        if (manifestBase64 == null || signatureBase64 == null)
            throw new ManifestSignatureException("the manifest is not signed");
        // A missing key id and an id not in the trusted set are refused alike.
        if (keyId == null || !_keys.TryGetValue(keyId, out var key))
            throw new ManifestSignatureException($"the manifest is signed with a key this launcher does not trust ({keyId})");

        byte[] payload, signature;
        try
        {
            payload = Convert.FromBase64String(manifestBase64);
            signature = Convert.FromBase64String(signatureBase64);
        }
        catch (FormatException)
        {
            throw new ManifestSignatureException("the signed manifest is malformed (base64)");
        }

        var signer = new Ed25519Signer();
        signer.Init(false, new Ed25519PublicKeyParameters(key, 0));
        // The signature covers ManifestSigner.Message(payload), not the raw payload bytes.
        var message = ManifestSigner.Message(payload);
        signer.BlockUpdate(message, 0, message.Length);
        // A signature of the wrong length is refused before VerifySignature is called.
        if (signature.Length != Ed25519.SignatureSize || !signer.VerifySignature(signature))
            throw new ManifestSignatureException("the manifest signature is not valid");

        Manifest result;
        try
        {
            // The payload is only parsed once its signature has held.
            result = Manifest.FromJson(Encoding.UTF8.GetString(payload));
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or ArgumentException)
        {
            throw new ManifestSignatureException($"the signed manifest does not parse ({ex.Message})");
        }

        // RollbackGuard only stores positive sequences, so zero or negative cannot be compared or
        // recorded.
        if (result.Sequence <= 0)
            throw new ManifestSignatureException("the signed manifest has no sequence");

        if (guard != null)
        {
            // An equal sequence passes: with highest 7, sequence 7 is accepted again while 6 is
            // refused.
            if (guard.Highest is long highest && result.Sequence < highest)
                throw new ManifestSignatureException($"the manifest (sequence {result.Sequence}) is older than one already accepted ({highest}): refused as a rollback");
            // Accept writes only a higher sequence and throws if it cannot save, so the manifest
            // is not returned.
            guard.Accept(result.Sequence);
        }

        // Set last, so only an envelope that passed every check comes back marked signed.
        result.Signed = true;
        return result;
    }

    /// <summary>Ed25519 public keys (base64) that this program trusts.</summary>
    public static readonly IReadOnlyList<string> PinnedPublicKeys =
    [
        "skpFF0u8OLNIbrNJjmQWGVhwr5k4gxm5uZZK/eI7IcU=",
    ];

    /// <summary>A verifier built on <see cref="PinnedPublicKeys"/>.</summary>
    public static ManifestTrust Pinned { get; } = new(PinnedPublicKeys.Select(Convert.FromBase64String));
}
