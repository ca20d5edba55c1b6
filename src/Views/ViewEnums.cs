/*
 * Declares view-level enums for annotation colors, badge symbols, annotation change kinds and
 * coach verdict categories, each valued from zero.
 */
namespace Dallenex.Windows.Views;

public enum AnnotationColor
{
    Red = 0,
    Green = 1,
    Yellow = 2,
    Blue = 3,
}

public enum BadgeSymbol
{
    Text = 0,
    Star = 1,
    CheckCircle = 2,
    ThumbsUp = 3,
    XmarkCircle = 4,
    Flag = 5,
}

public enum BoardAnnotationChange
{
    Arrow = 0,
    Circle = 1,
    Cleared = 2,
}

public enum CoachVerdictCategory
{
    Top = 0,
    Ok = 1,
    Mediocre = 2,
    Blunder = 3,
}
