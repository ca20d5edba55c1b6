/*
 * Gathers everything the PDF report is built from: game headers, accuracies, the start FEN, the
 * moves, and per-ply annotations, evaluations and best-move squares that ReportPlan reads to pick
 * criticals, pair moves and count classifications.
 */
using Dallenex.Windows.Services.Library;

namespace Dallenex.Windows.Services.PdfReport;

internal sealed class ReportInput
{
    public string Event { get; init; }
    public string Date { get; init; }

    /// <summary>
    /// These defaults, like the result's "*", are among the values ReportStrings.IsSentinel treats
    /// as placeholders.
    /// </summary>
    public string White { get; init; } = "?";
    public string Black { get; init; } = "?";
    public string WhiteElo { get; init; }
    public string BlackElo { get; init; }
    public string Result { get; init; } = "*";

    public string EcoCode { get; init; }
    public string EcoName { get; init; }

    public double WhiteAccuracy { get; init; }
    public double BlackAccuracy { get; init; }
    public bool UserIsBlack { get; init; }

    /// <summary>
    /// When this is empty, a critical on a ply below 2 has no position before it, and
    /// SelectCriticals drops it.
    /// </summary>
    public string StartFen { get; init; } = "";

    public IReadOnlyList<ReportMove> Moves { get; init; } = [];

    public IReadOnlyDictionary<int, MoveAnnotationRecord> Annotations { get; init; } = new Dictionary<int, MoveAnnotationRecord>();

    public IReadOnlyList<double> EvalHistory { get; init; } = [];

    public string PieceStyleId { get; init; } = "tatiana";

    public IReadOnlyDictionary<int, (string From, string To)> BestMoveSquares { get; init; } = new Dictionary<int, (string From, string To)>();

    public string SummaryLabel => $"{White} vs {Black}";
}
