using Avalonia.Threading;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Services.Licensing;

namespace Dallenex.Windows.Services;

/// <summary>
/// File d'analyse en arrière-plan des parties de la bibliothèque : une partie à la fois, par
/// <see cref="LibraryService.AnalyzeAndPersistAsync"/>. Les événements arrivent sur le fil
/// d'interface.
/// </summary>
public sealed class BatchAnalysisQueue : IProgress<LibraryService.QueueProgress>
{
    public static BatchAnalysisQueue Shared { get; } = new();

    /// <summary>Une partie en attente.</summary>
    public sealed record PendingGame(Guid Id, string Name, LibraryGameRecord Game, bool Force);

    /// <summary>Une partie traitée : réussite, précision moyenne, couverture partielle.</summary>
    public sealed record CompletedGame(Guid Id, string Name, bool Success, double? Accuracy, string? PartialText);

    private readonly object _gate = new();
    private readonly List<PendingGame> _pending = new();
    private readonly List<CompletedGame> _completed = new();
    private PendingGame? _current;
    private double _progress;

    public event Action? Changed;
    public event Action<int, bool>? Finished;
    public event Action<Guid, AnalyzedMove>? MoveAnalyzed;
    public event Action<Guid, double>? InitialEval;

    public bool IsRunning { get; private set; }
    public bool StopRequested { get; private set; }

    /// <summary>Vrai pendant l'analyse d'une partie demandée sans le cache.</summary>
    public bool ForceFresh { get { lock (_gate) return _current?.Force ?? false; } }

    public Guid? CurrentId { get { lock (_gate) return _current?.Id; } }
    /// <summary>Null quand aucune partie n'est en cours.</summary>
    public string? CurrentName { get { lock (_gate) return _current?.Name; } }
    public double CurrentProgress { get { lock (_gate) return _progress; } }

    /// <summary>Les parties en attente ; la partie en cours reste en tête.</summary>
    public IReadOnlyList<PendingGame> Pending { get { lock (_gate) return _pending.ToList(); } }
    public IReadOnlyList<CompletedGame> Completed { get { lock (_gate) return _completed.ToList(); } }
    public int DoneCount { get { lock (_gate) return _completed.Count; } }
    public int Total { get { lock (_gate) return _completed.Count + _pending.Count; } }

    public int PendingPositionOf(Guid id) { lock (_gate) return _pending.FindIndex(p => p.Id == id); }
    public CompletedGame? CompletedOf(Guid id) { lock (_gate) return _completed.LastOrDefault(c => c.Id == id); }

    public QueuedGameState StateOf(Guid? id)
    {
        lock (_gate) return QueuedGameProgress.For(id, _current?.Id, _progress, _pending.Select(p => p.Id).ToList());
    }

    /// <summary>Ajoute des parties à la file (sans doublon) et la lance si elle dormait.</summary>
    public void Enqueue(IEnumerable<LibraryGameRecord> games, bool force = false)
    {
        bool lancer;
        lock (_gate)
        {
            // Une nouvelle série repart d'un bilan vide.
            if (!IsRunning) { _completed.Clear(); StopRequested = false; }
            foreach (var g in games)
            {
                int i = _pending.FindIndex(p => p.Id == g.Id);
                if (i < 0) _pending.Add(new PendingGame(g.Id, NameOf(g), g, force));
                else if (force && _pending[i] != _current) _pending[i] = _pending[i] with { Force = true };
            }
            lancer = !IsRunning && _pending.Count > 0;
            if (lancer) IsRunning = true;
        }
        Raise(() => Changed?.Invoke());
        if (lancer) _ = Task.Run(RunAsync);
    }

    /// <summary>Arrête la file après la partie en cours.</summary>
    public void RequestStop()
    {
        lock (_gate) if (IsRunning) StopRequested = true;
        Raise(() => Changed?.Invoke());
    }

    /// <summary>Passe la partie juste après celle en cours ; vrai si la file s'en charge.</summary>
    public bool Prioritize(Guid? id)
    {
        if (id is not { } gid) return false;
        lock (_gate)
        {
            if (_current?.Id == gid) return true;
            int i = _pending.FindIndex(p => p.Id == gid);
            if (i < 0) return false;
            var p = _pending[i];
            _pending.RemoveAt(i);
            _pending.Insert(_current != null ? 1 : 0, p);
        }
        Raise(() => Changed?.Invoke());
        return true;
    }

    private async Task RunAsync()
    {
        while (true)
        {
            PendingGame? item = null;
            int done = 0;
            bool stopped = false;
            lock (_gate)
            {
                // La fin se décide sous le même verrou qu'Enqueue : aucun ajout ne se perd.
                if (StopRequested || _pending.Count == 0)
                {
                    stopped = StopRequested;
                    done = _completed.Count;
                    _pending.Clear();
                    IsRunning = false;
                    StopRequested = false;
                }
                else
                {
                    item = _pending[0];
                    _current = item;
                    _progress = 0;
                }
            }
            if (item is null)
            {
                Raise(() => { Changed?.Invoke(); Finished?.Invoke(done, stopped); });
                return;
            }
            Raise(() => Changed?.Invoke());
            var resultat = await AnalyserAsync(item).ConfigureAwait(false);
            lock (_gate)
            {
                _pending.Remove(item);
                _completed.Add(resultat);
                _current = null;
                _progress = 0;
            }
            Raise(() => Changed?.Invoke());
        }
    }

    private async Task<CompletedGame> AnalyserAsync(PendingGame item)
    {
        var cache = LibraryService.Cache;
        // Une partie déjà en cache ne consomme pas d'analyse d'essai.
        bool enCache = !item.Force && item.Game.AnalysisCacheKey is { } k && cache.IsAnalyzed(k);
        string jour = LicenseManager.Shared.CurrentTrialDayKey;
        try
        {
            if (!enCache && !await LicenseManager.Shared.ClaimAnalysisSlotAsync().ConfigureAwait(false))
            {
                lock (_gate) StopRequested = true;
                return new CompletedGame(item.Id, item.Name, false, null, "Limite d'essai atteinte");
            }
            (string Code, string? Nom)? ouverture = null;
            bool ok = await LibraryService.AnalyzeAndPersistAsync(item.Game, this, default,
                m => Raise(() => MoveAnalyzed?.Invoke(item.Id, m)),
                v => Raise(() => InitialEval?.Invoke(item.Id, v)),
                eco => ouverture = eco is null ? null : CatalogueDOuvertures.SeparerEco(eco)).ConfigureAwait(false);
            if (ok && !enCache) LicenseManager.Shared.RecordFullAnalysis(jour);
            var cle = (await LibraryService.Store.GetGameAsync(item.Id).ConfigureAwait(false))?.AnalysisCacheKey;
            // L'ouverture trouvée par l'analyse (« C41 Philidor… ») rejoint la fiche de la partie.
            await LibraryService.Store.UpdateMetadataIfPresentAsync(item.Game.DedupeKey, cle,
                ecoCode: ouverture?.Code, ecoName: ouverture?.Nom).ConfigureAwait(false);
            double? precision = cle != null && cache.AccuracyPairFor(cle) is { } p ? (p.White + p.Black) / 2 : null;
            string? partiel = !ok && cle != null && cache.PartialCoverageFor(cle) is { } c ? $"{c.Item1}/{c.Item2} coups" : null;
            return new CompletedGame(item.Id, item.Name, ok, ok ? precision : null, partiel);
        }
        catch (Exception ex)
        {
            Journal.Incident("file d'analyse, partie " + Court(item.Id), ex);
            return new CompletedGame(item.Id, item.Name, false, null, null);
        }
    }

    void IProgress<LibraryService.QueueProgress>.Report(LibraryService.QueueProgress value)
    {
        lock (_gate)
        {
            if (_current?.Id != value.GameId) return;
            _progress = Math.Clamp(value.Value, 0, 1);
        }
        Raise(() => Changed?.Invoke());
    }

    private static void Raise(Action action) => Dispatcher.UIThread.Post(action);

    private static string NameOf(LibraryGameRecord g)
        => (g.White.Length > 0 ? g.White : "?") + " – " + (g.Black.Length > 0 ? g.Black : "?");

    private static readonly string? TracePath = Banc.Variable("DALLENEX_UNIFIED_TRACE");

    /// <summary>Sonde de diagnostic : une ligne au fichier de trace, s'il est configuré.</summary>
    public static void Trace(string line)
    {
        if (string.IsNullOrEmpty(TracePath)) return;
        try { File.AppendAllText(TracePath, line + Environment.NewLine); } catch { }
    }

    /// <summary>Forme courte d'un identifiant pour les traces.</summary>
    public static string Court(Guid? id) => id is { } g ? g.ToString("N")[..8] : "-";
}
