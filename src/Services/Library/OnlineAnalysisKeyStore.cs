using System.Text.Json.Serialization;

namespace Dallenex.Windows.Services.Library;

/// <summary>
/// Mémorise la clé d'analyse de chaque partie en ligne résolue, indexée par son
/// identité de dédoublonnage, ainsi que le compte auquel la partie est rattachée.
/// Le fichier n'est lu que s'il porte la version de format attendue.
/// </summary>
public sealed class OnlineAnalysisKeyStore
{
    public sealed class FileRecord
    {
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("keys")] public Dictionary<string, string> Keys { get; set; } = [];

        [JsonPropertyName("accounts")] public Dictionary<string, string> Accounts { get; set; } = [];
    }

    private readonly string _path;
    private readonly object _gate = new();
    private Dictionary<string, string> _keys = new(StringComparer.Ordinal);
    private Dictionary<string, string> _comptes = new(StringComparer.Ordinal);
    private bool _loaded;

    public OnlineAnalysisKeyStore(string? path = null)
    {
        _path = path ?? System.IO.Path.Combine(LibraryPaths.Root, "onlineAnalysisKeys.json");
    }

    public string FilePath => _path;

    /// <summary>
    /// Callers must hold _gate. The load runs at most once; a missing or unreadable file leaves
    /// both maps empty.
    /// </summary>
    private void EnsureLoadedLocked()
    {
        if (_loaded) return;
        _loaded = true;
        // _loaded is set before reading, so a failed read is not retried on later calls.
        var file = LibraryJson.ReadOrDefault<FileRecord?>(_path, null);
        // Ignore tout fichier d'un autre format de clé.
        if (file is { Version: "v46" })
        {
            _keys = new Dictionary<string, string>(file.Keys, StringComparer.Ordinal);
            // Accounts may deserialize as null from a file that lacks it.
            _comptes = new Dictionary<string, string>(file.Accounts ?? new(), StringComparer.Ordinal);
        }
    }

    /// <summary>La clé retenue pour un dedup, ou <c>null</c>.</summary>
    public string? Key(string dedupKey)
    {
        lock (_gate)
        {
            EnsureLoadedLocked();
            return _keys.GetValueOrDefault(dedupKey);
        }
    }

    /// <summary>Retient d'un coup les clés et, s'il est connu, le compte de plusieurs parties.</summary>
    public void SetBulk(IReadOnlyCollection<(string dedup, string key, string? compte)> pairs)
    {
        // An empty batch returns early, before any lock or load.
        if (pairs.Count == 0) return;
        lock (_gate)
        {
            EnsureLoadedLocked();
            var changed = false;
            foreach (var (dedup, key, compte) in pairs)
            {
                // Entries with an empty dedup or key are skipped; an empty account never erases a
                // stored one.
                if (string.IsNullOrEmpty(dedup) || string.IsNullOrEmpty(key)) continue;
                if (_keys.GetValueOrDefault(dedup) != key)
                {
                    _keys[dedup] = key;
                    changed = true;
                }
                if (!string.IsNullOrEmpty(compte) && _comptes.GetValueOrDefault(dedup) != compte)
                {
                    _comptes[dedup] = compte;
                    changed = true;
                }
            }
            // Nothing is written unless a key or an account actually changed.
            if (!changed) return;
            try
            {
                // Copies are written so the live maps are not shared with the serializer.
                LibraryJson.WriteAtomic(_path, new FileRecord
                {
                    Version = "v46",
                    Keys = new Dictionary<string, string>(_keys, StringComparer.Ordinal),
                    Accounts = new Dictionary<string, string>(_comptes, StringComparer.Ordinal),
                });
            }
            catch
            {
                // Mémoire perdue seulement : la clé se recalcule plus tard.
            }
        }
    }

    /// <summary>
    /// Les clés des parties en ligne rattachées à l'un des comptes donnés
    /// (casse ignorée). Ensemble vide si aucun compte n'est donné.
    /// </summary>
    public IReadOnlyCollection<string> KeysOfAccounts(IEnumerable<string> accountKeys)
    {
        // Account names are matched without regard to case; a null sequence behaves like an empty
        // one.
        var pseudos = new HashSet<string>(accountKeys ?? [], StringComparer.OrdinalIgnoreCase);
        if (pseudos.Count == 0) return [];
        lock (_gate)
        {
            EnsureLoadedLocked();
            var result = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (dedup, compte) in _comptes)
            {
                if (!pseudos.Contains(compte)) continue;
                // A dedup with an account but no key is left out.
                if (_keys.TryGetValue(dedup, out var key) && key.Length > 0) result.Add(key);
            }
            return result;
        }
    }

    public int Count { get { lock (_gate) { EnsureLoadedLocked(); return _keys.Count; } } }
}
