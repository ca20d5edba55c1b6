using Avalonia.Controls;

namespace Dallenex.Windows.Views.Inspector;

/// <summary>Panneau d'analyse du shell.</summary>
public partial class AnalysisPanel : UserControl
{
}
