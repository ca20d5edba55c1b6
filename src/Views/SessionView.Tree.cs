using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Views.InspectorPanels;
using Dallenex.Windows.Views.MoveList;

namespace Dallenex.Windows.Views;

public partial class SessionView
{
    /// <summary>Le commentaire de la racine de l'arbre.</summary>
    private string RootComment => _rootComment;
    private string _rootComment = "";

    /// <summary>Adopte un arbre entier : la racine porte l'avant-texte des
    /// variantes de tête, sa `MainLine` les coups de la ligne principale.</summary>
    private void AdoptTree(ParsedGame game)
    {
        _tree = MoveTree.Build(game.Nodes);
        _rootComment = _tree.RootComment;
        _rootCal = _tree.RootCal;
        _rootCsl = _tree.RootCsl;
        _preferredChild.Clear();
        _preferredFromRoot = null;
        _designated = null;
        _mainline.Clear();
        // An empty main line from the tree builder falls back to the flat move list, marking every
        // move as main line.
        if (_tree.MainLine.Count > 0)
        {
            _mainline.AddRange(_tree.MainLine);
        }
        else
        {
            foreach (var move in game.Moves)
            {
                _mainline.Add(new HalfMove(move.Ply, move.San)
                {
                    Fen = move.Fen,
                    Origin = DocumentOrigin.FromStartFen(game.StartFen),
                    From = move.From,
                    To = move.To,
                    Comment = string.IsNullOrEmpty(move.Comment) ? null : move.Comment,
                    Clock = move.Clock,
                    Cal = move.Cal,
                    Csl = move.Csl,
                    IsMainLineNode = true,
                });
            }
        }
        MoveList.SetGame(_mainline);
    }

    /// <summary>Relit la partie depuis le texte conservé — la seule source des
    /// commentaires, des tracés et des avant-textes.
    ///
    /// <para>Les nœuds sont recréés : leurs identifiants changent, alors les
    /// verdicts sont reliés au même coup par sa route.</para></summary>
    private async Task ReloadTreeAsync(HalfMove? keepAtSameFen)
    {
        // The FEN is captured before awaiting because the node itself is replaced by the reparse.
        var wantedFen = keepAtSameFen?.Fen;
        ParsedGame parsed;
        try
        {
            parsed = await _client.ParseAsync(_pgn, _cancel.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            ToastCenter.Error(Loc.T("Session.ArbreNonRecharge") + ex.Message);
            return;
        }
        AdoptReparsedTree(parsed);

        // Le coup édité a pu DISPARAÎTRE (entrée illégale) : on retombe alors
        // sur le premier nœud portant la même position, pour ne pas rester
        // scotché sur la position de départ.
        HalfMove? restored = null;
        // The first node in dictionary order with the same position wins, so with transpositions
        // the restored node may lie on another branch.
        if (wantedFen != null)
            foreach (var node in _tree.ByNodeId.Values)
                if (node.Fen == wantedFen) { restored = node; break; }

        // Coup dans un NOUVEL arbre : on repart de la racine.
        _currentNode = null;
        _shownNode = null;
        _hasShown = false;
        GoToNode(restored);
    }

    /// <summary>Adopte un arbre relu depuis le texte conservé, en rejouant
    /// les verdicts avec leur route — l'ordre d'allocation des identifiants
    /// n'ayant aucune raison de survivre à une relecture.</summary>
    private void AdoptReparsedTree(ParsedGame game)
    {
        // Verdicts must be keyed by path before the old tree is replaced, because their node ids
        // mean nothing afterwards.
        var verdicts = VerdictsByPath();
        _game = game;
        AdoptTree(game);
        AdoptMainLine(game);
        // Moves whose path no longer exists in the new tree lose their verdict.
        _analyzedByNode = AnalysisLedger.Rebind(verdicts, PathKeyByNode());
        foreach (var node in _tree.ByNodeId.Values)
        {
            var analyse = AnalysisOf(node);
            node.Classification = analyse == null
                ? null : MoveClassificationInfo.Parse(analyse.Classification);
        }
        RefreshSummary();
        RefreshEvalGraph();
        RefreshMistakeButtons();
    }

    /// <summary>Les verdicts posés sur l'arbre courant, indexés par route —
    /// ce qu'il y a à relier au prochain.</summary>
    private Dictionary<string, AnalyzedMove> VerdictsByPath()
    {
        var result = new Dictionary<string, AnalyzedMove>();
        // Verdicts whose node is no longer in the tree are dropped.
        foreach (var (id, analyzed) in _analyzedByNode)
            if (_tree.ByNodeId.TryGetValue(id, out var node))
                result[PathKeyOf(node)] = analyzed;
        return result;
    }

    /// <summary>Route de chaque nœud du prochain arbre.</summary>
    private IEnumerable<KeyValuePair<int, string>> PathKeyByNode()
    {
        foreach (var (id, node) in _tree.ByNodeId)
            yield return new KeyValuePair<int, string>(id, PathKeyOf(node));
    }

    private static string PathKeyOf(HalfMove node)
        => AnalysisLedger.PathKey(MoveTree.PathTo(node).Select(m => m.San));

    /// <summary>Toute avance délibérée retient ces embranchements : repartir de
    /// la racine rejoue la ligne choisie, plus la principale.</summary>
    private void RememberChosenPath(HalfMove node)
    {
        // Every ancestor of the node is recorded, not just its parent, so replaying from any point
        // higher up follows the same line.
        for (var n = node; n != null; n = n.Parent)
        {
            if (n.Parent is { } parent)
                _preferredChild[parent] = n;
            else
                _preferredFromRoot = n;
        }
    }

    /// <summary>Suite par défaut d'une position : la continuation retenue si
    /// elle est encore là, sinon la principale.
    ///
    /// <para>Revisiter une position ne revient pas au premier coup joué :
    /// qui a fait ce détour a choisi sa suite, il ne se la refait pas
    /// défaire à chaque passage.</para></summary>
    private HalfMove? PreferredChild(HalfMove? node)
    {
        var children = MoveTree.ChildrenOf(node, _tree.Head);
        if (children.Count == 0) return null;
        var preferee = node == null ? _preferredFromRoot : _preferredChild.GetValueOrDefault(node);
        // A remembered child removed from the tree is ignored and the first child, the main
        // continuation, is used instead.
        return preferee != null && children.Contains(preferee) ? preferee : children[0];
    }

    /// <summary>Faut-il armer le sélecteur de bifurcation plutôt qu'avancer ?</summary>
    private bool ShouldArmForkSelector()
    {
        var designated = _designated != null && _designated.Parent == _currentNode;
        var realChildren = GhostZoneRules
            .RealSuites(MoveTree.ChildrenOf(_currentNode, _tree.Head), m => m.IsEphemeral).Count;
        var inGhost = _ghostActive && _ghostStepIndex >= 0;
        return TreeNavigationRules.ShouldArmForkSelector(
            AppSettings.Current.ForkPromptEnabled,
            isAnalysisMode: true, forkChoiceOpen: false,
            designated, inGhost, realChildren);
    }

    private void Forward()
    {
        // When the fork selector arms, this step only opens the choice and does not move.
        if (ShouldArmForkSelector())
        {
            _designated = VariationChoices[0];
            MoveList.HighlightedMove = _designated;
            RefreshTreePanels();
            return;
        }
        // Une variante DÉSIGNÉE prime sur la ligne retenue.
        if (_designated is { } designated && designated.Parent == _currentNode)
        {
            GoToNode(designated);
            return;
        }
        if (PreferredChild(_currentNode) is { } next)
        {
            GoToNode(next);
            return;
        }
        // Rien à faire dans l'arbre : la flèche joue alors la ligne fantôme,
        // si le réglage le demande.
        if (AppSettings.Current.GhostArrowPlaysLine)
            _ = PlayGhostLineMoveAsync();
    }

    /// <summary>Joue le premier coup de la ligne fantôme affichée, par le même
    /// chemin qu'un coup joué au plateau.</summary>
    private async Task PlayGhostLineMoveAsync()
    {
        if (!_ghostActive) return;
        // Le FEN se prend AVANT l'attente.
        var fen = CurrentFen;
        var lines = GhostTabLines();
        if (_ghostLineIndex < 0 || _ghostLineIndex >= lines.Count) return;
        var line = lines[_ghostLineIndex];
        // Ligne d'arbre, de revue ou vide : rien à jouer.
        if (line.IsTree || line.IsReview || line.Moves.Count == 0) return;
        try
        {
            var legal = await _client.LegalMovesAsync(fen);
            // The ghost move is played only if it is still legal in the captured position;
            // otherwise nothing happens.
            if (legal.FirstOrDefault(m => m.San == line.Moves[0]) is { } move)
                ApplyUserMove(move, false, false);
        }
        catch
        {
            // Le moteur a cédé pendant la vérification : rien à jouer.
        }
    }

    private void Backward() => GoToNode(_currentNode?.Parent);

    /// <summary>Remonte au prochain nœud à bifurcations — la règle vit dans
    /// `TreeNavigationRules`. Les suites réelles comptent, les coups de la
    /// ligne fantôme non : surligner sa propre anticipation serait du bruit.</summary>
    private bool GoToPreviousBranchPoint()
    {
        if (!TreeNavigationRules.TryPreviousBranchPoint(
                _currentNode,
                node => node?.Parent,
                node => GhostZoneRules.RealSuites(
                        MoveTree.ChildrenOf(node, _tree.Head), m => m.IsEphemeral)
                    .Count,
                out var target)) return false;
        GoToNode(target);
        return true;
    }

    /// <summary>Descend jusqu'au bout de la ligne retenue, à partir du coup
    /// courant.</summary>
    private void ForwardToEnd()
    {
        var node = _currentNode;
        while (PreferredChild(node) is { } next)
            node = next;
        GoToNode(node);
    }

    /// <summary>Suites réelles du coup courant, parmi lesquelles se désigne une
    /// variante.</summary>
    private IReadOnlyList<HalfMove> VariationChoices
        // Les suites vues par le fantôme ne se choisissent pas comme une
        // variante : elles s'effacent en sortant de la zone.
        => GhostZoneRules.RealSuites(
            MoveTree.ChildrenOf(_currentNode, _tree.Head), m => m.IsEphemeral);

    /// <summary>Coup dont les frères forment le choix affiché : le coup courant
    /// s'il a des frères, sinon l'ancêtre le plus proche qui est une variante.</summary>
    private HalfMove? VariationHead
    {
        get
        {
            var node = _currentNode;
            if (node == null) return null;
            // A node with siblings is its own head; otherwise the walk up skips nodes that are the
            // first of their siblings, the main continuation, to find the nearest real variation.
            if (SiblingsOf(node).Count > 1) return node;
            for (var n = node; n != null; n = n.Parent)
            {
                var siblings = SiblingsOf(n);
                if (siblings.Count > 1 && !ReferenceEquals(siblings[0], n))
                    return n;
            }
            return null;
        }
    }

    /// <summary>Frères d'un coup, dans l'ordre, lui compris : la suite d'abord,
    /// puis ses alternatives.</summary>
    private IReadOnlyList<HalfMove> SiblingsOf(HalfMove node)
    {
        // At the root the siblings are the tree's head and its alternatives.
        var first = node.Parent?.Next ?? _tree.Head;
        if (first == null) return new[] { node };
        var units = new List<HalfMove> { first };
        units.AddRange(first.Alternatives);
        // If the node is not among these siblings it is returned alone, so callers see a count of
        // one and show no choice.
        return units.Contains(node) ? units : new[] { node };
    }

    /// <summary>Frères de la tête de variante, elle comprise.</summary>
    private IReadOnlyList<HalfMove> CurrentSiblings
    {
        get
        {
            var head = VariationHead;
            return head == null ? Array.Empty<HalfMove>() : SiblingsOf(head);
        }
    }

    /// <summary>Désigne une variante du chemin, sans déplacer.</summary>
    private bool CycleVariationLine(int direction)
    {
        var choices = VariationChoices;
        if (choices.Count > 1)
        {
            // The first press, with no designation yet, skips the main continuation: forward picks
            // index 1, backward the last one. Later presses wrap, so with 3 choices index 2 plus 1
            // gives 0.
            var i = _designated is { } d && IndexOfNode(choices, d) is var at and >= 0
                ? (at + direction + choices.Count) % choices.Count
                : direction > 0 ? 1 : choices.Count - 1;
            _designated = choices[i];
            MoveList.HighlightedMove = _designated;
            RefreshTreePanels();
            SyncGhostLineWithDesignation();
            return true;
        }
        // Plus de variantes sous le coup joué : on retombe sur les frères,
        // qui se choisissent avec les mêmes touches.
        return CurrentSiblings.Count > 1 && CycleSibling(direction);
    }

    /// <summary>Passe au frère voisin de la tête de variante.</summary>
    private bool CycleSibling(int direction)
    {
        var head = VariationHead;
        if (head == null) return false;
        var siblings = SiblingsOf(head);
        if (siblings.Count <= 1) return false;
        var i = IndexOfNode(siblings, head);
        if (i < 0) return false;
        GoToNode(siblings[(i + direction + siblings.Count) % siblings.Count]);
        return true;
    }

    private void WireTreeNavigation()
    {
        Siblings.SiblingActivated += id =>
        {
            if (NodeFromId(id) is { } node) GoToNode(node);
        };
        Siblings.PreviousRequested += () => CycleSibling(-1);
        Siblings.NextRequested += () => CycleSibling(+1);
        Siblings.HoverChanged += (id, entered) =>
            MoveList.HighlightedMove = entered ? NodeFromId(id) : _designated;
        Branches.BranchActivated += id =>
        {
            if (NodeFromId(id) is { } node) GoToNode(node);
        };
        Branches.HoverChanged += (id, entered) =>
            MoveList.HighlightedMove = entered ? NodeFromId(id) : _designated;
        Branches.RenameRequested += id =>
        {
            if (NodeFromId(id) is { } node) RenameBranch(node);
        };
        MoveList.MoveContextRequested += ShowMoveContextMenu;
        WireBreadcrumb();
    }

    /// <summary>Nœud de l'arbre désigné par son identifiant texte.</summary>
    private HalfMove? NodeFromId(string id)
        => int.TryParse(id, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var nodeId)
            ? _tree.ByNodeId.GetValueOrDefault(nodeId)
            : null;

    private static string IdOf(HalfMove node) => node.NodeId.ToString(
        System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Libellé d'un demi-coup en colonnes étroites : `12.e4` ou `12…e5`.</summary>
    private static string CompactLabel(HalfMove node)
        => node.MoveNumber.ToString(System.Globalization.CultureInfo.InvariantCulture)
           + (node.IsWhiteMove ? "." : "…") + Notation.Styled(node.San);

    private void RefreshTreePanels()
    {
        RefreshAlternativeLines();
        RefreshBreadcrumb();
        var head = VariationHead;

        // Les frères de la tête de variante, dans leur panneau.
        var siblings = CurrentSiblings;
        Siblings.SetSiblings(siblings.Select(m => SiblingInputOf(m, head!)).ToList());
        Siblings.IsVisible = siblings.Count > 1;

        // Des suites réelles sous le coup courant remplacent la liste des
        // frères dans le panneau des branches.
        var prospective = VariationChoices;
        var showProspective = prospective.Count > 1;
        var branchSource = showProspective ? prospective : siblings;
        Branches.SetBranches(showProspective, branchSource.Select(n => BranchInputOf(n, head!, showProspective)).ToList());
    }

    /// <summary>Aperçu de la suite d'une branche : ses quatre demi-coups
    /// suivants au plus, séparés par des espaces.</summary>
    private static string PreviewOf(HalfMove branch)
    {
        var parts = new List<string>();
        // Walks only the main continuation of the branch, stopping after four half-moves or at the
        // end of the line.
        for (var node = branch.Next; node != null && parts.Count < 4; node = node.Next)
            parts.Add(Notation.Styled(node.San));
        return string.Join(" ", parts);
    }

    /// <summary>L'enfant de la position que désignent déjà les coordonnées.</summary>
    private HalfMove? ChildMatching(LegalMove move)
    {
        foreach (var child in MoveTree.ChildrenOf(_currentNode, _tree.Head))
            if (child.From == move.From && child.To == move.To &&
                (move.Promotion == null || child.San == move.San))
                return child;
        return null;
    }
}
