/*
 * Declares the game table's row-state, source and sort enums, plus a static class of fixed column
 * widths.
 */
namespace Dallenex.Windows.Views.Library;

public enum AnalysisRowState
{
    None = 0,
    Queued = 1,
    Analyzing = 2,
    Analyzed = 3,
    Partial = 4,
}

public enum GameSourceKind
{
    Local = 0,
    Lichess = 1,
    Chesscom = 2,
}

/// <summary>
/// Because these are const fields, their values are compiled into every caller; together the ten
/// widths total 1070.
/// </summary>
public static class GameTableColumn
{
    public const double StatusWidth = 18d;
    public const double WhiteWidth = 180d;
    public const double BlackWidth = 180d;
    public const double ResultWidth = 80d;
    public const double TimeWidth = 70d;
    public const double MovesWidth = 64d;
    public const double TagsWidth = 48d;
    public const double EcoWidth = 180d;
    public const double AnalysisWidth = 140d;
    public const double DateWidth = 110d;
}

public enum GameTableSortKey
{
    White = 0,
    Black = 1,
    Result = 2,
    Time = 3,
    Eco = 4,
    Date = 5,
}
