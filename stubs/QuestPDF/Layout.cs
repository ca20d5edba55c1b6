// Stand-in for QuestPDF's layout engine, written from the app's calls: each element measures
// itself in the space offered (fits entirely, fits in part, or not at all) and draws onto the
// current SkiaSharp canvas. Elements that span pages keep their progress and reset once done.
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SkiaSharp;
using Svg.Skia;

namespace QuestPDF;

internal enum Fit { Full, Partial, Wrap }

internal readonly record struct Plan(float W, float H, Fit Fit)
{
    public static readonly Plan Empty = new(0, 0, Fit.Full);
    public static readonly Plan Wrap = new(0, 0, Fit.Wrap);
}

internal interface IElement
{
    Plan Measure(Size space);
    void Draw(Size space);
}

internal sealed class Ctx
{
    [ThreadStatic] public static Ctx? Cur;
    public SKCanvas Canvas = null!;
    public bool IsPdf, ForceSplit;
    public int Page, Total;
    public readonly Dictionary<string, int> Sections = new();
    public Dictionary<string, int> Known = new();
    public TextStyle PageStyle = new();
    public readonly Dictionary<(TextStyle, string?), SKPaint> Paints = new();
    public readonly Dictionary<(string, int, int), SKTypeface?> Fallbacks = new();
}

internal static class G
{
    public const float Eps = 0.01f;
    public static SKCanvas C => Ctx.Cur!.Canvas;

    public static void At(IElement e, float x, float y, Size s)
    {
        C.Save();
        C.Translate(x, y);
        e.Draw(s);
        C.Restore();
    }
}

internal class Slot : IElement, IContainer
{
    public IElement? Child;
    public virtual Plan Measure(Size s) => Child?.Measure(s) ?? Plan.Empty;
    public virtual void Draw(Size s) => Child?.Draw(s);
}

internal sealed class PaddingBox(float left, float top, float right, float bottom) : Slot
{
    private Size Inner(Size s) => new(s.Width - left - right, s.Height - top - bottom);

    public override Plan Measure(Size s)
    {
        var i = Inner(s);
        if (i.Width < -G.Eps || i.Height < -G.Eps) return Plan.Wrap;
        var p = base.Measure(i);
        return p.Fit == Fit.Wrap ? p : p with { W = p.W + left + right, H = p.H + top + bottom };
    }

    public override void Draw(Size s)
    {
        if (Child is not null) G.At(Child, left, top, Inner(s));
    }
}

internal sealed class SizeBox : Slot
{
    public float? W, H;
    private Size Inner(Size s) => new(Math.Min(s.Width, W ?? s.Width), Math.Min(s.Height, H ?? s.Height));

    public override Plan Measure(Size s)
    {
        if (W > s.Width + G.Eps || H > s.Height + G.Eps) return Plan.Wrap;
        var p = base.Measure(Inner(s));
        return p.Fit == Fit.Wrap ? p : p with { W = W ?? p.W, H = H ?? p.H };
    }

    public override void Draw(Size s) => base.Draw(Inner(s));
}

/// <summary>Places the child at its measured size on the aligned axes; a null axis is left full.
/// Content that takes no space (a bare shape such as a styled dot) keeps the whole space.</summary>
internal sealed class AlignBox(float? x, float? y) : Slot
{
    public override void Draw(Size s)
    {
        var p = Measure(s);
        if (p.Fit == Fit.Wrap || Child is null) return;
        var size = p is { W: 0, H: 0 } ? s : new Size(x is null ? s.Width : p.W, y is null ? s.Height : p.H);
        G.At(Child, (s.Width - size.Width) * (x ?? 0), (s.Height - size.Height) * (y ?? 0), size);
    }
}

/// <summary>Background, border and corner radius of one box; the radius also clips the content.</summary>
internal sealed class StyledBox : Slot
{
    public SKColor? Fill, Stroke;
    public float Radius, StrokeWidth;

    public override void Draw(Size s)
    {
        var c = G.C;
        var box = new SKRoundRect(new SKRect(0, 0, s.Width, s.Height), Radius);
        using var paint = new SKPaint { IsAntialias = true };
        if (Fill is { } fill)
        {
            paint.Color = fill;
            c.DrawRoundRect(box, paint);
        }
        c.Save();
        if (Radius > 0) c.ClipRoundRect(box, antialias: true);
        base.Draw(s);
        c.Restore();
        if (Stroke is { } stroke)
        {
            var h = StrokeWidth / 2;
            (paint.Color, paint.Style, paint.StrokeWidth) = (stroke, SKPaintStyle.Stroke, StrokeWidth);
            c.DrawRoundRect(new SKRoundRect(new SKRect(h, h, s.Width - h, s.Height - h), Math.Max(0, Radius - h)), paint);
        }
    }
}

internal sealed class ExtendBox : Slot
{
    public override Plan Measure(Size s)
    {
        var p = base.Measure(s);
        return p.Fit == Fit.Wrap ? p : p with { W = s.Width, H = s.Height };
    }
}

/// <summary>Moves its content to the next page rather than split it, unless it is already at
/// the top of a page (the page driver then sets ForceSplit).</summary>
internal sealed class ShowEntireBox : Slot
{
    public override Plan Measure(Size s)
    {
        var p = base.Measure(s);
        return p.Fit == Fit.Partial && !Ctx.Cur!.ForceSplit ? Plan.Wrap : p;
    }
}

internal sealed class SectionBox(string name) : Slot
{
    public override void Draw(Size s)
    {
        var ctx = Ctx.Cur!;
        if (ctx.Sections.TryAdd(name, ctx.Page) && ctx.IsPdf)
            ctx.Canvas.DrawNamedDestinationAnnotation(new SKPoint(0, 0), name);
        base.Draw(s);
    }
}

internal sealed class LinkBox(string name) : Slot
{
    public override void Draw(Size s)
    {
        if (Ctx.Cur!.IsPdf) G.C.DrawLinkDestinationAnnotation(SKRect.Create(0, 0, s.Width, s.Height), name);
        base.Draw(s);
    }
}

/// <summary>Ends the page the first time it is laid out, then takes no space.</summary>
internal sealed class PageBreakElement : IElement
{
    private bool _broken;
    public Plan Measure(Size s) => _broken ? Plan.Empty : new(0, 0, Fit.Partial);
    public void Draw(Size s) => _broken = !_broken;
}

internal sealed class LineElement(bool vertical, float thickness) : IElement
{
    public SKColor Colour = SKColors.Black;

    public Plan Measure(Size s) => vertical
        ? thickness > s.Width + G.Eps ? Plan.Wrap : new(thickness, 0, Fit.Full)
        : thickness > s.Height + G.Eps ? Plan.Wrap : new(0, thickness, Fit.Full);

    public void Draw(Size s)
    {
        using var paint = new SKPaint { Color = Colour, IsAntialias = true };
        G.C.DrawRect(0, 0, vertical ? thickness : s.Width, vertical ? s.Height : thickness, paint);
    }
}

/// <summary>The largest size of the image's aspect ratio that fits the space.</summary>
internal sealed class ImageElement(SKImage image) : IElement
{
    public Plan Measure(Size s)
    {
        var k = Math.Max(0, Math.Min(s.Width / image.Width, s.Height / image.Height));
        return new(image.Width * k, image.Height * k, Fit.Full);
    }

    public void Draw(Size s)
    {
        var p = Measure(s);
        using var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
        G.C.DrawImage(image, SKRect.Create(0, 0, p.W, p.H), paint);
    }
}

/// <summary>Layers drawn in order over the same area; the primary layer alone sets the size.</summary>
internal sealed class LayersElement : IElement
{
    private readonly List<(Slot Slot, bool Primary)> _layers = new();

    public Slot Add(bool primary)
    {
        var slot = new Slot();
        _layers.Add((slot, primary));
        return slot;
    }

    public Plan Measure(Size s) => _layers.FirstOrDefault(l => l.Primary).Slot?.Measure(s) ?? Plan.Empty;

    public void Draw(Size s)
    {
        foreach (var (slot, _) in _layers) G.At(slot, 0, 0, s);
    }
}

/// <summary>SVG built for the size it is given, scaled to fit it and centred.</summary>
internal sealed class SvgElement(Func<Size, string> svg) : IElement
{
    public Plan Measure(Size s) => Plan.Empty;

    public void Draw(Size s)
    {
        if (s.Width <= 0 || s.Height <= 0) return;
        using var doc = new SKSvg();
        if (doc.FromSvg(svg(s)) is not { } picture) return;
        var r = picture.CullRect;
        if (r.Width <= 0 || r.Height <= 0) return;
        var k = Math.Min(s.Width / r.Width, s.Height / r.Height);
        var c = G.C;
        c.Save();
        c.Translate((s.Width - r.Width * k) / 2, (s.Height - r.Height * k) / 2);
        c.Scale(k);
        c.Translate(-r.Left, -r.Top);
        c.DrawPicture(picture);
        c.Restore();
    }
}

/// <summary>Items stacked top to bottom; splits between items, or inside the item that fits in part.</summary>
internal sealed class ColumnElement : IElement
{
    private readonly List<Slot> _items = new();
    private int _next;
    public float Gap;

    public Slot Add()
    {
        var s = new Slot();
        _items.Add(s);
        return s;
    }

    public Plan Measure(Size s) => Run(s, false);
    public void Draw(Size s) => Run(s, true);

    private Plan Run(Size s, bool draw)
    {
        float y = 0, w = 0;
        var start = _next;
        for (var i = start; i < _items.Count; i++)
        {
            var gap = i > start ? Gap : 0;
            var p = _items[i].Measure(new(s.Width, s.Height - y - gap));
            if (p.Fit == Fit.Wrap) return i == start ? p : new(w, y, Fit.Partial);
            y += gap;
            if (draw) G.At(_items[i], 0, y, new(s.Width, p.H));
            (y, w) = (y + p.H, Math.Max(w, p.W));
            if (p.Fit == Fit.Partial) return new(w, y, Fit.Partial);
            if (draw) _next = i + 1;
        }
        if (draw) _next = 0;
        return new(w, y, Fit.Full);
    }
}

/// <summary>Items side by side, all stretched to the row's height. Constant items keep their width,
/// auto items take their content's, relative items share what is left. Items split across pages
/// together; an item finished on an earlier page is left empty.</summary>
internal sealed class RowElement : IElement
{
    public const int Constant = 0, Relative = 1, Auto = 2;
    private readonly List<(int Kind, float Value, Slot Slot)> _items = new();
    private bool[]? _done;
    public float Gap;

    public Slot Add(int kind, float value)
    {
        var s = new Slot();
        _items.Add((kind, value, s));
        return s;
    }

    public Plan Measure(Size s) => Run(s, false);
    public void Draw(Size s) => Run(s, true);

    private Plan Run(Size s, bool draw)
    {
        var n = _items.Count;
        var widths = new float[n];
        float used = Gap * Math.Max(0, n - 1), shares = 0;
        for (var i = 0; i < n; i++)
        {
            var (kind, value, slot) = _items[i];
            widths[i] = kind == Constant ? value : kind == Auto ? slot.Measure(s).W : 0;
            used += widths[i];
            if (kind == Relative) shares += value;
        }
        for (var i = 0; i < n; i++)
            if (_items[i].Kind == Relative) widths[i] = Math.Max(0, s.Width - used) * _items[i].Value / shares;

        var plans = new Plan[n];
        var fit = Fit.Full;
        float h = 0;
        for (var i = 0; i < n; i++)
        {
            plans[i] = _done?[i] == true ? Plan.Empty : _items[i].Slot.Measure(new(widths[i], s.Height));
            if (plans[i].Fit == Fit.Wrap) return Plan.Wrap;
            if (plans[i].Fit == Fit.Partial) fit = Fit.Partial;
            h = Math.Max(h, plans[i].H);
        }
        if (draw)
        {
            _done ??= new bool[n];
            float x = 0;
            for (var i = 0; i < n; i++)
            {
                if (!_done[i]) G.At(_items[i].Slot, x, 0, new(widths[i], h));
                _done[i] = plans[i].Fit == Fit.Full;
                x += widths[i] + Gap;
            }
            if (fit == Fit.Full) _done = null;
        }
        return new(widths.Sum() + Gap * Math.Max(0, n - 1), h, fit);
    }
}

internal sealed class DocumentContainer : IDocumentContainer
{
    public readonly List<PageDescriptor> Pages = new();

    public void Page(Action<PageDescriptor> page)
    {
        var d = new PageDescriptor();
        page(d);
        Pages.Add(d);
    }
}

internal static class Renderer
{
    /// <summary>Composes the document afresh and lays out every page, drawing into the PDF when
    /// one is given (otherwise onto a canvas that draws nothing).</summary>
    public static Ctx Run(IDocument document, SKDocument? pdf, Dictionary<string, int> known, int total)
    {
        var container = new DocumentContainer();
        document.Compose(container);
        var ctx = Ctx.Cur = new Ctx { IsPdf = pdf is not null, Known = known, Total = total };
        try
        {
            foreach (var page in container.Pages) RunPages(ctx, page, pdf);
            return ctx;
        }
        finally
        {
            foreach (var p in ctx.Paints.Values) p.Dispose();
            Ctx.Cur = null;
        }
    }

    private static void RunPages(Ctx ctx, PageDescriptor page, SKDocument? pdf)
    {
        ctx.PageStyle = page.Style;
        var (w, h, m) = (page.PageSize.W, page.PageSize.H, page.PageMargin);
        var inner = new Size(w - 2 * m, h - 2 * m);
        Plan content;
        do
        {
            if (++ctx.Page > 10_000) throw new InvalidOperationException("The content never ends.");
            var canvas = ctx.Canvas = pdf?.BeginPage(w, h) ?? new SKNoDrawCanvas((int)w, (int)h);
            if (page.Colour is { } bg) canvas.DrawColor(bg);
            var header = page.HeaderSlot.Measure(inner);
            var footer = page.FooterSlot.Measure(inner);
            G.At(page.HeaderSlot, m, m, new(inner.Width, header.H));
            G.At(page.FooterSlot, m, h - m - footer.H, new(inner.Width, footer.H));
            var area = new Size(inner.Width, inner.Height - header.H - footer.H);
            content = page.ContentSlot.Measure(area);
            if (content.Fit == Fit.Wrap)
            {
                ctx.ForceSplit = true;
                content = page.ContentSlot.Measure(area);
                if (content.Fit == Fit.Wrap)
                    throw new InvalidOperationException($"Content does not fit on an empty page (page {ctx.Page}).");
            }
            G.At(page.ContentSlot, m, m + header.H, area);
            ctx.ForceSplit = false;
            if (pdf is null) canvas.Dispose();
            else pdf.EndPage();
        } while (content.Fit != Fit.Full);
    }
}
