using System;
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dallenex.Windows;

namespace Dallenex.Windows.Views;

public sealed class BoardSquareEventArgs : EventArgs
{
    public BoardSquareEventArgs(string square) => Square = square;
    public string Square { get; }
}

public sealed class BoardMoveRequestedEventArgs : EventArgs
{
    public BoardMoveRequestedEventArgs(string from, string to)
    {
        From = from;
        To = to;
    }

    public string From { get; }
    public string To { get; }
}

public sealed class BoardPromotionEventArgs : EventArgs
{
    public BoardPromotionEventArgs(char kind) => Kind = kind;

    /// <summary>'q', 'r', 'b' ou 'n'.</summary>
    public char Kind { get; }
}

/// <summary>
/// Les couleurs du plateau.
/// <br/>
/// Il suffit de changer ces valeurs pour que le plateau change d'aspect, sans
/// toucher au dessin.
/// </summary>
internal static class BoardPalette
{
    /// <summary>
    /// Takes only the low 24 bits as RGB; the alpha is always opaque.
    /// </summary>
    public static Color Hex(uint rgb) => Color.FromRgb(
        (byte)(rgb >> 16 & 0xFF), (byte)(rgb >> 8 & 0xFF), (byte)(rgb & 0xFF));

    // Le pinceau d'une couleur est mis en cache plutôt que recréé à chaque dessin.
    /// <summary>Plafond de pinceaux en cache ; au-delà, le cache est vidé.</summary>
    private const int PlafondPinceaux = 256;
    /// <summary>Le cache des pinceaux, par couleur et opacité.</summary>
    private static readonly ConcurrentDictionary<(Color, double), IBrush> Pinceaux = new();

    /// <summary>Le pinceau d'une couleur à l'opacité donnée, mis en cache.</summary>
    public static IBrush Brush(Color color, double opacity)
    {
        (Color, double) clé = (color, opacity);
        // Fast path with no allocation; the key includes the opacity, so each distinct value is
        // its own entry.
        if (Pinceaux.TryGetValue(clé, out IBrush? brosse)) return brosse;
        // Once past 256 entries the whole cache is dropped instead of evicting one entry, which
        // bounds memory if opacities vary continuously. The check and the add are not atomic, so
        // the count can briefly exceed the ceiling.
        if (Pinceaux.Count > PlafondPinceaux) Pinceaux.Clear();
        // GetOrAdd may run the factory more than once under contention, but every caller receives
        // the stored brush.
        return Pinceaux.GetOrAdd(clé, c => new Avalonia.Media.Immutable.ImmutableSolidColorBrush(c.Item1, c.Item2));
    }

    // Les couleurs de fond du plateau
    public static readonly Color SquareLight = Hex(0xF0D9B5);
    public static readonly Color SquareDark = Hex(0xB58863);

    // Le teint d'arrière-plan du survol, distinct du trait d'emphase.
    public static readonly Color HighlightTint = Hex(0xF5A623);

    // La case du roi en échec.
    public static readonly Color CheckedKing = Color.FromRgb(242, 64, 51);

    // L'emphase de la case du mat, plus vive que l'échec.
    public static readonly Color MatedKing = Color.FromRgb(242, 38, 38);

    // Le badge du roi en échec.
    public static readonly Color KingBadge = Color.FromRgb(224, 51, 51);

    // La flèche du meilleur coup.
    public static readonly Color BestMoveArrow = Hex(0x15781B);

    // L'alternative proposée par le coach.
    public static readonly Color CoachAlternative = Color.FromRgb(54, 145, 232);

    // Le filet du verdict du coach sur la case cible, par catégorie.
    public static Color CoachVerdictColor(CoachVerdictCategory category) => category switch
    {
        CoachVerdictCategory.Top => SystemGreen,
        CoachVerdictCategory.Ok => SystemYellow,
        CoachVerdictCategory.Mediocre => SystemOrange,
        _ => SystemRed,
    };

    /// <summary>Le remplissage du verdict du coach : à 0,85 pour le meilleur coup, à 0,8 sinon.</summary>
    public static IBrush CoachVerdictBrush(CoachVerdictCategory category) => category switch
    {
        CoachVerdictCategory.Top => Brush(SystemGreen, 0.85),
        CoachVerdictCategory.Ok => Brush(SystemYellow, 0.8),
        CoachVerdictCategory.Mediocre => Brush(SystemOrange, 0.8),
        _ => Brush(SystemRed, 0.8),
    };

    // La teinte des flèches d'annotation, par couleur.
    public static Color ArrowTint(AnnotationColor color) => color switch
    {
        AnnotationColor.Green => Color.FromRgb(0x38, 0xB3, 0x47),
        AnnotationColor.Red => Color.FromRgb(0xFA, 0x8C, 0x1A),
        AnnotationColor.Yellow => Color.FromRgb(0xF2, 0xCC, 0x2E),
        _ => Color.FromRgb(0x33, 0x8C, 0xF2)
    };

    /// <summary>Le surlignage de case de chaque couleur — la même famille que la flèche.</summary>
    public static Color HighlightTintFor(AnnotationColor color) => color switch
    {
        AnnotationColor.Green => Color.FromRgb(0x38, 0xB3, 0x47),
        AnnotationColor.Red => Color.FromRgb(0xEB, 0x4D, 0x2E),
        AnnotationColor.Yellow => Color.FromRgb(0xF2, 0xCC, 0x2E),
        _ => Color.FromRgb(0x33, 0x8C, 0xF2)
    };

    // Les couleurs du système, celles d'Apple en mode sombre.
    public static readonly Color SystemGreen = Color.FromRgb(0x32, 0xD7, 0x4B);
    public static readonly Color SystemYellow = Color.FromRgb(0xFF, 0xD6, 0x0A);
    public static readonly Color SystemOrange = Color.FromRgb(0xFF, 0x9F, 0x0A);
    public static readonly Color SystemRed = Color.FromRgb(0xFF, 0x45, 0x3A);
    public static readonly Color SystemPurple = Color.FromRgb(0xBF, 0x5A, 0xF2);
    public static readonly Color SystemTeal = Color.FromRgb(0x6A, 0xC4, 0xDC);
    public static readonly Color SystemPink = Color.FromRgb(0xFF, 0x37, 0x5F);
    /// <summary>Bleu de l'application (#4A9EFF).</summary>
    public static readonly Color Accent = Hex(0x4A9EFF);
}

/// <summary>
/// La teinte d'une variante sur le plateau, selon sa profondeur ou son rang.
/// </summary>
public static class VariationDepthStyle
{
    /// <summary>La teinte d'une variante selon sa profondeur dans l'arbre.</summary>
    public static Color Tint(int depth) => depth switch
    {
        <= 1 => BoardPalette.Accent,
        2 => BoardPalette.SystemPurple,
        3 => BoardPalette.SystemTeal,
        _ => BoardPalette.SystemOrange
    };

    /// <summary>La teinte d'une alternative selon son index.</summary>
    public static Color OptionTint(int index) => index switch
    {
        0 => BoardPalette.Accent,
        1 => BoardPalette.SystemPurple,
        2 => BoardPalette.SystemTeal,
        3 => BoardPalette.SystemOrange,
        _ => BoardPalette.SystemPink
    };
}

/// <summary>
/// Le style d'une classification de coup sur le plateau : couleur du badge,
/// symbole et texte.
/// </summary>
public readonly record struct ClassificationStyle(Color Color, BadgeSymbol Symbol, string Text);
