/*
 * Builds the pack composer window in code: a DockPanel with a header, a toolbar holding the tab
 * strip and search field, a footer with a summary and actions, and a central page filled from a
 * template for the bound current tab. InitializeComponent runs BuildLayout, which registers the
 * view's local class-based styles and then builds the content tree. Colours and fonts come from
 * theme resource keys, through either a dynamic-resource setter or a resource observable, so they
 * follow resource changes without a rebuild. The controls reach the view model only through
 * bindings on DataContext: Tabs, Current, SearchText, HasSearch, TotalText, CanContinue and the
 * Cancel, ClearSearch and Continue commands.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Theme;

namespace Dallenex.Windows.Views.Packs;

public partial class PackComposerView : UserControl
{

    /// <summary>
    /// The whole tree comes from BuildLayout; nothing is loaded from markup here.
    /// </summary>
    private void InitializeComponent()
    {
        BuildLayout();
    }

    /// <summary>
    /// Order matters little for the styles, but the content must exist before the name scope is
    /// attached, since the scope is completed at once and accepts no later registrations.
    /// </summary>
    private void BuildLayout()
    {
        // The size is fixed at 820 by 640 rather than sized to content.
        Width = 820;
        Height = 640;
        BindResource(this, TemplatedControl.BackgroundProperty, "BackgroundPrimary");
        AddStyles();
        Content = BuildRoot();

        // A fresh, empty scope is attached to the view and completed at once, so the view is its
        // own name scope.
        var scope = new NameScope();
        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    private void AddStyles()
    {
        // Base tab look: transparent, borderless, 12-point secondary text. MinHeight 0 lets the
        // 6-pixel vertical padding alone decide the height.
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("tab"),
            new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 6)),
            new Setter(Layoutable.MinHeightProperty, 0d),
            new Setter(TemplatedControl.FontSizeProperty, 12d),
            ResourceSetter(TemplatedControl.ForegroundProperty, "TextSecondary")));

        // The hover selector goes through Template() to the ContentPresenter, so the presenter's
        // own background and foreground are the properties that change under the pointer.
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("tab").Class(":pointerover").Template().OfType<ContentPresenter>(),
            ResourceSetter(ContentPresenter.BackgroundProperty, "BackgroundSubtle"),
            ResourceSetter(ContentPresenter.ForegroundProperty, "TextPrimary")));

        // A tab carrying both "tab" and "active" switches to semi-bold accent text; the matching
        // presenter style below gives it the soft accent fill.
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("tab").Class("active"),
            new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
            ResourceSetter(TemplatedControl.ForegroundProperty, "Accent")));

        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("tab").Class("active").Template().OfType<ContentPresenter>(),
            ResourceSetter(ContentPresenter.BackgroundProperty, "AccentSoft")));

        // Added after the plain hover style, this one takes precedence for an active tab under the
        // pointer, so hovering keeps the accent colours instead of the neutral hover ones.
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("tab").Class("active").Class(":pointerover").Template().OfType<ContentPresenter>(),
            ResourceSetter(ContentPresenter.BackgroundProperty, "AccentSoft"),
            ResourceSetter(ContentPresenter.ForegroundProperty, "Accent")));

        // Tabs with the "vide" class are drawn at half opacity; they stay clickable.
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("tab").Class("vide"),
            new Setter(Visual.OpacityProperty, 0.5)));

        // Count badge: a corner radius of 9 rounds the ends into a pill, and MinWidth 22 keeps a
        // one-digit count from shrinking it to a narrow sliver.
        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("tabBadge"),
            ResourceSetter(Border.BackgroundProperty, "AccentFaint"),
            ResourceSetter(Border.BorderBrushProperty, "AccentSoft"),
            new Setter(Border.BorderThicknessProperty, new Thickness(1)),
            new Setter(Border.CornerRadiusProperty, new CornerRadius(9)),
            new Setter(Decorator.PaddingProperty, new Thickness(6, 0)),
            new Setter(Layoutable.MinWidthProperty, 22d),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

        // Child() matches only a TextBlock that is the Border's direct child, so text nested
        // deeper in a badge keeps its own style.
        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("tabBadge").Child().OfType<TextBlock>(),
            ResourceSetter(TextBlock.FontFamilyProperty, "FontMono"),
            new Setter(TextBlock.FontSizeProperty, 10d),
            new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            ResourceSetter(TextBlock.ForegroundProperty, "Accent"),
            new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

        // The search TextBox drops its own chrome because the toolbar's surrounding Border draws
        // the frame and background.
        Styles.Add(CreateStyle(x => x.OfType<TextBox>().Class("plainSearch"),
            new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
            new Setter(Layoutable.MinHeightProperty, 0d),
            new Setter(TemplatedControl.FontSizeProperty, 12d),
            ResourceSetter(TemplatedControl.ForegroundProperty, "TextPrimary")));

        // Focus and pointer-over each restyle PART_BorderElement, so both states are overridden to
        // keep the inner border invisible.
        Styles.Add(CreateStyle(x => x.OfType<TextBox>().Class("plainSearch").Class(":focus").Template().OfType<Border>().Name("PART_BorderElement"),
            new Setter(Border.BackgroundProperty, Brushes.Transparent),
            new Setter(Border.BorderThicknessProperty, new Thickness(0))));

        Styles.Add(CreateStyle(x => x.OfType<TextBox>().Class("plainSearch").Class(":pointerover").Template().OfType<Border>().Name("PART_BorderElement"),
            new Setter(Border.BackgroundProperty, Brushes.Transparent),
            new Setter(Border.BorderThicknessProperty, new Thickness(0))));

        Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("placesHeader"),
            new Setter(TextBlock.FontSizeProperty, 11d),
            new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            ResourceSetter(TextBlock.ForegroundProperty, "TextSecondary"),
            new Setter(Layoutable.MarginProperty, new Thickness(12, 12, 12, 6))));

        // Bottom padding of 10 leaves room after the last place entry.
        Styles.Add(CreateStyle(x => x.OfType<ListBox>().Class("places"),
            new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 10))));

        // Items get zero padding and MinHeight 0 so their templates decide the row height; the
        // 6-pixel side margin insets the rounded hover highlight.
        Styles.Add(CreateStyle(x => x.OfType<ListBox>().Class("places").Child().OfType<ListBoxItem>(),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
            new Setter(Layoutable.MinHeightProperty, 0d),
            new Setter(Layoutable.MarginProperty, new Thickness(6, 0)),
            new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4))));

        // Long place names are cut to one line with an ellipsis instead of wrapping.
        Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("placeLabel"),
            new Setter(TextBlock.FontSizeProperty, 13d),
            new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
            new Setter(TextBlock.MaxLinesProperty, 1),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

        Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("placeCount"),
            ResourceSetter(TextBlock.FontFamilyProperty, "FontMono"),
            new Setter(TextBlock.FontSizeProperty, 11d),
            ResourceSetter(TextBlock.ForegroundProperty, "TextSecondary"),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            new Setter(Layoutable.MarginProperty, new Thickness(8, 0, 0, 0))));

        Styles.Add(CreateStyle(x => x.OfType<CheckBox>().Class("pick"),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

        // A Transparent brush, unlike no brush, makes the whole row hit-testable, so :pointerover
        // fires anywhere in the row and not only over its text.
        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("pickRow"),
            new Setter(Border.BackgroundProperty, Brushes.Transparent)));

        Styles.Add(CreateStyle(x => x.OfType<Border>().Class("pickRow").Class(":pointerover"),
            ResourceSetter(Border.BackgroundProperty, "BackgroundSubtle")));

        Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("rowTitle"),
            new Setter(TextBlock.FontSizeProperty, 13d),
            new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
            ResourceSetter(TextBlock.ForegroundProperty, "TextPrimary"),
            new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
            new Setter(TextBlock.MaxLinesProperty, 1),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

        Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("rowMeta"),
            new Setter(TextBlock.FontSizeProperty, 10d),
            ResourceSetter(TextBlock.ForegroundProperty, "TextMuted"),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

        // Row metadata, score and result columns use the mono font so figures line up across rows.
        Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("rowElo"),
            ResourceSetter(TextBlock.FontFamilyProperty, "FontMono"),
            new Setter(TextBlock.FontSizeProperty, 10d),
            ResourceSetter(TextBlock.ForegroundProperty, "TextTertiary"),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

        Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("rowResult"),
            ResourceSetter(TextBlock.FontFamilyProperty, "FontMono"),
            new Setter(TextBlock.FontSizeProperty, 12d),
            new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
            ResourceSetter(TextBlock.ForegroundProperty, "TextSecondary"),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

        // The empty-list message wraps within 320 pixels and sits centred in whatever space the
        // list leaves.
        Styles.Add(CreateStyle(x => x.OfType<TextBlock>().Class("emptyList"),
            new Setter(TextBlock.FontSizeProperty, 12d),
            ResourceSetter(TextBlock.ForegroundProperty, "TextMuted"),
            new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center),
            new Setter(Layoutable.MaxWidthProperty, 320d),
            new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)));

        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("linkish"),
            new Setter(TemplatedControl.FontSizeProperty, 11d),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 3)),
            new Setter(Layoutable.MinHeightProperty, 0d)));

        // The close button is a bare glyph: no background, no border, muted foreground.
        Styles.Add(CreateStyle(x => x.OfType<Button>().Class("close"),
            new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 2)),
            ResourceSetter(TemplatedControl.ForegroundProperty, "TextMuted")));
    }

    private Control BuildRoot()
    {
        // Children dock in the order added. Header, rule and toolbar stack downward from the top;
        // footer and then its rule stack upward from the bottom, so the rule lands just above the
        // footer.
        var root = new DockPanel();
        root.Children.Add(BuildHeader());
        root.Children.Add(CreateRule("BorderMuted", Dock.Top));
        root.Children.Add(BuildToolbar());
        root.Children.Add(CreateRule("Divider", Dock.Top));
        root.Children.Add(BuildFooter());
        root.Children.Add(CreateRule("BorderMuted", Dock.Bottom));

        // The template ignores the item it receives and calls BuildComposerLayout, and it applies
        // only while Current is a PackComposerTab.
        var page = new ContentControl
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            ContentTemplate = new FuncDataTemplate<PackComposerTab>((_, _) => BuildComposerLayout()),
        };
        // The path resolves against the view's own DataContext. Each change of Current swaps
        // the content and runs the template again.
        page.Bind(ContentControl.ContentProperty, new Binding("Current"));
        // Added last, the page fills the space the docked children leave, as a DockPanel's last
        // child fills by default.
        root.Children.Add(page);
        return root;
    }

    private Control BuildHeader()
    {
        // Padding of 20 by 14 sets the header's inner margin.
        var header = new Border { Padding = new Thickness(20, 14) };
        DockPanel.SetDock(header, Dock.Top);
        BindResource(header, Border.BackgroundProperty, "BackgroundHeader");

        var bar = new DockPanel();
        header.Child = bar;

        // Added before the badge and titles so it claims the right edge first; it shares
        // CancelCommand with the footer's Cancel button.
        var closeButton = new Button { VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(closeButton, Dock.Right);
        closeButton.Classes.Add("close");
        // The accessible name goes through SetLocalized, so it may be a live binding or a fixed
        // value, depending on what the extension yields.
        SetLocalized(closeButton, AutomationProperties.NameProperty, "Feuilles.Fermer");
        closeButton.Bind(Button.CommandProperty, new Binding("CancelCommand"));
        closeButton.Content = CreateIcon("IconXmark", 13, "TextMuted");
        bar.Children.Add(closeButton);

        // The badge is a 44-pixel Panel: a tinted disc with a 20-point icon centred over it.
        var badge = new Panel
        {
            Width = 44,
            Height = 44,
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(badge, Dock.Left);
        var disc = new Ellipse { Width = 44, Height = 44 };
        BindResource(disc, Shape.FillProperty, "AccentFaint");
        badge.Children.Add(disc);
        var trayIcon = CreateIcon("IconTrayFullFill", 20, "Accent");
        trayIcon.HorizontalAlignment = HorizontalAlignment.Center;
        trayIcon.VerticalAlignment = VerticalAlignment.Center;
        badge.Children.Add(trayIcon);
        bar.Children.Add(badge);

        // The titles are the last child and take the remaining width between badge and close
        // button; the caption wraps there.
        var titles = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        var title = new TextBlock { Text = "Composer le paquet" };
        title.Classes.Add("title");
        BindResource(title, TextBlock.ForegroundProperty, "TextPrimary");
        titles.Children.Add(title);
        var caption = new TextBlock
        {
            Text = "Choisissez ce que le paquet contiendra.",
            TextWrapping = TextWrapping.Wrap,
        };
        caption.Classes.Add("caption");
        BindResource(caption, TextBlock.ForegroundProperty, "TextMuted");
        titles.Children.Add(caption);
        bar.Children.Add(titles);

        return header;
    }

    private Control BuildToolbar()
    {
        var toolbar = new Border { Padding = new Thickness(16, 10) };
        DockPanel.SetDock(toolbar, Dock.Top);

        // Tabs get the star column and the search box the Auto column, so widening the window
        // widens only the tab area.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        toolbar.Child = grid;

        var tabs = new ItemsControl
        {
            VerticalAlignment = VerticalAlignment.Center,
            ItemsPanel = TabsPanelTemplate,
            ItemTemplate = TabTemplate,
        };
        Grid.SetColumn(tabs, 0);
        // Tabs is drawn with the view's own panel and item templates.
        tabs.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tabs"));
        grid.Children.Add(tabs);

        // The search frame is fixed at 230 pixels wide; its colours come from theme keys.
        var search = new Border
        {
            Width = 230,
            Margin = new Thickness(12, 0, 0, 0),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(9, 5),
            VerticalAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(1),
        };
        Grid.SetColumn(search, 1);
        BindResource(search, Border.BackgroundProperty, "BackgroundElevated");
        BindResource(search, Border.BorderBrushProperty, "Border");
        grid.Children.Add(search);

        // Glass icon, text box and clear button share one row; the text box takes whatever width
        // the two icons leave.
        var field = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        search.Child = field;

        var glass = CreateIcon("IconMagnifyingglass", 11, "TextMuted");
        Grid.SetColumn(glass, 0);
        glass.Margin = new Thickness(0, 0, 6, 0);
        glass.VerticalAlignment = VerticalAlignment.Center;
        field.Children.Add(glass);

        var searchBox = new TextBox
        {
            Watermark = "Rechercher",
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(searchBox, 1);
        searchBox.Classes.Add("plainSearch");
        AutomationProperties.SetName(searchBox, "Rechercher");
        // Two-way, so typing updates SearchText and a reset from the view model, for example
        // through ClearSearchCommand, empties the box.
        searchBox.Bind(TextBox.TextProperty, new Binding("SearchText") { Mode = BindingMode.TwoWay });
        field.Children.Add(searchBox);

        var clearButton = new Button
        {
            Padding = new Thickness(2),
            MinHeight = 0,
            Content = CreateIcon("IconXmarkCircleFill", 11, "TextMuted"),
        };
        Grid.SetColumn(clearButton, 2);
        clearButton.Classes.Add("quiet");
        // The clear button appears only while HasSearch is true.
        clearButton.Bind(Visual.IsVisibleProperty, new Binding("HasSearch"));
        clearButton.Bind(Button.CommandProperty, new Binding("ClearSearchCommand"));
        AutomationProperties.SetName(clearButton, "Effacer la recherche");
        ToolTip.SetTip(clearButton, "Effacer la recherche");
        field.Children.Add(clearButton);

        return toolbar;
    }

    private Control BuildFooter()
    {
        var footer = new Border { Padding = new Thickness(20, 12) };
        DockPanel.SetDock(footer, Dock.Bottom);
        BindResource(footer, Border.BackgroundProperty, "BackgroundHeader");

        // As in the toolbar, the summary takes the star column and wraps, while the buttons keep
        // their natural width at the right.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        footer.Child = grid;

        var summary = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 9,
            Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(summary, 0);
        var trayIcon = CreateIcon("IconTrayFullFill", 12, "TextMuted");
        trayIcon.VerticalAlignment = VerticalAlignment.Center;
        summary.Children.Add(trayIcon);
        var summaryText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // TotalText supplies the summary wording; the view does no counting of its own.
        summaryText.Bind(TextBlock.TextProperty, new Binding("TotalText"));
        summaryText.Classes.Add("captionMedium");
        BindResource(summaryText, TextBlock.ForegroundProperty, "TextSecondary");
        summary.Children.Add(summaryText);
        grid.Children.Add(summary);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Grid.SetColumn(actions, 1);
        var cancelButton = new Button { Content = "Annuler" };
        cancelButton.Bind(Button.CommandProperty, new Binding("CancelCommand"));
        actions.Children.Add(cancelButton);
        var continueButton = new Button { Content = "Continuer…" };
        continueButton.Classes.Add("primary");
        continueButton.Bind(Button.CommandProperty, new Binding("ContinueCommand"));
        // CanContinue controls IsEnabled directly, next to whatever the command itself reports.
        continueButton.Bind(InputElement.IsEnabledProperty, new Binding("CanContinue"));
        actions.Children.Add(continueButton);
        grid.Children.Add(actions);

        return footer;
    }

    /// <summary>
    /// A one-pixel Border docked to the given side serves as a divider line, coloured from the
    /// given brush key.
    /// </summary>
    private static Border CreateRule(string brushKey, Dock dock)
    {
        var rule = new Border { Height = 1 };
        DockPanel.SetDock(rule, dock);
        BindResource(rule, Border.BackgroundProperty, brushKey);
        return rule;
    }

    /// <summary>
    /// The icon's foreground follows the resource key, so a theme change recolours it in place.
    /// </summary>
    private static IconView CreateIcon(string icon, double size, string brushKey)
    {
        var view = new IconView { Icon = icon, Size = size };
        BindResource(view, IconView.ForegroundProperty, brushKey);
        return view;
    }

    /// <summary>
    /// The selector function is handed to Style unchanged, and the setters are added in the order
    /// given.
    /// </summary>
    private static Style CreateStyle(Func<Selector?, Selector> selector, params Setter[] setters)
    {
        var style = new Style(selector);
        foreach (var setter in setters)
        {
            style.Setters.Add(setter);
        }
        return style;
    }

    /// <summary>
    /// The value is a dynamic resource reference rather than the resource's current value, so the
    /// style picks up later changes to the key.
    /// </summary>
    private static Setter ResourceSetter(AvaloniaProperty property, string key)
    {
        return new Setter(property, new DynamicResourceExtension(key));
    }

    /// <summary>
    /// GetResourceObservable yields the value now found for the key and pushes new values when the
    /// resource changes or the control moves to another resource scope.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }

    /// <summary>
    /// Handles both kinds of result from the localization extension: a binding is attached so the
    /// value can follow later changes, anything else is set once.
    /// </summary>
    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // ProvideValue is called with a null service provider, so the extension gets no markup
        // context here.
        var value = new TExtension(key).ProvideValue(null!);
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
