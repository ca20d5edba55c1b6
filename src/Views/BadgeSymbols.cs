/*
 * Draws the five badge symbols as vector shapes scaled into a caller-supplied box. Draw picks a
 * drawing routine by symbol. Each routine maps box-relative fractions to absolute points with P.
 * The star, thumb and flag outlines are built once per symbol and exact box, then reused from the
 * Formes cache. The check and cross strokes reuse pens cached by brush and thickness; both caches
 * are static and shared by every caller.
 */
using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Media;

namespace Dallenex.Windows.Views;

/// Les symboles de promotion d'un coup, tracés comme des formes pleines plutôt
/// qu'avec une police.
///
/// Rendus par une police avec les autres, ils laissaient échapper des emoji en
/// couleur sur une carte qui n'en doit aucune. Une forme garde la teinte qu'on
/// lui donne et se rejoue à la taille exacte, sans chercher de glyphe dans une
/// police.
internal static class BadgeSymbols {
    /// Les tracés sont mis en cache par symbole et par boîte demandée.
    /// Collection bornée : vidée au-delà de 128 formes.
    private static readonly ConcurrentDictionary<(BadgeSymbol, Rect), Geometry> Formes = new();

    /// <summary>
    /// Pens keyed by brush and stroke thickness, filled by Plume and emptied once it holds more
    /// than 64 entries.
    /// </summary>
    private static readonly ConcurrentDictionary<(IBrush, double), IPen> Plumes = new();

    /// <summary>
    /// glyph fills the symbol body; hole is used only by the two circle badges, for the mark
    /// stroked over the disc. A symbol with no case here draws nothing.
    /// </summary>
    public static void Draw(DrawingContext ctx, BadgeSymbol symbol, Rect box, IBrush glyph, IBrush hole) {
        switch (symbol) {
            case BadgeSymbol.Star:
                DrawStar(ctx, box, glyph);
                break;
            case BadgeSymbol.CheckCircle:
                DrawCheckCircle(ctx, box, glyph, hole);
                break;
            case BadgeSymbol.XmarkCircle:
                DrawXmarkCircle(ctx, box, glyph, hole);
                break;
            case BadgeSymbol.ThumbsUp:
                DrawThumbsUp(ctx, box, glyph);
                break;
            case BadgeSymbol.Flag:
                DrawFlag(ctx, box, glyph);
                break;
        }
    }

    /// <summary>
    /// Converts fractions of the box into absolute coordinates: for a box at (10,20) of size 40×40,
    /// P(b, 0.25, 0.5) gives (20,40).
    /// </summary>
    private static Point P(Rect b, double x, double y) => new(b.X + x * b.Width, b.Y + y * b.Height);

    /// <summary>
    /// The key includes the whole Rect, so the same symbol at another position or size builds and
    /// stores a new shape. Once more than 128 shapes are held, the entire cache is dropped before
    /// the new one is added.
    /// </summary>
    private static Geometry Forme(BadgeSymbol symbole, Rect box, Func<Rect, Geometry> tracer) {
        if (Formes.TryGetValue((symbole, box), out var forme)) return forme;
        if (Formes.Count > 128) Formes.Clear();
        forme = tracer(box);
        Formes[(symbole, box)] = forme;
        return forme;
    }

    private static void DrawStar(DrawingContext ctx, Rect box, IBrush brush)
        => ctx.DrawGeometry(brush, null, Forme(BadgeSymbol.Star, box, TracerEtoile));

    /// <summary>
    /// Radius comes from the width alone, so in a non-square box the star is sized by its width.
    /// </summary>
    private static Geometry TracerEtoile(Rect box) {
        var cx = box.X + box.Width / 2;
        var cy = box.Y + box.Height / 2;
        var rayonExterne = box.Width / 2;
        var rayonInterne = rayonExterne * 0.45;
        var g = new StreamGeometry();
        using (var sg = g.Open()) {
            for (var i = 0; i < 10; i++) {
                var r = i % 2 == 0 ? rayonExterne : rayonInterne;
                // Ten vertices, 36° apart, alternating the outer and inner (45 %) radius. Starting
                // at -90° puts vertex 0 at the top point (cx, cy - rayonExterne).
                var a = -Math.PI / 2 + i * Math.PI / 5;
                var p = new Point(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
                if (i == 0) sg.BeginFigure(p, true);
                else sg.LineTo(p, true);
            }
            sg.EndFigure(true);
        }
        return g;
    }

    /// Plumes à bouts et jointures ronds, mises en cache par teinte et
    /// épaisseur ; collection vidée au-delà de 64 plumes.
    private static IPen Plume(IBrush teinte, double epaisseur) {
        if (Plumes.TryGetValue((teinte, epaisseur), out var p)) return p;
        if (Plumes.Count > 64) Plumes.Clear();
        // Round caps and joins give the check and cross strokes rounded ends and corners.
        p = new Pen(teinte, epaisseur, null, PenLineCap.Round, PenLineJoin.Round, 10.0);
        Plumes[(teinte, epaisseur)] = p;
        return p;
    }

    /// <summary>
    /// The disc is sized and centred from the width. The check is then stroked in the hole brush at
    /// 16 % of the width, so it reads as cut out of the disc.
    /// </summary>
    private static void DrawCheckCircle(DrawingContext ctx, Rect box, IBrush glyph, IBrush hole) {
        var r = box.Width / 2;
        var centre = new Point(box.X + r, box.Y + r);
        ctx.DrawEllipse(glyph, null, centre, r, r);
        var pen = Plume(hole, box.Width * 0.16);
        ctx.DrawLine(pen, P(box, 0.27, 0.52), P(box, 0.43, 0.68));
        ctx.DrawLine(pen, P(box, 0.43, 0.68), P(box, 0.73, 0.33));
    }

    /// <summary>
    /// Same disc as the check, with two diagonals from 33 % to 67 % at a slightly thinner 14 %
    /// stroke.
    /// </summary>
    private static void DrawXmarkCircle(DrawingContext ctx, Rect box, IBrush glyph, IBrush hole) {
        var r = box.Width / 2;
        var centre = new Point(box.X + r, box.Y + r);
        ctx.DrawEllipse(glyph, null, centre, r, r);
        var pen = Plume(hole, box.Width * 0.14);
        ctx.DrawLine(pen, P(box, 0.33, 0.33), P(box, 0.67, 0.67));
        ctx.DrawLine(pen, P(box, 0.67, 0.33), P(box, 0.33, 0.67));
    }

    private static void DrawThumbsUp(DrawingContext ctx, Rect box, IBrush brush) {
        // The cuff rectangle is rebuilt on every call; only the hand outline goes through the
        // shape cache.
        ctx.DrawRectangle(brush, null,
            new RoundedRect(new Rect(P(box, 0.08, 0.44), P(box, 0.30, 0.94)), box.Width * 0.05));
        ctx.DrawGeometry(brush, null, Forme(BadgeSymbol.ThumbsUp, box, TracerPouce));
    }

    /// <summary>
    /// Traces the hand clockwise from its bottom-left edge at x 0.34. It rises to the thumb tip
    /// near the top, drops back to the palm line at y 0.42, and runs down the right side. It closes
    /// along the bottom at y 0.94.
    /// </summary>
    private static Geometry TracerPouce(Rect box) {
        var g = new StreamGeometry();
        using (var sg = g.Open()) {
            sg.BeginFigure(P(box, 0.34, 0.94), true);
            sg.LineTo(P(box, 0.34, 0.46), true);
            sg.CubicBezierTo(P(box, 0.34, 0.43), P(box, 0.36, 0.41), P(box, 0.40, 0.39), true);
            sg.LineTo(P(box, 0.52, 0.33), true);
            sg.CubicBezierTo(P(box, 0.56, 0.31), P(box, 0.58, 0.28), P(box, 0.58, 0.24), true);
            sg.LineTo(P(box, 0.58, 0.12), true);
            sg.CubicBezierTo(P(box, 0.58, 0.04), P(box, 0.68, 0.02), P(box, 0.71, 0.10), true);
            sg.LineTo(P(box, 0.75, 0.30), true);
            sg.CubicBezierTo(P(box, 0.77, 0.36), P(box, 0.75, 0.40), P(box, 0.72, 0.42), true);
            sg.LineTo(P(box, 0.88, 0.42), true);
            sg.CubicBezierTo(P(box, 0.95, 0.42), P(box, 0.98, 0.49), P(box, 0.95, 0.55), true);
            sg.LineTo(P(box, 0.87, 0.86), true);
            sg.CubicBezierTo(P(box, 0.85, 0.91), P(box, 0.81, 0.94), P(box, 0.76, 0.94), true);
            sg.EndFigure(true);
        }
        return g;
    }

    /// Drapeau comme la coche : une hampe et une forme pleine.
    private static void DrawFlag(DrawingContext ctx, Rect box, IBrush brush) {
        // The pole spans x 0.20–0.30 over almost the full height; the cloth starts at its right
        // edge.
        ctx.DrawRectangle(brush, null,
            new RoundedRect(new Rect(P(box, 0.20, 0.06), P(box, 0.30, 0.94)), box.Width * 0.05));
        ctx.DrawGeometry(brush, null, Forme(BadgeSymbol.Flag, box, TracerDrapeau));
    }

    /// <summary>
    /// The cloth runs from x 0.30 to 0.92. Its top and bottom edges are mirrored S-curves, so the
    /// cloth looks like it is waving. At the pole it spans y 0.12 to 0.48.
    /// </summary>
    private static Geometry TracerDrapeau(Rect box) {
        var g = new StreamGeometry();
        using (var sg = g.Open()) {
            sg.BeginFigure(P(box, 0.30, 0.12), true);
            sg.CubicBezierTo(P(box, 0.50, 0.02), P(box, 0.70, 0.26), P(box, 0.92, 0.16), true);
            sg.LineTo(P(box, 0.92, 0.52), true);
            sg.CubicBezierTo(P(box, 0.70, 0.62), P(box, 0.50, 0.38), P(box, 0.30, 0.48), true);
            sg.EndFigure(true);
        }
        return g;
    }
}
