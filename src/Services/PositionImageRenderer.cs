using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Views;

namespace Dallenex.Windows.Services;

/// <summary>Construit une image de la position : l'échiquier 8×8 avec les pièces du jeu de pièces
/// courant (<c>PieceSets.Thumbnail(set, code, taille)</c>), les coordonnées autour du plateau et,
/// dessous, une pastille indiquant le camp au trait.
/// <para>i18n : clés <c>Image.Trait*</c> de <c>Loc</c>.</para></summary>
public static class PositionImageRenderer
{
    const double Marge = 28;
    const double HauteurPastille = 42;
    const double EspacePastille = 32;

    static readonly Color Claire = Color.FromRgb(240, 217, 181);
    static readonly Color Sombre = Color.FromRgb(181, 136, 99);
    static readonly Color Fond = Color.FromRgb(30, 30, 34);
    static readonly Color Coord = Color.FromRgb(199, 199, 199);
    static readonly Color PastilleFond = Color.FromRgb(41, 41, 41);
    static readonly Color PastilleTexte = Color.FromRgb(242, 242, 242);

    // Les pinceaux ne changent pas d'une image à l'autre : autant les bâtir une fois.
    // Brosses immuables : sans risque si elles sont partagées entre threads.
    static readonly IBrush BrosseClaire = new ImmutableSolidColorBrush(Claire);
    static readonly IBrush BrosseSombre = new ImmutableSolidColorBrush(Sombre);
    static readonly IBrush BrosseFond = new ImmutableSolidColorBrush(Fond);
    static readonly IBrush BrosseCoord = new ImmutableSolidColorBrush(Coord);
    static readonly IBrush BrossePastilleFond = new ImmutableSolidColorBrush(PastilleFond);
    static readonly IBrush BrossePastilleTexte = new ImmutableSolidColorBrush(PastilleTexte);
    static readonly IBrush BrosseDisqueBlanc = new ImmutableSolidColorBrush(Colors.White);
    static readonly IBrush BrosseDisqueNoir = new ImmutableSolidColorBrush(Colors.Black);
    static readonly IPen StyloDisque = new ImmutablePen(
        new ImmutableSolidColorBrush(Color.FromRgb(128, 128, 128)));

    /// <summary>Rend la position de <paramref name="fen"/> ; <paramref name="retourne"/> si l'on voit
    /// l'échiquier du côté des noirs (rangée 1 en haut, colonne h à gauche).
    /// <paramref name="cellule"/> est la taille d'une case en pixels.</summary>
    public static RenderTargetBitmap Rendre(string fen, bool retourne, double cellule = 96)
    {
        double plateau = cellule * 8;                       // 768 px aux valeurs par défaut
        double largeur = plateau + 2 * Marge;
        // At the default cell of 96 this gives 768 + 2×28 + 32 + 42 = 898 units of height and 768
        // + 56 = 824 of width.
        double hauteur = plateau + 2 * Marge + EspacePastille + HauteurPastille;

        // The size is rounded up so fractional cells never crop the last pixel. At 96 DPI one
        // drawing unit equals one pixel.
        var image = new RenderTargetBitmap(
            new PixelSize((int)Math.Ceiling(largeur), (int)Math.Ceiling(hauteur)), new Vector(96, 96));

        using var ctx = image.CreateDrawingContext();

        ctx.FillRectangle(BrosseFond, new Rect(0, 0, largeur, hauteur));

        double x0 = Marge, y0 = Marge;
        var cases = LireFen(fen);
        string id = PieceSets.CurrentId;

        for (int ligne = 0; ligne < 8; ligne++)
        for (int col = 0; col < 8; col++)
        {
            // When flipped, display row 0 shows rank 1 and display column 0 shows file h (f = 7).
            // The FEN index below depends on this mapping.
            int r = retourne ? ligne + 1 : 8 - ligne;       // rangée (1 à 8) affichée sur cette ligne
            int f = retourne ? 7 - col : col;
            // The shade comes from the screen position, not the square, so the top-left corner is
            // always light. That holds in both orientations because a8 and h1 are both light
            // squares.
            bool claire = (ligne + col) % 2 == 0;

            var caseRect = new Rect(x0 + col * cellule, y0 + ligne * cellule, cellule, cellule);
            ctx.FillRectangle(claire ? BrosseClaire : BrosseSombre, caseRect);

            // A blank FEN gives no square array, so only an empty board is drawn. Squares are
            // indexed (rank − 1) × 8 + file, the same as in LireFen.
            char piece = cases == null ? '\0' : cases[(r - 1) * 8 + f];
            if (piece == 0) continue;

            // The thumbnail is requested at the whole-pixel cell size. A piece with no image is
            // skipped rather than failing the render.
            var pixels = PieceSets.Thumbnail(id, CodeDe(piece), (int)cellule);
            if (pixels == null) continue;

            // This is a 6 % inset on each side. At 96 px that is 5.76 px of inset and an 84.48 px
            // piece.
            double marge = cellule * 0.06;
            ctx.DrawImage(pixels, new Rect(caseRect.X + marge, caseRect.Y + marge,
                cellule - 2 * marge, cellule - 2 * marge));
        }

        // Lettres de colonne sous le plateau, chiffres de rangée dans la marge de gauche.
        DessinerCoordonnees(ctx, x0, y0, cellule, plateau, retourne);
        DessinerPastille(ctx, fen, largeur, hauteur);

        return image;
    }

    static void DessinerCoordonnees(DrawingContext ctx, double x0, double y0, double cellule,
        double plateau, bool retourne)
    {
        // The font never drops below 11 units on small boards. At the default 96 px cell it is
        // 17.28.
        double taille = Math.Max(11.0, cellule * 0.18);

        FormattedText Texte(string s, double t) => new(
            s, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default,
            t, BrosseCoord);

        for (int i = 0; i < 8; i++)
        {
            int f = retourne ? 7 - i : i;
            var t = Texte(((char)('a' + f)).ToString(), taille);
            ctx.DrawText(t, new Point(x0 + i * cellule + (cellule - t.Width) / 2, y0 + plateau + 4));
        }

        for (int ligne = 0; ligne < 8; ligne++)
        {
            int r = retourne ? ligne + 1 : 8 - ligne;
            var t = Texte(r.ToString(), taille);
            ctx.DrawText(t, new Point(x0 - t.Width - 6, y0 + ligne * cellule + (cellule - t.Height) / 2));
        }
    }

    static void DessinerPastille(DrawingContext ctx, string fen, double largeur, double hauteur)
    {
        string[] parties = fen.Split(' ');
        // Any side field other than "b", including a missing one, is treated as white to move.
        bool blancsATrait = (parties.Length > 1 ? parties[1] : "w") != "b";

        // Pastille sombre aux coins arrondis (rayon de la moitié de la hauteur), disque blanc ou
        // noir à gauche selon le camp, libellé du trait à droite du disque.
        var texte = new FormattedText(blancsATrait ? Loc.T("Image.TraitBlancs") : Loc.T("Image.TraitNoirs"),
            System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(FontFamily.Default,
                weight: FontWeight.SemiBold), 15, BrossePastilleTexte);

        // The 24 units cover the disk and its left inset. Marge adds room on the right, so the
        // pill grows with the localized text.
        double largeurPastille = 24 + texte.Width + Marge;
        var pastilleRect = new Rect((largeur - largeurPastille) / 2, hauteur - Marge - HauteurPastille,
            largeurPastille, HauteurPastille);
        // A corner radius of half the height turns both ends into semicircles.
        ctx.DrawRectangle(BrossePastilleFond, null, pastilleRect, HauteurPastille / 2, HauteurPastille / 2);

        // The disk center sits 21 units from the pill's left edge, so the radius-7 disk spans
        // units 14 to 28. The text starts 10 units past the disk.
        var centre = new Point(pastilleRect.X + 14 + 7, pastilleRect.Center.Y);
        ctx.DrawEllipse(blancsATrait ? BrosseDisqueBlanc : BrosseDisqueNoir, StyloDisque, centre, 7, 7);
        ctx.DrawText(texte, new Point(centre.X + 7 + 10, pastilleRect.Center.Y - texte.Height / 2));
    }

    /// <summary>Les 64 cases d'un FEN, indexées (rangée − 1) × 8 + colonne : la lettre de la pièce ou 0.</summary>
    static char[] LireFen(string fen)
    {
        if (string.IsNullOrWhiteSpace(fen)) return null;
        var cases = new char[64];
        // The FEN lists rank 8 first, so the rank counts down while the file f counts up within
        // each rank.
        int rangee = 7, f = 0;                              // le FEN commence par la rangée 8
        foreach (char c in fen.Split(' ')[0])
        {
            if (c == '/') { rangee--; f = 0; continue; }
            // A digit skips that many empty files, for example "3" moves from file a to file d.
            if (char.IsDigit(c)) { f += c - '0'; continue; }
            // Anything that falls outside the board is dropped instead of throwing, so an overlong
            // or malformed placement field still yields 64 squares.
            if (rangee >= 0 && rangee < 8 && f >= 0 && f < 8)
                cases[rangee * 8 + f] = c;
            f++;
        }
        return cases;
    }

    /// <summary>Le code de pièce pour la lettre FEN : couleur puis lettre majuscule (<c>wK</c>, <c>bQ</c>…).</summary>
    static string CodeDe(char piece)
    {
        bool blanche = char.IsUpper(piece);
        // The color comes from the letter's case, for example 'n' gives "bN" and 'Q' gives "wQ".
        return (blanche ? "w" : "b") + char.ToUpperInvariant(piece);
    }
}
