using System.Collections.Generic;

using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Dallenex.Windows.Views.Settings;

/// <summary>
///  Piece-style entry surfaced by Reglages' Apparence tab: an id, a
///  display name and lazily loaded king / knight preview images.
/// </summary>
public sealed class PieceStyleInfo : System.ComponentModel.INotifyPropertyChanged
{
    public PieceStyleInfo(string id, string displayName)
    {
        Id = id;
        DisplayName = displayName;
    }

    public string Id { get; }
    public string DisplayName { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Equal values return early so no notification is raised for a no-op set.
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected)));
            // IsNotSelected is derived from _isSelected, so it has to be announced here as well.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsNotSelected)));
        }
    }
    bool _isSelected;

    /// <summary>Mirror of IsSelected, exposed so the layered Border
    ///  XAML can bind its filled background to IsVisible (the opposite
    ///  of the selection ring).</summary>
    public bool IsNotSelected => !_isSelected;

    /// <summary>White king and white knight thumbnails of this style,
    ///  loaded on first access and cached.</summary>
    public Bitmap? KingImage => _kingImage ??= PieceSets.Thumbnail(Id, "wK", 96);
    /// <summary>
    /// Same lazy cache as KingImage, using the "wN" piece code at 96 px.
    /// </summary>
    public Bitmap? KnightImage => _knightImage ??= PieceSets.Thumbnail(Id, "wN", 96);
    Bitmap? _kingImage;
    Bitmap? _knightImage;

    /// <summary>The checkerboard square backdrop the preview chip is
    ///  drawn on. Defaults to the classic brown light square.</summary>
    public IBrush SquareBrush
    {
        get => _squareBrush;
        set
        {
            // Reference comparison on the brush: assigning the same instance raises nothing, while
            // an equal-looking new brush still notifies.
            if (_squareBrush == value) return;
            _squareBrush = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(SquareBrush)));
        }
    }

    /// <summary>
    /// Reads BoardThemeInfo.All, so building PieceStyleInfo.All forces the board theme list to
    /// initialise first; that list has to stay non-empty.
    /// </summary>
    IBrush _squareBrush = BoardThemeInfo.All[0].Light;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public static IReadOnlyList<PieceStyleInfo> All { get; } = new[]
    {
        new PieceStyleInfo("cburnett"  , "CBurnett (classique)"),
        new PieceStyleInfo("alpha"     , "Alpha"),
        new PieceStyleInfo("anarcandy" , "Anarcandy"),
        new PieceStyleInfo("caliente"  , "Caliente"),
        new PieceStyleInfo("celtic"    , "Celtic"),
        new PieceStyleInfo("chess7"    , "Chess7"),
        new PieceStyleInfo("chessnut"  , "Chessnut"),
        new PieceStyleInfo("companion" , "Companion"),
        new PieceStyleInfo("cooke"     , "Cooke"),
        new PieceStyleInfo("dubrovny"  , "Dubrovny"),
        new PieceStyleInfo("fantasy"   , "Fantasy"),
        new PieceStyleInfo("firi"      , "Firi"),
        new PieceStyleInfo("fresca"    , "Fresca"),
        new PieceStyleInfo("gioco"     , "Gioco"),
        new PieceStyleInfo("governor"  , "Governor"),
        new PieceStyleInfo("icpieces"  , "IC Pieces"),
        new PieceStyleInfo("kosal"     , "Kosal"),
        new PieceStyleInfo("leipzig"   , "Leipzig"),
        new PieceStyleInfo("maestro"   , "Maestro"),
        new PieceStyleInfo("merida"    , "Merida"),
        new PieceStyleInfo("mpchess"   , "MP Chess"),
        new PieceStyleInfo("riohacha"  , "Riohacha"),
        new PieceStyleInfo("spatial"   , "Spatial"),
        new PieceStyleInfo("staunty"   , "Staunty"),
        new PieceStyleInfo("tatiana"   , "Tatiana"),
    };
}
