using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dallenex.Windows.Views.Inspector;

/// <summary>Le bandeau du verdict du coup courant.</summary>
public sealed partial class VerdictBannerViewModel : ObservableObject
{
    [ObservableProperty] private bool _hasVerdict;
    [ObservableProperty] private string _bareSan = "";
    [ObservableProperty] private string _bareLabel = "";
    [ObservableProperty] private IBrush? _tint;
    [ObservableProperty] private string _glyph = "";
    [ObservableProperty] private string _label = "";
    [ObservableProperty] private string? _accuracy;
    [ObservableProperty] private string? _trailing;
}

/// <summary>Surface où loge un panneau d'analyse (posée dans son Tag).</summary>
public enum PanelSurface
{
    Session,
    Analyses,
}
