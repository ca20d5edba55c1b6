/*
 * Code-behind for the InsightsView user control, holding one static brush.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace Dallenex.Windows.Views.Insights;

public partial class InsightsView : UserControl
{
    /// <summary>
    /// Static, so one brush is created and shared by all instances.
    /// </summary>
    private static readonly IBrush VertChesscom    = new SolidColorBrush(Color.FromRgb(0x7F, 0xA6, 0x50));
}
