/*
 * Builds one row of a timing list in code: a clickable rounded border whose grid shows a rank, a
 * name, a proportional bar and a time label. Each varying visual takes its value from a binding to
 * the row's data context or from a theme resource through BindResource. The row's Tag carries the
 * whole data context, next to a pointer-pressed handler on the border.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dallenex.Windows.Views.Inspector;

public partial class AnalysisPanel : UserControl
{
    private Border BuildTimeRow()
    {
        var row = new Border
        {
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(4, 1, 4, 1),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        row.Bind(Border.BackgroundProperty, new Binding("RowBackground"));
        // A binding with no path targets the data context itself, so Tag holds the item behind the
        // row.
        row.Bind(TagProperty, new Binding());
        // Handling both Direct and Bubble lets presses on the inner text blocks and bar reach this
        // handler after bubbling up to the border.
        row.AddHandler(PointerPressedEvent, OnTimeRowPressed,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Rank and time get fixed widths of 24 and 56 and 44 pixels, and the star column gives the
        // bar all remaining width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("24,56,*,44"),
        };
        row.Child = grid;

        var rank = new TextBlock
        {
            FontWeight = FontWeight.Medium,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(rank, 0);
        rank.Bind(TextBlock.TextProperty, new Binding("NumberLabel"));
        BindResource(rank, TextBlock.FontSizeProperty, "FontSizeCaption");
        BindResource(rank, TextBlock.FontFamilyProperty, "FontMono");
        BindResource(rank, TextBlock.ForegroundProperty, "TextTertiary");
        grid.Children.Add(rank);

        var name = new TextBlock
        {
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("San"));
        BindResource(name, TextBlock.FontSizeProperty, "FontSizeCaption");
        name.Bind(TextBlock.FontWeightProperty, new Binding("SanWeight"));
        name.Bind(TextBlock.ForegroundProperty, new Binding("SanBrush"));
        grid.Children.Add(name);

        // Zero minimums let the fixed 9-pixel height win over the control's default minimum size.
        var bar = new ProgressBar
        {
            MinWidth = 0,
            MinHeight = 0,
            Height = 9,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(2),
            Minimum = 0,
            Maximum = 1,
            Background = Avalonia.Media.Brush.Parse("#0FFFFFFF"),
        };
        Grid.SetColumn(bar, 2);
        bar.Bind(ForegroundProperty, new Binding("BarBrush"));
        // With the range 0 to 1, Ratio is a fraction, so a Ratio of 0.25 fills a quarter of the
        // bar.
        bar.Bind(ProgressBar.ValueProperty, new Binding("Ratio"));
        grid.Children.Add(bar);

        var value = new TextBlock
        {
            Margin = new Thickness(8, 0, 0, 0),
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(value, 3);
        value.Bind(TextBlock.TextProperty, new Binding("TimeLabel"));
        BindResource(value, TextBlock.FontSizeProperty, "FontSizeCaption");
        BindResource(value, TextBlock.FontFamilyProperty, "FontMono");
        BindResource(value, TextBlock.ForegroundProperty, "TextSecondary");
        grid.Children.Add(value);

        return row;
    }

    /// <summary>
    /// The resource observable pushes a new value whenever the key's lookup result changes, so the
    /// property follows resource updates instead of keeping the first value.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));
}
