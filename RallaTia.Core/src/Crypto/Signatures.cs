using System.Security.Cryptography;
using System.Text.Json;

namespace RallaTia.Core.Crypto;

/// <summary>
/// Signed envelope: the payload is the exact JSON text; signatures cover the
/// raw payload bytes (base64) with ECDSA P-256 / SHA-256.
/// </summary>
public sealed class SignedEnvelope
{
    /// <summary>
    /// Base64 of the exact signed bytes. Verification runs over these bytes, never over
    /// re-serialized JSON.
    /// </summary>
    public string Payload { get; set; } = "";
    public string Sig { get; set; } = "";
    public string Kid { get; set; } = "";

    /// <summary>Raw bytes of the payload as signed (no re-encoding allowed).</summary>
    public byte[] PayloadBytes() => Convert.FromBase64String(Payload);

    /// <summary>
    /// This only decodes and deserializes. It does not check the signature.
    /// </summary>
    public T? Open<T>() => JsonSerializer.Deserialize<T>(PayloadBytes(), Json.Options);

    public static SignedEnvelope Create(byte[] payload, ECDsa privateKey, string kid)
    {
        return new SignedEnvelope
        {
            Payload = Convert.ToBase64String(payload),
            Sig = Convert.ToBase64String(privateKey.SignData(payload, HashAlgorithmName.SHA256,
                DSASignatureFormat.Rfc3279DerSequence)),
            Kid = kid
        };
    }

    public static SignedEnvelope Create(string payloadJson, ECDsa privateKey, string kid) =>
        Create(System.Text.Encoding.UTF8.GetBytes(payloadJson), privateKey, kid);
}

public static class Signatures
{
    /// <summary>Verify an envelope against a pinned public key (SubjectPublicKeyInfo, base64).</summary>
    public static bool Verify(SignedEnvelope env, string publicKeySpkiBase64)
    {
        // An empty key means every envelope is rejected.
        if (string.IsNullOrWhiteSpace(publicKeySpkiBase64)) return false;
        try
        {
            // Bad base64, an unparsable key or a malformed signature all return false instead of
            // throwing.
            using var ecd = ECDsa.Create();
            ecd.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpkiBase64), out _);
            return ecd.VerifyData(env.PayloadBytes(), Convert.FromBase64String(env.Sig),
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch { return false; }
    }

    /// <summary>Verify a raw file (catalog) given its detached signature.</summary>
    public static bool VerifyFile(byte[] content, string sigBase64, string publicKeySpkiBase64)
        => Verify(new SignedEnvelope { Payload = Convert.ToBase64String(content), Sig = sigBase64 }, publicKeySpkiBase64);

    /// <summary>
    /// Lower-case hex, 64 characters, matching the stored hashes it is compared with.
    /// </summary>
    public static string Sha256Hex(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>
    /// Hashes from the stream's current position to its end.
    /// </summary>
    public static string Sha256Hex(Stream s) => Convert.ToHexStringLower(SHA256.HashData(s));
}

/// <summary>Release manifest published with each application build.</summary>
public sealed class ReleaseManifest
{
    public string Version { get; set; } = "";
    public string ExeUrl { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public DateTime ReleasedUtc { get; set; }
    public Dictionary<string, string> Notes { get; set; } = new();
}

/// <summary>
/// Response envelope of the verification server: the signed payload carries a
/// timestamp and a client nonce (anti-replay).
/// </summary>
public sealed class ServerResponse<T>
{
    public string Nonce { get; set; } = "";
    public long Ts { get; set; }
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public T? Data { get; set; }
}
