/*
 * Builds, in code, a stats row that shows one item's label, total, success/pending/failed counts
 * and two metrics. Texts, row opacity and metric colours are bound to named properties of the
 * row's data context, and fonts and other colours go through BindResource with theme resource
 * keys. A set of static helpers looks up a brush by key, first in the application's own resource
 * dictionary and then through TryFindResource, with a fallback or null when nothing is found.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Dallenex.Windows.ViewModels;

namespace Dallenex.Windows.Views.Insights;

public partial class InsightsView : UserControl
{
    /// <summary>
    /// Returns the caller's fallback whenever no brush is found under the key, so callers never see
    /// the Transparent placeholder.
    /// </summary>
    private static IBrush ResolveBrush(string key, IBrush fallback)
        => TryResolveBrush(key, out var brush) ? brush : fallback;

    /// <summary>
    /// Accepts only an IBrush. A resource that exists under the key but is some other type falls
    /// through to the next lookup.
    /// </summary>
    private static bool TryResolveBrush(string key, out IBrush brush)
    {
        if (TryResolveResource(key, out var resource) && resource is IBrush directBrush)
        {
            brush = directBrush;
            return true;
        }

        var appResources = Avalonia.Application.Current?.Resources;
        if (appResources is not null && appResources.TryGetResource(key, null, out resource)
            && resource is IBrush appBrush)
        {
            brush = appBrush;
            return true;
        }

        if (Avalonia.Application.Current?.TryFindResource(key, out resource) == true
            && resource is IBrush themedBrush)
        {
            brush = themedBrush;
            return true;
        }

        // Reports false with a transparent brush so the out value is never null.
        brush = Brushes.Transparent;
        return false;
    }

    /// <summary>
    /// Unlike ResolveBrush, this returns null on a miss, so a caller can tell the missing case
    /// apart.
    /// </summary>
    private static IBrush? ResolveBrushOrNull(string key)
        => TryResolveBrush(key, out var brush) ? brush : null;

    private static bool TryResolveResource(string key, out object resource)
    {
        // Set before any lookup because the out value must be assigned even when
        // Application.Current is null and neither lookup runs.
        resource = null!;

        var appResources = Avalonia.Application.Current?.Resources;
        if (appResources is not null && appResources.TryGetResource(key, null, out resource))
            return true;

        return Avalonia.Application.Current?.TryFindResource(key, out resource) == true;
    }

    /// <summary>
    /// The returned Border is shared by nothing, so every call gives a fresh row to be added under
    /// a data context that has these properties.
    /// </summary>
    private static Border BuildStatsRow()
    {
        var row = new Border();
        BindResource(row, Border.BorderBrushProperty, "BorderMuted");
        // Only the bottom edge is drawn, which gives a thin divider between stacked rows.
        row.BorderThickness = new Thickness(0, 0, 0, 0.5);
        row.Bind(Visual.OpacityProperty, new Binding("RowOpacity"));

        // Children fill columns 0 to 4 (100, 64, 90, 80 and 80 pixels). No child is placed in
        // column 5, so it takes up the rest of the width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("100,64,90,80,80,*"),
            Margin = new Thickness(0, 4, 0, 4)
        };
        row.Child = grid;

        var label = new TextBlock();
        Grid.SetColumn(label, 0);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        BindResource(label, TextBlock.FontFamilyProperty, "FontMono");
        BindResource(label, TextBlock.FontSizeProperty, "FontSizeSectionTitle");
        label.FontWeight = FontWeight.SemiBold;
        BindResource(label, TextBlock.ForegroundProperty, "Accent");
        grid.Children.Add(label);

        var total = CreateCaptionCell(1, "TotalText");
        BindResource(total, TextBlock.ForegroundProperty, "TextSecondary");
        grid.Children.Add(total);

        var counts = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(8, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        Grid.SetColumn(counts, 2);
        // Set on the panel as inherited text properties, so the count and separator TextBlocks,
        // which set no font, take them from here.
        BindResource(counts, TextElement.FontFamilyProperty, "FontMono");
        BindResource(counts, TextElement.FontSizeProperty, "FontSizeCaption");
        counts.Children.Add(CreateCountText("SucceededText", "Success"));
        counts.Children.Add(CreateSeparator());
        counts.Children.Add(CreateCountText("PendingText", "TextTertiary"));
        counts.Children.Add(CreateSeparator());
        counts.Children.Add(CreateCountText("FailedText", "Error"));
        grid.Children.Add(counts);

        var primaryMetric = CreateCaptionCell(3, "PrimaryMetricText");
        // Colour comes from the data context rather than a resource key, so each row can colour
        // its own metric.
        primaryMetric.Bind(TextBlock.ForegroundProperty, new Binding("PrimaryMetricBrush"));
        grid.Children.Add(primaryMetric);

        var secondaryMetric = CreateCaptionCell(4, "SecondaryMetricText");
        secondaryMetric.Bind(TextBlock.ForegroundProperty, new Binding("SecondaryMetricBrush"));
        grid.Children.Add(secondaryMetric);

        return row;
    }

    /// <summary>
    /// Right-aligns the cell so numbers in stacked rows line up on their last digit.
    /// </summary>
    private static TextBlock CreateCaptionCell(int column, string textPath)
    {
        var cell = new TextBlock();
        Grid.SetColumn(cell, column);
        cell.Bind(TextBlock.TextProperty, new Binding(textPath));
        cell.Margin = new Thickness(8, 0, 0, 0);
        cell.HorizontalAlignment = HorizontalAlignment.Right;
        BindResource(cell, TextBlock.FontFamilyProperty, "FontMono");
        BindResource(cell, TextBlock.FontSizeProperty, "FontSizeCaption");
        return cell;
    }

    private static TextBlock CreateCountText(string textPath, string foregroundKey)
    {
        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding(textPath));
        BindResource(text, TextBlock.ForegroundProperty, foregroundKey);
        return text;
    }

    private static TextBlock CreateSeparator()
    {
        // A fixed "/" that is kept apart from the bound counts on either side.
        var separator = new TextBlock { Text = "/" };
        BindResource(separator, TextBlock.ForegroundProperty, "TextSubtle");
        return separator;
    }

}
