/*
 * Draws a chess position for the PDF report as three stacked layers: an SVG with the squares, the
 * last-move highlight and the border; a grid of piece images placed from the FEN; and an SVG with
 * the advised-move arrow. Both SVGs are built by BoardDiagramSvg from the same size and
 * orientation, so they line up with the piece grid. Its Hex, Opacity and N helpers turn #AARRGGBB
 * colours and numbers into SVG attributes. EvalSparklineSvg reuses those helpers to plot 0–100 win
 * chances as a filled curve with dots on critical plies.
 */
using System.Globalization;
using System.Text;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace Dallenex.Windows.Services.PdfReport;

/// <summary>
/// Diagramme d'une position pour le rapport : cases et surbrillance du dernier coup sous les
/// pièces, flèche du coup conseillé par-dessus.
/// </summary>
internal static class BoardDiagram
{
    public static void Compose(IContainer container, string fen, float size, bool flipped,
        (string From, string To)? lastMove, (string From, string To)? arrow, string pieceStyleId)
    {
        // With OpeningSize 180, each square is 22.5 points.
        var square = size / 8f;
        var board = Squares(fen);
        container.Width(size).Height(size).Layers(layers =>
        {
            layers.PrimaryLayer().Svg(_ => BoardDiagramSvg.Board(size, flipped, lastMove, arrow, BoardLayer.BelowPieces));
            layers.Layer().Column(ranks =>
            {
                for (var row = 0; row < 8; row++)
                {
                    // The row is copied so each row lambda keeps its own value rather than sharing
                    // the loop variable.
                    var r = row;
                    ranks.Item().Height(square).Row(files =>
                    {
                        for (var col = 0; col < 8; col++)
                        {
                            var cell = files.ConstantItem(square);
                            // Flipping reverses both indices, so the top-left cell shows
                            // board[7,7], which is h1.
                            var piece = board[flipped ? 7 - r : r, flipped ? 7 - col : col];
                            // Empty squares keep the array's default '\0'. A piece with no sprite
                            // is left blank.
                            if (piece != '\0' && PieceSprites.Shared(pieceStyleId, piece) is { } image)
                                cell.Image(image);
                        }
                    });
                }
            });
            layers.Layer().Svg(_ => BoardDiagramSvg.Board(size, flipped, lastMove, arrow, BoardLayer.AbovePieces));
        });
    }

    /// <summary>Pieces by [row from rank 8, file from a], from the FEN's placement field.</summary>
    private static char[,] Squares(string fen)
    {
        var board = new char[8, 8];
        // Only the placement field is read. Extra ranks are ignored, and missing ranks stay empty.
        var ranks = fen.Split(' ')[0].Split('/');
        for (var r = 0; r < 8 && r < ranks.Length; r++)
        {
            var f = 0;
            foreach (var c in ranks[r])
            {
                // A digit skips that many files: "3p4" puts the pawn on file index 3 (d). Letters
                // past the eighth file are dropped.
                if (char.IsDigit(c)) f += c - '0';
                else if (f < 8) board[r, f++] = c;
            }
        }
        return board;
    }
}

/// <summary>SVG du plateau du rapport, et ses petits outils de mise en forme.</summary>
internal static class BoardDiagramSvg
{
    public const float OpeningSize = 180;
    public const float CriticalSize = 220;

    /// <summary>#AARRGGBB (or #RRGGBB) as the #RRGGBB an SVG fill takes; the alpha goes to Opacity.</summary>
    public static string Hex(string argb)
    {
        var h = argb.TrimStart('#');
        // "#80FF0000" gives "#FF0000". A six-digit colour is returned as it is.
        return "#" + (h.Length == 8 ? h[2..] : h);
    }

    public static string Opacity(string argb)
    {
        var h = argb.TrimStart('#');
        // An alpha of "80" is 128, and 128/255 ≈ 0.502 gives "0.5". Colours without alpha are
        // fully opaque.
        return h.Length == 8 ? N(int.Parse(h[..2], NumberStyles.HexNumber) / 255.0) : "1";
    }

    /// <summary>
    /// Invariant culture with "0.##" gives a dot and at most two decimals: 22.5 → "22.5", 1/3 →
    /// "0.33".
    /// </summary>
    public static string N(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    public static string Board(float size, bool flipped, (string From, string To)? lastMove,
        (string From, string To)? arrow, BoardLayer layer)
    {
        var sq = size / 8.0;
        var sb = new StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' width='{N(size)}' height='{N(size)}' viewBox='0 0 {N(size)} {N(size)}'>");
        if (layer == BoardLayer.BelowPieces)
        {
            for (var r = 0; r < 8; r++)
                for (var f = 0; f < 8; f++)
                    Rect(sb, f * sq, r * sq, sq, (r + f) % 2 == 0 ? ReportPalette.SquareLight : ReportPalette.SquareDark);
            if (lastMove is { } m)
                foreach (var s in new[] { m.From, m.To })
                    if (Centre(s, flipped, sq) is { } c)
                        Rect(sb, c.X - sq / 2, c.Y - sq / 2, sq, ReportPalette.LastMoveHighlight);
            // The border is inset by half its stroke width, so the 0.5 line stays inside the
            // viewBox.
            sb.Append($"<rect x='0.25' y='0.25' width='{N(size - 0.5)}' height='{N(size - 0.5)}' fill='none' ")
              .Append($"stroke='{Hex(ReportPalette.BoardBorder)}' stroke-width='0.5'/>");
        }
        else if (arrow is { } a && Centre(a.From, flipped, sq) is { } from && Centre(a.To, flipped, sq) is { } to)
        {
            // The shadow is offset by one point and written first, so it sits under the arrow.
            Arrow(sb, from.X + 1, from.Y + 1, to.X + 1, to.Y + 1, sq, ReportPalette.ArrowShadow);
            Arrow(sb, from.X, from.Y, to.X, to.Y, sq, ReportPalette.BestMove);
        }
        return sb.Append("</svg>").ToString();
    }

    private static void Rect(StringBuilder sb, double x, double y, double side, string argb) =>
        sb.Append($"<rect x='{N(x)}' y='{N(y)}' width='{N(side)}' height='{N(side)}' fill='{Hex(argb)}' fill-opacity='{Opacity(argb)}'/>");

    /// <summary>Flèche de la case de départ à la case d'arrivée, tête pleine.</summary>
    private static void Arrow(StringBuilder sb, double x1, double y1, double x2, double y2, double sq, string argb)
    {
        var length = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
        // An arrow shorter than a point, such as from a square to itself, draws nothing, which
        // also avoids dividing by zero.
        if (length < 1) return;
        double ux = (x2 - x1) / length, uy = (y2 - y1) / length;
        double head = sq * 0.45, half = sq * 0.25;
        // The shaft stops at the base of the head, 0.45 of a square back. The head's base spans
        // 0.25 of a square each side along the perpendicular (−uy, ux).
        double bx = x2 - ux * head, by = y2 - uy * head;
        var colour = $"fill='{Hex(argb)}' fill-opacity='{Opacity(argb)}'";
        sb.Append($"<line x1='{N(x1)}' y1='{N(y1)}' x2='{N(bx)}' y2='{N(by)}' stroke='{Hex(argb)}' ")
          .Append($"stroke-opacity='{Opacity(argb)}' stroke-width='{N(sq * 0.16)}' stroke-linecap='round'/>");
        sb.Append($"<polygon points='{N(x2)},{N(y2)} {N(bx - uy * half)},{N(by + ux * half)} {N(bx + uy * half)},{N(by - ux * half)}' {colour}/>");
    }

    /// <summary>Centre of a square such as "e4" on the drawn board, null for anything else.</summary>
    private static (double X, double Y)? Centre(string square, bool flipped, double sq)
    {
        if (square is not { Length: 2 } || square[0] is < 'a' or > 'h' || square[1] is < '1' or > '8') return null;
        int file = square[0] - 'a', rank = square[1] - '1';
        var col = flipped ? 7 - file : file;
        // Unflipped, rank 1 is the bottom row. With sq 22.5, e4 is col 4, row 4, so its centre is
        // (101.25, 101.25).
        var row = flipped ? rank : 7 - rank;
        return ((col + 0.5) * sq, (row + 0.5) * sq);
    }
}

/// <summary>Courbe d'évaluation du rapport (chances de gain de 0 à 100, 50 = égalité), plis critiques marqués.</summary>
internal static class EvalSparklineSvg
{
    public static string Render(float width, float height, IReadOnlyList<double> evals, IReadOnlyList<int> criticalPlies)
    {
        string N(double v) => BoardDiagramSvg.N(v);
        string Hex(string c) => BoardDiagramSvg.Hex(c);
        string Op(string c) => BoardDiagramSvg.Opacity(c);
        var sb = new StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' width='{N(width)}' height='{N(height)}' viewBox='0 0 {N(width)} {N(height)}'>");
        sb.Append($"<rect width='{N(width)}' height='{N(height)}' rx='6' fill='{Hex(ReportPalette.SparklineBackground)}' fill-opacity='{Op(ReportPalette.SparklineBackground)}'/>");
        sb.Append($"<line x1='0' y1='{N(height / 2)}' x2='{N(width)}' y2='{N(height / 2)}' stroke='{Hex(ReportPalette.SparklineMedian)}' ")
          .Append($"stroke-opacity='{Op(ReportPalette.SparklineMedian)}' stroke-width='0.5' stroke-dasharray='3 3'/>");
        // With fewer than two values, only the background and the dashed median are drawn.
        if (evals.Count > 1)
        {
            // The first value sits at x 0 and the last at the full width.
            double X(int i) => i * width / (evals.Count - 1.0);
            // The scale is inverted and clamped: 100 is at the top, 0 at the bottom, and 50 on the
            // dashed median.
            double Y(double v) => height - Math.Clamp(v, 0, 100) / 100.0 * height;
            var line = new StringBuilder();
            for (var i = 0; i < evals.Count; i++) line.Append($"{N(X(i))},{N(Y(evals[i]))} ");
            var points = line.ToString().Trim();
            // The polygon closes the curve down to both bottom corners, which fills the area under
            // it.
            sb.Append($"<polygon points='0,{N(height)} {points} {N(width)},{N(height)}' fill='{Hex(ReportPalette.SparklineArea)}' fill-opacity='{Op(ReportPalette.SparklineArea)}'/>");
            sb.Append($"<polyline points='{points}' fill='none' stroke='{Hex(ReportPalette.Gold)}' stroke-width='1.2'/>");
            // Plies outside the list of values are ignored.
            foreach (var ply in criticalPlies)
                if (ply >= 0 && ply < evals.Count)
                    sb.Append($"<circle cx='{N(X(ply))}' cy='{N(Y(evals[ply]))}' r='2.5' fill='{Hex(ReportPalette.PlayedMove)}'/>");
        }
        return sb.Append("</svg>").ToString();
    }
}
