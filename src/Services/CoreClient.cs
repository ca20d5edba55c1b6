using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Views.Insights;
using Dallenex.Windows.Views.Training;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;

namespace Dallenex.Windows.Services;

// ============================================================================
//  CoreClient
//
//  Dialogue avec `dallenex-core-service`.
//
//  La logique d'analyse (moteur UCI, classification des coups, précision,
//  entraînement, packs) est hébergée dans un processus séparé : les requêtes
//  passent par des canaux persistants qui échangent des lignes JSON avec le
//  service. Cette classe en est le mandataire typé, alignée sur les modèles
//  et le vocabulaire de l'application.
//
//  DALLENEX_CORE_SERVICE désigne l'exécutable du service à démarrer, par
//  défaut dallenex-core-service.exe à côté de l'application.
// ============================================================================

public sealed partial class CoreClient
{
    // ------------------------------------------------------------------
    //  Emplacement du service, choisi par DALLENEX_CORE_SERVICE ; en l'absence,
    //  le binaire livré à côté de l'app.
    // ------------------------------------------------------------------

    public static string ServicePath
    {
        get
        {
            // An empty variable counts as unset, so the shipped binary next to the application is
            // used.
            string chosen = Banc.Variable("DALLENEX_CORE_SERVICE");
            if (!string.IsNullOrEmpty(chosen)) return chosen;

            // Resolved on every read, not cached: a variable changed during the session is picked
            // up at the next channel start.
            return Path.Combine(AppContext.BaseDirectory, "dallenex-core-service.exe");
        }
    }

    /// <summary>
    /// Réécrit un PGN avec les analyses du cache données ; erreur si le
    /// service renvoie un PGN vide.
    /// </summary>
    public static async Task<string> ExportAnalysisAsync(
        string pgn,
        IReadOnlyList<CachedAnalysisEntryRecord> entries,
        CancellationToken cancel = default)
    {
        // Static: exporting an analysis needs no client instance. The service receives the cache
        // entries as is and rewrites the PGN alone.
        JsonElement reponse = await Interactive.RequestAsync(
            "exportAnalysis", new { pgn, entries }, e => e == "exportAnalysis",
            cancel: cancel).ConfigureAwait(false);
        if (IsError(reponse)) throw new InvalidOperationException(ErrorMessage(reponse));
        // A missing "pgn" property throws KeyNotFoundException, not InvalidOperationException;
        // only a JSON null takes the "Export PGN vide" path.
        return reponse.GetProperty("pgn").GetString()
            ?? throw new InvalidOperationException("Export PGN vide.");
    }

    /// <summary>
    /// Décode un PGN : coups de la ligne principale, nœuds de l'arbre et
    /// avertissements du décodage.
    /// </summary>
    public async Task<ParsedGame> ParseAsync(
        string pgn,
        CancellationToken cancel = default)
    {
        // The filter waits for the "game" event, not "parse": the service replies under a name
        // other than the one of the request.
        JsonElement reponse = await Interactive.RequestAsync(
            "parse", new { pgn }, ev => ev == "game",
            cancel: cancel)
            .ConfigureAwait(false);
        if (IsError(reponse)) throw new InvalidOperationException(ErrorMessage(reponse));

        var coups = new List<ParsedMove>();
        // "ply", "san" and "fen" are required: a move without "ply" throws instead of being
        // skipped. The other fields stay null when absent.
        foreach (JsonElement c in reponse.GetProperty("moves").EnumerateArray())
            coups.Add(new ParsedMove(
                c.GetProperty("ply").GetInt32(),
                c.GetProperty("san").GetString() ?? "?",
                c.GetProperty("fen").GetString() ?? "",
                c.TryGetProperty("from", out var i0) ? i0.GetString() : null,
                c.TryGetProperty("to", out var i1) ? i1.GetString() : null,
                c.TryGetProperty("comment", out var i2) ? i2.GetString() : null,
                c.TryGetProperty("clock", out var i3) ? i3.GetDouble() : null,
                c.TryGetProperty("cal", out var i4) ? i4.GetString() : null,
                c.TryGetProperty("csl", out var i5) ? i5.GetString() : null));
        var noeuds = new List<ParsedNode>();
        // The tree is optional: without "nodes" the game keeps only its main line and the list
        // stays empty.
        if (reponse.TryGetProperty("nodes", out var fd))
            foreach (JsonElement c in fd.EnumerateArray())
                noeuds.Add(new ParsedNode(
                    c.GetProperty("id").GetInt32(),
                    c.TryGetProperty("parent", out var i6) ? i6.GetInt32() : (int?)null,
                    c.GetProperty("ply").GetInt32(),
                    c.TryGetProperty("san", out var i7) ? i7.GetString() : null,
                    c.GetProperty("fen").GetString() ?? "",
                    c.TryGetProperty("from", out var i8) ? i8.GetString() : null,
                    c.TryGetProperty("to", out var i9) ? i9.GetString() : null,
                    c.TryGetProperty("main", out var i10) && i10.GetBoolean(),
                    c.TryGetProperty("comment", out var i11) ? i11.GetString() : null,
                    c.TryGetProperty("nag", out var i12) ? i12.GetString() : null,
                    c.TryGetProperty("clock", out var i13) ? i13.GetDouble() : null,
                    c.TryGetProperty("cal", out var i14) ? i14.GetString() : null,
                    c.TryGetProperty("csl", out var i15) ? i15.GetString() : null,
                    c.TryGetProperty("name", out var i16) ? i16.GetString() : null));
        // Les avertissements du décodage, transmis à l'appelant.
        var alertes = new List<string>();
        // A non-array "warnings" is ignored rather than rejected, and empty or null entries are
        // dropped.
        if (reponse.TryGetProperty("warnings", out var we)
            && we.ValueKind == JsonValueKind.Array)
            foreach (JsonElement w in we.EnumerateArray())
            {
                // GetString returns null for a JSON null, hence the check on the next line.
                string texte = w.GetString();
                if (!string.IsNullOrEmpty(texte)) alertes.Add(texte);
            }
        // Defaults for absent header values: "?" for the players, "*" for the result, the empty
        // string for the starting FEN.
        return new ParsedGame(
            reponse.GetProperty("startFen").GetString() ?? "",
            reponse.GetProperty("white").GetString() ?? "?",
            reponse.GetProperty("black").GetString() ?? "?",
            reponse.GetProperty("result").GetString() ?? "*",
            coups,
            noeuds,
            alertes);
    }

    /// <summary>
    /// Nom de chaque code ECO cité, absent si la base ne le connaît pas. Un
    /// code déjà connu ne repasse jamais par le service.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> EcoNamesAsync(
        IReadOnlyCollection<string> codes,
        CancellationToken cancel = default)
    {
        // Codes are normalised to upper case and deduplicated; only 3-character codes missing from
        // the cache go to the service.
        List<string> manquants;
        lock (EcoNameCache)
            manquants = codes.Select(c => c.ToUpperInvariant()).Distinct()
                .Where(c => c.Length == 3 && !EcoNameCache.ContainsKey(c)).ToList();
        // With everything cached, no round trip: a list of codes already known answers at once.
        if (manquants.Count > 0)
        {
            JsonElement reponse = await Interactive.RequestAsync(
                "ecoNames", new { codes = manquants }, ev => ev == "ecoNames",
                cancel: cancel).ConfigureAwait(false);
            // On a service error nothing is cached, so the same codes are asked for again next
            // time.
            if (!IsError(reponse))
                lock (EcoNameCache)
                    foreach (JsonProperty p in reponse.GetProperty("names").EnumerateObject())
                        EcoNameCache[p.Name.ToUpperInvariant()] = p.Value.GetString() ?? "";
        }
        // Filtered again on the cache, not on `manquants`: the result holds both old and new
        // codes, and codes left unnamed are absent rather than empty. Codes not 3 characters long
        // can still appear here if they were cached before.
        lock (EcoNameCache)
            return codes.Select(c => c.ToUpperInvariant()).Distinct()
                .Where(EcoNameCache.ContainsKey)
                .ToDictionary(c => c, c => EcoNameCache[c]);
    }

    /// <summary>
    /// Plain static Dictionary shared by every instance; EcoNamesAsync reads and writes it
    /// under a lock on the dictionary itself.
    /// </summary>
    private static readonly Dictionary<string, string> EcoNameCache = new();

    /// <summary>
    /// Cache des lignes développées : une ligne répétée ne repasse pas par le
    /// service.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<IReadOnlyList<LineStep>>> ExpandCache = new();

    // Même principe pour les coups légaux : une position revisitée ne
    // redemande rien au service.
    private static readonly ConcurrentDictionary<string, Task<IReadOnlyList<LegalMove>>> LegalCache = new();

    /// <summary>
    /// Valeur partagée d'un tableau absent : un résultat vide se lit de la
    /// même manière partout.
    /// </summary>
    private static readonly JsonElement[] NoElements = [];

    // ------------------------------------------------------------------
    //  Plateforme
    // ------------------------------------------------------------------

    /// <summary>
    /// Lignes brutes moteur→application pour le panneau Analyse en direct.
    /// Déclenché pour chaque ligne acceptée du moteur, après le filtrage par
    /// génération (les lignes d'une recherche abandonnée ne sont jamais
    /// émises).
    /// </summary>
    public event Action<EngineLineRaw>? LineDetailReceived;

    // ------------------------------------------------------------------
    //  Analyse
    // ------------------------------------------------------------------

    /// <summary>
    /// Approfondit l'analyse d'un coup d'une partie déjà analysée.
    /// </summary>
    public async Task<DeepenedMove> DeepenMoveAsync(
        string pgn,
        int ply,
        double previousDrop = 0,
        CancellationToken cancel = default)
    {
        // The service answers "deepenMove" with the "deepened" event.
        JsonElement reponse = await Interactive.RequestAsync(
            "deepenMove", new { pgn, ply, previousDrop },
            ev => ev == "deepened", cancel: cancel).ConfigureAwait(false);
        if (IsError(reponse)) throw new InvalidOperationException(ErrorMessage(reponse));

        // A "ply" missing or not an integer falls back to the requested ply; depth, accuracy and
        // winPercent fall back to 0.
        return new DeepenedMove(
            reponse.TryGetProperty("ply", out var p) && p.TryGetInt32(out var pl) ? pl : ply,
            reponse.TryGetProperty("depth", out var dp) && dp.TryGetInt32(out var d) ? d : 0,
            Str(reponse, "san") ?? "?",
            Str(reponse, "classification") ?? "",
            reponse.TryGetProperty("accuracy", out var ap) && ap.TryGetDouble(out var a) ? a : 0,
            reponse.TryGetProperty("winPercent", out var wp) && wp.TryGetDouble(out var w) ? w : 0,
            Str(reponse, "best"));
    }

    /// <summary>
    /// Cote un coup à partir du score avant et après, calculé par l'appelant.
    /// Null si le service rapporte une erreur.
    /// </summary>
    public async Task<string?> ClassifyMoveAsync(
        int? beforeCp, int? beforeMate,
        int? afterCp, int? afterMate,
        bool isTopEngineMove,
        CancellationToken cancel = default)
    {
        // The caller computes the before and after scores; cp and mate are sent as nullable pairs,
        // with null meaning absent.
        JsonElement reponse = await Interactive.RequestAsync(
            "classifyMove",
            new { beforeCp, beforeMate, afterCp, afterMate, isTopEngineMove },
            ev => ev == "classified", cancel: cancel).ConfigureAwait(false);
        // An error turns into null instead of an exception: the caller cannot tell "no
        // classification" from a failure.
        if (IsError(reponse)) return null;

        return reponse.TryGetProperty("classification", out var c) ? c.GetString() : null;
    }

    /// <summary>
    /// Score rapide de chaque position, remonté ligne par ligne via
    /// <paramref name="onLine"/>.
    /// </summary>
    public static async Task QuickEvalAsync(
        IReadOnlyList<string> fens,
        int depth,
        Action<string, double?, int?> onLine,
        CancellationToken cancel = default)
    {
        // Runs on the work channel, separate from interactive requests, so a long series of
        // positions does not delay short requests.
        await Work.RequestAsync(
            "quickEval", new { fens, depth }, ev => ev == "quickEvaluated",
            root =>
            {
                // The callback sees every intermediate event; only "quickLine" lines reach
                // `onLine`.
                if (root.GetProperty("event").GetString() != "quickLine") return;
                string fen = root.GetProperty("fen").GetString() ?? "";
                double? cp = root.TryGetProperty("cp", out var c) ? c.GetDouble() : null;
                // cp stays null when the service gives a mate, and mate stays null when it gives a
                // score.
                int? mate = root.TryGetProperty("mate", out var m) ? m.GetInt32() : null;
                onLine(fen, cp, mate);
            },
            cancel: cancel)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Jeu d'ouverture tiré d'un ensemble de PGN. Null si le service rapporte
    /// une erreur.
    /// </summary>
    public static async Task<string?> OpeningDrillAsync(
        IReadOnlyList<string> pgns,
        int? maxPly = null,
        int? minGames = null,
        CancellationToken cancel = default)
    {
        // Each PGN is wrapped in an object { pgn }; null maxPly and minGames leave the choice to
        // the service.
        JsonElement reponse = await Work.RequestAsync(
            "openingDrill", new { pgns = pgns.Select(p => new { pgn = p }).ToList(), maxPly, minGames },
            ev => ev == "openingDrill", cancel: cancel).ConfigureAwait(false);
        if (IsError(reponse)) return null;

        return reponse.TryGetProperty("pgn", out var p) ? p.GetString() : null;
    }

    /// <summary>
    /// Développe une ligne — séquence de coups SAN depuis une position — en
    /// positions successives. Erreur remontée à l'appelant si un coup n'est
    /// pas légal.
    /// </summary>
    public Task<IReadOnlyList<LineStep>> ExpandLineAsync(
        string fen,
        IReadOnlyList<string> sanMoves,
        CancellationToken cancel = default)
    {
        // Cache key: starting FEN and SAN moves joined by spaces, for example "fen|e4 e5 Nf3". The
        // same line from another position is a different key.
        string key = fen + "|" + string.Join(" ", sanMoves);
        // Trimmed without order once past 512 entries, down to 256; which entries go is
        // unspecified (ConcurrentDictionary key order).
        if (ExpandCache.Count > 512) Alleger(ExpandCache, 256);
        // The Task is cached, not the result: concurrent callers of the same line share a single
        // request. The token of the first caller applies to every caller that joins it.
        return EnCache(ExpandCache, key, () => ChargerExpandAsync(key, fen, sanMoves, cancel));
    }

    private async Task<IReadOnlyList<LineStep>> ChargerExpandAsync(
        string key, string fen, IReadOnlyList<string> sanMoves, CancellationToken cancel)
    {
        try
        {
            JsonElement reponse = await Interactive.RequestAsync("positions", new { fen, sanMoves },
                ev => ev == "positions", cancel: cancel).ConfigureAwait(false);
            // The exception is thrown before caching, so the catch below removes the entry.
            if (IsError(reponse)) throw new InvalidOperationException(ErrorMessage(reponse));
            var etapes = new List<LineStep>();
            foreach (JsonElement e in reponse.GetProperty("steps").EnumerateArray())
                etapes.Add(new LineStep(
                    e.GetProperty("fen").GetString() ?? "",
                    e.TryGetProperty("from", out var f) ? f.GetString() : null,
                    e.TryGetProperty("to", out var t) ? t.GetString() : null));
            return etapes;
        }
        catch
        {
            // Une tâche en échec ne reste pas en cache.
            ExpandCache.TryRemove(key, out _);
            throw;
        }
    }

    /// <summary>
    /// Retire des clés d'un cache jusqu'à le ramener à <paramref name="cible"/>
    /// entrées.
    /// </summary>
    private static void Alleger<TValue>(ConcurrentDictionary<string, TValue> cache, int cible)
    {
        // The key enumeration allows concurrent removals; entries added meanwhile may or may not
        // be seen.
        foreach (string cle in cache.Keys)
        {
            // Stops as soon as the target is reached, for example from 513 entries down to 256
            // after 257 removals.
            if (cache.Count <= cible) return;
            cache.TryRemove(cle, out _);
        }
    }

    /// <summary>
    /// Les coups légaux d'une position FEN, avec le FEN de la position d'arrivée.
    /// Erreur d'un FEN illisible.
    /// </summary>
    public Task<IReadOnlyList<LegalMove>> LegalMovesAsync(string fen, CancellationToken cancel = default)
    {
        // Same pattern as the line cache, with smaller limits: above 256 entries, cut down to 128.
        if (LegalCache.Count > 256) Alleger(LegalCache, 128);
        // The shared Task dedupes concurrent requests for one FEN; a cancellation by the first
        // caller fails every caller waiting on it.
        return EnCache(LegalCache, fen, () => ChargerLegalAsync(fen, cancel));
    }

    /// <summary>
    /// La tâche en cache d'une clé. Une tâche déjà en échec quand elle entre (un jeton déjà
    /// annulé) en ressort aussitôt, comme les chargeurs retirent un échec plus tardif.
    /// </summary>
    private static Task<T> EnCache<T>(ConcurrentDictionary<string, Task<T>> cache, string cle, Func<Task<T>> charger)
    {
        var tache = cache.GetOrAdd(cle, _ => charger());
        if (tache.IsFaulted || tache.IsCanceled) cache.TryRemove(KeyValuePair.Create(cle, tache));
        return tache;
    }

    private async Task<IReadOnlyList<LegalMove>> ChargerLegalAsync(string fen, CancellationToken cancel)
    {
        try
        {
            JsonElement reponse = await Interactive.RequestAsync("legalMoves", new { fen },
                ev => ev == "legalMoves", cancel: cancel).ConfigureAwait(false);
            if (IsError(reponse)) throw new InvalidOperationException(ErrorMessage(reponse));
            var coups = new List<LegalMove>();
            foreach (JsonElement e in reponse.GetProperty("moves").EnumerateArray())
                coups.Add(new LegalMove(
                    e.GetProperty("from").GetString() ?? "",
                    e.GetProperty("to").GetString() ?? "",
                    e.GetProperty("san").GetString() ?? "",
                    e.GetProperty("fen").GetString() ?? "",
                    e.TryGetProperty("isCapture", out var c) && c.GetBoolean(),
                    e.TryGetProperty("isCheck", out var k) && k.GetBoolean(),
                    e.TryGetProperty("promotion", out var p) ? p.GetString() : null));
            return coups;
        }
        catch
        {
            // A faulted or cancelled task is dropped from the cache so that the position can be
            // asked for again.
            LegalCache.TryRemove(fen, out _);
            throw;
        }
    }

    /// <summary>
    /// Lignes fantômes des sources depuis une position. Retourne aussi la liste
    /// des sources non résolues.
    /// </summary>
    public async Task<(IReadOnlyList<GhostSourceLine> Lines, IReadOnlyList<string> Missing)> GhostLinesAsync(
        string fen,
        IReadOnlyList<GhostSourceRef> sources,
        CancellationToken cancel = default)
    {
        // Une requête sans source ne fait pas d'aller-retour.
        if (sources.Count == 0)
            return (Array.Empty<GhostSourceLine>(), Array.Empty<string>());
        // Projection channel: the source lines do not wait behind interactive requests.
        JsonElement reponse = await Projection.RequestAsync("ghostLines", new
        {
            fen,
            sources = sources.Select(s => new
            {
                kind = s.Kind,
                path = s.Path,
                label = s.Label,
                pgn = s.Pgn,
                node = s.Node,
                moves = s.Moves?.Select(m => new { san = m.San, ply = m.Ply, game = m.Game, pgn = m.Pgn }).ToList(),
            }).ToList(),
        }, ev => ev == "ghostLines", cancel: cancel).ConfigureAwait(false);
        if (IsError(reponse)) throw new InvalidOperationException(ErrorMessage(reponse));
        var satellites = new List<GhostSourceLine>();
        foreach (JsonElement s in reponse.GetProperty("lines").EnumerateArray())
        {
            var coups = new List<string>();
            foreach (JsonElement c in s.GetProperty("moves").EnumerateArray())
                if (c.GetString() is { } sc) coups.Add(sc);
            satellites.Add(new GhostSourceLine(
                s.GetProperty("kind").GetString() ?? "",
                s.TryGetProperty("path", out var sp) ? sp.GetString() : null,
                s.TryGetProperty("label", out var sl) ? sl.GetString() ?? "" : "",
                coups));
        }
        var manquants = new List<string>();
        // "missing" is optional: with no unresolved source the list stays empty.
        if (reponse.TryGetProperty("missing", out var ms))
            foreach (JsonElement m in ms.EnumerateArray())
                if (m.GetString() is { } sm) manquants.Add(sm);
        return (satellites, manquants);
    }

    /// <summary>
    /// Annote un PGN : écrit les commentaires sur les plis donnés et retourne
    /// le nouveau PGN.
    /// </summary>
    public Task<string> AnnotateAsync(
        string pgn,
        IReadOnlyList<(int Ply, string Comment, string? Cal, string? Csl)> edits,
        CancellationToken cancel = default)
    {
        // The short form targets by ply only: node and NAG stay null.
        return AnnotateAsync(pgn, edits.Select(e =>
            new AnnotateEdit(null, e.Ply, e.Comment, e.Cal, e.Csl, null)).ToList(), cancel);
    }

    /// <summary>Variante complète : nœud ciblé d'abord, ply en repli, NAG
    /// optionnel.</summary>
    public async Task<string> AnnotateAsync(
        string pgn,
        IReadOnlyList<AnnotateEdit> edits,
        CancellationToken cancel = default)
    {
        // Node and ply are both sent; as the summary says, the service tries the node first and
        // falls back to the ply.
        JsonElement reponse = await Interactive.RequestAsync("annotate", new
        {
            pgn,
            edits = edits.Select(e => new
            {
                node = e.Node,
                ply = e.Ply,
                comment = e.Comment,
                cal = e.Cal,
                csl = e.Csl,
                nag = e.Nag,
            }).ToArray(),
        }, ev => ev == "annotated", cancel: cancel).ConfigureAwait(false);
        if (IsError(reponse)) throw new InvalidOperationException(ErrorMessage(reponse));
        // A missing "pgn" throws KeyNotFoundException; only a JSON null produces this message.
        return reponse.GetProperty("pgn").GetString()
            ?? throw new InvalidOperationException("PGN vide renvoyé par annotate");
    }

    /// <summary>
    /// Greffe une variante : <paramref name="sanMoves"/> se jouent depuis le
    /// nœud <paramref name="parentNode"/>. Retourne le nouveau PGN.
    /// </summary>
    public async Task<string> AddVariationAsync(
        string pgn,
        int parentNode,
        IReadOnlyList<string> sanMoves,
        CancellationToken cancel = default)
    {
        JsonElement reponse = await Interactive.RequestAsync("addVariation", new
        {
            pgn,
            parentNode,
            sanMoves,
        }, ev => ev == "variationAdded", cancel: cancel).ConfigureAwait(false);
        if (IsError(reponse)) throw new InvalidOperationException(ErrorMessage(reponse));
        // Same contract as annotate: a missing "pgn" throws KeyNotFoundException, a JSON null
        // throws this message.
        return reponse.GetProperty("pgn").GetString()
            ?? throw new InvalidOperationException("PGN vide renvoyé par addVariation");
    }

    /// <summary>
    /// Opération sur un nœud d'un arbre (suppression, promotion, etc.).
    /// Retourne le PGN réécrit et ce que l'opération a touché.
    /// </summary>
    public async Task<TreeEditResult> TreeEditAsync(
        string pgn, int node, string op, string? name = null, bool dryRun = false,
        CancellationToken cancel = default)
    {
        // dryRun asks what the operation would touch; the returned PGN may then be null.
        JsonElement reponse = await Interactive.RequestAsync("treeEdit", new { pgn, node, op, name, dryRun },
            ev => ev == "treeEdited", cancel: cancel).ConfigureAwait(false);
        if (IsError(reponse)) throw new InvalidOperationException(ErrorMessage(reponse));
        // With no "target", the requested node is reported; "moves" falls back to 0 and "applied"
        // to false.
        return new TreeEditResult(
            reponse.TryGetProperty("pgn", out var p) ? p.GetString() : null,
            reponse.TryGetProperty("applied", out var a) && a.GetBoolean(),
            reponse.TryGetProperty("target", out var t) ? t.GetInt32() : node,
            reponse.TryGetProperty("moves", out var m) ? m.GetInt32() : 0,
            reponse.TryGetProperty("actionName", out var an) ? an.GetString() : null);
    }

    /// <summary>
    /// Démarre un entraînement sur des études et retourne la première position.
    /// </summary>
    public async Task<TrainingSnapshot> TrainingStartAsync(
        IReadOnlyList<TrainingStudySpec> studies,
        string stateDir, bool dueOnly = false, string? title = null,
        int? startNode = null, bool inOrder = false,
        string? scope = null, bool shuffle = false,
        bool includeUnsound = false, bool repeatAnswered = false,
        bool exercises = false,
        CancellationToken cancel = default)
    {
        // StudyId goes out in "D" format (hyphenated lower case); a side not set is sent as null.
        var items = studies.Select(s => new
        {
            pgn = s.Path,
            pgnText = s.Pgn,
            studyID = s.StudyId?.ToString("D"),
            color = s.Color is { } c ? (c == TrainedSide.White ? "white" : "black") : null,
            title = s.Title,
        }).ToList();
        // inOrder wins over dueOnly: with both true the order is "inOrder".
        string order = inOrder ? "inOrder" : dueOnly ? "due" : "all";
        JsonElement reponse = await Interactive.RequestAsync("trainingStart", new
        {
            pgns = items, order, stateDir, title, startNode,
            scope, shuffle, includeUnsound, repeatAnswered, exercises,
        }, ev => ev == "training", cancel: cancel).ConfigureAwait(false);
        if (IsError(reponse)) throw new InvalidOperationException(ErrorMessage(reponse));
        // Every training step returns a full snapshot decoded by ReadTraining.
        return ReadTraining(reponse);
    }

    /// <summary>
    /// Bilan moteur d'un arbre d'étude : verdict de chaque coup et de chaque
    /// ligne. Calcul long, d'où <paramref name="onProgress"/> pour la barre de
    /// progression.
    /// </summary>
    public async Task<StudyTreeAnalysis> StudyTreeAsync(
        string pgn,
        TrainedSide? color = null,
        int? depth = null,
        Action<int, int>? onProgress = null,
        bool fromCache = false,
        CancellationToken cancel = default)
    {
        // Work channel, same as the full analysis.
        JsonElement reponse = await Work.RequestAsync(
            "studyTree",
            new { pgn, color = color is { } c ? (c == TrainedSide.White ? "white" : "black") : null, depth, fromCache },
            ev => ev == "studyTree",
            onEvent: ev =>
            {
                // Progress events without "done" or "total" report 0 for the missing value.
                if (ev.TryGetProperty("event", out var en) && en.GetString() == "studyTreeProgress")
                    onProgress?.Invoke(
                        ev.TryGetProperty("done", out var d) ? d.GetInt32() : 0,
                        ev.TryGetProperty("total", out var t) ? t.GetInt32() : 0);
            },
            cancel: cancel,
            // Pas d'échéance : le calcul peut durer plusieurs minutes, les
            // événements de progression maintiennent le canal en vie.
            timeoutMs: -1, keepAliveOnEvents: true).ConfigureAwait(false);
        // Only the terminal event gets here; progress events are already handled by onEvent.
        if (IsError(reponse)) throw new InvalidOperationException(ErrorMessage(reponse));
        return ReadStudyTree(reponse);
    }

    /// <summary>
    /// Lecture des verdicts d'un arbre. Un nœud ou une ligne sans identifiant
    /// valide est ignoré.
    /// </summary>
    private static StudyTreeAnalysis ReadStudyTree(JsonElement e)
    {
        // Keyed by node id: a duplicate id keeps the last verdict received.
        var nodes = new Dictionary<int, StudyMoveVerdict>();
        if (e.TryGetProperty("nodes", out var ns))
            foreach (JsonElement n in ns.EnumerateArray())
            {
                // A missing id becomes -1, then skipped; a negative id sent by the service is
                // skipped the same way.
                int id = n.TryGetProperty("id", out var i) ? i.GetInt32() : -1;
                if (id < 0) continue;
                nodes[id] = new StudyMoveVerdict(
                    id,
                    n.TryGetProperty("loss", out var l) ? l.GetDouble() : 0,
                    n.TryGetProperty("studySide", out var s) && s.GetBoolean(),
                    n.TryGetProperty("cp", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetDouble() : null,
                    n.TryGetProperty("mate", out var m) && m.ValueKind == JsonValueKind.Number ? m.GetInt32() : null,
                    n.TryGetProperty("winPercent", out var w) ? w.GetDouble() : 50);
            }

        var lines = new Dictionary<int, StudyLineVerdict>();
        if (e.TryGetProperty("lines", out var ls))
            foreach (JsonElement l in ls.EnumerateArray())
            {
                // Lines are keyed by their leaf node; a missing leaf gives -1 and the line is
                // skipped.
                int leaf = l.TryGetProperty("leaf", out var i) ? i.GetInt32() : -1;
                if (leaf < 0) continue;
                lines[leaf] = new StudyLineVerdict(
                    leaf,
                    l.TryGetProperty("cp", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetDouble() : null,
                    l.TryGetProperty("mate", out var m) && m.ValueKind == JsonValueKind.Number ? m.GetInt32() : null,
                    l.TryGetProperty("winPercent", out var w) ? w.GetDouble() : 50,
                    Str(l, "outcome") ?? "equal",
                    !l.TryGetProperty("sound", out var s) || s.GetBoolean(),
                    l.TryGetProperty("teachesPunishment", out var tp) && tp.GetBoolean(),
                    l.TryGetProperty("worstOwnLoss", out var wo) ? wo.GetDouble() : 0,
                    l.TryGetProperty("worstOpponentLoss", out var woo) ? woo.GetDouble() : 0,
                    l.TryGetProperty("worstOwnNode", out var won) && won.ValueKind == JsonValueKind.Number ? won.GetInt32() : null);
            }

        return new StudyTreeAnalysis(
            Str(e, "studyColor") == "black" ? TrainedSide.Black : TrainedSide.White,
            e.TryGetProperty("depth", out var d) ? d.GetInt32() : 0,
            e.TryGetProperty("evaluated", out var ev) ? ev.GetInt32() : 0,
            e.TryGetProperty("missing", out var mi) ? mi.GetInt32() : 0,
            nodes, lines);
    }

    /// <summary>
    /// Joue un coup de l'élève (from/to + promotion éventuelle).
    /// </summary>
    public async Task<TrainingSnapshot> TrainingMoveAsync(
        int session, string from, string to, char? promotion = null,
        CancellationToken cancel = default)
    {
        // The promotion piece goes out as a one-character string, or null.
        JsonElement reponse = await Interactive.RequestAsync("trainingMove",
            new { session, from, to, promotion = promotion?.ToString() },
            ev => ev == "training", cancel: cancel).ConfigureAwait(false);
        if (IsError(reponse)) throw new InvalidOperationException(ErrorMessage(reponse));
        return ReadTraining(reponse);
    }

    /// <summary>
    /// Avance : joue le coup de l'adversaire.
    /// </summary>
    public Task<TrainingSnapshot> TrainingOpponentAsync(int session, CancellationToken cancel = default)
    {
        return TrainingStep("trainingOpponent", session, cancel);
    }

    /// <summary>
    /// Passe à la ligne suivante ; <c>state:"finished"</c> quand il n'y en a plus.
    /// </summary>
    public Task<TrainingSnapshot> TrainingNextAsync(int session, CancellationToken cancel = default)
    {
        return TrainingStep("trainingNext", session, cancel);
    }

    /// <summary>
    /// Shared by the steps that send only the session and wait for a "training" snapshot.
    /// </summary>
    private async Task<TrainingSnapshot> TrainingStep(string method, int session, CancellationToken cancel)
    {
        JsonElement reponse = await Interactive.RequestAsync(method, new { session }, ev => ev == "training",
            cancel: cancel).ConfigureAwait(false);
        if (IsError(reponse)) throw new InvalidOperationException(ErrorMessage(reponse));
        return ReadTraining(reponse);
    }

    /// <summary>
    /// Indice du niveau demandé pour la position en cours.
    /// </summary>
    public async Task<TrainingHintReply> TrainingHintAsync(
        int session, int level, CancellationToken cancel = default)
    {
        JsonElement reponse = await Interactive.RequestAsync("trainingHint",
            new { session, level }, ev => ev == "trainingHint", cancel: cancel).ConfigureAwait(false);
        if (IsError(reponse)) throw new InvalidOperationException(ErrorMessage(reponse));
        // With no "level", the requested level is echoed back.
        return new TrainingHintReply(
            reponse.TryGetProperty("level", out var l) ? l.GetInt32() : level,
            Str(reponse, "from"), Str(reponse, "to"), Str(reponse, "san"),
            Str(reponse, "comment"));
    }

    /// <summary>Libère la session (sans effet si le service l'a déjà fermée).</summary>
    public async Task TrainingStopAsync(int session, CancellationToken cancel = default)
    {
        try
        {
            // Every failure is swallowed, not just a closed session: timeout, service error or
            // cancellation all pass silently.
            await Interactive.RequestAsync("trainingStop", new { session }, ev => ev == "trainingStopped",
                cancel: cancel).ConfigureAwait(false);
        }
        catch { /* déjà absent — arrêt idempotent */ }
    }

    /// <summary>Valeur texte d'une propriété, null si absente ou d'un autre
    /// type.</summary>
    private static string? Str(JsonElement e, string name)
    {
        // A non-string value (number, null) gives null instead of throwing, unlike a direct
        // GetString.
        return e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    /// <summary>
    /// Résout un exercice depuis une position : coups de la solution, degré
    /// d'unicité et thème éventuel.
    /// </summary>
    public async Task<SolvedExercise> SolveExerciseAsync(string fen, int depth = 26, CancellationToken cancel = default)
    {
        // 26 plies is the default depth when the caller gives none.
        JsonElement reponse = await Interactive.RequestAsync("solveExercise", new { fen, depth },
            ev => ev == "solved", cancel: cancel).ConfigureAwait(false);
        if (IsError(reponse)) throw new InvalidOperationException(ErrorMessage(reponse));
        var coups = new List<string>();
        if (reponse.TryGetProperty("moves", out var cs) && cs.ValueKind == JsonValueKind.Array)
            foreach (JsonElement c in cs.EnumerateArray()) coups.Add(c.GetString() ?? "");
        // A "uniqueness" that is not an integer counts as 0.
        int uniq = reponse.TryGetProperty("uniqueness", out var u) && u.TryGetInt32(out var n) ? n : 0;
        return new SolvedExercise(coups, uniq, Str(reponse, "theme"));
    }

    /// <summary>
    /// Training snapshot decoding: every field has a fallback, so a partial reply still gives a
    /// usable snapshot.
    /// </summary>
    private static TrainingSnapshot ReadTraining(JsonElement e)
    {
        // Int requires a number: a string "3" gives 0.
        static int Int(JsonElement o, string n) => o.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
        var played = new List<string>();
        if (e.TryGetProperty("playedSans", out var ps))
            foreach (JsonElement c in ps.EnumerateArray()) played.Add(c.GetString() ?? "");
        var skipped = new List<string>();
        if (e.TryGetProperty("skipped", out var sk))
            foreach (JsonElement c in sk.EnumerateArray()) skipped.Add(c.GetString() ?? "");
        // Verdict moteur de la ligne, quand le service en fournit un.
        TrainingLineVerdict LineVerdict(JsonElement g)
        {
            double? cp = g.TryGetProperty("cp", out var a2) && a2.ValueKind == JsonValueKind.Number ? a2.GetDouble() : (double?)null;
            int? mate = g.TryGetProperty("mate", out var a3) && a3.ValueKind == JsonValueKind.Number ? a3.GetInt32() : (int?)null;
            // No winPercent means 50; outcome defaults to "equal", sound to true.
            double winPercent = g.TryGetProperty("winPercent", out var a4) ? a4.GetDouble() : 50;
            string outcome = Str(g, "outcome") ?? "equal";
            bool sound = !g.TryGetProperty("sound", out var a5) || a5.GetBoolean();
            bool punishes = g.TryGetProperty("teachesPunishment", out var a6) && a6.GetBoolean();
            return new TrainingLineVerdict(cp, mate, winPercent, outcome, sound, punishes);
        }
        TrainingLineVerdict? lineVerdict = null;
        // A lineVerdict that is not an object (null included) leaves LineVerdict null.
        if (e.TryGetProperty("lineVerdict", out var pv) && pv.ValueKind == JsonValueKind.Object)
            lineVerdict = LineVerdict(pv);
        // Chaque coup de la ligne, avec son commentaire, pour le bilan.
        static TrainingReviewStep Step(JsonElement p) => new(
            Str(p, "san") ?? "", Str(p, "fen") ?? "",
            Str(p, "from") ?? "", Str(p, "to") ?? "", Str(p, "comment"));
        var reviewLine = new List<TrainingReviewStep>();
        if (e.TryGetProperty("reviewLine", out var rl) && rl.ValueKind == JsonValueKind.Array)
            foreach (JsonElement p in rl.EnumerateArray()) reviewLine.Add(Step(p));
        // La ligne effectivement jouée.
        var played2 = new List<TrainingReviewStep>();
        if (e.TryGetProperty("playedLine", out var pl) && pl.ValueKind == JsonValueKind.Array)
            foreach (JsonElement p in pl.EnumerateArray()) played2.Add(Step(p));
        TrainingOpponentMove? opp = null;
        if (e.TryGetProperty("opponent", out var o) && o.ValueKind == JsonValueKind.Object)
            opp = new TrainingOpponentMove(
                Str(o, "san") ?? "", Str(o, "from") ?? "", Str(o, "to") ?? "",
                Str(o, "fen") ?? "", Str(o, "comment"));
        // Notable defaults: State "finished" when absent, Accuracy 100, Scope "everything",
        // TrainedColor White.
        return new TrainingSnapshot
        {
            Session = e.TryGetProperty("session", out var s) ? s.GetInt32() : 0,
            State = Str(e, "state") ?? "finished",
            Fen = Str(e, "fen") ?? "",
            AwaitingCorrection = e.TryGetProperty("awaitingCorrection", out var ac) && ac.GetBoolean(),
            TrainedColor = Str(e, "trainedColor") == "black" ? TrainedSide.Black : TrainedSide.White,
            IsFolderDrill = e.TryGetProperty("isFolderDrill", out var id) && id.GetBoolean(),
            LinesCompleted = Int(e, "linesCompleted"),
            TotalLines = Int(e, "totalLines"),
            CardsSeen = Int(e, "cardsSeen"),
            CardsCorrect = Int(e, "cardsCorrect"),
            Accuracy = e.TryGetProperty("accuracy", out var ac2) ? ac2.GetDouble() : 100,
            FailedLines = Int(e, "failedLines"),
            Cursor = Int(e, "cursor"),
            PlayedSans = played,
            HeaderSubtitle = Str(e, "headerSubtitle") ?? "",
            SourceTitle = Str(e, "sourceTitle"),
            SourceFile = Str(e, "sourceFile"),
            SourceStudy = Str(e, "sourceStudy"),
            Theme = Str(e, "theme"),
            LastFrom = Str(e, "lastFrom"),
            LastTo = Str(e, "lastTo"),
            LastSan = Str(e, "lastSan"),
            Comment = Str(e, "comment"),
            Opponent = opp,
            WillBeRetried = e.TryGetProperty("willBeRetried", out var wr) && wr.GetBoolean(),
            WasLast = e.TryGetProperty("wasLast", out var wl) && wl.GetBoolean(),
            ReviewStartFen = Str(e, "reviewStartFen") ?? "",
            ReviewLine = reviewLine,
            PlayedLine = played2,
            Outcome = Str(e, "outcome"),
            ExpectedSan = Str(e, "expectedSan"),
            ExpectedFrom = Str(e, "expectedFrom"),
            ExpectedTo = Str(e, "expectedTo"),
            PlayedSan = Str(e, "playedSan"),
            AlternativeQuality = Str(e, "alternativeQuality"),
            AlternativeAccepted = e.TryGetProperty("alternativeAccepted", out var aa) && aa.GetBoolean(),
            Scope = Str(e, "scope") ?? "everything",
            ExcludedLines = Int(e, "excludedLines"),
            IsReplay = e.TryGetProperty("isReplay", out var rp) && rp.GetBoolean(),
            LineVerdict = lineVerdict,
            Skipped = skipped,
        };
    }
}
