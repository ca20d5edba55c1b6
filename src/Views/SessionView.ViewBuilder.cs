/*
 * Builds the session screen's whole control tree in code. It creates a three-column root grid with
 * the board column on the left, a draggable splitter in the middle and an inspector on the right,
 * which splits again into a moves column and an analysis column. InitializeLayout creates each
 * control, places it with grid row and column settings, and registers the controls that other code
 * looks up into one NameScope. That scope is attached to the view and completed only after every
 * element exists. Theme values arrive through BindResource, which binds to resource observables so
 * controls follow resource changes, and localized strings arrive through SetLocalized, which runs
 * a TExtension against a small LocalizationTarget and then binds or sets its result.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Theme;
using Dallenex.Windows.Views.Explorer;
using Dallenex.Windows.Views.Inspector;
using Dallenex.Windows.Views.InspectorPanels;
using Dallenex.Windows.Views.MoveList;
using Dallenex.Windows.Views.Session;
using Dallenex.Windows.Chess;

namespace Dallenex.Windows.Views;

public partial class SessionView : UserControl
{
    /// <summary>
    /// Every name passed to Named here is distinct. This matters because NameScope.Register rejects
    /// a second, different element under a name that is already registered.
    /// </summary>
    private void InitializeLayout()
    {
        // Collects every named element as it is created. It is attached to the view and completed
        // only at the very end, after all registrations.
        var nameScope = new NameScope();

        // Sets Name and registers the element in one step, then returns it unchanged so a
        // constructor expression can be wrapped inline.
        T Named<T>(T element, string name) where T : StyledElement
        {
            element.Name = name;
            nameScope.Register(name, element);
            return element;
        }

        // Header buttons carry only an icon, so the same localized key supplies both the
        // automation name and the tooltip. That gives screen readers and mouse users the same
        // label.
        Button HeaderButton(string name, string labelKey, IconView icon)
        {
            var button = Named(new Button { Padding = new Thickness(5, 2, 5, 2), Content = icon }, name);
            button.Classes.Add("quiet");
            SetLocalized(button, AutomationProperties.NameProperty, labelKey);
            SetLocalized(button, ToolTip.TipProperty, labelKey);
            return button;
        }

        // Navigation buttons are not named. The Click handler is attached here, and the foreground
        // comes from a resource key so each caller chooses its tint, such as TextSecondary or
        // TextDisabled.
        Button NavButton(string labelKey, string foregroundKey, IconView icon, EventHandler<RoutedEventArgs> onClick)
        {
            var button = new Button { Width = 32, Height = 24, Padding = new Thickness(0), Content = icon };
            button.Classes.Add("quiet");
            button.Click += onClick;
            SetLocalized(button, AutomationProperties.NameProperty, labelKey);
            BindResource(button, TemplatedControl.ForegroundProperty, foregroundKey);
            return button;
        }

        // The view can take keyboard focus itself.
        Focusable = true;
        BindResource(this, TemplatedControl.BackgroundProperty, "BackgroundPrimary");

        // Root columns are a star board column (at least 320), a 4px splitter track and a 600px
        // inspector clamped to 240–880. In a 1000px window the board gets 1000 − 4 − 600 = 396px,
        // and dragging the splitter trades width between the star column and the pixel column.
        var rootGrid = Named(new Grid { ClipToBounds = true }, "RootGrid");
        Content = rootGrid;
        rootGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 320 });
        rootGrid.ColumnDefinitions.Add(new ColumnDefinition(4, GridUnitType.Pixel));
        rootGrid.ColumnDefinitions.Add(new ColumnDefinition(600, GridUnitType.Pixel) { MinWidth = 240, MaxWidth = 880 });

        // Board column
        var centerColumn = Named(new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto,Auto,Auto"),
            ClipToBounds = true
        }, "CenterColumn");
        // Center rows are, in order: toolbar, top player bar, breadcrumb, the star board row that
        // takes all leftover height, bottom player bar, siblings host and ghost band.
        Grid.SetColumn(centerColumn, 0);
        rootGrid.Children.Add(centerColumn);

        var toolbar = Named(new SessionToolbar(), "Toolbar");
        Grid.SetRow(toolbar, 0);
        centerColumn.Children.Add(toolbar);

        var topBar = Named(new PlayerInfoBar { Margin = new Thickness(12, 4, 12, 0) }, "TopBar");
        Grid.SetRow(topBar, 1);
        centerColumn.Children.Add(topBar);

        var breadcrumb = Named(new VariationBreadcrumb(), "Breadcrumb");
        Grid.SetRow(breadcrumb, 2);
        centerColumn.Children.Add(breadcrumb);

        // The eval bar is added before the board, so it comes first in the row's child order.
        var boardRow = Named(new BoardCenterRow { Margin = new Thickness(8, 6, 8, 6) }, "BoardRow");
        Grid.SetRow(boardRow, 3);
        centerColumn.Children.Add(boardRow);
        boardRow.Children.Add(Named(new EvalBarControl(), "EvalBar"));
        boardRow.Children.Add(Named(new BoardControl(), "Board"));

        var bottomBar = Named(new PlayerInfoBar { Margin = new Thickness(12, 0, 12, 4) }, "BottomBar");
        Grid.SetRow(bottomBar, 4);
        centerColumn.Children.Add(bottomBar);

        // The siblings bar sits inside a fixed 30px border. The row keeps its height while the bar
        // is hidden, so showing or hiding it does not shift the board.
        var siblingsHost = new Border { Height = 30 };
        Grid.SetRow(siblingsHost, 5);
        centerColumn.Children.Add(siblingsHost);
        siblingsHost.Child = Named(new SiblingsBar { IsVisible = false }, "Siblings");

        // The ghost band also has a fixed height of 22px, so its row reserves the same space
        // whether or not its contents are visible.
        var ghostBand = Named(new Border { Height = 22 }, "GhostBand");
        Grid.SetRow(ghostBand, 6);
        centerColumn.Children.Add(ghostBand);

        // The band's contents start hidden. Only this inner panel toggles, while the outer 22px
        // border stays.
        var ghostBandInner = Named(new DockPanel
        {
            IsVisible = false,
            Margin = new Thickness(16, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Center
        }, "GhostBandInner");
        ghostBand.Child = ghostBandInner;

        // The key text is docked right and added before the labels. A DockPanel's last child fills
        // the remaining space, so the labels take whatever the keys leave over.
        var ghostBandKeys = Named(new TextBlock { VerticalAlignment = VerticalAlignment.Center }, "GhostBandKeys");
        DockPanel.SetDock(ghostBandKeys, Dock.Right);
        BindResource(ghostBandKeys, TextBlock.FontSizeProperty, "FontSizeCaption");
        BindResource(ghostBandKeys, TextBlock.ForegroundProperty, "TextDisabled");
        ghostBandInner.Children.Add(ghostBandKeys);

        var ghostBandLabels = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        ghostBandInner.Children.Add(ghostBandLabels);

        var ghostBandTitle = Named(new TextBlock { FontWeight = FontWeight.SemiBold }, "GhostBandTitle");
        BindResource(ghostBandTitle, TextBlock.FontSizeProperty, "FontSizeCaption");
        BindResource(ghostBandTitle, TextBlock.ForegroundProperty, "Accent");
        ghostBandLabels.Children.Add(ghostBandTitle);

        var ghostBandText = Named(new TextBlock(), "GhostBandText");
        BindResource(ghostBandText, TextBlock.FontSizeProperty, "FontSizeCaption");
        // A polite live setting lets screen readers announce changes to this text without
        // interrupting the user.
        AutomationProperties.SetLiveSetting(ghostBandText, AutomationLiveSetting.Polite);
        BindResource(ghostBandText, TextBlock.ForegroundProperty, "TextSecondary");
        ghostBandLabels.Children.Add(ghostBandText);

        // Splitter between board and inspector
        var inspectorSplitter = Named(new GridSplitter
        {
            Focusable = false,
            ResizeDirection = GridResizeDirection.Columns
        }, "InspectorSplitter");
        // This splitter sits in the 4px column between the board and the inspector. It is not
        // focusable, so it is resized by dragging rather than from the keyboard.
        Grid.SetColumn(inspectorSplitter, 1);
        SetLocalized(inspectorSplitter, AutomationProperties.NameProperty, "Session.PoigneeInspecteur");
        BindResource(inspectorSplitter, TemplatedControl.BackgroundProperty, "Divider");
        rootGrid.Children.Add(inspectorSplitter);

        // Inspector
        var inspectorHost = Named(new Border(), "InspectorHost");
        // The inspector host fills the third root column, so its width follows the splitter within
        // the 240–880 range.
        Grid.SetColumn(inspectorHost, 2);
        BindResource(inspectorHost, Border.BackgroundProperty, "BackgroundPanel");
        rootGrid.Children.Add(inspectorHost);

        var inspectorGrid = Named(new Grid { ClipToBounds = true }, "InspectorGrid");
        inspectorHost.Child = inspectorGrid;
        // Moves and analysis columns share the inspector width equally because both are 1-star.
        // The middle Auto column takes the divider's 5px, so a 600px inspector gives each column
        // 297.5px, subject to the 240 and MinimumColonneAnalyse minimums.
        inspectorGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 240 });
        inspectorGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        inspectorGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = MinimumColonneAnalyse });

        var movesColumn = Named(new Grid
        {
            ClipToBounds = true,
            RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto,Auto,Auto,Auto")
        }, "MovesColumn");
        // The moves column's rows are: header, star move list, top rule, nav bar, bottom rule,
        // branches panel and notes panel.
        Grid.SetColumn(movesColumn, 0);
        inspectorGrid.Children.Add(movesColumn);

        var movesHeader = new Border { Padding = new Thickness(12, 8, 12, 8) };
        Grid.SetRow(movesHeader, 0);
        BindResource(movesHeader, Border.BackgroundProperty, "BackgroundHeader");
        movesColumn.Children.Add(movesHeader);

        // The title takes the star column and the header buttons are pushed right in the Auto
        // column.
        var movesHeaderGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        movesHeader.Child = movesHeaderGrid;

        var movesTitle = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            LetterSpacing = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        SetLocalized(movesTitle, TextBlock.TextProperty, "Session.Coups");
        BindResource(movesTitle, TextBlock.FontSizeProperty, "FontSizeCaption");
        BindResource(movesTitle, TextBlock.ForegroundProperty, "TextMuted");
        movesHeaderGrid.Children.Add(movesTitle);

        var movesHeaderButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        Grid.SetColumn(movesHeaderButtons, 1);
        movesHeaderGrid.Children.Add(movesHeaderButtons);

        // The text-size button is reachable by the name TextScaleButton through HeaderButton's
        // registration.
        movesHeaderButtons.Children.Add(HeaderButton("TextScaleButton", "Session.TailleTexteCoupsLignes",
            new IconView { Icon = "IconTextformatSize", Size = 11 }));

        var variationModeButton = HeaderButton("VariationModeButton", "Session.VariantesToutesCliquerPrincipales",
            new IconView { Icon = "IconArrowTriangleBranch", Size = 11 });
        // Each toggle button's handler is attached after HeaderButton returns, because
        // HeaderButton does not take a handler.
        variationModeButton.Click += OnVariationMode;
        movesHeaderButtons.Children.Add(variationModeButton);

        // The comments icon is registered under its own name, so code can reach the icon
        // separately from the button that wraps it.
        var commentsIcon = Named(new IconView { Icon = "IconTextBubbleFill", Size = 11 }, "CommentsIcon");
        var commentsButton = HeaderButton("CommentsButton", "Session.CommentairesExtraits", commentsIcon);
        commentsButton.Click += OnCommentsToggle;
        movesHeaderButtons.Children.Add(commentsButton);

        var analysisColumnButton = HeaderButton("AnalysisColumnButton", "Session.MasquerAnalyse",
            new IconView { Icon = "IconSidebarTrailing", Size = 11 });
        analysisColumnButton.Click += OnAnalysisColumnToggle;
        movesHeaderButtons.Children.Add(analysisColumnButton);

        // The move list takes the star row, so it absorbs height changes but never drops below
        // 80px.
        var moveList = Named(new MoveListControl { MinHeight = 80, ClipToBounds = true }, "MoveList");
        Grid.SetRow(moveList, 1);
        movesColumn.Children.Add(moveList);

        var navTopRule = new Border { Height = 1 };
        Grid.SetRow(navTopRule, 2);
        BindResource(navTopRule, Border.BackgroundProperty, "BorderMuted");
        movesColumn.Children.Add(navTopRule);

        var navBar = new Border { Padding = new Thickness(0, 6, 0, 6) };
        Grid.SetRow(navBar, 3);
        BindResource(navBar, Border.BackgroundProperty, "BackgroundSubtle");
        movesColumn.Children.Add(navBar);

        var navButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        navBar.Child = navButtons;

        // The four basic navigation buttons call OnNavStart, OnNavPrev, OnNavNext and OnNavEnd in
        // left-to-right order.
        navButtons.Children.Add(NavButton("Session.DebutPartie", "TextSecondary",
            new IconView { Icon = "IconBackwardEndFill", Size = 12 }, OnNavStart));
        navButtons.Children.Add(NavButton("Session.CoupPrecedent", "TextSecondary",
            new IconView { Icon = "IconChevronBackward", Size = 12 }, OnNavPrev));
        navButtons.Children.Add(NavButton("Session.CoupSuivant", "TextSecondary",
            new IconView { Icon = "IconChevronForward", Size = 12 }, OnNavNext));
        navButtons.Children.Add(NavButton("Session.FinPartie", "TextSecondary",
            new IconView { Icon = "IconForwardEndFill", Size = 12 }, OnNavEnd));

        // A thin vertical rule separates plain move navigation from the mistake-jumping buttons.
        var navSeparator = new Border { Width = 1, Height = 16, VerticalAlignment = VerticalAlignment.Center };
        BindResource(navSeparator, Border.BackgroundProperty, "BorderMuted");
        navButtons.Children.Add(navSeparator);

        // Unlike the plain navigation buttons, the mistake buttons are named, get tooltips, start
        // disabled and use the TextDisabled foreground.
        var prevMistakeButton = Named(NavButton("Session.FautePrecedente", "TextDisabled",
            new IconView { Icon = "IconChevronLeft2", Size = 12, StrokeThickness = 2.4 }, OnPrevMistake), "PrevMistakeButton");
        prevMistakeButton.IsEnabled = false;
        SetLocalized(prevMistakeButton, ToolTip.TipProperty, "Session.FautePrecedente");
        navButtons.Children.Add(prevMistakeButton);

        var nextMistakeButton = Named(NavButton("Session.FauteSuivante", "TextDisabled",
            new IconView { Icon = "IconChevronRight2", Size = 12, StrokeThickness = 2.4 }, OnNextMistake), "NextMistakeButton");
        nextMistakeButton.IsEnabled = false;
        SetLocalized(nextMistakeButton, ToolTip.TipProperty, "Session.FauteSuivante");
        navButtons.Children.Add(nextMistakeButton);

        var navBottomRule = new Border { Height = 1 };
        Grid.SetRow(navBottomRule, 4);
        BindResource(navBottomRule, Border.BackgroundProperty, "BorderMuted");
        movesColumn.Children.Add(navBottomRule);

        // Branches and notes fill the two Auto rows at the bottom of the moves column, so their
        // height follows their content.
        var branches = Named(new BranchesPanel(), "Branches");
        Grid.SetRow(branches, 5);
        movesColumn.Children.Add(branches);

        var notes = Named(new NotesPanel(), "Notes");
        Grid.SetRow(notes, 6);
        movesColumn.Children.Add(notes);

        // A 5px transparent divider sits in the inspector's Auto column, so its own width sets
        // that column's width.
        var columnDivider = Named(new GridSplitter
        {
            Width = 5,
            Background = Brushes.Transparent,
            Focusable = false,
            ResizeDirection = GridResizeDirection.Columns
        }, "ColumnDivider");
        Grid.SetColumn(columnDivider, 1);
        SetLocalized(columnDivider, AutomationProperties.NameProperty, "Session.PoigneeColonnes");
        // The template lambda ignores its arguments and takes the divider's whole look from
        // BuildColumnDividerVisual each time the template is applied.
        columnDivider.Template = new FuncControlTemplate((_, _) => BuildColumnDividerVisual());
        inspectorGrid.Children.Add(columnDivider);

        // Analysis column
        var analysisColumn = Named(new Grid
        {
            ClipToBounds = true,
            RowDefinitions = new RowDefinitions("Auto,Auto,*")
        }, "AnalysisColumn");
        // The analysis column's rows are: the Auto top block, the explorer splitter and the star
        // explorer panel.
        Grid.SetColumn(analysisColumn, 2);
        inspectorGrid.Children.Add(analysisColumn);

        var analysisTop = Named(new Grid
        {
            ClipToBounds = true,
            RowDefinitions = new RowDefinitions("*,Auto,Auto")
        }, "AnalysisTop");
        // Inside the top block, row 0 is a star area holding the analysis and review panels, then
        // the ghost splitter and the ghost panel.
        Grid.SetRow(analysisTop, 0);
        analysisColumn.Children.Add(analysisTop);

        var analysisReview = Named(new Grid
        {
            ClipToBounds = true,
            RowDefinitions = new RowDefinitions("*,Auto")
        }, "AnalysisReview");
        // The analysis panel fills the star row, and the review panel sits below it in an Auto row
        // and starts hidden.
        Grid.SetRow(analysisReview, 0);
        analysisTop.Children.Add(analysisReview);

        var analysis = Named(new AnalysisPanel { ClipToBounds = true }, "Analysis");
        Grid.SetRow(analysis, 0);
        analysisReview.Children.Add(analysis);

        var review = Named(new ReviewPanel { IsVisible = false, ClipToBounds = true }, "Review");
        Grid.SetRow(review, 1);
        analysisReview.Children.Add(review);

        // With PreviousAndNext, this splitter resizes row 0 and row 2 of the top block, trading
        // height between analysis and ghost. It starts hidden along with the ghost panel.
        var ghostSplitter = Named(new GridSplitter
        {
            IsVisible = false,
            Height = 5,
            Focusable = false,
            ResizeDirection = GridResizeDirection.Rows,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext
        }, "GhostSplitter");
        Grid.SetRow(ghostSplitter, 1);
        SetLocalized(ghostSplitter, AutomationProperties.NameProperty, "Session.PoigneeApercu");
        BindResource(ghostSplitter, TemplatedControl.BackgroundProperty, "Divider");
        analysisTop.Children.Add(ghostSplitter);

        // The ghost panel starts hidden and is limited to a height between 80 and 400.
        var ghost = Named(new GhostPanel
        {
            IsVisible = false,
            MinHeight = 80,
            MaxHeight = 400,
            ClipToBounds = true
        }, "Ghost");
        Grid.SetRow(ghost, 2);
        analysisTop.Children.Add(ghost);

        // This splitter trades height between the Auto top block above it and the star explorer
        // below it.
        var explorerSplitter = Named(new GridSplitter
        {
            Height = 5,
            Focusable = false,
            ResizeDirection = GridResizeDirection.Rows,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext
        }, "ExplorerSplitter");
        Grid.SetRow(explorerSplitter, 1);
        SetLocalized(explorerSplitter, AutomationProperties.NameProperty, "Session.PoigneeExplorateur");
        BindResource(explorerSplitter, TemplatedControl.BackgroundProperty, "Divider");
        analysisColumn.Children.Add(explorerSplitter);

        var explorer = Named(new ExplorerPanel { ClipToBounds = true }, "Explorer");
        Grid.SetRow(explorer, 2);
        analysisColumn.Children.Add(explorer);

        // The scope is attached first and completed after every Register call. A completed
        // NameScope refuses further registrations, so no Named call can follow this line.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// GetResourceObservable resolves the key through the control's resource lookup and pushes a
    /// new value whenever that resource changes. Binding to it, rather than setting the value once,
    /// keeps colors and sizes in step with later resource changes.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }

    /// <summary>
    /// Mimics how the markup extension would run in XAML. It hands the extension a provider that
    /// exposes the target object and property, then applies the result.
    /// </summary>
    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        var value = new TExtension(key).ProvideValue(new LocalizationTarget(target, property));
        // The extension may return a binding, for live localized text, or a plain value. A binding
        // must be bound, while a plain value is set directly.
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// A minimal service provider that carries the target object and property for the markup
    /// extension.
    /// </summary>
    private sealed class LocalizationTarget : IServiceProvider, IProvideValueTarget
    {
        public LocalizationTarget(object targetObject, object targetProperty)
        {
            TargetObject = targetObject;
            TargetProperty = targetProperty;
        }

        public object TargetObject { get; }

        public object TargetProperty { get; }

        /// <summary>
        /// Only IProvideValueTarget is offered. Any other service request gets null.
        /// </summary>
        public object? GetService(Type serviceType) =>
            serviceType == typeof(IProvideValueTarget) ? this : null;
    }
}
