/*
 * Builds one table row in code as a ten-column Grid, with one cell each for source, both players,
 * result, tags, time control, move count, opening, analysis state and date. Each cell binds to
 * properties of whatever DataContext the row gets, so the row holds no state of its own. Small
 * helpers build the repeated pieces: glyphs, piece dots, player cells, accuracy readouts and
 * badges. Brushes and font sizes come through BindResource, so they follow resource changes. The
 * one fixed label comes through SetLocalizedText using the service provider passed in.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Dallenex.Windows.Localization;

namespace Dallenex.Windows.Views.Library;

public partial class GameTable : UserControl
{
    /// <summary>
    /// Each call builds a fresh tree. The binding paths name no source, so they resolve against the
    /// DataContext the row gets.
    /// </summary>
    private static Control BuildGameRow(IServiceProvider? services)
    {
        var row = new Grid();
        // Padding and opacity come from the data item, so each row can space or dim itself.
        row.Bind(Layoutable.MarginProperty, new Binding("RowPadding"));
        row.Bind(Visual.OpacityProperty, new Binding("RowOpacity"));

        // Ten columns, indexed 0 to 9 by the Grid.SetColumn calls below. The fixed-pixel columns
        // total 30+92+60+152+110 = 444 px. Columns 5 and 6 size to their content, and the three
        // star columns share the rest equally, within their limits.
        row.ColumnDefinitions.Add(new ColumnDefinition(30, GridUnitType.Pixel));
        row.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 120, MaxWidth = 192 });
        row.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 120, MaxWidth = 192 });
        row.ColumnDefinitions.Add(new ColumnDefinition(92, GridUnitType.Pixel));
        row.ColumnDefinitions.Add(new ColumnDefinition(60, GridUnitType.Pixel));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        row.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star) { MinWidth = 92 });
        row.ColumnDefinitions.Add(new ColumnDefinition(152, GridUnitType.Pixel));
        row.ColumnDefinitions.Add(new ColumnDefinition(110, GridUnitType.Pixel));

        // Source of the game
        var source = new Panel { Width = 18, Height = 18, Margin = new Thickness(0, 0, 12, 0) };
        // The three source glyphs share one 18×18 panel and are drawn on top of each other. Each
        // has its own visibility flag, so only one shows when the item sets only one flag.
        Grid.SetColumn(source, 0);
        source.Bind(ToolTip.TipProperty, new Binding("SourceTooltip"));
        source.Children.Add(Glyph("▤", "FontSizeSectionTitle", "TextTertiary", "IsLocalSource"));
        source.Children.Add(Glyph("♞", "FontSizeSectionTitle", "TextTertiary", "IsLichessSource"));
        // Built apart from the other two glyphs so it can be made semibold, which Glyph does not
        // set.
        var chessCom = Glyph("C", "FontSizeCaption", "ChesscomGreen", "IsChesscomSource");
        chessCom.FontWeight = FontWeight.SemiBold;
        source.Children.Add(chessCom);
        row.Children.Add(source);

        // Players
        row.Children.Add(BuildPlayer(1, "PieceWhite", "White"));
        row.Children.Add(BuildPlayer(2, "PieceBlack", "Black"));

        // Result from the user's side
        var result = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(0, 0, 12, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(result, 3);
        // Both dots sit in one 8×8 panel. ShowWinnerDot hides or shows the pair, and WinnerIsWhite
        // picks which one is visible.
        var winnerDot = new Panel { Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center };
        winnerDot.Bind(Visual.IsVisibleProperty, new Binding("ShowWinnerDot"));
        var whiteDot = PieceDot(8, "PieceWhite");
        whiteDot.Bind(Visual.IsVisibleProperty, new Binding("WinnerIsWhite"));
        winnerDot.Children.Add(whiteDot);
        var blackDot = PieceDot(8, "PieceBlack");
        // The leading "!" negates the bound boolean, so exactly one of the two dots is visible
        // whenever the panel is.
        blackDot.Bind(Visual.IsVisibleProperty, new Binding("!WinnerIsWhite"));
        winnerDot.Children.Add(blackDot);
        result.Children.Add(winnerDot);
        var resultText = new TextBlock();
        resultText.Classes.Add("result");
        // These toggle the "won" and "lost" style classes from booleans. Their look comes from
        // styles that match those classes.
        resultText.BindClass("won", new Binding("ResultWon"), null);
        resultText.BindClass("lost", new Binding("ResultLost"), null);
        resultText.Bind(TextBlock.TextProperty, new Binding("ResultText"));
        result.Children.Add(resultText);
        row.Children.Add(result);

        // Tags
        var tagsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 3,
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(tagsPanel, 4);
        tagsPanel.Bind(ToolTip.TipProperty, new Binding("TagsTooltip"));
        // One dot is generated per item in TagDots. The overflow text next to it is shown only
        // when HasTagOverflow is true.
        var tags = new ItemsControl();
        tags.Bind(ItemsControl.ItemsSourceProperty, new Binding("TagDots"));
        tags.ItemsPanel = new FuncTemplate<Panel?>(BuildTagDotsPanel);
        // The template matches LibraryTag items and discards both lambda arguments. The built dot
        // therefore reaches its item only through the DataContext it is given.
        tags.ItemTemplate = new FuncDataTemplate<LibraryTag>((_, _) => BuildTagDot());
        tagsPanel.Children.Add(tags);
        var overflow = new TextBlock();
        overflow.Classes.Add("tagOverflow");
        overflow.Bind(TextBlock.TextProperty, new Binding("TagOverflowText"));
        overflow.Bind(Visual.IsVisibleProperty, new Binding("HasTagOverflow"));
        tagsPanel.Children.Add(overflow);
        row.Children.Add(tagsPanel);

        // Time control and move count
        var timeControl = new TextBlock { Margin = new Thickness(0, 0, 12, 0), Width = 70, TextAlignment = TextAlignment.Right };
        Grid.SetColumn(timeControl, 5);
        timeControl.Classes.Add("cellMono");
        timeControl.Bind(TextBlock.TextProperty, new Binding("TimeControlText"));
        timeControl.Bind(Visual.IsVisibleProperty, new Binding("ShowTimeControl"));
        row.Children.Add(timeControl);

        // Same sizing as the time control: 64 plus 12 gives a 76 px Auto column while the cell is
        // visible.
        var moveCount = new TextBlock { Margin = new Thickness(0, 0, 12, 0), Width = 64, TextAlignment = TextAlignment.Center };
        Grid.SetColumn(moveCount, 6);
        moveCount.Classes.Add("cellMono");
        moveCount.Bind(TextBlock.TextProperty, new Binding("MoveCountText"));
        moveCount.Bind(Visual.IsVisibleProperty, new Binding("ShowMoveCount"));
        row.Children.Add(moveCount);

        // Opening
        var opening = new TextBlock { Margin = new Thickness(0, 0, 12, 0), HorizontalAlignment = HorizontalAlignment.Left };
        // Sits in the star column with MinWidth 92, which takes whatever width the player columns
        // leave once they reach their 192 cap.
        Grid.SetColumn(opening, 7);
        opening.Classes.Add("cellEco");
        opening.Bind(TextBlock.TextProperty, new Binding("EcoDisplay"));
        row.Children.Add(opening);

        // Analysis
        var analysis = new Panel { Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(analysis, 8);

        // The bar takes the star column and the percentage takes an Auto column. The text's fixed
        // width of 38 keeps the bar the same length as the digits change.
        var progress = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        progress.Bind(Visual.IsVisibleProperty, new Binding("IsAnalyzing"));
        // Zero minimum sizes let the explicit 7 px height hold. A corner radius of half the height
        // gives round ends.
        var progressBar = new ProgressBar
        {
            MinWidth = 0,
            MinHeight = 0,
            Height = 7,
            CornerRadius = new CornerRadius(3.5),
            Minimum = 0,
            Maximum = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(progressBar, 0);
        progressBar.Bind(ProgressBar.ValueProperty, new Binding("Progress"));
        BindResource(progressBar, ProgressBar.ForegroundProperty, "Accent");
        BindResource(progressBar, ProgressBar.BackgroundProperty, "ProgressTrack");
        progress.Children.Add(progressBar);
        var percent = new TextBlock { Width = 38, TextAlignment = TextAlignment.Right };
        Grid.SetColumn(percent, 1);
        percent.Classes.Add("progressPct");
        percent.Bind(TextBlock.TextProperty, new Binding("ProgressText"));
        progress.Children.Add(percent);
        analysis.Children.Add(progress);

        var failure = new TextBlock();
        failure.Bind(Visual.IsVisibleProperty, new Binding("IsPartial"));
        failure.Bind(TextBlock.TextProperty, new Binding("PartialText"));
        failure.Classes.Add("analysisNote");
        analysis.Children.Add(failure);

        var queued = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        queued.Bind(Visual.IsVisibleProperty, new Binding("IsQueued"));
        var queuedGlyph = new TextBlock { Text = "⧗", VerticalAlignment = VerticalAlignment.Center };
        BindResource(queuedGlyph, TextBlock.FontSizeProperty, "FontSizeCaption");
        BindResource(queuedGlyph, TextBlock.ForegroundProperty, "QueuedGlyph");
        queued.Children.Add(queuedGlyph);
        var queuedNote = new TextBlock();
        queuedNote.Classes.Add("analysisNote");
        queuedNote.Bind(TextBlock.TextProperty, new Binding("QueuedText"));
        queued.Children.Add(queuedNote);
        analysis.Children.Add(queued);

        var analyzed = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        analyzed.Bind(Visual.IsVisibleProperty, new Binding("IsAnalyzed"));
        var accuracies = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        accuracies.Bind(Visual.IsVisibleProperty, new Binding("HasAccuracy"));
        accuracies.Children.Add(BuildAccuracy("PieceWhite", "White"));
        accuracies.Children.Add(BuildAccuracy("PieceBlack", "Black"));
        analyzed.Children.Add(accuracies);
        var analyzedNote = new TextBlock();
        analyzedNote.Classes.Add("analysisNote");
        // The label comes from a localization key, not from the data item, so it is the same text
        // in every row.
        SetLocalizedText(analyzedNote, "Bibliotheque.Analysee", services);
        // Negated so that an analyzed row shows either the two accuracies or this note, never
        // both.
        analyzedNote.Bind(Visual.IsVisibleProperty, new Binding("!HasAccuracy"));
        analyzed.Children.Add(analyzedNote);
        var badges = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The badge group is hidden as a whole unless HasSpecialCounts is true. Each badge also
        // has its own visibility flag inside it.
        badges.Bind(Visual.IsVisibleProperty, new Binding("HasSpecialCounts"));
        badges.Children.Add(BuildBadge("‼", "BadgeBrilliant", "HasBrilliant", "BrilliantText"));
        badges.Children.Add(BuildBadge("!", "BadgeExcellent", "HasExcellent", "ExcellentText"));
        analyzed.Children.Add(badges);
        analysis.Children.Add(analyzed);
        row.Children.Add(analysis);

        // Date
        var date = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(date, 9);
        date.Classes.Add("cellDate");
        date.Bind(TextBlock.TextProperty, new Binding("DateText"));
        row.Children.Add(date);

        return row;
    }

    /// <summary>
    /// Builds a centered text glyph. Its font size and brush come from resource keys, and it is
    /// visible only while the named boolean is true.
    /// </summary>
    private static TextBlock Glyph(string text, string fontSizeKey, string foregroundKey, string visibleWhen)
    {
        var glyph = new TextBlock
        {
            Text = text,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        BindResource(glyph, TextBlock.FontSizeProperty, fontSizeKey);
        BindResource(glyph, TextBlock.ForegroundProperty, foregroundKey);
        glyph.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));
        return glyph;
    }

    /// <summary>
    /// Builds a filled circle with a 0.5 outline. Every dot shares the "DotStroke" outline brush,
    /// and the fill key chooses the side's colour.
    /// </summary>
    private static Ellipse PieceDot(double size, string fillKey)
    {
        var dot = new Ellipse { Width = size, Height = size, StrokeThickness = 0.5 };
        BindResource(dot, Shape.FillProperty, fillKey);
        BindResource(dot, Shape.StrokeProperty, "DotStroke");
        return dot;
    }

    /// <summary>
    /// Builds the player cell for the given grid column: a piece dot, the name and the rating, each
    /// docked left in that order.
    /// </summary>
    private static DockPanel BuildPlayer(int column, string pieceKey, string side)
    {
        var player = new DockPanel
        {
            Margin = new Thickness(0, 0, 12, 0),
            LastChildFill = false,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(player, column);

        var dot = PieceDot(8, pieceKey);
        dot.Margin = new Thickness(0, 0, 6, 0);
        dot.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(dot, Dock.Left);
        player.Children.Add(dot);

        var name = new TextBlock { Margin = new Thickness(0, 0, 6, 0) };
        DockPanel.SetDock(name, Dock.Left);
        name.Classes.Add("player");
        // The "lost" and "you" classes depend on the side. For example, for "Black" they come from
        // BlackLost and YouAreBlack.
        name.BindClass("lost", new Binding(side + "Lost"), null);
        name.BindClass("you", new Binding("YouAre" + side), null);
        name.Bind(TextBlock.TextProperty, new Binding(side));
        player.Children.Add(name);

        var elo = new TextBlock();
        DockPanel.SetDock(elo, Dock.Left);
        elo.Classes.Add("elo");
        elo.Bind(TextBlock.TextProperty, new Binding(side + "EloText"));
        elo.Bind(Visual.IsVisibleProperty, new Binding("Has" + side + "Elo"));
        player.Children.Add(elo);

        return player;
    }

    /// <summary>
    /// Builds a small dot plus the side's accuracy text. The "pos" and "neg" classes are driven by
    /// the side's AccuracyPositive and AccuracyNegative flags.
    /// </summary>
    private static StackPanel BuildAccuracy(string pieceKey, string side)
    {
        var accuracy = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };
        var dot = PieceDot(6, pieceKey);
        dot.VerticalAlignment = VerticalAlignment.Center;
        accuracy.Children.Add(dot);

        var value = new TextBlock();
        value.Classes.Add("accuracy");
        value.BindClass("pos", new Binding(side + "AccuracyPositive"), null);
        value.BindClass("neg", new Binding(side + "AccuracyNegative"), null);
        value.Bind(TextBlock.TextProperty, new Binding(side + "AccuracyText"));
        accuracy.Children.Add(value);

        return accuracy;
    }

    /// <summary>
    /// Builds a symbol in a resource-keyed colour followed by a bound count. The whole badge is
    /// visible only while the named flag is true.
    /// </summary>
    private static StackPanel BuildBadge(string symbol, string brushKey, string visibleWhen, string countPath)
    {
        var badge = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        badge.Bind(Visual.IsVisibleProperty, new Binding(visibleWhen));

        var glyph = new TextBlock { Text = symbol };
        glyph.Classes.Add("badgeSymbol");
        BindResource(glyph, TextBlock.ForegroundProperty, brushKey);
        badge.Children.Add(glyph);

        var count = new TextBlock();
        count.Classes.Add("badgeCount");
        count.Bind(TextBlock.TextProperty, new Binding(countPath));
        badge.Children.Add(count);

        return badge;
    }

    /// <summary>
    /// Binds the property to the resource observable for the key, looked up from the target's place
    /// in the tree. The value updates when that resource changes or the control is re-parented.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));

    /// <summary>
    /// Resolves a localization key to the text of the target TextBlock.
    /// </summary>
    private static void SetLocalizedText(TextBlock target, string key, IServiceProvider? services)
    {
        var value = new TExtension(key).ProvideValue(services!);
        // A binding result is attached so the text can follow later changes. Any other result is
        // converted to a string once, and a null result leaves Text null.
        if (value is BindingBase binding)
            target.Bind(TextBlock.TextProperty, binding);
        else
            target.Text = value?.ToString();
    }
}
