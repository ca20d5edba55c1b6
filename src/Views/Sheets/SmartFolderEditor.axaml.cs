/*
 * Builds the whole smart-folder editor sheet in code: a DockPanel with a title bar, two dividers,
 * a Cancel/Save footer and a scrolling body of sections. Local helper functions create the
 * recurring pieces, such as resource-bound brushes and font sizes, localized text, section borders
 * and criterion blocks with a remove button, so every section is assembled from the same parts.
 * Controls that need to be found later get a name and are registered in one NameScope, which is
 * attached to this control and completed only after the tree is built. Event handlers of the class
 * are wired here. The five criterion blocks and the tags block all start hidden.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Theme;

namespace Dallenex.Windows.Views.Sheets;

public partial class SmartFolderEditor : UserControl
{
    /// <summary>
    /// Sets the size, styles, resources and Content of this control. The service provider is used
    /// only to resolve localization keys through TExtension and to build the two item templates.
    /// </summary>
    private void BuildLayout(IServiceProvider services)
    {
        // Every named control goes into this single scope. It is attached to this control and
        // completed at the very end, so every Register call has to happen before those last two
        // lines.
        var nameScope = new NameScope();

        // Sets Name and registers the control in the shared scope under the same string, then
        // returns the control so a constructor can be wrapped inline. Each name must be unique
        // within the scope.
        TControl Register<TControl>(TControl control, string name) where TControl : Control
        {
            control.Name = name;
            nameScope.Register(name, control);
            return control;
        }

        // A DynamicResourceExtension used as a binding looks the key up from the target's place in
        // the tree and follows later changes to that resource, rather than reading it once.
        IBinding Resource(string key) => new DynamicResourceExtension(key);

        void BindResource(AvaloniaObject target, AvaloniaProperty property, string key) =>
            target.Bind(property, Resource(key));

        // Resolves a localization key through TExtension with the given services. A binding result
        // is bound so the text can follow later changes. Any other result is stored once as a
        // plain value.
        void Localize(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            object value = new TExtension(key).ProvideValue(services);
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }

        // Icon whose foreground follows a brush resource, so it changes along with the theme
        // resources.
        IconView Icon(string icon, double size, string brushKey)
        {
            var view = new IconView { Icon = icon, Size = size };
            BindResource(view, IconView.ForegroundProperty, brushKey);
            return view;
        }

        // Header and Footer differ only in their style class; the "secHeader" and "secFooter"
        // styles below give them their size, color, margin and, for footers, wrapping.
        TextBlock Header(string key)
        {
            var text = new TextBlock();
            Localize(text, TextBlock.TextProperty, key);
            text.Classes.Add("secHeader");
            return text;
        }

        TextBlock Footer(string key)
        {
            var text = new TextBlock();
            text.Classes.Add("secFooter");
            Localize(text, TextBlock.TextProperty, key);
            return text;
        }

        // Wraps content in a Border with class "section", which the first style below turns into a
        // padded panel with a muted border and rounded corners.
        Border Section(Control child)
        {
            var border = new Border { Child = child };
            border.Classes.Add("section");
            return border;
        }

        // Criterion blocks start hidden and carry a tag string. Every call site passes the same
        // string here and to CriterionHeader, so each remove button's Tag equals the Tag of the
        // block that contains it.
        StackPanel CriterionSection(string name, string tag) =>
            Register(new StackPanel { IsVisible = false, Tag = tag }, name);

        // Child order decides the layout. The remove button is added first and docked right, so it
        // takes the far right. Extras come next and keep the dock their caller set; for openings
        // the count text docks right and lands just left of the button. The header is added last
        // and fills the remaining width.
        DockPanel CriterionHeader(string tag, string titleKey, params Control[] extras)
        {
            var remove = new Button
            {
                Padding = new Thickness(4, 0, 4, 0),
                Tag = tag,
                Content = Icon("IconXmarkCircleFill", 11, "TextMuted")
            };
            DockPanel.SetDock(remove, Dock.Right);
            remove.Classes.Add("quiet");
            // All remove buttons share OnRemoveCriterion, and the Tag set above is the only thing
            // that differs between them.
            remove.Click += OnRemoveCriterion;
            // The button shows only an icon, so one key supplies both the accessible name and the
            // tooltip.
            Localize(remove, AutomationProperties.NameProperty, "Feuilles.RetirerCritere");
            Localize(remove, ToolTip.TipProperty, "Feuilles.RetirerCritere");

            var panel = new DockPanel();
            panel.Children.Add(remove);
            panel.Children.AddRange(extras);
            panel.Children.Add(Header(titleKey));
            return panel;
        }

        // Label docked left with a right margin of 12. The control added after it in a row takes
        // the rest of the width.
        TextBlock RowLabel(string key)
        {
            var label = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            DockPanel.SetDock(label, Dock.Left);
            Localize(label, TextBlock.TextProperty, key);
            BindResource(label, TextBlock.FontSizeProperty, "FontSizeBody");
            BindResource(label, TextBlock.ForegroundProperty, "TextPrimary");
            return label;
        }

        // Watermark and accessible name come from the same key, so the placeholder and the
        // screen-reader name match.
        TextBox SearchField(string name, string key)
        {
            var box = Register(new TextBox(), name);
            Localize(box, AutomationProperties.NameProperty, key);
            Localize(box, TextBox.WatermarkProperty, key);
            return box;
        }

        CheckBox LabeledCheckBox(string name, string key)
        {
            var box = Register(new CheckBox(), name);
            Localize(box, ContentControl.ContentProperty, key);
            return box;
        }

        // The check box content is a two-line stack: a body-size title over a muted caption.
        // Because the content is a panel rather than plain text, the accessible name is set
        // explicitly from the title key.
        CheckBox TimeControl(string name, string titleKey, string captionKey)
        {
            var title = new TextBlock();
            Localize(title, TextBlock.TextProperty, titleKey);
            BindResource(title, TextBlock.FontSizeProperty, "FontSizeBody");
            BindResource(title, TextBlock.ForegroundProperty, "TextPrimary");

            var caption = new TextBlock();
            Localize(caption, TextBlock.TextProperty, captionKey);
            BindResource(caption, TextBlock.FontSizeProperty, "FontSizeCaption");
            BindResource(caption, TextBlock.ForegroundProperty, "TextMuted");

            var box = Register(new CheckBox(), name);
            Localize(box, AutomationProperties.NameProperty, titleKey);
            box.Content = new StackPanel { Spacing = 2, Children = { title, caption } };
            return box;
        }

        ComboBoxItem ColorItem(string key)
        {
            var item = new ComboBoxItem();
            Localize(item, ContentControl.ContentProperty, key);
            return item;
        }

        // The sheet is 580 wide, can shrink to 520 wide, and is at least 620 tall.
        MinWidth = 520;
        Width = 580;
        MinHeight = 620;
        // The background follows the BackgroundPrimary resource. The styles below match the class
        // names added by Section, Header and Footer inside this control.
        BindResource(this, BackgroundProperty, "BackgroundPrimary");

        Styles.Add(new Style(x => x.OfType<Border>().Class("section"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("BackgroundPanel")),
                new Setter(Border.BorderBrushProperty, Resource("BorderMuted")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Decorator.PaddingProperty, new Thickness(14))
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("secHeader"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, Resource("TextSecondary")),
                new Setter(Layoutable.MarginProperty, new Thickness(2, 0, 0, 6))
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("secFooter"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                new Setter(TextBlock.ForegroundProperty, Resource("TextMuted")),
                new Setter(Layoutable.MarginProperty, new Thickness(2, 6, 0, 0))
            }
        });
        // Buttons with class "openingRow" stretch across the full width, have no border or corner
        // radius, and keep only 6 units of vertical padding.
        Styles.Add(new Style(x => x.OfType<Button>().Class("openingRow"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 6, 0, 6)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch)
            }
        });
        // While the pointer is over an "openingRow" button, this targets the ContentPresenter
        // inside its template and sets the same brush value as the rule above, so hovering keeps
        // that brush on the presenter.
        Styles.Add(new Style(x => x.OfType<Button>().Class("openingRow").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu))
            }
        });

        ((ResourceDictionary)Resources).AddDeferred("EcoChipFill", _ => CreateMutedTextBrush());

        // Title bar
        var titleText = Register(new TextBlock { FontWeight = FontWeight.SemiBold }, "TitleText");
        // The title text is registered as "TitleText" and gets its font size and color from
        // resources, not from fixed values.
        BindResource(titleText, TextBlock.FontSizeProperty, "FontSizeButtonPrimary");
        BindResource(titleText, TextBlock.ForegroundProperty, "TextPrimary");
        var titleBar = new Border { Padding = new Thickness(16), Child = titleText };
        DockPanel.SetDock(titleBar, Dock.Top);

        // One-unit-high divider whose fill follows the Divider resource. The bottom divider is
        // built the same way.
        var topDivider = new Border { Height = 1 };
        DockPanel.SetDock(topDivider, Dock.Top);
        BindResource(topDivider, Border.BackgroundProperty, "Divider");

        // Footer buttons
        var cancelButton = new Button();
        Localize(cancelButton, ContentControl.ContentProperty, "Feuilles.Annuler");
        cancelButton.Click += OnCancel;

        // Save is registered by name and starts disabled. Cancel and Save both sit right-aligned
        // in the footer.
        var saveButton = Register(new Button(), "SaveButton");
        saveButton.Classes.Add("primary");
        Localize(saveButton, ContentControl.ContentProperty, "Feuilles.Enregistrer");
        saveButton.IsEnabled = false;
        saveButton.Click += OnSave;

        var footerBar = new Border
        {
            Padding = new Thickness(16),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
                Children = { cancelButton, saveButton }
            }
        };
        // Docked to the bottom. The order in which the bars are added to the outer DockPanel
        // decides which edge each one takes.
        DockPanel.SetDock(footerBar, Dock.Bottom);

        var bottomDivider = new Border { Height = 1 };
        DockPanel.SetDock(bottomDivider, Dock.Bottom);
        BindResource(bottomDivider, Border.BackgroundProperty, "Divider");

        // Name
        var nameBox = Register(new TextBox(), "NameBox");
        // The watermark and the accessible name come from different keys. Name edits go to
        // OnNameChanged.
        Localize(nameBox, TextBox.WatermarkProperty, "Feuilles.MonDossierIntelligent");
        Localize(nameBox, AutomationProperties.NameProperty, "Feuilles.Nom");
        nameBox.TextChanged += OnNameChanged;

        var nameSection = new StackPanel
        {
            Children =
            {
                Header("Feuilles.Nom"),
                Section(nameBox),
                Footer("Feuilles.DossierRassembleraAutomatiquementParties")
            }
        };

        // Openings
        var openingCount = Register(new TextBlock
        {
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 2, 6)
        }, "OpeningCountText");
        // Docked right and passed as an extra to CriterionHeader, so it sits between the title and
        // the remove button. It starts hidden and uses caption-size text in the Accent color.
        DockPanel.SetDock(openingCount, Dock.Right);
        BindResource(openingCount, TextBlock.FontSizeProperty, "FontSizeCaption");
        BindResource(openingCount, TextBlock.ForegroundProperty, "Accent");

        // Shares a plain Panel with the search box and list. Panel lays its children on top of
        // each other, so this message overlaps them whenever both are visible. The message starts
        // hidden.
        var noOpenings = Register(new TextBlock { TextWrapping = TextWrapping.Wrap, IsVisible = false }, "NoOpeningsText");
        BindResource(noOpenings, TextBlock.FontSizeProperty, "FontSizeCaption");
        BindResource(noOpenings, TextBlock.ForegroundProperty, "TextMuted");
        Localize(noOpenings, TextBlock.TextProperty, "Feuilles.AucuneOuvertureDetecteeImportez");

        var openingSearch = Register(new TextBox { Margin = new Thickness(0, 0, 0, 6) }, "OpeningSearchBox");
        // Docked to the top, so the scroller added after it fills the space below.
        DockPanel.SetDock(openingSearch, Dock.Top);
        Localize(openingSearch, AutomationProperties.NameProperty, "Feuilles.RechercherOuverture");
        BindResource(openingSearch, TemplatedControl.FontSizeProperty, "FontSizeSectionTitle");
        Localize(openingSearch, TextBox.WatermarkProperty, "Feuilles.RechercherOuverture");
        openingSearch.TextChanged += OnOpeningSearchChanged;

        // For each OpeningItem, the template builds a new control through XamlClosure_34.Build_2
        // with the services. Both lambda arguments are ignored, so the built control gets its data
        // from the DataContext that ItemsControl sets to the item.
        var openings = Register(new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<OpeningItem>((_, _) => (Control)XamlClosure_34.Build_2(services))
        }, "Openings");

        // Caps the list at 240 units tall and turns off horizontal scrolling, so rows are laid out
        // to the viewport width.
        var openingsScroller = Register(new ScrollViewer
        {
            MaxHeight = 240,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = openings
        }, "OpeningsScroller");

        // Openings block with the tag "Ouvertures". Its header carries the count text as the extra
        // control.
        var openingsSection = CriterionSection("SectionOuvertures", "Ouvertures");
        openingsSection.Children.Add(CriterionHeader("Ouvertures", "Feuilles.Ouvertures", openingCount));
        openingsSection.Children.Add(Section(new Panel
        {
            Children =
            {
                noOpenings,
                new DockPanel { Children = { openingSearch, openingsScroller } }
            }
        }));
        openingsSection.Children.Add(Footer("Feuilles.CochezOuverturesInclureChiffre"));

        // Period and opponent
        var useDateFrom = LabeledCheckBox("UseDateFrom", "Feuilles.Depuis");
        // Each "use date" box has its own handler. The matching date rows start hidden.
        useDateFrom.IsCheckedChanged += OnUseDateFromChanged;

        // Row with a label docked left and a picker aligned right. The picker is the last child,
        // so it takes the remaining width but hugs the right edge.
        var dateFromRow = Register(new DockPanel { IsVisible = false }, "DateFromRow");
        dateFromRow.Children.Add(RowLabel("Feuilles.Partir"));
        dateFromRow.Children.Add(Register(new DatePicker { HorizontalAlignment = HorizontalAlignment.Right }, "DateFromPicker"));

        var useDateTo = LabeledCheckBox("UseDateTo", "Feuilles.Jusqu");
        useDateTo.IsCheckedChanged += OnUseDateToChanged;

        var dateToRow = Register(new DockPanel { IsVisible = false }, "DateToRow");
        dateToRow.Children.Add(RowLabel("Feuilles.Jusqu2"));
        dateToRow.Children.Add(Register(new DatePicker { HorizontalAlignment = HorizontalAlignment.Right }, "DateToPicker"));

        var periodSection = CriterionSection("SectionPeriode", "Periode");
        periodSection.Children.Add(CriterionHeader("Periode", "Feuilles.PeriodeAdversaire"));
        // Order inside the block: opponent search, "from" toggle and its row, "to" toggle and its
        // row, then the analyzed-only box. Each row sits directly under its toggle.
        periodSection.Children.Add(Section(new StackPanel
        {
            Spacing = 10,
            Children =
            {
                SearchField("OpponentBox", "Feuilles.PseudoAdversaireContient"),
                useDateFrom,
                dateFromRow,
                useDateTo,
                dateToRow,
                LabeledCheckBox("AnalyzedOnly", "Feuilles.PartiesAnalyseesUniquement")
            }
        }));

        // Player
        var playerNameBox = SearchField("PlayerNameBox", "Feuilles.PseudoJoueurExSampleUser");
        // Player name edits go to OnPlayerNameChanged. The color box below starts disabled.
        playerNameBox.TextChanged += OnPlayerNameChanged;

        var playerColorBox = Register(new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            MinWidth = 160
        }, "PlayerColorBox");
        Localize(playerColorBox, AutomationProperties.NameProperty, "Feuilles.CouleurJouee");
        playerColorBox.Items.Add(ColorItem("Feuilles.BlancNoir"));
        playerColorBox.Items.Add(ColorItem("Feuilles.Blanc"));
        playerColorBox.Items.Add(ColorItem("Feuilles.Noir"));
        // Index 0 is the first item added, "Feuilles.BlancNoir". "Feuilles.Blanc" and
        // "Feuilles.Noir" follow at indexes 1 and 2, so the order of the Add calls defines what
        // each index means.
        playerColorBox.SelectedIndex = 0;
        playerColorBox.IsEnabled = false;

        var playerSection = CriterionSection("SectionJoueur", "Joueur");
        playerSection.Children.Add(CriterionHeader("Joueur", "Feuilles.RechercheJoueur"));
        playerSection.Children.Add(Section(new StackPanel
        {
            Spacing = 10,
            Children =
            {
                SearchField("SearchBox", "Feuilles.TexteRechercheOuverturePseudo"),
                playerNameBox,
                new DockPanel { Children = { RowLabel("Feuilles.CouleurJouee"), playerColorBox } }
            }
        }));
        playerSection.Children.Add(Footer("Feuilles.TexteMemeFiltreBarre"));

        // Results
        var resultsSection = CriterionSection("SectionResultats", "Resultats");
        // Results block: three independent check boxes, with no rule tying them together at this
        // point.
        resultsSection.Children.Add(CriterionHeader("Resultats", "Feuilles.Resultats"));
        resultsSection.Children.Add(Section(new StackPanel
        {
            Spacing = 10,
            Children =
            {
                LabeledCheckBox("ResultWin", "Feuilles.Gagnees"),
                LabeledCheckBox("ResultLoss", "Feuilles.Perdues"),
                LabeledCheckBox("ResultDraw", "Feuilles.Nulles")
            }
        }));

        // Time controls
        var timeControlsSection = CriterionSection("SectionCadences", "Cadences");
        // Four time-control boxes, each a title over a caption, registered as TimeBullet,
        // TimeBlitz, TimeRapid and TimeClassical.
        timeControlsSection.Children.Add(CriterionHeader("Cadences", "Feuilles.Cadences"));
        timeControlsSection.Children.Add(Section(new StackPanel
        {
            Spacing = 10,
            Children =
            {
                TimeControl("TimeBullet", "Feuilles.Bullet", "Feuilles.Moins1Minute"),
                TimeControl("TimeBlitz", "Feuilles.Blitz", "Feuilles.35Minutes"),
                TimeControl("TimeRapid", "Feuilles.Rapide", "Feuilles.1030Minutes"),
                TimeControl("TimeClassical", "Feuilles.Classique", "Feuilles.30Minutes")
            }
        }));
        timeControlsSection.Children.Add(Footer("Feuilles.SAppliquePartiesOnline"));

        // Add criterion
        var addLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Localize(addLabel, TextBlock.TextProperty, "Feuilles.AjouterCritere");
        var addIcon = Icon("IconPlusCircleFill", 12, "Accent");
        addIcon.VerticalAlignment = VerticalAlignment.Center;

        var addCriterionButton = Register(new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(6, 3, 6, 3)
        }, "AddCriterionButton");
        addCriterionButton.Classes.Add("quiet");
        BindResource(addCriterionButton, TemplatedControl.FontSizeProperty, "FontSizeSectionTitle");
        Localize(addCriterionButton, AutomationProperties.NameProperty, "Feuilles.AjouterCritereAide");
        Localize(addCriterionButton, ToolTip.TipProperty, "Feuilles.AjouterCritereAide");
        // The button starts with an empty MenuFlyout, which a button opens on click.
        addCriterionButton.Flyout = new MenuFlyout();
        addCriterionButton.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            Children = { addIcon, addLabel }
        };

        // Tags
        var tags = Register(new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<SmartFolderTagItem>((_, _) => (Control)XamlClosure_34.Build_3(services))
        }, "Tags");

        // Built without CriterionSection, so it has no remove header. It still starts hidden and
        // carries a Tag ("Tags") like the criterion blocks.
        var tagsSection = Register(new StackPanel { IsVisible = false, Tag = "Tags" }, "TagsSection");
        tagsSection.Children.Add(Header("Feuilles.TagsRequis"));
        tagsSection.Children.Add(Section(tags));
        tagsSection.Children.Add(Footer("Feuilles.PartieDoitPorterTous"));

        // Sections stack top to bottom in this order, with 14 units between them. The add button
        // sits after the last criterion block and before the tags block.
        var body = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 14,
            Children =
            {
                nameSection,
                openingsSection,
                periodSection,
                playerSection,
                resultsSection,
                timeControlsSection,
                addCriterionButton,
                tagsSection
            }
        };

        // The body scrolls vertically only, so section text wraps to the sheet's width.
        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = body
        };

        // The title bar and top divider dock top, the footer and bottom divider dock bottom, and
        // the scroller is added last so it fills the space between them.
        Content = new DockPanel
        {
            Children = { titleBar, topDivider, footerBar, bottomDivider, scroller }
        };

        // The scope is attached to this control before it is completed, so lookups by name from
        // this control resolve every name registered above.
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }
}
