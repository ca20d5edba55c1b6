/*
 * Stateless QuestPDF helpers for the PDF report's visual pieces. Each method styles the container
 * it receives with fixed sizes and with colours given as ARGB hex strings resolved through
 * ReportPalette.Of. Dot and RoundedSwatch draw the colour markers that LegendEntry puts before its
 * label. SectionTitle, MetaField and Measure share one look: a small translucent black label, with
 * a value below it in the last two. LegendOrder returns ReportPlan.CriticalOrder, so the legend
 * lists classifications in the same order as the critical moves.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using Dallenex.Windows.Views.MoveList;

namespace Dallenex.Windows.Services.PdfReport;

/// <summary>
/// Briques visuelles du rapport PDF : helpers QuestPDF sans accès aux données.
/// </summary>
internal static class ReportComponents
{
    /// <summary>Point circulaire (barre d'Eval, Legend).</summary>
    public static void Dot(IContainer container, double diameter, string argb) =>
        container.Width((float)diameter).Height((float)diameter)
            .Background(ReportPalette.Of(argb))
            .CornerRadius((float)(diameter / 2));

    /// <summary>Carré aux coins arrondis (nuancier).</summary>
    public static void RoundedSwatch(IContainer container, double side, string argb) =>
        container.Width((float)side).Height((float)side)
            .Background(ReportPalette.Of(argb))
            .CornerRadius(2);

    /// <summary>Pastille de classification : fond coloré, libellé en capitales.</summary>
    public static void ClassificationPill(IContainer container, MoveClassification c) =>
        container
            .CornerRadius(8)
            .Background(ReportPalette.Of(ReportPalette.Classification(c)))
            .PaddingHorizontal(8)
            .PaddingVertical(3)
            .Text(MoveClassificationInfo.Label(c).ToUpperInvariant())
            .Bold()
            .FontSize(10)
            .FontColor(ReportPalette.Of("#FFFFFFFF"));

    /// <summary>
    /// Section heading: the text is upper-cased and letter-spaced with the tracking value from
    /// ReportTypography.
    /// </summary>
    public static void SectionTitle(IContainer container, string text) =>
        container.Text(text.ToUpperInvariant())
            .SemiBold()
            .FontSize(11)
            .LetterSpacing(ReportTypography.SectionTitleTracking)
            .FontColor(ReportPalette.Of("#80000000"));

    /// <summary>
    /// A label stacked over a value, with 2 pt between the two lines.
    /// </summary>
    public static void MetaField(IContainer container, string label, string value) =>
        container.Column(col =>
        {
            col.Spacing(2);
            col.Item().Text(label.ToUpperInvariant())
                .SemiBold().FontSize(9).LetterSpacing(ReportTypography.MetaLabelTracking)
                .FontColor(ReportPalette.Of("#80000000"));
            // The value is clamped to one line ending in "…", so a long name or event never wraps
            // into a second line.
            col.Item().Text(value).FontSize(13).ClampLines(1, "…");
        });

    public static void Measure(IContainer container, string label, string value) =>
        container.Column(col =>
        {
            col.Spacing(2);
            col.Item().Text(label)
                .Medium().FontSize(9)
                .FontColor(ReportPalette.Of("#80000000"));
            // The OpenType feature "tnum" gives tabular figures, so digits have equal widths and
            // numbers line up from one measure to the next.
            col.Item().Text(value)
                .SemiBold().FontSize(12)
                .EnableFontFeature("tnum");
        });

    public static void LegendEntry(IContainer container, string label, double size, string argb,
        bool round)
    {
        container.Row(row =>
        {
            row.Spacing(5);
            // The marker sits in an auto-width cell, vertically centred against the label text.
            row.AutoItem().AlignMiddle().Element(c =>
            {
                // When round is true, size is the circle's diameter; otherwise it is the side of a
                // square with 2 pt corners.
                if (round) Dot(c, size, argb); else RoundedSwatch(c, size, argb);
            });
            row.AutoItem().AlignMiddle().Text(label).FontSize(10).FontColor(ReportPalette.Of("#80000000"));
        });
    }

    /// <summary>Règle horizontale fine (0,5 pt) précédée d'un espacement.</summary>
    public static void HandwritingRule(IContainer container) =>
        container.PaddingTop(8).LineHorizontal(0.5f).LineColor(ReportPalette.Of("#4D808080"));

    /// <summary>
    /// Ordre des classifications de la légende : celui des coups critiques du rapport.
    /// </summary>
    public static IReadOnlyList<MoveClassification> LegendOrder => ReportPlan.CriticalOrder;
}
