/*
 * Builds translucent brushes whose colors follow named resources, and a template that renders
 * opening rows.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;

namespace Dallenex.Windows.Views.Insights
{
    public partial class InsightsView : UserControl
    {

        /// <summary>
        /// Six ink shades then two warning shades; within each color only opacity differs.
        /// </summary>
        private IBrush[] CreateShadeBrushes() => new[]
        {
            ResourceBrush("OverlayInkColor", 0.039),
            ResourceBrush("OverlayInkColor", 0.051),
            ResourceBrush("OverlayInkColor", 0.039),
            ResourceBrush("OverlayInkColor", 0.059),
            ResourceBrush("OverlayInkColor", 0.102),
            ResourceBrush("OverlayInkColor", 0.302),
            ResourceBrush("WarningColor", 0.102),
            ResourceBrush("WarningColor", 0.251),
        };

        private IBrush ResourceBrush(string colorKey, double opacity)
        {
            var brush = new SolidColorBrush { Opacity = opacity };
            // Binding rather than a one-time lookup keeps the color tracking later changes to the
            // resource, while the opacity set above stays fixed.
            brush.Bind(SolidColorBrush.ColorProperty, this.GetResourceObservable(colorKey));
            return brush;
        }

        /// <summary>
        /// The name-scope argument is ignored; each OpeningRowVm gets its control from
        /// BuildOpeningRow.
        /// </summary>
        private IDataTemplate CreateOpeningRowTemplate() =>
            new FuncDataTemplate<OpeningRowVm>((row, _) => BuildOpeningRow(row));
    }
}
