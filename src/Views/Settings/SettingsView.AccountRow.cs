/*
 * Builds one row of the settings account list in code rather than XAML, for use as an item whose
 * DataContext is an account. Account fields reach the controls through source-less bindings. Theme
 * fonts and brushes come through BindResource, and translated text comes through SetLocalized. The
 * three action buttons carry the row's DataContext in Tag, so shared click handlers can tell which
 * account was clicked. The result stacks the padded row above a one-pixel divider.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Theme;

namespace Dallenex.Windows.Views.Settings;

public partial class SettingsView : UserControl
{

    /// <summary>
    /// Each call builds a new, independent control tree. None of the bindings name a source, so
    /// they resolve against whatever DataContext the returned panel inherits.
    /// </summary>
    private Control BuildAccountRow()
    {
        var root = new StackPanel();

        var row = new Border { Padding = new Thickness(20, 10, 20, 10) };
        row.Classes.Add("tableRow");
        root.Children.Add(row);

        // Columns in order: switch, icon, text block, checkbox, primary button, rename, delete.
        // Only column 2 is star-sized, so it takes all leftover width and keeps the buttons pinned
        // right. The Grid.SetColumn indexes below must match this list.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto,Auto,Auto") };
        row.Child = grid;

        var enabledSwitch = new ToggleSwitch { OnContent = "", OffContent = "" };
        Grid.SetColumn(enabledSwitch, 0);
        enabledSwitch.Classes.Add("compact");
        // Two-way, so flipping the switch writes IsActive back to the account and not just the
        // display.
        enabledSwitch.Bind(ToggleButton.IsCheckedProperty, new Binding("IsActive") { Mode = BindingMode.TwoWay });
        grid.Children.Add(enabledSwitch);

        var globeIcon = new IconView
        {
            Icon = "IconGlobe",
            Size = 14,
            Width = 18,
            Margin = new Thickness(10, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(globeIcon, 1);
        BindResource(globeIcon, IconView.ForegroundProperty, "TextMuted");
        grid.Children.Add(globeIcon);

        var info = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(info, 2);
        grid.Children.Add(info);

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        info.Children.Add(header);

        var nameText = new TextBlock { FontWeight = FontWeight.SemiBold };
        nameText.Bind(TextBlock.TextProperty, new Binding("Username"));
        BindResource(nameText, TextBlock.FontSizeProperty, "FontSizeBody");
        BindResource(nameText, TextBlock.FontFamilyProperty, "FontMono");
        BindResource(nameText, TextBlock.ForegroundProperty, "TextPrimary");
        header.Children.Add(nameText);

        var primaryStar = new IconView
        {
            Icon = "IconStarFill",
            Size = 10,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The star shows only while IsPrimary is true, so exactly the accounts flagged primary get
        // it.
        primaryStar.Bind(Visual.IsVisibleProperty, new Binding("IsPrimary"));
        BindResource(primaryStar, IconView.ForegroundProperty, "Accent");
        header.Children.Add(primaryStar);

        var details = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        info.Children.Add(details);

        var subtitleText = new TextBlock();
        subtitleText.Bind(TextBlock.TextProperty, new Binding("PlatformDisplayName"));
        BindResource(subtitleText, TextBlock.FontSizeProperty, "FontSizeCaption");
        BindResource(subtitleText, TextBlock.ForegroundProperty, "TextMuted");
        details.Children.Add(subtitleText);

        var separatorText = new TextBlock { Text = "·" };
        BindResource(separatorText, TextBlock.FontSizeProperty, "FontSizeMicro");
        // The dot and the italic label are both bound to IsFollowed. The dot therefore appears
        // only when there is text after it to separate.
        separatorText.Bind(Visual.IsVisibleProperty, new Binding("IsFollowed"));
        BindResource(separatorText, TextBlock.ForegroundProperty, "TextSubtle");
        details.Children.Add(separatorText);

        var trackedText = new TextBlock { FontStyle = FontStyle.Italic };
        SetLocalized(trackedText, TextBlock.TextProperty, "Reglages.Suivi");
        BindResource(trackedText, TextBlock.FontSizeProperty, "FontSizeCaption");
        trackedText.Bind(Visual.IsVisibleProperty, new Binding("IsFollowed"));
        BindResource(trackedText, TextBlock.ForegroundProperty, "TextMuted");
        details.Children.Add(trackedText);

        var includeStats = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(includeStats, 3);
        includeStats.Classes.Add("small");
        SetLocalized(includeStats, ContentControl.ContentProperty, "Reglages.InclureMesStats");
        // Two-way, so ticking the box sets IsMine on the account.
        includeStats.Bind(ToggleButton.IsCheckedProperty, new Binding("IsMine") { Mode = BindingMode.TwoWay });
        grid.Children.Add(includeStats);

        var primaryButton = new Button
        {
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(primaryButton, 4);
        primaryButton.Bind(ContentControl.ContentProperty, new Binding("PrimaryButtonLabel"));
        BindResource(primaryButton, TemplatedControl.FontSizeProperty, "FontSizeCaption");
        // Bound to IsNotPrimary, so the button is disabled on the account that is already primary.
        primaryButton.Bind(InputElement.IsEnabledProperty, new Binding("IsNotPrimary"));
        // An empty Binding sets Tag to the row's DataContext itself. OnSetPrimaryAccount acts only
        // when that value is an account.
        primaryButton.Bind(Control.TagProperty, new Binding());
        primaryButton.Click += OnSetPrimaryAccount;
        grid.Children.Add(primaryButton);

        var renameButton = new Button
        {
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Content = new IconView { Icon = "IconPencil", Size = 13 }
        };
        Grid.SetColumn(renameButton, 5);
        renameButton.Classes.Add("iconBtn");
        // Same Tag pattern as the primary button: the handler reads the account from the sender's
        // Tag.
        renameButton.Bind(Control.TagProperty, new Binding());
        renameButton.Click += OnRenameAccount;
        grid.Children.Add(renameButton);

        var deleteButton = new Button
        {
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Content = new IconView { Icon = "IconTrash", Size = 13 }
        };
        Grid.SetColumn(deleteButton, 6);
        deleteButton.Classes.Add("iconBtn");
        deleteButton.Classes.Add("danger");
        // Tag carries the account, so the delete handler knows which row it came from.
        deleteButton.Bind(Control.TagProperty, new Binding());
        deleteButton.Click += OnDeleteAccount;
        grid.Children.Add(deleteButton);

        // Added to root, outside the padded Border, so the line spans the full row width without
        // the 20-unit side padding.
        var divider = new Border { Height = 1 };
        BindResource(divider, Border.BackgroundProperty, "DividerSubtle");
        root.Children.Add(divider);

        return root;
    }

    /// <summary>
    /// GetResourceObservable resolves the key from the control's place in the tree and pushes a new
    /// value whenever the resource changes. A theme switch therefore restyles existing rows without
    /// rebuilding them.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // The markup extension is invoked directly, outside XAML loading, with a null service
        // provider.
        var value = new TExtension(key).ProvideValue(null!);
        // A binding result is attached so the text can follow later changes. Any other result is
        // written once as a fixed value and will not update afterwards.
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }
}
