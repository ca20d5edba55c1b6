using Avalonia.Media;

namespace Dallenex.Windows.Views;

/// <summary>
/// Un cercle d'annotation. <br/>
/// <b>PgnToken</b> est le format écrit : la lettre de la couleur suivie de la case ('Gd4').
/// </summary>
public sealed record BoardCircle(string Square, AnnotationColor Color)
{
    /// <summary>
    /// Builds the written token as the colour letter followed by the square name as stored, for
    /// example "G" and "d4" give "Gd4".
    /// </summary>
    public string PgnToken => $"{ AnnotationColors.Letter(Color) }{ Square }";
}

/// <summary>Une pièce fantôme à tracer en surimpression — déconstructible en (Square, Piece).</summary>
public sealed record BoardGhostPiece(string Square, char Piece);

/// <summary>
/// Le verdict du coach posé sur une case : sa catégorie et le texte affiché.
/// </summary>
public sealed record BoardCoachVerdict(CoachVerdictCategory Category, string Display);
