/*
 * Builds, in code, the opening row of one saved-search block: a clickable button whose content
 * lays out a check box, an optional key chip, a title and a caption, followed by a divider beneath
 * the button. Every value that changes per search comes from a binding path resolved against the
 * row's inherited DataContext, and theme values come from resource observables, so the row follows
 * later changes without being rebuilt. Clicking the button flips IsExpanded on the data context
 * when that context is an EcoSearchOpenGroupEditor.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Dallenex.Windows.Theme;

namespace Dallenex.Windows.Views.Sheets;

/// <summary>
/// Smart Folder editor - list of saved Eco searches. Each search is a labelled opening
/// block whose rules read as one sentence: "A MOBILE Task AND Status Is Not Done". Editing
/// a rule changes the group shown opposite, which follows live, so there is no list to
/// refresh.
/// </summary>
public partial class SmartFolderEditor : UserControl
{
    public SmartFolderEditor() => InitializeComponent();

    private void OnToggleOpening(object? sender, RoutedEventArgs e)
    {
        // The pattern match does nothing unless the sender is a Button whose DataContext is an
        // EcoSearchOpenGroupEditor, so a null or other context is ignored.
        if (sender is Button { DataContext: EcoSearchOpenGroupEditor open })
            open.IsExpanded = !open.IsExpanded;
    }

    // Opening row of one saved search: check box, key chip, title and caption, then a divider.
    private Control BuildOpeningRow()
    {
        var row = new StackPanel();

        var button = new Button();
        button.Classes.Add("openingRow");
        button.Click += OnToggleOpening;
        // These bindings name no source, so they resolve against whatever object the row is given
        // as DataContext; when IsEnabled is false, the button cannot be clicked.
        button.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));
        button.Bind(Avalonia.Input.InputElement.IsEnabledProperty, new Binding("IsEnabled"));
        button.Bind(Visual.OpacityProperty, new Binding("RowOpacity"));
        row.Children.Add(button);

        // The DockPanel fills its remaining space with its last child, so the title, added last,
        // takes the width left between the chip and the caption.
        var dock = new DockPanel();
        button.Content = dock;

        var checkBox = new Border
        {
            Width = 13,
            Height = 13,
            CornerRadius = new CornerRadius(2),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The check box docks left before the chip does, so it sits at the far left, with the chip
        // just to its right.
        DockPanel.SetDock(checkBox, Dock.Left);
        checkBox.Bind(Border.BorderBrushProperty, new Binding("CheckBorderBrush"));
        checkBox.Bind(Border.BackgroundProperty, new Binding("CheckFill"));
        dock.Children.Add(checkBox);

        var checkmark = new IconView
        {
            Icon = "IconCheckmark",
            Size = 9
        };
        // The check mark is hidden unless IsChecked is true, leaving only the bound border and
        // fill.
        checkmark.Bind(Visual.IsVisibleProperty, new Binding("IsChecked"));
        checkmark.Foreground = new ImmutableSolidColorBrush(Colors.White);
        checkmark.HorizontalAlignment = HorizontalAlignment.Center;
        checkmark.VerticalAlignment = VerticalAlignment.Center;
        checkBox.Child = checkmark;

        var caption = new TextBlock();
        // The caption docks right and is added before the title, so it keeps its place at the
        // right edge while the title shrinks.
        DockPanel.SetDock(caption, Dock.Right);
        caption.Bind(TextBlock.TextProperty, new Binding("Caption"));
        caption.FontFamily = new FontFamily("Consolas");
        // A resource observable rather than a one-time lookup keeps the size in step with later
        // theme resource changes.
        caption.Bind(TextBlock.FontSizeProperty, caption.GetResourceObservable("FontSizeCaption"));
        caption.FontWeight = FontWeight.Medium;
        caption.Margin = new Thickness(6, 0, 0, 0);
        caption.VerticalAlignment = VerticalAlignment.Center;
        caption.Bind(TextBlock.ForegroundProperty, caption.GetResourceObservable("TextMuted"));
        dock.Children.Add(caption);

        var chip = new Border();
        DockPanel.SetDock(chip, Dock.Left);
        // When HasKey is false, the hidden chip takes no space in the dock, so the title moves
        // left next to the check box.
        chip.Bind(Visual.IsVisibleProperty, new Binding("HasKey"));
        chip.Bind(Border.BackgroundProperty, chip.GetResourceObservable("EcoChipFill"));
        chip.CornerRadius = new CornerRadius(3);
        chip.Padding = new Thickness(5, 2, 5, 2);
        chip.Margin = new Thickness(0, 0, 10, 0);
        chip.VerticalAlignment = VerticalAlignment.Center;
        dock.Children.Add(chip);

        var chipText = new TextBlock();
        chipText.Bind(TextBlock.TextProperty, new Binding("Key"));
        chipText.FontFamily = new FontFamily("Consolas");
        chipText.Bind(TextBlock.FontSizeProperty, chipText.GetResourceObservable("FontSizeCaption"));
        chipText.FontWeight = FontWeight.Bold;
        chipText.Bind(TextBlock.ForegroundProperty, chipText.GetResourceObservable("TextMuted"));
        chip.Child = chipText;

        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.Bind(TextBlock.FontSizeProperty, title.GetResourceObservable("FontSizeSectionTitle"));
        // A long title ends in an ellipsis within its share of the width instead of pushing out
        // the caption.
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.VerticalAlignment = VerticalAlignment.Center;
        title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextPrimary"));
        dock.Children.Add(title);

        // The divider is a sibling of the button in the StackPanel, not part of its content, so it
        // lies outside the clickable area.
        var divider = new Border
        {
            Height = 1,
            Opacity = 0.4
        };
        divider.Bind(Visual.IsVisibleProperty, new Binding("ShowDivider"));
        divider.Bind(Border.BackgroundProperty, divider.GetResourceObservable("Divider"));
        row.Children.Add(divider);

        return row;
    }
}
