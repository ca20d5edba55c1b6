using System.Collections.Generic;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.ViewModels;
using Dallenex.Windows.Views.MoveList;
using Dallenex.Windows.Chess;

namespace Dallenex.Windows.Views.Library;

/// Right-hand preview area of the library view. Shows a placeholder until a
/// game is selected, then a compact board plus game metadata. It renders the
/// shared <see cref="BoardControl"/> in its normal style so the preview matches
/// the rest of the application rather than the adapted study board.
public partial class GamePreviewPane : UserControl
{
    public GamePreviewPane()
    {
        InitializeComponent();
        // The tooltip depends on the saved flip state, so it is set once at construction before
        // any click.
        RefreshFlipChrome();
    }

    public void ShowGame(string players, string result)
    {
        PlayersText.Text = players;
        ResultText.Text = result;
        BoardBlock.IsVisible = false;
        BoardPlaceholder.IsVisible = true;
        CaptionRow.IsVisible = false;
        // Selecting a new game hides the previous board, caption and analysis until ShowPosition
        // and ShowAnalysis fill them again, so stale data never sits under new player names.
        AnalysisBlock.IsVisible = false;
    }

    public void ShowPosition(string fen, string lastMoveFrom, string lastMoveTo,
                             string label)
    {
        // The theme is read again on each call, so a change in settings shows up on the next
        // position shown.
        Board.BoardThemeId = AppSettings.Current.BoardTheme;
        Board.Fen = fen;
        Board.LastMoveFrom = lastMoveFrom;
        Board.LastMoveTo = lastMoveTo;
        // One preference toggles the whole library screen: this board and the
        // adapted study board follow the same flipped state.
        Board.Flipped = AppSettings.Current.LibraryPreviewFlipped;
        BoardPlaceholder.IsVisible = false;
        BoardBlock.IsVisible = true;
        PositionLabel.Text = label;
        CaptionRow.IsVisible = true;
    }

    /// <summary>
    /// Shows the analysis panel: accuracy summary, the +/- evaluation
    /// sparkline, then the classification breakdown. Each part is omitted when
    /// its data is absent, so a game analysed before the breakdown was
    /// persisted still gets its accuracy and evaluation chart.
    /// </summary>
    public void ShowAnalysis(
        (double White, double Black)? accuracy,
        IReadOnlyList<double>? evalHistory,
        IReadOnlyDictionary<MoveClassificationKind, (int White, int Black)>? breakdown,
        (int Brilliant, int Excellent)? fallbackSpecials)
    {
        AccuracyRow.IsVisible = accuracy.HasValue;
        if (accuracy.HasValue)
        {
            WhiteAccuracyText.Text = string.Format(
                CultureInfo.CurrentCulture, "{0:F1} %", accuracy.Value.White);
            BlackAccuracyText.Text = string.Format(
                CultureInfo.CurrentCulture, "{0:F1} %", accuracy.Value.Black);
        }

        var hasEvaluation = evalHistory is { Count: >= 2 };
        SparklineBlock.IsVisible = hasEvaluation;
        // The sparkline needs at least two points to draw a line; with zero or one value the chart
        // is hidden and its values are cleared to null rather than left from the previous game.
        Sparkline.Values = hasEvaluation ? evalHistory : null;

        var rows = BuildBreakdownRows(breakdown);
        BreakdownBlock.IsVisible = rows.Count > 0;
        BreakdownList.ItemsSource = rows;

        // Fallback: the ‼ and ! badges, used only when the richer breakdown
        // is unavailable.
        var showFallback = rows.Count == 0 && fallbackSpecials is { } specials &&
            (specials.Brilliant > 0 || specials.Excellent > 0);
        FallbackBlock.IsVisible = showFallback;
        // The badge text is refreshed whenever counts are supplied, even if the block stays
        // hidden, and each badge shows only when its count is above zero, so 0 brilliant and 3
        // excellent shows just "! 3".
        if (fallbackSpecials is { } fallback)
        {
            FallbackBrilliant.IsVisible = fallback.Brilliant > 0;
            FallbackBrilliantCount.Text = fallback.Brilliant.ToString(CultureInfo.CurrentCulture);
            FallbackExcellent.IsVisible = fallback.Excellent > 0;
            FallbackExcellentCount.Text = fallback.Excellent.ToString(CultureInfo.CurrentCulture);
        }

        // The outer panel appears only if at least one part has content, so an unanalysed game
        // shows no empty frame.
        AnalysisBlock.IsVisible = accuracy.HasValue || hasEvaluation ||
            rows.Count > 0 || showFallback;
    }

    /// <summary>
    /// One breakdown row per non-zero classification, in the fixed
    /// display order, reusing <c>MoveClassificationInfo</c> for the shared
    /// colour and label.
    /// </summary>
    private List<GamePreviewBreakdownRow> BuildBreakdownRows(
        IReadOnlyDictionary<MoveClassificationKind, (int White, int Black)>? breakdown)
    {
        var rows = new List<GamePreviewBreakdownRow>();
        if (breakdown == null)
        {
            return rows;
        }

        // Rows follow the shared display order, not the dictionary's order; kinds missing from
        // that order are never shown.
        foreach (var kind in AnalysisResultsCache.BreakdownDisplayOrder)
        {
            // A kind whose counts are both zero gets no row at all; a single zero side is shown as
            // a dash.
            if (!breakdown.TryGetValue(kind, out var pair) ||
                (pair.White == 0 && pair.Black == 0))
            {
                continue;
            }
            // MoveClassificationKind mirrors MoveClassification's values.
            if (MoveClassificationInfo.Parse(kind.ToString()) is not { } classification)
            {
                continue;
            }
            var symbol = MoveClassificationInfo.Symbol(classification);
            rows.Add(new GamePreviewBreakdownRow
            {
                Symbol = symbol.Length == 0 ? "•" : symbol,
                SymbolBrush = this.FindResource(
                    MoveClassificationInfo.ResourceKey(classification)) as Avalonia.Media.IBrush,
                Label = MoveClassificationInfo.Label(classification),
                WhiteText = pair.White == 0
                    ? "–"
                    : pair.White.ToString(CultureInfo.CurrentCulture),
                BlackText = pair.Black == 0
                    ? "–"
                    : pair.Black.ToString(CultureInfo.CurrentCulture),
            });
        }

        return rows;
    }

    private void OnFlip(object sender, RoutedEventArgs e)
    {
        AppSettings.Current.LibraryPreviewFlipped =
            !AppSettings.Current.LibraryPreviewFlipped;
        // The setting is flipped first and the board reads it back, so the board and the saved
        // preference cannot drift apart.
        Board.Flipped = AppSettings.Current.LibraryPreviewFlipped;
        RefreshFlipChrome();
    }

    private void RefreshFlipChrome()
    {
        // The flip toggle carries its meaning in the tooltip, so the wording
        // reflects what the click will actually do.
        ToolTip.SetTip(FlipButton, AppSettings.Current.LibraryPreviewFlipped
            ? Loc.T("Bibliotheque.RemettreBlancsEnBas")
            : Loc.T("Bibliotheque.RetournerEchiquier"));
    }
}
