/*
 * Draws one bar per count given to SetCounts, left to right. Bars are 24 px wide with 4 px gaps
 * and scaled so the largest count reaches 40 px. Zero counts show as a faint grey stub.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;

namespace Dallenex.Windows.Views.Insights;

/// <summary>
/// Sparkline de l'activité de pratique hebdomadaire.
/// </summary>
public sealed class RepertoireActivityBarsControl : ThemedChart
{
    private const double BarWidth = 24;

    private const double Gap = 4;

    private const double HauteurBarreMax = 40;

    private IReadOnlyList<int> _counts = Array.Empty<int>();

    public void SetCounts( IReadOnlyList<int> counts )
    {
        // Measure is invalidated along with the visual because the desired width depends on the
        // number of counts.
        _counts = counts;
        InvalidateMeasure();
        InvalidateVisual();
    }

    protected override Size MeasureOverride( Size availableSize )
    {
        // For example, 5 counts need 5×24 + 4×4 = 136 px; an empty list needs 0.
        return new Size( _counts.Count * BarWidth + Math.Max( 0, _counts.Count - 1 ) * Gap, HauteurBarreMax );
    }

    public override void Render( DrawingContext ctx )
    {
        if( _counts.Count == 0 )
        {
            return;
        }

        // The floor of 1 avoids dividing by zero when every count is zero.
        var max = Math.Max( 1, _counts.Max() );
        var idle = new SolidColorBrush( Colors.Gray, 0.2 );
        var fill = new SolidColorBrush( Themed( InsightsPalette.AccentDark, InsightsPalette.AccentLight ), 1.0 );
        for( var i = 0; i < _counts.Count; i++ )
        {
            // For example, with a max of 10, a count of 5 gives 20 px. The 4 px minimum keeps zero
            // weeks visible.
            var h = Math.Max( 4, (double)_counts[i] / max * HauteurBarreMax );
            var x = i * ( BarWidth + Gap );
            // Bars grow upward from the bottom edge of the bounds.
            ctx.FillRectangle( _counts[i] == 0 ? idle : fill, new Rect( x, Bounds.Height - h, BarWidth, h ) );
        }
    }
}
