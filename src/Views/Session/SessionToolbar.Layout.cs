/*
 * Builds the session toolbar's whole visual tree in code. BuildLayout installs the style rules,
 * places a left, center and right group in a five-column grid, and then attaches a name scope to
 * the toolbar. Each control gets its values in one of three ways: a path binding made by Bound
 * reads from the data context, a dynamic resource supplies theme brushes and sizes, and Localize
 * supplies text by asking a markup extension with the caller's service provider. Much of the
 * visibility is driven by classes. When the toolbar carries the compact class, every panel or
 * divider marked wide disappears, and the otherwise hidden overflow button appears with menu items
 * that repeat the actions of the hidden buttons.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Theme;

namespace Dallenex.Windows.Views.Session;

public partial class SessionToolbar : UserControl
{
    /// <summary>
    /// The order matters here. BuildLeftGroup registers the ghost button into nameScope while it is
    /// being built, so the scope is attached and completed only after all three groups exist.
    /// </summary>
    private static void BuildLayout(IServiceProvider serviceProvider, SessionToolbar toolbar)
    {
        // The styles go on the toolbar itself. That is why selectors starting with
        // Is<UserControl>().Class("compact") match the toolbar, which is a UserControl, and reach
        // every control below it through Descendant.
        AddStyles(toolbar.Styles);

        // BuildLeftGroup shares this scope and registers the ghost button in it, so code holding
        // the toolbar can find that button by name.
        var nameScope = new NameScope();

        var root = new Border { Padding = new Thickness(12, 6, 12, 6) };
        root.Bind(Border.BackgroundProperty, Resource("BackgroundSubtle"));
        toolbar.Content = root;

        // Columns 0, 2 and 4 hold the left, center and right groups and size to their content. The
        // star columns 1 and 3 split any leftover width equally, which keeps the center group
        // between the outer ones. For example, a row 800 wide with groups 300, 100 and 200 wide
        // leaves 200, so each star column gets 100.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,*,Auto") };
        root.Child = grid;

        grid.Children.Add(BuildLeftGroup(serviceProvider, nameScope));
        grid.Children.Add(BuildCenterGroup());
        grid.Children.Add(BuildRightGroup(serviceProvider));

        // Complete must come after every Register, because a completed Avalonia name scope refuses
        // further registrations. Any new named control has to be registered before this point.
        NameScope.SetNameScope(toolbar, nameScope);
        nameScope.Complete();
    }

    private static void AddStyles(Styles styles)
    {
        // In compact mode, this hides the ghost button's text label so that only its two icons
        // remain.
        styles.Add(new Style(x => x.Is<UserControl>().Class("compact").Descendant().OfType<TextBlock>().Class("ghostLabel"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) }
        });
        // In compact mode, this hides every StackPanel marked wide. These are the left group's
        // leading buttons, the whole center group and the whole right group.
        styles.Add(new Style(x => x.Is<UserControl>().Class("compact").Descendant().OfType<StackPanel>().Class("wide"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) }
        });
        // This does the same for Border elements marked wide, which are the dividers made by
        // Divider.
        styles.Add(new Style(x => x.Is<UserControl>().Class("compact").Descendant().OfType<Border>().Class("wide"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) }
        });
        // By default the overflow button is hidden wherever it appears.
        styles.Add(new Style(x => x.OfType<Button>().Class("overflow"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, false) }
        });
        // In compact mode, this rule shows the overflow button again. It is added after the hiding
        // rule above so that, when both match, its setter is the one that wins.
        styles.Add(new Style(x => x.Is<UserControl>().Class("compact").Descendant().OfType<Button>().Class("overflow"))
        {
            Setters = { new Setter(Visual.IsVisibleProperty, true) }
        });
        // This is the base look for toolbar buttons. The 32 minimum width keeps icon-only buttons
        // from shrinking to the width of a 14-pixel icon plus padding.
        styles.Add(new Style(x => x.OfType<Button>().Class("tb"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 4, 8, 4)),
                new Setter(Layoutable.MinWidthProperty, 32d),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            }
        });
        // Buttons that show text get wider horizontal padding, 10 instead of 8.
        styles.Add(new Style(x => x.OfType<Button>().Class("tb").Class("labelled"))
        {
            Setters = { new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 4, 10, 4)) }
        });
        // The outer split button has its padding and minimum sizes zeroed because its two inner
        // template buttons carry the padding through the rules below. The outer control supplies
        // the single background, border and 6-pixel rounded frame.
        styles.Add(new Style(x => x.OfType<SplitButton>().Class("tb"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.FontSizeProperty, 13d),
                new Setter(TemplatedControl.BackgroundProperty, Resource("BackgroundElevated")),
                new Setter(TemplatedControl.ForegroundProperty, Resource("TextSecondary")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("Border")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
            }
        });
        // The text padding applies only to the primary part, and only when the split button is
        // labelled. The dropdown part always gets 4 on every side.
        styles.Add(new Style(x => x.OfType<SplitButton>().Class("tb").Class("labelled").Template().OfType<Button>().Name("PART_PrimaryButton"))
        {
            Setters = { new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 4, 10, 4)) }
        });
        styles.Add(new Style(x => x.OfType<SplitButton>().Class("tb").Template().OfType<Button>().Name("PART_SecondaryButton"))
        {
            Setters = { new Setter(TemplatedControl.PaddingProperty, new Thickness(4)) }
        });
        // The inner template buttons are made transparent and borderless so that the outer frame
        // is the only visible chrome.
        styles.Add(new Style(x => x.OfType<SplitButton>().Class("tb").Template().OfType<Button>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
                new Setter(Layoutable.MinWidthProperty, 0d),
                new Setter(Layoutable.MinHeightProperty, 0d),
            }
        });
        // This reaches one template level deeper and clears the presenters inside the inner
        // buttons' own templates. Without it, those presenters would still draw their own
        // background and border inside the frame.
        styles.Add(new Style(x => x.OfType<SplitButton>().Class("tb").Template().OfType<Button>().Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(0)),
            }
        });
        // These hover and disabled states recolor the presenters in the split button's template
        // using theme brushes, so the colors follow any resource change.
        styles.Add(new Style(x => x.OfType<SplitButton>().Class("tb").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Resource("BackgroundSubtle")),
                new Setter(ContentPresenter.ForegroundProperty, Resource("TextPrimary")),
                new Setter(ContentPresenter.BorderBrushProperty, Resource("TextTertiary")),
            }
        });
        styles.Add(new Style(x => x.OfType<SplitButton>().Class("tb").Class(":disabled").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.ForegroundProperty, Resource("TextDisabled")) }
        });
        // The active class is toggled by BindClass in BuildRightGroup. It marks a button whose
        // feature is on with an accent foreground, an accent border and a faint accent background.
        styles.Add(new Style(x => x.OfType<Button>().Class("tb").Class("active"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, Resource("Accent")),
                new Setter(TemplatedControl.BorderBrushProperty, Resource("Accent")),
                new Setter(TemplatedControl.BackgroundProperty, Resource("AccentFaint")),
            }
        });
        // This keeps the accent colors on the template presenter while the button is hovered.
        // Hovering switches the background to the softer accent brush.
        styles.Add(new Style(x => x.OfType<Button>().Class("tb").Class("active").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.ForegroundProperty, Resource("Accent")),
                new Setter(ContentPresenter.BorderBrushProperty, Resource("Accent")),
                new Setter(ContentPresenter.BackgroundProperty, Resource("AccentSoft")),
            }
        });
        // While pressed, an active button keeps the accent text and border. This rule sets no
        // background.
        styles.Add(new Style(x => x.OfType<Button>().Class("tb").Class("active").Class(":pressed").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.ForegroundProperty, Resource("Accent")),
                new Setter(ContentPresenter.BorderBrushProperty, Resource("Accent")),
            }
        });
        // This sets a fixed 22 by 22 box with no padding, holding small semibold content centered
        // both ways.
        styles.Add(new Style(x => x.OfType<Button>().Class("chev"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 22d),
                new Setter(Layoutable.HeightProperty, 22d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.FontSizeProperty, 9d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            }
        });
        // An active chev button only changes its foreground to the accent brush.
        styles.Add(new Style(x => x.OfType<Button>().Class("chev").Class("active"))
        {
            Setters = { new Setter(TemplatedControl.ForegroundProperty, Resource("Accent")) }
        });
        // This draws a thin vertical line, 1 wide and 16 tall, with 2 pixels of margin on each
        // side, centered in the row.
        styles.Add(new Style(x => x.OfType<Border>().Class("tbdiv"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 1d),
                new Setter(Layoutable.HeightProperty, 16d),
                new Setter(Layoutable.MarginProperty, new Thickness(2, 0, 2, 0)),
                new Setter(Border.BackgroundProperty, Resource("Divider")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            }
        });
    }

    /// <summary>
    /// This builds column 0. A wide sub-panel holds the home, train, snapshots and edit-position
    /// buttons, which compact mode hides. After it come the analyze split button, the ghost button
    /// and the overflow button, which remain, separated by dividers that compact mode also hides.
    /// </summary>
    private static StackPanel BuildLeftGroup(IServiceProvider serviceProvider, NameScope nameScope)
    {
        var left = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(left, 0);

        // Grouping these four buttons into one wide panel lets a single style rule hide them
        // together.
        var wide = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        wide.Classes.Add("wide");
        left.Children.Add(wide);

        var homeButton = new Button();
        homeButton.Classes.Add("tb");
        // The home button runs CloseCommand. Its only content is the logo image, so its name comes
        // from the localized tooltip key.
        homeButton.Bind(Button.CommandProperty, Bound("CloseCommand"));
        LocalizeTip(serviceProvider, homeButton, "Session.FermerPartieRevenirAccueil");
        // A new Bitmap is decoded from the application asset each time the layout is built, and it
        // is shown at 16 by 16 with uniform scaling.
        var logo = new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://Dallenex/Assets/DallenexLogo.png"))),
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
        };
        // This keeps the decorative image out of the control and content automation views, so the
        // button's own localized name is what gets reported.
        AutomationProperties.SetAccessibilityView(logo, AccessibilityView.Raw);
        homeButton.Content = logo;
        wide.Children.Add(homeButton);

        var trainButton = new Button();
        trainButton.Classes.Add("tb");
        trainButton.Classes.Add("labelled");
        trainButton.Classes.Add("primary");
        Localize(serviceProvider, trainButton, ContentControl.ContentProperty, "Session.SEntrainer");
        trainButton.Bind(Button.CommandProperty, Bound("TrainCommand"));
        // The train button is visible only while IsStudySession is true. The snapshots button
        // below is bound the same way.
        trainButton.Bind(Visual.IsVisibleProperty, Bound("IsStudySession"));
        LocalizeTip(serviceProvider, trainButton, "Session.SEntrainerEtudeRevision");
        wide.Children.Add(trainButton);

        var snapshotsButton = new Button();
        snapshotsButton.Classes.Add("tb");
        snapshotsButton.Bind(Button.CommandProperty, Bound("SnapshotsCommand"));
        snapshotsButton.Bind(Visual.IsVisibleProperty, Bound("IsStudySession"));
        LocalizeTip(serviceProvider, snapshotsButton, "Session.InstantanesEtude");
        snapshotsButton.Content = new IconView { Icon = "IconClockArrowCirclepath", Size = 14 };
        wide.Children.Add(snapshotsButton);

        var editPositionButton = new Button();
        editPositionButton.Classes.Add("tb");
        editPositionButton.Bind(Button.CommandProperty, Bound("EditPositionCommand"));
        LocalizeTip(serviceProvider, editPositionButton, "Session.ConfigurerPositionEditerPosition");
        editPositionButton.Content = new IconView { Icon = "IconSquareGrid3x3Fill", Size = 14 };
        wide.Children.Add(editPositionButton);

        left.Children.Add(Divider());

        var analyzeButton = new SplitButton();
        analyzeButton.Classes.Add("tb");
        analyzeButton.Classes.Add("labelled");
        // The enabled state, command, tooltip and accessible name all come from the data context.
        // AnalyzeTooltip supplies both of the text uses.
        analyzeButton.Bind(InputElement.IsEnabledProperty, Bound("CanAnalyze"));
        analyzeButton.Bind(SplitButton.CommandProperty, Bound("AnalyzeGameCommand"));
        analyzeButton.Bind(AutomationProperties.NameProperty, Bound("AnalyzeTooltip"));
        analyzeButton.Bind(ToolTip.TipProperty, Bound("AnalyzeTooltip"));

        // The dropdown repeats the main analyze command. In study sessions only, it adds an
        // all-branches command, preceded by a separator that is bound to the same flag so it hides
        // along with that item.
        var analyzeMenu = new MenuFlyout();
        var analyzeMainLine = new MenuItem();
        Localize(serviceProvider, analyzeMainLine, MenuItem.HeaderProperty, "Session.AnalyserPartieLignePrincipale");
        analyzeMainLine.Bind(MenuItem.CommandProperty, Bound("AnalyzeGameCommand"));
        analyzeMenu.Items.Add(analyzeMainLine);

        var analyzeSeparator = new Separator();
        analyzeSeparator.Bind(Visual.IsVisibleProperty, Bound("IsStudySession"));
        analyzeMenu.Items.Add(analyzeSeparator);

        var analyzeAllBranches = new MenuItem();
        Localize(serviceProvider, analyzeAllBranches, MenuItem.HeaderProperty, "Session.AnalyserToutesBranches");
        analyzeAllBranches.Bind(Visual.IsVisibleProperty, Bound("IsStudySession"));
        analyzeAllBranches.Bind(MenuItem.CommandProperty, Bound("AnalyzeAllBranchesCommand"));
        analyzeMenu.Items.Add(analyzeAllBranches);
        analyzeButton.Flyout = analyzeMenu;

        // The two labels share one grid cell. The copy bound to AnalyzeLabelWidest has opacity 0
        // but still takes part in measuring, so the cell is as wide as the wider of the two texts.
        // This keeps the button's width steady while AnalyzeLabel changes; using IsVisible=false
        // instead would remove the copy from layout.
        var analyzeContent = new Grid();
        var widestLabel = new TextBlock { Opacity = 0 };
        widestLabel.Bind(TextBlock.TextProperty, Bound("AnalyzeLabelWidest"));
        analyzeContent.Children.Add(widestLabel);
        var analyzeLabel = new TextBlock();
        analyzeLabel.Bind(TextBlock.TextProperty, Bound("AnalyzeLabel"));
        analyzeContent.Children.Add(analyzeLabel);
        analyzeButton.Content = analyzeContent;
        left.Children.Add(analyzeButton);

        left.Children.Add(Divider());

        // The name is set on the control and also registered in the shared scope, so a lookup by
        // "GhostButton" on the toolbar finds this button.
        var ghostButton = new Button { Name = "GhostButton" };
        nameScope.Register("GhostButton", ghostButton);
        ghostButton.Classes.Add("tb");
        ghostButton.Classes.Add("labelled");
        ghostButton.Bind(Button.CommandProperty, Bound("GhostCommand"));
        LocalizeTip(serviceProvider, ghostButton, "Session.ApercuSourceProjeteeQuand");
        var ghostContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center,
        };
        ghostContent.Children.Add(new IconView { Icon = "IconEyeFill", Size = 13 });
        // The ghostLabel class lets compact mode hide just this text while leaving the eye and
        // chevron icons in place.
        var ghostLabel = new TextBlock();
        ghostLabel.Classes.Add("ghostLabel");
        ghostLabel.Bind(TextBlock.TextProperty, Bound("GhostLabel"));
        ghostContent.Children.Add(ghostLabel);
        ghostContent.Children.Add(new IconView { Icon = "IconChevronDown", Size = 9 });
        ghostButton.Content = ghostContent;
        left.Children.Add(ghostButton);

        // The content is a literal three-dot string with no meaning for assistive tools, so the
        // accessible name is set separately from a localized key.
        var overflowButton = new Button { Content = "···" };
        overflowButton.Classes.Add("tb");
        overflowButton.Classes.Add("overflow");
        Localize(serviceProvider, overflowButton, AutomationProperties.NameProperty, "Accueil.Actions");

        // These items mirror the actions of the buttons that compact mode hides. They bind to the
        // same commands and, for train and snapshots, to the same IsStudySession visibility.
        var overflowMenu = new MenuFlyout();
        var closeItem = new MenuItem();
        Localize(serviceProvider, closeItem, MenuItem.HeaderProperty, "Session.FermerPartieRevenirAccueil");
        closeItem.Bind(MenuItem.CommandProperty, Bound("CloseCommand"));
        overflowMenu.Items.Add(closeItem);

        var trainItem = new MenuItem();
        Localize(serviceProvider, trainItem, MenuItem.HeaderProperty, "Session.SEntrainerEtudeRevision");
        trainItem.Bind(MenuItem.CommandProperty, Bound("TrainCommand"));
        trainItem.Bind(Visual.IsVisibleProperty, Bound("IsStudySession"));
        overflowMenu.Items.Add(trainItem);

        var snapshotsItem = new MenuItem();
        Localize(serviceProvider, snapshotsItem, MenuItem.HeaderProperty, "Session.InstantanesEtude");
        snapshotsItem.Bind(MenuItem.CommandProperty, Bound("SnapshotsCommand"));
        snapshotsItem.Bind(Visual.IsVisibleProperty, Bound("IsStudySession"));
        overflowMenu.Items.Add(snapshotsItem);

        var editPositionItem = new MenuItem();
        Localize(serviceProvider, editPositionItem, MenuItem.HeaderProperty, "Session.ConfigurerPositionEditerPosition");
        editPositionItem.Bind(MenuItem.CommandProperty, Bound("EditPositionCommand"));
        overflowMenu.Items.Add(editPositionItem);

        var arrowsItem = new MenuItem();
        Localize(serviceProvider, arrowsItem, MenuItem.HeaderProperty, "Session.Fleches");
        // The group name differs from the one used by the arrows button's menu, so the two sets of
        // radio items form separate groups.
        AddArrowModeItems(serviceProvider, arrowsItem.Items, "flechesReplie");
        overflowMenu.Items.Add(arrowsItem);

        var badgesItem = new MenuItem();
        Localize(serviceProvider, badgesItem, MenuItem.HeaderProperty, "Session.BadgesClassificationCoupsPiece");
        badgesItem.Bind(MenuItem.CommandProperty, Bound("ToggleBadgesCommand"));
        overflowMenu.Items.Add(badgesItem);

        var autoPlayItem = new MenuItem();
        // The autoplay and sound headers bind to the view model's label properties instead of a
        // localization key. They therefore follow any change to AutoPlayLabel and SoundLabel.
        autoPlayItem.Bind(MenuItem.HeaderProperty, Bound("AutoPlayLabel"));
        autoPlayItem.Bind(MenuItem.CommandProperty, Bound("ToggleAutoPlayCommand"));
        overflowMenu.Items.Add(autoPlayItem);

        var soundItem = new MenuItem();
        soundItem.Bind(MenuItem.HeaderProperty, Bound("SoundLabel"));
        soundItem.Bind(MenuItem.CommandProperty, Bound("ToggleSoundCommand"));
        overflowMenu.Items.Add(soundItem);

        var flipItem = new MenuItem();
        Localize(serviceProvider, flipItem, MenuItem.HeaderProperty, "Session.RetournerEchiquier");
        flipItem.Bind(MenuItem.CommandProperty, Bound("FlipBoardCommand"));
        overflowMenu.Items.Add(flipItem);

        var explorerItem = new MenuItem();
        Localize(serviceProvider, explorerItem, MenuItem.HeaderProperty, "Session.AfficherMasquerExplorateurOuvertures");
        explorerItem.Bind(MenuItem.CommandProperty, Bound("ToggleOpeningExplorerCommand"));
        overflowMenu.Items.Add(explorerItem);

        var analysisPanelItem = new MenuItem();
        Localize(serviceProvider, analysisPanelItem, MenuItem.HeaderProperty, "Session.AfficherMasquerPanneauAnalyse");
        analysisPanelItem.Bind(MenuItem.CommandProperty, Bound("ToggleAnalysisPanelCommand"));
        overflowMenu.Items.Add(analysisPanelItem);

        overflowButton.Flyout = overflowMenu;
        left.Children.Add(overflowButton);

        return left;
    }

    /// <summary>
    /// This builds column 2, which shows the position text and the session title. The whole group
    /// is marked wide, so compact mode hides it.
    /// </summary>
    private static StackPanel BuildCenterGroup()
    {
        var center = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            Margin = new Thickness(6, 0, 6, 0),
            MinHeight = 18,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        center.Classes.Add("wide");
        Grid.SetColumn(center, 2);

        // The position text is bold and monospaced. Its size and accent color come from dynamic
        // theme resources, and its opacity comes from the data context.
        var positionText = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontFamily = new FontFamily("Consolas"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        positionText.Bind(TextBlock.TextProperty, Bound("PositionText"));
        positionText.Bind(Visual.OpacityProperty, Bound("PositionTextOpacity"));
        positionText.Bind(TextBlock.FontSizeProperty, Resource("FontSizeBody"));
        positionText.Bind(TextBlock.ForegroundProperty, Resource("Accent"));
        center.Children.Add(positionText);

        // The title is capped at 160 wide and trimmed with a character ellipsis, so a long title
        // cannot widen the auto-sized center column.
        var titleText = new TextBlock
        {
            MaxWidth = 160,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        titleText.Bind(TextBlock.TextProperty, Bound("SessionTitle"));
        titleText.Bind(TextBlock.FontSizeProperty, Resource("FontSizeSectionTitle"));
        titleText.Bind(TextBlock.ForegroundProperty, Resource("TextTertiary"));
        center.Children.Add(titleText);

        return center;
    }

    /// <summary>
    /// This builds column 4, the toggles for arrows, badges, autoplay, sound, board flip, the
    /// explorer and the analysis panel. The whole group is marked wide and disappears in compact
    /// mode, where the overflow menu offers the same commands.
    /// </summary>
    private static StackPanel BuildRightGroup(IServiceProvider serviceProvider)
    {
        var right = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        right.Classes.Add("wide");
        Grid.SetColumn(right, 4);

        var arrowsButton = new Button();
        arrowsButton.Classes.Add("tb");
        // BindClass adds the active class while AreArrowsShown is true and removes it when the
        // value is false, which applies the accent rules.
        StyledElementExtensions.BindClass(arrowsButton, "active", Bound("AreArrowsShown"), null!);
        LocalizeTip(serviceProvider, arrowsButton, "Session.FlechesAide");
        // This button has no command, so clicking it opens its flyout, the radio menu of arrow
        // modes. Its icon follows ArrowModeIcon.
        var arrowsMenu = new MenuFlyout();
        AddArrowModeItems(serviceProvider, arrowsMenu.Items, "fleches");
        arrowsButton.Flyout = arrowsMenu;
        var arrowsIcon = new IconView { Size = 14 };
        arrowsIcon.Bind(IconView.IconProperty, Bound("ArrowModeIcon"));
        arrowsButton.Content = arrowsIcon;
        right.Children.Add(arrowsButton);

        var badgesButton = new Button();
        badgesButton.Bind(Button.CommandProperty, Bound("ToggleBadgesCommand"));
        badgesButton.Classes.Add("tb");
        StyledElementExtensions.BindClass(badgesButton, "active", Bound("ShowBadges"), null!);
        LocalizeTip(serviceProvider, badgesButton, "Session.BadgesClassificationCoupsPiece");
        badgesButton.Content = new IconView { Icon = "IconTagFill", Size = 14 };
        right.Children.Add(badgesButton);

        var autoPlayButton = new Button();
        autoPlayButton.Bind(Button.CommandProperty, Bound("ToggleAutoPlayCommand"));
        autoPlayButton.Classes.Add("tb");
        // The active state tracks IsAutoPlaying. The label property serves as both the tooltip and
        // the accessible name because the content is only an icon.
        StyledElementExtensions.BindClass(autoPlayButton, "active", Bound("IsAutoPlaying"), null!);
        autoPlayButton.Bind(AutomationProperties.NameProperty, Bound("AutoPlayLabel"));
        autoPlayButton.Bind(ToolTip.TipProperty, Bound("AutoPlayLabel"));
        autoPlayButton.Content = new IconView { Icon = "IconArrowRightToLine", Size = 14 };
        right.Children.Add(autoPlayButton);

        right.Children.Add(Divider());

        var soundButton = new Button();
        soundButton.Classes.Add("tb");
        soundButton.Bind(Button.CommandProperty, Bound("ToggleSoundCommand"));
        soundButton.Bind(AutomationProperties.NameProperty, Bound("SoundLabel"));
        soundButton.Bind(ToolTip.TipProperty, Bound("SoundLabel"));
        // Both icons sit in one Panel cell. The leading ! in the second path negates
        // IsSoundEnabled, so for any boolean value exactly one icon is shown, and the muted icon
        // is tinted with the Warning brush.
        var soundContent = new Panel();
        var soundOnIcon = new IconView { Icon = "IconSpeakerWave2Fill", Size = 14 };
        soundOnIcon.Bind(Visual.IsVisibleProperty, Bound("IsSoundEnabled"));
        soundContent.Children.Add(soundOnIcon);
        var soundOffIcon = new IconView { Icon = "IconSpeakerSlashFill", Size = 14 };
        soundOffIcon.Bind(Visual.IsVisibleProperty, Bound("!IsSoundEnabled"));
        soundOffIcon.Bind(IconView.ForegroundProperty, Resource("Warning"));
        soundContent.Children.Add(soundOffIcon);
        soundButton.Content = soundContent;
        right.Children.Add(soundButton);

        var flipButton = new Button();
        flipButton.Classes.Add("tb");
        flipButton.Bind(Button.CommandProperty, Bound("FlipBoardCommand"));
        LocalizeTip(serviceProvider, flipButton, "Session.RetournerEchiquier");
        flipButton.Content = new IconView { Icon = "IconArrowUpArrowDown", Size = 14 };
        right.Children.Add(flipButton);

        var explorerButton = new Button();
        explorerButton.Bind(Button.CommandProperty, Bound("ToggleOpeningExplorerCommand"));
        explorerButton.Classes.Add("tb");
        StyledElementExtensions.BindClass(explorerButton, "active", Bound("IsOpeningExplorerVisible"), null!);
        LocalizeTip(serviceProvider, explorerButton, "Session.AfficherMasquerExplorateurOuvertures");
        explorerButton.Content = new IconView { Icon = "IconBooksVertical", Size = 14 };
        right.Children.Add(explorerButton);

        var analysisPanelButton = new Button();
        analysisPanelButton.Bind(Button.CommandProperty, Bound("ToggleAnalysisPanelCommand"));
        analysisPanelButton.Classes.Add("tb");
        StyledElementExtensions.BindClass(analysisPanelButton, "active", Bound("IsAnalysisPanelVisible"), null!);
        LocalizeTip(serviceProvider, analysisPanelButton, "Session.AfficherMasquerPanneauAnalyse");
        analysisPanelButton.Content = new IconView { Icon = "IconSidebarTrailing", Size = 14 };
        right.Children.Add(analysisPanelButton);

        return right;
    }

    /// <summary>
    /// This adds the four arrow modes in a fixed order: Auto, Engine, Study, None. groupName is
    /// passed through so that each caller's menu forms its own radio group.
    /// </summary>
    private static void AddArrowModeItems(IServiceProvider serviceProvider, ItemCollection items, string groupName)
    {
        items.Add(ArrowModeItem(serviceProvider, "Session.FlechesAuto", groupName, "IsArrowModeAuto", ArrowMode.Auto));
        items.Add(ArrowModeItem(serviceProvider, "Session.FlechesOrdinateur", groupName, "IsArrowModeEngine", ArrowMode.Engine));
        items.Add(ArrowModeItem(serviceProvider, "Session.FlechesEtude", groupName, "IsArrowModeStudy", ArrowMode.Study));
        items.Add(ArrowModeItem(serviceProvider, "Session.FlechesAucune", groupName, "IsArrowModeNone", ArrowMode.None));
    }

    /// <summary>
    /// The check mark is read one way from the view-model flag named by checkedPath, so clicking
    /// never writes IsChecked back to it. The choice is sent instead through SetArrowModeCommand
    /// with mode as the parameter, and the shown check follows checkedPath when the data context
    /// reports a change.
    /// </summary>
    private static MenuItem ArrowModeItem(IServiceProvider serviceProvider, string headerKey, string groupName, string checkedPath, ArrowMode mode)
    {
        var item = new MenuItem();
        Localize(serviceProvider, item, MenuItem.HeaderProperty, headerKey);
        item.ToggleType = MenuItemToggleType.Radio;
        item.GroupName = groupName;
        item.Bind(MenuItem.IsCheckedProperty, new Binding(checkedPath) { Mode = BindingMode.OneWay });
        item.Bind(MenuItem.CommandProperty, Bound("SetArrowModeCommand"));
        item.CommandParameter = mode;
        return item;
    }

    /// <summary>
    /// Every divider also gets the wide class, so compact mode hides the dividers together with the
    /// groups they separate.
    /// </summary>
    private static Border Divider()
    {
        var divider = new Border();
        divider.Classes.Add("tbdiv");
        divider.Classes.Add("wide");
        return divider;
    }

    /// <summary>
    /// This creates a path binding with no explicit source, so it resolves against the target
    /// control's inherited data context.
    /// </summary>
    private static Binding Bound(string path) => new(path);

    /// <summary>
    /// Dynamic resources are looked up again whenever the resource changes, for example when the
    /// theme is switched.
    /// </summary>
    private static DynamicResourceExtension Resource(string key) => new(key);

    /// <summary>
    /// Many targets show only an icon, so the same key supplies both the accessible name and the
    /// tooltip text.
    /// </summary>
    private static void LocalizeTip(IServiceProvider serviceProvider, Control target, string key)
    {
        Localize(serviceProvider, target, AutomationProperties.NameProperty, key);
        Localize(serviceProvider, target, ToolTip.TipProperty, key);
    }

    /// <summary>
    /// This asks a TExtension for the key's value using the caller's service provider. A binding
    /// result is bound so the property keeps updating from its source; any other result is set once
    /// as a plain value.
    /// </summary>
    private static void Localize(IServiceProvider serviceProvider, AvaloniaObject target, AvaloniaProperty property, string key)
    {
        object value = new TExtension(key).ProvideValue(serviceProvider);
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
