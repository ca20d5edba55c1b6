using System.Reflection;
using System.Text.Json;
using System.Threading;
using Dallenex.Windows.Views.Settings;

namespace Dallenex.Windows.Services;

/// <summary>Persistance des réglages dans un fichier JSON.</summary>
public static class AppSettings
{
    /// <summary>%APPDATA%\Dallenex\settings.json, ou DALLENEX_SETTINGS_DIR (banc d'essai isolé).</summary>
    private static string FilePath
    {
        get
        {
            var dir = Banc.Variable("DALLENEX_SETTINGS_DIR");
            if (string.IsNullOrEmpty(dir)) dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dallenex");
            return System.IO.Path.Combine(dir, "settings.json");
        }
    }

    private static Settings? _current;
    // Verrou de la sauvegarde : le minuteur peut tirer depuis un thread du pool pendant que
    // l'arrêt du processus sauvegarde aussi — deux sérialisations simultanées ne se croisent pas.
    private static readonly object Gate = new();

    /// Indentation pour le JSON écrit sur disque.
    private static readonly JsonSerializerOptions Indente = new() { WriteIndented = true };

    /// <summary>Minuteur de coalescence de la sauvegarde : les rafales de changements
    /// (taper un temps, déplacer une barre) n'écrivent le fichier qu'une fois, après 500 ms de
    /// calme, et jamais depuis le thread d'affichage (l'écriture est synchrone). Le départ de
    /// l'application écrit ce qui attendait.</summary>
    private static Timer? _saveTimer;
    private static int _savePending;
    private static bool _flushHooked;
    // Le fichier existait mais n'a pu être lu au chargement : il n'est pas écrasé par les défauts.
    private static bool _lectureEchouee;

    public static Settings Current
    {
        get
        {
            if (_current is null)
            {
                _current = Load();
                _current.PropertyChanged += (_, __) => Save();
                _current.Accounts.CollectionChanged += (_, e) =>
                {
                    if (e.NewItems is not null)
                        foreach (OnlineAccount a in e.NewItems)
                            a.PropertyChanged += (___, ____) => Save();
                    Save();
                };
                foreach (var a in _current.Accounts)
                    a.PropertyChanged += (_, __) => Save();
                foreach (var s in _current.Shortcuts)
                    s.PropertyChanged += (_, __) => Save();
            }
            return _current;
        }
    }

    /// <summary>Propriétés à sauvegarder : publiques, scalaires, non marquées.</summary>
    private static IEnumerable<PropertyInfo> SimpleProps() =>
        typeof(Settings).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => !p.IsDefined(typeof(NonPersistedAttribute), inherit: false));

    private static bool IsSimple(Type t)
    {
        t = Nullable.GetUnderlyingType(t) ?? t;
        return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal);
    }

    /// <summary>
    /// Reads the file once, migrates secrets out of it, then fills a fresh Settings. Any read or
    /// parse failure yields the defaults rather than an exception.
    /// </summary>
    private static Settings Load()
    {
        var dir = System.IO.Path.GetDirectoryName(FilePath)!;
        // Les fichiers frères du réglage suivent SETTINGS_DIR : leur nettoyage aussi —
        // un appel depuis le lanceur éphémère du banc ne touche pas l'installation.
        EcritureAtomique.PurgerTemporaires(dir);
        // The vault uses the same directory as settings.json, so a redirected settings directory
        // also moves the secrets.
        SecretsVault.UseDirectory(dir);

        // La lecture du fichier se fait UNE fois : elle nourrit à la
        // fois la migration du coffre et la suite du chargement.
        string? texte = null;
        try { if (System.IO.File.Exists(FilePath)) texte = System.IO.File.ReadAllText(FilePath); }
        catch { _lectureEchouee = true; /* lecture échouée : ni migration ni réglages, défauts compris */ }
        SecretsVault.Shared.MigrateFromSettingsFile(FilePath, texte); // les jetons quittent le JSON

        // Départ à froid sur le défaut.
        var s = new Settings();
        try
        {
            // A missing or unreadable file returns the defaults, and RecentFiles keeps whatever it
            // already held.
            if (texte is null) return s;
            using var doc = JsonDocument.Parse(texte);

            foreach (var p in SimpleProps())
            {
                // Read and write use the same filter, so only writable scalar properties ever
                // round-trip through the file.
                if (!p.CanWrite || !IsSimple(p.PropertyType)) continue;
                if (!doc.RootElement.TryGetProperty(p.Name, out var v)) continue;
                try
                {
                    var t = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                    // Enums are stored by name and parsed ignoring case, so a renamed or unknown
                    // member throws and is skipped, leaving that property at its default.
                    object? val = t.IsEnum
                        ? Enum.Parse(t, v.GetString() ?? "", ignoreCase: true)
                        : JsonSerializer.Deserialize(v, t);
                    // A JSON null never overwrites the default value.
                    if (val is not null) p.SetValue(s, val);
                }
                catch { }
            }

            if (doc.RootElement.TryGetProperty("_accounts", out var a))
            {
                foreach (var e in a.EnumerateArray())
                {
                    // Each account is parsed on its own, so one malformed entry drops only that
                    // account.
                    try
                    {
                        var plat = System.Enum.Parse<OnlinePlatform>(
                            e.GetProperty("platform").GetString() ?? "", ignoreCase: true);
                        var nom = e.GetProperty("username").GetString() ?? "";
                        var acc = new OnlineAccount(plat, nom);
                        if (e.TryGetProperty("isPrimary", out var pr)) acc.IsPrimary = pr.GetBoolean();
                        if (e.TryGetProperty("isMine", out var mi)) acc.IsMine = mi.GetBoolean();
                        if (e.TryGetProperty("isActive", out var ac)) acc.IsActive = ac.GetBoolean();
                        s.Accounts.Add(acc);
                    }
                    catch { }
                }
            }
            if (doc.RootElement.TryGetProperty("_shortcuts", out var sh))
            {
                foreach (var e in sh.EnumerateArray())
                {
                    try
                    {
                        var action = System.Enum.Parse<ShortcutAction>(
                            e.GetProperty("action").GetString() ?? "", ignoreCase: true);
                        // Saved shortcuts only override rows already in the catalogue. An unknown
                        // action throws and is skipped, and a duplicate action keeps the last
                        // entry.
                        var row = s.Shortcuts.FirstOrDefault(r => r.Action == action);
                        if (row is not null)
                            row.Binding = new ShortcutBinding(
                                e.GetProperty("key").GetString() ?? "",
                                e.GetProperty("modifiers").GetInt32());
                    }
                    catch { }
                }
            }
            // The migration must run after the saved shortcuts are applied, because it compares
            // against the loaded bindings.
            RemapAltTabIfStillDefault(s);
            ReprendreEchelleDeTexte(s, doc.RootElement);
            // The list is cleared before it is refilled, so a second Load never duplicates
            // entries. Empty strings are dropped.
            RecentFiles.Clear();
            if (doc.RootElement.TryGetProperty("_recentFiles", out var rf))
                foreach (var e in rf.EnumerateArray())
                    if (e.GetString() is { Length: > 0 } p) RecentFiles.Add(p);
        }
        catch { /* défauts */ }
        return s;
    }

    /// <summary>Reprend le zoom de texte persisté sous son ancien nom ("MovesTextScale",
    /// devenu <see cref="Settings.TextScale"/>, puis unifié entre l'Éditeur et l'Interface χ) :
    /// un utilisateur ayant personnalisé son zoom ne doit pas le perdre au premier démarrage
    /// après la montée de version.</summary>
    private static void ReprendreEchelleDeTexte(Settings settings, JsonElement root)
    {
        // Accepts only numeric JSON values. A string or a missing key gives null, which lets
        // Reprise fall back to the other key.
        double? Lire(string nom) =>
            root.TryGetProperty(nom, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d)
                ? d : null;

        settings.TextScale = CransDeTexte.Reprise(Lire("TextScale"), Lire("MovesTextScale"));
    }

    /// <summary>Migration : les raccourcis de fratrie restés sur l'ancien défaut Tab
    /// reprennent le défaut actuel du catalogue.</summary>
    private static void RemapAltTabIfStillDefault(Settings settings)
    {
        var systemMenuDefault = new ShortcutBinding("tab", 2);
        var siblingDefault = new ShortcutBinding("tab", 3);
        foreach (var row in settings.Shortcuts)
        {
            // Each action is remapped only while it still holds its old default, so a binding the
            // user picked on purpose is kept.
            if (row.Action == ShortcutAction.TreeSiblingNext && row.Binding.Equals(systemMenuDefault))
                row.Binding = ShortcutsCatalog.Default(row.Action);
            else if (row.Action == ShortcutAction.TreeSiblingPrev && row.Binding.Equals(siblingDefault))
                row.Binding = ShortcutsCatalog.Default(row.Action);
        }
    }

    /// <summary>
    /// Every change resets a single 500 ms timer. For example, changes at 0, 200 and 400 ms cause
    /// one write at about 900 ms.
    /// </summary>
    internal static void Save()
    {
        // Repousse la sauvegarde : les rafales de changements n'écrivent qu'une fois (sur le
        // minuteur, pas sur le thread d'affichage — l'écriture est synchrone), et le flag
        // garantit l'écriture du dernier état si l'arrêt du processus survient avant l'échéance.
        Interlocked.Exchange(ref _savePending, 1);
        // The exit handler is registered only once, on the first change, so a session with no
        // change writes nothing at exit.
        if (!_flushHooked)
        {
            _flushHooked = true;
            AppDomain.CurrentDomain.ProcessExit += (_, __) => FlushPendingSave();
        }
        // The timer is created without a due time. The Change call below is what arms it, and each
        // call pushes the deadline back.
        _saveTimer ??= new Timer(_ => FlushPendingSave());
        _saveTimer.Change(dueTime: 500, Timeout.Infinite);
    }

    private static void FlushPendingSave()
    {
        // The exchange clears the flag atomically, so the timer and process exit never both write
        // the same pending change.
        if (Interlocked.Exchange(ref _savePending, 0) == 1) SaveNow();
    }

    private static void SaveNow()
    {
        // SaveNow runs only from FlushPendingSave, which exists only after a change has gone
        // through Current, so Current is already loaded and never triggers Load here.
        lock (Gate)
        {
            try
            {
                if (_lectureEchouee)
                {
                    SaveFailure.Report("Réglages NON enregistrés : le fichier existant n'a pu être lu au démarrage.");
                    return;
                }
                var data = new Dictionary<string, object?>();
                foreach (var p in SimpleProps())
                {
                    if (!p.CanWrite || !IsSimple(p.PropertyType)) continue;
                    var v = p.GetValue(Current);
                    data[p.Name] = v is Enum e ? e.ToString() : v;
                }
                data["_accounts"] = Current.Accounts.Select(a => new Dictionary<string, object?>
                {
                    ["platform"] = a.Platform.ToString(),
                    ["username"] = a.Username,
                    ["isPrimary"] = a.IsPrimary,
                    ["isMine"] = a.IsMine,
                    ["isActive"] = a.IsActive,
                }).ToList();
                // Only customized shortcuts are written, so a row left at its catalogue default
                // follows later changes to that default.
                data["_shortcuts"] = Current.Shortcuts.Where(s => s.IsCustom).Select(s => new Dictionary<string, object?>
                {
                    ["action"] = s.Action.ToString(),
                    ["key"] = s.Binding.Key,
                    ["modifiers"] = s.Binding.ModifierMask,
                }).ToList();
                data["_recentFiles"] = RecentFiles;
                // The whole file is replaced in one write. A failure is reported and does not
                // throw, so the timer thread and the exit handler keep running.
                EcritureAtomique.Ecrire(FilePath, JsonSerializer.Serialize(data, Indente));
            }
            catch (Exception ex)
            {
                SaveFailure.Report("Réglages NON enregistrés : " + ex.Message);
            }
        }
    }

    /// <summary>Fichiers PGN récemment touchés, le plus récent d'abord. Fenêtre partagée de
    /// l'application : l'Éditeur l'alimente à l'ouverture et à l'enregistrement, le menu
    /// Fichier et l'accueil de l'Interface χ la lisent. Persistée sous la clé "_recentFiles".</summary>
    public static List<string> RecentFiles { get; } = [];
}
