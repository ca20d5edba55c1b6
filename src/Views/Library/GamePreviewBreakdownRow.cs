using Avalonia.Media;

namespace Dallenex.Windows.Views.Library;

/// <summary>
/// One row of the breakdown table in the game preview, comparing
/// White and Black for one symbol.
/// </summary>
public sealed class GamePreviewBreakdownRow
{
    /// <summary>
    /// All members are required, so each row must be built with every text and brush set.
    /// </summary>
    public required string Symbol { get; init; }
    public required IBrush SymbolBrush { get; init; }
    public required string Label { get; init; }
    /// <summary>
    /// Preformatted for display; the row does no counting or formatting itself.
    /// </summary>
    public required string WhiteText { get; init; }
    public required string BlackText { get; init; }
}
