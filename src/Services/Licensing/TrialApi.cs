using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dallenex.Windows.Services.Licensing;

/// <summary>
/// Réponse de `register-trial` et `verify-trial` côté Supabase. `DaysRemaining`
/// est signé par le backend, le client ne peut pas le modifier (l'App ne fait
/// que l'afficher et le caper à 7 si le serveur renvoie plus).
/// </summary>
public sealed class TrialResponse
{
    [JsonPropertyName("started_at")]
    public string StartedAt { get; set; } = "";

    /// <summary>
    /// The summary's cap of 7 is not applied in this class; the value is stored as the server sent
    /// it.
    /// </summary>
    [JsonPropertyName("days_remaining")]
    public int DaysRemaining { get; set; }

    [JsonPropertyName("token")]
    public string Token { get; set; } = "";
}

/// <summary>
/// Quota d'analyses côté Supabase. `allowed`=false → l'app bloque le RUN, on
/// affiche l'écran d'upsell. `remaining` est ce que le serveur croit encore
/// disponible (pour l'UI « 7/10 analyses ce mois »).
/// </summary>
public sealed class AnalysisQuotaResponse
{
    [JsonPropertyName("allowed")]
    public bool Allowed { get; set; }

    [JsonPropertyName("used")]
    public int Used { get; set; }

    [JsonPropertyName("remaining")]
    public int Remaining { get; set; }

    [JsonPropertyName("limit")]
    public int Limit { get; set; }

    /// <summary>
    /// Deserialised as sent, with no local interpretation here.
    /// </summary>
    [JsonPropertyName("offline_allowance")]
    public int OfflineAllowance { get; set; }
}

/// <summary>
/// Réponse de `redeem-magic-code` / `verify-magic-code`.
/// `Valid` indique la transition réussie côté serveur — l'app peut alors
/// activer Pro localement sans nouveau check réseau.
/// </summary>
public sealed class MagicCodeResponse
{
    [JsonPropertyName("valid")]
    public bool Valid { get; set; }

    [JsonPropertyName("label")]
    public string? Label { get; set; }

    [JsonPropertyName("expires_at")]
    public string? ExpiresAt { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }
}

/// <summary>
/// Thin HTTP wrapper around the Lemon Squeezy License API. We keep this
/// separate from <c>LicenseManager</c> so it can be stubbed in tests and so
/// the HTTP plumbing (form-encoded POST, timeout policy, error mapping)
/// stays in one place.
///
/// LS uses form-encoded POST bodies for the public License API even though
/// most of their docs only document the URLs — see the live examples in
/// https://docs.lemonsqueezy.com/help/licensing/license-api#activate-a-license-key.
/// </summary>
public sealed class LicenseApi : ILicenseApi
{
    private const string LemonSqueezyBase = "https://api.lemonsqueezy.com/v1/licenses";
    private const string SupabaseBase =
        "https://licensing-backend.example/functions/v1";
    private const string AnonKey = "<SUPABASE_ANON_KEY>";
    /// <summary>
    /// 1048576 bytes is 1 MiB, the ceiling on every response body, checked against both the
    /// declared length and the bytes actually read.
    /// </summary>
    private const int MaxResponseBytes = 1048576;

    /// <summary>
    /// Shared client (one per process). HttpClient must be reused — every
    /// instance opens its own connection pool, which both wastes sockets and
    /// triggers slow-start on each LS round trip.
    /// The client carries a 15 s timeout on top of the callers' cancellation tokens.
    /// </summary>
    private static readonly Lazy<HttpClient> Client = new(CreatePinnedClient);

    private readonly string _appVersion;

    public LicenseApi(string? appVersion = null)
    {
        // "?" keeps app_version present and non-null in the serialised JSON when no version is
        // supplied.
        _appVersion = appVersion ?? "?";
    }

    public Task<LicenseResponse> ActivateAsync(
        string licenseKey,
        string instanceName,
        CancellationToken ct = default)
        => PostLemonAsync("activate", new()
        {
            ["license_key"] = licenseKey,
            ["instance_name"] = instanceName
        }, ct);

    public Task<LicenseResponse> ValidateAsync(
        string licenseKey,
        string instanceId,
        CancellationToken ct = default)
        => PostLemonAsync("validate", new()
        {
            ["license_key"] = licenseKey,
            ["instance_id"] = instanceId
        }, ct);

    public Task<LicenseResponse> DeactivateAsync(
        string licenseKey,
        string instanceId,
        CancellationToken ct = default)
        => PostLemonAsync("deactivate", new()
        {
            ["license_key"] = licenseKey,
            ["instance_id"] = instanceId
        }, ct);

    private static async Task<LicenseResponse> PostLemonAsync(
        string endpoint,
        Dictionary<string, string> form,
        CancellationToken ct)
    {
        var url = $"{LemonSqueezyBase}/{endpoint}";

        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new FormUrlEncodedContent(form)
        };
        request.Headers.Add("Accept", "application/json");

        using var response = await Client.Value.SendAsync(request, ct).ConfigureAwait(false);
        var body = await ReadBoundedAsync(response, ct).ConfigureAwait(false);

        // The body is parsed before the status is checked so that a refusal can still carry the
        // server's own error message.
        var payload = JsonSerializer.Deserialize<LicenseResponse>(body)
            ?? throw LicenseException.NetworkError();

        var status = (int)response.StatusCode;

        // Refusal statuses surface as ServerRejected and must be tested before the generic >= 400
        // branch, which would otherwise turn them into network errors.
        if (LicenseException.IsRefusalStatus(status))
        {
            throw LicenseException.ServerRejected(
                payload.Error ?? $"Licence refusée par le serveur ({status}).");
        }

        if (status >= 400)
        {
            // Any other 4xx or 5xx is treated like a transport failure.
            throw LicenseException.NetworkError();
        }

        return payload;
    }

    /// <summary>
    /// Tire un essai côté Supabase. Le serveur stocke
    /// `started_at` sur l'identité matérielle (machine_id) → impossible de
    /// réinitialiser en modifiant l'horloge locale ou en effaçant LOCALAPPDATA.
    /// Renvoie une startedAt existante si la même machine a déjà consulté
    /// register-trial — idempotence garantie côté edge function.
    /// </summary>
    public async Task<TrialResponse> RegisterTrialAsync(
        string machineId,
        DateTimeOffset? claimedStart,
        CancellationToken ct = default)
    {
        var payload = Metadata(new Dictionary<string, string> { ["machine_id"] = machineId });
        // claimed_start is sent only when a start is known; it is normalised to UTC in round-trip
        // "o" form so the value does not depend on the local offset or culture.
        if (claimedStart is { } c)
        {
            payload["claimed_start"] = c.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture);
        }
        return await PostSupabaseAsync<TrialResponse>("register-trial", payload, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Vérifie un token HMAC émis par register-trial. L'app appelle ça à
    /// chaque démarrage — si le serveur renvoie un trial expiré, on clear
    /// l'état local et on bloque l'usage.
    /// </summary>
    public Task<TrialResponse> VerifyTrialAsync(
        string machineId,
        string token,
        CancellationToken ct = default)
        => PostSupabaseAsync<TrialResponse>(
            "verify-trial",
            Metadata(new Dictionary<string, string>
            {
                ["machine_id"] = machineId,
                ["token"] = token
            }),
            ct);

    /// <summary>
    /// Décrémente atomiquement le quota d'analyses du mois côté Supabase.
    /// C'est le serveur qui fait foi ; toute réponse en échec lève une erreur réseau.
    /// </summary>
    public Task<AnalysisQuotaResponse> ConsumeAnalysisAsync(
        string machineId,
        int amount = 1,
        CancellationToken ct = default)
        => PostSupabaseAsync<AnalysisQuotaResponse>(
            "consume-analysis",
            new Dictionary<string, string>
            {
                ["machine_id"] = machineId,
                ["amount"] = amount.ToString(System.Globalization.CultureInfo.InvariantCulture)
            },
            ct);

    /// <summary>
    /// Notifie le backend qu'une MACHINE a été activée avec une licence Pro
    /// (ou qu'une machine a consommé un magic code). Fire-and-forget côté
    /// appelant — un échec n'empêche pas l'activation locale d'aboutir.
    /// </summary>
    public async Task MarkConvertedAsync(
        string machineId,
        string? trialToken,
        CancellationToken ct = default)
    {
        // The token is attached only when it is non-empty, so a machine with no trial token still
        // reports with machine_id alone.
        var payload = Metadata(new Dictionary<string, string> { ["machine_id"] = machineId });
        if (!string.IsNullOrEmpty(trialToken))
        {
            payload["token"] = trialToken!;
        }
        // The body is ignored; a non-success status still throws, so callers that fire and forget
        // must observe or catch the task themselves.
        await PostSupabaseRawAsync("mark-converted", payload, ct).ConfigureAwait(false);
    }

    public async Task MarkDeactivatedAsync(
        string machineId,
        string? magicCode,
        CancellationToken ct = default)
    {
        // There is no Metadata here, so deactivation reports carry no app, OS or locale fields.
        var payload = new Dictionary<string, string> { ["machine_id"] = machineId };
        if (!string.IsNullOrEmpty(magicCode))
        {
            payload["code"] = magicCode!;
        }
        await PostSupabaseRawAsync("mark-deactivated", payload, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Booster serveur ultime — l'edge function issue-license-token valide la
    /// licence LS côté serveur et émet un token signé par NOTRE clé
    /// vendor. Ce token survit au disque effacé et au changement de machine,
    /// ce que le device-locking local seul ne peut pas faire. Échoue côté
    /// appelant si le serveur est KO ou la licence invalide.
    /// </summary>
    public async Task<string> IssueLicenseTokenAsync(
        string licenseKey,
        string instanceId,
        string machineId,
        CancellationToken ct = default)
    {
        var raw = await PostSupabaseRawAsync(
            "issue-license-token",
            new Dictionary<string, string>
            {
                ["license_key"] = licenseKey,
                ["instance_id"] = instanceId,
                ["machine_id"] = machineId
            },
            ct).ConfigureAwait(false);
        // Parsed by hand rather than through a typed model; a missing, non-string or empty "token"
        // becomes a network error. A null JSON value yields null from GetString and fails the
        // length pattern.
        using var doc = JsonDocument.Parse(raw);
        if (!doc.RootElement.TryGetProperty("token", out var tokenProp) ||
            tokenProp.GetString() is not { Length: > 0 } token)
        {
            throw LicenseException.NetworkError();
        }
        return token;
    }

    public Task<MagicCodeResponse> RedeemMagicCodeAsync(
        string code,
        string machineId,
        CancellationToken ct = default)
        => PostSupabaseAsync<MagicCodeResponse>(
            "redeem-magic-code",
            Metadata(new Dictionary<string, string>
            {
                ["code"] = code,
                ["machine_id"] = machineId
            }),
            ct);

    public Task<MagicCodeResponse> VerifyMagicCodeAsync(
        string code,
        string machineId,
        CancellationToken ct = default)
        => PostSupabaseAsync<MagicCodeResponse>(
            "verify-magic-code",
            Metadata(new Dictionary<string, string>
            {
                ["code"] = code,
                ["machine_id"] = machineId
            }),
            ct);

    /// <summary>
    /// Ajoute les métadonnées utiles aux logs serveur (app_version,
    /// os_version, locale). N'inclut JAMAIS de PII : code machine et token
    /// suffisent pour l'analytique côté Supabase.
    /// </summary>
    private Dictionary<string, string> Metadata(Dictionary<string, string> payload)
    {
        // The caller's dictionary is mutated and returned, and an existing key with these names is
        // overwritten.
        payload["app_version"] = _appVersion;
        payload["os_version"] = Environment.OSVersion.Version.ToString();
        // CurrentCulture.Name is the empty string for the invariant culture, so locale may be sent
        // empty.
        payload["locale"] = System.Globalization.CultureInfo.CurrentCulture.Name;
        return payload;
    }

    private static async Task<T> PostSupabaseAsync<T>(
        string function,
        Dictionary<string, string> payload,
        CancellationToken ct)
    {
        var raw = await PostSupabaseRawAsync(function, payload, ct).ConfigureAwait(false);
        // A literal JSON null body deserialises to null and becomes a network error; missing
        // fields keep their defaults instead.
        return JsonSerializer.Deserialize<T>(raw)
            ?? throw LicenseException.NetworkError();
    }

    private static async Task<string> PostSupabaseRawAsync(
        string function,
        Dictionary<string, string> payload,
        CancellationToken ct)
    {
        var url = $"{SupabaseBase}/{function}";
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json")
        };
        // Edge functions Supabase nécessitent a minima l'apikey (anon public
        // key) en header. Le token Authorization avec l'anon key n'a aucun
        // pouvoir IAM mais satisfait la garde d'entrée Supabase.
        request.Headers.Add("Authorization", $"Bearer {AnonKey}");
        request.Headers.Add("apikey", AnonKey);

        using var response = await Client.Value.SendAsync(request, ct).ConfigureAwait(false);
        // The status is checked before the body is read, so error bodies from Supabase are never
        // parsed or surfaced.
        if (!response.IsSuccessStatusCode)
        {
            throw LicenseException.NetworkError();
        }
        return await ReadBoundedAsync(response, ct).ConfigureAwait(false);
    }

    private static async Task<string> ReadBoundedAsync(
        HttpResponseMessage response, CancellationToken ct)
    {
        // The declared Content-Length rejects an oversized body before it is downloaded. It can be
        // absent or inaccurate, so the real length is checked again after reading.
        if (response.Content.Headers.ContentLength is long declared &&
            declared > MaxResponseBytes)
        {
            throw LicenseException.NetworkError();
        }

        // The whole body is buffered before the size check, so the post-read check limits what is
        // decoded and parsed, not what is received.
        var bytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        if (bytes.Length > MaxResponseBytes)
        {
            throw LicenseException.NetworkError();
        }
        // The body is always decoded as UTF-8, whatever charset the response declares.
        return System.Text.Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Verrou SPKI. Les edge functions de licence
    /// reçoivent chaque clé de licence EN CLAIR : sans pinning, un MITM avec
    /// une racine de confiance volée (proxy d'entreprise) voit toutes les
    /// clés. On épingle le SPKI de la CA intermédiaire plus ceux des racines
    /// de secours. La validation de chaîne standard doit
    /// d'abord passer (révocation, nom, expiration) — le pin s'y SUPERPOSE,
    /// il ne remplace pas.
    /// </summary>
    private static readonly HashSet<string> PinnedSpki = new(StringComparer.Ordinal)
    {
        "kIdp6NNEd8wsugYyyIYFsi1ylMCED3hZbSR8ZFsa/A4=",
        "mEflZT5enoR1FuXLgYYGqnVEoZvmf9c2bVBpiOjYQ0c=",
        "ZcJbApTb7wyllleAjHw2vYAskqdT+DhMY9aPDFwAtf4=",
        "6exr79oc1V4jjw4Gq1QUafWdn1w0BsaLd6bRBsucFhg="
    };

    /// <summary>
    /// Client HTTP avec verrou SPKI, créé paresseusement via le
    /// <c>Lazy&lt;HttpClient&gt;</c> statique.
    /// Timeout 15 s : couvre un edge function Supabase qui démarre à
    /// froid plus la latence réseau.
    /// </summary>
    private static HttpClient CreatePinnedClient()
    {
        // The handler belongs to the shared client and lives for the whole process; it is never
        // disposed separately.
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = static (_, certificate, chain, errors) =>
            {
                // Toute erreur de la validation STANDARD (nom, chaîne, date,
                // révocation) gagne : le pin n'adoucit jamais la sécurité de
                // base.
                return errors == System.Net.Security.SslPolicyErrors.None
                    && ChainMatchesPin(certificate, chain);
            }
        };
        // The 15 s Timeout applies per request alongside the caller's token; whichever fires first
        // cancels.
        return new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
    }

    private static bool ChainMatchesPin(
        System.Security.Cryptography.X509Certificates.X509Certificate2? leaf,
        System.Security.Cryptography.X509Certificates.X509Chain? chain)
    {
        // On vérifie tous les éléments de la chaîne construite par le
        // handler plutôt que de se limiter au certificat intermédiaire strict.
        // Reste sûr : les erreurs standard ont déjà été rejetées, et seules
        // les CA pinnées passent.
        if (chain is not null)
        {
            // A match on any element in the built chain is accepted, so a pinned root or
            // intermediate authorises every leaf it issues.
            foreach (var element in chain.ChainElements)
            {
                var h = SpkiSha256Base64(element.Certificate);
                // A certificate whose key cannot be exported hashes to null and is treated as not
                // pinned rather than throwing.
                if (h is not null && PinnedSpki.Contains(h))
                {
                    return true;
                }
            }
        }
        // Repli : certificat de feuille lui-même.
        if (leaf is not null)
        {
            // The leaf is checked only when no chain element matched, including when no chain was
            // supplied at all.
            var h = SpkiSha256Base64(leaf);
            return h is not null && PinnedSpki.Contains(h);
        }
        return false;
    }

    internal static string? SpkiSha256Base64(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
    {
        try
        {
            // The hash covers the DER SubjectPublicKeyInfo, algorithm identifier included, which
            // is the input to standard SPKI pins; the output is Base64 of the 32-byte SHA-256
            // digest.
            var spki = certificate.PublicKey.ExportSubjectPublicKeyInfo();
            var digest = System.Security.Cryptography.SHA256.HashData(spki);
            return Convert.ToBase64String(digest);
        }
        catch
        {
            // Every exception is swallowed here, so an export failure only ever causes a pin
            // mismatch.
            return null;
        }
    }
}
