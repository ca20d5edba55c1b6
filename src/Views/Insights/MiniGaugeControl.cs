/*
 * Draws a thin horizontal accuracy gauge: a half-transparent track across the full width, then a
 * filled bar from the left whose length is Value read as a percentage of the width. The bar's
 * colour comes from the accuracy bands. Setting Value triggers a redraw.
 */
using System;
using Avalonia;
using Avalonia.Media;

namespace Dallenex.Windows.Views.Insights;

public sealed class MiniGaugeControl : ThemedChart
{
    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<MiniGaugeControl, double>( nameof(Value) );

    private SolidColorBrush _piste;

    private bool _pisteSombre;

    public double Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    static MiniGaugeControl()
    {
        AffectsRender<MiniGaugeControl>( ValueProperty );
    }

    public MiniGaugeControl()
    {
        Height = 3;
    }

    public override void Render( DrawingContext ctx )
    {
        const double ep = 3.0;
        // Centres the 3 px strip vertically; with the default height of 3, y is 0.
        var y = ( Bounds.Height - ep ) / 2.0;

        // The track brush is cached and rebuilt only when IsDark differs from the value it was
        // built with.
        if( _piste == null || _pisteSombre != IsDark )
        {
            _pisteSombre = IsDark;
            _piste = new SolidColorBrush( Themed( InsightsPalette.BorderMutedDark, InsightsPalette.BorderMutedLight ), 0.5 );
        }

        ctx.FillRectangle( _piste, new Rect( 0, y, Bounds.Width, ep ), (float)( ep / 2.0 ) );

        // Clamping keeps the bar inside the track. For example, Value 62 on a 200 px width gives
        // 124 px, 150 fills the width, and a negative value draws no bar.
        var fraction = Math.Clamp( Value / 100.0, 0.0, 1.0 );
        var w = fraction * Bounds.Width;
        if( w <= 0 )
        {
            return;
        }

        ctx.FillRectangle( InsightsPalette.Accuracy( this, Value ), new Rect( 0, y, w, ep ), (float)( ep / 2.0 ) );
    }
}
