using System;
using System.Globalization;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Media;

namespace Dallenex.Windows.Views;

/// <summary>
/// Eval bar: the engine's evaluation as a light wedge over a dark rounded rail.
/// </summary>
public sealed class EvalBarControl : Avalonia.Controls.Control
{
    public static readonly StyledProperty<double> WinPercentProperty =
        AvaloniaProperty.Register<EvalBarControl, double>(nameof(WinPercent), 50);

    public static readonly StyledProperty<bool> FlippedProperty =
        AvaloniaProperty.Register<EvalBarControl, bool>(nameof(Flipped));

    public static readonly StyledProperty<string?> EvalTextProperty =
        AvaloniaProperty.Register<EvalBarControl, string?>(nameof(EvalText));

    static readonly IBrush White = new SolidColorBrush(Color.Parse("#f0f0f0"));
    static readonly IBrush Black = new SolidColorBrush(Color.Parse("#333333"));

    public double WinPercent
    {
        get => GetValue(WinPercentProperty);
        set => SetValue(WinPercentProperty, value);
    }

    public bool Flipped
    {
        get => GetValue(FlippedProperty);
        set => SetValue(FlippedProperty, value);
    }

    /// <summary>The evaluation as text ("+1.2", "M3"), shown at the leading side's end.</summary>
    public string? EvalText
    {
        get => GetValue(EvalTextProperty);
        set => SetValue(EvalTextProperty, value);
    }

    static EvalBarControl()
    {
        AffectsRender<EvalBarControl>(WinPercentProperty, FlippedProperty, EvalTextProperty);
    }

    // A new WinPercent eases out to its value.
    public EvalBarControl() => Transitions =
        [new DoubleTransition { Property = WinPercentProperty, Duration = TimeSpan.FromMilliseconds(350), Easing = new CubicEaseOut() }];

    /// <summary>Sets the bar with no animation.</summary>
    public void SetWinPercentImmediate(double value)
    {
        var transitions = Transitions;
        Transitions = null;
        WinPercent = value;
        Transitions = transitions;
    }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        // Half the width as the corner radius gives fully rounded ends on a narrow upright bar.
        var radius = bounds.Width / 2;
        // Never fully empty at either end, never fully full.
        var percent = Math.Clamp(WinPercent / 100.0, 0.02, 0.98);
        // The wedge rises from the bottom, or hangs from the top when flipped.
        var wedgeHeight = bounds.Height * percent;
        // The dark rail covers the whole bar, and the light wedge is painted over it.
        context.FillRectangle(Black, bounds, (float)radius);
        var wedge = Flipped
            ? new Rect(0, 0, bounds.Width, wedgeHeight)
            : new Rect(0, bounds.Height - wedgeHeight, bounds.Width, wedgeHeight);
        // The wedge is a plain rectangle, so the clip keeps its corners inside the rounded rail.
        using (context.PushClip(new RoundedRect(bounds, radius)))
            context.FillRectangle(White, wedge);
        if (string.IsNullOrEmpty(EvalText) || bounds.Width < 8) return;
        // The text sits at the end of the side ahead: white's end when at least even.
        bool whiteAhead = WinPercent >= 50;
        var text = new FormattedText(EvalText, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            Typeface.Default, Math.Max(7, bounds.Width * 0.42), whiteAhead ? Black : White);
        bool atBottom = whiteAhead != Flipped;
        double x = (bounds.Width - text.Width) / 2, y = atBottom ? bounds.Height - text.Height - 3 : 3;
        context.DrawText(text, new Point(x, y));
    }
}
