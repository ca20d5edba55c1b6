/*
 * Turns a ReportInput into the pieces the report lays out: the critical moves to study, the
 * numbered move table, the opening extract and per-side classification counts. Every method
 * resolves a move's side and move number the same way: from the FEN that move reaches, and
 * otherwise from the start position through DocumentOrigin. SelectCriticals must run before
 * BuildPairs, whose table links to the blocks it returns through their section names.
 */
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Views.MoveList;

namespace Dallenex.Windows.Services.PdfReport;

internal static class ReportPlan
{
    public const int OpeningExtractPlies = 14;

    public const int EngineLineLength = 5;

    // From the most severe to the least.
    public static readonly MoveClassification[] CriticalOrder =
    {
        MoveClassification.Blunder,
        MoveClassification.Missed,
        MoveClassification.Mistake,
        MoveClassification.Inaccuracy
    };

    // Display order, without Book and Forced.
    public static readonly MoveClassification[] SummaryOrder = MoveClassificationInfo.DisplayOrder
        .Where(c => c is not MoveClassification.Book and not MoveClassification.Forced)
        .ToArray();

    /// <summary>
    /// Null, and any classification outside CriticalOrder, is not critical.
    /// </summary>
    public static bool IsCritical(MoveClassification? c) => c is { } v && Array.IndexOf(CriticalOrder, v) >= 0;

    public static IReadOnlyList<CriticalBlock> SelectCriticals(ReportInput input)
    {
        // ToDictionary throws if two moves share a ply.
        var moveByPly = input.Moves.ToDictionary(m => m.Ply);
        var origin = DocumentOrigin.FromStartFen(input.StartFen);

        var blocks = new List<(int Severity, int Ply, CriticalBlock Block)>();
        foreach (var (ply, record) in input.Annotations)
        {
            var c = MoveClassificationInfo.Parse(record.Classification);
            if (c is null) continue;
            // The index in CriticalOrder is the severity, 0 for Blunder to 3 for Inaccuracy; -1
            // means the move is not critical.
            var severity = Array.IndexOf(CriticalOrder, c.Value);
            if (severity < 0) continue;

            // An annotation without a matching move : nothing to display.
            if (!moveByPly.TryGetValue(ply, out var move)) continue;

            // No position before the move : no board to draw.
            var positionBefore = ply >= 2 && moveByPly.TryGetValue(ply - 1, out var prev) ? prev.Fen : input.StartFen;
            // Ply 1 reads the start FEN, and so does a later ply whose previous move is absent; an
            // empty FEN here skips the critical.
            if (string.IsNullOrEmpty(positionBefore)) continue;

            var isWhite = DocumentOrigin.MoverIsWhiteReaching(move.Fen) ?? origin.IsWhite(ply);
            var moveNumber = DocumentOrigin.MoveNumberReaching(move.Fen) ?? origin.MoveNumber(ply);
            // The first display line gives both the best move (its first entry) and the engine
            // line (its first five entries); without a line both stay empty.
            var line = record.DisplayLines.FirstOrDefault()?.Moves ?? [];
            var best = line.Count > 0 ? line[0] : "";

            // MoveNumberText puts a dot after the number for White and an ellipsis for Black, as
            // in 12. and 12…; IsUserMove is true when the mover's side matches the user's.
            blocks.Add((severity, ply, new CriticalBlock
            {
                Ply = ply,
                MoveNumberText = isWhite ? $"{moveNumber}. {Notation.Styled(move.San)}" : $"{moveNumber}… {Notation.Styled(move.San)}",
                Classification = c.Value,
                PositionBefore = positionBefore,
                PlayedFrom = move.From,
                PlayedTo = move.To,
                BestMoveDisplay = best.Length > 0 ? Notation.Styled(best) : "",
                BestMoveSquares = input.BestMoveSquares.TryGetValue(ply, out var sq) ? sq : null,
                EngineLine = line.Take(EngineLineLength).Select(Notation.Styled).ToList(),
                WhoseMove = isWhite ? ReportStrings.White : ReportStrings.Black,
                IsUserMove = isWhite != input.UserIsBlack,
                WinPercentBefore = record.WinPercentBefore,
                WinPercentAfter = record.WinPercentAfter,
                CoachNote = move.Comment
            }));
        }

        // Sorts by lower severity index first, then by earlier ply. For example, an opponent
        // Blunder at ply 10, a user Mistake at ply 20 and a user Blunder at ply 30 come out as 30,
        // 20, 10, because the two filters below keep this order within each group.
        var sorted = blocks.OrderBy(e => e.Severity).ThenBy(e => e.Ply).Select(e => e.Block).ToList();

        // The user's criticals come first, each group by severity then ply.
        return sorted.Where(b => b.IsUserMove).Concat(sorted.Where(b => !b.IsUserMove)).ToList();
    }

    /// <summary>
    /// Expects the blocks returned by SelectCriticals; duplicate plies would make ToDictionary
    /// throw.
    /// </summary>
    public static IReadOnlyList<MovePair> BuildPairs(ReportInput input, IReadOnlyCollection<CriticalBlock> blocks)
    {
        var sections = blocks.ToDictionary(b => b.Ply, b => b.SectionName);
        var origin = DocumentOrigin.FromStartFen(input.StartFen);

        MoveClassification? ClassificationOf(int ply)
            => input.Annotations.TryGetValue(ply, out var a) ? MoveClassificationInfo.Parse(a.Classification) : null;

        // Side and move number come from the FEN the move reaches, else from the start position.
        bool IsWhite(ReportMove m) => DocumentOrigin.MoverIsWhiteReaching(m.Fen) ?? origin.IsWhite(m.Ply);
        int MoveNumber(ReportMove m) => DocumentOrigin.MoveNumberReaching(m.Fen) ?? origin.MoveNumber(m.Ply);

        var pairs = new List<MovePair>();
        var i = 0;
        // Each pass consumes one move when it is Black's, and two moves otherwise. From the
        // standard start, plies 1 to 5 become move 1 (1, 2), move 2 (3, 4) and move 3 (5, none).
        while (i < input.Moves.Count)
        {
            var move = input.Moves[i];
            if (!IsWhite(move))
            {
                // A Black move opens the pair : it has no White half.
                pairs.Add(new MovePair
                {
                    MoveNumber = MoveNumber(move),
                    WhiteSan = null, WhiteClass = null,
                    BlackSan = Notation.Styled(move.San), BlackClass = ClassificationOf(move.Ply),
                    BlackSection = sections.GetValueOrDefault(move.Ply)
                });
                i++;
                continue;
            }

            // The move after a White move fills the Black half; at the end of the list that half
            // stays null.
            var black = i + 1 < input.Moves.Count ? input.Moves[i + 1] : null;
            pairs.Add(new MovePair
            {
                MoveNumber = MoveNumber(move),
                WhiteSan = Notation.Styled(move.San), WhiteClass = ClassificationOf(move.Ply),
                WhiteSection = sections.GetValueOrDefault(move.Ply),
                BlackSan = black is null ? null : Notation.Styled(black.San),
                BlackClass = black is not null ? ClassificationOf(black.Ply) : null,
                BlackSection = black is not null ? sections.GetValueOrDefault(black.Ply) : null
            });
            i += 2;
        }
        return pairs;
    }

    // FEN of the position after the opening and rendered PGN extract.
    public static (string Fen, string Pgn) OpeningExtract(ReportInput input)
    {
        // Takes at most 14 plies; a game with no moves returns the start FEN and an empty extract.
        var take = Math.Min(OpeningExtractPlies, input.Moves.Count);
        if (take == 0) return (input.StartFen, "");

        var extract = input.Moves.Take(take).ToList();
        var origin = DocumentOrigin.FromStartFen(input.StartFen);
        var pgn = new System.Text.StringBuilder();
        foreach (var m in extract)
        {
            if (pgn.Length > 0) pgn.Append(' ');
            var isWhite = DocumentOrigin.MoverIsWhiteReaching(m.Fen) ?? origin.IsWhite(m.Ply);
            var moveNumber = DocumentOrigin.MoveNumberReaching(m.Fen) ?? origin.MoveNumber(m.Ply);
            // Only White moves carry a number, except a Black move that opens the extract, which
            // gets N... in front. A game starting with Black at move 7 therefore reads 7... and
            // then 8. before the next White move.
            if (isWhite) pgn.Append(moveNumber).Append(". ");
            else if (pgn.Length == 0) pgn.Append(moveNumber).Append("... ");
            pgn.Append(Notation.Styled(m.San));
        }
        return (extract[^1].Fen, pgn.ToString());
    }

    // Counts per classification, per side.
    public static IReadOnlyDictionary<MoveClassification, (int White, int Black)> Counts(ReportInput input)
    {
        var counts = new Dictionary<MoveClassification, (int White, int Black)>();
        var origin = DocumentOrigin.FromStartFen(input.StartFen);
        var movesByPly = input.Moves.ToDictionary(m => m.Ply);
        foreach (var (ply, record) in input.Annotations)
        {
            // Every parsed classification is counted, not only the critical ones; an unparsable
            // one is skipped.
            if (MoveClassificationInfo.Parse(record.Classification) is not { } c) continue;
            // An annotation with no matching move still counts, with its side taken from the start
            // position.
            var isWhite = movesByPly.TryGetValue(ply, out var m) ? DocumentOrigin.MoverIsWhiteReaching(m.Fen) : null;
            var isWhiteMove = isWhite ?? origin.IsWhite(ply);
            // A classification seen for the first time starts from (0, 0).
            var (w, b) = counts.GetValueOrDefault(c);
            counts[c] = isWhiteMove ? (w + 1, b) : (w, b + 1);
        }
        return counts;
    }

    /// <summary>
    /// Returns plies in ascending order, unlike the severity order SelectCriticals returns.
    /// </summary>
    public static IReadOnlyList<int> CriticalPlies(IEnumerable<CriticalBlock> blocks) =>
        blocks.Select(b => b.Ply).OrderBy(p => p).ToList();
}
