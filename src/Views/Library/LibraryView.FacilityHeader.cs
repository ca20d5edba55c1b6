/*
 * Builds the clickable facility header: a quiet-styled button whose content is a four-column grid
 * showing a code badge, the facility name, a summary and a status. Each text, plus the button's
 * command, enabled state, accessible name and tooltip, is bound by path with no explicit source,
 * so the values come from the DataContext the button inherits once it is placed in the view. Font
 * sizes and colours come from resource observables, so they update when the resources change.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Dallenex.Windows.Views.Library;

public partial class LibraryView : UserControl
{
    #region Facility header

    // -------- Facility header --------
    // One button wrapping a 4-col grid.
    private static Button BuildFacilityHeader()
    {
        // Stretching the button while left-aligning its content makes the whole row clickable and
        // keeps the text at the left edge.
        var header = new Button();
        header.Classes.Add("quiet");
        header.HorizontalAlignment = HorizontalAlignment.Stretch;
        header.HorizontalContentAlignment = HorizontalAlignment.Left;
        header.Padding = new Thickness(6, 3, 6, 3);
        header.Bind(TemplatedControl.FontSizeProperty, header.GetResourceObservable("FontSizeSectionTitle"));
        header.Bind(Button.CommandProperty, new Binding("ManageFacilityCommand"));
        // The enabled state is bound to its own property, so CanManageFacility can disable the
        // header apart from the command.
        header.Bind(InputElement.IsEnabledProperty, new Binding("CanManageFacility"));
        // One label feeds both the screen-reader name and the tooltip.
        header.Bind(AutomationProperties.NameProperty, new Binding("FacilityHeaderLabel"));
        header.Bind(ToolTip.TipProperty, new Binding("FacilityHeaderLabel"));

        // Only the name column is star-sized, so it alone gives up width; with its ellipsis
        // trimming, a long name is cut short instead of pushing the summary and status off the
        // row.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
        };
        header.Content = grid;

        var badge = new Border
        {
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(4, 0, 4, 0),
            CornerRadius = new CornerRadius(2),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(badge, 0);
        badge.Bind(Border.BackgroundProperty, badge.GetResourceObservable("BackgroundElevated"));
        grid.Children.Add(badge);

        var badgeText = new TextBlock();
        badgeText.Bind(TextBlock.TextProperty, new Binding("FacilityCode"));
        badgeText.Bind(TextBlock.FontSizeProperty, badgeText.GetResourceObservable("FontSizeCaption"));
        badgeText.Bind(TextBlock.ForegroundProperty, badgeText.GetResourceObservable("TextTertiary"));
        badge.Child = badgeText;

        var name = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("FacilityName"));
        grid.Children.Add(name);

        // The 8-unit margins on both sides space the summary from the name and the status.
        var summary = new TextBlock
        {
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(summary, 2);
        summary.Bind(TextBlock.TextProperty, new Binding("FacilitySummary"));
        summary.Bind(TextBlock.FontSizeProperty, summary.GetResourceObservable("FontSizeCaption"));
        summary.Bind(TextBlock.ForegroundProperty, summary.GetResourceObservable("TextTertiary"));
        grid.Children.Add(summary);

        var status = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(status, 3);
        status.Bind(TextBlock.TextProperty, new Binding("FacilityStatus"));
        grid.Children.Add(status);

        return header;
    }
    #endregion
}
