using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Dallenex.Windows.Services;
using Dallenex.Windows.Theme;
using Dallenex.Windows.Views.Inspector;
using Dallenex.Windows.Views.MoveList;
using Dallenex.Windows.Views.Session;
using Texts = Dallenex.Windows.Localization.Loc;

namespace Dallenex.Windows.Views;

/// <summary>
/// La grande page : l'échiquier, l'explorateur, l'inspecteur à droite.
/// </summary>
public partial class SessionView
{
    /// <summary>
    /// On remonte (ou redescend) d'un pas : la dernière version de la pile source remplace le PGN,
    /// la version courante part dans l'autre pile, puis l'arbre est rechargé et l'on se replace
    /// sur la position enregistrée.
    /// </summary>
    private async Task Replay(List<UndoStep> from, List<UndoStep> to)
    {
        // An empty source stack is a silent no-op: nothing moves between stacks, no reload, no
        // toast.
        if (from.Count == 0)
        {
            return;
        }
        // Pops the newest step; the stacks are LIFO, so the last entry is the most recent edit.
        var step = from[^1];
        from.RemoveAt(from.Count - 1);

        // Capture the PGN and the FEN of the current node before the swap, so the opposite stack
        // receives the state being left, not the one being restored.
        var current = _pgn;
        var currentFen = _currentNode?.Fen;
        // The in-memory PGN and the file on disk are replaced together under the lock so no
        // concurrent writer sees one without the other.
        await WithPgnLock(async () =>
        {
            _pgn = step.Pgn;
            await WritePgnFile(step.Pgn);
        });

        // The step keeps the action name of the step being replayed, so an undo and its redo carry
        // the same label.
        to.Add(new UndoStep(current, step.ActionName, currentFen));
        // The opposite stack is capped at MaxUndoLevels by dropping the oldest entries from the
        // front; with a cap of 50 and 52 entries, the first 2 are removed.
        if (to.Count > MaxUndoLevels)
        {
            to.RemoveRange(0, to.Count - MaxUndoLevels);
        }
        // Subscribers are notified before the reload, so undo/redo titles reflect the new stack
        // counts even while the tree is still being rebuilt.
        UndoStateChanged?.Invoke();
        // The tree must be reloaded before looking up the saved FEN, because FindByFen searches
        // the tree built from the restored PGN.
        await ReloadTreeAsync(null);
        // If the saved position no longer exists in the restored tree, or no FEN was saved, the
        // cursor stays wherever the reload left it.
        if (step.Fen != null && FindByFen(step.Fen) is { } node)
        {
            GoToNode(node);
        }
        // The same toast text is shown for redo as for undo, since this method serves both
        // directions.
        ToastCenter.Info(step.ActionName is { Length: > 0 } name ? "Annulé : " + name : "Annulé");
    }

    /// <summary>
    /// Rejoue, sur le PGN de cette étude, les éditions de l'arbre (nommer, promouvoir, annuler,
    /// rétablir, supprimer) et en écrit la trace dans un fichier.
    /// </summary>
    private async Task DumpTreeEdits(string path)
    {
        var log = new System.Text.StringBuilder();
        void Trace(string line) => log.AppendLine(line);
        void About(string? where) => Trace($"--- {where ?? "(edge)"} ---");

        Trace("--- PGN de départ ---");
        Trace(_pgn);
        About("chargement");

        // Picks the node with the greatest variation depth, ties broken by the lowest NodeId, so
        // the trace is reproducible for a given PGN.
        var variation = _tree.ByNodeId.Values
            .OrderByDescending(n => VariationDepthOf(n))
            .ThenBy(n => n.NodeId)
            .FirstOrDefault();
        if (variation != null)
        {
            GoToNode(variation);
            Trace($"fil d'Ariane sur {variation.San} (nœud {variation.NodeId}) : Ligne principale" + string.Concat(
                VariationPath.Select(h => " ▸ " + CompactLabel(h) + (h.Name is { Length: > 0 } n ? " «" + n + "»" : ""))));
        }
        // Returning to ply 0 on the main line is expected to leave the breadcrumb with no segments
        // to show.
        GoTo(0);
        Trace($"fil d'Ariane sur la ligne principale : {VariationPath.Count} segment(s) — barre invisible");

        var named = DeepestVariationFork();
        if (named != null)
        {
            Trace($"→ setBranchName sur {named.San} (nœud {named.NodeId})");
            await TreeEdit(named, "setBranchName", "Attaque Fegatello");
            Trace(_pgn);
            // Re-reads the tree after the edit to confirm the name survived the round trip through
            // the PGN.
            var relue = _tree.ByNodeId.Values.FirstOrDefault(n => n.Name is { Length: > 0 });
            Trace("   relu : " + (relue?.San ?? "(aucun)") + " name=" + (relue?.Name ?? "(vide)"));
            About("setBranchName");
        }

        // Puis ce sur quoi il y a un choix : on promeut, on annule, on rétablit, et on relit
        // la ligne principale à chaque pas.
        if (DeepestVariationFork() is { } alt)
        {
            Trace($"→ promoteToMainLine sur {alt.San} (nœud {alt.NodeId})");
            await TreeEdit(alt, "promoteToMainLine", null);
            Trace(_pgn);
            Trace("   ligne principale relue : " + string.Join(" ", _mainline.Take(8).Select(m => m.San)));
            About("promoteToMainLine");
            Trace("→ Annuler (" + UndoTitle + ")");
            // Undo then redo on the same edit; the main line is traced after each so a promotion
            // that is not reverted and reapplied shows up in the log.
            await Replay(_undoStack, _redoStack);
            Trace(_pgn);
            Trace("   ligne principale : " + string.Join(" ", _mainline.Take(8).Select(m => m.San)));
            About("Annuler");
            Trace("→ Rétablir (" + RedoTitle + ")");
            await Replay(_redoStack, _undoStack);
            Trace(_pgn);
            Trace("   ligne principale : " + string.Join(" ", _mainline.Take(8).Select(m => m.San)));
            About("Rétablir");
        }

        // On demande d'abord un aperçu de la suppression, puis on supprime.
        var inside = _tree.ByNodeId.Values.OrderBy(n => n.NodeId)
            .FirstOrDefault(n => !n.IsMainLineNode && n.Parent?.Next == n);
        if (inside != null)
        {
            // The last argument asks for a preview only: the server reports the branch root it
            // would delete and its move count without changing the PGN.
            var preview = await _client.TreeEditAsync(_pgn, inside.NodeId, "deleteVariation", null, true, _cancel.Token);
            var racine = _tree.ByNodeId.GetValueOrDefault(preview.Target);
            Trace($"→ deleteVariation depuis {inside.San} (nœud {inside.NodeId}) : " +
                $"racine de branche = {racine?.San ?? "?"} (nœud {preview.Target}), {preview.Moves} coups — " +
                $"alerte au-delà de 5 : {(preview.Moves >= 5 ? "oui" : "non")}");
            await TreeEdit(inside, "deleteVariation", null);
            Trace(_pgn);
            Trace($"   nœuds restants : {_tree.ByNodeId.Count}");
            About("deleteVariation");
        }

        Trace("fin");
        // A failed write only raises an error toast; the trace is lost but the edits already
        // applied to the study stay.
        try { File.WriteAllText(path, log.ToString()); } catch (Exception e) { ToastCenter.Error(Texts.T("Session.TraceEditionArbre") + e.Message); }
    }

    /// <summary>
    /// Combien de fois, en remontant vers la racine, on quitte la suite principale : la profondeur
    /// de variante du nœud.
    /// </summary>
    private int VariationDepthOf(HalfMove node)
    {
        int depth = 0;
        // Walks from the node up to the root; each step where the node is not its parent's first
        // child (or the tree head at the root) counts as leaving the principal continuation.
        for (var at = node; at != null; at = at.Parent)
        {
            // At the root there is no parent, so the tree head stands in as the expected first
            // node.
            var head = at.Parent is { } p ? p.Next : _tree.Head;
            if (at != head)
            {
                depth++;
            }
        }
        return depth;
    }

    /// <summary>
    /// Les gestes de la barre d'outils : retour, entraînement, analyse, retournement, badges,
    /// son, flèches, inspecteur et explorateur.
    /// </summary>
    private void WireToolbar()
    {
        ToolbarVM.InspectorVisible = AppSettings.Current.InspectorVisible;
        // Badges always start visible on wiring, unlike the other toggles which are restored from
        // settings.
        ToolbarVM.ShowClassificationBadges = true;
        ToolbarVM.ArrowMode = AppSettings.Current.ArrowMode;
        ToolbarVM.OnHub = () => _host.ReturnToHub();
        ToolbarVM.OnTrain = () => _host.ShowTraining();
        ToolbarVM.OnAnalyze = () => { if (!_analyzing && !DansLaFile) { Analyze(); } };
        ToolbarVM.OnAnalyzeTree = () => { if (!_analyzingTree) { AnalyzeStudyTree(); } };
        ToolbarVM.OnSnapshots = () => _host.OuvrirInstantanesDeLEtude();
        ToolbarVM.OnFlip = () => Flip();
        ToolbarVM.OnToggleBadges = () =>
        {
            ToolbarVM.ShowClassificationBadges = !ToolbarVM.ShowClassificationBadges;
            // The move list uses the inverse flag, so it is set from the negation of the toolbar
            // state.
            this.MoveList.HideClassificationBadges = !ToolbarVM.ShowClassificationBadges;
            RefreshBoard();
        };
        ToolbarVM.SoundEnabled = AppSettings.Current.SoundsEnabled;
        ToolbarVM.OnToggleSound = () =>
        {
            // Sound and arrow-plays-line toggles write to settings first and mirror the result to
            // the toolbar, so settings remain the single source of truth.
            AppSettings.Current.SoundsEnabled = !AppSettings.Current.SoundsEnabled;
            ToolbarVM.SoundEnabled = AppSettings.Current.SoundsEnabled;
        };
        ToolbarVM.ArrowPlaysLine = AppSettings.Current.GhostArrowPlaysLine;
        ToolbarVM.OnToggleArrowPlaysLine = () =>
        {
            AppSettings.Current.GhostArrowPlaysLine = !AppSettings.Current.GhostArrowPlaysLine;
            ToolbarVM.ArrowPlaysLine = AppSettings.Current.GhostArrowPlaysLine;
        };
        ToolbarVM.OnChooseArrowMode = mode =>
        {
            AppSettings.Current.ArrowMode = mode;
            ToolbarVM.ArrowMode = mode;
            UpdateGhostUi();
        };
        ToolbarVM.OnToggleInspector = () => ToggleInspector();
        ToolbarVM.OnToggleExplorer = () => Explorer.IsCollapsed = !Explorer.IsCollapsed;
        ToolbarVM.OnGhostMenu = () => OnGeneralMenuClick(Toolbar.GhostButton);
        WireGhostPanel();
        ToolbarVM.OnPositionBuilder = () => _host.ShowPositionBuilder(DisplayFen);
    }
    private void WirePanels()
    {
        Analysis.InfoTabHost.Content = _infoPanel;
        Branches.SetBranches(false, Array.Empty<InspectorPanels.BranchInput>());
        WireTreeNavigation();
        Notes.CommitRequested += (id, text) => SaveNote(id, text);
        Notes.ExitRequested += RestoreKeyboardFocus;
        // Registered in the tunnel phase and for handled events too, so a click anywhere ends note
        // editing even if a child control consumes the press.
        AddHandler(PointerPressedEvent, (_, e) =>
        {
            if (!Notes.ClickLandedInEditor(e.Source))
            {
                Notes.EndEditing();
            }
        }, RoutingStrategies.Tunnel, true);
        // A stored height of 0 or less means none was saved, and the panel keeps its default
        // height.
        if (AppSettings.Current.BranchesPanelHeight > 0)
        {
            Branches.HauteurDuCorps = AppSettings.Current.BranchesPanelHeight;
        }
        Branches.HauteurChangee += h => AppSettings.Current.BranchesPanelHeight = h;
        if (AppSettings.Current.NotesPanelHeight > 0)
        {
            Notes.HauteurDuCorps = AppSettings.Current.NotesPanelHeight;
        }
        Notes.HauteurChangee += h => AppSettings.Current.NotesPanelHeight = h;
        Branches.IsCollapsed = AppSettings.Current.BranchesPanelCollapsed;
        Branches.CollapsedChanged += replie => AppSettings.Current.BranchesPanelCollapsed = replie;
        Notes.IsCollapsed = AppSettings.Current.NotesPanelCollapsed;
        Notes.CollapsedChanged += replie =>
        {
            AppSettings.Current.NotesPanelCollapsed = replie;
        };
        Review.StepActivated += step =>
        {
            // Activating a review step engages the ghost trace on line 0 at that step, then asks
            // for an evaluation of the new position.
            _ghostActive = true;
            _ghostLineIndex = 0;
            _ghostStepIndex = step;
            RequestEvaluation();
            UpdateGhostUi();
        };
        BrancherMiniEchiquier(Review.PreviewBoardHost, out var mini);
        // The review line starts before the played move, as its best move does.
        Review.PreviewRequested += sans => _ = PeindreMiniEchiquierAsync(mini, sans, sans.Count - 1, _currentNode?.Parent?.Fen ?? _startFen);
        Analysis.LineHovered += rank =>
        {
            _hoveredLineIndex = rank;
            Analysis.SetHoveredLine(rank);
            // While a ghost arrow is shown, hovering a line does not move the board's highlighted
            // arrow.
            if (!_ghostArrowShown)
            {
                Board.HighlightedArrowIndex = rank;
            }
        };
        Analysis.LineActivated += (_rang, sans) =>
        {
            if (Exploring) ExitExploration();
            _ = EcrireLigneAsync(_currentNode, sans);
        };
        Analysis.CountActivated += (cle, blancs) => CyclerParClassification(cle, blancs);
        // The panel's own toggles and rows: the engine-arrows and tree-arrows switches, the
        // alternative lines (clicked, hovered, folded), the eval graph and the time profile rows.
        Analysis.EngineArrowsToggled += EngineGhost;
        Analysis.AltArrowsToggled += TreeGhost;
        Analysis.AltLineActivated += OnAltLineActivated;
        Analysis.AltLineHovered += OnAltLineHovered;
        Analysis.AltLinesCollapseToggled += RefreshAlternativeLines;
        Analysis.EvalPlySelected += GoTo;
        Analysis.TimeRowClicked += GoTo;
        // The saved arrow switches apply from the first position, not only after a toggle.
        Board.ShowAllRankedArrows = AppSettings.Current.EngineArrowsAll;
        Analysis.SetEngineArrowsOn(AppSettings.Current.EngineArrowsAll);
        Analysis.SetAltArrowsOn(AppSettings.Current.TreeArrowsAll);
    }

    private static readonly string[] MistakeClasses = { "inaccuracy", "mistake", "missed", "blunder" };

    private static readonly string SoundLogPath = Banc.Variable("DALLENEX_SOUND_LOG");

    /// Le matériel, bêtement : la dame blanche vaut 9, la noire 9, et les autres leur valeur.
    private static readonly (char Letter, int Value)[] MaterialValues =
    [
        ('Q', 9), ('R', 5), ('B', 3), ('N', 3), ('P', 1),
    ];

    /// Le temps des pendules dans un commentaire PGN : <c>[%clk 0:09:58.9]</c>.
    private static readonly Regex ClkRegex = new(@"\[%clk\s+(\d+):(\d+):(\d+(?:\.\d+)?)\]", RegexOptions.Compiled);

    /// Les libellés des annotations de coup.
    private static readonly (MoveNag Nag, string Label)[] NagLabels =
    [
        (MoveNag.Good, Texts.T("Session.BonCoup")), (MoveNag.Mistake, Texts.T("Session.Erreur")), (MoveNag.Brilliant, Texts.T("Session.Brillant")),
        (MoveNag.Blunder, Texts.T("Session.Gaffe")), (MoveNag.Interesting, Texts.T("Session.Interessant")), (MoveNag.Dubious, Texts.T("Session.Douteux")),
    ];

    private void MoveList_PlySelected(int ply) => GoTo(ply);
    private void MoveList_PlyActivated(int ply) => GoTo(ply);

    /// <summary>
    /// L'aperçu miniature d'une ligne : la position après le coup <c>upTo</c> de <c>sans</c>,
    /// joués depuis la position évaluée, et les coups qui y mènent.
    /// </summary>
    private async Task<Inspector.MiniPreview?> FrameAt(IReadOnlyList<string> sans, int upTo, CancellationToken ct)
    {
        var fen = EvaluationBaseFen;
        if (string.IsNullOrEmpty(fen)) return null;
        var expanded = await _client.ExpandLineAsync(fen, sans, ct);
        // A request beyond the expanded line is clamped to its last move; an empty expansion makes
        // upTo −1 and returns null.
        if (upTo >= expanded.Count) upTo = expanded.Count - 1;
        if (upTo < 0) return null;
        var comment = new System.Text.StringBuilder();
        // Joins the moves from the first up to upTo inclusive, separated by single spaces.
        for (int k = 0; k <= upTo; k++)
        {
            if (k > 0) comment.Append(' ');
            comment.Append(Notation.Styled(sans[k]));
        }
        var stepEnd = expanded[upTo];
        return new Inspector.MiniPreview(stepEnd.Fen, stepEnd.From, stepEnd.To, _flipped, comment.ToString());
    }

    /// <summary>
    /// Choisit une des variantes proposées au nœud courant.
    /// </summary>
    private void OnAltLineActivated(int i)
    {
        var choices = VariationChoices;
        if (i >= 0 && i < choices.Count)
        {
            GoToNode(choices[i]);
        }
    }
    private void OnAltLineHovered(int? i)
    {
        var choices = VariationChoices;
        // A null or out-of-range index clears the highlight.
        MoveList.HighlightedMove = i is { } k && k < choices.Count ? choices[k] : null;
    }
    /// <summary>
    /// Bascule les flèches de toutes les branches de l'arbre ; à l'allumage, engage la trace sur
    /// le premier choix si elle ne l'est pas déjà.
    /// </summary>
    private void TreeGhost()
    {
        AppSettings.Current.TreeArrowsAll = !AppSettings.Current.TreeArrowsAll;
        Analysis.SetAltArrowsOn(AppSettings.Current.TreeArrowsAll);
        if (AppSettings.Current.TreeArrowsAll)
        {
            _ghostZone = "tree";
            // Sans trace engagée, on l'engage sur le premier choix de l'arbre.
            if (!_ghostActive)
            {
                // A negative index means the tree offers no first choice, and the trace is not
                // engaged.
                var idx = UnifiedIndexForTreeChoiceRank(0);
                if (idx >= 0)
                {
                    EngageGhost();
                    // The line index is set after EngageGhost, so it overrides whatever index
                    // engaging chose.
                    _ghostLineIndex = idx;
                }
            }
        }
        UpdateGhostUi();
    }
    /// <summary>
    /// Bascule les flèches de toutes les lignes du moteur.
    /// </summary>
    private void EngineGhost()
    {
        AppSettings.Current.EngineArrowsAll = !AppSettings.Current.EngineArrowsAll;
        Board.ShowAllRankedArrows = AppSettings.Current.EngineArrowsAll;
        Analysis.SetEngineArrowsOn(AppSettings.Current.EngineArrowsAll);
        if (AppSettings.Current.EngineArrowsAll)
        {
            _ghostZone = "engine";
            // Unlike the tree toggle, the ghost UI is refreshed only when engine arrows are turned
            // on.
            UpdateGhostUi();
        }
    }
    /// <summary>
    /// Retient dans <see cref="AppSettings.InspectorPaneWidth"/> la largeur de l'inspecteur,
    /// arrondie à 4 pixels, quand le joueur la change — pas pendant une animation ni un recadrage.
    /// </summary>
    private void InspectorWidthChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != BoundsProperty || _inspectorAnimating || !ToolbarVM.InspectorVisible
            || _inspectorWidthClamped)
        {
            return;
        }
        // Rounds to a multiple of 4: a width of 301 becomes 300 and 303 becomes 304.
        var w = Math.Round(InspectorHost.Bounds.Width / 4) * 4;
        // Widths under 240, or differing from the saved value by less than 4, are not stored,
        // which keeps tiny layout jitter from rewriting settings.
        if (w >= 240 && Math.Abs(w - AppSettings.Current.InspectorPaneWidth) >= 4)
        {
            AppSettings.Current.InspectorPaneWidth = w;
        }
    }

    /// <summary>
    /// Quand la grille de l'inspecteur change de taille, sa largeur est recadrée.
    /// </summary>
    private void InspectorGridSizeChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == BoundsProperty)
        {
            ClampInspectorWidth();
        }
    }
    private void MoveListSizeChanged(object? sender, Avalonia.Input.VectorEventArgs e)
    {
        ClampMovesColumn();
        var w = Math.Round(InspectorGrid.ColumnDefinitions[0].ActualWidth / 4) * 4;
        // Same rule for the moves column, with a minimum of 220.
        if (w >= 220 && Math.Abs(w - AppSettings.Current.MovesColumnWidth) >= 4)
        {
            AppSettings.Current.MovesColumnWidth = w;
        }
    }
    private void MovesColumnSplitterDragged(object? sender, Avalonia.Input.VectorEventArgs e) => ClampMovesColumn();
    private void MovesColumnSizeChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == BoundsProperty)
        {
            ClampMovesColumn();
        }
    }

    private void SessionView_AttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        Revive();
        RestoreKeyboardFocus();
    }

    private void SessionView_DetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // On detach, pending work is released, the settings subscription is removed and evaluation
        // is suspended, so a detached view does not react to settings or keep the engine busy.
        _cancel.Detach();
        AppSettings.Current.PropertyChanged -= OnSettingsChanged;
        _client.SuspendEvaluate();
    }
}
