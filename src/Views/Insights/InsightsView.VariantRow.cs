/*
 * Builds in code the visual tree for one variant row of the insights view. The tree is a
 * four-column grid holding the rank, the title with its summary, tally and status pill, a
 * right-aligned value column and an open-games button, all wrapped in a border. Each data-driven
 * value is a Binding by property name, so it resolves against whatever DataContext the row
 * inherits. Styling values come from resource keys through BindResource, and the button's
 * accessible name and tooltip come from a localization key through SetLocalized. Clicks are handed
 * to OnOpenGamesClick.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Dallenex.Windows.Localization;

namespace Dallenex.Windows.Views.Insights;

public partial class InsightsView : UserControl
{
    /// <summary>One variant row: rank, name, summary with the win/draw/loss
    /// tally and status pill, the right-aligned value column and the button
    /// that opens every game of the variant.</summary>
    private Control BuildVariantRow()
    {
        // ── Rank ─────────────────────────────────────────────────
        var rank = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(rank, 0);
        // A Binding with only a path has no source of its own, so it reads Rank from the
        // DataContext the row inherits.
        rank.Bind(TextBlock.TextProperty, new Binding("Rank"));
        // Resource values are bound rather than read once, so the row follows later resource
        // changes instead of keeping the first lookup.
        BindResource(rank, TextBlock.FontFamilyProperty, "FontMono");
        BindResource(rank, TextBlock.FontSizeProperty, "FontSizeCaption");
        BindResource(rank, TextBlock.ForegroundProperty, "Accent");

        // ── Name, summary, tally, status ─────────────────────────
        var title = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        BindResource(title, TextBlock.FontSizeProperty, "FontSizeCaption");
        BindResource(title, TextBlock.ForegroundProperty, "TextSecondary");

        var summary = new TextBlock();
        summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
        BindResource(summary, TextBlock.FontSizeProperty, "FontSizeCaption");
        BindResource(summary, TextBlock.ForegroundProperty, "TextMuted");

        var wins = new TextBlock();
        wins.Bind(TextBlock.TextProperty, new Binding("Wins"));
        BindResource(wins, TextBlock.ForegroundProperty, "Success");

        var firstSeparator = new TextBlock { Text = "/" };
        BindResource(firstSeparator, TextBlock.ForegroundProperty, "TextSubtle");

        var draws = new TextBlock();
        draws.Bind(TextBlock.TextProperty, new Binding("Draws"));
        BindResource(draws, TextBlock.ForegroundProperty, "TextTertiary");

        var secondSeparator = new TextBlock { Text = "/" };
        BindResource(secondSeparator, TextBlock.ForegroundProperty, "TextSubtle");

        var losses = new TextBlock();
        losses.Bind(TextBlock.TextProperty, new Binding("Losses"));
        BindResource(losses, TextBlock.ForegroundProperty, "Error");

        var tally = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            Children = { wins, firstSeparator, draws, secondSeparator, losses }
        };
        // FontFamily and FontSize are inherited properties, so setting them on the panel reaches
        // all five tally TextBlocks, including the literal "/" separators, without setting them on
        // each one.
        BindResource(tally, TextElement.FontFamilyProperty, "FontMono");
        BindResource(tally, TextElement.FontSizeProperty, "FontSizeCaption");

        var statusDot = new Ellipse
        {
            Width = 6,
            Height = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The same StatusBrush fills the dot and colours the status text, so the two always match.
        // The pill's background comes separately from StatusBackground.
        statusDot.Bind(Shape.FillProperty, new Binding("StatusBrush"));

        var statusText = new TextBlock { FontWeight = FontWeight.SemiBold };
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        BindResource(statusText, TextBlock.FontSizeProperty, "FontSizeCaption");
        statusText.Bind(TextBlock.ForegroundProperty, new Binding("StatusBrush"));

        var statusPill = new Border
        {
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(6, 2, 6, 2),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4,
                Children = { statusDot, statusText }
            }
        };
        // When HasStatus is false the whole pill, dot and text included, is hidden and takes no
        // layout space in the details row.
        statusPill.Bind(Visual.IsVisibleProperty, new Binding("HasStatus"));
        statusPill.Bind(Border.BackgroundProperty, new Binding("StatusBackground"));

        var details = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { summary, tally, statusPill }
        };

        var info = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(8, 0, 0, 0),
            Children = { title, details }
        };
        Grid.SetColumn(info, 1);

        // ── Value column ─────────────────────────────────────────
        var value = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        BindResource(value, TextBlock.FontFamilyProperty, "FontMono");
        value.Bind(TextBlock.FontSizeProperty, new Binding("ValueFontSize"));
        value.Bind(TextBlock.FontWeightProperty, new Binding("ValueFontWeight"));
        value.Bind(TextBlock.ForegroundProperty, new Binding("ValueBrush"));

        var detail = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        BindResource(detail, TextBlock.FontFamilyProperty, "FontMono");
        BindResource(detail, TextBlock.FontSizeProperty, "FontSizeCaption");
        detail.Bind(TextBlock.ForegroundProperty, new Binding("DetailBrush"));

        var values = new StackPanel
        {
            Spacing = 1,
            Margin = new Thickness(8, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { value, detail }
        };
        Grid.SetColumn(values, 2);
        // The column is Auto, so its width follows this bound Width. Rows whose DataContexts give
        // the same ValueColumnWidth line their values up even when the text lengths differ.
        values.Bind(Layoutable.WidthProperty, new Binding("ValueColumnWidth"));

        // ── Open all games of the variant ────────────────────────
        var openGames = new Button
        {
            Classes = { "rowAction" },
            Content = "↗",
            Margin = new Thickness(8, 0, 0, 0)
        };
        Grid.SetColumn(openGames, 3);
        openGames.Click += OnOpenGamesClick;
        // The accessible name and the tooltip use the same localization key, so screen readers
        // announce the text that sighted users see on hover.
        SetLocalized(openGames, AutomationProperties.NameProperty, "Statistiques.VoirCesPartiesToutes");
        SetLocalized(openGames, ToolTip.TipProperty, "Statistiques.VoirCesPartiesToutes");

        // Column 0 is a fixed 34 wide for the rank, column 1 takes all remaining width, column 2
        // sizes to the value panel and column 3 is a fixed 20 for the button. The info column
        // gives up space first, which is what lets the title trim to one line with an ellipsis.
        // The indices set by Grid.SetColumn above must stay in step with these four definitions.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("34,*,Auto,20"),
            Children = { rank, info, values, openGames }
        };

        // A Transparent background, unlike a null one, makes the whole row area hit-testable, so
        // pointer input registers across the gaps between children.
        return new Border
        {
            Classes = { "variantRow" },
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(4, 3, 4, 3),
            Background = Brushes.Transparent,
            Child = grid
        };
    }

    /// <summary>
    /// GetResourceObservable looks the key up from the target's place in the tree and emits again
    /// when the resolved value changes. Binding it keeps the property current.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));

    private static void SetLocalized(Control target, AvaloniaProperty property, string key)
    {
        // ProvideValue is called without a service provider. The result is either a binding, which
        // is bound so the text can update, or a plain value, which is set once.
        var value = new TExtension(key).ProvideValue(null!);
        if (value is BindingBase binding) target.Bind(property, binding);
        else target.SetValue(property, value);
    }
}
