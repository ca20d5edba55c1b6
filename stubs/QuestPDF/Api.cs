// Stand-in for the QuestPDF library, written from the app's calls: only the public types and
// members that src/Services/PdfReport uses. Layout and drawing are in Layout.cs and Text.cs.
using SkiaSharp;

namespace QuestPDF
{
    using QuestPDF.Infrastructure;

    public static class Settings
    {
        /// <summary>
        /// Never read in this stub; the real QuestPDF refuses to generate a document while no
        /// license has been set.
        /// </summary>
        public static LicenseType? License { get; set; }
        public static bool EnableDebugging { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Professional }

    public enum Unit { Point }

    public readonly struct Color
    {
        internal readonly SKColor Sk;
        private Color(SKColor c) => Sk = c;

        /// <summary>#AARRGGBB or #RRGGBB, the '#' optional.</summary>
        public static Color FromHex(string hex) => new(SKColor.Parse(hex));
    }

    public sealed class Image
    {
        internal readonly SKImage Sk;
        private Image(SKImage i) => Sk = i;

        public static Image FromBinaryData(byte[] data) =>
            new(SKImage.FromEncodedData(data) ?? throw new ArgumentException("Unsupported image data."));
    }

    public readonly record struct Size(float Width, float Height);

    public sealed class PageSize
    {
        internal readonly float W, H;
        internal PageSize(float w, float h) => (W, H) = (w, h);
    }

    public interface IContainer { }

    public interface IDocumentContainer
    {
        void Page(Action<Fluent.PageDescriptor> page);
    }

    public interface IDocument
    {
        DocumentMetadata GetMetadata();
        DocumentSettings GetSettings();
        void Compose(IDocumentContainer container);
    }

    public sealed class DocumentMetadata
    {
        public string? Title { get; set; }
        public string? Author { get; set; }
        public string? Subject { get; set; }
        public string? Creator { get; set; }
    }

    /// <summary>
    /// Has no options in this stub, unlike the library's class, and GeneratePdf never calls
    /// GetSettings, so whatever a document returns from it has no effect.
    /// </summary>
    public sealed class DocumentSettings
    {
        public static DocumentSettings Default => new();
    }

    /// <summary>Unset fields inherit from the enclosing style (page, then text block).</summary>
    public sealed record TextStyle
    {
        internal string? Family { get; init; }
        internal float? Size { get; init; }
        internal SKColor? Colour { get; init; }
        internal int? Weight { get; init; }
        internal float? Spacing { get; init; }

        public TextStyle FontFamily(string family) => this with { Family = family };
        public TextStyle FontSize(float size) => this with { Size = size };
        public TextStyle FontColor(Color color) => this with { Colour = color.Sk };
        public TextStyle Medium() => this with { Weight = 500 };

        internal TextStyle Over(TextStyle o) => new()
        {
            Family = o.Family ?? Family, Size = o.Size ?? Size, Colour = o.Colour ?? Colour,
            Weight = o.Weight ?? Weight, Spacing = o.Spacing ?? Spacing,
        };
    }
}

namespace QuestPDF.Helpers
{
    using QuestPDF.Infrastructure;

    public static class PageSizes
    {
        public static PageSize A4 => new(595.4f, 842f);
    }
}

namespace QuestPDF.Fluent
{
    using QuestPDF.Infrastructure;

    public sealed class PageDescriptor
    {
        internal PageSize PageSize = Helpers.PageSizes.A4;
        internal float PageMargin;
        internal SKColor? Colour;
        internal TextStyle Style = new();
        internal readonly Slot HeaderSlot = new(), ContentSlot = new(), FooterSlot = new();

        public void Size(PageSize size) => PageSize = size;
        public void Margin(float value) => PageMargin = value;
        public void PageColor(Color color) => Colour = color.Sk;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style(Style);
        public IContainer Header() => HeaderSlot;
        public IContainer Content() => ContentSlot;
        public IContainer Footer() => FooterSlot;
    }

    public class TextSpanDescriptor
    {
        internal string? Text;
        internal Func<Ctx, string>? Dynamic;
        internal TextStyle Style = new();
    }

    public sealed class TextBlockDescriptor : TextSpanDescriptor
    {
        private readonly TextElement _block;
        internal TextBlockDescriptor(TextElement block) => _block = block;

        public TextBlockDescriptor ClampLines(int lines, string ellipsis)
        {
            (_block.Clamp, _block.Ellipsis) = (lines, ellipsis);
            return this;
        }
    }

    public sealed class TextDescriptor
    {
        private readonly TextElement _block;
        internal TextDescriptor(TextElement block) => _block = block;

        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => _block.Default = style(_block.Default);
        public TextSpanDescriptor Span(string text) => _block.Add(new TextSpanDescriptor { Text = text });
        public TextSpanDescriptor CurrentPageNumber() => Dyn(c => c.Page.ToString());
        public TextSpanDescriptor TotalPages() => Dyn(c => c.Total.ToString());
        public TextSpanDescriptor BeginPageNumberOfSection(string name) =>
            Dyn(c => c.Known.TryGetValue(name, out var p) ? p.ToString() : "00");

        private TextSpanDescriptor Dyn(Func<Ctx, string> f) => _block.Add(new TextSpanDescriptor { Dynamic = f });
    }

    public static class TextSpanExtensions
    {
        private static T With<T>(T d, Func<TextStyle, TextStyle> f) where T : TextSpanDescriptor
        {
            d.Style = f(d.Style);
            return d;
        }

        public static T FontSize<T>(this T d, float size) where T : TextSpanDescriptor => With(d, s => s.FontSize(size));
        public static T FontColor<T>(this T d, Color color) where T : TextSpanDescriptor => With(d, s => s.FontColor(color));
        public static T FontFamily<T>(this T d, string family) where T : TextSpanDescriptor => With(d, s => s.FontFamily(family));
        public static T Medium<T>(this T d) where T : TextSpanDescriptor => With(d, s => s.Medium());
        public static T SemiBold<T>(this T d) where T : TextSpanDescriptor => With(d, s => s with { Weight = 600 });
        public static T Bold<T>(this T d) where T : TextSpanDescriptor => With(d, s => s with { Weight = 700 });

        /// <summary>Extra advance after each character, in em.</summary>
        public static T LetterSpacing<T>(this T d, float em) where T : TextSpanDescriptor => With(d, s => s with { Spacing = em });

        /// <summary>Accepted and not applied: SkiaSharp 2.88 draws without OpenType features, and the
        /// fallback fonts here already have tabular digits ("tnum", the only feature asked for).</summary>
        public static T EnableFontFeature<T>(this T d, string feature) where T : TextSpanDescriptor => d;
    }

    public sealed class ColumnDescriptor
    {
        internal readonly ColumnElement Element = new();
        public void Spacing(float value) => Element.Gap = value;
        public IContainer Item() => Element.Add();
    }

    public sealed class RowDescriptor
    {
        internal readonly RowElement Element = new();
        public void Spacing(float value) => Element.Gap = value;
        public IContainer ConstantItem(float width, Unit unit = Unit.Point) => Element.Add(RowElement.Constant, width);
        public IContainer RelativeItem() => Element.Add(RowElement.Relative, 1);
        public IContainer AutoItem() => Element.Add(RowElement.Auto, 0);
    }

    public sealed class LineDescriptor
    {
        private readonly LineElement _line;
        internal LineDescriptor(LineElement line) => _line = line;
        public void LineColor(Color color) => _line.Colour = color.Sk;
    }

    /// <summary>The image always fits the area, keeping its aspect ratio (the only mode used).</summary>
    public sealed class LayersDescriptor
    {
        private readonly LayersElement _layers;
        internal LayersDescriptor(LayersElement layers) => _layers = layers;
        public IContainer Layer() => _layers.Add(false);
        public IContainer PrimaryLayer() => _layers.Add(true);
    }

    public sealed class ImageDescriptor
    {
        internal ImageDescriptor() { }
        public void FitArea() { }
    }

    public static class ContainerExtensions
    {
        private static T Set<T>(IContainer c, T e) where T : IElement
        {
            var slot = (Slot)c;
            if (slot.Child is not null) throw new InvalidOperationException("A container holds a single child.");
            slot.Child = e;
            return e;
        }

        private static StyledBox Styled(IContainer c) => c is StyledBox { Child: null } b ? b : Set(c, new StyledBox());
        private static SizeBox Sized(IContainer c) => c is SizeBox { Child: null } b ? b : Set(c, new SizeBox());

        public static void Column(this IContainer c, Action<ColumnDescriptor> compose)
        {
            var d = new ColumnDescriptor();
            Set(c, d.Element);
            compose(d);
        }

        public static void Row(this IContainer c, Action<RowDescriptor> compose)
        {
            var d = new RowDescriptor();
            Set(c, d.Element);
            compose(d);
        }

        public static void Element(this IContainer c, Action<IContainer> compose) => compose(c);

        public static TextBlockDescriptor Text(this IContainer c, string text)
        {
            var block = Set(c, new TextElement());
            var d = new TextBlockDescriptor(block) { Text = text };
            block.Add(d);
            return d;
        }

        public static void Text(this IContainer c, Action<TextDescriptor> compose) =>
            compose(new TextDescriptor(Set(c, new TextElement())));

        public static IContainer AlignMiddle(this IContainer c) => Set(c, new AlignBox(null, 0.5f));
        public static IContainer AlignCenter(this IContainer c) => Set(c, new AlignBox(0.5f, null));
        public static IContainer AlignRight(this IContainer c) => Set(c, new AlignBox(1, null));

        public static IContainer Width(this IContainer c, float value)
        {
            var b = Sized(c);
            b.W = value;
            return b;
        }

        public static IContainer Height(this IContainer c, float value, Unit unit = Unit.Point)
        {
            var b = Sized(c);
            b.H = value;
            return b;
        }

        public static IContainer Background(this IContainer c, Color color)
        {
            var b = Styled(c);
            b.Fill = color.Sk;
            return b;
        }

        public static IContainer CornerRadius(this IContainer c, float radius)
        {
            var b = Styled(c);
            b.Radius = radius;
            return b;
        }

        public static IContainer Border(this IContainer c, float width, Color color)
        {
            var b = Styled(c);
            (b.Stroke, b.StrokeWidth) = (color.Sk, width);
            return b;
        }

        public static IContainer PaddingVertical(this IContainer c, float v) => Set(c, new PaddingBox(0, v, 0, v));
        public static IContainer PaddingHorizontal(this IContainer c, float v) => Set(c, new PaddingBox(v, 0, v, 0));
        public static IContainer PaddingTop(this IContainer c, float v) => Set(c, new PaddingBox(0, v, 0, 0));

        public static LineDescriptor LineHorizontal(this IContainer c, float thickness) =>
            new(Set(c, new LineElement(false, thickness)));

        public static LineDescriptor LineVertical(this IContainer c, float thickness) =>
            new(Set(c, new LineElement(true, thickness)));

        public static ImageDescriptor Image(this IContainer c, byte[] data)
        {
            Set(c, new ImageElement(Infrastructure.Image.FromBinaryData(data).Sk));
            return new ImageDescriptor();
        }

        public static void Image(this IContainer c, Image image) => Set(c, new ImageElement(image.Sk));

        public static void Layers(this IContainer c, Action<LayersDescriptor> compose) =>
            compose(new LayersDescriptor(Set(c, new LayersElement())));

        public static void Svg(this IContainer c, Func<Size, string> svg) => Set(c, new SvgElement(svg));
        public static IContainer Section(this IContainer c, string name) => Set(c, new SectionBox(name));
        public static IContainer SectionLink(this IContainer c, string name) => Set(c, new LinkBox(name));
        public static IContainer ShowEntire(this IContainer c) => Set(c, new ShowEntireBox());
        public static IContainer Extend(this IContainer c) => Set(c, new ExtendBox());
        public static void PageBreak(this IContainer c) => Set(c, new PageBreakElement());
    }

    public static class GenerateExtensions
    {
        /// <summary>Lays the document out twice: the first pass counts the pages and finds the page
        /// of each section, the second draws with those numbers.</summary>
        public static void GeneratePdf(this IDocument document, string filePath)
        {
            var first = Renderer.Run(document, null, new(), 0);
            var m = document.GetMetadata();
            var meta = SKDocumentPdfMetadata.Default;
            (meta.Title, meta.Author, meta.Subject, meta.Creator) = (m.Title, m.Author, m.Subject, m.Creator);
            using var file = File.Create(filePath);
            using var pdf = SKDocument.CreatePdf(file, meta);
            Renderer.Run(document, pdf, first.Sections, first.Page);
            pdf.Close();
        }
    }
}
