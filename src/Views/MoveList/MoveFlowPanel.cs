/*
 * Lays children out left to right and wraps to a new row when the next child would pass the
 * available width. Measure adds up row heights plus line spacing, and Arrange repeats the same
 * wrap test from each child's DesiredSize, so it relies on Measure having run first.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dallenex.Windows.Views.MoveList;

public class MoveFlowPanel : Panel
{
    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<MoveFlowPanel, double>(nameof(Spacing), 4);

    public static readonly StyledProperty<double?> LineSpacingProperty =
        AvaloniaProperty.Register<MoveFlowPanel, double?>(nameof(LineSpacing));

    static MoveFlowPanel()
    {
        // Changing either spacing triggers a new measure, and so a new layout.
        AffectsMeasure<MoveFlowPanel>(SpacingProperty, LineSpacingProperty);
    }

    /// <summary>
    /// Espacement horizontal entre les coups.
    /// </summary>
    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    /// <summary>
    /// Espacement vertical entre les lignes. Si null, utilise <see cref="Spacing"/>.
    /// </summary>
    public double? LineSpacing
    {
        get => GetValue(LineSpacingProperty);
        set => SetValue(LineSpacingProperty, value);
    }

    /// <summary>Espacement vertical effectif entre les lignes (LineSpacing si défini, sinon Spacing).</summary>
    private double EffectiveLineSpacing => LineSpacing ?? Spacing;

    protected override Size MeasureOverride(Size availableSize)
    {
        double hSpacing = Spacing;
        double vSpacing = EffectiveLineSpacing;
        double maxWidth = availableSize.Width;

        double currentWidth = 0;
        double totalHeight = 0;
        double currentLineHeight = 0;

        foreach (var child in Children)
        {
            // Children are measured without limit, so each keeps its natural width; a child wider
            // than the panel is never shrunk.
            child.Measure(Size.Infinity);
            var desired = child.DesiredSize;

            // Only a row that already holds a child can wrap, so an oversized child still gets a
            // row of its own. With a width of 100, a spacing of 4 and widths 60 then 40, 60 + 4 +
            // 40 = 104, so the 40 starts a new row.
            if (currentWidth > 0 && currentWidth + hSpacing + desired.Width > maxWidth)
            {
                totalHeight += currentLineHeight + vSpacing;
                currentWidth = desired.Width;
                currentLineHeight = desired.Height;
            }
            else
            {
                currentWidth += (currentWidth > 0 ? hSpacing : 0) + desired.Width;
                currentLineHeight = Math.Max(currentLineHeight, desired.Height);
            }
        }

        totalHeight += currentLineHeight;

        // With infinite width nothing wraps, so the single row's width is reported.
        var constrainedWidth = double.IsInfinity(maxWidth) ? currentWidth : maxWidth;
        return new Size(constrainedWidth, totalHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double hSpacing = Spacing;
        double vSpacing = EffectiveLineSpacing;
        double x = 0;
        double y = 0;
        double currentLineHeight = 0;

        foreach (var child in Children)
        {
            var desired = child.DesiredSize;

            // Here x already includes the trailing spacing added below, so this test matches the
            // one in Measure.
            if (x > 0 && x + desired.Width > finalSize.Width)
            {
                x = 0;
                y += currentLineHeight + vSpacing;
                currentLineHeight = 0;
            }

            child.Arrange(new Rect(x, y, desired.Width, desired.Height));
            x += desired.Width + hSpacing;
            currentLineHeight = Math.Max(currentLineHeight, desired.Height);
        }

        return finalSize;
    }
}
