using Avalonia.Media;

namespace Dallenex.Windows.Views;

/// Une flèche tracée sur l'échiquier : coup du moteur, variation, correction
/// ou annotation de l'utilisateur.
public sealed record BoardArrow(string From, string To, Color Tint, bool IsMain = true) {
    /// L'opacité du tracé, 1 par défaut.
    public double Opacity { get; init; } = 1.0;

    /// Le rang de la flèche parmi les coups du moteur, -1 hors classement.
    public int Rank { get; init; } = -1;

    /// <summary>
    /// Ranked marks arrows built by EngineRanked; Engine sets a rank but leaves this false.
    /// </summary>
    public bool Ranked { get; init; }

    /// L'annotation qu'une couleur d'usager porte dans le PGN, ou null pour une
    /// flèche que le moteur lui-même a tracée.
    public AnnotationColor? Annotation { get; init; }

    /// Le jeton `[%cal]` de cette flèche, ou null si elle n'est pas annotée.
    public string PgnToken => Annotation is { } color
        ? $"{AnnotationColors.Letter(color)}{From}{To}"
        : null;

    /// Le coup que le moteur estime le meilleur.
    public static BoardArrow BestMove(string from, string to)
        => new(from, to, BoardPalette.BestMoveArrow, true) {
            Opacity = 0.40,
        };

    /// L'opacité d'une flèche classée : elle pâlit avec le rang.
    public static double RankOpacity(int rank) => rank switch {
        0 => 0.85,
        1 => 0.55,
        _ => 0.35,
    };

    /// Une variante du moteur, plus vive au survol.
    public static BoardArrow Engine(string from, string to, int rank, bool hovered)
        => new(from, to, BoardPalette.BestMoveArrow, true) {
            Rank = rank,
            Opacity = RankOpacity(rank) * (hovered ? 0.6 : 0.28),
        };

    /// Les meilleurs coups du moteur, classés par rang.
    public static BoardArrow EngineRanked(string from, string to, int rank)
        => new(from, to, BoardPalette.BestMoveArrow, true) {
            Rank = rank,
            Ranked = true,
            Opacity = RankOpacity(rank),
        };

    /// La correction d'un coup raté.
    public static BoardArrow Coach(string from, string to)
        => new(from, to, BoardPalette.CoachAlternative, true) {
            Opacity = 0.50,
        };

    /// Une flèche de variation : seule l'intensité parle de la surbrillance.
    public static BoardArrow Variation(
        string from, string to, Color tint, bool isMain,
        bool highlighted = false, bool anyHighlighted = false)
        => new(from, to, tint, isMain) {
            Opacity = anyHighlighted
                ? (highlighted ? 0.75 : 0.20)
                : (isMain ? 0.42 : 0.34),
        };

    /// Le trait tracé par l'utilisateur, annoté de sa couleur.
    public static BoardArrow User(string from, string to, AnnotationColor color)
        => new(from, to, BoardPalette.ArrowTint(color), true) {
            Opacity = 0.75,
            Annotation = color,
        };
}
