/*
 * The core of a chess session view. The constructor looks up the named controls created by
 * InitializeLayout, wires the board, move list, engine client and layout events, applies stored
 * settings, and starts loading the PGN without awaiting it. Every navigation ends in GoToNode,
 * which sets the current node and then refreshes the board and each panel in a fixed order. A move
 * played on the board either follows an existing child or starts an exploration. An exploration is
 * a chain of temporary nodes attached to the tree and tracked by _explore, _ephemeralRoot and
 * _ephemeralTip, which can be trimmed or discarded. Board input runs through asynchronous
 * legal-move queries whose results are dropped if the displayed position changed in the meantime.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Dallenex.Windows.Chess;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.ViewModels;
using Dallenex.Windows.Views.Explorer;
using Dallenex.Windows.Views.Inspector;
using Dallenex.Windows.Views.InspectorPanels;
using Dallenex.Windows.Views.MoveList;
using Dallenex.Windows.Views.Session;
using Dallenex.Windows.Views.Settings;

namespace Dallenex.Windows.Views;

/// <summary>
/// Le cœur de la session : construction, champs nommés, navigation dans l'arbre,
/// coups joués et exploration.
/// </summary>
public partial class SessionView
{
    // Les éléments nommés de InitializeLayout.
    private readonly Grid RootGrid, InspectorGrid, AnalysisColumn, AnalysisTop;
    private readonly SessionToolbar Toolbar;
    private readonly PlayerInfoBar TopBar, BottomBar;
    private readonly VariationBreadcrumb Breadcrumb;
    private readonly EvalBarControl EvalBar;
    private readonly BoardControl Board;
    private readonly SiblingsBar Siblings;
    private readonly Control GhostBandInner, InspectorHost;
    private readonly TextBlock GhostBandKeys, GhostBandTitle, GhostBandText;
    private readonly Button TextScaleButton, AnalysisColumnButton, PrevMistakeButton, NextMistakeButton;
    private readonly MoveListControl MoveList;
    private readonly BranchesPanel Branches;
    private readonly NotesPanel Notes;
    private readonly GridSplitter ColumnDivider, GhostSplitter, ExplorerSplitter;
    private readonly AnalysisPanel Analysis;
    private readonly ReviewPanel Review;
    private readonly GhostPanel Ghost;
    private readonly ExplorerPanel Explorer;
    /// <summary>
    /// These row definitions are read by index in the constructor. That ties the layout to row 0
    /// and row 2 of the analysis column and to row 2 of its top block.
    /// </summary>
    private readonly RowDefinition RowTopDef, RowGhostDef, RowExplorerDef;

    /// <summary>Partie en direct : pas de fichier source à réécrire.</summary>
    public bool LiveGame { get; init; }

    /// <summary>Ply de reprise, consommé au chargement.</summary>
    public int? PlyDOuverture { get; set; }

    /// <summary>Chemin de coups à atteindre au chargement.</summary>
    public IReadOnlyList<string>? CheminDOuvertureSan { get; set; }

    /// <summary>
    /// InitializeLayout must run before the lookups, because N casts whatever the name scope finds
    /// under each name. Event wiring follows, then settings and layout restoration, and the load
    /// comes last.
    /// </summary>
    public SessionView(GameWindow host, string pgn, string title)
    {
        _host = host;
        _title = title;
        _pgn = pgn;
        // Each session gets its own random key in hexadecimal form without dashes.
        _ghostTreeKey = Guid.NewGuid().ToString("N");
        _ghostPrimary = GhostSourceSel.Engine;
        ToolbarVM = new SessionToolbarViewModel();
        ReviewVM = new ReviewPanelViewModel();
        InitializeLayout();
        var scope = NameScope.GetNameScope(this)!;
        T N<T>(string name) where T : class => (T)scope.Find(name)!;
        RootGrid = N<Grid>("RootGrid");
        InspectorGrid = N<Grid>("InspectorGrid");
        AnalysisColumn = N<Grid>("AnalysisColumn");
        AnalysisTop = N<Grid>("AnalysisTop");
        Toolbar = N<SessionToolbar>("Toolbar");
        TopBar = N<PlayerInfoBar>("TopBar");
        BottomBar = N<PlayerInfoBar>("BottomBar");
        Breadcrumb = N<VariationBreadcrumb>("Breadcrumb");
        EvalBar = N<EvalBarControl>("EvalBar");
        Board = N<BoardControl>("Board");
        Siblings = N<SiblingsBar>("Siblings");
        GhostBandInner = N<Control>("GhostBandInner");
        InspectorHost = N<Control>("InspectorHost");
        GhostBandKeys = N<TextBlock>("GhostBandKeys");
        GhostBandTitle = N<TextBlock>("GhostBandTitle");
        GhostBandText = N<TextBlock>("GhostBandText");
        TextScaleButton = N<Button>("TextScaleButton");
        AnalysisColumnButton = N<Button>("AnalysisColumnButton");
        PrevMistakeButton = N<Button>("PrevMistakeButton");
        NextMistakeButton = N<Button>("NextMistakeButton");
        MoveList = N<MoveListControl>("MoveList");
        Branches = N<BranchesPanel>("Branches");
        Notes = N<NotesPanel>("Notes");
        ColumnDivider = N<GridSplitter>("ColumnDivider");
        GhostSplitter = N<GridSplitter>("GhostSplitter");
        ExplorerSplitter = N<GridSplitter>("ExplorerSplitter");
        Analysis = N<AnalysisPanel>("Analysis");
        Review = N<ReviewPanel>("Review");
        Ghost = N<GhostPanel>("Ghost");
        Explorer = N<ExplorerPanel>("Explorer");
        RowTopDef = AnalysisColumn.RowDefinitions[0];
        RowExplorerDef = AnalysisColumn.RowDefinitions[2];
        RowGhostDef = AnalysisTop.RowDefinitions[2];

        Toolbar.Model = ToolbarVM;
        Review.Model = ReviewVM;
        // An object initializer runs after this constructor, so a caller's init value for LiveGame
        // takes precedence over this default, which is derived from the host's source path.
        LiveGame = host.SourcePath is null;
        Board.Flipped = false;
        Board.BoardThemeId = AppSettings.Current.BoardTheme;
        Board.PieceGrabbed += OnBoardSquareSelected;
        Board.SquareTapped += OnBoardSquareTapped;
        Board.MoveRequested += OnBoardMoveRequested;
        Board.MoveDragCancelled += OnBoardSelectionCleared;
        Board.PromotionPicked += OnBoardPromotionChosen;
        Board.PromotionCancelled += OnBoardPromotionCancelled;
        Board.AnnotationsChanged += OnUserAnnotationsChanged;
        MoveList.MoveNodeClicked += n => GoToNode(n);
        MoveList.MoveDoubleClicked += OpenCommentEditor;
        _client.LineReceived += OnPvLine;
        _client.LineDetailReceived += OnPvLineDetail;
        _client.EvaluateCompleted += OnEvaluateCompletedBench;
        Ghost.PropertyChanged += OnGhostPanelPropertyChanged;
        InspectorHost.PropertyChanged += InspectorWidthChanged;
        InspectorGrid.PropertyChanged += InspectorGridSizeChanged;
        // Any resize of the root grid re-checks the inspector's width limit.
        RootGrid.SizeChanged += (_, _) => ClampInspectorWidth();
        ColumnDivider.DragCompleted += MoveListSizeChanged;
        GhostSplitter.DragCompleted += (_, _) => RetenirHauteurs();
        ExplorerSplitter.DragCompleted += (_, _) => RetenirHauteurs();
        // A height change in the analysis column recomputes the top block's cap and then probes
        // the layout.
        AnalysisColumn.SizeChanged += (_, _) => { MajPlafondDuHaut(); SonderApresMiseEnPage(); };
        N<Grid>("MovesColumn").SizeChanged += (_, _) => MajPlafondDesAnnexes();
        AttachedToVisualTree += SessionView_AttachedToVisualTree;
        DetachedFromVisualTree += SessionView_DetachedFromVisualTree;

        WireToolbar();
        WirePanels();
        WireExplorer();
        BrancherMenuDesBarres();
        BuildTextScaleMenu();
        ApplyTextScale(AppSettings.Current.TextScale);
        // The inspector is collapsed here only when the stored setting says so. It starts visible
        // otherwise.
        if (!AppSettings.Current.InspectorVisible) ApplyInspectorVisible(false);
        RestaurerHauteurs();
        ApplyExplorerCollapseLayout();
        AttachQueue();
        // The task is discarded, so the constructor returns before the game is loaded.
        _ = Load(pgn);
    }

    // ── Ce que la fenêtre lit ─────────────────────────────────────────────

    /// <summary>Le PGN courant de la session.</summary>
    public string CurrentPgn => _pgn ?? "";

    /// <summary>Nombre de demi-coups de la ligne principale.</summary>
    public int MoveCount => _mainline.Count;

    /// <summary>FEN affiché : la position explorée, sinon le coup courant.</summary>
    public string DisplayFen => Exploring && _ephemeralTip?.Fen is { } f ? f : CurrentFen ?? "";

    /// <summary>
    /// A non-null but empty move list does not count as exploring.
    /// </summary>
    private bool Exploring => _explore is { Count: > 0 };

    /// <summary>
    /// The start position, where no node is selected, counts as being on the main line.
    /// </summary>
    private bool InMainLine => _currentNode is null || _currentNode.IsMainLineNode;

    /// <summary>Un réglage de retour visuel a changé : l'échiquier et ses flèches se redessinent.</summary>
    public void RefreshFeedback()
    {
        RefreshBoard();
        UpdateGhostUi();
    }

    /// <summary>PGN d'une partie neuve depuis la position de départ standard.</summary>
    public static string NewGamePgn()
    {
        // The invariant culture keeps the date in the dotted yyyy.MM.dd form whatever the locale
        // is. The "*" result marks the game as unfinished.
        var date = DateTime.Now.ToString("yyyy.MM.dd", System.Globalization.CultureInfo.InvariantCulture);
        return "[Event \"?\"]\n[Site \"?\"]\n[Date \"" + date + "\"]\n[Round \"?\"]\n"
               + "[White \"?\"]\n[Black \"?\"]\n[Result \"*\"]\n\n*\n";
    }

    /// <summary>État des commandes d'arbre : navigation, clic sur variante, exploration, annotation.</summary>
    public (bool Navigue, bool Clic, bool Cloture, bool Modification) EtatDesCommandesDArbre()
    {
        // During exploration the current node is ignored, so only the closing flag can be true.
        // Navigation and variation clicks also require a non-negative NodeId.
        var cur = Exploring ? null : _currentNode;
        return (cur is { NodeId: >= 0 }, cur is { IsMainLineNode: false, NodeId: >= 0 },
            Exploring, cur?.Nag is not null);
    }

    /// <summary>Suit un chemin de coups SAN depuis la racine, aussi loin qu'il est connu.</summary>
    public void AllerAuCheminSan(IReadOnlyList<string> sans)
    {
        HalfMove? node = null;
        foreach (var san in sans)
        {
            // ChildrenOf(null, head) gives the moves from the start, and the first child with a
            // matching SAN is taken. The walk stops at the first unknown move. For example, ["e4",
            // "c5", "Nf3"] with no Nf3 child stops after c5.
            var next = MoveTree.ChildrenOf(node, _tree?.Head).FirstOrDefault(c => c.San == san);
            if (next is null) break;
            node = next;
        }
        // An empty path, or an unknown first move, leaves node null and goes to the start
        // position.
        if (node is not null) RememberChosenPath(node);
        GoToNode(node);
    }

    // ── Navigation ───────────────────────────────────────────────────────

    private HalfMove? MainlineAt(int ply) => _mainline.FirstOrDefault(n => n.Ply == ply);

    /// <summary>Va au demi-coup <paramref name="ply"/> de la ligne principale ; 0 = départ.</summary>
    private void GoTo(int ply)
    {
        // A ply of 0 or less, or an empty main line, goes to the start. A ply past the end is
        // capped at the last ply. For example, 50 on a main line ending at 40 goes to 40. If no
        // node carries the requested ply, the last node is used.
        if (ply <= 0 || _mainline.Count == 0) { GoToNode(null); return; }
        GoToNode(MainlineAt(Math.Min(ply, _mainline[^1].Ply)) ?? _mainline[^1]);
    }

    /// <summary>Pose la position d'un nœud (null = départ) sur tout l'écran.</summary>
    private void GoToNode(HalfMove? node)
    {
        // Picking an explored node while exploring is a step within the exploration. It trims the
        // moves after that node and leaves _currentNode and the move-list state untouched.
        if (node is { IsEphemeral: true } && Exploring)
        {
            TrimExplorationTo(node);
        }
        else
        {
            if (Exploring) DiscardExploration();
            // This must be computed before _currentNode is overwritten. The sound plays only when
            // stepping to a direct child of the current node and a position was already shown, so
            // the first display is silent.
            bool avance = node is not null && ReferenceEquals(node.Parent, _currentNode);
            _currentNode = node;
            _currentPly = node?.Ply ?? 0;
            // A designated continuation survives only while its parent is the node being shown.
            if (_designated is not null && _designated.Parent != node) _designated = null;
            if (node is not null) RememberChosenPath(node);
            if (avance && _hasShown) PlayMoveSound(node!.San);
            MoveList.SetCurrentMove(node);
        }
        // From here on, both branches refresh everything for the shown position. The
        // CurrentMoveChanged event fires last, after every panel is up to date.
        _shownNode = node;
        _hasShown = true;
        ClearSelection();
        RefreshBoard();
        RefreshNotes();
        RefreshTreePanels();
        RefreshCurrentMovePanel();
        RefreshReviewPanel();
        RequestEvaluation();
        RefreshExplorer();
        InvalidateRepertoire();
        UpdateGhostUi();
        CurrentMoveChanged?.Invoke();
    }

    /// <summary>L'échiquier, les barres des joueurs et l'échec pour la position affichée.</summary>
    private void RefreshBoard()
    {
        // While exploring, the board and the last-move squares follow the exploration's tip rather
        // than the tree position.
        var node = Exploring ? _ephemeralTip : _currentNode;
        string fen = DisplayFen;
        // An empty FEN, for example before the game is loaded, leaves the board as it is.
        if (fen.Length == 0) return;
        Board.Fen = fen;
        Board.LastMoveFrom = node?.From;
        Board.LastMoveTo = node?.To;
        Board.Flipped = _flipped;
        Board.Annotations = node is null ? AnnotationsFrom(_rootCal, _rootCsl) : AnnotationsFrom(node.Cal, node.Csl);
        Board.BadgeClassification = ToolbarVM.ShowClassificationBadges ? DisplayClassificationKeyOf(node) : null;
        ApplyCheckState(node?.San, fen);
        RefreshCaptures(fen);
        RefreshClocks();
    }

    private bool TryCurrentAnalysis([NotNullWhen(true)] out AnalyzedMove? analysis)
    {
        // Explored moves never have a stored analysis, so exploration always reports none.
        analysis = Exploring ? null : AnalysisOf(_currentNode);
        return analysis is not null;
    }

    /// <summary>Le nœud de variante le plus profond de l'arbre, le plus ancien à égalité.</summary>
    private HalfMove? DeepestVariationFork()
        => _tree?.ByNodeId.Values
            .Where(n => !ReferenceEquals(SiblingsOf(n)[0], n))
            .OrderByDescending(VariationDepthOf).ThenBy(n => n.NodeId)
            .FirstOrDefault();

    // ── Coups joués et exploration ───────────────────────────────────────

    /// <summary>Joue un coup légal : suit l'arbre s'il le connaît, sinon explore.</summary>
    private void ApplyUserMove(LegalMove move, bool autoEngine = true, bool notifyGhost = true)
    {
        ClearSelection();
        // Outside exploration, a move already in the tree is simply followed. During exploration,
        // every move extends the exploration, even a move the tree already knows.
        if (!Exploring && ChildMatching(move) is { } known)
        {
            GoToNode(known);
            return;
        }
        // The parent's lines are captured before the tip changes.
        CaptureParentLines();
        var parent = Exploring ? _ephemeralTip : _currentNode;
        if (!Exploring)
        {
            // The first explored move records where the exploration began, which ExitExploration
            // returns to.
            _explore = new List<LegalMove>();
            _exploreBaseNode = _currentNode;
            _exploreBasePly = _currentNode?.Ply ?? 0;
        }
        // The new node is one ply deeper than its parent and takes the tree's origin, or an origin
        // built from the start FEN when there is no tree.
        var node = new HalfMove((parent?.Ply ?? 0) + 1, move.San)
        {
            Fen = move.Fen, From = move.From, To = move.To, IsEphemeral = true, Parent = parent,
            Origin = _tree?.Origin ?? DocumentOrigin.FromStartFen(_startFen),
        };
        // At the start position the node joins the head's alternatives. If the parent has no
        // continuation, the node becomes that continuation. Otherwise it is added as an
        // alternative to the existing next move.
        if (parent is null)
        {
            if (_tree?.Head is { } head) head.Alternatives.Add(node);
        }
        else if (parent.Next is null) parent.Next = node;
        else parent.Next.Alternatives.Add(node);
        _explore!.Add(move);
        // Only the first explored move becomes the root, so DiscardExploration can later detach
        // the whole chain from that single node.
        _ephemeralRoot ??= node;
        _ephemeralTip = node;
        // The ephemeral root is handed to the move list only when the main line is empty, since
        // there is no tree line to attach it to.
        MoveList.RefreshTree(_mainline.Count == 0 ? _ephemeralRoot : null);
        MoveList.ShowPreviewBadge = true;
        MoveList.SetCurrentMove(node);
        PlayMoveSound(move.San, move.IsCapture, "coup");
        RefreshBoard();
        RefreshNotes();
        RefreshCurrentMovePanel();
        if (autoEngine) RequestEvaluation();
        // Classification runs even when autoEngine is false. Only the engine request and the ghost
        // refresh are optional.
        ClassifyPlayed(node);
        RefreshExplorer();
        if (notifyGhost) UpdateGhostUi();
        CurrentMoveChanged?.Invoke();
    }

    /// <summary>Retire les coups explorés après <paramref name="keep"/>.</summary>
    private void TrimExplorationTo(HalfMove keep)
    {
        // Counts the ephemeral nodes from keep back to the root, which gives keep's 1-based
        // position in _explore. For example, with four explored moves and keep at the second, n =
        // 2 and two moves are removed.
        int n = 0;
        for (var e = keep; e is { IsEphemeral: true }; e = e.Parent) n++;
        // Does nothing when there is no exploration, or when keep is not one of the explored nodes
        // (n = 0 or beyond the count).
        if (_explore is null || n <= 0 || n > _explore.Count) return;
        _explore.RemoveRange(n, _explore.Count - n);
        // Cutting keep's continuation drops the trimmed nodes from the tree along with the list
        // entries.
        keep.Next = null;
        _ephemeralTip = keep;
        MoveList.RefreshTree(_mainline.Count == 0 ? _ephemeralRoot : null);
        MoveList.SetCurrentMove(keep);
    }

    /// <summary>Oublie l'exploration : ses nœuds sortent de l'arbre, sans déplacer.</summary>
    private void DiscardExploration()
    {
        // Detaches the root from wherever ApplyUserMove attached it: the parent's Next slot, the
        // alternatives of the parent's next move, or the head's alternatives at the start.
        if (_ephemeralRoot is { } root)
        {
            if (root.Parent is { } p)
            {
                if (ReferenceEquals(p.Next, root)) p.Next = null;
                else p.Next?.Alternatives.Remove(root);
            }
            else _tree?.Head?.Alternatives.Remove(root);
        }
        // The exploration state is cleared, but _exploreBaseNode is kept. _currentNode is left
        // unchanged, so the caller decides where to go.
        _explore = null;
        _ephemeralRoot = null;
        _ephemeralTip = null;
        _parentLines = null;
        MoveList.ShowPreviewBadge = false;
        MoveList.RefreshTree();
    }

    /// <summary>Échap : l'exploration s'efface et l'on revient où elle a commencé.</summary>
    private void ExitExploration()
    {
        var retour = _exploreBaseNode;
        DiscardExploration();
        _currentNode = null;
        // GoToNode runs with Exploring already false, so it takes the normal path and refreshes
        // every panel at the base node.
        GoToNode(retour);
    }

    /// <summary>Saisie d'une pièce : ses cases d'arrivée légales.</summary>
    private async Task SelectAsync(string square)
    {
        // The FEN is captured before the await. If the displayed position changes meanwhile, the
        // result is ignored.
        var fen = DisplayFen;
        try
        {
            // Distinct removes duplicate targets, such as the several promotion moves that go to
            // one square.
            var targets = (await _client.LegalMovesAsync(fen, _cancel.Token))
                .Where(m => m.From == square).Select(m => m.To).Distinct().ToList();
            if (fen != DisplayFen) return;
            if (targets.Count == 0) { ClearSelection(); return; }
            Board.SelectedSquare = square;
            Board.LegalTargets = targets;
        }
        catch { ClearSelection(); }
    }

    /// <summary>Clic sur une case : joue vers elle depuis la case choisie, sinon la choisit.</summary>
    private async Task HandleTapAsync(string square)
    {
        // Tapping a different square while a piece is selected tries a move. Tapping the selected
        // square again deselects it. Any other tap selects the tapped square.
        if (Board.SelectedSquare is { } from && from != square)
        {
            await RequestMoveAsync(from, square, false);
            return;
        }
        if (Board.SelectedSquare == square) { ClearSelection(); return; }
        await SelectAsync(square);
    }

    /// <summary>Un coup demandé au plateau : légal, il est joué ; une promotion ouvre le choix.</summary>
    private async Task RequestMoveAsync(string from, string to, bool fromDrop)
    {
        var fen = DisplayFen;
        bool enAttente = false;
        try
        {
            var legal = await _client.LegalMovesAsync(fen, _cancel.Token);
            if (fen != DisplayFen) return;
            var matches = legal.Where(m => m.From == from && m.To == to).ToList();
            if (matches.Count == 0) { ClearSelection(); return; }
            // When a promotion piece must be chosen, every matching move is kept and the board
            // opens its picker in the colour of the side to move. enAttente stops the finally
            // block from revoking a dragged piece.
            if (PromotionRule.DemandeLaPiece(legal.Select(m => (m.From, m.To, m.Promotion)), from, to))
            {
                _pendingPromotion = matches;
                _pendingPromotionFromDrop = fromDrop;
                Board.PromotionSquare = to;
                Board.PromotionColor = PromotionRule.Camp(fen);
                enAttente = true;
                return;
            }
            // Without a promotion choice, the first matching move is played.
            ApplyUserMove(matches[0]);
        }
        catch { ClearSelection(); }
        finally
        {
            // For a drag, the board's pending move is revoked in every outcome except an open
            // picker: after a played move, an illegal move, a stale position or an error.
            if (fromDrop && !enAttente) Board.RevokePendingMove();
        }
    }

    private void ClearSelection()
    {
        Board.SelectedSquare = null;
        Board.LegalTargets = null;
    }

    private void CompletePromotion(char kind)
    {
        // The pending list is read before CancelPromotion clears it. The picker is always closed,
        // even when no move matches the chosen piece.
        var pending = _pendingPromotion;
        CancelPromotion();
        var k = char.ToLowerInvariant(kind).ToString();
        // The chosen letter is lowercased and compared ignoring case with each move's promotion
        // text, for example 'Q' matching "q".
        if (pending?.FirstOrDefault(m => string.Equals(m.Promotion, k, StringComparison.OrdinalIgnoreCase)) is { } move)
            ApplyUserMove(move);
    }

    private void CancelPromotion()
    {
        _pendingPromotion = null;
        Board.PromotionSquare = null;
        Board.PromotionColor = '\0';
        // A picker opened by a drag also revokes the board's pending move, both on cancel and
        // after a choice.
        if (_pendingPromotionFromDrop) Board.RevokePendingMove();
        _pendingPromotionFromDrop = false;
        ClearSelection();
    }

    /// <summary>La pièce d'une case dans le placement d'une FEN ; '\0' si vide.</summary>
    private static char PieceAt(string? fen, string square)
    {
        // Any empty FEN or square name shorter than two characters gives '\0'. Rank 1 maps to the
        // last row of the placement field, so for "e4" (file 4, rank 3) the scan reads rows[4].
        if (string.IsNullOrEmpty(fen) || square.Length < 2) return '\0';
        int file = square[0] - 'a', rank = square[1] - '1';
        var rows = fen.Split(' ')[0].Split('/');
        if (rank < 0 || rank > 7 || rows.Length != 8) return '\0';
        int f = 0;
        foreach (char c in rows[7 - rank])
        {
            // A digit skips that many empty files. For example, in "4P3" at file 4, the '4' moves
            // f to 4 and 'P' is returned. A file covered by a digit falls through to '\0'.
            if (char.IsDigit(c)) { f += c - '0'; continue; }
            if (f == file) return c;
            f++;
        }
        return '\0';
    }

    // ── Clavier ───────────────────────────────────────────────────────────

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Keys already handled, or typed into a text box, are left alone.
        if (e.Handled || e.Source is TextBox) return;
        // Resolved shortcuts come first, and a raw key is used only when no action applies.
        // Methods that return bool report whether they acted. Do wraps void actions as always
        // handled.
        bool done = ShortcutResolver.Resolve(e) switch
        {
            ShortcutAction.NavigatePrevious => Do(Backward),
            ShortcutAction.NavigateNext => Do(Forward),
            ShortcutAction.JumpPrevMistake => Do(() => JumpMistake(-1)),
            ShortcutAction.JumpNextMistake => Do(() => JumpMistake(1)),
            ShortcutAction.JumpPrevBranchPoint => GoToPreviousBranchPoint(),
            ShortcutAction.GhostStepBack => GhostStep(-1),
            ShortcutAction.GhostStepForward => GhostStep(1),
            ShortcutAction.CycleSiblingsNext or ShortcutAction.TreeSiblingNext => CycleSibling(1),
            ShortcutAction.CycleSiblingsPrev or ShortcutAction.TreeSiblingPrev => CycleSibling(-1),
            ShortcutAction.VariationNext => CycleVariationLine(1),
            ShortcutAction.VariationPrev => CycleVariationLine(-1),
            ShortcutAction.CycleHoveredLineUp => CycleHoveredEngineLine(-1),
            ShortcutAction.CycleHoveredLineDown => CycleHoveredEngineLine(1),
            ShortcutAction.ToggleGhost => Do(ToggleGhostProjection),
            ShortcutAction.ToggleBadges => Do(() => ToolbarVM.OnToggleBadges?.Invoke()),
            ShortcutAction.ExitMode => GhostEscape() || (Exploring && Do(ExitExploration)),
            ShortcutAction.DeleteMove => Do(MenuDeleteMove),
            ShortcutAction.DeleteVariation => Do(MenuDeleteVariation),
            ShortcutAction.PromoteToMainLine => Do(MenuPromoteToMainLine),
            ShortcutAction.PromoteVariation => Do(MenuPromoteVariation),
            ShortcutAction.Undo => Do(MenuUndo),
            ShortcutAction.Redo => Do(MenuRedo),
            _ => e.Key switch
            {
                Key.Home => Do(() => GoTo(0)),
                Key.End => Do(ForwardToEnd),
                // The preview badge promises « Entrée pour garder » : Enter keeps the explored
                // moves as a variation, as the menu's « Garder la variante » does.
                Key.Enter when Exploring && e.KeyModifiers == KeyModifiers.None => Do(MenuKeepVariation),
                _ => false,
            },
        };
        if (done) e.Handled = true;

        static bool Do(Action a) { a(); return true; }
    }

    private void RestoreKeyboardFocus() => EnsureFocusReturned();

    // ── Fantôme : sources ─────────────────────────────────────────────────

    /// <summary>Prend <paramref name="sel"/> pour référence principale du fantôme.</summary>
    private void EnterGhost(GhostSourceSel sel)
    {
        // Removing the new primary from the extras keeps a source from being both primary and
        // added.
        _ghostPrimary = sel;
        _ghostExtras.Remove(sel);
        LoadGhostCollectionPlayer();
        RememberGhostSources();
        EngageGhost();
        InvalidateRepertoire();
    }

    private static GhostSourceSel CollectionSel(GameFolderRecord folder)
        => new(GhostKind.Collection, folder.Id.ToString(), folder.Name);

    private MenuItem GhostPrimaryItem(string label, string icon, GhostSourceSel sel)
    {
        // A check mark replaces the icon of the current primary.
        var item = new MenuItem { Header = (_ghostPrimary == sel ? "✓" : icon) + "  " + label };
        item.Click += (_, _) => EnterGhost(sel);
        return item;
    }

    private MenuItem GhostCumulItem(string label, GhostSourceSel sel)
    {
        var item = new MenuItem { Header = (_ghostExtras.Contains(sel) ? "✓  " : "     ") + label };
        // The toggle handler receives whether this source is the current primary.
        item.Click += GhostSourceToggleHandler(sel, _ghostPrimary == sel);
        return item;
    }

    /// <summary>Les lignes de répertoire sont relues pour la position courante.</summary>
    private void InvalidateRepertoire()
    {
        // The key is cleared and the revision bumped before the asynchronous refresh starts, and
        // its task is discarded.
        _repertoireKey = null;
        _ghostListRevision++;
        _ = RefreshRepertoireLinesAsync();
    }

    private GhostTabLine RepertoireTabLine(int j)
    {
        // Requires _repertoireLines to be loaded and j to be within range. The badge falls back to
        // the line's label.
        var line = _repertoireLines![j];
        return new GhostTabLine(line.Moves, BadgeFor(line) ?? line.Label, null, false,
            false, line.Kind == "tree", ZoneKeyOf(line));
    }

    /// <summary>La ligne de revue : le meilleur coup et sa suite à la place du coup fautif.</summary>
    private IReadOnlyList<string>? ReviewLineMoves()
        => TryCurrentAnalysis(out var a)
            ? a.BestLine is { Count: > 0 } l ? l : string.IsNullOrEmpty(a.Best) ? null : new[] { a.Best }
            : null;

    /// <summary>
    /// Paths compare ignoring case. A null or empty path never matches.
    /// </summary>
    private bool EstEtudeOuverte(string? path)
        => !string.IsNullOrEmpty(path) && string.Equals(path, _host.SourcePath, StringComparison.OrdinalIgnoreCase);

    private void StartEvalTrace(string _)
    {
        // The parameter is not used. Starting a trace clears earlier entries and the cached line
        // FENs.
        _evalTrace.Clear();
        _lastLineFen.Clear();
        _evalTraceOn = true;
    }

    // ── Mise en page de l'inspecteur ──────────────────────────────────────

    private void ToggleInspector()
    {
        ToolbarVM.InspectorVisible = !ToolbarVM.InspectorVisible;
        // The new state is persisted before the layout is applied.
        AppSettings.Current.InspectorVisible = ToolbarVM.InspectorVisible;
        ApplyInspectorVisible(ToolbarVM.InspectorVisible);
    }

    private void ApplyInspectorVisible(bool visible)
    {
        var col = RootGrid.ColumnDefinitions[2];
        // The flag is raised only while this method changes the column.
        _inspectorAnimating = true;
        if (visible)
        {
            col.MinWidth = 240;
            // Reopening restores the width saved when the inspector closed, otherwise the stored
            // setting, with a floor of 240.
            col.Width = new GridLength(_savedInspectorWidth > 0 ? _savedInspectorWidth
                : Math.Max(240, AppSettings.Current.InspectorPaneWidth));
        }
        else
        {
            // The actual width is saved before collapsing so that reopening restores it.
            _savedInspectorWidth = col.ActualWidth;
            col.MinWidth = 0;
            col.Width = new GridLength(0);
        }
        InspectorHost.IsVisible = visible;
        // Column 1 is the 4-pixel divider gap, which is hidden with the inspector.
        RootGrid.ColumnDefinitions[1].Width = new GridLength(visible ? 4 : 0);
        _inspectorAnimating = false;
    }

    /// <summary>L'inspecteur ne mange jamais l'échiquier : au plus la largeur moins 320 px.</summary>
    private void ClampInspectorWidth()
    {
        var col = RootGrid.ColumnDefinitions[2];
        // The inspector grid is arranged before its parent's bounds are set: on the first layout
        // pass RootGrid still reads 0 wide, and clamping then would pin the inspector to 240 px,
        // too narrow for the analysis column beside the moves.
        if (RootGrid.Bounds.Width <= 0) return;
        // Leaves at least 320 pixels plus the 4-pixel divider for the board, never going below
        // 240. For example, a root width of 1200 allows 876.
        double max = Math.Max(240, RootGrid.Bounds.Width - 320 - 4);
        // This flag is true only during the assignment just below.
        _inspectorWidthClamped = col.Width.IsAbsolute && col.Width.Value > max;
        if (_inspectorWidthClamped) col.Width = new GridLength(max);
        _inspectorWidthClamped = false;
    }

    /// <summary>La colonne des coups laisse à l'analyse sa largeur minimale.</summary>
    private void ClampMovesColumn()
    {
        var coups = InspectorGrid.ColumnDefinitions[0];
        if (!AnalysisColumn.IsVisible || !coups.Width.IsAbsolute) return;
        // The moves column shrinks only when the computed limit is above its own minimum width.
        double max = InspectorGrid.Bounds.Width - ColumnDivider.Bounds.Width - MinimumColonneAnalyse;
        if (max > coups.MinWidth && coups.Width.Value > max) coups.Width = new GridLength(max);
    }

    private void OnAnalysisColumnToggle(object? sender, RoutedEventArgs? e)
    {
        // Re-entry is ignored while the flag is set. Only the showing case changes visibility
        // here, and the rest is left to FinishAnalysisColumnAnimation.
        if (_analysisColumnAnimating) return;
        _analysisColumnAnimating = true;
        var col = InspectorGrid.ColumnDefinitions[2];
        bool showing = !AnalysisColumn.IsVisible;
        if (showing)
        {
            AnalysisColumn.IsVisible = true;
            ColumnDivider.IsVisible = true;
        }
        FinishAnalysisColumnAnimation(col, showing);
    }

    private void OnVariationMode(object? sender, RoutedEventArgs e)
    {
        // Cycles through All, Principal and None, then back to All.
        MoveList.VariationMode = MoveList.VariationMode switch
        {
            VariationDisplayMode.All => VariationDisplayMode.Principal,
            VariationDisplayMode.Principal => VariationDisplayMode.None,
            _ => VariationDisplayMode.All,
        };
    }

    private void OnCommentsToggle(object? sender, RoutedEventArgs e)
    {
        var modes = Enum.GetValues<CommentDisplayMode>();
        // Steps to the next enum value and wraps after the last one.
        MoveList.CommentMode = modes[(Array.IndexOf(modes, MoveList.CommentMode) + 1) % modes.Length];
    }

    /// <summary>Le trait visible du séparateur des colonnes, au centre de sa zone de prise.</summary>
    private Control BuildColumnDividerVisual()
    {
        var line = new Border { Width = 1, HorizontalAlignment = HorizontalAlignment.Center };
        BindResource(line, Border.BackgroundProperty, "Divider");
        // The transparent wrapper covers the whole grip area for hit testing, while only the
        // 1-pixel line is drawn.
        return new Border { Background = Brushes.Transparent, Child = line };
    }

    /// <summary>Branches et notes se partagent ce que la liste des coups laisse.</summary>
    private void MajPlafondDesAnnexes()
    {
        // Skips the computation until the column has a height.
        if (MoveList.Parent is not Grid colonne || colonne.Bounds.Height <= 0) return;
        double fixe = 0;
        foreach (var c in colonne.Children)
            if (c != MoveList && c != Branches && c != Notes && c.IsVisible) fixe += c.DesiredSize.Height;
        // Subtracts the other visible children, the move list's minimum height and both panels'
        // fixed parts. For example, 600 − 40 − 200 − 30 − 30 = 300, which gives 150 to each of two
        // open bodies.
        double reste = colonne.Bounds.Height - fixe - MoveList.MinHeight
                       - Branches.HauteurFixe - Notes.HauteurFixe;
        int corps = (Branches.CorpsVisible ? 1 : 0) + (Notes.CorpsVisible ? 1 : 0);
        // With no body open, the whole remainder is passed to both panels.
        double part = corps == 0 ? reste : reste / corps;
        Branches.BornerCorps(part);
        Notes.BornerCorps(part);
    }

    private void RemeasureInspectorPanes()
    {
        Explorer.InvalidateMeasure();
        AnalysisColumn.InvalidateMeasure();
        MajPlafondDuHaut();
        MajPlafondDesAnnexes();
    }

    /// <summary>Le bloc du haut garde son plafond après un défilement ou une touche.</summary>
    private void StabiliserBlocHaut()
    {
        MajRangeeApercu();
        MajPlafondDuHaut();
    }

    // ── Analyse de l'arbre d'étude ────────────────────────────────────────

    /// <summary>Analyse toutes les lignes de l'étude ; le verdict de chaque ligne s'affiche dans la liste.</summary>
    private async void AnalyzeStudyTree()
    {
        if (string.IsNullOrEmpty(_pgn)) return;
        _analyzingTree = true;
        Analysis.SetProgress(true, 0, 0, 0);
        try
        {
            // Progress may be reported from another thread, so it is posted to the UI thread. A
            // total of 0 shows a fraction of 0.
            var analyse = await _client.StudyTreeAsync(_pgn, onProgress: (done, total) =>
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    Analysis.SetProgress(true, total > 0 ? (double)done / total : 0, done, total)),
                cancel: _cancel.Token);
            _studyTreeAnalysis = analyse;
            MoveList.StudyAnalysis = analyse;
            RefreshAlternativeLines();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { ToastCenter.Error(ex.Message); }
        finally
        {
            _analyzingTree = false;
            // Always hides the progress display, even after a cancel or a failure, and reports the
            // counts of analysed moves against the game's moves.
            Analysis.SetProgress(false, 1, _analyzedByNode.Count, _game?.Moves.Count ?? 0);
        }
    }

    /// <summary>Banc : « ply|san,san » joue une variante depuis le ply, la garde, puis trace l'arbre.</summary>
    private async Task DumpVariantConfirmation(string script, string logPath)
    {
        // For example, "12|Nf3,d5" goes to ply 12 and plays Nf3 then d5. An unreadable ply starts
        // from 0. The moves stop at the first SAN that is not legal, and they are played without
        // engine or ghost refresh.
        var parts = script.Split('|');
        GoTo(int.TryParse(parts[0], out var ply) ? ply : 0);
        foreach (var san in (parts.Length > 1 ? parts[1] : "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var legal = await _client.LegalMovesAsync(DisplayFen, _cancel.Token);
            if (legal.FirstOrDefault(m => m.San == san) is not { } move) break;
            ApplyUserMove(move, false, false);
        }
        await ConfirmExplorationAsync();
        // The log gets the PGN followed by the trace. Any write error is swallowed.
        try { await System.IO.File.WriteAllTextAsync(logPath, _pgn + "\n" + Trace()); } catch { }
    }
}
