/*
 * Saves explored lines as variations, sets move annotations, deletes, promotes and renames
 * branches, keeps an undo/redo history, drives the variation breadcrumb and writes a diagnostic
 * trace of the move tree. Each edit sends the current `_pgn` text to `_client` inside
 * `WithPgnLock` and replaces `_pgn` with the PGN it returns. The previous text goes onto the undo
 * stack, the file is rewritten, and the tree is reloaded with the caret moved to a fitting node.
 * Nodes with a negative `NodeId` are refused before any request, since the server cannot address
 * them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Views.InspectorPanels;
using Dallenex.Windows.Views.MoveList;

namespace Dallenex.Windows.Views;

public partial class SessionView
{
    /// <summary>
    /// Turns the moves played in exploration mode into a stored variation hanging from the node
    /// where exploration began. Nothing happens when there is no exploration or it holds no moves.
    /// </summary>
    private async Task ConfirmExplorationAsync()
    {
        if (_explore is not { Count: > 0 } moves)
        {
            return;
        }
        var sans = moves.Select(m => m.San).ToList();
        // A null base node gives a null lifted comparison, which is false, so exploration from the
        // starting position passes this check and is written from the root.
        if (_exploreBaseNode?.NodeId < 0)
        {
            ToastCenter.Error(Loc.T("Session.VarianteNonEnregistreePosition"));
            return;
        }
        // The base node is copied to a local before the exploration is discarded; the write below
        // then uses only that local.
        var basedOn = _exploreBaseNode;
        DiscardExploration();
        await EcrireLigneAsync(basedOn!, sans);
    }
    /// <summary>
    /// Adds the SAN list as a new line under `basedOn`, then reloads the tree and moves the caret
    /// to the last added move.
    /// </summary>
    private async Task EcrireLigneAsync(HalfMove? basedOn, IReadOnlyList<string> sans)
    {
        if (sans.Count == 0)
        {
            return;
        }
        // A null base maps to parent id 0, which sends the line from the initial position.
        int parentId = basedOn?.NodeId ?? 0;
        if (parentId < 0)
        {
            ToastCenter.Error(Loc.T("Session.VarianteNonEnregistreePosition"));
            return;
        }
        // `ok` turns true once the new PGN and its undo step are in place, before the file write.
        // A failed write still counts as success, and the variation stays in memory with an info
        // toast.
        bool ok = false;
        await WithPgnLock(async () =>
        {
            try
            {
                string before = _pgn;
                var result = await _client.AddVariationAsync(_pgn, parentId, sans,
                    _cancel.Token);
                _pgn = result;
                PushUndo(before, "Ajout de variante", basedOn?.Fen ?? "");
                ok = true;
                if (await WritePgnFile(_pgn))
                {
                    ToastCenter.Success(Loc.T("Session.VarianteEnregistree"));
                }
                else
                {
                    ToastCenter.Info(Loc.T("Session.VarianteGardeeMemoirePartie"));
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                ToastCenter.Error(Loc.T("Session.VarianteNonEnregistree") + ex.Message);
            }
        });
        // On cancellation or error the caret goes back to the base position, and the tree is not
        // reloaded.
        if (!ok)
        {
            GoToNode(basedOn);
            return;
        }
        // After the reload the base is looked up again by FEN, and the new moves are followed
        // child by child. For a base position and sans ["Nf3","d5"], `follow` goes from the base
        // node to its "Nf3" child, then to that child's "d5" child.
        await ReloadTreeAsync(null);
        // `FindByFen` returns the first node in `ByNodeId` whose FEN matches, so a transposition
        // can lead to a different node with the same position.
        HalfMove? follow = basedOn == null ? null : FindByFen(basedOn.Fen);
        foreach (string san in sans)
        {
            HalfMove? next = MoveTree.ChildrenOf(follow, _tree.Head)
                .FirstOrDefault(c => c.San == san);
            if (next == null)
            {
                // If a SAN is not found among the children, the walk stops at the deepest move it
                // matched.
                break;
            }
            follow = next;
        }
        if (follow != null)
        {
            GoToNode(follow);
        }
    }
    /// <summary>
    /// Compares by reference, not by value, and returns -1 when the node is absent.
    /// </summary>
    private static int IndexOfNode(IReadOnlyList<HalfMove> list, HalfMove node)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (ReferenceEquals(list[i], node))
            {
                return i;
            }
        }
        return -1;
    }
    /// <summary>
    /// Writes a plain-text report to `path`: node counts, the row counts of `MoveListRowModel` in
    /// each display mode, every row in the full mode, and the branch tooltips on the main line. It
    /// then replays a fixed keyboard scenario and logs the position after each step. It moves the
    /// current position as it goes and leaves the caret wherever the last step put it.
    /// </summary>
    private void DumpTreeDiagnostics(string path)
    {
        var log = new System.Text.StringBuilder();
        void W(string line) => log.AppendLine(line);
        W($"nœuds={_tree.ByNodeId.Count} ligne-principale={_mainline.Count} " +
            $"racine-commentaire={(RootComment == null ? "non" : "oui")}");
        foreach (var mode in new[]
        {
            VariationDisplayMode.All, VariationDisplayMode.Principal,
            VariationDisplayMode.None
        })
        {
            var model = new MoveListRowModel(_tree.Head, mode);
            int pairs = model.Rows.Count(r => r is PairRow);
            int crossroads = model.Rows.Count(r => r is CrossroadsRow);
            W($"mode={mode} rangées={model.Rows.Count} paires={pairs} carrefours={crossroads}");
        }
        var cid = new MoveListRowModel(_tree.Head, VariationDisplayMode.All);
        foreach (var row in cid.Rows)
        {
            if (row is PairRow pair)
            {
                // "B" marks a white comment and "N" a black comment in the pair; an empty string
                // means neither.
                string cm = (pair.HasWhiteComment ? "B" : "") + (pair.HasBlackComment ? "N" : "");
                W($"  paire {pair.Number}. {pair.White?.San ?? "…"} {pair.Black?.San ?? ""}" +
                    (cm.Length > 0 ? " commentaire=" + cm : ""));
            }
            else if (row is CrossroadsRow cr)
            {
                W($"  carrefour au lieu de {cr.Replaced.San} profondeur={cr.Depth} " +
                    $"retrait={cr.Indent} options={cr.Options.Count}");
                foreach (var option in cr.Options)
                {
                    W($"    {option.Letter} perte={option.Loss?.ToString("0") ?? "?"} " +
                        $"[{string.Join(" ", option.Moves.Select(m => m.San))}] " +
                        $"sous-carrefours={option.NestedCrossroadsCount}");
                }
            }
        }
        foreach (var m in _mainline.Where(m => m.HasBranch))
        {
            W($"  ⑂ après {m.MoveNumber}{(m.IsWhiteMove ? "." : "…")}{m.San} : {m.BranchTooltip}");
        }
        // Scenario: from the start, step forward, then cycle the designated continuation down
        // twice and up once, and play it.
        GoTo(0);
        Forward();
        W($"→ : {Trace()}  suites={VariationChoices.Count}");
        CycleVariationLine(+1);
        W("↓ (prospectif) : désigné=" + (_designated?.San ?? "(aucun)")
            + " position=" + Trace());
        CycleVariationLine(+1);
        W("↓↓ (prospectif) : désigné=" + (_designated?.San ?? "(aucun)")
            + " position=" + Trace());
        CycleVariationLine(-1);
        W("↑ (prospectif) : désigné=" + (_designated?.San ?? "(aucun)")
            + " position=" + Trace());
        Forward();
        W("→ joue la désignation : " + Trace());
        GoTo(0);
        for (int i = 0; i < 2; i++)
        {
            Forward();
        }
        W($"→→ depuis le début : {Trace()}  suites={VariationChoices.Count}");
        // The count is taken before cycling, so the logged mode reflects the choices that existed
        // when the key was pressed. More than one continuation is logged as prospective.
        int before = VariationChoices.Count;
        bool consumed = CycleVariationLine(+1);
        W($"↓ : consommée={consumed} régime={(before > 1 ? "prospectif" : "rétrospectif")} " +
            $"désigné={_designated?.San ?? "(aucun)"} position={Trace()}");
        CycleVariationLine(+1);
        W("↓↓ : désigné=" + (_designated?.San ?? "(aucun)") + " position=" + Trace());
        Forward();
        W("→ : " + Trace());
        GoTo(0);
        for (int i = 0; i < 3; i++)
        {
            Forward();
        }
        // Three forward steps from the start show whether the earlier choice is still followed.
        W("→→→ après le choix (chemin collant) : " + Trace());
        bool siblingsCycled = CycleSibling(+1);
        W($"Tab : consommé={siblingsCycled} tête={VariationHead?.San ?? "(aucune)"} " +
            $"frères={CurrentSiblings.Count} position={Trace()}");
        CycleSibling(-1);
        W("⇧Tab : position=" + Trace());
        W("notes : id=" + NoteIdOf(_currentNode)
            + " commentaire=" + ((_currentNode != null ? _currentNode.Comment : RootComment) ?? "(vide)"));
        W("fin");
        // A failed write only shows an error toast; the report is lost.
        try
        {
            System.IO.File.WriteAllText(path, log.ToString());
        }
        catch (Exception ex)
        {
            ToastCenter.Error(Loc.T("Session.TraceArbre") + ex.Message);
        }
    }
    /// <summary>
    /// Returns the SANs from the root to the current node, with a marker when the position is off
    /// the main line.
    /// </summary>
    private string Trace()
    {
        return _currentNode == null
            ? "(position initiale)"
            : string.Join(" ", MoveTree.PathTo(_currentNode).Select(m => m.San))
                + (InMainLine ? "" : "  [variante]");
    }
    private HalfMove? FindByFen(string? fen)
    {
        if (fen == null)
        {
            return null;
        }
        foreach (var node in _tree.ByNodeId.Values)
        {
            if (node.Fen == fen)
            {
                return node;
            }
        }
        return null;
    }
    /// <summary>
    /// Walks from the current node up to the root and keeps only the nodes that are not their
    /// parent's `Next` (or, at the top, not `_tree.Head`). These are the points where the path
    /// leaves the principal continuation. After reversing, the list runs root first. For 1.e4 c5
    /// 2.Nf3, where c5 is not the main reply, the result is [c5].
    /// </summary>
    private IReadOnlyList<HalfMove> VariationPath
    {
        get
        {
            var path = new List<HalfMove>();
            for (var node = _currentNode; node != null; node = node.Parent)
            {
                var follow = node.Parent != null ? node.Parent.Next : _tree.Head;
                if (!ReferenceEquals(node, follow))
                {
                    path.Add(node);
                }
            }
            path.Reverse();
            return path;
        }
    }
    /// <summary>
    /// Builds one breadcrumb segment per point where the path leaves the main continuation; at the
    /// main line the path is empty.
    /// </summary>
    private void RefreshBreadcrumb()
    {
        var path = VariationPath;
        Breadcrumb.SetPath(path.Select(h => new BreadcrumbInput
        {
            Id = IdOf(h),
            Label = CompactLabel(h),
            Name = h.Name,
        }).ToList());
    }
    private void WireBreadcrumb()
    {
        Breadcrumb.SegmentActivated += id =>
        {
            var node = NodeFromId(id);
            if (node != null)
            {
                GoToNode(node);
            }
        };
        // The root segment goes to the parent of the first divergence, the position just before
        // the path left the main line. With no divergence it does nothing.
        Breadcrumb.RootActivated += () =>
        {
            var root = VariationPath.FirstOrDefault();
            if (root != null)
            {
                GoToNode(root.Parent);
            }
        };
        // Hovering a segment highlights its node; leaving it restores the highlight to the
        // designated move.
        Breadcrumb.HoverChanged += (id, entered) =>
            MoveList.HighlightedMove = entered ? NodeFromId(id) : _designated;
    }
    /// <summary>
    /// Asks the client to deepen the analysis of one move and reloads the tree around it. Positions
    /// with ply below 1 are skipped.
    /// </summary>
    private async Task DeepenMove(HalfMove node)
    {
        if (node.Ply < 1)
        {
            return;
        }
        try
        {
            ToastCenter.Info(Loc.T("Session.ApprofondissementEnCours"));
            var deepened = await _client.DeepenMoveAsync(
                _pgn, node.Ply, 0).ConfigureAwait(true);
            // A null result ends silently, after the in-progress toast.
            if (deepened == null)
            {
                return;
            }
            ToastCenter.Success(string.Format(CultureInfo.CurrentCulture,
                Loc.T("Session.ApprofondiResultat"), deepened.San, deepened.Depth, deepened.Classification));
            // `ConfigureAwait(true)` keeps the toast and the reload on the captured UI context.
            await ReloadTreeAsync(node).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            ToastCenter.Error(Loc.T("Session.ApprofondissementImpossible") + ex.Message);
        }
    }
    /// <summary>
    /// Builds the per-move context menu. Main-line nodes get no variation delete or promote
    /// entries. Remove-comment and remove-annotation appear only when the node has that data.
    /// </summary>
    private void ShowMoveContextMenu(HalfMove node, Control anchor)
    {
        bool main = node.IsMainLineNode;
        var menu = new ContextMenu();
        var items = new List<Control>
        {
            Item(Loc.T("Session.ApprofondirCeCoup"), () => DeepenMove(node)),
            new Separator(),
            Item(Loc.T("Session.SupprimerCoupSuite"), () => TreeEdit(node, "deleteNode")),
        };
        if (!main)
        {
            items.Add(Item(Loc.T("Session.SupprimerVariante"), () => TreeEdit(node, "deleteVariation")));
        }
        items.Add(new Separator());
        if (!main)
        {
            items.Add(Item(Loc.T("Session.PromouvoirLignePrincipale"), () => TreeEdit(node, "promoteToMainLine")));
            // Both promote entries reach `TreeEdit`, with different operation names.
            items.Add(Item("Promouvoir", () => TreeEdit(node, "promote")));
            items.Add(new Separator());
        }
        items.Add(Item(node.Comment == null ? Loc.T("Session.AjouterCommentaire") : Loc.T("Session.ModifierCommentaire"),
            () => OpenCommentEditor(node)));
        if (node.Comment != null)
        {
            items.Add(Item(Loc.T("Session.SupprimerCommentaire"), () => SaveNote(NoteIdOf(node), null)));
        }
        var nagMenu = new MenuItem { Header = "Annotation" };
        var nags = new List<Control>();
        foreach (var (nag, label) in NagLabels)
        {
            nags.Add(Item(label, () => SetNag(node, nag)));
        }
        if (node.Nag != null)
        {
            nags.Add(new Separator());
            nags.Add(Item(Loc.T("Session.RetirerAnnotation"), () => SetNag(node, null)));
        }
        nagMenu.ItemsSource = nags;
        items.Add(nagMenu);
        if (Exploring)
        {
            items.Add(new Separator());
            items.Add(Item(Loc.T("Session.GarderVariante"), () => ConfirmExplorationAsync()));
        }
        // Task-returning handlers are passed as `Action`, so the click fires the task and discards
        // it.
        MenuItem Item(string header, Action action)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => action();
            return item;
        }
        menu.ItemsSource = items;
        menu.PlacementTarget = anchor;
        menu.Open(anchor);
    }
    /// <summary>
    /// Maps an annotation to its request key; any value not listed, including Dubious, yields
    /// "dubious".
    /// </summary>
    private static string? NagKey(MoveNag nag) => nag switch
    {
        MoveNag.Good => "good", MoveNag.Mistake => "mistake", MoveNag.Brilliant => "brilliant",
        MoveNag.Blunder => "blunder", MoveNag.Interesting => "interesting",
        _ => "dubious",
    };
    /// <summary>
    /// Sets or clears a move's annotation. The node and the list are updated before the request, so
    /// the display changes at once.
    /// </summary>
    private async Task SetNag(HalfMove node, MoveNag? nag)
    {
        if (node.NodeId < 0)
        {
            return;
        }
        node.Nag = nag;
        node.RaiseVisualsChanged();
        MoveList.RefreshMove(node);
        RefreshTreePanels();
        await WithPgnLock(async () =>
        {
            try
            {
                string before = _pgn;
                // The node's current comment is passed along with the edit. A null annotation is
                // sent as an empty key.
                string result = await _client.AnnotateAsync(_pgn,
                    [new AnnotateEdit(node.NodeId, null, node.Comment, null, null,
                        nag == null ? "" : NagKey(nag.Value))],
                    _cancel.Token);
                _pgn = result;
                PushUndo(before, nag == null ? Loc.T("Session.SuppressionEvaluation") : Loc.T("Session.EvaluationCoup"), node.Fen);
                await WritePgnFile(result);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                ToastCenter.Error(Loc.T("Session.AnnotationNonEnregistree") + ex.Message);
            }
        });
    }
    /// <summary>
    /// Runs a named tree operation on a node, then records an undo step, reloads and toasts.
    /// Deletions are handled in two calls.
    /// </summary>
    private async Task TreeEdit(HalfMove node, string op, string? name = null)
    {
        if (node.NodeId < 0)
        {
            ToastCenter.Error(Loc.T("Session.OperationImpossiblePositionSans"));
            return;
        }
        HalfMove? landing = null;
        // For deletes, a first call with the flag set to true yields the target and move count.
        // They are used to choose where the caret lands and to ask for confirmation when five or
        // more moves would be removed.
        if (op is "deleteNode" or "deleteVariation")
        {
            TreeEditResult probe;
            try
            {
                probe = await _client.TreeEditAsync(_pgn, node.NodeId, op, null, true,
                    _cancel.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                ToastCenter.Error(Loc.T("Session.Suppression") + ex.Message);
                return;
            }
            if (!probe.Applied)
            {
                return;
            }
            // The landing node is the target's parent in the tree as loaded now. It is null if the
            // target id is unknown or has no parent, and the caret then falls back to `node`.
            _tree.ByNodeId.TryGetValue(probe.Target, out var target);
            landing = target?.Parent;
            if (probe.Moves >= 5 && !await ConfirmDeleteAsync(op == "deleteVariation", probe.Moves))
            {
                return;
            }
        }
        // The PGN before the edit is captured here and becomes the undo snapshot.
        string before = _pgn;
        TreeEditResult? result = null;
        await WithPgnLock(async () =>
        {
            try
            {
                result = await _client.TreeEditAsync(_pgn, node.NodeId, op, name,
                    false, _cancel.Token);
                if (result is { Applied: true } applied && applied.Pgn != null)
                {
                    _pgn = applied.Pgn;
                    if (!await WritePgnFile(applied.Pgn))
                    {
                        ToastCenter.Info(Loc.T("Session.GardeMemoirePartieSans"));
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                ToastCenter.Error(Loc.T("Session.OperationRefusee") + ex.Message);
            }
        });
        // Undo, reload and the success toast happen only when the edit was applied. Errors and
        // cancellation end here.
        if (result is not { Applied: true } done)
        {
            return;
        }
        PushUndo(before, done.ActionName, (landing ?? node).Fen);
        await ReloadTreeAsync(landing ?? node);
        ToastCenter.Success(ToastFor(op, done.Moves));
    }
    /// <summary>
    /// Builds the success message; any operation not listed, such as "setBranchName", is reported
    /// as a rename.
    /// </summary>
    private static string ToastFor(string op, int moves) => op switch
    {
        "deleteVariation" => "Variante supprimée",
        "deleteNode" => moves > 1 ? "Coup et suite supprimés" : "Coup supprimé",
        "promoteToMainLine" => "Variante promue en ligne principale",
        "promote" => "Variante promue",
        _ => "Branche renommée",
    };
    /// <summary>
    /// A cancelled prompt returns null and changes nothing. The name is trimmed, so a
    /// whitespace-only entry is sent as an empty name.
    /// </summary>
    private async Task RenameBranch(HalfMove node)
    {
        var first = await PromptForNameAsync(node.Name ?? "");
        if (first == null)
        {
            return;
        }
        await TreeEdit(node, "setBranchName", first.Trim());
    }
    public bool CanUndo => _undoStack.Count > 0;
    public bool CanRedo => _redoStack.Count > 0;
    /// <summary>
    /// Shows the name of the newest undo step, or a generic label when the stack is empty or the
    /// step has no name.
    /// </summary>
    public string UndoTitle => _undoStack.Count > 0
        && !string.IsNullOrEmpty(_undoStack[^1].ActionName)
        ? Loc.T("Session.Annuler") + _undoStack[^1].ActionName
        : "Annuler";
    public string RedoTitle => _redoStack.Count > 0
        && !string.IsNullOrEmpty(_redoStack[^1].ActionName)
        ? Loc.T("Session.Retablir") + _redoStack[^1].ActionName
        : Loc.T("Session.Retablir");
    public event Action? UndoStateChanged;
    /// <summary>
    /// Records the PGN from before an edit. When the stack exceeds `MaxUndoLevels`, the oldest
    /// entries are dropped; 51 entries with a cap of 50 removes index 0. Any new edit clears the
    /// redo stack.
    /// </summary>
    private void PushUndo(string previousPgn, string actionName, string fen)
    {
        _undoStack.Add(new UndoStep(previousPgn, actionName, fen));
        if (_undoStack.Count > MaxUndoLevels)
        {
            _undoStack.RemoveRange(0, _undoStack.Count - MaxUndoLevels);
        }
        _redoStack.Clear();
        UndoStateChanged?.Invoke();
    }
    /// <summary>
    /// Undo and redo share `Replay` with the two stacks swapped.
    /// </summary>
    public void MenuUndo() => Replay(_undoStack, _redoStack);
    public void MenuRedo() => Replay(_redoStack, _undoStack);
    private HalfMove? CoupCourantEditable => _currentNode;
    /// <summary>
    /// A move counts as off the main line when it is not in the `_mainline` list.
    /// </summary>
    private bool CoupCourantHorsLignePrincipale =>
        _currentNode is HalfMove cur && !_mainline.Contains(cur);
    /// <summary>
    /// The menu handlers start the async edit without awaiting it; `TreeEdit` itself rejects nodes
    /// without an id.
    /// </summary>
    public void MenuDeleteMove()
    {
        if (CoupCourantEditable is HalfMove cur)
        {
            TreeEdit(cur, "deleteNode");
        }
    }
    public void MenuDeleteVariation()
    {
        if (CoupCourantEditable is { } cur && CoupCourantHorsLignePrincipale)
        {
            TreeEdit(cur, "deleteVariation");
        }
    }
    public void MenuPromoteToMainLine()
    {
        if (CoupCourantEditable is { } cur && CoupCourantHorsLignePrincipale)
        {
            TreeEdit(cur, "promoteToMainLine");
        }
    }
    public void MenuPromoteVariation()
    {
        if (CoupCourantEditable is { } cur && CoupCourantHorsLignePrincipale)
        {
            TreeEdit(cur, "promote");
        }
    }
    public void MenuAnnotate(Dallenex.Windows.Views.MoveList.MoveNag? nag)
    {
        if (CoupCourantEditable is HalfMove cur)
        {
            SetNag(cur, nag);
        }
    }
    /// <summary>
    /// The returned task is discarded on purpose with `_ =`, so the menu call does not wait.
    /// </summary>
    public void MenuKeepVariation()
    {
        if (Exploring)
        {
            _ = ConfirmExplorationAsync();
        }
    }
    public void MenuDiscardPreview()
    {
        if (Exploring)
        {
            DiscardExploration();
        }
    }
}
