/*
 * Draws a line chart of percentage values across ply, repainted whenever one of its five styled
 * properties changes. Render paints in layers: an optional background, then an optional dashed
 * midline, then an optional filled area and an optional stroked line once at least two values
 * exist. The midline and line pens are cached in fields and rebuilt only when their brush instance
 * changes.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Dallenex.Windows.Views.Library;

/// <summary>
/// Tiny line-chart control used by the Sparkline mode of the eval bar.
/// X axis is ply, Y axis is percentage (0..100). A thin horizontal guide
/// is drawn at 50 (the equality line). The area under the curve can be
/// drawn with a fill.
/// </summary>
public sealed class EvalSparkline : Control
{
    public static readonly StyledProperty<IReadOnlyList<double>?> ValuesProperty =
        AvaloniaProperty.Register<EvalSparkline, IReadOnlyList<double>?>(nameof(Values));
    public static readonly StyledProperty<IBrush?> StrokeProperty =
        AvaloniaProperty.Register<EvalSparkline, IBrush?>(nameof(Stroke));
    public static readonly StyledProperty<IBrush?> FillProperty =
        AvaloniaProperty.Register<EvalSparkline, IBrush?>(nameof(Fill));
    public static readonly StyledProperty<IBrush?> MedianBrushProperty =
        AvaloniaProperty.Register<EvalSparkline, IBrush?>(nameof(MedianBrush));
    public static readonly StyledProperty<IBrush?> GroundProperty =
        AvaloniaProperty.Register<EvalSparkline, IBrush?>(nameof(Ground));

    public IReadOnlyList<double>? Values
    {
        get => GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public IBrush? Stroke
    {
        get => GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    public IBrush? Fill
    {
        get => GetValue(FillProperty);
        set => SetValue(FillProperty, value);
    }
    public IBrush? MedianBrush
    {
        get => GetValue(MedianBrushProperty);
        set => SetValue(MedianBrushProperty, value);
    }

    public IBrush? Ground
    {
        get => GetValue(GroundProperty);
        set => SetValue(GroundProperty, value);
    }

    /// <summary>
    /// Any new value for these properties triggers a repaint, but changing items inside the same
    /// Values list does not, because the property still holds the same reference.
    /// </summary>
    static EvalSparkline()
    {
        AffectsRender<EvalSparkline>(
            ValuesProperty, StrokeProperty, FillProperty, MedianBrushProperty, GroundProperty);
    }

    // Cached pens — Values can change often and rerender many times;
    // rebuilding pens per render is a measurable GC source.
    private Pen? _strokePen;
    /// <summary>
    /// Holds the brush the cached stroke pen was built from, compared by reference to decide
    /// whether the pen must be rebuilt.
    /// </summary>
    private IBrush? _strokePenBrush;
    private Pen? _medianPen;
    private IBrush? _medianPenBrush;

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        // Nothing is drawn until layout gives the control a positive size.
        if (bounds.Width <= 0 || bounds.Height <= 0) return;

        if (Ground is { } ground)
            context.FillRectangle(ground, bounds);

        if (MedianBrush is { } med)
        {
            if (_medianPenBrush != med)
            {
                _medianPenBrush = med;
                // The midline pen is 0.5 wide and dashed three units on, three off.
                _medianPen = new Pen(med, 0.5, new DashStyle(new Avalonia.Collections.AvaloniaList<double> { 3, 3 }, 0));
            }
            // A value of 50 maps to half the height, so this line marks equality.
            var mid = bounds.Height / 2;
            context.DrawLine(_medianPen!, new Point(0, mid), new Point(bounds.Width, mid));
        }

        // With fewer than two values there is no segment to draw, so only the ground and midline
        // appear.
        if (Values is not { Count: >= 2 } values) return;
        // The first value sits at x 0 and the last at the right edge, so with width 100 and five
        // values stepX is 25. A value of 75 in a control 40 high maps to y = 40 × (1 − 0.75) = 10.
        double stepX = bounds.Width / (values.Count - 1);
        // Y mirrors Eval semantics: 0 = top (White winning), height = bottom
        // (Black winning), midline = dead equal.
        Point PointAt(int i) =>
            new(i * stepX, bounds.Height * (1 - values[i] / 100.0));

        if (Fill is { } fill)
        {
            var fillGeo = new StreamGeometry();
            using (var ctx = fillGeo.Open())
            {
                // The figure starts at the bottom-left, runs through every point and ends at the
                // bottom-right, so the filled region lies between the curve and the bottom edge.
                ctx.BeginFigure(new Point(0, bounds.Height), isFilled: true);
                for (int i = 0; i < values.Count; i++)
                    ctx.LineTo(PointAt(i));
                ctx.LineTo(new Point(bounds.Width, bounds.Height));
                ctx.EndFigure(isClosed: true);
            }
            // The fill is drawn before the stroke, so the line stays on top.
            context.DrawGeometry(fill, null, fillGeo);
        }

        if (Stroke is { } stroke)
        {
            if (_strokePenBrush != stroke)
            {
                _strokePenBrush = stroke;
                _strokePen = new Pen(stroke, 1.2) { LineJoin = PenLineJoin.Round };
            }
            var lineGeo = new StreamGeometry();
            using (var ctx = lineGeo.Open())
            {
                ctx.BeginFigure(PointAt(0), isFilled: false);
                for (int i = 1; i < values.Count; i++)
                    ctx.LineTo(PointAt(i));
                ctx.EndFigure(isClosed: false);
            }
            context.DrawGeometry(null, _strokePen, lineGeo);
        }
    }
}
