/*
 * Builds in code the visual for one count row and the panel that stacks such rows. Every shown
 * value comes from bindings on the row's DataContext, while font sizes and secondary text colour
 * come from resource lookups. Both count cells put the whole row item in Tag, so the press
 * handlers can tell which row was pressed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dallenex.Windows.Views.Inspector;

public partial class AnalysisPanel : UserControl
{
    /// <summary>
    /// One count row: the white count on the left, a tinted badge with its
    /// label in the middle, and the black count on the right. Both counts
    /// carry the row item in <c>Tag</c> and drill in when pressed.
    /// </summary>
    private Control BuildCountRow()
    {
        // Two fixed 36-pixel count columns flank a star column that takes the remaining width, so
        // the badge stays centred however wide the row is.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("36,*,36"),
            Margin = new Thickness(0, 3, 0, 3),
        };
        // Fond de rangée : la ressource GabaritCoup du markup.
        row.Bind(Panel.BackgroundProperty, row.GetResourceObservable("GabaritCoup"));

        // ── Left: white count ────────────────────────────────────────
        var whiteCount = new TextBlock
        {
            Background = Brushes.Transparent,
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(whiteCount, 0);
        // Bindings resolve only once the row has a DataContext holding a row item; until then the
        // cell is empty.
        whiteCount.Bind(TextBlock.TextProperty, new Binding("WhiteCount"));
        // GetResourceObservable follows the resource, so the size updates if the resource changes
        // after the row is built.
        whiteCount.Bind(TextBlock.FontSizeProperty, whiteCount.GetResourceObservable("FontSizeBody"));
        whiteCount.Bind(TextBlock.ForegroundProperty, new Binding("WhiteCountBrush"));
        // An empty Binding targets the DataContext itself, so Tag holds the row item rather than
        // one of its properties.
        whiteCount.Bind(Control.TagProperty, new Binding());
        // The Transparent background set above makes the whole cell hit-testable, so a press
        // anywhere in the column reaches the handler, not only on the digits.
        whiteCount.PointerPressed += OnWhiteCountPressed;
        row.Children.Add(whiteCount);

        // ── Middle: badge + label ────────────────────────────────────
        var middle = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(middle, 1);
        row.Children.Add(middle);

        // One fixed 18 by 18 cell stacks the disc and the glyph; children added first draw beneath
        // later ones.
        var badge = new Grid
        {
            Width = 18,
            Height = 18,
        };
        middle.Children.Add(badge);

        var badgeBackdrop = new Ellipse
        {
            Opacity = 0.18,
        };
        // Tint feeds both the disc fill, shown at 0.18 opacity, and the glyph foreground, so the
        // glyph shows at full strength over a faint disc of its own colour.
        badgeBackdrop.Bind(Shape.FillProperty, new Binding("Tint"));
        badge.Children.Add(badgeBackdrop);

        var badgeText = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("Glyph"));
        badgeText.Bind(TextBlock.FontSizeProperty, badgeText.GetResourceObservable("FontSizeCaption"));
        badgeText.Bind(TextBlock.ForegroundProperty, new Binding("Tint"));
        badge.Children.Add(badgeText);

        var label = new TextBlock
        {
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Center,
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Bind(TextBlock.FontSizeProperty, label.GetResourceObservable("FontSizeCaption"));
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("TextSecondary"));
        middle.Children.Add(label);

        // ── Right: black count ───────────────────────────────────────
        var blackCount = new TextBlock
        {
            Background = Brushes.Transparent,
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Left alignment here mirrors the white count's right alignment, so both numbers sit
        // against the central badge.
        Grid.SetColumn(blackCount, 2);
        blackCount.Bind(TextBlock.TextProperty, new Binding("BlackCount"));
        blackCount.Bind(TextBlock.FontSizeProperty, blackCount.GetResourceObservable("FontSizeBody"));
        blackCount.Bind(TextBlock.ForegroundProperty, new Binding("BlackCountBrush"));
        blackCount.Bind(Control.TagProperty, new Binding());
        blackCount.PointerPressed += OnBlackCountPressed;
        row.Children.Add(blackCount);

        return row;
    }

    /// <summary>
    /// Items panel for the count rows: a plain vertical stack with a
    /// one-pixel gap between rows.
    /// </summary>
    private static Panel BuildCountRowsPanel() => new StackPanel { Spacing = 1 };
}
