/*
 * Builds in code the row shown for each donut legend entry: a colored dot, a label, a count and a
 * share, set in a four-column grid. Each element binds to the row's data item by property name,
 * and fonts and colors come from resources looked up on the element itself.
 */
namespace Dallenex.Windows.Views.Insights;

#region Usings

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

#endregion

public partial class InsightsView : UserControl
{
    /// <summary>Donut legenda red.</summary>
    private IDataTemplate DonutLegendTemplate =>
        new FuncDataTemplate<DonutLegendVm>((_, _) => BuildDonutLegendRow());

    /// <summary>ELO red rang liste.</summary>
    private IDataTemplate EloRowTemplate =>
        new FuncDataTemplate<EloRowVm>((_, _) => BuildEloRow());

    /// <summary>
    /// Takes no item; the bindings resolve against whatever DataContext the template host gives the
    /// returned grid, so every call yields a fresh, separate tree.
    /// </summary>
    private static Control BuildDonutLegendRow()
    {
        // Dot column sizes to content and the label takes the remaining width, while fixed widths
        // of 36 and 32 keep count and share aligned from row to row.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,36,32"),
            Margin = new Thickness(0, 2, 0, 2)
        };

        var dot = new Ellipse
        {
            Width = 7,
            Height = 7,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(dot, 0);
        // The value under "Dot" is used directly as the ellipse's fill brush.
        dot.Bind(Shape.FillProperty, new Binding("Dot"));
        grid.Children.Add(dot);

        var label = new TextBlock
        {
            Margin = new Thickness(6, 0, 0, 0)
        };
        Grid.SetColumn(label, 1);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        // A resource observable, unlike a one-time lookup, re-applies the value if the resource
        // changes at runtime.
        label.Bind(TextBlock.FontSizeProperty, label.GetResourceObservable("FontSizeCaption"));
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("TextSecondary"));
        grid.Children.Add(label);

        var count = new TextBlock
        {
            Margin = new Thickness(8, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Right alignment inside the fixed-width column lines up the digits of counts across rows.
        Grid.SetColumn(count, 2);
        count.Bind(TextBlock.TextProperty, new Binding("CountText"));
        count.Bind(TextBlock.FontFamilyProperty, count.GetResourceObservable("FontMono"));
        count.Bind(TextBlock.FontSizeProperty, count.GetResourceObservable("FontSizeCaption"));
        count.Bind(TextBlock.ForegroundProperty, count.GetResourceObservable("TextSecondary"));
        grid.Children.Add(count);

        var percent = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Right
        };
        Grid.SetColumn(percent, 3);
        percent.Bind(TextBlock.TextProperty, new Binding("ShareText"));
        percent.Bind(TextBlock.FontFamilyProperty, percent.GetResourceObservable("FontMono"));
        percent.Bind(TextBlock.FontSizeProperty, percent.GetResourceObservable("FontSizeCaption"));
        // The share uses TextTertiary, a different foreground resource from the count's
        // TextSecondary.
        percent.Bind(TextBlock.ForegroundProperty, percent.GetResourceObservable("TextTertiary"));
        grid.Children.Add(percent);

        return grid;
    }
}
