using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Dallenex.Windows.Views.Library;

namespace Dallenex.Windows.Views.Sheets;

/// <summary>Pastille de couleur de l'éditeur d'étiquette ; cochée quand c'est la couleur choisie.</summary>
public sealed partial class TagSwatch : ObservableObject
{
    public required TagColorKind Color { get; init; }

    [ObservableProperty] private bool _isSelected;

    public IBrush Brush => TagColorPalette.Brush(Color);

    public string Label => TagColorPalette.Label(Color);
}
