using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dallenex.Windows.Services.Licensing;

/// <summary>État de licence persisté par <see cref="LicenseVault"/>.</summary>
public sealed class LicenseState
{
    [JsonPropertyName("licenseKey")] public string? LicenseKey { get; set; }
    [JsonPropertyName("instanceId")] public string? InstanceId { get; set; }
    [JsonPropertyName("licenseEmail")] public string? LicenseEmail { get; set; }
    [JsonPropertyName("offlineToken")] public string? OfflineToken { get; set; }
    [JsonPropertyName("lastValidation")] public DateTimeOffset? LastValidation { get; set; }
    [JsonPropertyName("magicCode")] public string? MagicCode { get; set; }
    [JsonPropertyName("magicLabel")] public string? MagicLabel { get; set; }
    /// <summary>Début de l'essai, fixé par le serveur.</summary>
    [JsonPropertyName("trialStart")] public DateTimeOffset? TrialStart { get; set; }
    /// <summary>Jeton opaque posé par le serveur au démarrage de l'essai ; null = aucun essai connu.</summary>
    [JsonPropertyName("trialServerToken")] public string? TrialServerToken { get; set; }
    /// <summary>Dernière confirmation de l'essai par le serveur.</summary>
    [JsonPropertyName("trialLastVerification")] public DateTimeOffset? TrialLastVerification { get; set; }
    /// <summary>
    /// Cache du compteur d'analyses du jour servi par le serveur : jour concerné et nombre
    /// d'analyses.
    /// </summary>
    [JsonPropertyName("usageDay")] public string? UsageDay { get; set; }
    [JsonPropertyName("usageCount")] public int UsageCount { get; set; }
    /// <summary>
    /// Dette d'analyses faites hors ligne sur l'appareil, pas encore vues par le serveur.
    /// </summary>
    [JsonPropertyName("offlineDebt")] public int OfflineAnalysisDebt { get; set; }
    /// <summary>
    /// Anti-recul d'horloge : plus avancée des horloges vues.
    /// </summary>
    [JsonPropertyName("clockHighWaterMark")] public DateTimeOffset? ClockHighWaterMark { get; set; }
    /// <summary>Ancre temps mural ↔ uptime OS.</summary>
    [JsonPropertyName("clockPairWall")] public DateTimeOffset? ClockPairWall { get; set; }
    [JsonPropertyName("clockPairUptimeSeconds")] public double? ClockPairUptimeSeconds { get; set; }
    /// <summary>Drapeau persistant d'anomalie d'horloge.</summary>
    [JsonPropertyName("clockTamperFlag")] public bool ClockTamperFlag { get; set; }

    /// <summary>Clé masquée pour l'affichage.</summary>
    public string? MaskedLicenseKey
    {
        get
        {
            var key = LicenseKey;
            // Keys of 8 characters or fewer are not shown at all, since first 4 plus last 4 would
            // reveal the whole key.
            return key is null || key.Length <= 8 ? null : key[..4] + "-••••-••••-" + key[^4..];
        }
    }

    /// <summary>Efface les identifiants de licence (déconnexion).</summary>
    public void ClearCredentials()
    {
        LicenseKey = null;
        InstanceId = null;
        LicenseEmail = null;
        OfflineToken = null;
        LastValidation = null;
        MagicCode = null;
        MagicLabel = null;
    }
}

/// <summary>
/// license.dat : JSON protégé (DataProtection) avec entropie liée à la machine (SHA-256 de
/// l'identifiant machine), écriture atomique.
/// </summary>
public sealed class LicenseVault
{
    private readonly string _filePath;
    private readonly byte[] _entropy;
    private LicenseState? _cache;

    /// <summary>
    /// Dossier de la licence : DALLENEX_SETTINGS_DIR si défini, sinon %AppData%\Dallenex.
    /// </summary>
    public static string DefaultDirectory => Banc.Variable("DALLENEX_SETTINGS_DIR")
                                            is { } settingsDir && settingsDir.Length > 0
        ? settingsDir
        : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dallenex");

    public LicenseVault(string? directory = null, string? machineId = null)
    {
        _filePath = Path.Combine(directory ?? DefaultDirectory, "license.dat");
        // The entropy ties the blob to the machine id, so a license.dat copied to another machine
        // fails to decrypt and reads as an empty state. Changing the prefix string makes existing
        // files unreadable.
        _entropy = SHA256.HashData(Encoding.UTF8.GetBytes("dallenex.license.v1:" + (machineId ?? MachineId.Hashed() ?? "sans-machine")));
    }

    public string FilePath => _filePath;

    /// <summary>
    /// Read once and cached; later changes to the file on disk are not seen by this instance.
    /// </summary>
    public LicenseState State => _cache ??= Read() ?? new LicenseState();

    public void Save()
    {
        // Échec d'écriture (disque plein, droits, protection) → signalé (licence non enregistrée).
        try
        {
            // Serialises the cached state, so a Save before any read first loads the file (or a
            // fresh state).
            var plain = JsonSerializer.SerializeToUtf8Bytes(State);
            EcritureAtomique.Ecrire(_filePath, Protect(plain));
        }
        catch (Exception ex)
        {
            // Failures are reported, not thrown, so the in-memory state and the file can differ
            // afterwards.
            SaveFailure.Report("Licence NON enregistrée : " + ex.Message);
        }
    }

    public void Update(Action<LicenseState> mutate)
    {
        // The mutation is applied in memory before saving; if Save fails the change stays in the
        // cache.
        mutate(State);
        Save();
    }

    public void DeleteFile()
    {
        try { if (File.Exists(_filePath)) File.Delete(_filePath); }
        catch { /* best-effort */ }
    }

    private LicenseState? Read()
    {
        try
        {
            if (!File.Exists(_filePath)) return null;
            var plain = Unprotect(File.ReadAllBytes(_filePath));
            // Any unreadable, tampered or foreign-machine file returns null and State starts
            // afresh, silently discarding the old content.
            return JsonSerializer.Deserialize<LicenseState>(plain);
        }
        catch { return null; }
    }

    private byte[] Protect(byte[] plain) => DataProtection.Protect(plain, _entropy);
    private byte[] Unprotect(byte[] blob) => DataProtection.Unprotect(blob, _entropy);
}
