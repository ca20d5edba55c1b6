/*
 * Two custom controls for the inspector panels. A thin grip captures the pointer on a left press
 * and records the press's Y position relative to the top level. While the press lasts, it reports
 * the signed distance moved upward, so a listener can add that distance to a height it saved when
 * the start event fired. A chart fills the area under a win-percentage curve over plies and marks
 * the current ply with a vertical line. When the chart is interactive, a click is turned back into
 * a ply.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Dallenex.Windows.Views.InspectorPanels;

/// <summary>Poignée de hauteur d'un panneau : le glissé vertical donne l'écart depuis son début.</summary>
public sealed class PoigneeHauteur : Border
{
    /// <summary>
    /// Holds the Y position of the press while a drag is under way and is null otherwise. A move
    /// that arrives without a prior left press therefore raises nothing.
    /// </summary>
    private double? _depart;

    public event Action? GlisseCommence;
    public event Action<double>? Glisse;

    public PoigneeHauteur()
    {
        Height = 6;
        Background = Brushes.Transparent;
        Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        // The position is taken relative to the top level (null) rather than to the grip, so the
        // reported offset does not depend on where the grip itself is laid out after the panel
        // starts resizing.
        _depart = e.GetPosition(null).Y;
        e.Pointer.Capture(this);
        GlisseCommence?.Invoke();
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // Tirer vers le haut agrandit le corps placé dessous.
        if (_depart is double y) Glisse?.Invoke(y - e.GetPosition(null).Y);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Clearing the start ends the drag, so later moves are ignored. Releasing the capture lets
        // other controls receive the pointer again.
        _depart = null;
        e.Pointer.Capture(null);
    }
}

/// <summary>Courbe d'évaluation de la partie (pourcentage de gain des Blancs par demi-coup).</summary>
public sealed class EvalGraphControl : Control
{
    public static readonly StyledProperty<bool> IsInteractiveProperty =
        AvaloniaProperty.Register<EvalGraphControl, bool>(nameof(IsInteractive));

    /// <summary>
    /// The points are joined in list order. The filled shape closes down to the baseline under the
    /// first entry and the last entry.
    /// </summary>
    private IReadOnlyList<(int Ply, double Eval)> _points = Array.Empty<(int, double)>();
    private int? _currentPly;

    public bool IsInteractive
    {
        get => GetValue(IsInteractiveProperty);
        set => SetValue(IsInteractiveProperty, value);
    }

    public event Action<int>? PlySelected;

    public int? CurrentPly
    {
        get => _currentPly;
        set { _currentPly = value; InvalidateVisual(); }
    }

    public void SetPoints(IReadOnlyList<(int Ply, double Eval)> points)
    {
        _points = points;
        InvalidateVisual();
    }

    private (int Min, int Max) Span()
    {
        int min = _points[0].Ply, max = _points[0].Ply;
        foreach (var p in _points) { min = Math.Min(min, p.Ply); max = Math.Max(max, p.Ply); }
        // The upper bound is forced to at least min + 1, so the X mapping never divides by zero.
        // For example, every point at ply 5 gives the span (5, 6).
        return (min, Math.Max(max, min + 1));
    }

    public override void Render(DrawingContext context)
    {
        var r = Bounds;
        context.FillRectangle(new SolidColorBrush(Color.FromRgb(0x30, 0x30, 0x30)), new Rect(r.Size));
        if (_points.Count < 2) return;
        var (min, max) = Span();
        double X(int ply) => (ply - min) * r.Width / (max - min);
        // The eval is clamped to 0..100 and inverted, so 100 maps to the top edge, 0 to the bottom
        // edge, and 50 to the middle, where the gray reference line is drawn.
        double Y(double eval) => (1 - Math.Clamp(eval, 0, 100) / 100) * r.Height;
        var geo = new StreamGeometry();
        using (var g = geo.Open())
        {
            g.BeginFigure(new Point(X(_points[0].Ply), r.Height), true);
            foreach (var p in _points) g.LineTo(new Point(X(p.Ply), Y(p.Eval)));
            g.LineTo(new Point(X(_points[^1].Ply), r.Height));
            g.EndFigure(true);
        }
        context.DrawGeometry(new SolidColorBrush(Color.FromRgb(0xEE, 0xEE, 0xEE)), null, geo);
        context.DrawLine(new Pen(Brushes.Gray, 1), new Point(0, r.Height / 2), new Point(r.Width, r.Height / 2));
        // The blue marker is drawn only when the current ply falls inside the span of the points.
        if (_currentPly is int c && c >= min && c <= max)
            context.DrawLine(new Pen(new SolidColorBrush(Color.FromRgb(0x4A, 0x9E, 0xFF)), 2),
                new Point(X(c), 0), new Point(X(c), r.Height));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!IsInteractive || _points.Count < 2 || Bounds.Width <= 0) return;
        var (min, max) = Span();
        // Maps the click's fraction of the width onto the span. For example, with width 200 and
        // span 0..40, a click at x = 105 gives 105 / 200 × 40 = 21, so ply 21. The clamp keeps
        // clicks past either edge inside the span.
        int ply = min + (int)Math.Round(e.GetPosition(this).X / Bounds.Width * (max - min));
        PlySelected?.Invoke(Math.Clamp(ply, min, max));
        e.Handled = true;
    }
}
