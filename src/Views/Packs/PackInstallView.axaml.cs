/*
 * Builds the fixed-size pack installation popup entirely in code and binds its changing parts to
 * properties and commands of the view model set as its DataContext. BuildLayout docks a header and
 * a footer, each with a one-pixel separator, around a scrolling body. The body pulls in the
 * conflict card, and the card pulls in its radio choices and hints through small static builders.
 * Theme colours, radii and font sizes go through Resource as dynamic resource references.
 * User-facing text goes through Localize, which binds or sets a value found by a localization key,
 * while section visibility mostly follows Has… flags read from the view model.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Theme;

namespace Dallenex.Windows.Views.Packs;

/// <summary>
/// Vue de la popup d'installation d'un paquet de données.
/// </summary>
public partial class PackInstallView : Avalonia.Controls.UserControl
{
    /// <summary>
    /// InitializeComponent only forwards to BuildLayout, so calling it produces the whole control
    /// tree from code. A second call would replace Content and add every local style to Styles
    /// again.
    /// </summary>
    private void InitializeComponent() => BuildLayout();

    private void BuildLayout()
    {
        // The popup has a fixed 600 by 640 size. Content taller than that scrolls inside the body
        // instead of growing the control.
        Width = 600;
        Height = 640;
        // The `!` before the property turns the indexer assignment into a binding, so the
        // background follows the BackgroundPrimary resource and changes if that resource is
        // replaced at run time. The same pattern is used for every Resource call in this view.
        this[!BackgroundProperty] = Resource("BackgroundPrimary");

        // AddStyles registers styles on this control's own Styles collection, so selectors such as
        // "card", "badge", "fold" or "choiceHint" affect only this view and its descendants.
        AddStyles();

        // Child order matters in this DockPanel. The header and its separator dock to the top, the
        // footer and its separator dock to the bottom, and the body is added last so that, with
        // the panel's default last-child fill, it takes all the height left between them. Moving
        // BuildBody earlier in the list would make it dock like the others instead of filling.
        Content = new DockPanel
        {
            Children =
            {
                BuildHeader(),
                new Border
                {
                    [DockPanel.DockProperty] = Dock.Top,
                    Height = 1,
                    [!Border.BackgroundProperty] = Resource("BorderMuted"),
                },
                BuildFooter(),
                new Border
                {
                    [DockPanel.DockProperty] = Dock.Bottom,
                    Height = 1,
                    [!Border.BackgroundProperty] = Resource("BorderMuted"),
                },
                BuildBody(),
            },
        };
    }

    /// <summary>
    /// These styles only give defaults, and a value set directly on a control wins over a style
    /// setter. For example, the detail list's card sets Padding to 0,4,0,4, which replaces the
    /// 14,12,14,12 that the "card" style would give it.
    /// </summary>
    private void AddStyles()
    {
        // "close" styles the icon-only dismiss button in the header with no background, no border,
        // tight padding and a muted foreground.
        Styles.Add(new Style(x => x.OfType<Button>().Class("close"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 2, 6, 2)),
                new Setter(TemplatedControl.ForegroundProperty, Resource("TextMuted")),
            },
        });

        // "fold" styles the details toggle with zero horizontal padding and left alignment, so its
        // chevron lines up with the left edge of the body content above it.
        Styles.Add(new Style(x => x.OfType<Button>().Class("fold"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 2, 0, 2)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                new Setter(TemplatedControl.ForegroundProperty, Resource("TextMuted")),
            },
        });

        // This selector reaches through the fold button's template to its ContentPresenter and
        // only matches while the `:pointerover` pseudo-class is present. On hover the background
        // stays transparent and the foreground brightens from TextMuted to TextPrimary.
        Styles.Add(new Style(x => x.OfType<Button>().Class("fold").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
                new Setter(ContentPresenter.ForegroundProperty, Resource("TextPrimary")),
            },
        });

        // "card" gives a bordered panel with 1-pixel borders and 14,12 padding. Its corner radius
        // comes from the RadiusMedium resource rather than a literal, so it follows the theme.
        Styles.Add(new Style(x => x.OfType<Border>().Class("card"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("BackgroundSubtle")),
                new Setter(Border.BorderBrushProperty, Resource("BorderMuted")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, Resource("RadiusMedium")),
                new Setter(Decorator.PaddingProperty, new Thickness(14, 12, 14, 12)),
            },
        });

        // "badge" draws a small pill with corner radius 9 and 7,1 padding. Vertical centring keeps
        // it level with the radio button it sits beside in a horizontal stack.
        Styles.Add(new Style(x => x.OfType<Border>().Class("badge"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("AccentFaint")),
                new Setter(Border.BorderBrushProperty, Resource("AccentSoft")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(9)),
                new Setter(Decorator.PaddingProperty, new Thickness(7, 1, 7, 1)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });

        // "choiceHint" is the small wrapped explanation under each conflict option. The 26-unit
        // left margin indents it relative to the radio button above it in the same stack.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("choiceHint"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(Layoutable.MarginProperty, new Thickness(26, 1, 0, 0)),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                new Setter(TextBlock.ForegroundProperty, Resource("TextSubtle")),
            },
        });

        // Check boxes with the "entry" class lose their padding and centre vertically. No check
        // box built directly in this method tree carries that class, so it only matters for
        // controls produced by item templates.
        Styles.Add(new Style(x => x.OfType<CheckBox>().Class("entry"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });
    }

    /// <summary>
    /// The close button docks right and is added first, so it claims the right edge before the
    /// others. The 44-unit cover disc docks left, and the title stack, added last, fills the
    /// remaining middle width.
    /// </summary>
    private Control BuildHeader()
    {
        // The close button and the footer's Cancel button both bind CancelCommand, so dismissing
        // from either place goes through the same view model command. The close button shows only
        // an icon, so its accessible name is localized from the "Feuilles.Fermer" key.
        return new Border
        {
            [DockPanel.DockProperty] = Dock.Top,
            [!Border.BackgroundProperty] = Resource("BackgroundHeader"),
            Padding = new Thickness(20, 14, 20, 14),
            Child = new DockPanel
            {
                Children =
                {
                    Localize(new Button
                    {
                        [DockPanel.DockProperty] = Dock.Right,
                        Classes = { "close" },
                        VerticalAlignment = VerticalAlignment.Top,
                        [!Button.CommandProperty] = new Binding("CancelCommand"),
                        Content = new IconView
                        {
                            Icon = "IconXmark",
                            Size = 13,
                            [!IconView.ForegroundProperty] = Resource("TextMuted"),
                        },
                    }, AutomationProperties.NameProperty, "Feuilles.Fermer"),
                    new Panel
                    {
                        [DockPanel.DockProperty] = Dock.Left,
                        Width = 44,
                        Height = 44,
                        Margin = new Thickness(0, 0, 12, 0),
                        VerticalAlignment = VerticalAlignment.Top,
                        Children =
                        {
                            new Ellipse
                            {
                                // The ellipse, the emoji text and the fallback tray icon share one
                                // Panel and are drawn on top of each other. HasCover shows the
                                // emoji, and the "!HasCover" binding negates the same flag, so the
                                // tray icon appears only when there is no cover emoji.
                                Width = 44,
                                Height = 44,
                                [!Shape.FillProperty] = Resource("AccentFaint"),
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("CoverEmoji"),
                                [!Visual.IsVisibleProperty] = new Binding("HasCover"),
                                [!TextBlock.FontSizeProperty] = Resource("FontSizeResultScore"),
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                            new IconView
                            {
                                Icon = "IconTrayFullFill",
                                Size = 20,
                                [!Visual.IsVisibleProperty] = new Binding("!HasCover"),
                                HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center,
                                [!IconView.ForegroundProperty] = Resource("Accent"),
                            },
                        },
                    },
                    new StackPanel
                    {
                        Spacing = 3,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new TextBlock
                            {
                                // The pack name wraps, so a long name grows the header downward
                                // instead of being cut off.
                                [!TextBlock.TextProperty] = new Binding("PackName"),
                                Classes = { "title" },
                                TextWrapping = TextWrapping.Wrap,
                                [!TextBlock.ForegroundProperty] = Resource("TextPrimary"),
                            },
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 7,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The metadata row reads created date, author and version,
                                        // separated by dots. The first dot shares the HasAuthor
                                        // binding with the author text, so without an author the
                                        // row reads "date · version" instead of showing two dots
                                        // in a row. The second dot has no visibility binding.
                                        [!TextBlock.TextProperty] = new Binding("CreatedAtText"),
                                        Classes = { "caption" },
                                        [!TextBlock.ForegroundProperty] = Resource("TextMuted"),
                                    },
                                    new TextBlock
                                    {
                                        Text = "·",
                                        Classes = { "caption" },
                                        [!Visual.IsVisibleProperty] = new Binding("HasAuthor"),
                                        [!TextBlock.ForegroundProperty] = Resource("TextSubtle"),
                                    },
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("AuthorText"),
                                        Classes = { "caption" },
                                        [!Visual.IsVisibleProperty] = new Binding("HasAuthor"),
                                        [!TextBlock.ForegroundProperty] = Resource("TextMuted"),
                                    },
                                    new TextBlock
                                    {
                                        Text = "·",
                                        Classes = { "caption" },
                                        [!TextBlock.ForegroundProperty] = Resource("TextSubtle"),
                                    },
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("VersionText"),
                                        Classes = { "caption" },
                                        [!TextBlock.ForegroundProperty] = Resource("TextMuted"),
                                    },
                                },
                            },
                            new TextBlock
                            {
                                [!TextBlock.TextProperty] = new Binding("SourcePath"),
                                [!Visual.IsVisibleProperty] = new Binding("HasSourcePath"),
                                Classes = { "caption" },
                                TextTrimming = TextTrimming.CharacterEllipsis,
                                [!TextBlock.ForegroundProperty] = Resource("TextSubtle"),
                            },
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// The Install button binds IsEnabled to CanInstall as well as binding InstallCommand. Cancel
    /// and Install are localized from keys, with Install carrying the "primary" class.
    /// </summary>
    private Control BuildFooter()
    {
        // The footer shares the header's BackgroundHeader colour, which visually frames the body
        // between the two separators.
        return new Border
        {
            [DockPanel.DockProperty] = Dock.Bottom,
            [!Border.BackgroundProperty] = Resource("BackgroundHeader"),
            Padding = new Thickness(20, 12, 20, 12),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new TextBlock
                    {
                        // The footer grid uses "*,Auto". The buttons in column 1 take their
                        // natural width at the right, and BlockReason in column 0 takes all
                        // remaining width and wraps. Its 14-unit right margin keeps the wrapped
                        // text off the buttons, and it shows only when HasBlockReason is true.
                        [Grid.ColumnProperty] = 0,
                        [!TextBlock.TextProperty] = new Binding("BlockReason"),
                        [!Visual.IsVisibleProperty] = new Binding("HasBlockReason"),
                        Classes = { "caption" },
                        TextWrapping = TextWrapping.Wrap,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 14, 0),
                        [!TextBlock.ForegroundProperty] = Resource("TextMuted"),
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children =
                        {
                            Localize(new Button
                            {
                                [!Button.CommandProperty] = new Binding("CancelCommand"),
                            }, ContentControl.ContentProperty, "Feuilles.Annuler"),
                            Localize(new Button
                            {
                                Classes = { "primary" },
                                [!Button.CommandProperty] = new Binding("InstallCommand"),
                                [!Avalonia.Input.InputElement.IsEnabledProperty] = new Binding("CanInstall"),
                            }, ContentControl.ContentProperty, "Paquets.Installer"),
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// The body stacks its sections in this order with 16 units between them: update notice,
    /// description, kind summary, foldable entry list, conflict card, kept-progress note and
    /// unreadable-files note. In the summary list, every group item in Groups gets a fresh card
    /// from BuildCountCard. The panel comes from BuildSummaryPanel and is cast to Panel, so that
    /// method must return a Panel or applying the template throws.
    /// </summary>
    private Control BuildBody()
    {
        // Disabling horizontal scrolling constrains the content to the viewport width. Without it
        // the wrapping text blocks would measure with unlimited width and extend sideways.
        return new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new StackPanel
            {
                Margin = new Thickness(20, 16, 20, 16),
                Spacing = 16,
                Children =
                {
                    new Border
                    {
                        // The update notice shows only while HasInstalledNote is true. The message text
                        // itself comes from InstalledNote.
                        [!Visual.IsVisibleProperty] = new Binding("HasInstalledNote"),
                        [!Border.BackgroundProperty] = Resource("AccentFaint"),
                        [!Border.BorderBrushProperty] = Resource("AccentSoft"),
                        BorderThickness = new Thickness(1),
                        [!Border.CornerRadiusProperty] = Resource("RadiusMedium"),
                        Padding = new Thickness(11, 8, 11, 8),
                        Child = new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                            Children =
                            {
                                new IconView
                                {
                                    // Each icon-and-text row uses an "Auto,*" grid, so the icon
                                    // keeps its size and the text wraps in the remaining width.
                                    // Top alignment plus a 1-unit top margin keeps the icon beside
                                    // the first line when the text spans several lines.
                                    [Grid.ColumnProperty] = 0,
                                    Icon = "IconArrowUpArrowDown",
                                    Size = 12,
                                    Margin = new Thickness(0, 1, 9, 0),
                                    VerticalAlignment = VerticalAlignment.Top,
                                    [!IconView.ForegroundProperty] = Resource("Accent"),
                                },
                                new TextBlock
                                {
                                    [Grid.ColumnProperty] = 1,
                                    [!TextBlock.TextProperty] = new Binding("InstalledNote"),
                                    Classes = { "caption" },
                                    TextWrapping = TextWrapping.Wrap,
                                    [!TextBlock.ForegroundProperty] = Resource("TextSecondary"),
                                },
                            },
                        },
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Description"),
                        [!Visual.IsVisibleProperty] = new Binding("HasDescription"),
                        Classes = { "body" },
                        TextWrapping = TextWrapping.Wrap,
                        [!TextBlock.ForegroundProperty] = Resource("TextSecondary"),
                    },
                    new StackPanel
                    {
                        Spacing = 9,
                        [!Visual.IsVisibleProperty] = new Binding("HasGroups"),
                        Children =
                        {
                            Localize(new TextBlock
                            {
                                Classes = { "sectionHeader" },
                                [!TextBlock.ForegroundProperty] = Resource("TextMuted"),
                            }, TextBlock.TextProperty, "Paquets.CeQueInstallationVaDonner"),
                            new ItemsControl
                            {
                                [!ItemsControl.ItemsSourceProperty] = new Binding("Groups"),
                                ItemsPanel = new FuncTemplate<Panel>(() => (Panel)BuildSummaryPanel()),
                                ItemTemplate = new FuncDataTemplate<PackKindGroup>((_, _) => BuildCountCard()),
                            },
                        },
                    },
                    new StackPanel
                    {
                        Spacing = 8,
                        Children =
                        {
                            new Button
                            {
                                // The fold button runs ToggleDetailCommand. Its visible label and
                                // its accessible name both come from DetailToggleLabel, and the
                                // card below shows only while IsDetailExpanded is true, so the
                                // view model must update these values together. Inside the card,
                                // the ScrollViewer's MaxHeight of 280 makes a long Entries list
                                // scroll within the card instead of lengthening the whole body.
                                Classes = { "fold" },
                                [!Button.CommandProperty] = new Binding("ToggleDetailCommand"),
                                [!AutomationProperties.NameProperty] = new Binding("DetailToggleLabel"),
                                Content = new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 6,
                                    Children =
                                    {
                                        new IconView
                                        {
                                            // The chevron icon name comes from the view model so
                                            // it can flip with IsDetailExpanded.
                                            [!IconView.IconProperty] = new Binding("DetailChevronIcon"),
                                            Size = 10,
                                            VerticalAlignment = VerticalAlignment.Center,
                                        },
                                        new TextBlock
                                        {
                                            [!TextBlock.TextProperty] = new Binding("DetailToggleLabel"),
                                            Classes = { "captionMedium" },
                                            VerticalAlignment = VerticalAlignment.Center,
                                        },
                                    },
                                },
                            },
                            new Border
                            {
                                Classes = { "card" },
                                Padding = new Thickness(0, 4, 0, 4),
                                [!Visual.IsVisibleProperty] = new Binding("IsDetailExpanded"),
                                Child = new ScrollViewer
                                {
                                    MaxHeight = 280,
                                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                                    Content = new ItemsControl
                                    {
                                        [!ItemsControl.ItemsSourceProperty] = new Binding("Entries"),
                                        ItemsPanel = new FuncTemplate<Panel>(() => (Panel)BuildVirtualizingPanel()),
                                        ItemTemplate = new FuncDataTemplate<PackEntryRow>((_, _) => (Control)XamlClosure_25.Build_6(null!)),
                                    },
                                },
                            },
                        },
                    },
                    BuildConflictCard(),
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                        Children =
                        {
                            new IconView
                            {
                                // The kept-progress note has no visibility binding. It shows for
                                // every pack, with or without conflicts, in the Success colour.
                                [Grid.ColumnProperty] = 0,
                                Icon = "IconCheckmarkSeal",
                                Size = 12,
                                Margin = new Thickness(0, 1, 9, 0),
                                VerticalAlignment = VerticalAlignment.Top,
                                [!IconView.ForegroundProperty] = Resource("Success"),
                            },
                            Localize(new TextBlock
                            {
                                [Grid.ColumnProperty] = 1,
                                Classes = { "caption" },
                                TextWrapping = TextWrapping.Wrap,
                                [!TextBlock.ForegroundProperty] = Resource("TextMuted"),
                            }, TextBlock.TextProperty, "Paquets.ProgressionsConservees"),
                        },
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                        [!Visual.IsVisibleProperty] = new Binding("HasUnreadable"),
                        Children =
                        {
                            new IconView
                            {
                                // The unreadable-files note shows only when HasUnreadable is true.
                                // Its wording comes from UnreadableText rather than from a
                                // localization key, so the view model can compose it.
                                [Grid.ColumnProperty] = 0,
                                Icon = "IconDocText",
                                Size = 12,
                                Margin = new Thickness(0, 1, 9, 0),
                                VerticalAlignment = VerticalAlignment.Top,
                                [!IconView.ForegroundProperty] = Resource("TextSubtle"),
                            },
                            new TextBlock
                            {
                                [Grid.ColumnProperty] = 1,
                                [!TextBlock.TextProperty] = new Binding("UnreadableText"),
                                Classes = { "caption" },
                                TextWrapping = TextWrapping.Wrap,
                                [!TextBlock.ForegroundProperty] = Resource("TextSubtle"),
                            },
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// The conflict card appears only when HasConflicts is true. Its headline comes from
    /// ConflictHeadline, its reassurance line from the "Paquets.RienEcraseSansAccord" key, and it
    /// offers three mutually exclusive choices below.
    /// </summary>
    private Control BuildConflictCard()
    {
        // The card uses the "card" style's default padding, since unlike the detail list it sets
        // no Padding of its own.
        return new Border
        {
            Classes = { "card" },
            [!Visual.IsVisibleProperty] = new Binding("HasConflicts"),
            Child = new StackPanel
            {
                Spacing = 11,
                Children =
                {
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                        Children =
                        {
                            new IconView
                            {
                                // The 14-unit icon plus its 10-unit right margin makes 24, which
                                // matches the 24-unit left margin of the options stack below. That
                                // keeps the options aligned with the headline text rather than
                                // with the icon.
                                [Grid.ColumnProperty] = 0,
                                Icon = "IconHandPointUpLeftFill",
                                Size = 14,
                                Margin = new Thickness(0, 1, 10, 0),
                                VerticalAlignment = VerticalAlignment.Top,
                                [!IconView.ForegroundProperty] = Resource("Warning"),
                            },
                            new StackPanel
                            {
                                [Grid.ColumnProperty] = 1,
                                Spacing = 3,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The headline wraps in the star column, so a long
                                        // conflict summary never pushes the icon out of place.
                                        [!TextBlock.TextProperty] = new Binding("ConflictHeadline"),
                                        Classes = { "bodyMedium" },
                                        TextWrapping = TextWrapping.Wrap,
                                        [!TextBlock.ForegroundProperty] = Resource("TextPrimary"),
                                    },
                                    Localize(new TextBlock
                                    {
                                        Classes = { "caption" },
                                        TextWrapping = TextWrapping.Wrap,
                                        [!TextBlock.ForegroundProperty] = Resource("TextMuted"),
                                    }, TextBlock.TextProperty, "Paquets.RienEcraseSansAccord"),
                                },
                            },
                        },
                    },
                    new StackPanel
                    {
                        Spacing = 10,
                        Margin = new Thickness(24, 0, 0, 0),
                        Children =
                        {
                            new StackPanel
                            {
                                // The first option puts its radio button and the "recommended"
                                // badge in a horizontal row. Its hint sits below that row, so the
                                // hint can wrap across the full width instead of sharing the row
                                // with the badge.
                                Children =
                                {
                                    new StackPanel
                                    {
                                        // A spacing of 8 separates the radio label from the badge.
                                        // The badge text uses the FontSizeCaption resource and
                                        // medium weight to stay smaller than the option label.
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 8,
                                        Children =
                                        {
                                            BuildConflictChoice("Paquets.GarderMesVersions", "ConflictKeepMine"),
                                            new Border
                                            {
                                                Classes = { "badge" },
                                                Child = Localize(new TextBlock
                                                {
                                                    [!TextBlock.FontSizeProperty] = Resource("FontSizeCaption"),
                                                    FontWeight = FontWeight.Medium,
                                                    [!TextBlock.ForegroundProperty] = Resource("Accent"),
                                                }, TextBlock.TextProperty, "Paquets.Recommande"),
                                            },
                                        },
                                    },
                                    BuildChoiceHint("Paquets.GarderMesVersionsAide"),
                                },
                            },
                            new StackPanel
                            {
                                Children =
                                {
                                    BuildConflictChoice("Paquets.PrendreCellesDuPaquet", "ConflictTakeTheirs"),
                                    BuildChoiceHint("Paquets.PrendreCellesDuPaquetAide"),
                                },
                            },
                            new StackPanel
                            {
                                Children =
                                {
                                    BuildConflictChoice("Paquets.InstallerLesDeux", "ConflictKeepBoth"),
                                    BuildChoiceHint("Paquets.InstallerLesDeuxAide"),
                                },
                            },
                        },
                    },
                },
            },
        };
    }

    /// <summary>
    /// All three choices share the GroupName "PaquetConflit", so checking one unchecks the others.
    /// Because each IsChecked binding is TwoWay, both the true and the false values flow back.
    /// Clicking "take theirs", for example, sets ConflictTakeTheirs to true and ConflictKeepMine to
    /// false.
    /// </summary>
    private static RadioButton BuildConflictChoice(string labelKey, string path)
    {
        // MinWidth 0 lets each radio button shrink to the width of its localized label. The
        // labelKey is applied to Content through Localize, and the path picks which view model
        // boolean the button mirrors.
        return Localize(new RadioButton
        {
            GroupName = "PaquetConflit",
            MinWidth = 0,
            [!ToggleButton.IsCheckedProperty] = new Binding(path) { Mode = BindingMode.TwoWay },
        }, ContentControl.ContentProperty, labelKey);
    }

    /// <summary>
    /// BuildChoiceHint only localizes the text. Font size, indent, wrapping and colour all come
    /// from the "choiceHint" style.
    /// </summary>
    private static TextBlock BuildChoiceHint(string key)
    {
        return Localize(new TextBlock
        {
            Classes = { "choiceHint" },
        }, TextBlock.TextProperty, key);
    }

    /// <summary>
    /// Each call creates a new DynamicResourceExtension for the key. Used through the `!` indexer
    /// or a Setter, it looks the key up through the resource tree and follows later changes to that
    /// resource.
    /// </summary>
    private static DynamicResourceExtension Resource(string key) => new DynamicResourceExtension(key);

    /// <summary>
    /// Localize returns the same target it was given, so calls can be nested inside object
    /// initializers. The AvaloniaObject constraint provides the Bind and SetValue methods used
    /// below.
    /// </summary>
    private static T Localize<T>(T target, AvaloniaProperty property, string key) where T : AvaloniaObject
    {
        // TExtension is given the key, and ProvideValue is called with no service provider.
        var value = new TExtension(key).ProvideValue(null!);
        // If the provided value is an IBinding, the property is bound and follows that binding
        // afterwards. Any other value is set once and does not change later.
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
        // The returned control is the same instance, now carrying the localized binding or value,
        // ready to be placed in a Children list or as a Child.
        return target;
    }
}
