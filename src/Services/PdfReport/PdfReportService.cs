using System.Text.RegularExpressions;
using Dallenex.Windows.Services.Library;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace Dallenex.Windows.Services.PdfReport;

/// <summary>
/// Orchestration de l'export PDF. Assemble les données (PGN + cache
/// d'analyse + FEN replay + flèches best si disponibles) puis délègue à QuestPDF.
/// </summary>
internal static class PdfReportService
{
    /// <summary>
    /// Set once by the first Write or WriteBatch; later calls return early, so the QuestPDF
    /// settings are applied a single time per process.
    /// </summary>
    private static bool _licenceDeclared;

    public static void DeclareLicense()
    {
        if (_licenceDeclared) return;
        _licenceDeclared = true;
        QuestPDF.Settings.License = LicenseType.Professional;
        // Diagnostic de mise en page QuestPDF, activé seulement si DALLENEX_PDF_DEBUG vaut "1".
        if (Banc.Variable("DALLENEX_PDF_DEBUG") == "1")
            QuestPDF.Settings.EnableDebugging = true;
    }

    /// <summary>
    /// Assemble les données d'un rapport. Fallback silencieux ("no invented values") : métadonnées/PGN manquants → "?" et rapport valide quand même
    /// (PGN visible comme fallback, validité du rapport indépendante
    /// de la complétude des métadonnées). <paramref name="pgn"/> = PGN de la partie choisie
    /// (single) ou partie par partie (batch).
    /// </summary>
    public static async Task<ReportInput?> BuildAsync(
        string pgn,
        bool userIsBlack,
        string? ecoCode = null,
        string? ecoName = null,
        CancellationToken cancel = default)
    {
        var client = new CoreClient();
        ParsedGame parsed;
        try
        {
            parsed = await client.ParseAsync(pgn, cancel).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Any parse failure, including cancellation, yields null, so a batch caller can skip
            // this game rather than fail the whole export.
            return null;   // PGN illisible → omise du rapport.
        }

        var tags = PgnTags(pgn);
        var moves = parsed.Moves
            .Select(m => new ReportMove(m.Ply, m.San, m.Fen, m.From, m.To, m.Comment))
            .ToList();

        // Annotations/courbe/accuracy : uniquement si un cache d'analyse valide et
        // correspondant existe. Sinon : replay sans annotations.
        var key = AnalysisResultsCache.ComputeKey(parsed.StartFen, parsed.Moves.Select(m => m.San));
        // The move count is passed so that a cache entry for a different length of game is not
        // used; with no valid entry the report has no annotations and both accuracies are 0.
        var cached = LibraryService.Cache.LoadValidated(key, parsed.Moves.Count);
        var annotations = cached is null
            ? new SortedDictionary<int, MoveAnnotationRecord>()
            : AnalysisResultsCache.ByPly(cached);
        var evalHistory = cached?.EvalHistory ?? [];
        var (whiteAccuracy, blackAccuracy) = cached is null
            ? (0.0, 0.0)
            : AnalysisResultsCache.ComputeAccuracyPair(cached, DocumentOrigin.FromStartFen(parsed.StartFen));

        var input = new ReportInput
        {
            White = string.IsNullOrWhiteSpace(parsed.White) ? "?" : parsed.White!,
            Black = string.IsNullOrWhiteSpace(parsed.Black) ? "?" : parsed.Black!,
            Result = parsed.Result,
            Event = tags.GetValueOrDefault("Event"),
            Date = tags.GetValueOrDefault("Date"),
            WhiteElo = tags.GetValueOrDefault("WhiteElo"),
            BlackElo = tags.GetValueOrDefault("BlackElo"),
            EcoCode = ecoCode ?? tags.GetValueOrDefault("ECO"),
            EcoName = ecoName ?? tags.GetValueOrDefault("Opening"),
            StartFen = parsed.StartFen,
            Moves = moves,
            Annotations = annotations,
            EvalHistory = evalHistory,
            WhiteAccuracy = whiteAccuracy,
            BlackAccuracy = blackAccuracy,
            UserIsBlack = userIsBlack,
            PieceStyleId = Views.PieceSets.CurrentId,
        };

        // Flèches best seulement pour les coups critiques. Un seul expand_line par coup
        // critique — c'est l'analyse déjà connue, pas une itération de la logique d'analyse.
        var arrows = await ResolveArrowsAsync(client, input, cancel).ConfigureAwait(false);
        // A report with no resolved arrows is returned as built; otherwise a copy carries the
        // arrows, because the built input is never changed in place.
        return arrows.Count == 0 ? input : Clone(input, arrows);
    }

    private static async Task<Dictionary<int, (string? from, string? to)>> ResolveArrowsAsync(
        CoreClient client, ReportInput input, CancellationToken cancel)
    {
        var arrows = new Dictionary<int, (string? from, string? to)>();
        // ToDictionary throws if two moves share a ply, so the parsed moves must have distinct
        // plies.
        var movesByPly = input.Moves.ToDictionary(m => m.Ply);
        foreach (var critical in ReportPlan.SelectCriticals(input))
        {
            var bestMove = input.Annotations.GetValueOrDefault(critical.Ply)?.DisplayLines.FirstOrDefault()?
                .Moves.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(bestMove))
                continue;
            // The position before ply N is the FEN after ply N-1; ply 1 and any missing
            // predecessor fall back to the start FEN. Example: critical ply 7 uses the FEN stored
            // on ply 6.
            var fenBefore = critical.Ply >= 2 && movesByPly.TryGetValue(critical.Ply - 1, out var prev)
                ? prev.Fen!
                : input.StartFen;
            if (string.IsNullOrEmpty(fenBefore)) continue;
            try
            {
                var steps = await client.ExpandLineAsync(fenBefore, [bestMove], cancel)
                    .ConfigureAwait(false);
                // Only the first step of the expanded line gives the arrow; a step without both
                // squares leaves that ply without an arrow.
                if (steps.Count > 0 && steps[0].From is { } f && steps[0].To is { } t)
                    arrows[critical.Ply] = (f, t);
            }
            catch (Exception)
            {
                // Flèche de best non résolue → on la saute, la page reste valide.
            }
        }
        return arrows;
    }

    private static ReportInput Clone(ReportInput s, IReadOnlyDictionary<int, (string? from, string? to)> arrows) =>
        new()
        {
            White = s.White, Black = s.Black, Result = s.Result, Event = s.Event, Date = s.Date,
            WhiteElo = s.WhiteElo, BlackElo = s.BlackElo, EcoCode = s.EcoCode, EcoName = s.EcoName,
            StartFen = s.StartFen, Moves = s.Moves, Annotations = s.Annotations,
            EvalHistory = s.EvalHistory, WhiteAccuracy = s.WhiteAccuracy, BlackAccuracy = s.BlackAccuracy,
            UserIsBlack = s.UserIsBlack, PieceStyleId = s.PieceStyleId,
            BestMoveSquares = arrows,
        };

    private static Dictionary<string, string> PgnTags(string pgn)
    {
        // Balises PGN de la forme [Nom "valeur"], noms insensibles à la casse.
        var tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only tags on one bracket pair with a quoted value match; a value containing a quote is
        // not captured. A repeated tag keeps its last value.
        foreach (Match match in Regex.Matches(pgn, @"\[(\w+)\s+""([^""]*)""\]"))
            tags[match.Groups[1].Value] = match.Groups[2].Value;
        return tags;
    }

    /// <summary>Écrit un PDF une partie.</summary>
    public static void Write(ReportInput game, string path)
    {
        DeclareLicense();
        new GameReportDocument(game).GeneratePdf(path);
    }

    /// <summary>Écrit un PDF multi-parties.</summary>
    public static void WriteBatch(IReadOnlyList<ReportInput> games, string path)
    {
        DeclareLicense();
        // The batch document is stamped with local time at the moment of writing.
        new GameReportDocument(games, DateTime.Now).GeneratePdf(path);
    }

    /// <summary>Nom de fichier suggéré : <c>{white}_vs_{black}_{yyyy-MM-dd}.pdf</c>, chemins sanitisés.</summary>
    public static string SuggestedFileName(ReportInput game) =>
        $"{Sanitize(game.White)}_vs_{Sanitize(game.Black)}_" +
        $"{DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)}.pdf";

    /// <summary>Nom de fichier multi-parties : <c>rapport-batch-{n}-parties.pdf</c>.</summary>
    public static string SuggestedBatchFileName(int count) => $"rapport-batch-{count}-parties.pdf";

    private static string Sanitize(string value)
    {
        // Caractères invalides pour un nom de fichier remplacés par '-'.
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string(value.Select(c => invalid.Contains(c) ? '-' : c).ToArray());
        // Spaces become '_', and leading or trailing '_' and '-' are trimmed. Example: " Carlsen,
        // M. " stays "Carlsen,_M." when ',' and '.' are valid; a name made only of invalid
        // characters becomes "partie".
        var trimmed = cleaned.Replace(' ', '_').Trim('_', '-');
        return string.IsNullOrEmpty(trimmed) ? "partie" : trimmed;
    }
}
