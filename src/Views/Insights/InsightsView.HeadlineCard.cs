using Avalonia.Media;

namespace Dallenex.Windows.Views.Insights;

/// <summary>
/// Carte des « chiffres à la une » : un total, ses détails, un pied de page
/// optionnel. Le fond et le trait sont dérivés de la teinte.
/// </summary>
public sealed class HeadlineCard
{
    public HeadlineCard(
        string kicker,
        string value,
        IBrush tint,
        string sub1,
        string? sub2 = null,
        string? footnote = null)
    {
        Kicker = kicker;
        Value = value;
        Tint = tint;
        Sub1 = sub1;
        Sub2 = sub2;
        Footnote = footnote;
        // Fill and stroke come from the tint at fixed strengths, 0.08 and 0.25, so the border
        // always stays stronger than the background.
        Fill = InsightsPalette.Tinted(tint, 0.08);
        Stroke = InsightsPalette.Tinted(tint, 0.25);
    }

    public string Kicker { get; }
    public string Value { get; }
    public IBrush Tint { get; }
    public IBrush Fill { get; }
    public IBrush Stroke { get; }
    public string Sub1 { get; }
    public string? Sub2 { get; }
    public string? Footnote { get; }
    /// <summary>
    /// An empty string counts as absent, the same as null, so the view hides that line.
    /// </summary>
    public bool HasSub2 => !string.IsNullOrEmpty(Sub2);
    public bool HasFootnote => !string.IsNullOrEmpty(Footnote);
}
