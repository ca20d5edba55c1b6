#pragma warning disable 436
#pragma warning disable 1591
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Theme;
using Dallenex.Windows.Chess;

namespace Dallenex.Windows.Views.PositionBuilder {

    public partial class PositionBuilderSheet : UserControl {

        private const string MonospaceFonts = "Consolas, Cascadia Mono, Courier New";

        private PositionBoardControl Board = null!;
        private ItemsControl WhitePaletteRow = null!, BlackPaletteRow = null!, ValidationList = null!;
        private RadioButton SideWhite = null!, SideBlack = null!;
        private CheckBox WhiteOO = null!, WhiteOOO = null!, BlackOO = null!, BlackOOO = null!;
        private TextBlock FlipLabel = null!, HalfmoveValue = null!, FullmoveValue = null!, ValidationTitle = null!, ValidationOk = null!, FenError = null!;
        private IconView ValidationIcon = null!;
        private TextBox FenBox = null!;
        private Button CopyImageButton = null!, ApplyButton = null!;

        // Pas de .axaml : l'arbre est construit par Populate.
        private void InitializeComponent() => Populate(null!, this);

        private static void Populate(IServiceProvider serviceProvider, PositionBuilderSheet sheet) {
            var nameScope = new NameScope();

            void Localize(AvaloniaObject target, AvaloniaProperty property, string key) {
                object value = new TExtension(key).ProvideValue(new TargetProvider(target, property, serviceProvider));
                if (value is BindingBase binding)
                    target.Bind(property, binding);
                else
                    target.SetValue(property, value);
            }

            void BindResource(Control control, AvaloniaProperty property, string key) {
                control.Bind(property, control.GetResourceObservable(key));
            }

            T Named<T>(T control, string name) where T : Control {
                control.Name = name;
                nameScope.Register(name, control);
                return control;
            }

            sheet.BeginInit();
            sheet.Width = 920d;
            sheet.Focusable = true;
            BindResource(sheet, TemplatedControl.BackgroundProperty, "BackgroundPrimary");

            sheet.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("sect")) {
                Setters = {
                    new Setter(TextBlock.FontSizeProperty, 10d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                    new Setter(TextBlock.LetterSpacingProperty, 1.2d),
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextMuted")),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                }
            });
            sheet.Styles.Add(new Style(x => x.OfType<Border>().Class("rule")) {
                Setters = {
                    new Setter(Layoutable.HeightProperty, 1d),
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Divider")),
                }
            });
            sheet.Styles.Add(new Style(x => x.OfType<Button>().Class("palette")) {
                Setters = {
                    new Setter(Layoutable.WidthProperty, 38d),
                    new Setter(Layoutable.HeightProperty, 38d),
                    new Setter(Layoutable.MinWidthProperty, 0d),
                    new Setter(Layoutable.MinHeightProperty, 0d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0d)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4d)),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x0DFFFFFFu)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1.5d)),
                    new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
                    new Setter(TemplatedControl.TemplateProperty, PlainContentTemplate),
                }
            });
            sheet.Styles.Add(new Style(x => x.OfType<Button>().Class("palette").Class("selected")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x404A9EFFu)),
                    new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Accent")),
                }
            });
            sheet.Styles.Add(new Style(x => x.OfType<Button>().Class("small")) {
                Setters = {
                    new Setter(TemplatedControl.FontSizeProperty, 12d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(10d, 5d, 10d, 5d)),
                }
            });
            sheet.Styles.Add(new Style(x => x.OfType<Button>().Class("stepper")) {
                Setters = {
                    new Setter(Layoutable.WidthProperty, 22d),
                    new Setter(Layoutable.HeightProperty, 20d),
                    new Setter(Layoutable.MinWidthProperty, 0d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0d)),
                    new Setter(TemplatedControl.FontSizeProperty, 12d),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(3d)),
                }
            });
            sheet.Styles.Add(new Style(x => x.OfType<RadioButton>().Class("seg")) {
                Setters = {
                    new Setter(Layoutable.WidthProperty, 90d),
                    new Setter(Layoutable.HeightProperty, 24d),
                    new Setter(Layoutable.MinWidthProperty, 0d),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0d)),
                    new Setter(TemplatedControl.FontSizeProperty, 12d),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextSecondary")),
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("BackgroundElevated")),
                    new Setter(TemplatedControl.TemplateProperty, SegmentTemplate),
                }
            });
            sheet.Styles.Add(new Style(x => x.OfType<RadioButton>().Class("seg").Class(":checked")) {
                Setters = {
                    new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Accent")),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFFu)),
                }
            });
            sheet.Styles.Add(new Style(x => x.OfType<CheckBox>().Class("castling")) {
                Setters = {
                    new Setter(TemplatedControl.FontSizeProperty, 11d),
                    new Setter(Layoutable.MinHeightProperty, 0d),
                }
            });
            sheet.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("meta")) {
                Setters = {
                    new Setter(TextBlock.FontSizeProperty, 11d),
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary")),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                }
            });
            sheet.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("metaValue")) {
                Setters = {
                    new Setter(TextBlock.FontSizeProperty, 11d),
                    new Setter(TextBlock.FontFamilyProperty, new FontFamily(MonospaceFonts)),
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimary")),
                    new Setter(Layoutable.WidthProperty, 28d),
                    new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                }
            });

            sheet.Resources.Add("ValidationLineTemplate", ValidationLineTemplate);

            var root = new StackPanel { Margin = new Thickness(24d), Spacing = 18d };
            sheet.Content = root;

            var mainGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("480,24,360") };
            root.Children.Add(mainGrid);

            // Board column
            var boardColumn = new StackPanel { Spacing = 8d, VerticalAlignment = VerticalAlignment.Top };
            Grid.SetColumn(boardColumn, 0);
            mainGrid.Children.Add(boardColumn);

            var boardHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            boardColumn.Children.Add(boardHeader);

            var positionTitle = new TextBlock();
            Grid.SetColumn(positionTitle, 0);
            positionTitle.Classes.Add("sect");
            Localize(positionTitle, TextBlock.TextProperty, "Constructeur.Position");
            boardHeader.Children.Add(positionTitle);

            var flipButton = Named(new Button(), "FlipButton");
            Grid.SetColumn(flipButton, 1);
            flipButton.Click += sheet.OnToggleFlip;
            flipButton.Classes.Add("quiet");
            flipButton.Padding = new Thickness(6d, 2d, 6d, 2d);
            BindResource(flipButton, TemplatedControl.FontSizeProperty, "FontSizeCaption");
            Localize(flipButton, AutomationProperties.NameProperty, "Constructeur.RetournerEchiquierAffichageUniquement");
            Localize(flipButton, ToolTip.TipProperty, "Constructeur.RetournerEchiquierAffichageUniquement");
            boardHeader.Children.Add(flipButton);

            var flipContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5d };
            flipButton.Content = flipContent;

            var flipIcon = new IconView { Icon = "IconArrowUpArrowDown", Size = 10d };
            BindResource(flipIcon, IconView.ForegroundProperty, "TextMuted");
            flipIcon.VerticalAlignment = VerticalAlignment.Center;
            flipContent.Children.Add(flipIcon);

            var flipLabel = sheet.FlipLabel = Named(new TextBlock(), "FlipLabel");
            Localize(flipLabel, TextBlock.TextProperty, "Constructeur.BlancsBas");
            BindResource(flipLabel, TextBlock.FontSizeProperty, "FontSizeCaption");
            flipLabel.VerticalAlignment = VerticalAlignment.Center;
            flipContent.Children.Add(flipLabel);

            var boardFrame = new Border {
                CornerRadius = new CornerRadius(4d),
                ClipToBounds = true,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            boardColumn.Children.Add(boardFrame);
            boardFrame.Child = sheet.Board = Named(new PositionBoardControl(), "Board");

            // Side panel
            var sidePanel = new StackPanel { Spacing = 14d, VerticalAlignment = VerticalAlignment.Top };
            Grid.SetColumn(sidePanel, 2);
            mainGrid.Children.Add(sidePanel);

            var paletteSection = new StackPanel { Spacing = 6d };
            sidePanel.Children.Add(paletteSection);

            var paletteHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            paletteSection.Children.Add(paletteHeader);

            var paletteTitle = new TextBlock();
            Grid.SetColumn(paletteTitle, 0);
            paletteTitle.Classes.Add("sect");
            Localize(paletteTitle, TextBlock.TextProperty, "Constructeur.Palette");
            paletteHeader.Children.Add(paletteTitle);

            var paletteHint = new TextBlock();
            Grid.SetColumn(paletteHint, 1);
            Localize(paletteHint, TextBlock.TextProperty, "Constructeur.PieceCouleurClicInverse");
            BindResource(paletteHint, TextBlock.FontSizeProperty, "FontSizeCaption");
            paletteHint.FontFamily = new FontFamily(MonospaceFonts);
            BindResource(paletteHint, TextBlock.ForegroundProperty, "TextSubtle");
            paletteHint.VerticalAlignment = VerticalAlignment.Center;
            paletteHeader.Children.Add(paletteHint);

            var whitePaletteRow = sheet.WhitePaletteRow = Named(new ItemsControl(), "WhitePaletteRow");
            whitePaletteRow.ItemsPanel = PaletteItemsPanel;
            whitePaletteRow.ItemTemplate = PaletteButtonTemplate;
            paletteSection.Children.Add(whitePaletteRow);

            var blackPaletteRow = sheet.BlackPaletteRow = Named(new ItemsControl(), "BlackPaletteRow");
            blackPaletteRow.Bind(ItemsControl.ItemTemplateProperty, whitePaletteRow.GetObservable(ItemsControl.ItemTemplateProperty));
            blackPaletteRow.ItemsPanel = ButtonRowItemsPanel;
            paletteSection.Children.Add(blackPaletteRow);

            var firstRule = new Border();
            firstRule.Classes.Add("rule");
            sidePanel.Children.Add(firstRule);

            var sideToMoveRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            sidePanel.Children.Add(sideToMoveRow);

            var sideToMoveTitle = new TextBlock();
            Grid.SetColumn(sideToMoveTitle, 0);
            sideToMoveTitle.Classes.Add("sect");
            Localize(sideToMoveTitle, TextBlock.TextProperty, "Constructeur.Trait");
            sideToMoveRow.Children.Add(sideToMoveTitle);

            var sideButtons = new StackPanel { Orientation = Orientation.Horizontal };
            Grid.SetColumn(sideButtons, 1);
            sideToMoveRow.Children.Add(sideButtons);

            var sideWhite = sheet.SideWhite = Named(new RadioButton(), "SideWhite");
            sideWhite.Classes.Add("seg");
            sideWhite.GroupName = "SideToMove";
            Localize(sideWhite, ContentControl.ContentProperty, "Constructeur.Blancs");
            sideWhite.IsCheckedChanged += sheet.OnSideToMoveChanged;
            sideButtons.Children.Add(sideWhite);

            var sideBlack = sheet.SideBlack = Named(new RadioButton(), "SideBlack");
            sideBlack.Classes.Add("seg");
            sideBlack.GroupName = "SideToMove";
            Localize(sideBlack, ContentControl.ContentProperty, "Constructeur.Noirs");
            sideBlack.IsCheckedChanged += sheet.OnSideToMoveChanged;
            sideButtons.Children.Add(sideBlack);

            var castlingSection = new StackPanel { Spacing = 4d };
            sidePanel.Children.Add(castlingSection);

            var castlingTitle = new TextBlock();
            castlingTitle.Classes.Add("sect");
            Localize(castlingTitle, TextBlock.TextProperty, "Constructeur.DroitsRoque");
            castlingSection.Children.Add(castlingTitle);

            var whiteCastling = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12d };
            castlingSection.Children.Add(whiteCastling);

            var whiteShort = sheet.WhiteOO = Named(new CheckBox(), "WhiteOO");
            whiteShort.Classes.Add("castling");
            whiteShort.Content = "O-O (B)";
            whiteShort.IsCheckedChanged += sheet.OnCastlingChanged;
            whiteCastling.Children.Add(whiteShort);

            var whiteLong = sheet.WhiteOOO = Named(new CheckBox(), "WhiteOOO");
            whiteLong.Classes.Add("castling");
            whiteLong.Content = "O-O-O (B)";
            whiteLong.IsCheckedChanged += sheet.OnCastlingChanged;
            whiteCastling.Children.Add(whiteLong);

            var blackCastling = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12d };
            castlingSection.Children.Add(blackCastling);

            var blackShort = sheet.BlackOO = Named(new CheckBox(), "BlackOO");
            blackShort.Classes.Add("castling");
            blackShort.Content = "O-O (N)";
            blackShort.IsCheckedChanged += sheet.OnCastlingChanged;
            blackCastling.Children.Add(blackShort);

            var blackLong = sheet.BlackOOO = Named(new CheckBox(), "BlackOOO");
            blackLong.Classes.Add("castling");
            blackLong.Content = "O-O-O (N)";
            blackLong.IsCheckedChanged += sheet.OnCastlingChanged;
            blackCastling.Children.Add(blackLong);

            var countersSection = new StackPanel { Spacing = 4d };
            sidePanel.Children.Add(countersSection);

            var countersTitle = new TextBlock();
            countersTitle.Classes.Add("sect");
            Localize(countersTitle, TextBlock.TextProperty, "Constructeur.Compteurs");
            countersSection.Children.Add(countersTitle);

            var halfmoveRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            countersSection.Children.Add(halfmoveRow);

            var halfmoveLabel = new TextBlock();
            Grid.SetColumn(halfmoveLabel, 0);
            halfmoveLabel.Classes.Add("meta");
            Localize(halfmoveLabel, TextBlock.TextProperty, "Constructeur.Regle50Coups");
            halfmoveRow.Children.Add(halfmoveLabel);

            var halfmoveControls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4d };
            Grid.SetColumn(halfmoveControls, 1);
            halfmoveRow.Children.Add(halfmoveControls);

            var halfmoveValue = sheet.HalfmoveValue = Named(new TextBlock(), "HalfmoveValue");
            halfmoveValue.Classes.Add("metaValue");
            halfmoveValue.Text = "0";
            halfmoveControls.Children.Add(halfmoveValue);

            var halfmoveMinus = new Button();
            halfmoveMinus.Classes.Add("stepper");
            halfmoveMinus.Content = "−";
            halfmoveMinus.Click += sheet.OnHalfmoveMinus;
            Localize(halfmoveMinus, AutomationProperties.NameProperty, "Constructeur.Regle50CoupsMoins");
            halfmoveControls.Children.Add(halfmoveMinus);

            var halfmovePlus = new Button();
            halfmovePlus.Classes.Add("stepper");
            halfmovePlus.Content = "+";
            halfmovePlus.Click += sheet.OnHalfmovePlus;
            Localize(halfmovePlus, AutomationProperties.NameProperty, "Constructeur.Regle50CoupsPlus");
            halfmoveControls.Children.Add(halfmovePlus);

            var fullmoveRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            countersSection.Children.Add(fullmoveRow);

            var fullmoveLabel = new TextBlock();
            Grid.SetColumn(fullmoveLabel, 0);
            fullmoveLabel.Classes.Add("meta");
            Localize(fullmoveLabel, TextBlock.TextProperty, "Constructeur.NumeroCoup");
            fullmoveRow.Children.Add(fullmoveLabel);

            var fullmoveControls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4d };
            Grid.SetColumn(fullmoveControls, 1);
            fullmoveRow.Children.Add(fullmoveControls);

            var fullmoveValue = sheet.FullmoveValue = Named(new TextBlock(), "FullmoveValue");
            fullmoveValue.Classes.Add("metaValue");
            fullmoveValue.Text = "1";
            fullmoveControls.Children.Add(fullmoveValue);

            var fullmoveMinus = new Button();
            fullmoveMinus.Classes.Add("stepper");
            fullmoveMinus.Content = "−";
            fullmoveMinus.Click += sheet.OnFullmoveMinus;
            Localize(fullmoveMinus, AutomationProperties.NameProperty, "Constructeur.NumeroCoupMoins");
            fullmoveControls.Children.Add(fullmoveMinus);

            var fullmovePlus = new Button();
            fullmovePlus.Classes.Add("stepper");
            fullmovePlus.Content = "+";
            fullmovePlus.Click += sheet.OnFullmovePlus;
            Localize(fullmovePlus, AutomationProperties.NameProperty, "Constructeur.NumeroCoupPlus");
            fullmoveControls.Children.Add(fullmovePlus);

            var boardActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8d };
            sidePanel.Children.Add(boardActions);

            var clearButton = new Button();
            clearButton.Classes.Add("small");
            Localize(clearButton, ContentControl.ContentProperty, "Constructeur.Vider");
            clearButton.Click += sheet.OnClearBoard;
            boardActions.Children.Add(clearButton);

            var startingPositionButton = new Button();
            startingPositionButton.Classes.Add("small");
            Localize(startingPositionButton, ContentControl.ContentProperty, "Constructeur.PositionDepart");
            startingPositionButton.Click += sheet.OnStartingPosition;
            boardActions.Children.Add(startingPositionButton);

            var mirrorButton = new Button();
            mirrorButton.Classes.Add("small");
            Localize(mirrorButton, ContentControl.ContentProperty, "Constructeur.Symetrique");
            mirrorButton.Click += sheet.OnMirror;
            boardActions.Children.Add(mirrorButton);

            var secondRule = new Border();
            secondRule.Classes.Add("rule");
            sidePanel.Children.Add(secondRule);

            var validationSection = new StackPanel { Spacing = 4d };
            sidePanel.Children.Add(validationSection);

            var validationHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4d };
            validationSection.Children.Add(validationHeader);

            var validationIcon = sheet.ValidationIcon = Named(new IconView(), "ValidationIcon");
            validationIcon.Icon = "IconCheckmarkCircleFill";
            validationIcon.Size = 10d;
            BindResource(validationIcon, IconView.ForegroundProperty, "Success");
            validationIcon.VerticalAlignment = VerticalAlignment.Center;
            validationHeader.Children.Add(validationIcon);

            var validationTitle = sheet.ValidationTitle = Named(new TextBlock(), "ValidationTitle");
            validationTitle.Classes.Add("sect");
            Localize(validationTitle, TextBlock.TextProperty, "Constructeur.Validation");
            validationHeader.Children.Add(validationTitle);

            var validationScroller = new ScrollViewer {
                Height = 110d,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            };
            validationSection.Children.Add(validationScroller);

            var validationContent = new StackPanel();
            validationScroller.Content = validationContent;

            var validationOk = sheet.ValidationOk = Named(new TextBlock(), "ValidationOk");
            Localize(validationOk, TextBlock.TextProperty, "Constructeur.PositionValidePreteAppliquer");
            BindResource(validationOk, TextBlock.FontSizeProperty, "FontSizeCaption");
            BindResource(validationOk, TextBlock.ForegroundProperty, "TextTertiary");
            validationOk.TextWrapping = TextWrapping.Wrap;
            validationContent.Children.Add(validationOk);

            var validationList = sheet.ValidationList = Named(new ItemsControl(), "ValidationList");
            validationList.ItemTemplate = sheet.Resources["ValidationLineTemplate"] as IDataTemplate;
            validationList.ItemsPanel = StackedItemsPanel;
            validationContent.Children.Add(validationList);

            // FEN
            var fenSection = new StackPanel { Spacing = 4d };
            root.Children.Add(fenSection);

            var fenTitle = new TextBlock();
            fenTitle.Classes.Add("sect");
            Localize(fenTitle, TextBlock.TextProperty, "Constructeur.Fen");
            fenTitle.HorizontalAlignment = HorizontalAlignment.Left;
            fenSection.Children.Add(fenTitle);

            var fenRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), ColumnSpacing = 6d };
            fenSection.Children.Add(fenRow);

            var fenBox = sheet.FenBox = Named(new TextBox(), "FenBox");
            Grid.SetColumn(fenBox, 0);
            BindResource(fenBox, TemplatedControl.FontSizeProperty, "FontSizeCaption");
            Localize(fenBox, AutomationProperties.NameProperty, "Constructeur.Fen");
            fenBox.FontFamily = new FontFamily(MonospaceFonts);
            fenBox.CornerRadius = new CornerRadius(6d);
            fenBox.KeyDown += sheet.OnFenBoxKeyDown;
            fenRow.Children.Add(fenBox);

            var loadButton = new Button();
            Grid.SetColumn(loadButton, 1);
            Localize(loadButton, ContentControl.ContentProperty, "Constructeur.Charger");
            loadButton.Click += sheet.OnLoadFen;
            fenRow.Children.Add(loadButton);

            var pasteButton = new Button();
            Grid.SetColumn(pasteButton, 2);
            pasteButton.Click += sheet.OnPasteFen;
            Localize(pasteButton, AutomationProperties.NameProperty, "Constructeur.CollerDepuisPressePapier");
            Localize(pasteButton, ToolTip.TipProperty, "Constructeur.CollerDepuisPressePapier");
            fenRow.Children.Add(pasteButton);

            var pasteIcon = new IconView { Icon = "IconDocOnClipboard", Size = 13d };
            BindResource(pasteIcon, IconView.ForegroundProperty, "TextSecondary");
            pasteButton.Content = pasteIcon;

            var fenError = sheet.FenError = Named(new TextBlock(), "FenError");
            Localize(fenError, TextBlock.TextProperty, "Constructeur.FenInvalideRienCharge");
            BindResource(fenError, TextBlock.FontSizeProperty, "FontSizeCaption");
            fenError.Foreground = new ImmutableSolidColorBrush(0xFFFF453Au);
            fenError.IsVisible = false;
            fenSection.Children.Add(fenError);

            // Footer
            var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            root.Children.Add(footer);

            var copyImageButton = sheet.CopyImageButton = Named(new Button(), "CopyImageButton");
            Grid.SetColumn(copyImageButton, 0);
            copyImageButton.Click += sheet.OnCopyImage;
            Localize(copyImageButton, AutomationProperties.NameProperty, "Constructeur.CopiePositionEditeeComme");
            Localize(copyImageButton, ToolTip.TipProperty, "Constructeur.CopiePositionEditeeComme");
            footer.Children.Add(copyImageButton);

            var copyImageContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6d };
            copyImageButton.Content = copyImageContent;

            var copyImageIcon = new IconView { Icon = "IconDocOnClipboard", Size = 13d };
            BindResource(copyImageIcon, IconView.ForegroundProperty, "TextSecondary");
            copyImageIcon.VerticalAlignment = VerticalAlignment.Center;
            copyImageContent.Children.Add(copyImageIcon);

            var copyImageLabel = new TextBlock();
            Localize(copyImageLabel, TextBlock.TextProperty, "Constructeur.CopierImage");
            copyImageLabel.VerticalAlignment = VerticalAlignment.Center;
            copyImageContent.Children.Add(copyImageLabel);

            var dialogButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8d };
            Grid.SetColumn(dialogButtons, 2);
            footer.Children.Add(dialogButtons);

            var cancelButton = new Button();
            Localize(cancelButton, ContentControl.ContentProperty, "Constructeur.Annuler");
            cancelButton.IsCancel = true;
            cancelButton.Click += sheet.OnCancel;
            dialogButtons.Children.Add(cancelButton);

            var applyButton = sheet.ApplyButton = Named(new Button(), "ApplyButton");
            Localize(applyButton, ContentControl.ContentProperty, "Constructeur.AnalyserEchiquier");
            applyButton.IsDefault = true;
            applyButton.Click += sheet.OnApply;
            Localize(applyButton, AutomationProperties.NameProperty, "Constructeur.TransferePositionEchiquierPrincipal");
            Localize(applyButton, ToolTip.TipProperty, "Constructeur.TransferePositionEchiquierPrincipal");
            dialogButtons.Children.Add(applyButton);

            sheet.EndInit();
            NameScope.SetNameScope(sheet, nameScope);
            nameScope.Complete();
        }

        private sealed class TargetProvider : IServiceProvider, IProvideValueTarget {
            private readonly IServiceProvider _parent;

            public TargetProvider(object targetObject, object targetProperty, IServiceProvider parent) {
                TargetObject = targetObject;
                TargetProperty = targetProperty;
                _parent = parent;
            }

            public object TargetObject { get; }

            public object TargetProperty { get; }

            public object GetService(Type serviceType) {
                if (serviceType == typeof(IProvideValueTarget))
                    return this;
                return _parent?.GetService(serviceType);
            }
        }
    }
}
#pragma warning restore 1591
