/*
 * Keeps the visibility and label of the analysis progress indicator in an observable object, which
 * AnalysisPanel exposes through a get-only property.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dallenex.Windows.Views.Inspector;

public class AnalysisProgressViewModel : ObservableObject
{
    private bool _isVisible;
    private string _label = "";

    public bool IsVisible
    {
        get => _isVisible;
        // SetProperty raises PropertyChanged only when the value actually changes.
        set => SetProperty(ref _isVisible, value);
    }

    public string Label
    {
        get => _label;
        set => SetProperty(ref _label, value);
    }
}

public partial class AnalysisPanel : UserControl
{
    public AnalysisProgressViewModel ProgressState { get; } = new();

    public AnalysisPanel()
    {
        InitializeComponent();
    }
}
