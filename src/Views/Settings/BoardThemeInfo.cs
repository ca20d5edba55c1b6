using System.Collections.Generic;

using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Dallenex.Windows.Views.Settings;

/// <summary>
///  One cell of the 4×4 checkerboard thumbnail. Each SquareCell exposes
///  its Fill brush so the ItemsControl can re-template per theme.
/// </summary>
public sealed class SquareCell
{
    public SquareCell(IBrush fill) => Fill = fill;

    public IBrush Fill { get; }
}

/// <summary>
///  Theme entry. Each one renders a 4×4 thumbnail of the actual board
///  palette so the user can preview the rich ones (oak / marble /
///  slate / walnut) before committing to them.
/// </summary>
public sealed class BoardThemeInfo : System.ComponentModel.INotifyPropertyChanged
{
    public BoardThemeInfo(string id, string label,
                          string light, string dark, string highlightTint,
                          bool isTextured = false)
    {
        Id = id;
        Label = label;
        // Color.Parse throws on a string it cannot parse, so a malformed hex value in All fails
        // the static initialiser rather than falling back to a default.
        Light = new SolidColorBrush(Avalonia.Media.Color.Parse(light));
        Dark = new SolidColorBrush(Avalonia.Media.Color.Parse(dark));
        HighlightTint = new SolidColorBrush(Avalonia.Media.Color.Parse(highlightTint));
        IsTextured = isTextured;

        // 4×4 cell layout matching the in-game chessboard's checker pattern.
        var cells = new List<SquareCell>(16);
        for (int row = 0; row < 4; row++)
        {
            for (int col = 0; col < 4; col++)
            {
                // A cell is light when row + col is even, so the top-left cell (0,0) is light and
                // colours alternate along each row and column, e.g. (0,1) dark, (1,1) light.
                bool isLight = ((row + col) % 2) == 0;
                // Every light cell shares the one Light brush instance and every dark cell the one
                // Dark brush, so the 16 cells hold only two brushes.
                cells.Add(new SquareCell(isLight ? Light : Dark));
            }
        }
        Cells = cells;
    }

    public string Id { get; }
    public string Label { get; }
    public IBrush Light { get; }
    public IBrush Dark { get; }
    /// <summary>Move-highlight overlay colour shown over this theme.</summary>
    public IBrush HighlightTint { get; }

    /// <summary>True for the textured themes (Noyer / Chêne / Marbre /
    ///  Ardoise). False for the flat-color themes.</summary>
    public bool IsTextured { get; }

    /// <summary>The 16 cells of the checkerboard thumbnail.</summary>
    public IReadOnlyList<SquareCell> Cells { get; }

    /// <summary>Texture thumbnail for this theme, loaded lazily on first
    ///  access and cached (including a null result).</summary>
    public Bitmap? Texture
    {
        get
        {
            // The flag, not a null check on _texture, marks the load as done, so a theme with no
            // texture (null thumbnail) is not reloaded on every access.
            if (_textureLoaded) return _texture;
            _textureLoaded = true;
            // Requested at 512 px; the result is kept for the lifetime of this entry.
            _texture = BoardTextures.Thumbnail(Id, 512);
            return _texture;
        }
    }

    private Bitmap? _texture;
    private bool _textureLoaded;

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Returning early on an unchanged value keeps both change notifications from firing
            // for a no-op set.
            if (_isSelected == value) return;
            _isSelected = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsSelected)));
            // IsNotSelected is computed, so its change has to be raised here together with
            // IsSelected or bindings to it go stale.
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsNotSelected)));
        }
    }
    bool _isSelected;

    /// <summary>Mirror of IsSelected, exposed so layered-border XAML
    ///  can bind to IsVisible (opposite of the selection ring).</summary>
    public bool IsNotSelected => !_isSelected;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Looks a theme up by its stable Id. An unknown, empty or outdated saved Id falls back to
    /// All[0], the "brown" theme, and never returns null.
    /// </summary>
    public static BoardThemeInfo ById(string id)
    {
        // Linear scan; the first theme with a matching Id wins, so Ids in All are expected to be
        // unique.
        foreach (var t in All)
            if (t.Id == id) return t;
        return All[0];
    }

    /// <summary>All available themes. The Id stays language-stable —
    ///  saved settings + ById cross-reference by Id.</summary>
    public static IReadOnlyList<BoardThemeInfo> All { get; } = new[]
    {
        new BoardThemeInfo("brown", Dallenex.Windows.Localization.Loc.T("Reglages.BoisClassique"),
                           light : "#F0D9B5",
                           dark  : "#B58863",
                           highlightTint : "#F5A623"),
        new BoardThemeInfo("blue",  "Bleu",
                           light : "#DEE3E6",
                           dark  : "#8CA2AD",
                           highlightTint : "#B5CC38"),
        new BoardThemeInfo("green", "Vert",
                           light : "#EEEED2",
                           dark  : "#769656",
                           highlightTint : "#F5A623"),
        new BoardThemeInfo("gray",  "Gris",
                           light : "#DCDCDC",
                           dark  : "#909090",
                           highlightTint : "#B5CC38"),
        new BoardThemeInfo("purple",  "Violet",
                           light : "#E8D6F7",
                           dark  : "#9573AD",
                           highlightTint : "#F5A623"),
        new BoardThemeInfo("walnut", Dallenex.Windows.Localization.Loc.T("Reglages.NoyerTexture"),
                           light : "#C9A57B",   // warm walnut cream
                           dark  : "#6B4423",   // rich walnut brown
                           highlightTint : "#F5A623",
                           isTextured : true),
        new BoardThemeInfo("oak", Dallenex.Windows.Localization.Loc.T("Reglages.CheneTexture"),
                           light : "#E8CFA0",   // bleached oak
                           dark  : "#A67C42",   // honey oak
                           highlightTint : "#F5A623",
                           isTextured : true),
        new BoardThemeInfo("marble", Dallenex.Windows.Localization.Loc.T("Reglages.MarbreTexture"),
                           light : "#EFEFEF",   // soft white veining
                           dark  : "#6E7378",   // cool gray vein
                           highlightTint : "#B5CC38",
                           isTextured : true),
        new BoardThemeInfo("slate", Dallenex.Windows.Localization.Loc.T("Reglages.ArdoiseTexture"),
                           light : "#B8C2CC",   // bluish gray slate
                           dark  : "#4A5764",   // dark navy/gray slate
                           highlightTint : "#B5CC38",
                           isTextured : true),
    };
}
