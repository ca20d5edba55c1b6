/*
 * Builds the pack composer's tab strip from a horizontal panel template and a data template that
 * turns each tab item into a styled button. Every bound part reads by property name from the item
 * set as the button's data context, so items are expected to expose IsCurrent, IsEmpty, Title,
 * ActivateCommand, Icon, HasBadge and Badge.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Dallenex.Windows.Theme;

namespace Dallenex.Windows.Views.Packs;

public partial class PackComposerView : UserControl
{
    private static readonly ITemplate<Panel?> TabsPanelTemplate =
        new FuncTemplate<Panel?>(() => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        });

    /// <summary>
    /// Both lambda arguments are ignored; each call builds a fresh button whose bindings read the
    /// item through the data context.
    /// </summary>
    private static readonly IDataTemplate TabTemplate =
        new FuncDataTemplate<object>((_, _) => BuildTab());

    private static Control BuildTab()
    {
        var button = new Button();
        button.Classes.Add("tab");
        // Toggles the active and vide style classes from the item's flags, so theme styles can
        // mark current and empty tabs.
        button.BindClass("active", new Binding("IsCurrent"), null!);
        button.BindClass("vide", new Binding("IsEmpty"), null!);
        // The button's content is a panel rather than text, so the accessible name is bound to
        // Title separately.
        button.Bind(AutomationProperties.NameProperty, new Binding("Title"));
        button.Bind(Button.CommandProperty, new Binding("ActivateCommand"));

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7
        };
        button.Content = content;

        var icon = new IconView
        {
            Size = 13,
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.Bind(IconView.IconProperty, new Binding("Icon"));
        content.Children.Add(icon);

        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        content.Children.Add(title);

        var badge = new Border();
        badge.Classes.Add("tabBadge");
        // Badge stays hidden unless HasBadge is true, so Badge may be empty otherwise.
        badge.Bind(Visual.IsVisibleProperty, new Binding("HasBadge"));
        var badgeText = new TextBlock();
        badgeText.Bind(TextBlock.TextProperty, new Binding("Badge"));
        badge.Child = badgeText;
        content.Children.Add(badge);

        return button;
    }
}
