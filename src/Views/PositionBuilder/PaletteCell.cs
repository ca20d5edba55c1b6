/*
 * Models one palette cell for a position builder, identified by an init-only tag that is either a
 * piece code or "eraser". The image and selection state are observable so views update when they
 * change. Its accessible name uses the tooltip when set, otherwise a localized piece name derived
 * from the tag.
 */
using System.Windows.Input;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dallenex.Windows.Views.PositionBuilder;

public sealed partial class PaletteCell : ObservableObject
{
    /// <summary>
    /// The toolkit generates public Image and IsSelected properties from these fields, raising
    /// change notifications; this is why the class is partial.
    /// </summary>
    [ObservableProperty] private Bitmap? _image;
    [ObservableProperty] private bool _isSelected;

    public required string Tag { get; init; }
    public bool IsEraser => Tag == "eraser";
    public string? Tooltip { get; init; }
    /// <summary>Nom d’accessibilité : l’info-bulle explicite, sinon le nom humain de la pièce.</summary>
    public string NomAccessible => Tooltip ?? NomDePiece(Tag);
    /// <summary>
    /// A tag gives colour then piece, so "bQ" resolves to the Constructeur.DameNoire key; any other
    /// tag, "eraser" included, yields an empty name.
    /// </summary>
    private static string NomDePiece(string tag) => tag switch
    {
        "wP" => Localization.Loc.T("Constructeur.PionBlanc"),    "wN" => Localization.Loc.T("Constructeur.CavalierBlanc"),
        "wB" => Localization.Loc.T("Constructeur.FouBlanc"),     "wR" => Localization.Loc.T("Constructeur.TourBlanche"),
        "wQ" => Localization.Loc.T("Constructeur.DameBlanche"),  "wK" => Localization.Loc.T("Constructeur.RoiBlanc"),
        "bP" => Localization.Loc.T("Constructeur.PionNoir"),     "bN" => Localization.Loc.T("Constructeur.CavalierNoir"),
        "bB" => Localization.Loc.T("Constructeur.FouNoir"),      "bR" => Localization.Loc.T("Constructeur.TourNoire"),
        "bQ" => Localization.Loc.T("Constructeur.DameNoire"),    "bK" => Localization.Loc.T("Constructeur.RoiNoir"),
        _ => string.Empty,
    };

    /// <summary>Commande exécutée à l’activation de la cellule.</summary>
    public ICommand? Activate { get; init; }
}
