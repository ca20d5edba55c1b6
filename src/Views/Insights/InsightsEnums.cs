/*
 * Declares the insights view enums with explicit values from zero; none of them carries logic.
 */
namespace Dallenex.Windows.Views.Insights;

public enum DashboardScope
{
    All = 0,
    Me = 1,
}

public enum EpDeltaBand
{
    Worse = 0,
    Neutral = 1,
    Better = 2,
}

/// <summary>
/// MoveClass repeats the eleven names and values of MoveClassificationKind, so casting between the
/// two by value keeps each name. Adding a member to one enum without the other breaks that match.
/// </summary>
public enum MoveClass
{
    Brilliant = 0,
    Excellent = 1,
    Book = 2,
    Best = 3,
    Great = 4,
    Good = 5,
    Inaccuracy = 6,
    Mistake = 7,
    Missed = 8,
    Blunder = 9,
    Forced = 10,
}

public enum PieceColor
{
    White = 0,
    Black = 1,
}

public enum TimeGranularity
{
    Day = 0,
    Week = 1,
    Month = 2,
}

public enum Verdict
{
    Strong = 0,
    Weak = 1,
    PreciseButLosing = 2,
    ImpreciseButWinning = 3,
    Neutral = 4,
}

public enum VerdictTone
{
    Positive = 0,
    Negative = 1,
    Nuanced = 2,
    Muted = 3,
}

public enum WinRateBand
{
    Good = 0,
    Neutral = 1,
    Poor = 2,
}
