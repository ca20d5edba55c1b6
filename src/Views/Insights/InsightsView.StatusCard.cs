/*
 * Builds the insights status card in code rather than markup: a bordered panel that stacks a
 * header row, a balance row and a network row. Each row is made by a static builder and added in
 * order. Displayed values come from bindings to data-context paths. Theme values come from
 * resource observables through BindResource, so they follow resource changes after the controls
 * are built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dallenex.Windows.Views.Insights;

public partial class InsightsView : UserControl
{
    private Control BuildStatusCard()
    {
        var card = new Border
        {
            Margin = new Thickness(5, 0, 5, 0),
            Padding = new Thickness(10, 10, 10, 10),
            CornerRadius = new CornerRadius(8),
            Background = this.FindResource("CardSurface") as IBrush,
            BorderThickness = new Thickness(0.5)
        };
        BindResource(card, Border.BorderBrushProperty, "BorderMuted");
        // The whole card's opacity follows the data-context path gitd.IsOkay, which dims or
        // restores every row together.
        card.Bind(Visual.OpacityProperty, new Binding("gitd.IsOkay"));

        var content = new StackPanel { Spacing = 8 };
        card.Child = content;

        content.Children.Add(BuildHeaderRow());
        content.Children.Add(BuildBalanceRow());
        content.Children.Add(BuildNetworkRow());

        return card;
    }

    private static Grid BuildHeaderRow()
    {
        // The section title takes the remaining width and is left-aligned, while the badge and
        // timestamp size to their content on the right.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };

        var section = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            LetterSpacing = 1
        };
        Grid.SetColumn(section, 0);
        section.Bind(TextBlock.TextProperty, new Binding("IntegrationSection"));
        BindResource(section, TextBlock.FontSizeProperty, "FontSizeCaption");
        BindResource(section, TextBlock.ForegroundProperty, "TextMuted");
        header.Children.Add(section);

        var badge = new TextBlock
        {
            Margin = new Thickness(4, 0, 0, 0),
            FontWeight = FontWeight.SemiBold
        };
        Grid.SetColumn(badge, 1);
        badge.Bind(TextBlock.TextProperty, new Binding("IntegrationBadgeText"));
        // A hidden badge takes no layout space, so its Auto column collapses to zero width and the
        // timestamp moves up beside the title.
        badge.Bind(Visual.IsVisibleProperty, new Binding("IntegrationBadgeVisible"));
        BindResource(badge, TextBlock.FontFamilyProperty, "FontMono");
        BindResource(badge, TextBlock.FontSizeProperty, "FontSizeCaption");
        badge.Bind(TextBlock.ForegroundProperty, new Binding("IntegrationBadgeColor"));
        header.Children.Add(badge);

        var lastUpdated = new TextBlock
        {
            Margin = new Thickness(4, 0, 0, 0)
        };
        Grid.SetColumn(lastUpdated, 2);
        lastUpdated.Bind(TextBlock.TextProperty, new Binding("LastUpdatedText"));
        BindResource(lastUpdated, TextBlock.FontFamilyProperty, "FontMono");
        BindResource(lastUpdated, TextBlock.FontSizeProperty, "FontSizeCaption");
        BindResource(lastUpdated, TextBlock.ForegroundProperty, "TextTertiary");
        header.Children.Add(lastUpdated);

        return header;
    }

    private static Grid BuildBalanceRow()
    {
        // Two star columns split the width evenly; the 5 right margin on the left column and the 5
        // left margin on the right column leave a 10-unit gap between them.
        var balances = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };

        var cards = BuildBalanceColumn("B", "BankCardData.HasValue", "BankCardData.FormattedBalance", "BankCardData.BalancePercent");
        Grid.SetColumn(cards, 0);
        cards.Margin = new Thickness(0, 0, 5, 0);
        balances.Children.Add(cards);

        var notes = BuildBalanceColumn("N", "BankNoteData.HasValue", "BankNoteData.FormattedValue", "BankNoteData.CapacityPercent");
        Grid.SetColumn(notes, 1);
        notes.Margin = new Thickness(5, 0, 0, 0);
        balances.Children.Add(notes);

        return balances;
    }

    /// <summary>
    /// Makes one balance column: a short static label with a bound value on a line, and a gauge
    /// beneath them. The whole column is hidden when the visibility path is false, but its star
    /// column in the parent grid keeps its half of the width.
    /// </summary>
    private static StackPanel BuildBalanceColumn(string label, string visiblePath, string valuePath, string percentPath)
    {
        var column = new StackPanel { Spacing = 4 };
        column.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));

        var line = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 3
        };
        column.Children.Add(line);

        var prefix = new TextBlock
        {
            Text = label,
            FontWeight = FontWeight.Medium,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        BindResource(prefix, TextBlock.FontFamilyProperty, "FontMono");
        BindResource(prefix, TextBlock.FontSizeProperty, "FontSizeCaption");
        BindResource(prefix, TextBlock.ForegroundProperty, "TextSubtle");
        line.Children.Add(prefix);

        var value = new TextBlock
        {
            FontWeight = FontWeight.SemiBold
        };
        value.Bind(TextBlock.TextProperty, new Binding(valuePath));
        BindResource(value, TextBlock.FontSizeProperty, "FontSizeHeading");
        BindResource(value, TextBlock.ForegroundProperty, "TextPrimary");
        line.Children.Add(value);

        // The 3-unit height makes the gauge a thin bar under the value; its fill comes from the
        // percent path.
        var gauge = new MiniGaugeControl { Height = 3 };
        gauge.Bind(MiniGaugeControl.ValueProperty, new Binding(percentPath));
        column.Children.Add(gauge);

        return column;
    }

    private static Grid BuildNetworkRow()
    {
        // The address list sits on the left and the private IP on the right, with the star column
        // between them taking up the spare width.
        var network = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        // These inherited text properties are set on the grid so that its text children, which set
        // only a foreground, use the mono font and caption size.
        BindResource(network, TextElement.FontFamilyProperty, "FontMono");
        BindResource(network, TextElement.FontSizeProperty, "FontSizeCaption");

        var addresses = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4
        };
        Grid.SetColumn(addresses, 0);
        network.Children.Add(addresses);

        addresses.Children.Add(BuildBoundText("Ip", "Success"));
        addresses.Children.Add(BuildSeparator());
        addresses.Children.Add(BuildBoundText("VPN", "TextTertiary"));
        addresses.Children.Add(BuildSeparator());
        addresses.Children.Add(BuildBoundText("Proxy", "Error"));

        var privateIp = new TextBlock();
        Grid.SetColumn(privateIp, 2);
        privateIp.Bind(TextBlock.TextProperty, new Binding("VPNPrivateIP"));
        // This foreground comes from a data-context path, not a theme resource lookup like the
        // other texts.
        privateIp.Bind(TextBlock.ForegroundProperty, new Binding("MutedForeground"));
        network.Children.Add(privateIp);

        return network;
    }

    /// <summary>
    /// Binds both the text and the colour, so each network value can take a different resource
    /// colour.
    /// </summary>
    private static TextBlock BuildBoundText(string path, string foregroundKey)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding(path));
        BindResource(text, TextBlock.ForegroundProperty, foregroundKey);
        return text;
    }

    private static TextBlock BuildSeparator()
    {
        var separator = new TextBlock { Text = "/" };
        BindResource(separator, TextBlock.ForegroundProperty, "TextSubtle");
        return separator;
    }

    /// <summary>
    /// The value is looked up by key through the control's resources and updates when those
    /// resources change, such as when the control joins a tree or the theme is switched.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key)
    {
        control.Bind(property, control.GetResourceObservable(key));
    }
}
