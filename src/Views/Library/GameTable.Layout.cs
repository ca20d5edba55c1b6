/*
 * Builds the GameTable control's whole visual tree in code: InitializeComponent stores
 * column-width resources and registers styles, then docks a sortable column header at the top, a
 * hidden footer at the bottom and a multi-select game list that fills the rest. Elements that must
 * be reached later are named in one NameScope as they are created. Once the tree is built, the
 * scope is completed and those named elements are copied into fields. Text comes from localization
 * keys through Localize, and colours, fonts and sizes come from theme resources looked up
 * dynamically, so resource changes re-style the control without rebuilding it.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Dallenex.Windows.Localization;

namespace Dallenex.Windows.Views.Library;

public partial class GameTable : UserControl
{
    /// <summary>
    /// These named elements are resolved at the end of InitializeComponent. The null! initializers
    /// only silence nullability warnings, so none of these fields may be read before that method
    /// has run.
    /// </summary>
    private TextBlock HeadWhite = null!, ArrowWhite = null!, HeadBlack = null!, ArrowBlack = null!, HeadResult = null!, ArrowResult = null!,
        HeadTime = null!, ArrowTime = null!, HeadMoves = null!, HeadEco = null!, ArrowEco = null!, HeadDate = null!, ArrowDate = null!,
        FooterLoading = null!, FooterCount = null!;
    private Button HeadTimeButton = null!, LoadMoreButton = null!;
    private Border Footer = null!;
    private ListBox Rows = null!;

    /// <summary>
    /// Builds everything in a fixed order. Column widths are stored as doubles (the d suffix) in
    /// the control's Resources, and styles are added before any child exists. Children go into the
    /// DockPanel as header, footer, then rows: the header docks top, the footer bottom, and the
    /// DockPanel gives the remaining space to its last child, so the list must stay last to fill
    /// the middle. The scope is attached and completed only after all three builders have
    /// registered their names. Only then are the fields fetched, using the same strings passed to
    /// Register.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Resources["ColStatus"] = 18d;
        Resources["ColWhite"] = 180d;
        Resources["ColBlack"] = 180d;
        Resources["ColResult"] = 80d;
        Resources["ColTags"] = 48d;
        Resources["ColTime"] = 70d;
        Resources["ColMoves"] = 64d;
        Resources["ColEco"] = 180d;
        Resources["ColAnalysis"] = 140d;
        Resources["ColDate"] = 110d;

        AddStyles();

        var root = new DockPanel();
        Content = root;

        root.Children.Add(BuildHeader(nameScope));
        root.Children.Add(BuildFooter(nameScope));
        root.Children.Add(BuildRows(nameScope));

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();

        TextBlock T(string name) => nameScope.Get<TextBlock>(name);
        (HeadWhite, ArrowWhite, HeadBlack, ArrowBlack, HeadResult, ArrowResult) = (T("HeadWhite"), T("ArrowWhite"), T("HeadBlack"), T("ArrowBlack"), T("HeadResult"), T("ArrowResult"));
        (HeadTime, ArrowTime, HeadMoves, HeadEco, ArrowEco, HeadDate, ArrowDate) = (T("HeadTime"), T("ArrowTime"), T("HeadMoves"), T("HeadEco"), T("ArrowEco"), T("HeadDate"), T("ArrowDate"));
        (FooterLoading, FooterCount, Footer, Rows) = (T("FooterLoading"), T("FooterCount"), nameScope.Get<Border>("Footer"), nameScope.Get<ListBox>("Rows"));
        (HeadTimeButton, LoadMoreButton) = (nameScope.Get<Button>("HeadTimeButton"), nameScope.Get<Button>("LoadMoreButton"));
    }

    /// <summary>
    /// Styles are appended in the order written, and when two matching rules set the same property
    /// the later one wins. Each combined-class rule, such as colHead plus active, therefore follows
    /// its base rule and overrides only the properties it repeats.
    /// </summary>
    private void AddStyles()
    {
        AddStyle(x => x.OfType<TextBlock>().Class("colHead"),
            new Setter(TextBlock.FontSizeProperty, 10d),
            new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
            new Setter(TextBlock.LetterSpacingProperty, 0.8),
            new Setter(TextBlock.ForegroundProperty, Resource("TextMuted")),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

        // An active header keeps the base size and weight but switches to the accent colour, the
        // same colour as its sort arrow.
        AddStyle(x => x.OfType<TextBlock>().Class("colHead").Class("active"),
            new Setter(TextBlock.ForegroundProperty, Resource("Accent")));

        AddStyle(x => x.OfType<TextBlock>().Class("sortArrow"),
            new Setter(TextBlock.FontSizeProperty, 8d),
            new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
            new Setter(TextBlock.ForegroundProperty, Resource("Accent")),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

        // Strips the button chrome so a sortable header looks like plain header text while still
        // showing a hand cursor. MinHeight 0 removes any minimum height the button would otherwise
        // impose on the header row.
        AddStyle(x => x.OfType<Button>().Class("colHeadButton"),
            new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
            new Setter(Layoutable.MinHeightProperty, 0d),
            new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));

        // Targets the ContentPresenter inside the button template, so that presenter's background
        // stays transparent while the pointer is over a header button.
        AddStyle(x => x.OfType<Button>().Class("colHeadButton").Class(":pointerover").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent));

        AddStyle(x => x.OfType<TextBlock>().Class("player"),
            new Setter(TextBlock.FontSizeProperty, 14d),
            new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            new Setter(TextBlock.ForegroundProperty, Resource("TextPrimary")),
            new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
            new Setter(TextBlock.MaxLinesProperty, 1),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

        // A player with the lost class is drawn lighter and in normal weight, and the you class
        // sets bold accent text. An element carrying both lost and you ends up bold and accent,
        // because the you rule comes later.
        AddStyle(x => x.OfType<TextBlock>().Class("player").Class("lost"),
            new Setter(TextBlock.FontWeightProperty, FontWeight.Normal),
            new Setter(TextBlock.ForegroundProperty, Resource("TextSecondary")));

        AddStyle(x => x.OfType<TextBlock>().Class("player").Class("you"),
            new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
            new Setter(TextBlock.ForegroundProperty, Resource("Accent")));

        AddStyle(x => x.OfType<TextBlock>().Class("elo"),
            new Setter(TextBlock.FontFamilyProperty, Resource("FontMono")),
            new Setter(TextBlock.FontSizeProperty, 12d),
            new Setter(TextBlock.ForegroundProperty, Resource("TextSecondary")),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

        AddStyle(x => x.OfType<TextBlock>().Class("result"),
            new Setter(TextBlock.FontSizeProperty, 12d),
            new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
            new Setter(TextBlock.ForegroundProperty, Resource("TextSecondary")),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

        // The won and lost classes also apply to result cells, where lost means the EvalNegative
        // colour rather than the dimmed player look, because each rule also requires its own base
        // class.
        AddStyle(x => x.OfType<TextBlock>().Class("result").Class("won"),
            new Setter(TextBlock.ForegroundProperty, Resource("EvalPositive")));

        AddStyle(x => x.OfType<TextBlock>().Class("result").Class("lost"),
            new Setter(TextBlock.ForegroundProperty, Resource("EvalNegative")));

        AddStyle(x => x.OfType<TextBlock>().Class("cellMono"),
            new Setter(TextBlock.FontFamilyProperty, Resource("FontMono")),
            new Setter(TextBlock.FontSizeProperty, 13d),
            new Setter(TextBlock.ForegroundProperty, Resource("TextSecondary")),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

        AddStyle(x => x.OfType<TextBlock>().Class("cellEco"),
            new Setter(TextBlock.FontSizeProperty, 13d),
            new Setter(TextBlock.ForegroundProperty, Resource("TextSecondary")),
            new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis),
            new Setter(TextBlock.MaxLinesProperty, 1),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

        AddStyle(x => x.OfType<TextBlock>().Class("cellDate"),
            new Setter(TextBlock.FontFamilyProperty, Resource("FontMono")),
            new Setter(TextBlock.FontSizeProperty, 12d),
            new Setter(TextBlock.ForegroundProperty, Resource("TextSecondary")),
            new Setter(TextBlock.MaxLinesProperty, 1),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

        AddStyle(x => x.OfType<TextBlock>().Class("progressPct"),
            new Setter(TextBlock.FontFamilyProperty, Resource("FontMono")),
            new Setter(TextBlock.FontSizeProperty, 11d),
            new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
            new Setter(TextBlock.ForegroundProperty, Resource("Accent")),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

        AddStyle(x => x.OfType<TextBlock>().Class("analysisNote"),
            new Setter(TextBlock.FontSizeProperty, 10d),
            new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
            new Setter(TextBlock.ForegroundProperty, Resource("TextSecondary")),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

        AddStyle(x => x.OfType<TextBlock>().Class("accuracy"),
            new Setter(TextBlock.FontFamilyProperty, Resource("FontMono")),
            new Setter(TextBlock.FontSizeProperty, 11d),
            new Setter(TextBlock.FontWeightProperty, FontWeight.Medium),
            new Setter(TextBlock.ForegroundProperty, Resource("TextSecondary")),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

        // The pos and neg classes replace the base TextSecondary colour of an accuracy figure with
        // a positive or soft negative evaluation colour.
        AddStyle(x => x.OfType<TextBlock>().Class("accuracy").Class("pos"),
            new Setter(TextBlock.ForegroundProperty, Resource("EvalPositive")));

        AddStyle(x => x.OfType<TextBlock>().Class("accuracy").Class("neg"),
            new Setter(TextBlock.ForegroundProperty, Resource("EvalNegativeSoft")));

        AddStyle(x => x.OfType<TextBlock>().Class("badgeSymbol"),
            new Setter(TextBlock.FontSizeProperty, 10d),
            new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

        AddStyle(x => x.OfType<TextBlock>().Class("badgeCount"),
            new Setter(TextBlock.FontFamilyProperty, Resource("FontMono")),
            new Setter(TextBlock.FontSizeProperty, 10d),
            new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            new Setter(TextBlock.ForegroundProperty, Resource("TextSecondary")),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

        AddStyle(x => x.OfType<TextBlock>().Class("tagOverflow"),
            new Setter(TextBlock.FontFamilyProperty, Resource("FontMono")),
            new Setter(TextBlock.FontSizeProperty, 9d),
            new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
            new Setter(TextBlock.ForegroundProperty, Resource("TextSecondary")),
            new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

        // Removes the list's own background, padding and border, so no extra inset sits between
        // the list edge and its rows.
        AddStyle(x => x.OfType<ListBox>().Class("gameRows"),
            new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
            new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)));

        // Child() matches only ListBoxItem containers directly under the list. Each row gets no
        // padding, square corners and a 2-pixel gap below it from the bottom margin.
        AddStyle(x => x.OfType<ListBox>().Class("gameRows").Child().OfType<ListBoxItem>(),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
            new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 2)),
            new Setter(Layoutable.MinHeightProperty, 0d),
            new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
            new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)));

        // Hover and selection colours are set on the presenter inside each item's template, where
        // the item background is drawn.
        AddStyle(x => x.OfType<ListBox>().Class("gameRows").Child().OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, Resource("RowHover")));

        AddStyle(x => x.OfType<ListBox>().Class("gameRows").Child().OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, Resource("RowSelected")));

        // When both pseudo-classes apply, a selected row under the pointer still shows RowSelected
        // rather than RowHover, so hovering never hides the selection.
        AddStyle(x => x.OfType<ListBox>().Class("gameRows").Child().OfType<ListBoxItem>().Class(":selected").Class(":pointerover").Template().OfType<ContentPresenter>(),
            new Setter(ContentPresenter.BackgroundProperty, Resource("RowSelected")));

        AddStyle(x => x.OfType<Button>().Class("footerButton"),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 3, 8, 3)),
            new Setter(TemplatedControl.FontSizeProperty, 11d));
    }

    /// <summary>
    /// Builds the header as a ten-column grid. Column 0 is left empty, sort buttons sit in columns
    /// 1, 2, 3, 5, 7 and 9, and plain labels sit in columns 4, 6 and 8. Every cell except the date
    /// gets a 12-pixel right margin as the gutter between columns.
    /// </summary>
    private Border BuildHeader(INameScope nameScope)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30, GridUnitType.Pixel) });
        // The two player columns share the star space with the opening column. The fixed columns
        // take 30+92+60+152+110 = 444 pixels. With 876 pixels inside the padding and the Auto
        // columns empty, 432 pixels remain, giving 144 to each star column. With 1176 pixels, 732
        // remain: the player columns stop at their 192 maximum and the opening column takes the
        // other 348.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 120, MaxWidth = 192 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 120, MaxWidth = 192 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92, GridUnitType.Pixel) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60, GridUnitType.Pixel) });
        // These Auto columns hold the time and moves headers, which start hidden, so the columns
        // measure to zero until the headers are shown. They then take the fixed 70 and 64 widths
        // set on those headers plus the 12-pixel margin.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The opening column is star sized like the player columns but is never narrower than 92
        // pixels and has no upper limit, so it absorbs width the capped player columns cannot
        // take.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 92 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(152, GridUnitType.Pixel) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110, GridUnitType.Pixel) });

        // The button is stretched to fill its column, making the whole cell clickable, while its
        // content stays left-aligned.
        var white = SortHeader(nameScope, 1, "Bibliotheque.Blanc", "HeadWhite", "ArrowWhite", HorizontalAlignment.Left, OnSortWhite);
        white.Margin = new Thickness(0, 0, 12, 0);
        white.HorizontalAlignment = HorizontalAlignment.Stretch;
        grid.Children.Add(white);

        var black = SortHeader(nameScope, 2, "Bibliotheque.Noir", "HeadBlack", "ArrowBlack", HorizontalAlignment.Left, OnSortBlack);
        black.Margin = new Thickness(0, 0, 12, 0);
        black.HorizontalAlignment = HorizontalAlignment.Stretch;
        grid.Children.Add(black);

        var result = SortHeader(nameScope, 3, "Bibliotheque.Resultat", "HeadResult", "ArrowResult", HorizontalAlignment.Center, OnSortResult);
        result.Margin = new Thickness(0, 0, 12, 0);
        result.HorizontalAlignment = HorizontalAlignment.Stretch;
        grid.Children.Add(result);

        var tags = new TextBlock { Margin = new Thickness(0, 0, 12, 0), HorizontalAlignment = HorizontalAlignment.Left };
        tags.Classes.Add("colHead");
        Grid.SetColumn(tags, 4);
        Localize(tags, TextBlock.TextProperty, "Bibliotheque.Tags");
        grid.Children.Add(tags);

        // The time header is the only sort header kept at a fixed width instead of stretching,
        // with its text right-aligned.
        var time = SortHeader(nameScope, 5, "Bibliotheque.Cadence", "HeadTime", "ArrowTime", HorizontalAlignment.Right, OnSortTime);
        // The button itself is registered as well as its label and arrow, so the whole time header
        // can be shown or hidden through the HeadTimeButton field.
        Register(nameScope, "HeadTimeButton", time);
        time.Margin = new Thickness(0, 0, 12, 0);
        time.IsVisible = false;
        time.Width = 70;
        grid.Children.Add(time);

        // The moves header is a plain label rather than a sort button. It is hidden like the time
        // header and centred within a fixed 64-pixel width.
        var moves = Register(nameScope, "HeadMoves", new TextBlock
        {
            Margin = new Thickness(0, 0, 12, 0),
            IsVisible = false,
            Width = 64,
            TextAlignment = TextAlignment.Center,
        });
        moves.Classes.Add("colHead");
        Grid.SetColumn(moves, 6);
        Localize(moves, TextBlock.TextProperty, "Bibliotheque.Coups");
        grid.Children.Add(moves);

        var eco = SortHeader(nameScope, 7, "Bibliotheque.Ouverture", "HeadEco", "ArrowEco", HorizontalAlignment.Left, OnSortEco);
        eco.Margin = new Thickness(0, 0, 12, 0);
        eco.HorizontalAlignment = HorizontalAlignment.Stretch;
        grid.Children.Add(eco);

        var analysis = new TextBlock { Margin = new Thickness(0, 0, 12, 0), HorizontalAlignment = HorizontalAlignment.Left };
        analysis.Classes.Add("colHead");
        Grid.SetColumn(analysis, 8);
        Localize(analysis, TextBlock.TextProperty, "Bibliotheque.Analyse");
        grid.Children.Add(analysis);

        var date = SortHeader(nameScope, 9, "Bibliotheque.Date", "HeadDate", "ArrowDate", HorizontalAlignment.Right, OnSortDate);
        date.HorizontalAlignment = HorizontalAlignment.Stretch;
        grid.Children.Add(date);

        // Only a half-pixel bottom border is drawn, separating the header from the list below.
        var header = new Border
        {
            Padding = new Thickness(12, 6, 12, 6),
            BorderThickness = new Thickness(0, 0, 0, 0.5),
            Child = grid,
        };
        DockPanel.SetDock(header, Dock.Top);
        BindResource(header, Border.BackgroundProperty, "BackgroundHeader");
        BindResource(header, Border.BorderBrushProperty, "BorderMuted");
        return header;
    }

    /// <summary>
    /// Builds the footer bar, which is hidden as a whole. The count text sits on the left, and a
    /// loading label and a load-more button are docked right. The label and button start hidden and
    /// the count starts empty.
    /// </summary>
    private Border BuildFooter(INameScope nameScope)
    {
        var loading = Register(nameScope, "FooterLoading", new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false,
        });
        Localize(loading, TextBlock.TextProperty, "Bibliotheque.Chargement");
        BindResource(loading, TextBlock.FontSizeProperty, "FontSizeCaption");
        BindResource(loading, TextBlock.ForegroundProperty, "TextMuted");

        // The label comes from a localization key set on the Content property, so the button shows
        // text rather than a nested control.
        var loadMore = Register(nameScope, "LoadMoreButton", new Button { IsVisible = false });
        loadMore.Classes.Add("footerButton");
        Localize(loadMore, ContentControl.ContentProperty, "Bibliotheque.Charger");
        loadMore.Click += OnLoadMore;

        // The actions panel is added before the count so it claims the right edge first. The
        // count, added last, fills whatever width is left.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        DockPanel.SetDock(actions, Dock.Right);
        actions.Children.Add(loading);
        actions.Children.Add(loadMore);

        var count = Register(nameScope, "FooterCount", new TextBlock
        {
            Text = "",
            VerticalAlignment = VerticalAlignment.Center,
        });
        BindResource(count, TextBlock.FontSizeProperty, "FontSizeCaption");
        BindResource(count, TextBlock.ForegroundProperty, "TextSecondary");

        var panel = new DockPanel();
        panel.Children.Add(actions);
        panel.Children.Add(count);

        var footer = Register(nameScope, "Footer", new Border
        {
            IsVisible = false,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(12, 6, 12, 6),
            Child = panel,
        });
        DockPanel.SetDock(footer, Dock.Bottom);
        BindResource(footer, Border.BackgroundProperty, "BackgroundElevated");
        BindResource(footer, Border.BorderBrushProperty, "Divider");
        return footer;
    }

    private ListBox BuildRows(INameScope nameScope)
    {
        // Multiple selection lets Ctrl and Shift clicks add rows to the selection. Horizontal scrolling
        // is disabled so rows are measured to the viewport width and the star columns shrink
        // instead of overflowing.
        var rows = Register(nameScope, "Rows", new ListBox { SelectionMode = SelectionMode.Multiple });
        rows.Classes.Add("gameRows");
        // The template is chosen only for GameRow items. Its lambda ignores both the item and the
        // name scope and builds a fresh row with BuildGameRow(null). The list sets each generated
        // row's DataContext to its item.
        rows.ItemTemplate = new FuncDataTemplate<GameRow>((_, _) => BuildGameRow(null));
        ScrollViewer.SetHorizontalScrollBarVisibility(rows, ScrollBarVisibility.Disabled);
        Localize(rows, AutomationProperties.NameProperty, "Bibliotheque.ToutesParties");

        rows.DoubleTapped += OnRowDoubleTapped;
        rows.ContextRequested += OnRowContextRequested;
        rows.SelectionChanged += OnSelectionChanged;
        // This handler is added with handledEventsToo because the list item marks a press as
        // handled while it updates the selection. A plain += subscription would then miss presses
        // on rows. The move and release handlers are attached normally.
        rows.AddHandler(InputElement.PointerPressedEvent, OnGamePointerPressed, RoutingStrategies.Bubble, handledEventsToo: true);
        rows.PointerMoved += OnGamePointerMoved;
        rows.PointerReleased += OnGamePointerReleased;
        return rows;
    }

    /// <summary>
    /// Builds one sortable header: a label and a sort arrow side by side inside a chrome-less
    /// button placed in the given grid column. One localization key drives both the visible label
    /// and the button's automation name, so the accessible name does not include the arrow glyph.
    /// </summary>
    private static Button SortHeader(INameScope nameScope, int column, string key, string headName, string arrowName,
        HorizontalAlignment contentAlignment, EventHandler<RoutedEventArgs> onClick)
    {
        var head = Register(nameScope, headName, new TextBlock());
        head.Classes.Add("colHead");
        Localize(head, TextBlock.TextProperty, key);

        // The arrow starts hidden, so no header shows a sort direction until the arrow's
        // visibility is changed through its field.
        var arrow = Register(nameScope, arrowName, new TextBlock { Text = "▼", IsVisible = false });
        arrow.Classes.Add("sortArrow");

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        content.Children.Add(head);
        content.Children.Add(arrow);

        var button = new Button { HorizontalContentAlignment = contentAlignment, Content = content };
        button.Classes.Add("colHeadButton");
        Grid.SetColumn(button, column);
        Localize(button, AutomationProperties.NameProperty, key);
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// Wraps one selector and its setters in a Style appended to this control's Styles. Later calls
    /// take precedence over earlier ones that set the same property on the same element.
    /// </summary>
    private void AddStyle(Func<Selector?, Selector> selector, params SetterBase[] setters)
    {
        var style = new Style(selector);
        foreach (var setter in setters)
            style.Setters.Add(setter);
        Styles.Add(style);
    }

    /// <summary>
    /// Creates a dynamic resource reference for use as a setter value, so the value follows later
    /// changes to the resource, such as a theme switch.
    /// </summary>
    private static DynamicResourceExtension Resource(string key) => new DynamicResourceExtension(key);

    /// <summary>
    /// Binds the property to an observable of the resource looked up from the element. The value
    /// updates whenever that lookup result changes, including when the element joins a tree that
    /// provides the resource.
    /// </summary>
    private static void BindResource(StyledElement element, AvaloniaProperty property, string key) =>
        element.Bind(property, element.GetResourceObservable(key));

    /// <summary>
    /// Applies a localized value through TExtension, which is given no service provider. If the
    /// result is a binding, the property is bound and follows it; any other value, including null,
    /// is set once and never updated.
    /// </summary>
    private static void Localize(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        object? value = new TExtension(key).ProvideValue(null!);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// Gives an element its Name and registers it under the same string, returning the element so
    /// creation and registration fit in one expression. It must run before InitializeComponent
    /// completes the scope, and each name should be used only once per scope.
    /// </summary>
    private static T Register<T>(INameScope nameScope, string name, T element) where T : StyledElement
    {
        element.Name = name;
        nameScope.Register(name, element);
        return element;
    }
}
