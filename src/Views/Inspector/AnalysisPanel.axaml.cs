using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using AvaloniaColor = Avalonia.Media.Color;
using Dallenex.Windows.Views.MoveList;

namespace Dallenex.Windows.Views.Inspector;

/// <summary>The bench's right column — the analysis panel. One card hosts three tabs: LINES (the engine's
/// principal variations), EVAL (the move-classification counts beside the accuracy figures) and INFO. The
/// panel only paints: it is handed finished rows and finished numbers, and it names no engine or
/// classifier.</summary>
public partial class AnalysisPanel : UserControl
{
    // The classification keys in table order — the move list's display order, reused here.
    private static readonly string[] TableOrder = MoveClassificationInfo.DisplayOrder
        .Select(c => MoveClassificationInfo.Key(c)).ToArray();

    // Accuracy tints along the 40/60/80 grade boundaries, used when the running theme lacks the resource.
    private static readonly IBrush AccuracyHighFallback = new SolidColorBrush(Avalonia.Media.Color.Parse("#56C35C")); // 80+
    /// <summary>
    /// Fallbacks are shared static brushes, created once and reused by every panel.
    /// </summary>
    private static readonly IBrush AccuracyGoodFallback = new SolidColorBrush(Avalonia.Media.Color.Parse("#96BC4B")); // 60–80
    private static readonly IBrush AccuracyWeakFallback = new SolidColorBrush(Avalonia.Media.Color.Parse("#E5A54B")); // 40–60
    private static readonly IBrush AccuracyBadFallback = new SolidColorBrush(Avalonia.Media.Color.Parse("#E66666")); // <40

    /// <summary>Move the accent rule to the bar whose ply matches; -1 for none (the root or pre-window). Called by the analysis action each time the ply changes.</summary>
    public void SetTimeProfileCurrent(int ply)
    {
        // Every row is reassigned, so passing -1 or an absent ply clears the accent everywhere.
        foreach (var row in _timeRows)
            row.IsCurrent = row.Ply == ply;
    }

    private void OnTimeRowPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is Control { Tag: TimeProfileRow row })
            TimeRowClicked?.Invoke(row.Ply);
    }

    /// <summary>Switch the panel between its tabs: <c>lines</c> and <c>info</c> select theirs, any other value
    /// shows the evaluation tab.</summary>
    public void SelectTab(string tab)
    {
        // The comparison is ordinal and case-sensitive: "Lines" falls through to the evaluation
        // tab.
        _linesTabActive = string.Equals(tab, "lines", StringComparison.Ordinal);
        _infoTabActive = string.Equals(tab, "info", StringComparison.Ordinal);
        ApplyTab();
    }

    private void ApplyTab()
    {
        // When both flags are set, info wins: lines shows only when info is off, and evaluation
        // only when neither is on, so exactly one pane is visible.
        bool lines = _linesTabActive && !_infoTabActive;
        bool evaluation = !_linesTabActive && !_infoTabActive;
        LinesTab.Classes.Set("active", lines);
        EvalTab.Classes.Set("active", evaluation);
        InfoTab.Classes.Set("active", _infoTabActive);
        LinesPane.IsVisible = lines;
        EvalPane.IsVisible = evaluation;
        InfoHost.IsVisible = _infoTabActive;
    }

    // A row click hands the activated line's UCI sequence up; on a move glyph, the sequence up to that move,
    // otherwise up to the line's last move. There is no secondary activation.
    private void OnLinePressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border { Tag: EngineLineRow row }) return;
        int? index = (e.Source as Control)?.Tag is PvMove m
            ? Math.Min(m.MoveIndex, row.RawMoves.Count - 1) // a move glyph names its ply exactly
            : row.RawMoves.Count - 1; // the free space of the row lands on the line's end — always legal
        // The slice keeps moves 0..index, so a glyph at MoveIndex 2 hands up three moves; with no
        // moves the count is -1 and Take yields an empty sequence.
        LineActivated?.Invoke(row.Index, [.. row.RawMoves.Take(index.Value + 1)]);
    }

    /// <summary>Supplies the move-popup preview of every PV token: the board after the first <c>n</c> moves
    /// of the line's raw moves — a move whose position cannot be built yields <see langword="null"/> and no
    /// popup. A panel with nothing to answer for leaves this unset and no glyph shows a popup.</summary>
    public Func<IReadOnlyList<string>, int, CancellationToken, Task<MiniPreview?>>? PreviewProvider { get; set; }

    /// <summary>Raised with the index of the line row under the pointer, or <see langword="null"/> when the
    /// row is left.</summary>
    public event Action<int?>? LineHovered;

    private void OnLineRowExited(object? sender, PointerEventArgs e)
    {
        // Bumping the sequence here invalidates every preview still pending, so a result arriving
        // after the pointer left opens nothing.
        _previewSequence++; // any preview still awaiting loses its race
        PreviewPopup.IsOpen = false;
        LineHovered?.Invoke(null);
    }

    private void OnLineRowEntered(object? sender, PointerEventArgs e)
    {
        if (Tag is PanelSurface.Analyses) return; // the grid's pane drives the mini previews' BENCH, never the panel's own single review board
        if (sender is Border { Tag: EngineLineRow row })
            LineHovered?.Invoke(row.Index);
    }

    /// <summary>Bench pin: open the move-popup preview at a line's given move index, anchored to that line's row,
    /// through this panel's own <see cref="PreviewProvider"/>. An unbuildable preview is no preview — never a
    /// crash.</summary>
    public async Task OpenPreviewForBenchAsync(int lineIndex, int moveIndex)
    {
        // A negative line index is not guarded here; only an index past the end is turned away.
        if (PreviewProvider == null || lineIndex >= _lines.Count) return;
        var row = _lines[lineIndex];
        if (row.RawMoves.Count == 0) return;
        // Clamped to the last move; a line with no moves already returned above, so the index is
        // never negative here.
        int clampedIndex = Math.Min(moveIndex, row.RawMoves.Count - 1);
        MiniPreview? preview;
        try
        {
            // Like the hover path, the provider is asked for the board after clamped index + 1
            // moves.
            preview = await PreviewProvider(row.RawMoves, clampedIndex + 1, CancellationToken.None);
        }
        catch
        {
            return;
        }
        if (preview == null) return;
        PreviewBoard.Fen = preview.Fen;
        PreviewBoard.LastMoveFrom = preview.From;
        PreviewBoard.LastMoveTo = preview.To;
        PreviewBoard.Flipped = preview.Flipped;
        PreviewMoves.Text = preview.MovesText;
        // Anchor to the line's container, falling back to the whole LinesItems when that container is not yet
        // realized.
        PreviewPopup.PlacementTarget = LinesItems.ContainerFromIndex(lineIndex) ?? LinesItems;
        PreviewPopup.IsOpen = true;
    }

    // A count cell activates its classification: white on the left card, black on the right. A zero
    // count names no filter and activates nothing, though it still reads as a number.
    private void OnWhiteCountPressed(object? sender, PointerPressedEventArgs e) =>
        RaiseCount(sender, white: true);

    private void OnBlackCountPressed(object? sender, PointerPressedEventArgs e) =>
        RaiseCount(sender, white: false);

    private void RaiseCount(object? sender, bool white)
    {
        if (sender is not Control { Tag: ClassificationRow row }) return;
        // A key absent from the counts reads as (0, 0) and so activates nothing.
        var (w, b) = _counts.GetValueOrDefault(row.Key);
        // A zero count raises nothing, so the host is never asked to filter on a classification
        // with no moves.
        if ((white ? w : b) <= 0) return;
        CountActivated?.Invoke(row.Key, white);
    }

    // The summary's rows, table order — zero counts included so the table keeps its full shape. Row order
    // and glyphs are fixed; counts and their brushes follow the handed counts.
    private void RebuildSummary()
    {
        // Rows are rebuilt from scratch each time so table order and zero rows never drift from
        // TableOrder.
        _summary.Clear();
        IBrush text = Brush("TextPrimary");
        IBrush faint = Brush("TextDisabled");
        // A zero count is a real number, never a placeholder: faint, and text once non-zero.
        foreach (string key in TableOrder)
        {
            var (w, b) = _counts.GetValueOrDefault(key);
            _summary.Add(new ClassificationRow
            {
                Key = key,
                Label = LabelFor(key),
                Glyph = GlyphFor(key),
                Tint = ClassBrush(key),
                WhiteCount = w.ToString(CultureInfo.InvariantCulture),
                BlackCount = b.ToString(CultureInfo.InvariantCulture),
                WhiteCountBrush = w > 0 ? text : faint,
                BlackCountBrush = b > 0 ? text : faint,
            });
        }
    }

    private void UpdateEvalVisibility()
    {
        // The stats and the empty notice are exact complements; one is always shown.
        EvalStats.IsVisible = _hasAccuracies;
        EvalEmpty.IsVisible = !_hasAccuracies;
    }

    /// <summary>A percentage, always one decimal.</summary>
    private static string Percent(double value) =>
        $"{value.ToString("0.0", CultureInfo.InvariantCulture)}%";

    /// <summary>Tint for an accuracy value along the 40/60/80 grade boundaries:
    /// <c>AccuracyExcellent</c> (80+) → <c>AccuracyGood</c> (60–80) → <c>AccuracyAverage</c> (40–60) →
    /// <c>AccuracyPoor</c> (&lt;40), each resolved from the resources with its shipped hex as fallback.</summary>
    private IBrush AccuracyBrush(double value)
    {
        // Boundaries are inclusive at the lower end: 80.0 is excellent, 79.9 good, 40.0 average,
        // 39.9 poor.
        if (value >= 80) return Brush("AccuracyExcellent", AccuracyHighFallback);
        if (value >= 60) return Brush("AccuracyGood", AccuracyGoodFallback);
        if (value >= 40) return Brush("AccuracyAverage", AccuracyWeakFallback);
        return Brush("AccuracyPoor", AccuracyBadFallback);
    }

    /// <summary>Tint for a classification key: the resource <c>Cls{Key}</c>, gray when the key is empty or
    /// the resource is missing.</summary>
    private IBrush ClassBrush(string key) =>
        string.IsNullOrEmpty(key) ? Avalonia.Media.Brushes.Gray
            : Brush($"Cls{char.ToUpperInvariant(key[0])}{key[1..]}", Avalonia.Media.Brushes.Gray);

    // Shared resource resolution; the fallback covers a resource key missing from the running theme, so one
    // absent token paints one value rather than going blank.
    private IBrush Brush(string key, IBrush? fallback = null) =>
        this.FindResource(key) as IBrush ?? fallback ?? Avalonia.Media.Brushes.Transparent;
}
