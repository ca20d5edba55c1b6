/*
 * Carries the data of one report row: CriticalBlock holds what SelectCriticals in ReportPlan
 * gathers for one flagged move, and MovePair holds one numbered line of the move table that
 * BuildPairs fills, linking each half to a critical block through its section name.
 */
using Dallenex.Windows.Views.MoveList;

namespace Dallenex.Windows.Services.PdfReport;

internal sealed class CriticalBlock
{
    public int Ply { get; init; }
    public string MoveNumberText { get; init; } = "";
    public MoveClassification Classification { get; init; }
    public string PositionBefore { get; init; } = "";
    public string PlayedFrom { get; init; }
    public string PlayedTo { get; init; }
    public string BestMoveDisplay { get; init; } = "";
    public (string From, string To)? BestMoveSquares { get; init; }
    public IReadOnlyList<string> EngineLine { get; init; } = [];
    public string WhoseMove { get; init; } = "";
    public bool IsUserMove { get; init; }
    public double WinPercentBefore { get; init; }
    public double WinPercentAfter { get; init; }
    public string CoachNote { get; init; }

    /// <summary>
    /// BuildPairs stores this same string in a MovePair half, which is how the move table points at
    /// the block; ply 23 gives critique-23.
    /// </summary>
    public string SectionName => $"critique-{Ply}";
}

internal sealed class MovePair
{
    public int MoveNumber { get; init; }
    public string? WhiteSan { get; init; }
    public MoveClassification? WhiteClass { get; init; }
    public string? WhiteSection { get; init; }
    public string? BlackSan { get; init; }
    public MoveClassification? BlackClass { get; init; }
    public string? BlackSection { get; init; }
}
