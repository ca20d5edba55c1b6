using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Dallenex.Windows.Services.Licensing;

/// <summary>
/// Déverrouillage hors-ligne : vérifie une signature Ed25519 (publique en dur, portable via
/// BouncyCastle) sur un jeton liant machine + expiration.
/// </summary>
public static class LicenseToken
{
    /// <summary>Clé publique Ed25519 EMBARQUÉE (base64) — la clé privée reste côté serveur.</summary>
    public static byte[]? ProductionPublicKey
    {
        get
        {
            try
            {
                // Any decoding failure or a length other than 32 bytes yields null, which makes
                // offline token checks fail rather than throw.
                var key = Convert.FromBase64String("gaYOkiAjqhOn0IFwPoK9mh4dy3kr/s95If06NcWgyoA=");
                return key.Length == 32 ? key : null;
            }
            catch { return null; }
        }
    }

    private sealed class Payload
    {
        [JsonPropertyName("m")] public string? M { get; set; }
        [JsonPropertyName("exp")] public long Exp { get; set; }
        [JsonPropertyName("iat")] public long Iat { get; set; }
        [JsonPropertyName("v")] public int V { get; set; }
    }

    /// <summary>Vérifie un jeton hors-ligne : signature, version, machine et expiration.</summary>
    public static bool Verify(string? token, byte[] publicKey, string? machineId, DateTimeOffset now)
    {
        // Ed25519 public keys are exactly 32 bytes; anything else is refused before any parsing.
        if (string.IsNullOrEmpty(token) || publicKey.Length != 32) return false;
        var dot = token.IndexOf('.');
        // Rejects a leading dot, a trailing dot and no dot at all, so both halves are non-empty;
        // IndexOf takes the first dot.
        if (dot <= 0 || dot == token.Length - 1) return false;

        byte[] payloadBytes, signature;
        try
        {
            payloadBytes = Convert.FromBase64String(token[..dot]);
            signature = Convert.FromBase64String(token[(dot + 1)..]);
        }
        catch { return false; }

        // The signature is checked on the raw payload bytes before any JSON is read, so unsigned
        // content is never deserialised.
        if (!VerifySignature(publicKey, payloadBytes, signature)) return false;

        try
        {
            var p = JsonSerializer.Deserialize<Payload>(payloadBytes);
            // Expiry is strict: a token with exp equal to the current Unix second is already
            // expired.
            return p is not null
                && p.V == 1
                && p.M == machineId
                && p.Exp > now.ToUnixTimeSeconds();
        }
        catch { return false; }
    }

    /// <summary>Vérifie une signature Ed25519 sur un message, portable via BouncyCastle.</summary>
    public static bool VerifySignature(byte[] publicKey, byte[] message, byte[] signature)
    {
        try
        {
            var key = new Ed25519PublicKeyParameters(publicKey, 0);
            var verifier = new Ed25519Signer();
            verifier.Init(false, key);
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(signature);
        }
        catch { return false; }
    }

    /// <summary>
    /// Résolution hors ligne du statut Lemon : un jeton présent décide seul (signature vérifiée
    /// pour cette machine) ; sans jeton, avant le sunset, une dernière validation plus fraîche
    /// que la fenêtre suffit.
    /// </summary>
    public static bool IsLemonSqueezyValidOffline(string? token, string? machineId, DateTimeOffset? lastValidation,
        TimeSpan window, DateTimeOffset sunset, DateTimeOffset now, byte[]? publicKey = null)
    {
        // Callers may inject a key; otherwise the embedded key is used, and a null embedded key
        // makes every token fail.
        publicKey ??= ProductionPublicKey;

        // A present token decides alone: if it fails, the lastValidation grace path is not tried.
        if (!string.IsNullOrEmpty(token))
        {
            if (machineId is null || publicKey is null) return false;
            return Verify(token, publicKey, machineId, now);
        }

        // Past the sunset, only tokens can unlock. Example: window of 7 days and a validation 6
        // days ago gives true; exactly 7 days gives false.
        if (now >= sunset || lastValidation is null) return false;
        return now - lastValidation.Value < window;
    }
}
