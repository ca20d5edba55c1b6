using System;
using Avalonia;
using Avalonia.Media;

namespace Dallenex.Windows.Views;

/// <summary>
/// La géométrie du plateau : tailles, cases et contours des flèches. <br/>
/// Les positions tiennent compte du plateau retourné (<c>flipped</c>).
/// </summary>
internal static class BoardGeometry
{
    /// <summary>Marge réservée autour du plateau pour les coordonnées.</summary>
    public const double LabelSize = 16;

    /// <summary>Taille plancher du plateau.</summary>
    public const double MinBoardSize = 240;

    /// <summary>
    /// All arrow sizes scale with the square, so at 60 px per square the shaft is 9.6 px and the
    /// head 25.2 px wide and long.
    /// </summary>
    private const double ShaftRatio = 0.16;      // épaisseur de hampe, × case
    private const double HeadWidthRatio = 0.42;  // largeur de tête, × case
    private const double HeadLengthRatio = 0.42;
    /// <summary>
    /// Pulls the tip back 0.06 of a square from the target centre; at 60 px that is 3.6 px.
    /// </summary>
    private const double TipInsetRatio = 0.06;   // recul de la pointe par rapport à l'arrivée

    public static double SquareSize(double boardSize) => boardSize / 8;

    /// <summary>La taille du plateau calée sur la fenêtre, sur des cases entières.</summary>
    public static double BoardSize(double width, double height)
    {
        // The label margin is taken from both sides, and the board stays square on the smaller
        // dimension.
        double largeur = Math.Min(width - LabelSize, height - LabelSize);
        // Rounds down to a multiple of 8 so every square has a whole size; a 500×700 area gives
        // 484, which becomes 480 with 60 px squares. Below 240 the floor wins, even if the board
        // then overflows the area.
        return Math.Max(Math.Floor(largeur / 8) * 8, MinBoardSize);
    }

    /// <summary>"c4" → case (colonne 0-7, rang 0-7, a1 étant (0,0)).</summary>
    public static (int File, int Rank)? Parse(string name)
    {
        // Accepts only lowercase two-character names; "C4", "c10" or null give null instead of
        // throwing.
        if (name == null || name.Length != 2) return null;
        int file = name[0] - 'a';
        int rank = name[1] - '1';
        if (file < 0 || file > 7 || rank < 0 || rank > 7) return null;
        return (file, rank);
    }

    /// <summary>Index de case (0-63, a1 étant 0) → "c4".</summary>
    public static string Name(int index) => new(new[] { (char)('a' + index % 8), (char)('1' + index / 8) });

    /// <summary>Coin haut-gauche d'une case affichée.</summary>
    public static Point TopLeft(int file, int rank, double boardSize, bool flipped)
    {
        double size = SquareSize(boardSize);
        // When flipped, the h-file is drawn on the left and rank 1 at the top; otherwise rank 8 is
        // row 0 at the top of the screen.
        int colonne = flipped ? 7 - file : file;
        int ligne = flipped ? rank : 7 - rank;
        return new Point(colonne * size, ligne * size);
    }

    /// <summary>Rectangle d'une case affichée.</summary>
    public static Rect SquareRect(int file, int rank, double boardSize, bool flipped)
    {
        double size = SquareSize(boardSize);
        Point origine = TopLeft(file, rank, boardSize, flipped);
        return new Rect(origine.X, origine.Y, size, size);
    }

    /// <summary>Centre d'une case affichée.</summary>
    public static Point Center(int file, int rank, double boardSize, bool flipped)
    {
        double half = SquareSize(boardSize) / 2;
        Point origine = TopLeft(file, rank, boardSize, flipped);
        return new Point(origine.X + half, origine.Y + half);
    }

    /// <summary>Un carré centré dans la case, de côté <paramref name="ratio"/> × la case.</summary>
    public static Rect Inset(Rect square, double ratio)
    {
        // A ratio above 1 gives a square larger than the case, spilling equally on every side.
        double cote = square.Width * ratio;
        return new Rect(square.X + (square.Width - cote) / 2,
                        square.Y + (square.Height - cote) / 2, cote, cote);
    }

    /// <summary>Cavalier : l'un des deux écarts est de 2 et l'autre de 1.</summary>
    public static bool IsKnightMove((int File, int Rank) from, (int File, int Rank) to)
    {
        int df = Math.Abs(from.File - to.File);
        int dr = Math.Abs(from.Rank - to.Rank);
        // Equal offsets of 0 fail both tests, so a null move is never treated as a knight move.
        return (df == 1 && dr == 2) || (df == 2 && dr == 1);
    }

    /// <summary>
    /// La flèche comme un contour plein : la hampe et la tête font <i>une</i>
    /// silhouette, et le semi-transparent ne marque pas d'endroit où deux
    /// formes distinctes se superposeraient.
    /// </summary>
    public static Geometry Arrow(Point start, Point end, double squareSize, bool knight,
                                 double ox = 0, double oy = 0)
    {
        Point[] v = ArrowVertices(start, end, squareSize, knight, ox, oy);
        StreamGeometry geometry = new();
        using (StreamGeometryContext ctx = geometry.Open())
        {
            // A single closed figure, so a translucent fill covers the overlap of shaft and head
            // only once.
            ctx.BeginFigure(v[0], true);
            for (int i = 1; i < v.Length; i++) ctx.LineTo(v[i], true);
            ctx.EndFigure(true);
        }
        return geometry;
    }

    /// <summary>
    /// Le contour d'une flèche, en coordonnées <i>du plateau</i>, déplacé de
    /// <paramref name="ox"/>/<paramref name="oy"/>.
    /// </summary>
    public static Point[] ArrowVertices(Point start, Point end, double squareSize, bool knight,
                                        double ox = 0, double oy = 0)
    {
        Point a = new(start.X + ox, start.Y + oy);
        Point b = new(end.X + ox, end.Y + oy);
        if (!knight) return StraightVertices(a, b, squareSize);
        return KnightVertices(a, b, squareSize);
    }

    /// <summary>Une flèche droite : la hampe, puis la tête jusqu'à la pointe.</summary>
    private static Point[] StraightVertices(Point start, Point end, double squareSize)
    {
        double dx = end.X - start.X;
        double dy = end.Y - start.Y;
        // The floor keeps a zero-length arrow with a start equal to its end from producing a
        // division or NaN; the angle is then 0.
        double length = Math.Max(Math.Sqrt(dx * dx + dy * dy), 0.0001);
        double angle = Math.Atan2(dy, dx);
        double cos = Math.Cos(angle), sin = Math.Sin(angle);

        double shaft = squareSize * ShaftRatio;
        double headLength = squareSize * HeadLengthRatio;
        double headWidth = squareSize * HeadWidthRatio;
        double inset = squareSize * TipInsetRatio;

        Point tip = new(end.X - inset * cos, end.Y - inset * sin);
        Point neck = new(tip.X - headLength * cos, tip.Y - headLength * sin);

        double hampeHalf = shaft / 2;
        double tete = headWidth / 2;
        // Unit normal to the direction; adding and subtracting it gives the two sides of the
        // outline.
        double px = -sin, py = cos;
        Point Decaler(Point c, double half, double sign)
        {
            return new Point(c.X + sign * half * px, c.Y + sign * half * py);
        }

        // Sur une flèche plus courte que sa tête, la hampe part à peine après l'origine.
        Point bout = length > headLength ? start : new Point(end.X - (length - 0.001) * cos, end.Y - (length - 0.001) * sin);
        // The seven points go round one side, then the tip, then the other side in reverse, which
        // keeps the polygon simple.
        return new[]
        {
            Decaler(bout, hampeHalf, 1),
            Decaler(neck, hampeHalf, 1),
            Decaler(neck, tete, 1), tip,
            Decaler(neck, tete, -1),
            Decaler(neck, hampeHalf, -1),
            Decaler(bout, hampeHalf, -1)
        };
    }

    /// <summary>
    /// Une flèche de cavalier : la hampe se plie à angle droit sur le
    /// <i>virage</i> (le coup part dans une direction et arrive dans l'autre),
    /// et la tête se pose sur le second tronçon.
    /// </summary>
    private static Point[] KnightVertices(Point start, Point end, double squareSize)
    {
        Point Decale(Point c, double px, double py, double half, double sign)
        {
            return new Point(c.X + sign * half * px, c.Y + sign * half * py);
        }

        // Le virage : le premier tronçon suit la composante majeure du saut.
        double composanteX = end.X - start.X, composanteY = end.Y - start.Y;
        // The longer component comes first: for a jump of 2 across and 1 up, the bend sits at the
        // end column on the start row. Equal components, which a knight move never has, would take
        // the vertical branch.
        Point pliage = Math.Abs(composanteX) > Math.Abs(composanteY)
            ? new Point(end.X, start.Y)
            : new Point(start.X, end.Y);

        double ep = squareSize * ShaftRatio;
        double headLength = squareSize * HeadLengthRatio;
        double headWidth = squareSize * HeadWidthRatio;
        double inset = squareSize * TipInsetRatio;

        // L'axe unitaire de chaque tronçon : du départ vers le virage, puis du
        // virage vers l'arrivée.
        double px1 = pliage.X - start.X, py1 = pliage.Y - start.Y;
        // Same floor as for straight arrows, in case start and bend coincide.
        double d1 = Math.Max(Math.Sqrt(px1 * px1 + py1 * py1), 0.0001);
        double ux1 = px1 / d1, uy1 = py1 / d1;
        double px2 = end.X - pliage.X, py2 = end.Y - pliage.Y;
        double d2 = Math.Max(Math.Sqrt(px2 * px2 + py2 * py2), 0.0001);
        double ux2 = px2 / d2, uy2 = py2 / d2;
        // The two normals are perpendicular because the legs are, so nx1+nx2 points along the
        // outer corner diagonal.
        double nx1 = -uy1, ny1 = ux1;   // normale de l'axe 1
        double nx2 = -uy2, ny2 = ux2;   // normale de l'axe 2
        // The shaft half-width is the same on both legs.
        double largeurForte = ep / 2;

        Point tip = new(end.X - inset * ux2, end.Y - inset * uy2);
        Point neck = new(tip.X - headLength * ux2, tip.Y - headLength * uy2);
        // La tête s'articule sur le tronçon d'arrivée : ses flancs suivent la
        // normale de l'axe 2, à ± la demi-largeur de la tête.
        double eteteHalf = headWidth / 2;

        // Les 9 sommets du contour, dans l'ordre : départ, virage, côté amont,
        // la tête, côté aval, virage, départ.
        return new[]
        {
            Decale(start, nx1, ny1, largeurForte, 1),
            new Point(pliage.X + largeurForte * (nx1 + nx2), pliage.Y + largeurForte * (ny1 + ny2)),
            Decale(neck, nx2, ny2, largeurForte, 1), Decale(neck, nx2, ny2, eteteHalf, 1),
            tip,
            Decale(neck, nx2, ny2, eteteHalf, -1),
            Decale(neck, nx2, ny2, largeurForte, -1),
            new Point(pliage.X - largeurForte * (nx1 + nx2), pliage.Y - largeurForte * (ny1 + ny2)),
            Decale(start, nx1, ny1, largeurForte, -1)
        };
    }

    /// <summary>Un point décalé d'une demi-largeur le long de la normale de l'axe.</summary>
    internal static Point DecalerSurNormale(Point p, double perpX, double perpY, double half, double sign) =>
        new(p.X + sign * half * perpX, p.Y + sign * half * perpY);
}
