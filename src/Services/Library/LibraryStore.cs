using System.Security.Cryptography;
using System.Text.Json;

namespace Dallenex.Windows.Services.Library;

public sealed class LibraryStore : IAsyncDisposable
{
    private readonly string _dir;
    private readonly PgnReplay? _replay;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly FenIndex _index = new();
    private readonly List<GameFolderRecord> _folders = [];
    private readonly List<LibraryGameRecord> _games = [];
    private readonly Dictionary<Guid, LibraryGameRecord> _gamesById = [];
    private readonly Dictionary<string, LibraryGameRecord> _dedupeKeys = new(StringComparer.Ordinal);
    // Journal des parties dont la date a déjà été rattrapée (une seule fois
    // par partie, applicable ou non) : évite de retenter les imports
    // antérieurs à ce correctif à chaque démarrage.
    private readonly HashSet<Guid> _dateBackfillAttempted = [];

    // Sérialisation de `WriteLibraryFiles` : deux écritures disque simultanées
    // (debounce vs `FlushAsync`, ou deux appels de `FlushAsync` concurrents)
    // pouvaient sinon finir dans le désordre et réécraser un état plus récent
    // par un plus ancien. Le `generation` est un numéro monotone des instantanés
    // demandés ; une écriture dont la génération est dépassée est ignorée.
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private int _writtenGeneration = -1;

    // Compteur de révision, incrémenté à chaque `ScheduleSave`.
    private int _revision;

    private bool _hasPendingChanges;
    private int _saveGeneration;
    private bool _indexLoaded;
    private bool _indexDirty;
    private Task? _rebuildTask;
    private volatile bool _rebuilding;
    private CancellationTokenSource? _saveCts;
    private bool _disposed;
    private byte[]? _pendingRecovery;

    public event Action<string>? SaveFailed;
    public event EventHandler<LibraryChangedEventArgs>? Changed;

    public int Revision => Volatile.Read(ref _revision);

    public string Directory => _dir;

    public TimeSpan SaveDebounce { get; init; } = TimeSpan.FromMilliseconds(800);

    public SmartFolderStore SmartFolders { get; } = new();

    /// <summary>
    /// <c>replay</c> est le helper production retournant les
    /// <see cref="PlyOccurrence"/> d'une partie (Pgn texte) ; le store ne
    /// crée pas de chantier UCI lui-même — il est injecté par le consommateur
    /// pour garder le store testable.
    /// </summary>
    public LibraryStore(string? directory = null, PgnReplay? replay = null)
    {
        _dir = directory ?? LibraryPaths.LibraryDir;
        _replay = replay;
        LibraryPaths.EnsureDirectory(_dir);
        // Les mutations des collections intelligentes sont persistées
        // par le même pipeline que le reste de la bibliothèque et déclenchent
        // donc le même ScheduleSave, puis `Changed` avec le kind `SmartFolders`.
        SmartFolders.Mutated += OnSmartFoldersMutated;
    }

    /// <summary>
    /// Relais du <see cref="SmartFolderStore.Mutated"/> : la révision
    /// est incrémentée via <see cref="ScheduleSaveLocked"/> (debounce +
    /// écriture atomique du <c>smartFolders.json</c>), puis l'event public
    /// <see cref="Changed"/> est levé immédiatement.
    /// </summary>
    private void OnSmartFoldersMutated()
    {
        // This handler uses a blocking wait because the event is synchronous. It must not be
        // raised from code that already holds `_gate`, or it deadlocks.
        _gate.Wait();
        try
        {
            ScheduleSaveLocked();
        }
        finally
        {
            _gate.Release();
        }
        Raise(LibraryChangeKind.SmartFolders);
    }

    private string FoldersFile => Path.Combine(_dir, "folders.json");
    private string LegacyCollectionsFile => Path.Combine(_dir, "collections.json");
    private string GamesFile => Path.Combine(_dir, "games.json");
    private string GamesBackupFile => Path.Combine(_dir, "games.json.bak");
    private string IndexFile => Path.Combine(_dir, "index.json");
    private string SmartFoldersFile => Path.Combine(_dir, "smartFolders.json");
    private string DateBackfillFile => Path.Combine(_dir, "dateBackfillAttempted.json");

    public async Task<IReadOnlyList<LibraryGameRecord>> GetGamesAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return _games.ToList();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlyList<GameFolderRecord>> GetFoldersAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return _folders.ToList();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<LibraryGameRecord?> GetGameAsync(Guid id)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return _gamesById.GetValueOrDefault(id);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> ContainsDedupeKeyAsync(string key)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return _dedupeKeys.ContainsKey(key);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlyList<LibraryGameRecord>> GetGamesInFolderAsync(Guid folderId)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return _games
                .Where(g => g.FolderId == folderId)
                .OrderByDescending(g => g.Date ?? DateTime.MinValue)
                .ToList();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<int> GetGameCountAsync(Guid folderId)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return _games.Count(g => g.FolderId == folderId);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task LoadAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            LoadLocked();
        }
        finally
        {
            _gate.Release();
        }
        Raise(LibraryChangeKind.Loaded);
    }

    private void LoadLocked()
    {
        _folders.Clear();
        _games.Clear();
        _gamesById.Clear();
        _dedupeKeys.Clear();
        _index.Clear();
        _dateBackfillAttempted.Clear();

        // Migration legacy : `collections.json` est lu en fallback puis
        // écrit sous le nouveau nom au premier flush.
        foreach (var candidate in new[] { FoldersFile, LegacyCollectionsFile })
        {
            // ReadOrDefault returning null moves on to the legacy name. The first file that reads
            // successfully wins, even when it holds an empty list.
            var loaded = LibraryJson.ReadOrDefault<List<GameFolderRecord>>(candidate);
            if (loaded is not null)
            {
                _folders.AddRange(loaded);
                break;
            }
        }

        if (File.Exists(GamesFile))
        {
            // Tolérance aux entrées invalides. Les entrées
            // corrompues sont écartées individuellement plutôt que d'invalider
            // toute la bibliothèque.
            // 1) Chemin normal : désérialisation directe du fichier.
            List<LibraryGameRecord>? loaded = null;
            try
            {
                using var stream = LibraryJson.OuvrirEnLecture(GamesFile);
                // An empty games.json goes to the tolerant path, where blank text leaves the
                // library empty and creates no archive.
                if (stream.Length > 0)
                {
                    loaded = JsonSerializer.Deserialize<List<LibraryGameRecord>>(stream, LibraryJson.Compact);
                }
            }
            catch
            {
                loaded = null;
            }

            if (loaded is not null)
            {
                LastLoadLostEntries = 0;
                ApplyLoadedGames(loaded);
            }
            else
            {
                // 2) Fichier illisible d'un bloc : lecture brute puis décodage
                //    tolérant ; racine non-tableau → sauvegarde + démarrage à vide.
                //    Ne pas re-throw (on garde le comportement historique
                //    « démarrer propre » pour rester récupérable).
                string? raw;
                try
                {
                    using var stream = LibraryJson.OuvrirEnLecture(GamesFile);
                    using var reader = new StreamReader(stream);
                    raw = reader.ReadToEnd();
                }
                catch
                {
                    raw = null;
                }
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    // When the file is unreadable or blank, the library starts empty and nothing
                    // is archived. The first flush then replaces games.json.
                    var (entries, lostCount, fatal) = DecodeGamesTolerant(raw);
                    if (fatal)
                    {
                        // Aucune entrée récupérable : on conserve une copie du
                        // fichier corrompu avant de démarrer à vide, pour ne
                        // pas l'écraser au premier flush.
                        QuarantineCorruptGamesFile(raw);
                    }
                    else
                    {
                        // Partial recovery also archives the raw file, because the next save drops
                        // the lost entries for good.
                        if (lostCount > 0) QuarantineCorruptGamesFile(raw);
                        LastLoadLostEntries = lostCount;
                        ApplyLoadedGames(entries);
                    }
                }
            }
        }

        _indexLoaded = false;
        _indexDirty = false;
        IndexNeedsRebuild = false;

        if (LibraryJson.ReadOrDefault<List<SmartFolderRecord>>(SmartFoldersFile) is { } smart)
            SmartFolders.Replace(smart);

        if (LibraryJson.ReadOrDefault<List<Guid>>(DateBackfillFile) is { } backfilled)
            foreach (var id in backfilled) _dateBackfillAttempted.Add(id);
    }

    /// <summary>
    /// Nombre d'entrées écartées par la désérialisation tolérante du dernier
    /// <see cref="LoadAsync"/>. Une valeur &gt; 0 a déclenché la copie de
    /// sauvegarde <c>games.json.corrupt-*</c> — l'UI peut prévenir l'utilisateur.
    /// </summary>
    public int LastLoadLostEntries { get; private set; }

    /// <summary>True tant que l'<see cref="FenIndex"/> en mémoire ne reflète
    /// pas les parties chargées (index.json absent ou obsolète) — le
    /// consommateur peut afficher un état « index en cours de préparation » au
    /// lieu d'interpréter un 0 résultat comme une absence réelle. Remis à
    /// <c>false</c> quand une reconstruction de l'index aboutit.</summary>
    public bool IndexNeedsRebuild { get; private set; }

    /// <summary>
    /// <see langword="true"/> tant qu'une reconstruction de l'index FEN tourne
    /// en arrière-plan.
    /// </summary>
    public bool IsRebuildingIndex => _rebuilding;

    /// <summary>
    /// Notification de l'état de la reconstruction FEN — true à l'entrée,
    /// false à la sortie (succès, abandon ou exception). Permet à l'UI de
    /// basculer la bannière « en préparation » sans poller.
    /// </summary>
    public event Action<bool>? IndexRebuildStateChanged;

    private void ApplyLoadedGames(List<LibraryGameRecord> decoded)
    {
        foreach (var loaded in decoded)
        {
            loaded.Normalize();
            _games.Add(loaded);
            _gamesById[loaded.Id] = loaded;
            // TryAdd keeps the first game for a duplicate key in the file. Later duplicates are
            // still loaded but are not reachable through the key.
            _dedupeKeys.TryAdd(loaded.DedupeKey, loaded);
        }
    }

    /// <summary>
    /// Désérialise un <c>games.json</c> brut en deux temps :
    /// (1) désérialisation directe du tableau ; (2) si elle échoue,
    /// <c>JsonDocument.Parse</c> + désérialisation entrée par entrée de
    /// <c>RootElement.EnumerateArray</c> pour récupérer les entrées valides
    /// autour d'une entrée invalide. Renvoie aussi le nombre d'entrées
    /// écartées, et <c>fatal</c> quand rien n'est récupérable.
    /// </summary>
    private static (List<LibraryGameRecord> entries, int lostCount, bool fatal) DecodeGamesTolerant(string raw)
    {
        // 1) Désérialisation directe : cas sain.
        try
        {
            var direct = JsonSerializer.Deserialize<List<LibraryGameRecord>>(raw, LibraryJson.Compact);
            if (direct is not null) return (direct, 0, false);
        }
        catch (JsonException) { /* on retombe sur la boucle tolérante */ }

        // 2) Reprise dégradée : parse "lâche" + EnumerateArray pour bénéficier
        //    du `catch` par entrée plutôt que de l'échec total de la
        //    désérialisation stricte.
        try
        {
            using var doc = JsonDocument.Parse(raw);
            // A root that parses but is not an array, such as an object, is unrecoverable and is
            // treated as fatal.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return ([], 0, fatal: true);

            var entries = new List<LibraryGameRecord>();
            int lost = 0;
            foreach (var element in doc.RootElement.EnumerateArray())
            {
                try
                {
                    var item = element.Deserialize<LibraryGameRecord>(LibraryJson.Compact);
                    if (item is not null) entries.Add(item);
                    else lost++;
                }
                catch
                {
                    lost++;
                }
            }
            // An array where no element decodes counts as fatal. In that case the file is archived
            // but no entries are applied.
            return entries.Count == 0 ? ([], lost, fatal: true) : (entries, lost, false);
        }
        catch
        {
            return ([], 0, fatal: true);
        }
    }

    /// <summary>
    /// Conserve une copie du fichier corrompu sous
    /// <c>games.json.corrupt-&lt;sha256&gt;</c>, pour ne pas l'écraser au
    /// premier flush suivant. Un échec est signalé via <see cref="SaveFailed"/>.
    /// </summary>
    private void QuarantineCorruptGamesFile(string raw)
    {
        // L'archive `.corrupt-<hash>` est intentionnellement
        // préservée (jamais renommée ni purgée par <see cref="FlushAsync"/>).
        // Raison : la corruption signale une perte d'historique utilisateur,
        // la copie sur disque rend possible une récupération manuelle.
        // L'archive est immuable d'un appel à l'autre (clé = SHA-256 des
        // octets bruts), donc l'idempotence de `LoadAsync` est triviale.
        try { _pendingRecovery = File.ReadAllBytes(GamesFile); }
        catch { _pendingRecovery = System.Text.Encoding.UTF8.GetBytes(raw); }
        try { PreservePendingRecovery(); }
        catch (Exception ex) { SaveFailed?.Invoke("Copie de récupération impossible : " + ex.Message); }
    }

    /// <summary>Écrit l'archive adressée par contenu (nom = SHA-256 hex des octets),
    /// sauf si une archive de même nom contient déjà les mêmes octets.
    /// <see cref="QuarantinedFile"/> pointe ensuite vers cette archive.</summary>
    private void PreservePendingRecovery()
    {
        if (_pendingRecovery is null) return;
        // The name is derived from the content, so loading the same corrupt file repeatedly reuses
        // one archive instead of piling up copies.
        var hash = Convert.ToHexString(SHA256.HashData(_pendingRecovery));
        var path = Path.Combine(_dir, $"games.json.corrupt-{hash}");
        // The bytes are compared so a file that already has this name is only rewritten when its
        // content differs.
        if (!File.Exists(path) || !File.ReadAllBytes(path).SequenceEqual(_pendingRecovery))
            File.WriteAllBytes(path, _pendingRecovery);
        QuarantinedFile = path;
        _pendingRecovery = null;
    }

    /// <summary>Chemin de l'archive <c>games.json.corrupt-*</c> si le chargement
    /// a dû en créer une ; <c>null</c> sinon. L'UI peut l'indiquer dans un
    /// message d'erreur — l'utilisateur sait alors où retrouver ses données pour
    /// tenter une récupération manuelle.</summary>
    public string? QuarantinedFile { get; private set; }

    // ------------------------------------------------------------------
    // Dossiers
    // ------------------------------------------------------------------

    public async Task<GameFolderRecord> CreateFolderAsync(string name, Guid? parentId = null)
    {
        var trimmed = name?.Trim() ?? "";
        // Names that are blank or only whitespace fall back to a default title. A name is never
        // stored empty.
        var folder = new GameFolderRecord { Name = trimmed.Length == 0 ? "Sans titre" : trimmed, ParentId = parentId };
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            _folders.Add(folder);
            ScheduleSaveLocked();
        }
        finally
        {
            _gate.Release();
        }
        Raise(LibraryChangeKind.Folders);
        return folder;
    }

    public async Task<bool> RenameFolderAsync(Guid id, string newName)
    {
        var trimmed = newName?.Trim() ?? "";
        // A blank new name is rejected, and the folder keeps its current name.
        if (trimmed.Length == 0) return false;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var folder = _folders.FirstOrDefault(f => f.Id == id);
            if (folder is null) return false;
            folder.Name = trimmed;
            ScheduleSaveLocked();
        }
        finally
        {
            _gate.Release();
        }
        Raise(LibraryChangeKind.Folders);
        return true;
    }

    /// <summary>
    /// Supprime le dossier et <b>ses parties</b>. CONTRAT DESTRUCTIF — les
    /// entrées sont supprimées définitivement, pas déplacées.
    /// </summary>
    public async Task DeleteFolderAsync(Guid id)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The index has to be loaded before games are removed from it. Otherwise a later lazy
            // load would bring back removed ids from index.json, whose game count would then also
            // be wrong.
            EnsureIndexLoadedLocked();
            var gameIds = _games.Where(g => g.FolderId == id).Select(g => g.Id).ToHashSet();
            _games.RemoveAll(g => g.FolderId == id);
            foreach (var gid in gameIds) _gamesById.Remove(gid);
            _folders.RemoveAll(f => f.Id == id);
            _index.RemoveGames(gameIds);
            if (gameIds.Count > 0) MarkIndexMutatedLocked();
            // A full rebuild is used instead of removing keys one by one, so a key that pointed to
            // a removed game goes back to a surviving game with the same key.
            RebuildDedupeKeysLocked();
            ScheduleSaveLocked();
        }
        finally
        {
            _gate.Release();
        }
        Raise(LibraryChangeKind.Folders);
    }

    // ------------------------------------------------------------------
    // Parties
    // ------------------------------------------------------------------

    /// <summary>
    /// Ajoute la partie si elle n'est pas un doublon ET enregistre son
    /// index FEN. Aucun consommateur ne doit persister une partie
    /// autrement — sinon elle serait invisible à la recherche par position.
    /// </summary>
    public async Task<LibraryGameRecord?> AddGameAsync(LibraryGameRecord game, CancellationToken cancel = default)
    {
        var added = await AddGamesAsync(new[] { game }, cancel).ConfigureAwait(false);
        return added.Count > 0 ? added[0] : null;
    }

    public async Task<IReadOnlyList<LibraryGameRecord>> AddGamesAsync(IEnumerable<LibraryGameRecord> games, CancellationToken cancel = default)
    {
        var candidats = new List<(LibraryGameRecord Game, string Key)>();
        foreach (var game in games)
        {
            game.Normalize();
            candidats.Add((game, game.DedupeKey));
        }
        if (candidats.Count == 0) return [];

        // Phase 1 (sous verrou, sans I/O disque) : ne retenir que les clés
        // réellement absentes de la bibliothèque courante et pas déjà vues
        // plus tôt dans ce lot — seules celles-là déclencheront un
        // rejeu, ce qui évite tout I/O inutile pour les doublons déjà
        // présents.
        var aRejouer = new List<(LibraryGameRecord Game, string Key)>();
        var vuesDansLeLot = new HashSet<string>(StringComparer.Ordinal);
        await _gate.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            foreach (var candidat in candidats)
            {
                // The key is only added to the batch set when it is absent from the library. The
                // first occurrence in the batch wins and later duplicates are never replayed.
                if (!_dedupeKeys.ContainsKey(candidat.Key) && vuesDansLeLot.Add(candidat.Key))
                    aRejouer.Add(candidat);
            }
        }
        finally
        {
            _gate.Release();
        }
        if (aRejouer.Count == 0) return [];

        // Phase 2 (HORS verrou) : rejeu PGN via `_replay` — un replay réel
        // invoque un chantier UCI async, qu'on ne veut pas exécuter en
        // tenant le verrou. Le contenu de la bibliothèque peut changer entre
        // les deux phases ; la Phase 3 en tient compte en re-vérifiant chaque
        // candidat sous verrou.
        var occurrences = new List<IReadOnlyList<PlyOccurrence>>(aRejouer.Count);
        foreach (var candidat in aRejouer)
        {
            cancel.ThrowIfCancellationRequested();
            IReadOnlyList<PlyOccurrence> occ = [];
            if (_replay is not null)
            {
                // A replay failure indexes the game with no positions instead of rejecting it. The
                // game is still added but is not found by position search.
                try { occ = await _replay(candidat.Game.Pgn, cancel).ConfigureAwait(false); }
                catch { occ = []; }
            }
            occurrences.Add(occ);
        }

        // Phase 3 (sous verrou, court) : ré-vérifier chaque candidat puis
        // attacher l'index déjà calculé et persister. Le coût coûteux a
        // lieu en phase 2, hors verrou.
        var ajoutees = new List<LibraryGameRecord>(aRejouer.Count);
        await _gate.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            EnsureIndexLoadedLocked();
            for (int i = 0; i < aRejouer.Count; i++)
            {
                var (game, dedupe) = aRejouer[i];
                // This re-checks the key under the gate. Another AddGamesAsync or an update may
                // have claimed the same key during phase 2, and in that case the candidate is
                // dropped silently.
                if (!_dedupeKeys.TryAdd(dedupe, game)) continue;
                _games.Add(game);
                _gamesById[game.Id] = game;
                _index.AddGame(game.Id, occurrences[i]);
                ajoutees.Add(game);
            }
            if (ajoutees.Count > 0)
            {
                MarkIndexMutatedLocked();
                ScheduleSaveLocked();
            }
        }
        finally
        {
            _gate.Release();
        }
        if (ajoutees.Count > 0) Raise(LibraryChangeKind.Games);
        return ajoutees;
    }

    public async Task<bool> UpdatePgnAsync(Guid gameId, string pgn, string? analysisCacheKey = null, CancellationToken cancel = default)
    {
        IReadOnlyList<PlyOccurrence> occurrences = [];
        if (_replay is not null)
        {
            try { occurrences = await _replay(pgn, cancel).ConfigureAwait(false); }
            catch { occurrences = []; }
        }
        await _gate.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            if (!_gamesById.TryGetValue(gameId, out var game)) return false;
            EnsureIndexLoadedLocked();
            // The old key has to be removed while the game still holds the old PGN, because
            // DedupeKey is derived from the game's content and changes with it.
            OublierCleLocked(game);
            game.Pgn = pgn;
            game.AnalysisCacheKey = analysisCacheKey;
            // The indexer overwrites the entry, so if another game already had the new key, this
            // game now owns it in the table.
            _dedupeKeys[game.DedupeKey] = game;
            _index.RemoveGame(gameId);
            _index.AddGame(gameId, occurrences);
            MarkIndexMutatedLocked();
            // Le PGN a changé : le rattrapage de date depuis ce PGN peut
            // donc être retenté.
            if (_dateBackfillAttempted.Remove(gameId)) SaveDateBackfillLocked();
            ScheduleSaveLocked();
        }
        finally
        {
            _gate.Release();
        }
        Raise(LibraryChangeKind.Games);
        return true;
    }

    public async Task<bool> RemoveGameAsync(Guid id)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!_gamesById.TryGetValue(id, out var game)) return false;
            EnsureIndexLoadedLocked();
            _games.RemoveAll(g => g.Id == id);
            _gamesById.Remove(id);
            OublierCleLocked(game);
            _index.RemoveGame(id);
            MarkIndexMutatedLocked();
            ScheduleSaveLocked();
        }
        finally
        {
            _gate.Release();
        }
        Raise(LibraryChangeKind.Games);
        return true;
    }

    /// <summary>
    /// Suppression en masse de parties par identifiant. Renvoie le nombre de
    /// parties supprimées.
    /// </summary>
    public async Task<int> RemoveGamesAsync(IEnumerable<Guid> ids)
    {
        var wanted = ids.ToHashSet();
        // Duplicate ids collapse in the set. An empty input returns before taking the gate.
        if (wanted.Count == 0) return 0;
        int removed;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            EnsureIndexLoadedLocked();
            removed = _games.RemoveAll(g => wanted.Contains(g.Id));
            foreach (var gid in wanted)
                if (_gamesById.Remove(gid, out var g)) OublierCleLocked(g);
            if (removed > 0)
            {
                _index.RemoveGames(wanted);
                MarkIndexMutatedLocked();
                ScheduleSaveLocked();
            }
        }
        finally
        {
            _gate.Release();
        }
        if (removed > 0) Raise(LibraryChangeKind.Games);
        return removed;
    }

    /// <summary>
    /// Déplace une partie vers un dossier (ou la racine si <paramref name="folderId"/>
    /// est null). No-op si la partie s'y trouve déjà.
    /// </summary>
    public async Task<bool> MoveGameAsync(Guid gameId, Guid? folderId)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!_gamesById.TryGetValue(gameId, out var game)) return false;
            // A move to the same folder does nothing and raises no Changed event.
            if (game.FolderId == folderId) return true;
            game.FolderId = folderId;
            ScheduleSaveLocked();
        }
        finally
        {
            _gate.Release();
        }
        Raise(LibraryChangeKind.Games);
        return true;
    }

    /// <summary>
    /// Déplace plusieurs parties en un coup vers un dossier (drag multi-sélection
    /// → dossier). N'émet qu'une notification.
    /// </summary>
    public async Task MoveGamesAsync(IReadOnlyCollection<Guid> gameIds, Guid? folderId)
    {
        var changed = false;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            foreach (var id in gameIds)
            {
                if (_gamesById.TryGetValue(id, out var game) && game.FolderId != folderId)
                {
                    game.FolderId = folderId;
                    changed = true;
                }
            }
            if (changed)
                ScheduleSaveLocked();
        }
        finally
        {
            _gate.Release();
        }
        if (changed)
            Raise(LibraryChangeKind.Games);
    }

    /// <summary>
    /// Met à jour la clé de cache d'analyse d'une partie.
    /// </summary>
    public async Task<bool> SetAnalysisCacheKeyAsync(Guid gameId, string? key)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!_gamesById.TryGetValue(gameId, out var game)) return false;
            if (game.AnalysisCacheKey == key) return true;
            game.AnalysisCacheKey = key;
            ScheduleSaveLocked();
        }
        finally
        {
            _gate.Release();
        }
        Raise(LibraryChangeKind.Games);
        return true;
    }

    public async Task<bool> SetLastMatchedAtAsync(Guid gameId, DateTime date)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!_gamesById.TryGetValue(gameId, out var game)) return false;
            game.LastMatchedAt = date;
            ScheduleSaveLocked();
        }
        finally
        {
            _gate.Release();
        }
        Raise(LibraryChangeKind.Games);
        return true;
    }

    /// <summary>
    /// Met à jour les champs persistés d'une partie si elle est encore
    /// présente (l'utilisateur a pu la supprimer entre-temps — on ne fait
    /// rien dans ce cas). Utilisé pour compléter la clé de cache d'analyse,
    /// la date précise, la plateforme et la classification d'ouverture d'une
    /// partie déjà importée. Tout argument <see langword="null"/> est ignoré.
    /// </summary>
    public async Task<bool> UpdateMetadataIfPresentAsync(string dedupeKey, string? analysisCacheKey = null, DateTime? preciseDate = null, string? platform = null,
        string? ecoCode = null, string? ecoName = null, string? ecoFamily = null, int? openingClassVersion = null)
    {
        var changed = false;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!_dedupeKeys.TryGetValue(dedupeKey, out var game)) return false;
            if (analysisCacheKey is not null && game.AnalysisCacheKey != analysisCacheKey)
            {
                game.AnalysisCacheKey = analysisCacheKey;
                changed = true;
            }
            // A precise date only replaces a missing date, or a date at midnight UTC. A date that
            // already has a time of day is never overwritten.
            if (preciseDate is { } d && (game.Date is not { } existing || (IsMidnightUtc(existing) && d != existing)))
            {
                game.Date = d;
                changed = true;
            }
            if (platform is not null && game.Platform != platform)
            {
                game.Platform = platform;
                changed = true;
            }
            if (ecoCode is not null && game.EcoCode != ecoCode)
            {
                game.EcoCode = ecoCode;
                changed = true;
            }
            if (ecoName is not null && game.EcoName != ecoName)
            {
                game.EcoName = ecoName;
                changed = true;
            }
            if (ecoFamily is not null && game.EcoFamily != ecoFamily)
            {
                game.EcoFamily = ecoFamily;
                changed = true;
            }
            if (openingClassVersion is { } version && game.OpeningClassVersion != version)
            {
                game.OpeningClassVersion = version;
                changed = true;
            }
            if (changed) ScheduleSaveLocked();
        }
        finally
        {
            _gate.Release();
        }
        if (changed) Raise(LibraryChangeKind.Games);
        return changed;
    }

    /// <summary>
    /// Une date sans composante horaire (<c>yyyy.MM.dd</c>, parsée à minuit
    /// UTC pile) est considérée comme une date seule, candidate au rattrapage
    /// d'une date précise.
    /// </summary>
    public static bool IsMidnightUtc(DateTime d)
    {
        var utc = d.ToUniversalTime();
        // Milliseconds are ignored. Local dates are converted first, so a local midnight only
        // counts when the local zone is UTC.
        return utc.Hour == 0 && utc.Minute == 0 && utc.Second == 0;
    }

    /// <summary>
    /// Parties dont la date n'a pas d'horaire (minuit UTC) et dont le
    /// rattrapage de date n'a pas encore été tenté.
    /// </summary>
    public async Task<IReadOnlyList<LibraryGameRecord>> GetDateBackfillCandidatesAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            return [.. _games.Where(g => g.Date is { } d && IsMidnightUtc(d) && !_dateBackfillAttempted.Contains(g.Id))];
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Enregistre le résultat d'un rattrapage de date : la tentative est
    /// toujours journalisée, seul <paramref name="precise"/> décide si la date
    /// de la partie change.
    /// </summary>
    public async Task ApplyDateBackfillAsync(Guid gameId, DateTime? precise)
    {
        var changed = false;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The attempt is recorded even when the game no longer exists or no date is found, so
            // it is never offered again.
            _dateBackfillAttempted.Add(gameId);
            // The journal is written right away in its own file, apart from the debounced save. A
            // write failure only means the backfill is retried later.
            SaveDateBackfillLocked();
            if (precise is { } d && _gamesById.TryGetValue(gameId, out var game)
                && game.Date != d)
            {
                game.Date = d;
                changed = true;
                ScheduleSaveLocked();
            }
        }
        finally
        {
            _gate.Release();
        }
        if (changed) Raise(LibraryChangeKind.Games);
    }

    // ------------------------------------------------------------------
    // Tags
    // ------------------------------------------------------------------

    public async Task<bool> AddTagAsync(Guid tagId, Guid gameId)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!_gamesById.TryGetValue(gameId, out var game)) return false;
            // Adding a tag that is already there does nothing, so TagIds never holds duplicates
            // from this path.
            if (game.TagIds.Contains(tagId)) return true;
            game.TagIds.Add(tagId);
            ScheduleSaveLocked();
        }
        finally
        {
            _gate.Release();
        }
        Raise(LibraryChangeKind.Tags);
        return true;
    }

    public async Task<bool> RemoveTagAsync(Guid tagId, Guid gameId)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!_gamesById.TryGetValue(gameId, out var game)) return false;
            if (!game.TagIds.Remove(tagId)) return true;
            ScheduleSaveLocked();
        }
        finally
        {
            _gate.Release();
        }
        Raise(LibraryChangeKind.Tags);
        return true;
    }

    /// <summary>
    /// Retire un tag de toutes les parties ; renvoie le nombre de parties
    /// touchées.
    /// </summary>
    public async Task<int> PurgeTagAsync(Guid tagId)
    {
        var touched = 0;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            foreach (var game in _games)
                if (game.TagIds.Remove(tagId)) touched++;
            if (touched > 0) ScheduleSaveLocked();
        }
        finally
        {
            _gate.Release();
        }
        if (touched > 0) Raise(LibraryChangeKind.Tags);
        return touched;
    }

    // ------------------------------------------------------------------
    // Import PGN batch
    // ------------------------------------------------------------------

    public sealed record ImportResult(IReadOnlyList<LibraryGameRecord> Imported, int Duplicates, int Unreadable)
    {
        /// <summary>Parties rencontrées au total (importées + doublons + illisibles).</summary>
        public int Total => Imported.Count + Duplicates + Unreadable;
    }

    /// <summary>La garde taille appartient au store — l'import PGN est
    /// lu puis découpé en mémoire. Le fichier est inspecté en <c>Length</c>
    /// avant <see cref="PgnText.ReadAsync"/>.</summary>
    public const long MaxImportBytes = 64L * 1024 * 1024;

    /// <summary>Nombre maximal de parties par import, même sous
    /// <see cref="MaxImportBytes"/> — refus explicite au-delà plutôt que
    /// traitement quasi-infini.</summary>
    public const int MaxImportGames = 2000;

    /// <summary>Renvoie un message d'explication si <paramref name="path"/>
    /// dépasse <see cref="MaxImportBytes"/>, ou <see langword="null"/> si le
    /// fichier est dans la limite (y compris inaccessible, dans quel cas le
    /// prochain I/O produira son propre diagnostic).</summary>
    public static string? OversizedPgnRefusal(string path)
    {
        long size;
        try { size = new FileInfo(path).Length; }
        catch { return null; }
        // A size exactly equal to the limit is accepted. Integer division rounds the reported
        // megabytes down, so 64.5 Mo is shown as 64.
        if (size <= MaxImportBytes) return null;
        return $"Fichier PGN trop volumineux ({size / 1_048_576} Mo) : "
            + $"l'import est limité à {MaxImportBytes / 1_048_576} Mo.";
    }

    /// <summary>Importe un fichier PGN après vérification de sa taille.</summary>
    public async Task<ImportResult> ImportPgnFileAsync(string path, Guid? folderId = null, CancellationToken cancel = default)
    {
        var refusal = OversizedPgnRefusal(path);
        if (refusal is not null) throw new InvalidOperationException(refusal);
        var text = await PgnText.ReadAsync(path, cancel).ConfigureAwait(false);
        return await ImportPgnTextAsync(text, folderId, cancel).ConfigureAwait(false);
    }

    public async Task<ImportResult> ImportPgnTextAsync(string pgnText, Guid? folderId = null, CancellationToken cancel = default)
    {
        // Même garde pour les appelants qui passent le texte directement.
        if (pgnText.Length > MaxImportBytes)
        {
            throw new InvalidOperationException(
                $"PGN trop volumineux ({pgnText.Length / 1_048_576} Mo) : "
                + $"l'import est limité à {MaxImportBytes / 1_048_576} Mo.");
        }

        // Refuser les parties au-delà de <see cref="MaxImportGames"/> avant
        // même de bâtir les candidats.
        var bruts = PgnSplitter.Split(pgnText);
        // The whole text is still split before the count is checked. The limit only stops the
        // parsing and replay of candidates.
        if (bruts.Count > MaxImportGames)
        {
            throw new InvalidOperationException(
                $"Import refusé : ce PGN contient {bruts.Count} parties, "
                + $"l'import est limité à {MaxImportGames} parties à la fois.");
        }

        var candidats = new List<LibraryGameRecord>(bruts.Count);
        int unreadable = 0;
        foreach (var raw in bruts)
        {
            cancel.ThrowIfCancellationRequested();
            var game = PgnSplitter.ToLibraryGame(raw, folderId);
            // A block that cannot be parsed counts as unreadable and does not stop the import.
            if (game is null) { unreadable++; continue; }
            candidats.Add(game);
        }

        var added = await AddGamesAsync(candidats, cancel).ConfigureAwait(false);
        // Duplicates count both games already in the library and repeats inside this text. An
        // example: 10 readable games with 7 added gives 3 duplicates.
        return new ImportResult(added, candidats.Count - added.Count, unreadable);
    }

    // ------------------------------------------------------------------
    // Index FEN
    // ------------------------------------------------------------------

    /// <summary>
    /// Charge l'index depuis le disque si nécessaire. En cas de fichier
    /// absent ou obsolète (nombre de parties ou version différents), pose
    /// <see cref="IndexNeedsRebuild"/> ; la reconstruction est démarrée par
    /// les appelants de recherche. Une bibliothèque vide sort sans
    /// reconstruction et sans bannière « index en cours de préparation ».
    /// </summary>
    private void EnsureIndexLoadedLocked()
    {
        // While IndexNeedsRebuild is set, no disk load is retried. The flag is only cleared by a
        // finished rebuild or by LoadLocked.
        if (_indexLoaded || IndexNeedsRebuild) return;
        if (TryLoadIndexFromDiskLocked()) { _indexLoaded = true; return; }

        // An empty library is treated as loaded, so no rebuild is started and no "in preparation"
        // state is shown for zero games.
        if (_games.Count == 0)
        {
            // Bibliothèque vide : index légitimement « rien à charger ». Ne
            // pas planifier un rebuild vide à chaque premier lookup.
            _indexLoaded = true;
            return;
        }

        IndexNeedsRebuild = true;
        // Les appelants (MatchesAsync, PositionHitsAsync) démarrent la
        // reconstruction quand un helper de rejeu est disponible.
    }

    /// <summary>
    /// Tente de lire <c>index.json</c> sans rebuild. <c>true</c> uniquement si
    /// le fichier existe ET correspond aux parties actuelles (longueur
    /// identique) et au format actuel.
    /// </summary>
    private bool TryLoadIndexFromDiskLocked()
    {
        var persisted = LibraryJson.ReadOrDefault<PositionIndexFileRecord>(IndexFile);
        // Un index écrit dans un autre format de clés est rejeté ici et
        // reconstruit, au prix d'un rejeu PGN complet.
        if (persisted is null || persisted.GamesCount != _games.Count) return false;
        // Version 3 is the only key format accepted. Any other version is rejected and triggers a
        // full PGN replay.
        if (persisted.Version != 3) return false;
        _index.LoadFrom(persisted);
        return true;
    }

    private void MarkIndexMutatedLocked()
    {
        _indexDirty = true;
        Interlocked.Increment(ref _indexMutationStamp);
    }

    /// <summary>
    /// À appeler depuis un contexte déjà sous <c>_gate</c>. Idempotent :
    /// tant qu'une reconstruction tourne, les demandeurs suivants attendent
    /// la même tâche ; celle-ci recommence depuis un instantané frais si une
    /// mutation a modifié le contenu pendant le rejeu.
    /// </summary>
    private Task StartRebuildLocked(IProgress<double>? progress)
    {
        if (_rebuildTask is null)
        {
            _rebuilding = true;
            // The rebuild runs on the pool so that the caller holding `_gate` returns at once, and
            // the rebuild's own gate waits do not deadlock.
            _rebuildTask = Task.Run(() => RebuildIndexCoreAsync(progress));
        }
        // Sinon : un rebuild tourne déjà, le NOUVEAU demandeur attend
        // le même task.
        return _rebuildTask;
    }

    private async Task RebuildIndexCoreAsync(IProgress<double>? progress)
    {
        IndexRebuildStateChanged?.Invoke(true);
        try
        {
            while (!_disposed)
            {
                List<(Guid Id, string Pgn)> snapshot;
                int stamp;
                await _gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    // The stamp is read under the gate together with the snapshot, so every
                    // mutation after this point changes the stamp and makes this snapshot stale.
                    stamp = Volatile.Read(ref _indexMutationStamp);
                    snapshot = _games.Select(g => (g.Id, g.Pgn)).ToList();
                }
                finally
                {
                    _gate.Release();
                }
                var built = new List<(Guid, IReadOnlyList<PlyOccurrence>)>(snapshot.Count);
                bool restart = false;
                for (int i = 0; i < snapshot.Count && !restart; i++)
                {
                    if (_disposed) return;
                    // Re-stamp inter-itération : une mutation arrivée PENDANT
                    // le rejeu — on bascule sur le prochain tour de la boucle
                    // `while` externe pour reprendre un instantané frais, au
                    // lieu de continuer à rejouer des parties obsolètes.
                    if (Volatile.Read(ref _indexMutationStamp) != stamp)
                    {
                        restart = true;
                        break;
                    }

                    try
                    {
                        // `_replay` is never null here, because every caller of StartRebuildLocked
                        // checks it first. None is passed as the token, so the only ways to stop
                        // are disposal or the stamp changing.
                        var occ = await _replay!(snapshot[i].Pgn, CancellationToken.None).ConfigureAwait(false);
                        built.Add((snapshot[i].Id, occ));
                    }
                    catch
                    {
                        // Une partie illisible est exclue de l'index — sans bloquer le rebuild.
                    }

                    // Max with 1 keeps the divisor non-zero. With 3 games, the progress reports
                    // are 0.33, 0.67 and 1.0.
                    progress?.Report((i + 1) / (double)Math.Max(snapshot.Count, 1));
                }

                await _gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    // This check runs under the gate, so no mutation can slip in between it and
                    // the swap of the index contents below. `continue` takes a fresh snapshot on
                    // the next pass of the outer loop.
                    if (Volatile.Read(ref _indexMutationStamp) != stamp)
                    {
                        // Une mutation est arrivée pendant le rejeu : on
                        // relance depuis un nouvel instantané au lieu de
                        // valider un index obsolète.
                        continue;
                    }
                    if (_disposed) return;
                    _index.Clear();
                    foreach (var (id, occ) in built)
                        _index.AddGame(id, occ);
                    _indexLoaded = true;
                    IndexNeedsRebuild = false;
                    // The rebuilt index is marked dirty so the next snapshot includes it and
                    // index.json is rewritten with the current game count.
                    _indexDirty = true;
                    ScheduleSaveLocked();
                    return;
                }
                finally
                {
                    _gate.Release();
                }
            }
        }
        finally
        {
            try
            {
                await _gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    // The task is cleared under the gate, so StartRebuildLocked either sees the
                    // running task or starts a new one. It never sees a finished task that is
                    // still set.
                    _rebuildTask = null;
                }
                finally
                {
                    _gate.Release();
                }
            }
            catch (ObjectDisposedException) { }
            _rebuilding = false;
            IndexRebuildStateChanged?.Invoke(false);
            // Prévient les consommateurs que la reconstruction est terminée.
            Raise(LibraryChangeKind.Games);
        }
    }

    /// <summary>
    /// Indexe une partie déjà persistée (import batch ou sauvegarde depuis
    /// l'analyse). Filtre les écritures sur des IDs inconnus.
    /// </summary>
    public async Task IndexGameAsync(Guid gameId, IEnumerable<PlyOccurrence> occurrences)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Ids that are unknown are ignored, so an index entry never outlives its game.
            if (!_gamesById.ContainsKey(gameId)) return;
            EnsureIndexLoadedLocked();
            _index.RemoveGame(gameId);
            _index.AddGame(gameId, occurrences);
            MarkIndexMutatedLocked();
            ScheduleSaveLocked();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Incrémenté à chaque mutation de l'index (<see cref="MarkIndexMutatedLocked"/>).
    /// Une reconstruction dont l'instantané est dépassé recommence.
    /// </summary>
    private int _indexMutationStamp;

    public async Task<PositionMatches> MatchesAsync(string fen, Guid? folderId = null,
        string? playedBy = null, bool playedAsWhite = true)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            EnsureIndexLoadedLocked();
            // Premier lookup après un démarrage dont l'index était absent
            // ou obsolète : reconstruire en arrière-plan.
            if (IndexNeedsRebuild && _replay is not null && !_disposed)
                StartRebuildLocked(null);

            return _index.Matches(
                fen,
                id => _gamesById.TryGetValue(id, out var g)
                    ? new IndexedGameInfo(g.Id, g.Result, g.FolderId, g.White, g.Black)
                    : (IndexedGameInfo?)null,
                folderId, playedBy, playedAsWhite);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Reconstruit entièrement l'index FEN depuis les parties persistées, en
    /// arrière-plan, et attend la fin de la reconstruction (ou l'annulation
    /// de l'attente).
    /// </summary>
    public async Task RebuildIndexAsync(IProgress<double>? progress = null, CancellationToken cancel = default)
    {
        if (_replay is null) return;
        Task rebuildTask;
        await _gate.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            rebuildTask = StartRebuildLocked(progress);
        }
        finally
        {
            _gate.Release();
        }
        // Cancelling this only stops the wait. The rebuild itself keeps running and is shared with
        // other callers.
        await rebuildTask.WaitAsync(cancel).ConfigureAwait(false);
    }

    public async Task<List<PositionHit>> PositionHitsAsync(string fen)
    {
        // Sous verrou AUSSI. `PositionSearch.Trouver` parcourt
        // l'index et les parties, qu'une mutation ou une reconstruction
        // peuvent modifier en parallèle.
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            EnsureIndexLoadedLocked();
            if (IndexNeedsRebuild && _replay is not null && !_disposed)
                StartRebuildLocked(null);

            return PositionSearch.Trouver(_index, fen,
                id => _gamesById.TryGetValue(id, out var g)
                    ? new IndexedGameInfo(g.Id, g.Result, g.FolderId, g.White, g.Black)
                    : (IndexedGameInfo?)null);
        }
        finally
        {
            _gate.Release();
        }
    }

    private void ScheduleSaveLocked()
    {
        Interlocked.Increment(ref _revision);
        _saveGeneration++;
        _hasPendingChanges = true;
        // Cancelling the previous debounce means only the last mutation in a burst writes. With
        // the default of 800 ms, the write happens 800 ms after the last change.
        _saveCts?.Cancel();
        _saveCts?.Dispose();
        var cts = new CancellationTokenSource();
        _saveCts = cts;
        var delay = SaveDebounce;
        // Fire-and-forget : le debounce ne dispose pas et ne joint pas. Aucune
        // écriture disque ne tourne sur le thread appelant — `FlushAsync` est
        // la seule écriture attendue par l'appelant. Les erreurs remontent
        // via `SaveFailed`.
        _ = Task.Run(async () =>
        {
            try
            {
                // A zero or negative debounce skips the delay but still writes on a pool thread,
                // never on the caller's thread.
                if (delay > TimeSpan.Zero) await Task.Delay(delay, cts.Token).ConfigureAwait(false);
                if (cts.IsCancellationRequested) return;
                int generation;
                Snapshot snapshot;
                await _gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Une planification plus récente ou un FlushAsync a déjà
                    // pris le relais.
                    if (cts.IsCancellationRequested || !_hasPendingChanges) return;
                    generation = _saveGeneration;
                    snapshot = SnapshotLocked();
                }
                finally
                {
                    _gate.Release();
                }
                var failure = await WriteGuardedAsync(snapshot, generation).ConfigureAwait(false);
                await _gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    if (failure is null)
                    {
                        // L'instantané projeté est désormais le disque.
                        if (_saveGeneration == generation)
                        {
                            _hasPendingChanges = false;
                            _indexDirty = false;
                            // The failure report is only re-armed when this write covered the
                            // latest state. FlushAsync re-arms it on any success.
                            _didReportSaveFailure = false;
                        }
                        return;
                    }
                    ReportSaveFailureLocked(failure, "ScheduleSave");
                }
                finally
                {
                    _gate.Release();
                }
            }
            catch (OperationCanceledException) { /* annulation normale */ }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Rapporte un échec d'écriture au plus une fois tant que le
    /// disque reste indisponible, pour éviter le spam d'événements UI.
    /// Remis à false par une écriture suivante qui réussit.
    /// </summary>
    private bool _didReportSaveFailure;

    private void ReportSaveFailureLocked(string description, string origin)
    {
        if (_didReportSaveFailure) return;
        _didReportSaveFailure = true;
        SaveFailed?.Invoke(
            $"Impossible d'enregistrer la bibliothèque sur le disque ({origin} : {description}). " +
            "Vos modifications sont conservées et seront réenregistrées automatiquement.");
    }

    /// <summary>Instantané de l'état persisté — produit sous
    /// <c>_gate</c>, consommé par <see cref="WriteGuardedAsync"/> HORS
    /// du verrou. L'écriture disque utilise ainsi les valeurs du moment de
    /// la capture, même si une mutation concurrente planifie une seconde
    /// écriture avant la fin de la première.</summary>
    private sealed record Snapshot(
        List<GameFolderRecord> Folders,
        List<LibraryGameRecord> Games,
        PositionIndexFileRecord? Index,
        List<SmartFolderRecord> SmartFolders);

    // Compteurs d'instantanés et d'écritures disque.
    internal int SnapshotCount;
    internal int WriteCount;

    private Snapshot SnapshotLocked()
    {
        Interlocked.Increment(ref SnapshotCount);
        return SnapshotContentLocked();
    }

    /// <summary>
    /// Capture l'état persistant sous <c>_gate</c> ; les parties sont clonées
    /// pour que les mutations ultérieures n'affectent pas la sérialisation.
    /// L'index n'est inclus que s'il est chargé et modifié.
    /// </summary>
    private Snapshot SnapshotContentLocked()
    {
        return new Snapshot(
            Folders: _folders.ToList(),
            Games: _games.Select(CloneForWrite).ToList(),
            Index: _indexLoaded && _indexDirty ? _index.Snapshot(_games.Count) : null,
            SmartFolders: SmartFolders.SnapshotForWrite());
    }

    private static LibraryGameRecord CloneForWrite(LibraryGameRecord g)
    {
        return new LibraryGameRecord
        {
            Id = g.Id, FolderId = g.FolderId, White = g.White, Black = g.Black,
            WhiteElo = g.WhiteElo, BlackElo = g.BlackElo, TimeControl = g.TimeControl,
            Result = g.Result, Date = g.Date, EcoCode = g.EcoCode, EcoName = g.EcoName,
            EcoFamily = g.EcoFamily, OpeningClassVersion = g.OpeningClassVersion,
            Platform = g.Platform, Url = g.Url, Pgn = g.Pgn, AddedAt = g.AddedAt,
            TagIds = [.. g.TagIds],
            LastMatchedAt = g.LastMatchedAt,
            AnalysisCacheKey = g.AnalysisCacheKey,
        };
    }

    /// <summary>
    /// Écriture disque sérialisée par <c>_writeGate</c> : une écriture
    /// porteuse d'une génération dépassée par une écriture plus récente est
    /// ignorée (sa donnée est déjà supplantée). Renvoie le message d'erreur,
    /// ou <c>null</c> en cas de succès.</summary>
    private async Task<string?> WriteGuardedAsync(Snapshot s, int generation)
    {
        await _writeGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A snapshot whose generation is older than the last one written is dropped, because a
            // newer state is already on disk or about to be. Equal generations are still written,
            // since the debounce and a flush can carry the same number.
            if (generation < _writtenGeneration)
                return null;
            try
            {
                // The generation is recorded before the write is attempted, so a failed write
                // still makes older pending snapshots obsolete. The next mutation schedules a
                // fresh generation that retries.
                _writtenGeneration = generation;
                // Any corrupt-file archive still waiting from a failed load is written before
                // games.json is replaced. Otherwise the first flush would overwrite the only copy
                // of the corrupted data.
                PreservePendingRecovery();
                WriteLibraryFiles(s);
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>Écrit les fichiers de la bibliothèque depuis <paramref name="s"/>.
    /// Mutualisée entre <see cref="ScheduleSaveLocked"/> (debounce
    /// post-mutation) et <see cref="FlushAsync"/>.</summary>
    private void WriteLibraryFiles(Snapshot s)
    {
        Interlocked.Increment(ref WriteCount);
        LibraryPaths.EnsureDirectory(_dir);
        LibraryJson.WriteAtomic(FoldersFile, s.Folders);
        // Écriture du fichier temporaire d'abord (le fichier-cible
        // reste intact), copie de l'ancien games.json vers games.json.bak, puis
        // commit du temporaire sur le fichier final.
        var tmpGames = LibraryJson.WriteTemp(GamesFile, s.Games);
        // The backup copy is taken after the temporary file is complete and before the commit. If
        // the process dies at any point, either the old games.json or its .bak copy is intact.
        BackupGamesFile();
        LibraryJson.CommitTemp(tmpGames, GamesFile);
        // `index.json` n'est écrit que si l'index chargé a été modifié.
        if (s.Index is not null)
            LibraryJson.WriteAtomic(IndexFile, s.Index);
        // L'archive `.corrupt-<hash>` n'est jamais nettoyée ici —
        // elle doit rester disponible pour une récupération manuelle.
        LibraryJson.WriteAtomic(SmartFoldersFile, s.SmartFolders);
    }

    /// <summary>Copie <c>games.json</c> vers <c>games.json.bak</c> avant son
    /// remplacement. Best-effort : un échec I/O ne doit pas bloquer
    /// l'enregistrement de la version principale.</summary>
    private void BackupGamesFile()
    {
        try
        {
            if (!File.Exists(GamesFile)) return;
            File.Copy(GamesFile, GamesBackupFile, true);
        }
        catch { /* pas critique */ }
    }

    /// <summary>
    /// Écrit le journal des rattrapages de date dans son propre
    /// fichier. À appeler sous <c>_gate</c>.
    /// </summary>
    private void SaveDateBackfillLocked()
    {
        try { LibraryJson.WriteAtomic(DateBackfillFile, _dateBackfillAttempted.ToList()); }
        catch { /* rattrapage recommencé au prochain démarrage */ }
    }

    /// <summary>
    /// Retire de <see cref="_dedupeKeys"/> la clé <em>actuelle</em> de la
    /// partie — à appeler avant toute modification de son contenu. La
    /// suppression n'a lieu que si la clé pointe encore vers
    /// <paramref name="game"/>, pour ne pas retirer l'entrée d'une autre
    /// partie qui occuperait déjà cette clé.</summary>
    private void OublierCleLocked(LibraryGameRecord game)
    {
        var cle = game.DedupeKey;
        // The reference check keeps the entry when the key belongs to a different game with
        // identical content. That can happen after UpdatePgnAsync made two games collide.
        if (_dedupeKeys.TryGetValue(cle, out var enTable) && ReferenceEquals(enTable, game))
            _dedupeKeys.Remove(cle);
    }

    /// <summary>Émet la notification <see cref="Changed"/> avec la révision
    /// courante.</summary>
    private void Raise(LibraryChangeKind kind)
    {
        Changed?.Invoke(this, new LibraryChangedEventArgs(kind, Revision));
    }

    /// <summary>
    /// Reconstruit <see cref="_dedupeKeys"/> depuis zéro après une suppression
    /// de masse.
    /// </summary>
    private void RebuildDedupeKeysLocked()
    {
        _dedupeKeys.Clear();
        foreach (var g in _games)
            _dedupeKeys.TryAdd(g.DedupeKey, g);
    }

    /// <summary>
    /// Écriture immédiate des données qui n'ont pas encore été écrites par
    /// le debounce — typiquement à la fermeture, pour ne pas perdre un import
    /// en cours. Annule le debounce planifié et écrit un instantané pris
    /// sous <c>_gate</c>.
    /// </summary>
    public async Task FlushAsync()
    {
        int generation;
        Snapshot snapshot;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Nothing is written when no mutation is pending since the last successful save. In
            // that case games.json and its backup stay untouched.
            if (!_hasPendingChanges) return;
            // Annuler le debounce planifié et prendre un cliché maintenant.
            _saveCts?.Cancel();
            // The flush takes a new generation so that any debounce already past its delay has an
            // older number and cannot overwrite this snapshot.
            _saveGeneration++;
            generation = _saveGeneration;
            snapshot = SnapshotLocked();
        }
        finally
        {
            _gate.Release();
        }
        var failure = await WriteGuardedAsync(snapshot, generation).ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (failure is null)
            {
                // L'instantané projeté est désormais le disque.
                if (_saveGeneration == generation)
                {
                    _hasPendingChanges = false;
                    _indexDirty = false;
                }
                _didReportSaveFailure = false;
                return;
            }
            ReportSaveFailureLocked(failure, "Flush");
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // This flag is not set under a lock, so two concurrent DisposeAsync calls can both get
        // past this check.
        if (_disposed) return;
        _disposed = true;
        Task? rebuild;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            rebuild = _rebuildTask;
        }
        finally
        {
            _gate.Release();
        }
        if (rebuild is not null)
        {
            // The rebuild is awaited before the flush, so an index it just finished is included in
            // the final snapshot.
            try { await rebuild.ConfigureAwait(false); }
            catch { /* disposal without error */ }
        }
        // The final flush writes any pending changes, because debounced saves are not awaited by
        // anything.
        await FlushAsync().ConfigureAwait(false);
        _saveCts?.Cancel();
        _saveCts?.Dispose();
        // Debounce tasks still waiting for the gate get ObjectDisposedException, which their
        // handler does not catch.
        _gate.Dispose();
    }
}
