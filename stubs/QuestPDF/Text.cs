// Stand-in for QuestPDF's text, written from the app's calls: styled spans (page, block and span
// styles cascade), word wrapping, letter spacing, per-character font fallback, line clamping with
// an ellipsis and page-number spans, measured and drawn with SkiaSharp.
using System.Text;
using System.Text.RegularExpressions;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF;

/// <summary>A paragraph that splits across pages between lines.</summary>
internal sealed class TextElement : IElement
{
    private static readonly Regex Tokens = new(@"\r?\n| +|[^ \r\n]+");
    private readonly List<TextSpanDescriptor> _spans = new();
    private int _first;
    public TextStyle Default = new();
    public int Clamp = int.MaxValue;
    public string Ellipsis = "";

    /// <summary>Text in one paint; Spacing is the extra advance after each character, in points.</summary>
    private sealed record Piece(string Text, SKPaint Paint, float Spacing, float W, bool Space);

    private sealed class Line
    {
        public readonly List<Piece> Pieces = new();
        public float Ascent, Height;
        public float W => Pieces.Sum(p => p.W);
    }

    public TextSpanDescriptor Add(TextSpanDescriptor span)
    {
        _spans.Add(span);
        return span;
    }

    public Plan Measure(Size s) => Run(s, false);
    public void Draw(Size s) => Run(s, true);

    private Plan Run(Size s, bool draw)
    {
        var lines = Lines(s.Width);
        float y = 0, w = 0;
        var i = _first;
        for (; i < lines.Count && y + lines[i].Height <= s.Height + G.Eps; i++)
        {
            if (draw) DrawLine(lines[i], y);
            (y, w) = (y + lines[i].Height, Math.Max(w, lines[i].W));
        }
        if (i == _first && i < lines.Count) return Plan.Wrap;
        var fit = i < lines.Count ? Fit.Partial : Fit.Full;
        if (draw) _first = fit == Fit.Full ? 0 : i;
        return new(w, y, fit);
    }

    private List<Line> Lines(float width)
    {
        var ctx = Ctx.Cur!;
        var lines = new List<Line>();
        var line = new Line();
        var word = new List<Piece>();
        float x = 0;

        void Break()
        {
            while (line.Pieces.Count > 0 && line.Pieces[^1].Space) line.Pieces.RemoveAt(line.Pieces.Count - 1);
            lines.Add(line);
            (line, x) = (new Line(), 0);
        }

        void Flush()
        {
            var w = word.Sum(p => p.W);
            // A single word wider than the whole line is never split here: it stays on a line of
            // its own and runs past the width, whereas QuestPDF breaks such a word between
            // characters.
            if (word.Count > 0 && x + w > width + G.Eps && line.Pieces.Any(p => !p.Space)) Break();
            line.Pieces.AddRange(word);
            x += w;
            word.Clear();
        }

        foreach (var span in _spans)
        {
            var style = ctx.PageStyle.Over(Default).Over(span.Style);
            foreach (Match m in Tokens.Matches(span.Dynamic?.Invoke(ctx) ?? span.Text ?? ""))
            {
                if (m.Value[^1] == '\n')
                {
                    Flush();
                    Break();
                }
                else if (m.Value[0] == ' ')
                {
                    Flush();
                    if (line.Pieces.Count == 0) continue;
                    var space = Pieces(ctx, m.Value, style, true);
                    line.Pieces.AddRange(space);
                    x += space.Sum(p => p.W);
                }
                else word.AddRange(Pieces(ctx, m.Value, style, false));
            }
        }
        Flush();
        Break();

        if (lines.Count > Clamp)
        {
            lines.RemoveRange(Clamp, lines.Count - Clamp);
            Cut(lines[^1], width);
        }
        else if (Clamp != int.MaxValue && lines[^1].W > width + G.Eps) Cut(lines[^1], width);

        var plain = Paint(ctx, ctx.PageStyle.Over(Default), null);
        foreach (var l in lines)
        {
            var paints = l.Pieces.Count > 0 ? l.Pieces.Select(p => p.Paint) : [plain];
            l.Ascent = paints.Max(p => -p.FontMetrics.Ascent);
            l.Height = l.Ascent + paints.Max(p => p.FontMetrics.Descent);
        }
        return lines;
    }

    /// <summary>Drops characters from the end until the ellipsis fits, then appends it.</summary>
    private void Cut(Line line, float width)
    {
        var last = line.Pieces.LastOrDefault(p => !p.Space);
        if (last is null) return;
        var dots = Make(Ellipsis, last.Paint, last.Spacing, false);
        while (line.Pieces.Count > 0 && (line.W + dots.W > width + G.Eps || line.Pieces[^1].Space))
        {
            var p = line.Pieces[^1];
            line.Pieces.RemoveAt(line.Pieces.Count - 1);
            var text = p.Text[..^(p.Text.Length > 1 && char.IsLowSurrogate(p.Text[^1]) ? 2 : 1)];
            if (text.Length > 0) line.Pieces.Add(Make(text, p.Paint, p.Spacing, p.Space));
        }
        line.Pieces.Add(dots);
    }

    private static void DrawLine(Line line, float y)
    {
        var c = G.C;
        var baseline = y + line.Ascent;
        float x = 0;
        foreach (var p in line.Pieces)
        {
            if (p.Spacing == 0) c.DrawText(p.Text, x, baseline, p.Paint);
            else
            {
                var cx = x;
                foreach (var r in p.Text.EnumerateRunes())
                {
                    var t = r.ToString();
                    c.DrawText(t, cx, baseline, p.Paint);
                    cx += p.Paint.MeasureText(t) + p.Spacing;
                }
            }
            x += p.W;
        }
    }

    private static Piece Make(string text, SKPaint paint, float spacing, bool space) =>
        new(text, paint, spacing, paint.MeasureText(text) + spacing * text.EnumerateRunes().Count(), space);

    /// <summary>Splits the text where the style's font lacks a character and another font has it.</summary>
    private static List<Piece> Pieces(Ctx ctx, string text, TextStyle style, bool space)
    {
        var main = Paint(ctx, style, null);
        var spacing = (style.Spacing ?? 0) * main.TextSize;
        var result = new List<Piece>();
        var run = new StringBuilder();
        var current = main;
        foreach (var r in text.EnumerateRunes())
        {
            var paint = main.Typeface.ContainsGlyph(r.Value) ? main
                : Fallback(ctx, main.Typeface, r.Value) is { } face ? Paint(ctx, style, face) : main;
            if (paint != current && run.Length > 0)
            {
                result.Add(Make(run.ToString(), current, spacing, space));
                run.Clear();
            }
            current = paint;
            run.Append(r.ToString());
        }
        if (run.Length > 0) result.Add(Make(run.ToString(), current, spacing, space));
        return result;
    }

    private static SKTypeface? Fallback(Ctx ctx, SKTypeface face, int rune)
    {
        var key = (face.FamilyName, face.FontWeight, rune);
        if (!ctx.Fallbacks.TryGetValue(key, out var found))
            ctx.Fallbacks[key] = found = SKFontManager.Default.MatchCharacter(face.FamilyName, face.FontStyle, null, rune);
        return found;
    }

    private static SKPaint Paint(Ctx ctx, TextStyle s, SKTypeface? face)
    {
        var key = (s, face?.FamilyName);
        if (ctx.Paints.TryGetValue(key, out var paint)) return paint;
        var fontStyle = new SKFontStyle(s.Weight ?? 400, (int)SKFontStyleWidth.Normal, SKFontStyleSlant.Upright);
        if (face is null)
        {
            face = SKTypeface.FromFamilyName(s.Family, fontStyle);
            // Consolas is the one monospace family asked for; where it is missing, the system's monospace.
            if (s.Family == "Consolas" && face.FamilyName != s.Family)
                face = SKTypeface.FromFamilyName("monospace", fontStyle);
        }
        return ctx.Paints[key] = new SKPaint
        {
            Typeface = face, TextSize = s.Size ?? 12, Color = s.Colour ?? SKColors.Black,
            IsAntialias = true, SubpixelText = true,
        };
    }
}
