using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace Dallenex.Windows.Services.Library;

/// <summary>
/// Persists the <i>result</i> of an engine analysis pass, keyed on the start position + the exact
/// SAN move sequence + the analysis profile. Subsequent visits are essentially-instant: the document
/// is restored from disk and no engine work is dispatched.
///
/// Analyses are written as one <c>&lt;cacheKey&gt;.json</c> each in <see cref="LibraryPaths.AnalysisCacheDir"/>.
///
/// <para>The welcome page wants to render per-analysis stats (white / black accuracy, counts of
/// Brilliant and Excellent moves) for every cached line — which would mean parsing every cache file
/// just to paint the list. <see cref="LoadIndex"/> sidesteps that with <see cref="LibraryPaths.AnalysisIndexFile"/>,
/// a single small JSON keyed on the same cache key, updated on every successful save. The per-position
/// files themselves are still the source of truth and are what <see cref="Load"/> reads when an actual
/// document needs to be restored.</para>
/// </summary>
public sealed class AnalysisResultsCache
{
    /// <summary>Format version of the cache; a different marker on disk purges every analysis.</summary>
    public const string CacheVersion = "v46";

    /// <summary>Lowest accuracy a single move contributes to the aggregate.</summary>
    public const double AccuracyFloor = 20d;

    private readonly string _cacheDir;
    private readonly string _indexPath;

    // The index is kept in memory; mutations (<see cref="UpdateIndex"/> / <see cref="RemoveFromIndex"/> /
    // <see cref="ClearIndex"/>) schedule a debounced background write that coalesces consecutive edits into
    // a single disk hit a beat later, off the caller's thread.
    private readonly object _gate = new();
    private bool _indexLoaded;
    private Dictionary<string, AnalysisIndexEntryRecord> _index = new(StringComparer.Ordinal);
    private HashSet<string>? _keysOnDisk;
    private bool _listageFiable;
    private bool _migrationFaite;
    private bool _reparationLancee;
    private bool _indexDirty;
    private int _indexGeneration;
    private CancellationTokenSource? _persistCts;
    private readonly Dictionary<string, (int Analyzed, int Expected)> _partials = new();

    /// <summary>Number of index writes that reached the disk.</summary>
    internal int EcrituresIndex;

    /// <summary>Background rebuild of index entries missing for complete analyses on disk.</summary>
    public Task Reparation { get; private set; } = Task.CompletedTask;

    /// <summary>Delay before a mutated index is written to disk.</summary>
    public TimeSpan IndexDebounce { get; init; } = TimeSpan.FromMilliseconds(800);

    /// <summary>Number of index entries rebuilt by the last repair pass.</summary>
    public int RestoredEntryCount { get; private set; }

    /// <summary>Invoked before each step of the repair pass.</summary>
    internal Action? EtapeDeReparation { get; set; }

    public static readonly IReadOnlyList<MoveClassificationKind> BreakdownDisplayOrder = new[]
    {
        MoveClassificationKind.Brilliant,
        MoveClassificationKind.Excellent,
        MoveClassificationKind.Best,
        MoveClassificationKind.Great,
        MoveClassificationKind.Good,
        MoveClassificationKind.Book,
        MoveClassificationKind.Forced,
        MoveClassificationKind.Inaccuracy,
        MoveClassificationKind.Mistake,
        MoveClassificationKind.Missed,
        MoveClassificationKind.Blunder,
    };

    /// <summary>
    /// The keys of the complete analyses present in the cache directory (one <c>*.json</c> per analysis),
    /// listed once and kept in step with every save/load/purge. The <c>*.eval</c>/<c>*.trace</c>
    /// files are deliberately <i>not</i> keys here.
    /// </summary>
    /// <returns>Whether <paramref name="key"/> has a complete analysis on disk, without a syscall per probe.</returns>
    public bool IsAnalyzed(string key)
    {
        lock (_gate)
        {
            return KeysOnDiskLocked().Contains(key);
        }
    }

    /// <summary>Forgets the keys cached by <see cref="IsAnalyzed"/>, so the next probe re-reads the
    /// directory.</summary>
    public void Invalidate()
    {
        lock (_gate)
        {
            _keysOnDisk = null;
        }
    }

    /// <summary>How many plies of an incomplete analysis are done, and how many were expected.</summary>
    public (int, int)? PartialCoverageFor(string key)
    {
        lock (_gate)
        {
            // This call makes sure the listing has run, because the partials are only filled in as
            // a side effect of it.
            KeysOnDiskLocked();
            return _partials.TryGetValue(key, out var coverage) ? coverage : null;
        }
    }

    /// <summary>Every analysis file name in the cache directory, complete or not.</summary>
    public IReadOnlyList<string> AllKeysOnDisk() => ListerClesSurDisque() ?? Array.Empty<string>();

    private readonly object _writeGate = new();
    private int _writtenGeneration = -1;

    public AnalysisResultsCache(string? cacheDirectory = null, string? indexPath = null)
    {
        _cacheDir = cacheDirectory ?? LibraryPaths.AnalysisCacheDir;
        _indexPath = indexPath ?? LibraryPaths.AnalysisIndexFile;
        LibraryPaths.EnsureDirectory(_cacheDir);
    }

    /// <summary>Directory the per-line analysis files live in.</summary>
    public string CacheDirectory => _cacheDir;

    /// <summary>Full path to the entries index (<see cref="LibraryPaths.AnalysisIndexFile"/> unless an explicit path was
    /// passed to the constructor). Exposed so callers can tell where this instance is persisting without
    /// re-deriving the path.</summary>
    public string IndexPath => _indexPath;

    private string VersionMarkerPath => Path.Combine(_cacheDir, ".version");

    private string FileFor(string key) => Path.Combine(_cacheDir, key + ".json");

    /// <summary>
    /// Deterministic disk key for an analysis of the given start + move sequence under
    /// the current cache version + analysis profile.
    /// </summary>
    public static string ComputeKey(string startFen, IEnumerable<string> sanMoves)
    {
        // The key changes whenever the cache version, the analysis profile, the start FEN or any
        // move changes, so a stale file is never found under a new key. The moves are joined with
        // single spaces, so the same sequence always hashes the same way.
        var moves = string.Join(" ", sanMoves);
        var raw = $"{CacheVersion}|{AnalysisProfile.Fingerprint}|{startFen}|{moves}";
        var bytes = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        // Only the first 16 bytes of the SHA-256 digest are kept, giving a 32-character lowercase
        // hex file name.
        return Convert.ToHexString(bytes.AsSpan(0, 16)).ToLowerInvariant();
    }

    private HashSet<string> KeysOnDiskLocked()
    {
        // The listing is done once and then kept up to date by RememberKey and ForgetKey.
        // Invalidate sets it back to null to force a fresh read of the directory.
        if (_keysOnDisk != null) return _keysOnDisk;
        var noms = ListerClesSurDisque();
        // When the directory cannot be listed, an empty set is cached and the listing is marked
        // unreliable. ReconcilierLocked then prunes nothing, so an I/O failure cannot wipe the
        // index.
        if (noms == null)
        {
            _listageFiable = false;
            return _keysOnDisk = new HashSet<string>(StringComparer.Ordinal);
        }
        var completes = new HashSet<string>(StringComparer.Ordinal);
        // Partials are rebuilt in the same pass, because PartialCoverageFor relies on this listing
        // to fill them.
        _partials.Clear();
        foreach (var cle in noms)
        {
            var record = LibraryJson.ReadOrDefault<CachedAnalysisRecord>(FileFor(cle));
            // A file that fails to parse is neither complete nor partial, so it is left out of
            // both sets.
            if (record?.IsComplete == true)
                completes.Add(cle);
            else if (record?.ExpectedMoveCount is int expected)
                _partials[cle] = (record.AnalyzedMoveCount, expected);
        }
        _listageFiable = true;
        return _keysOnDisk = completes;
    }

    private void RememberKey(string key)
    {
        lock (_gate)
        {
            _keysOnDisk?.Add(key);
        }
    }

    private void ForgetKey(string key)
    {
        lock (_gate)
        {
            _keysOnDisk?.Remove(key);
            _partials.Remove(key);
        }
    }

    /// <summary>
    /// The persisted analysis for <paramref name="key"/>, or null when absent or unreadable (a corrupt file
    /// is deleted so it can't keep shadowing a fresh save). No validation beyond shape — see
    /// <see cref="LoadValidated"/> for the strict read the restore path uses.
    /// </summary>
    public CachedAnalysisRecord? Load(string key)
    {
        var path = FileFor(key);
        if (!File.Exists(path)) { ForgetKey(key); return null; }
        var record = LibraryJson.ReadOrDefault<CachedAnalysisRecord>(path);
        if (record != null) return record;
        // A file that exists but does not parse is deleted, so it cannot keep shadowing a later
        // save under the same key.
        try { File.Delete(path); } catch { /* best effort */ }
        ForgetKey(key);
        return null;
    }

    /// <summary>
    /// <c>true</c> when <paramref name="cached"/> can be restored for a document whose mainline has
    /// <paramref name="mainLineCount"/> plies: its expected move count (when known) matches, it carries
    /// entries that all have a SAN path, and it holds at least one eval.
    /// </summary>
    /// <param name="cached">The persisted analysis.</param>
    /// <param name="mainLineCount">The document's current mainline length.</param>
    public static bool IsUsable(CachedAnalysisRecord cached, int mainLineCount) =>
        (cached.ExpectedMoveCount is not int expected || expected == mainLineCount) &&
        cached.Entries.Count > 0 && !cached.Entries.Any(e => string.IsNullOrEmpty(e.SanPath))
        && cached.EvalHistory.Count > 0;

    /// <summary>
    /// The persisted analysis for <paramref name="key"/> AS LONG AS IT IS STILL USABLE (see
    /// <see cref="IsUsable"/>); otherwise nothing is returned AND THE FILE IS DELETED, so the cache never
    /// keeps claiming an analysis the document cannot restore.
    /// </summary>
    public CachedAnalysisRecord? LoadValidated(string key, int mainLineCount)
    {
        var cached = Load(key);
        if (cached is null) return null;
        if (IsUsable(cached, mainLineCount)) return cached;
        // An unusable record is deleted here, so IsAnalyzed stops reporting it as analyzed.
        try { File.Delete(FileFor(key)); } catch { /* best effort */ }
        ForgetKey(key);
        return null;
    }

    /// <summary>
    /// Persists <paramref name="analysis"/> under <paramref name="key"/>. An incomplete analysis is
    /// tracked as a partial and dropped from the index; a complete one updates the index with its
    /// accuracies and special-move counts. Returns false when the write fails; the caller reports
    /// the analysis as unsaved instead of persisted.
    /// </summary>
    public bool Save(string key, CachedAnalysisRecord analysis, DocumentOrigin origin = default)
    {
        // Write the file FIRST and only mutate the index once the disk has accepted it, so the index never
        // claims an analysis whose file does not exist. A failed write is reported.
        try { LibraryJson.WriteAtomic(FileFor(key), analysis); }
        catch (Exception ex)
        {
            SaveFailed?.Invoke("Analyse NON enregistrée : " + ex.Message);
            return false;
        }
        if (!analysis.IsComplete)
        {
            // Rewriting a key as partial removes it from the complete set, even if a complete
            // analysis was stored under that key before.
            ForgetKey(key);                       // a partial is not a complete analysis on disk
            if (analysis.ExpectedMoveCount is int n)
                lock (_gate) _partials[key] = (analysis.AnalyzedMoveCount, n);
            RemoveFromIndex(key);
            return true;
        }
        lock (_gate) _partials.Remove(key);
        // The key is added only if the listing is already cached. Otherwise the next listing will
        // pick up the file anyway.
        RememberKey(key);
        var (white, black) = ComputeAccuracyPair(analysis, origin);
        var counts = CountSpecials(analysis);
        UpdateIndex(key, new AnalysisIndexEntryRecord
        {
            WhiteAccuracy = white,
            BlackAccuracy = black,
            Brilliant = counts.Brilliant,
            Excellent = counts.Excellent,
        });
        return true;
    }

    /// <summary>
    /// Called when a PERSISTENCE step (not the engine run) failed — so the user sees that nothing was
    /// written. The subscriber is responsible for marshalling onto the UI thread; the debounced index
    /// writer raises it from a background thread.
    /// </summary>
    public event Action<string>? SaveFailed;

    /// <summary>Removes any cached analysis for <paramref name="key"/> — e.g. after a track was deleted, so
    /// the welcome page stops flagging it as analyzed.</summary>
    public void Purge(string key)
    {
        try { File.Delete(FileFor(key)); } catch { /* best effort */ }
        ForgetKey(key);
        RemoveFromIndex(key);
    }

    /// <summary>Removes every cached analysis. Returns the number of files deleted.</summary>
    public int PurgeAll()
    {
        var deleted = 0;
        var locked = new List<string>();
        try
        {
            foreach (var file in Directory.GetFiles(_cacheDir, "*.json"))
            {
                // A writer or a just-closed reader can hold the file for a moment: retry briefly.
                var removed = false;
                // Each locked file is retried up to 20 times at 50 ms intervals, so a single file
                // can block the purge for about one second.
                for (var attempt = 0; attempt < 20 && !removed; attempt++)
                {
                    try { File.Delete(file); removed = true; }
                    catch (IOException) { Thread.Sleep(50); }
                    catch (UnauthorizedAccessException) { Thread.Sleep(50); }
                }
                if (removed) deleted++;
                else locked.Add(Path.GetFileName(file));
            }
        }
        catch (Exception ex)
        {
            // A failure while listing aborts the loop, but the in-memory state is still reset
            // below.
            Journal.Ecrire("cache", $"purge interrompue : {ex.GetType().Name} — {ex.Message}");
        }
        if (locked.Count > 0)
            Journal.Ecrire("cache", $"purge incomplète : {locked.Count} fichier(s) d'analyse verrouillé(s) " +
                                    $"non supprimé(s) ({string.Join(", ", locked.Take(3))}…).");
        // The key cache and the index are reset even when some files could not be deleted.
        Invalidate();
        ClearIndex();
        return deleted;
    }

    /// <summary>
    /// La migration du cache au démarrage : rien à faire si le marqueur de version est à jour, purge s'il
    /// diffère, réconciliation de l'index contre le disque s'il est absent. Ne s'exécute qu'une fois par
    /// instance (le drapeau se lève sous le verrou, avant le travail). Le marqueur ne s'écrit qu'une fois
    /// le travail fini.
    /// </summary>
    /// <returns>Le geste réalisé et son coût en analyses purgées / entrées d'index retirées.</returns>
    public BilanDeMigration MigrerAuDemarrage()
    {
        lock (_gate)
        {
            // The flag is raised under the lock before any work is done, so a second concurrent
            // call returns DejaFaite instead of migrating again.
            if (_migrationFaite)
                return new BilanDeMigration(GesteDeMigration.DejaFaite, 0, 0);
            _migrationFaite = true;
        }
        var marqueur = LireMarqueur();
        if (marqueur == CacheVersion)
        {
            lock (_gate)
            {
                EnsureIndexLoadedLocked();
            }
            return new BilanDeMigration(GesteDeMigration.RienAFaire, 0, 0);
        }
        // When the version differs, every analysis is purged. The marker is written only after the
        // purge, so an interrupted purge is retried on the next start.
        if (marqueur != null)
        {
            var purgees = PurgeAll();
            EcrireMarqueur();
            Journal.Ecrire("cache", $"migration {marqueur} → {CacheVersion} : {purgees} analyse(s) purgée(s).");
            return new BilanDeMigration(GesteDeMigration.VersionChangee, purgees, 0);
        }
        // Premier marqueur : on élague les entrées caduques de l'index ET on persiste l'élagage avant
        // d'écrire le marqueur.
        int retirees;
        lock (_gate)
        {
            EnsureIndexLoadedLocked();
            retirees = ReconcilierLocked();
        }
        // The pruned index is persisted before the marker is written, so the marker never records
        // a reconciliation that did not reach the disk.
        if (retirees > 0)
            FlushIndex();
        EcrireMarqueur();
        Journal.Ecrire("cache", $"premier marqueur ({CacheVersion}) : aucune analyse purgée, " +
                                $"{retirees} entrée(s) d'index caduque(s) retirée(s).");
        return new BilanDeMigration(GesteDeMigration.PremierMarqueur, 0, retirees);
    }

    private string? LireMarqueur()
    {
        try
        {
            if (!File.Exists(VersionMarkerPath)) return null;
            using var stream = LibraryJson.OuvrirEnLecture(VersionMarkerPath);
            using var reader = new StreamReader(stream);
            var v = reader.ReadToEnd().Trim();
            // An empty or whitespace-only marker file is treated as absent, which leads to the
            // first-marker path.
            return v.Length == 0 ? null : v;
        }
        catch { return null; }
    }

    private void EcrireMarqueur()
    {
        try { LibraryJson.WriteAtomic(VersionMarkerPath, CacheVersion); }
        catch (Exception ex) { Journal.Ecrire("cache", $"marqueur de version NON écrit : {ex.Message}"); }
    }

    /// <summary>
    /// Élague les entrées de l'index qui ne pointent plus sur un cache complet du disque — uniquement quand
    /// le listage est fiable (<see cref="_listageFiable"/>, renseigné par <see cref="KeysOnDiskLocked"/>).
    /// Tenu sous <see cref="_gate"/> avec l'index déjà chargé.
    /// </summary>
    /// <returns>Le nombre d'entrées retirées ; 0 et aucun élagage quand le listage n'est pas fiable.</returns>
    private int ReconcilierLocked()
    {
        var presentes = KeysOnDiskLocked();   // renseigne _listageFiable en même temps
        // Nothing is pruned unless the directory listing succeeded.
        if (!_listageFiable) return 0;
        var orphelines = new List<string>();
        foreach (var cle in _index.Keys)
            if (!presentes.Contains(cle)) orphelines.Add(cle);
        if (orphelines.Count == 0) return 0;
        foreach (var cle in orphelines)
            _index.Remove(cle);
        MarquerIndexSaliLocked();
        return orphelines.Count;
    }

    /// <summary>Counts the Brilliant and Excellent moves of <paramref name="cached"/>.</summary>
    public static SpecialCounts CountSpecials(CachedAnalysisRecord cached)
    {
        var brilliant = 0;
        var excellent = 0;
        foreach (var entry in cached.Entries)
        {
            switch (entry.Annotation.Kind)
            {
                case MoveClassificationKind.Brilliant:
                    brilliant++;
                    break;
                case MoveClassificationKind.Excellent:
                    excellent++;
                    break;
            }
        }
        return new SpecialCounts(brilliant, excellent);
    }

    /// <summary>The special-move counts of the complete analysis cached for <paramref name="key"/>, if any.</summary>
    public SpecialCounts? SpecialCountsFor(string key)
    {
        var cached = Load(key);
        if (cached?.IsComplete != true) return null;
        return CountSpecials(cached);
    }

    /// <summary>
    /// The figures the welcome shows for <paramref name="key"/>: read from the index for standard games,
    /// otherwise (or when the index has no entry) recomputed from the cached analysis.
    /// </summary>
    public AnalysisRowFigures? FiguresFor(string key, DocumentOrigin origin = default)
    {
        if (!IsAnalyzed(key)) return null;
        // Only standard-origin lines are read from the index. Every other origin is recomputed
        // from the cached analysis.
        if (origin.Equals(DocumentOrigin.Standard))
        {
            var entry = IndexEntry(key);
            if (entry != null)
                return new AnalysisRowFigures(entry.WhiteAccuracy, entry.BlackAccuracy, entry.Brilliant, entry.Excellent);
        }
        var cached = Load(key);
        if (cached == null) return null;
        var (white, black) = ComputeAccuracyPair(cached, origin);
        var counts = CountSpecials(cached);
        return new AnalysisRowFigures(white, black, counts.Brilliant, counts.Excellent);
    }

    /// <summary>Per classification, how many white and black moves received it.</summary>
    public static Dictionary<MoveClassificationKind, (int White, int Black)> Breakdown(CachedAnalysisRecord cached, DocumentOrigin origin = default)
    {
        // When the record has a StartingFen, its stored origin overrides the caller's origin when
        // deciding which side played each ply.
        if (cached.StartingFen != null)
            origin = cached.Origin;
        var breakdown = new Dictionary<MoveClassificationKind, (int White, int Black)>();
        foreach (var entry in cached.Entries)
        {
            var ply = entry.Ply;
            // Entries with a ply of zero or less do not belong to either side and are skipped.
            if (ply <= 0) continue;
            var kind = entry.Annotation.Kind;
            var (white, black) = breakdown.TryGetValue(kind, out var current) ? current : (0, 0);
            breakdown[kind] = origin.IsWhite(ply) ? (white + 1, black) : (white, black + 1);
        }
        return breakdown;
    }

    /// <summary>White and black accuracies of <paramref name="cached"/>.</summary>
    public static (double White, double Black) ComputeAccuracyPair(CachedAnalysisRecord cached, DocumentOrigin origin = default)
    {
        // As in Breakdown, the record's own origin takes over when a StartingFen is present.
        if (cached.StartingFen != null)
            origin = cached.Origin;
        var white = new List<(int Ply, double Accuracy)>();
        var black = new List<(int Ply, double Accuracy)>();
        foreach (var entry in cached.Entries)
        {
            var ply = entry.Ply;
            if (ply <= 0) continue;
            if (origin.IsWhite(ply))
                white.Add((ply, entry.Annotation.Accuracy));
            else
                black.Add((ply, entry.Annotation.Accuracy));
        }
        return (AggregateAccuracy(white, cached.EvalHistory), AggregateAccuracy(black, cached.EvalHistory));
    }

    /// <summary>The accuracy pair of the complete analysis cached for <paramref name="key"/>, if any.</summary>
    public (double White, double Black)? AccuracyPairFor(string key, DocumentOrigin origin = default)
    {
        var cached = Load(key);
        if (cached?.IsComplete != true) return null;
        return ComputeAccuracyPair(cached, origin);
    }

    /// <summary>Index in the eval history of the position after <paramref name="ply"/>.</summary>
    public static int EvalIndexOfPly(int ply) => ply;

    /// <summary>
    /// Aggregates per-move accuracies: the mean of a volatility-weighted average (weights from the spread
    /// of the evals around each move) and the harmonic mean, each move floored at <see cref="AccuracyFloor"/>.
    /// </summary>
    public static double AggregateAccuracy(IReadOnlyList<(int Ply, double Accuracy)> entries, IReadOnlyList<double> evalHistory)
    {
        // When a side has no moves, its accuracy is 0. SummarizeForWelcome then leaves that side
        // out of the mean.
        if (entries.Count == 0) return 0d;
        var poids = new double[entries.Count];
        for (var i = 0; i < entries.Count; i++)
        {
            // The window covers the evals from two plies before the move up to, but not including,
            // two plies after it, clipped to the history. For example, ply 5 in a history of 10
            // evals uses indices 3 to 6.
            var centre = EvalIndexOfPly(entries[i].Ply);
            var debut = Math.Max(0, centre - 2);
            var fin = Math.Min(evalHistory.Count, centre + 2);
            if (fin <= debut)
            {
                // A window with no evals falls back to the minimum weight.
                poids[i] = 0.5;
                continue;
            }
            var n = fin - debut;
            var somme = 0d;
            for (var k = debut; k < fin; k++)
                somme += evalHistory[k];
            var moyenne = somme / n;
            var variance = 0d;
            for (var k = debut; k < fin; k++)
                variance += Math.Pow(evalHistory[k] - moyenne, 2d);
            variance /= n;
            // The weight is the standard deviation of the window, clamped between 0.5 and 12.
            // Volatile stretches count up to 24 times more than quiet ones.
            poids[i] = Math.Clamp(Math.Sqrt(variance), 0.5, 12d);
        }
        // Each accuracy is raised to at least 20, so one very bad move cannot pull the harmonic
        // mean toward zero.
        var precisions = entries.Select(e => Math.Max(e.Accuracy, AccuracyFloor)).ToArray();
        var totalPoids = poids.Sum();
        var ponderee = totalPoids > 0d
            ? precisions.Zip(poids, (a, w) => a * w).Sum() / totalPoids
            : precisions.Average();
        // For example, accuracies of 90 and 20 with equal weights give a weighted mean of 55 and a
        // harmonic mean of about 32.7, so the result is about 43.9.
        var harmonique = precisions.Length / precisions.Sum(a => 1d / Math.Max(a, 1d));
        return (ponderee + harmonique) / 2d;
    }

    /// <summary>The annotation recorded for <paramref name="ply"/>, or null.</summary>
    public static MoveAnnotationRecord? AnnotationAtPly(CachedAnalysisRecord cached, int ply) =>
        cached.Entries.FirstOrDefault(e => e.Ply == ply)?.Annotation;

    /// <summary>The annotations of every played ply, in ply order.</summary>
    public static SortedDictionary<int, MoveAnnotationRecord> ByPly(CachedAnalysisRecord cached)
    {
        var byPly = new SortedDictionary<int, MoveAnnotationRecord>();
        foreach (var entry in cached.Entries)
            if (entry.Ply > 0)
                byPly[entry.Ply] = entry.Annotation;
        return byPly;
    }

    private void EnsureIndexLoadedLocked()
    {
        if (_indexLoaded) return;
        _indexLoaded = true;
        var lu = LibraryJson.ReadOrDefault<Dictionary<string, AnalysisIndexEntryRecord>>(_indexPath);
        if (lu != null)
            _index = new Dictionary<string, AnalysisIndexEntryRecord>(lu, StringComparer.Ordinal);
        LancerReparationLocked();
    }

    // Complete analyses on disk without an index entry get one rebuilt in the background.
    private void LancerReparationLocked()
    {
        // The repair runs at most once per load. LoadIndex resets this flag to allow another pass.
        if (_reparationLancee) return;
        _reparationLancee = true;
        var manquantes = new List<string>();
        foreach (var cle in KeysOnDiskLocked())
            if (!_index.ContainsKey(cle))
                manquantes.Add(cle);
        if (manquantes.Count == 0)
        {
            RestoredEntryCount = 0;
            return;
        }
        // The rebuild runs off the calling thread. Callers that need its result can wait on
        // Reparation.
        Reparation = Task.Run(() => Reparer(manquantes));
    }

    private void Reparer(List<string> manquantes)
    {
        var restaurees = 0;
        foreach (var cle in manquantes)
        {
            // This hook runs before each key is processed, so a test can pause the repair between
            // steps.
            EtapeDeReparation?.Invoke();
            var cached = LibraryJson.ReadOrDefault<CachedAnalysisRecord>(FileFor(cle));
            if (cached?.IsComplete != true) continue;
            // Rebuilt entries use the default origin. The record's own origin still takes over
            // when it has a StartingFen.
            var (white, black) = ComputeAccuracyPair(cached, default);
            var counts = CountSpecials(cached);
            var entry = new AnalysisIndexEntryRecord
            {
                WhiteAccuracy = white,
                BlackAccuracy = black,
                Brilliant = counts.Brilliant,
                Excellent = counts.Excellent,
            };
            lock (_gate)
            {
                // TryAdd keeps any entry that Save wrote while this rebuild was running, because
                // that entry is newer than the one rebuilt from disk.
                if (!_index.TryAdd(cle, entry)) continue;
                MarquerIndexSaliLocked();
            }
            restaurees++;
        }
        RestoredEntryCount = restaurees;
        if (restaurees > 0)
            FlushIndex();
    }

    /// <summary>(Re)loads the index from disk and repairs entries missing for cached analyses.</summary>
    public void LoadIndex()
    {
        lock (_gate)
        {
            // Both flags are reset, which forces the index file to be re-read and a new repair
            // pass to start.
            _indexLoaded = false;
            _reparationLancee = false;
            EnsureIndexLoadedLocked();
        }
    }

    public AnalysisIndexEntryRecord? IndexEntry(string key)
    {
        lock (_gate)
        {
            EnsureIndexLoadedLocked();
            return _index.GetValueOrDefault(key);
        }
    }

    public IReadOnlyCollection<AnalysisIndexEntryRecord> IndexEntries()
    {
        lock (_gate)
        {
            EnsureIndexLoadedLocked();
            return _index.Values.ToList();
        }
    }

    /// <summary>
    /// Number of visible analysed lines and their mean accuracy (both sides, ignoring zero accuracies).
    /// </summary>
    public static (int Count, double MeanAccuracy) SummarizeForWelcome(
        IReadOnlyDictionary<string, AnalysisIndexEntryRecord> index,
        IEnumerable<string> clesVisibles,
        IReadOnlySet<string> clesAnalysees)
    {
        var nombre = 0;
        var somme = 0d;
        var valeurs = 0;
        foreach (var cle in clesVisibles)
        {
            // A key counts only if it is visible, complete on disk, and present in the index.
            if (cle == null || !clesAnalysees.Contains(cle) || !index.TryGetValue(cle, out var entry)) continue;
            nombre++;
            // A zero accuracy is left out of the mean but the line is still counted. For example,
            // entries (80, 0) and (60, 70) give a count of 2 and a mean of 70.
            if (entry.WhiteAccuracy > 0d)
            {
                somme += entry.WhiteAccuracy;
                valeurs++;
            }
            if (entry.BlackAccuracy > 0d)
            {
                somme += entry.BlackAccuracy;
                valeurs++;
            }
        }
        return (nombre, valeurs > 0 ? somme / valeurs : 0d);
    }

    public (int Count, double MeanAccuracy) WelcomeSummary(IEnumerable<string> clesVisibles)
    {
        lock (_gate)
        {
            EnsureIndexLoadedLocked();
            return SummarizeForWelcome(_index, clesVisibles, KeysOnDiskLocked());
        }
    }

    public void UpdateIndex(string key, AnalysisIndexEntryRecord entry)
    {
        lock (_gate)
        {
            EnsureIndexLoadedLocked();
            _index[key] = entry;
            MarquerIndexSaliLocked();
        }
    }

    public void RemoveFromIndex(string key)
    {
        lock (_gate)
        {
            EnsureIndexLoadedLocked();
            if (!_index.Remove(key)) return;
            MarquerIndexSaliLocked();
        }
    }

    /// <summary>Empties the index, cancels any pending write and deletes the index file.</summary>
    public void ClearIndex()
    {
        int generation;
        lock (_gate)
        {
            _index.Clear();
            // The index is marked as loaded so that a later read does not reload the file that is
            // about to be deleted.
            _indexLoaded = true;
            RestoredEntryCount = 0;
            _persistCts?.Cancel();
            _indexDirty = false;
            generation = ++_indexGeneration;
        }
        lock (_writeGate)
        {
            // Raising the written generation makes any pending or in-flight write of an earlier
            // generation skip. Without it, the deleted index file could reappear.
            _writtenGeneration = generation;
            try { File.Delete(_indexPath); } catch { /* best effort */ }
        }
    }

    // Marks the index as changed and (re)schedules the debounced write.
    private void MarquerIndexSaliLocked()
    {
        _indexDirty = true;
        // Each mutation bumps the generation, so a write already in flight with an older snapshot
        // is rejected in EcrireIndex.
        _indexGeneration++;
        // The pending delay is cancelled, so a burst of edits ends in one write, one debounce
        // interval after the last edit.
        _persistCts?.Cancel();
        _persistCts?.Dispose();
        var cts = new CancellationTokenSource();
        _persistCts = cts;
        var delai = IndexDebounce;
        _ = Task.Run(async () =>
        {
            try
            {
                if (delai > TimeSpan.Zero)
                    await Task.Delay(delai, cts.Token).ConfigureAwait(false);
                if (cts.IsCancellationRequested) return;
                Dictionary<string, AnalysisIndexEntryRecord> instantane;
                int generation;
                lock (_gate)
                {
                    // The check is repeated under the lock because a flush or clear may have run
                    // between the delay and this point.
                    if (cts.IsCancellationRequested || !_indexDirty) return;
                    generation = _indexGeneration;
                    // The snapshot is copied under _gate, and the disk write happens outside it,
                    // so readers are never blocked on I/O.
                    instantane = new Dictionary<string, AnalysisIndexEntryRecord>(_index, StringComparer.Ordinal);
                }
                EcrireIndex(instantane, generation);
            }
            catch (OperationCanceledException)
            {
            }
        }, CancellationToken.None);
    }

    // Writes a snapshot unless a newer generation has already been written.
    private void EcrireIndex(Dictionary<string, AnalysisIndexEntryRecord> instantane, int generation)
    {
        string? erreur = null;
        lock (_writeGate)
        {
            // A snapshot older than one already written, or older than a ClearIndex, is dropped.
            // Without this check, a slow debounced write could overwrite newer data or bring back
            // a deleted index.
            if (generation < _writtenGeneration) return;
            try
            {
                LibraryJson.WriteAtomic(_indexPath, instantane);
                _writtenGeneration = generation;
                EcrituresIndex++;
            }
            catch (Exception ex)
            {
                erreur = ex.Message;
            }
        }
        if (erreur == null)
        {
            lock (_gate)
            {
                // The dirty flag is cleared only if no edit happened since the snapshot was taken.
                // A newer edit keeps it set, so its own write still runs.
                if (_indexGeneration == generation)
                    _indexDirty = false;
            }
            return;
        }
        // This is raised outside both locks, and from a background thread when the debounced
        // writer fails.
        SaveFailed?.Invoke("Index d'analyse NON enregistré : " + erreur);
    }

    /// <summary>Writes a pending index change right away instead of waiting for the debounce.</summary>
    public void FlushIndex()
    {
        Dictionary<string, AnalysisIndexEntryRecord> instantane;
        int generation;
        lock (_gate)
        {
            if (!_indexDirty) return;
            _persistCts?.Cancel();
            // The generation is bumped so that a debounced snapshot already in flight counts as
            // older and cannot overwrite this flush.
            _indexGeneration++;
            generation = _indexGeneration;
            instantane = new Dictionary<string, AnalysisIndexEntryRecord>(_index, StringComparer.Ordinal);
        }
        EcrireIndex(instantane, generation);
    }

    // Names of the analysis files, or null when the directory cannot be listed.
    private IReadOnlyList<string>? ListerClesSurDisque()
    {
        try
        {
            return Directory.GetFiles(_cacheDir, "*.json")
                .Select(f => Path.GetFileNameWithoutExtension(f))
                .Where(n => !string.IsNullOrEmpty(n) && !n.StartsWith('.'))
                .Select(n => n!)
                .ToList();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Brilliant and Excellent move counts of one analysis.</summary>
    public readonly record struct SpecialCounts(int Brilliant, int Excellent)
    {
        public bool IsEmpty => Brilliant == 0 && Excellent == 0;
    }

    /// <summary>What the welcome shows for one analysed line.</summary>
    public readonly record struct AnalysisRowFigures(double WhiteAccuracy, double BlackAccuracy, int Brilliant, int Excellent);
}
