/*
 * Builds the small coloured dots that show a row's tags, and maps each tag colour kind to a fixed
 * brush and a French label. BuildTagDotsPanel makes the horizontal row that holds the dots.
 * BuildTagDot makes one dot whose fill is bound to the Brush property of its data context, so the
 * colour comes from TagColorPalette.Brush through LibraryTag.Brush. The palette creates each brush
 * once in a static field, and every dot of the same colour shares that brush instance.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dallenex.Windows.Views.Library;

public partial class GameTable : UserControl
{
    /// <summary>Rangée des pastilles d'étiquettes d'une ligne.</summary>
    private static StackPanel BuildTagDotsPanel() => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 3,
    };

    /// <summary>Pastille d'une étiquette, remplie de sa couleur.</summary>
    private static Ellipse BuildTagDot()
    {
        // Each dot is an 8 by 8 circle centred vertically in the row, with a half-pixel outline so
        // light colours still stand out.
        Ellipse dot = new()
        {
            Width = 8,
            Height = 8,
            VerticalAlignment = VerticalAlignment.Center,
            StrokeThickness = 0.5,
        };
        // The fill binding resolves against the dot's DataContext, so each dot must be generated
        // for an item that exposes a Brush property, such as a LibraryTag.
        dot.Bind(Shape.FillProperty, new Binding(nameof(LibraryTag.Brush)));
        // The outline follows the "DotStroke" resource through an observable, so it changes
        // whenever that resource changes, not just on the first lookup.
        dot.Bind(Shape.StrokeProperty, dot.GetResourceObservable("DotStroke"));
        return dot;
    }
}

/// <summary>Étiquettes de couleur d'une partie, posées à l'identique du design de la bibliothèque.</summary>
public static class TagColorPalette
{
    /// <summary>
    /// Gray is also the fallback in Brush for any colour value that has no case of its own.
    /// </summary>
    private static readonly SolidColorBrush GrayBrush = Rgb(0.62, 0.62, 0.64);
    private static readonly SolidColorBrush RedBrush = Rgb(0.95, 0.30, 0.30);
    private static readonly SolidColorBrush OrangeBrush = Rgb(0.98, 0.58, 0.18);
    private static readonly SolidColorBrush YellowBrush = Rgb(0.95, 0.80, 0.20);
    private static readonly SolidColorBrush GreenBrush = Rgb(0.34, 0.78, 0.40);
    private static readonly SolidColorBrush TealBrush = Rgb(0.30, 0.78, 0.78);
    private static readonly SolidColorBrush BlueBrush = Rgb(0.20, 0.55, 0.95);
    private static readonly SolidColorBrush IndigoBrush = Rgb(0.40, 0.40, 0.85);
    private static readonly SolidColorBrush PurpleBrush = Rgb(0.65, 0.35, 0.85);
    private static readonly SolidColorBrush PinkBrush = Rgb(0.95, 0.40, 0.65);

    /// <summary>Couleurs proposées dans le menu des étiquettes.</summary>
    public static IReadOnlyList<TagColorKind> All { get; } = Enum.GetValues<TagColorKind>();

    /// <summary>
    /// Components are fractions from 0 to 1; each one is scaled to a byte before the colour is
    /// built.
    /// </summary>
    private static SolidColorBrush Rgb(double r, double g, double b) =>
        new(Color.FromRgb(Byte(r), Byte(g), Byte(b)));

    /// <summary>
    /// Scales by 255 and rounds half away from zero. For example, 0.62 gives 158.1, which becomes
    /// 158, and 0.5 gives 127.5, which becomes 128. The clamp keeps out-of-range input inside a
    /// byte before the cast: 1.2 gives 306, which becomes 255.
    /// </summary>
    private static byte Byte(double component) =>
        (byte)Math.Clamp(Math.Round(component * 255, MidpointRounding.AwayFromZero), 0, 255);

    /// <summary>Pinceau associé à une couleur nommée.</summary>
    public static IBrush Brush(TagColorKind color) => color switch
    {
        TagColorKind.Red => RedBrush,
        TagColorKind.Orange => OrangeBrush,
        TagColorKind.Yellow => YellowBrush,
        TagColorKind.Green => GreenBrush,
        TagColorKind.Teal => TealBrush,
        TagColorKind.Blue => BlueBrush,
        TagColorKind.Indigo => IndigoBrush,
        TagColorKind.Purple => PurpleBrush,
        TagColorKind.Pink => PinkBrush,
        _ => GrayBrush,
    };

    /// <summary>Nom lisible de la couleur, pour les infobulles et la palette.</summary>
    public static string Label(TagColorKind color) => color switch
    {
        TagColorKind.Gray => "Gris",
        TagColorKind.Red => "Rouge",
        TagColorKind.Orange => "Orange",
        TagColorKind.Yellow => "Jaune",
        TagColorKind.Green => "Vert",
        TagColorKind.Teal => "Cyan",
        TagColorKind.Blue => "Bleu",
        TagColorKind.Indigo => "Indigo",
        TagColorKind.Purple => "Violet",
        TagColorKind.Pink => "Rose",
        _ => "Gris",
    };

}
