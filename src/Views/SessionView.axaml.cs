/*
 * Routes events from the board, the ghost panel, the layout splitters, the notes editor and the
 * analysis list to other members of this partial class. Most handlers only forward their
 * arguments, and board actions start async work without awaiting it. Ghost handlers set the ghost
 * line, step and zone fields before calling UpdateGhostUi, so the UI reads the new state. A few
 * static and instance helpers handle list parsing, key display, arrow clearing and clock
 * arithmetic.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using AvaloniaButton = Avalonia.Controls.Button;
using AvaloniaKeyEventArgs = Avalonia.Input.KeyEventArgs;
using AvaloniaPointerPressedEventArgs = Avalonia.Input.PointerPressedEventArgs;
using AvaloniaPointerReleasedEventArgs = Avalonia.Input.PointerReleasedEventArgs;
using AvaloniaVectorEventArgs = Avalonia.Input.VectorEventArgs;
using AvaloniaSizeChangedEventArgs = Avalonia.Controls.SizeChangedEventArgs;

namespace Dallenex.Windows.Views;

using Avalonia;
using Avalonia.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using Dallenex.Windows.Services;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Dallenex.Windows.Views.Inspector;
using AvaloniaWindow = Avalonia.Controls.Window;
using Dallenex.Windows.Views.InspectorPanels;

public partial class SessionView : UserControl
{
    /// <summary>
    /// Splits on commas, trims each part and drops empty parts, so " a, ,b" gives "a" and "b". Null
    /// or empty input gives an empty array. The query is lazy, so each enumeration splits the
    /// string again.
    /// </summary>
    internal static IEnumerable<string> SplitList(string body)
    {
        if (!string.IsNullOrEmpty(body))
        {
            var u = from t in body.Split(',') select t.Trim();
            return from t in u where t.Length > 0 select t;
        }
        return Array.Empty<string>();
    }

    private void ClearEngineArrows()
    {
        PoseDeFleches.PoserFlechesMoteur(Board, null);
        Board.HighlightedArrowIndex = null;
    }

    private void ClearCoachArrow()
    {
        Board.CoachArrow = null;
        Board.CoachArrowOriginGhost = null;
    }

    /// <summary>
    /// Compares the clock two plies back (the same side's previous move) with the clock after ply
    /// i. Example: 300 before and 288 after gives 12. The first two plies, or a missing clock, give
    /// null. If the later clock is higher, the result is 0.
    /// </summary>
    private double? TimeSpentOnMove(int i)
    {
        if (i < 2) { return null; }
        var b = _mainline[i].Clock;     // after my move
        var a = _mainline[i - 2].Clock; // before it
        if (a == null || b == null) { return null; }
        return Math.Max(0, a.Value - b.Value);
    }

    private void OnGhostEngineClick(object sender, RoutedEventArgs e)
    {
        EnterGhost(GhostSourceSel.Engine);
    }
    private void OnGhostReviewClick(object sender, RoutedEventArgs e)
    {
        // Review mode restarts at the first line and first step, and the UI is refreshed only
        // after all three fields are set.
        EngageGhost(); _ghostLineIndex = 0; _ghostStepIndex = 0; _ghostZone = "review";
        UpdateGhostUi();
    }
    private void OnGhostWholeRepertoireClick(object sender, RoutedEventArgs e)
    {
        _ghostCollectionPlayer = null;
        // Passing null clears the collection player for the primary source's key, so the
        // repertoire covers every player again.
        SetCollectionPlayerFor(_ghostPrimary.Key, null);
        InvalidateRepertoire();
    }
    private void OnGhostExtrasClearClick(object sender, RoutedEventArgs e)
    {
        _ghostExtras.Clear();
        RememberGhostSources();
        InvalidateRepertoire();
    }
    private void OnBoardSquareSelected(object sender, BoardSquareEventArgs e)
    {
        // The task is discarded, so the handler returns at once and the selection finishes
        // asynchronously.
        _ = SelectAsync(e.Square);
    }
    private void OnBoardSquareTapped(object sender, BoardSquareEventArgs e)
    {
        _ = HandleTapAsync(e.Square);
    }
    private void OnBoardMoveRequested(object sender, BoardMoveRequestedEventArgs e)
    {
        _ = RequestMoveAsync(e.From, e.To, true);
    }
    private void OnBoardSelectionCleared(object sender, EventArgs e)
    {
        ClearSelection();
    }
    private void OnBoardPromotionChosen(object sender, BoardPromotionEventArgs e)
    {
        CompletePromotion(e.Kind);
    }
    private void OnBoardPromotionCancelled(object sender, EventArgs e)
    {
        CancelPromotion();
    }
    private void OnGhostPanelPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Only visibility changes matter here. The splitter follows the panel's visibility, and
        // then the preview row and the top ceiling are recomputed.
        if (e.Property != Visual.IsVisibleProperty) { return; }
        GhostSplitter.IsVisible = Ghost.IsVisible;
        MajRangeeApercu();
        MajPlafondDuHaut();
    }
    private void OnTopBlockScrolled(object sender, AvaloniaVectorEventArgs e)
    {
        StabiliserBlocHaut();
    }
    private void OnTopBlockKey(object sender, AvaloniaKeyEventArgs e)
    {
        // Only the Up and Down arrow keys stabilise the top block; other keys leave it alone.
        if (e.Key == Key.Up || e.Key == Key.Down)
        {
            StabiliserBlocHaut();
        }
    }
    private void OnUpperSplitterReleased(object sender, AvaloniaPointerReleasedEventArgs e)
    {
        RetenirHauteurs();
    }
    private void OnLowerSplitterReleased(object sender, AvaloniaPointerReleasedEventArgs e)
    {
        RetenirHauteurs();
    }
    private void OnTopCeilingChanged(object sender, EventArgs e)
    {
        MajPlafondDuHaut();
    }
    private void OnAnnexesCeilingChanged(object sender, EventArgs e)
    {
        MajPlafondDesAnnexes();
    }
    private void OnLayoutSizeChanged(object sender, AvaloniaSizeChangedEventArgs e)
    {
        SonderApresMiseEnPage();
    }

    /// <summary>
    /// Keeps the first 8 characters. Example: "abcdefghij" gives "abcdefgh". Keys of 8 characters
    /// or fewer are returned unchanged, and null gives "(aucune)".
    /// </summary>
    internal static string ShortenKey(string key) =>
        key != null && key.Length > 8 ? key[..8] : key ?? "(aucune)";

    private void OnNoteSaved(string nodeId, string text)
    {
        SaveNote(nodeId, text);
    }
    private void OnNotesFocusReleased()
    {
        RestoreKeyboardFocus();
    }
    private void OnRootPointerPressed(object sender, AvaloniaPointerPressedEventArgs e)
    {
        // A press anywhere outside the notes editor ends note editing.
        if (!Notes.ClickLandedInEditor(e.Source)) { Notes.EndEditing(); }
    }

    private void OnGhostStepRequested(int step)
    {
        // Activates the ghost on its first line at the requested step, and requests an evaluation
        // before the UI is refreshed.
        _ghostActive = true;
        _ghostLineIndex = 0;
        _ghostStepIndex = step;
        RequestEvaluation();
        UpdateGhostUi();
    }
    private void OnAnalysisLineHovered(int? rank)
    {
        _hoveredLineIndex = rank;
        Analysis.SetHoveredLine(rank);
        // While the ghost arrow is shown, hovering updates only the analysis list and leaves the
        // board's arrow highlight as it is.
        if (!_ghostArrowShown)
        {
            Board.HighlightedArrowIndex = rank;
        }
    }
    private void OnAnalysisLineChosen(int _rang, IReadOnlyList<string> sans)
    {
        // Exploration is exited before the chosen moves are written from _currentNode; the rank
        // argument is not used.
        if (Exploring)
        {
            ExitExploration();
        }
        EcrireLigneAsync(_currentNode, sans);
    }
    private void OnClassificationCycled(string cle, bool blancs)
    {
        CyclerParClassification(cle, blancs);
    }
}
