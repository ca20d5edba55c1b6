/*
 * Lays out an evaluation bar next to a square board. The board's side is the smaller of the height
 * and the width left after the bar and its gap. The pair is centred in the space given, with the
 * offsets rounded down to whole pixels.
 */
using System;
using Avalonia;
using Avalonia.Controls;

namespace Dallenex.Windows.Views.Session;

/// <summary>
/// La rangée centrale de la session : la barre d'évaluation (premier enfant) contre
/// l'échiquier (dernier enfant), carré et centré dans la place disponible.
/// </summary>
public sealed class BoardCenterRow : Panel
{
    private const double BarWidth = 16, Gap = 6;

    /// <summary>
    /// The bar counts only when there are at least two children and the first one is visible.
    /// Otherwise Extra is 0 and the board may use the full width.
    /// </summary>
    private Control? Bar => Children.Count > 1 && Children[0].IsVisible ? Children[0] : null;

    private Control? Board => Children.Count > 0 ? Children[^1] : null;

    private double Extra => Bar is null ? 0 : BarWidth + Gap;

    private double Side(Size size)
    {
        double side = Math.Min(size.Width - Extra, size.Height);
        // An unconstrained measure gives an infinite side, which falls back to 400. A negative
        // side becomes 0. For example, 500 × 300 with the bar gives min(478, 300) = 300.
        return double.IsInfinity(side) ? 400 : Math.Max(0, side);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        double side = Side(availableSize);
        Bar?.Measure(new Size(BarWidth, side));
        Board?.Measure(new Size(side, side));
        return new Size(side + Extra, side);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double side = Side(finalSize);
        double x = Math.Floor((finalSize.Width - side - Extra) / 2), y = Math.Floor((finalSize.Height - side) / 2);
        Bar?.Arrange(new Rect(x, y, BarWidth, side));
        Board?.Arrange(new Rect(x + Extra, y, side, side));
        return finalSize;
    }
}
