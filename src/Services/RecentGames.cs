using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dallenex.Windows.Localization;

namespace Dallenex.Windows.Services;

/// <summary>Une partie ouverte depuis une plateforme en ligne, mémorisée avec ses joueurs pour
/// pouvoir être rouverte d'un clic depuis l'accueil.</summary>
public sealed class RecentOnlineGame
{
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("white")] public string White { get; set; } = "?";
    [JsonPropertyName("black")] public string Black { get; set; } = "?";

    // La plateforme : "chesscom", "lichess", ou rien si elle est inconnue.
    [JsonPropertyName("platform")] public string? Platform { get; set; }

    /// <summary>L'heure d'ouverture, en secondes Unix.</summary>
    [JsonPropertyName("openedAt")] public double OpenedAt { get; set; }

    // Le nom lisible de la plateforme, vide si elle est inconnue.
    [JsonIgnore]
    public string PlatformLabel => Platform switch
    {
        "chesscom" => "Chess.com",
        "lichess"  => "Lichess",
        _ => "",
    };

    // Le titre affiché dans les entrées : « Blancs – Noirs ».
    [JsonIgnore]
    public string DisplayTitle => White + " – " + Black;
}

/// <summary>Une entrée des récents : un fichier local (<c>Path</c>) ou une partie en ligne
/// (<c>Online</c>), datée de son ouverture.</summary>
public readonly record struct RecentEntry(string? Path, RecentOnlineGame? Online, double OpenedAt)
{
    public bool IsOnline => Online is not null;

    public string Title => Online is { } o ? o.DisplayTitle : System.IO.Path.GetFileNameWithoutExtension(Path ?? "");

    /// <summary>La ligne secondaire : la plateforme et « en ligne » pour une partie en ligne, le
    /// dossier du fichier sinon.</summary>
    public string Subtitle => Online is { } o
        ? (o.PlatformLabel.Length > 0 ? $"{o.PlatformLabel} · {Loc.T("Accueil.EnLigne")}" : Loc.T("Accueil.EnLigne"))
        : DirectoryLabel();

    private string DirectoryLabel()
    {
        string dir = System.IO.Path.GetDirectoryName(Path ?? "") ?? "";
        return dir.Length > 0 ? new DirectoryInfo(dir).Name : "";
    }
}

/// <summary>Les 10 derniers fichiers ouverts et les 10 dernières parties en ligne, dans
/// <c>recents.json</c>, un fichier à part des réglages.
/// <para>Migration : à défaut de <c>recents.json</c>, les fichiers récents sont repris du tableau
/// <c>_recentFiles</c> de <c>settings.json</c>.</para></summary>
public static class RecentGames
{
    public const int Max = 10;

    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Indente = new() { WriteIndented = true };
    /// <summary>
    /// This cache is read and replaced only under Gate. Load, Save and the public methods all rely
    /// on that lock.
    /// </summary>
    private static RecentsStore? _store;                                    // chargé au premier accès

    // Le dossier des réglages : DALLENEX_SETTINGS_DIR s'il est défini, sinon le dossier de l'application
    // dans AppData.
    private static string Directory => Banc.Variable("DALLENEX_SETTINGS_DIR") is { Length: > 0 } dir
        ? dir
        : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dallenex");
    private static string FilePath => System.IO.Path.Combine(Directory, "recents.json");

    /// <summary>L'heure courante, en secondes Unix.</summary>
    private static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

    /// <summary>Un fichier ouvert devient le plus récent ; une entrée du même chemin est remplacée.</summary>
    public static void AddFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        lock (Gate)
        {
            var store = Load();
            // Paths are compared case-insensitively, so the same file opened with different casing
            // keeps a single entry.
            store.Files.RemoveAll(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));
            store.Files.Insert(0, new RecentFile { Path = path, OpenedAt = Now });
            Save(store);
        }
    }

    /// <summary>Une partie en ligne devient la plus récente ; une entrée de la même URL est remplacée.
    /// Les joueurs absents valent « ? ».</summary>
    public static void AddOnline(string url, string white, string black, string? platform)
    {
        var address = (url ?? "").Trim();
        if (address.Length == 0) return;
        lock (Gate)
        {
            var store = Load();
            store.Online.RemoveAll(g => string.Equals(g.Url, address, StringComparison.OrdinalIgnoreCase));
            store.Online.Insert(0, new RecentOnlineGame
            {
                Url = address,
                White = string.IsNullOrWhiteSpace(white) ? "?" : white,
                Black = string.IsNullOrWhiteSpace(black) ? "?" : black,
                Platform = platform,
                OpenedAt = Now,
            });
            Save(store);
        }
    }

    /// <summary>Retire une partie en ligne des récents, d'après son URL.</summary>
    public static void RemoveOnline(string url)
    {
        lock (Gate)
        {
            var store = Load();
            store.Online.RemoveAll(g => string.Equals(g.Url, url, StringComparison.OrdinalIgnoreCase));
            Save(store);
        }
    }

    /// <summary>Fichiers et parties en ligne mêlés, du plus récent au plus ancien, au plus
    /// <see cref="Max"/> entrées.</summary>
    public static IReadOnlyList<RecentEntry> All()
    {
        lock (Gate)
        {
            var store = Load();
            // Each list keeps up to Max entries, but the merged view is capped again. Up to 20
            // stored entries therefore yield at most 10 shown.
            return store.Files.Select(f => new RecentEntry(f.Path, null, f.OpenedAt))
                .Concat(store.Online.Select(o => new RecentEntry(null, o, o.OpenedAt)))
                .OrderByDescending(e => e.OpenedAt)
                .Take(Max)
                .ToList();
        }
    }

    /// <summary>Vide les deux listes et enregistre.</summary>
    public static void Clear()
    {
        lock (Gate)
        {
            // An empty file is written instead of deleting it. A missing recents.json would
            // otherwise re-import the settings list on the next load.
            _store = new RecentsStore();
            Save(_store);
        }
    }

    /// <summary>Oublie la copie en mémoire : le prochain accès relira le fichier.</summary>
    public static void Forget()
    {
        lock (Gate) _store = null;
    }

    // ── Lecture et enregistrement.
    private static RecentsStore Load()
    {
        if (_store is not null) return _store;
        try
        {
            string path = FilePath;
            if (File.Exists(path))
            {
                // A JSON "null" gives an empty store. A parse or read error falls through to
                // migration.
                var store = JsonSerializer.Deserialize<RecentsStore>(File.ReadAllText(path));
                _store = store ?? new RecentsStore();
                return _store;
            }
        }
        catch { /* fichier illisible : on repart de la migration */ }

        // A migrated store lives only in memory until the next Save writes recents.json.
        _store = MigrateFromSettings();
        return _store;
    }

    /// <summary>Reprend le tableau <c>_recentFiles</c> de <c>settings.json</c>, dans son ordre (le
    /// premier est le plus récent).</summary>
    private static RecentsStore MigrateFromSettings()
    {
        var store = new RecentsStore();
        try
        {
            string settings = System.IO.Path.Combine(Directory, "settings.json");
            if (!File.Exists(settings)) return store;
            using var doc = JsonDocument.Parse(File.ReadAllText(settings));
            if (!doc.RootElement.TryGetProperty("_recentFiles", out var old)) return store;

            // dates décroissantes fictives pour garder l'ordre d'origine.
            int ordre = 0;
            foreach (var item in old.EnumerateArray())
            {
                string? chemin = item.GetString();
                if (chemin is { Length: > 0 })
                    store.Files.Add(new RecentFile { Path = chemin, OpenedAt = -ordre++ });
            }
        }
        catch { /* réglages illisibles : pas de récents */ }
        return store;
    }

    /// <summary>Ramène chaque liste à <see cref="Max"/> entrées et écrit le fichier via
    /// <see cref="EcritureAtomique"/> ; un échec est signalé sans interrompre.</summary>
    private static void Save(RecentsStore store)
    {
        // Entries are always inserted at index 0, so trimming from the end drops the oldest.
        if (store.Files.Count > Max) store.Files.RemoveRange(Max, store.Files.Count - Max);
        if (store.Online.Count > Max) store.Online.RemoveRange(Max, store.Online.Count - Max);
        // The cache is updated before writing, so a failed write keeps the changes in memory for
        // this session.
        _store = store;
        try { EcritureAtomique.Ecrire(FilePath, JsonSerializer.Serialize(store, Indente)); }
        catch (Exception ex) { SaveFailure.Report("Récents NON enregistrés : " + ex.Message); }
    }

    // ── Modèle sérialisé.
    private sealed class RecentsStore
    {
        [JsonPropertyName("files")] public List<RecentFile> Files { get; set; } = [];
        [JsonPropertyName("online")] public List<RecentOnlineGame> Online { get; set; } = [];
    }

    private sealed class RecentFile
    {
        [JsonPropertyName("path")] public string Path { get; set; } = "";
        [JsonPropertyName("openedAt")] public double OpenedAt { get; set; }
    }
}
