/*
 * Holds observable state for an analysis progress display: visibility, an analyzing flag, a
 * numeric value and a label.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dallenex.Windows.Views.Inspector;

public sealed partial class AnalysisProgressViewModel : ObservableObject
{
    [ObservableProperty] private bool _isVisible;
    [ObservableProperty] private bool _isAnalyzing;
    [ObservableProperty] private double _value;
    [ObservableProperty] private string _label = "";
}
