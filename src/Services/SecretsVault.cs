using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Dallenex.Windows.Services.Licensing;

namespace Dallenex.Windows.Services;

/// <summary>État chiffré des secrets (DONNÉES, pas de la config).</summary>
public sealed class SecretsState
{
    /// <summary>Jeton Lichess OAuth PKCE.</summary>
    [JsonPropertyName("lichessToken")]
    public string? LichessToken { get; set; }
}

/// <summary>
/// Secrets rangés EN SÛRETÉ.
///
/// Avant, le jeton Lichess vivait en clair dans le JSON de config :
/// lire ce fichier suffisait donc pour voler le compte Lichess.
///
/// • CHIFFREMENT AU REPOS via le même gardien que la licence
///   (<see cref="DataProtection"/>).
/// • COFFRE DÉDIÉ (<c>secrets.dat</c>) avec sa propre entropie
///   (<c>dallenex.secrets.v1:</c> + id machine) : fuir la licence ne
///   fuit pas les secrets, et inversement (cloisonnement).
/// • MIGRATION : jeton legacy retiré des JSON de config et rapatrié
///   au coffre, chiffré.
/// </summary>
public sealed class SecretsVault
{
    readonly string _filePath;
    readonly byte[] _entropy;
    SecretsState? _cache;

    /// <summary>
    /// Clé, dans les JSON de config legacy, du jeton Lichess
    /// (la valeur HISTORIQUE — garder la chaîne, le JSON d'origine
    /// l'a stockée ainsi).
    /// </summary>
    public const string LegacyTokenKey = "LichessToken";

    /// <summary>
    /// Dossier du coffre, MÊME que celui de la licence.
    /// </summary>
    public static string DefaultDirectory
        => LicenseVault.DefaultDirectory;

    /// <summary>
    /// Place le coffre singleton sur <paramref name="directory"/>. Le
    /// nouveau coffre part sans cache — on ne relit pas le coffre
    /// précédent.
    /// </summary>
    public static void UseDirectory(string directory)
        => Shared = new SecretsVault(directory);

    /// <param name="directory">Dossier du coffre ; null → dossier
    /// standard.</param>
    /// <param name="machineId">
    /// Identifiant de machine fixé par le test (même seam que
    /// <see cref="LicenseVault"/>) ; null → identifiant réel du
    /// poste.
    /// </param>
    public SecretsVault(string? directory = null, string? machineId = null)
    {
        _filePath = Path.Combine(
            directory ?? DefaultDirectory, "secrets.dat");
        // Entropy is bound to this machine and to a prefix distinct from the licence vault, so a
        // file copied elsewhere, or a licence blob, cannot be decrypted here; without a machine id
        // a fixed fallback is used.
        _entropy = SHA256.HashData(Encoding.UTF8.GetBytes(
            "dallenex.secrets.v1:" +
            (machineId ?? MachineId.Hashed() ?? "sans-machine")));
    }

    /// <summary>Coffre de l'application (défaut seul prod).</summary>
    public static SecretsVault Shared { get; private set; } = new();

    /// <summary>Chemin du coffre (logs, diagnostics).</summary>
    public string FilePath => _filePath;

    /// <summary>État des secrets (chargement paresseux unique).</summary>
    public SecretsState State
    {
        get
        {
            // A missing or undecryptable file yields an empty state that is cached, so Read is not
            // retried for the lifetime of this instance.
            _cache ??= Read() ?? new SecretsState();
            return _cache;
        }
    }

    /// <summary>Jeton Lichess PKCE ; vide = anonyme.</summary>
    public string LichessToken
    {
        get => State.LichessToken ?? string.Empty;
        set
        {
            // Whitespace-only input clears the token: it is stored as null and read back as an
            // empty string, meaning anonymous.
            var v = (value ?? string.Empty).Trim();
            State.LichessToken = v.Length == 0 ? null : v;
        }
    }

    /// <summary>
    /// Enregistre chiffré. En cas d'échec (disque/OneDrive verrouillé),
    /// signale via <see cref="SaveFailure"/> — pas silencieux : l'élève
    /// doit savoir que ses paramètres ne sont pas enregistrés.
    /// </summary>
    public void Save()
    {
        try
        {
            // Serialize, encrypt, then write atomically: an interrupted write leaves the previous
            // file intact, and no unencrypted bytes ever reach disk.
            var json = JsonSerializer.SerializeToUtf8Bytes(State);
            var encrypted = DataProtection.Protect(json, _entropy);
            EcritureAtomique.Ecrire(_filePath, encrypted);
        }
        catch (Exception ex)
        {
            // On failure the in-memory token is kept, so the current session still works even
            // though the token was not persisted.
            SaveFailure.Report(
                "Jeton Lichess NON enregistré : " + ex.Message);
            // Chiffrement vraiment indispo : on ne tombe PAS en clair.
        }
    }

    /// <summary>
    /// Supprime le fichier du coffre (même besoin que
    /// <see cref="LicenseVault.DeleteFile"/>).
    /// </summary>
    public void DeleteFile()
    {
        try
        {
            if (File.Exists(_filePath)) File.Delete(_filePath);
        }
        catch { }
    }

    SecretsState? Read()
    {
        try
        {
            if (!File.Exists(_filePath)) return null;
            var protectedData = File.ReadAllBytes(_filePath);
            var plain = DataProtection.Unprotect(protectedData, _entropy);
            return JsonSerializer.Deserialize<SecretsState>(plain);
        }
        catch
        {
            // Any read, decrypt or parse failure is treated as "no secrets", which signs the user
            // out rather than crashing at startup.
            return null;
        }
    }

    /// <summary>
    /// Migration : un jeton Lichess en clair dans le JSON de config est une
    /// fuite locale — le récupérer, l'effacer du fichier puis le sauvegarder
    /// chiffré. Les copies voisines du fichier (<c>nom.*</c>) sont ratissées
    /// aussi. Un jeton déjà présent dans le coffre gagne. <c>true</c> si un
    /// jeton a été trouvé dans le fichier de config.
    /// </summary>
    /// <param name="settingsPath">Ancien fichier de config JSON.</param>
    public bool MigrateFromSettingsFile(string settingsPath)
    {
        return MigrateFromSettingsFile(settingsPath, dejaLu: null);
    }

    /// <summary>
    /// <inheritdoc/> Avec le contenu <paramref name="dejaLu"/> du fichier de
    /// config quand l'appelant le tient déjà : le fichier n'est alors relu que
    /// s'il porte la clé.
    /// </summary>
    /// <param name="settingsPath">Ancien fichier de config JSON.</param>
    /// <param name="dejaLu">
    /// Contenu déjà lu, ou null pour le lire.
    /// </param>
    public bool MigrateFromSettingsFile(string settingsPath, string? dejaLu)
    {
        var migrated = false;
        try
        {
            // With pre-read content, the file is parsed only if the key text appears; without it,
            // any existing file is parsed.
            if (dejaLu != null
                    ? dejaLu.Contains(LegacyTokenKey, StringComparison.Ordinal)
                    : File.Exists(settingsPath))
            {
                var token = ScrubTokenFrom(settingsPath);
                if (!string.IsNullOrEmpty(token))
                {
                    // Coffre d'abord : s'il y a de la place pour le jeton.
                    if (LichessToken.Length == 0)
                    {
                        LichessToken = token;
                        Save();
                    }
                    migrated = true;
                }
            }

            // … puis les copies voisines du fichier de config (nom.*) :
            // le jeton en est retiré aussi.
            var dossier = Path.GetDirectoryName(settingsPath);
            var nom = Path.GetFileName(settingsPath);
            if (!string.IsNullOrEmpty(dossier) && Directory.Exists(dossier))
            {
                // Sibling files matching name.* are scrubbed too, since copies of the config could
                // still hold the plain token; their tokens are discarded.
                foreach (var autre in Directory.GetFiles(
                    dossier, nom + ".*"))
                {
                    // Skips the main file already handled above; the comparison ignores case to
                    // match Windows paths.
                    if (string.Equals(autre, settingsPath,
                        StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    ScrubTokenFrom(autre);
                }
            }
        }
        catch { }
        return migrated;
    }

    /// <summary>
    /// Retire <see cref="LegacyTokenKey"/> du JSON <paramref name="path"/> et le
    /// réécrit ; retourne la valeur trouvée (ou null). Le fichier n'est touché que
    /// s'il portait la clé.
    /// </summary>
    static string? ScrubTokenFrom(string path)
    {
        string? token;
        JsonObject cfg;
        try
        {
            // A file that is unreadable, not valid JSON or not an object is left untouched.
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject root)
                return null;
            cfg = root;
            if (!cfg.ContainsKey(LegacyTokenKey)) return null;
            // A non-string value throws here, so such a file is left unmodified and null is
            // returned.
            token = cfg[LegacyTokenKey]?.GetValue<string>();
            cfg.Remove(LegacyTokenKey);
        }
        catch
        {
            return null;
        }
        try
        {
            // The key is removed in memory before this write; if the write fails, the token stays
            // on disk in plain text and the user is told.
            EcritureAtomique.Ecrire(path,
                cfg.ToJsonString(Indente));
        }
        catch (Exception ex)
        {
            SaveFailure.Report(
                "Jeton Lichess laissé en clair dans "
                + Path.GetFileName(path) + " : " + ex.Message);
        }
        // The token is returned even when the rewrite failed, so it can still reach the vault.
        return token;
    }

    static readonly JsonSerializerOptions Indente = new() { WriteIndented = true };
}
