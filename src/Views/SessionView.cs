/*
 * Hosts one game session as a three-column control: a board, the mainline move list with per-node
 * analysis, and an inspector fed by a live engine evaluation of the current base position.
 * RequestEvaluation clears the rank-keyed line store `_pv` and starts an evaluation for a new
 * position. OnPvLine posts each incoming line to the UI thread, drops lines for a stale position,
 * and queues coalesced refreshes of the lines panel and the ghost display. Revive re-attaches
 * settings handling and restarts evaluation, and Close tears the session down. Navigation
 * handlers, mistake jumps, classification cycling and the text-size flyout all move through
 * `_mainline` and the per-node analysis.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.ViewModels;
using Dallenex.Windows.Views;
using Dallenex.Windows.Views.Inspector;
using Dallenex.Windows.Views.InspectorPanels;
using Dallenex.Windows.Views.MoveList;
using Dallenex.Windows.Views.Settings;
using Dallenex.Windows.Views.Session;
using Dallenex.Windows.Theme;
using Avalonia.Controls.Primitives;
using Dallenex.Windows.Views.Explorer;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Chess;
namespace Dallenex.Windows.Views;

/// <summary>
/// A 3-column session (board | move list | inspector).
/// </summary>
public partial class SessionView : UserControl
{
    private readonly GameWindow _host;
    /// <summary>
    /// Revive calls Attach and stops early when it returns false; Close disposes it, and its Token
    /// cancels mini-board line expansion.
    /// </summary>
    private readonly SessionLifetime _cancel = new();

    // ── the Evaluate stream (own process) and the current position's evaluation ─
    private readonly CoreClient _client = new();
    private readonly InfoPanel _infoPanel = new();
    private readonly SessionToolbarViewModel ToolbarVM;
    private readonly ReviewPanelViewModel ReviewVM;
    private readonly List<HalfMove> _mainline = new();
    /// <summary>
    /// RefreshMistakeButtons and CurrentAccuracyPair test this count to decide whether any analysis
    /// exists.
    /// </summary>
    private Dictionary<int, AnalyzedMove> _analyzedByNode = new();
    private double? _initialWinPercent;
    private MoveTree? _tree;
    private HalfMove _currentNode;
    private string? _startFen;
    private string? _pgn;
    private string? _cacheKey;
    private string? _title;
    private ParsedGame? _game;
    private int _currentPly;
    private bool _flipped;
    /// <summary>
    /// While true, RefreshMistakeButtons keeps the mistake-jump buttons disabled even when analysis
    /// data exists.
    /// </summary>
    private bool _analyzing;
    private bool _backupDone;
    /// <summary>
    /// Bumped on each mini-board paint, so an awaited expansion is applied only if no later paint
    /// has started since.
    /// </summary>
    private int _miniSeq;
    /// <summary>
    /// Keyed by engine rank, so the panel copy in ApplyPvUi comes out in rank order; a new line at
    /// an existing rank replaces the old one.
    /// </summary>
    private readonly SortedDictionary<int, (string eval, IReadOnlyList<string> line)> _pv = new();
    /// <summary>
    /// Incremented on every clear in RequestEvaluation and on every accepted engine line.
    /// </summary>
    internal int _pvRevision;
    /// <summary>
    /// Both coalescers are created lazily on their first request.
    /// </summary>
    private Coalesceur? _ghostUi;
    private Coalesceur? _pvUi;
    /// <summary>
    /// The FEN last sent to the engine; RequestEvaluation returns early when the base position
    /// equals it.
    /// </summary>
    private string? _pvFen;
    private bool _benchPreviewDone;
    private bool _inspectorAnimating;
    private double _savedInspectorWidth;
    private bool _inspectorWidthClamped;
    private bool _analysisColumnAnimating;
    private DispatcherTimer? _panelsCycler;
    private const double MinimumColonneAnalyse = 260d;
    private double? _largeurCoupsAvantRepli;
    private HalfMove? _shownNode;
    private bool _hasShown;
    private bool _suppressSlide;
    private string? _rootCal;
    private string? _rootCsl;
    /// <summary>
    /// Initial and maximum count of one, so at most one caller holds the gate at a time.
    /// </summary>
    private readonly SemaphoreSlim _pgnGate = new(1, 1);
    private const string StandardStartBoard = "rnbqkbnr/pppppppp/8/8/8/8/PPPPPPPP/RNBQKBNR";
    private bool _analyzingTree;
    private bool _analysisUiQueued;
    private const string ProvenanceAnalyseEnCours = "file d'analyse";
    private StudyTreeAnalysis? _studyTreeAnalysis;
    private bool _ghostActive;
    private int _ghostLineIndex;
    private int _ghostStepIndex;
    private int _ghostSeq;
    private string? _benchGhost;
    private bool _benchGhostDone;
    private string? _ghostZoneStockee;
    private string? _ghostPreferredZone;
    private bool _traverseeDeZoneAbsente;
    private int? _hoveredLineIndex;
    private bool _ghostArrowShown;
    private readonly Dictionary<string, Task<Dictionary<string, (string, string)>>> _sanSquares = new();
    private readonly SortedDictionary<int, EngineLineRaw> _pvRaw = new();
    private List<EngineLineRaw>? _parentLines;
    private ChildLineWaiter? _childWaiter;
    private readonly StringBuilder _classifyLog = new();
    private readonly StringBuilder _evalTrace = new();
    private bool _evalTraceOn;
    private readonly Dictionary<int, string> _lastLineFen = new();
    private const string SourceLibrary = "library";
    private const string SourceStudies = "studies";
    private const string SourceLichessMasters = "lichessMasters";
    private const string SourceLichessAllPlayers = "lichessAllPlayers";
    private string? _explorerSource;
    private int _explorerSeq;
    private CancellationTokenSource? _explorerCancel;
    private string? _explorerKey;
    private Guid? _explorerStudyFolder;
    private GhostSourceSel _ghostPrimary;
    private string? _ghostCollectionPlayer;
    private readonly List<GhostSourceSel> _ghostExtras = new();
    private IReadOnlyList<GhostSourceLine> _repertoireLines = Array.Empty<GhostSourceLine>();
    private string? _repertoireKey;
    private int _repertoireSeq;
    private readonly HashSet<string> _ghostServiceKnows = new();
    private readonly string _ghostTreeKey;
    private IReadOnlyList<GameFolderRecord>? _ghostCollections;
    private string? _ghostTreePgnSent;
    private bool _ghostSourcesRestored;
    private string? _repertoireInFlight;
    private List<GhostTabLine>? _tabLinesCache;
    private (int, string, int, int, GhostSourceSel, int, bool) _tabLinesKey;
    private int _ghostListRevision;
    private List<int>? _ghostPanelMap;
    private readonly Dictionary<string, string> _ghostLeaves = new();
    private readonly Dictionary<string, (string, Color)> _ghostScores = new();
    private int _ghostScoreSeq;
    private readonly HashSet<string> _ghostScorePending = new();
    private bool _mouseWired;
    private List<LegalMove>? _explore;
    private int _exploreBasePly;
    private HalfMove? _exploreBaseNode;
    private List<LegalMove>? _pendingPromotion;
    private bool _pendingPromotionFromDrop;
    private HalfMove? _ephemeralRoot;
    private HalfMove? _ephemeralTip;
    private QueuedGameState _queueState;
    private readonly Dictionary<HalfMove, HalfMove> _preferredChild = new();
    private HalfMove? _preferredFromRoot;
    private HalfMove? _designated;
    private const int MaxUndoLevels = 100;
    private readonly List<UndoStep> _undoStack = new();
    private readonly List<UndoStep> _redoStack = new();

    public event Action<string>? EngineStatusChanged;

    /// <summary>White and Black accuracy of the analyzed mainline, or null when nothing is analyzed.</summary>
    internal (double, double)? CurrentAccuracyPair()
    {
        // Returns null when there is no game or no analysis, when no mainline node has analysis,
        // or when the built record has no entries.
        if (_game is null || _analyzedByNode.Count == 0) return null;
        var byPly = new Dictionary<int, AnalyzedMove>();
        // Entries are keyed by ply, so a later node with the same ply overwrites an earlier one.
        foreach (var (node, analysis) in AnalyzedMainLine()) byPly[node.Ply] = analysis;
        if (byPly.Count == 0) return null;
        var record = LibraryService.BuildCacheRecord(_game.Moves, byPly, _initialWinPercent, DocumentOrigin, null);
        if (record.Entries.Count == 0) return null;
        return AnalysisResultsCache.ComputeAccuracyPair(record, DocumentOrigin);
    }

    /// <summary>
    /// Recomputed from `_startFen` on every read, so it follows any change of start position.
    /// </summary>
    private DocumentOrigin DocumentOrigin => DocumentOrigin.FromStartFen(_startFen);

    private void Revive()
    {
        // Removing before adding keeps a single handler attached however many times Revive runs,
        // because removing an unattached handler does nothing.
        AppSettings.Current.PropertyChanged -= OnSettingsChanged;
        AppSettings.Current.PropertyChanged += OnSettingsChanged;
        // On failure the settings handler stays attached, but the board theme, sound flag and
        // evaluation are not refreshed.
        if (!_cancel.Attach()) return;
        Board.BoardThemeId = AppSettings.Current.BoardTheme;
        ToolbarVM.SoundEnabled = AppSettings.Current.SoundsEnabled;
        RequestEvaluation();
    }

    internal void Close()
    {
        // The lifetime is disposed first, then handlers are detached, the queue is released and
        // the evaluation stream is shut down.
        _cancel.Dispose();
        AppSettings.Current.PropertyChanged -= OnSettingsChanged;
        LibraryService.Store.IndexRebuildStateChanged -= OnIndexRebuildStateChanged;
        DetachQueue();
        _client.ShutdownEvaluate();
    }

    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "BoardTheme")
        {
            // Posted so the control is only touched on the UI thread, whichever thread raised the
            // change.
            Dispatcher.UIThread.Post(() => Board.BoardThemeId = AppSettings.Current.BoardTheme);
            return;
        }
        if (e.PropertyName == "SoundsEnabled")
            Dispatcher.UIThread.Post(() => ToolbarVM.SoundEnabled = AppSettings.Current.SoundsEnabled);
    }

    /// <summary>Cycles through the mainline half-moves of one side carrying the given classification.</summary>
    private void CyclerParClassification(string cle, bool blancs)
    {
        // Collects mainline indices of the chosen side whose analysis carries the requested
        // classification.
        var positions = new List<int>();
        for (int i = 0; i < _mainline.Count; i++)
        {
            if (_mainline[i].IsWhiteMove != blancs) continue;
            var a = AnalysisOf(_mainline[i]);
            if (a is not null && a.Classification == cle) positions.Add(i);
        }
        if (positions.Count == 0) return;
        int depuis = IndexInMainLine(_currentNode);
        // FirstOrDefault yields 0 when no match lies past the current index, so the next line also
        // checks membership and `> depuis` before trusting it. With matches [3, 7, 12] and current
        // index 7 the jump goes to 12; at 12 it wraps to 3. If the current node is off the
        // mainline, `depuis` is -1 and the first match is chosen.
        int suivant = positions.FirstOrDefault(i => i > depuis);
        GoToNode(_mainline[positions.Contains(suivant) && suivant > depuis ? suivant : positions[0]]);
    }

    /// <summary>Mini-board for the synthetic tips ("after the 5-move mainline"…).</summary>
    private static void BrancherMiniEchiquier(ContentControl hote, out BoardControl mini)
    {
        // A fixed 180×180 board without coordinates, placed as the host's content.
        mini = new BoardControl { Width = 180, Height = 180, ShowCoordinates = false };
        hote.Content = mini;
    }

    /// <summary>Sets <paramref name="mini"/> on SAN steps from <paramref name="racine"/> (the base position if none), up to <paramref name="upTo"/>.</summary>
    private async Task PeindreMiniEchiquierAsync(BoardControl mini, IReadOnlyList<string> sans, int upTo, string? racine = null)
    {
        // An empty SAN list, or no root when the base FEN is also empty, leaves the mini board
        // unchanged.
        if (sans.Count == 0) return;
        racine ??= EvaluationBaseFen;
        if (string.IsNullOrEmpty(racine)) return;
        int seq = ++_miniSeq;
        try
        {
            var steps = await _client.ExpandLineAsync(racine, sans, _cancel.Token);
            // A later paint started while awaiting, so this result is stale and dropped.
            if (seq != _miniSeq) return;
            // An index past the end is clamped to the last step: with 5 steps and upTo 9 the board
            // shows step 4. An empty expansion gives -1 and returns.
            if (upTo >= steps.Count) upTo = steps.Count - 1;
            if (upTo < 0) return;
            var s = steps[upTo];
            mini.Fen = s.Fen;
            mini.LastMoveFrom = s.From;
            mini.LastMoveTo = s.To;
            // Orientation follows the session board's flip state.
            mini.Flipped = _flipped;
        }
        catch (OperationCanceledException) { }
        catch { }
    }

    /// <summary>Coalesced ghost refresh + arrows — see <see cref="Coalesceur"/>.</summary>
    private void QueueGhostUi()
    {
        // Requests run UpdateGhostUi through the coalescer with the engine window passed at
        // creation.
        _ghostUi ??= new Coalesceur(UpdateGhostUi, Coalesceur.FenetreMoteur);
        _ghostUi.Demander();
    }

    /// <summary>Coalesced refresh of the engine lines panel
    /// (practice lot > otherwise own lines on <see cref="_pv"/>).</summary>
    private void QueuePvUi()
    {
        _pvUi ??= new Coalesceur(ApplyPvUi, Coalesceur.FenetreMoteur);
        _pvUi.Demander();
    }

    private void ApplyPvUi()
    {
        // Stored lines of the analysed child take precedence over live engine lines.
        var lots = LotLinesForCurrentPosition();
        if (lots is { Count: > 0 })
        {
            Analysis.SetLines(lots);
            Analysis.SetLinesLabel(Loc.T("Inspecteur.LignesDuLot"));
            // While exploring, arrows are redrawn from the displayed lines, tagged with the
            // current ghost sequence.
            if (Exploring) ApplyEngineArrowsAsync(_ghostSeq); // arrows = the displayed (MultiPV) lines
            return;
        }

        // Snapshot of the live lines in rank order, so the panel gets its own list rather than the
        // store.
        var copy = new List<(int, string, IReadOnlyList<string>)>();
        foreach (var (r, v) in _pv) copy.Add((r, v.eval, v.line));
        Analysis.SetLines(copy);
        Analysis.SetLinesLabel(null); // back to "Engine lines"
        if (Exploring) ApplyEngineArrowsAsync(_ghostSeq);
    }

    /// <summary>Best lines stored in the analysis of the current node's preferred child
    /// (or of the first variation choice when there is none or it is ephemeral).</summary>
    private List<(int Index, string Eval, IReadOnlyList<string> Line)>? LotLinesForCurrentPosition()
    {
        var result = new List<(int, string, IReadOnlyList<string>)>();
        // While exploring, the board shows the explored tip, not the current node: the stored
        // lines belong to another position, and the live engine's lines are the right ones.
        if (Exploring) return result;
        // Uses the preferred child unless it is missing or ephemeral, then the first variation
        // choice, else null, which yields no lines.
        var node = (PreferredChild(_currentNode) is { IsEphemeral: false } pref)
            ? pref : (VariationChoices.Count > 0 ? VariationChoices[0] : null);
        var bestLines = AnalysisOf(node)?.BestLines;
        if (bestLines is not { Count: > 0 }) return result;
        int i = 1;
        // Lines are numbered from 1 in stored order, with the eval text built from the centipawn
        // or mate value.
        foreach (var line in bestLines) result.Add((i++, EvalTextOf(line.Cp, line.Mate), line.Moves));
        return result;
    }

    private void RequestEvaluation()
    {
        string? fen = EvaluationBaseFen;
        // No base position means nothing to evaluate.
        if (string.IsNullOrEmpty(fen)) return;
        if (_pvFen == fen) return; // already evaluating / evaluated this position
        _pvFen = fen;
        // Old lines, the revision and the raw snapshot are reset together, then the panel is
        // repainted at once before the coalescers are reset.
        _pv.Clear();
        _pvRevision++;
        _pvRaw.Clear(); // the Promote snapshot belongs to the previous evaluation
        ApplyPvUi();
        _pvUi?.Reinitialiser();
        _ghostUi?.Reinitialiser();
        LogEvalTrace("  DEMANDE  fen=" + fen);
        // Runs on the thread pool without blocking the UI; the line count setting is clamped to
        // 1–5, so 8 becomes 5 and 0 becomes 1.
        _ = Task.Run(async () =>
        {
            // Any failure is swallowed, leaving the panel empty until the next request.
            try { await _client.EvaluateAsync(fen, Math.Clamp(AppSettings.Current.LiveLineCount, 1, 5), 18); }
            catch { /* the engine may still be starting, or have stopped */ }
        });
    }

    private void OnPvLine(string fen, int rank, string evalText, IReadOnlyList<string> moves)
    {
        // Logged before the staleness check, so the trace also records lines that are then
        // discarded.
        Dispatcher.UIThread.Post(() =>
        {
            LogEvalLine(fen, rank, evalText, moves);
            // Lines whose FEN no longer matches the current base position are ignored.
            if (!EnginePosition.Accepts(EvaluationBaseFen, fen)) return; // stale callback
            _pv[rank] = (evalText, moves);
            _pvRevision++;
            QueuePvUi();
            QueueGhostUi();
        });
    }

    /// <summary>Bench mode: once an evaluation completes, runs the ghost bench and opens the
    /// preview of the line index given by DALLENEX_AUTO_PREVIEW (each at most once).</summary>
    private void OnEvaluateCompletedBench()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // The ghost bench runs at most once per session, after the first completed evaluation.
            if (_benchGhost is { Length: > 0 } ghost && !_benchGhostDone)
            {
                _benchGhostDone = true;
                string? log = Banc.Variable("DALLENEX_AUTO_GHOSTLOG");
                RunGhostBenchAsync(ghost, log);
            }
            if (_benchPreviewDone) return;
            string? preview = Banc.Variable("DALLENEX_AUTO_PREVIEW");
            if (preview is not { Length: > 0 }) return;
            _benchPreviewDone = true;
            // A non-numeric value falls back to line index 2.
            int idx = int.TryParse(preview, out var n) ? n : 2;
            // Posted again at Background priority so the preview opens after pending UI work.
            Dispatcher.UIThread.Post(() => Analysis.OpenPreviewForBenchAsync(0, idx), DispatcherPriority.Background);
        });
    }

    // ── MOVE CONTROLS: STRIP + KEYBOARD + MISTAKE JUMPS ──────────────────

    private void OnNavStart(object? s, RoutedEventArgs e) => GoTo(0);
    private void OnNavPrev(object? s, RoutedEventArgs e) => Backward();
    private void OnNavNext(object? s, RoutedEventArgs e) => Forward();
    private void OnNavEnd(object? s, RoutedEventArgs e) => ForwardToEnd();
    private void OnPrevMistake(object? s, RoutedEventArgs e) => JumpMistake(-1);
    private void OnNextMistake(object? s, RoutedEventArgs e) => JumpMistake(1);

    private void JumpMistake(int direction)
    {
        // Searches one step away from the current node. If the current node is off the mainline,
        // forward starts at index 0 and backward starts at -2, so nothing happens.
        int start = IndexInMainLine(_currentNode) + direction;
        for (int i = start; i >= 0 && i < _mainline.Count; i += direction)
        {
            var node = _mainline[i];
            // Stops at the first node whose classification is a mistake class; with none in that
            // direction the position is unchanged.
            if (AnalysisOf(node) is { } a
                && MistakeClasses.Contains(a.Classification))
            {
                GoToNode(node);
                break;
            }
        }
    }

    private int IndexInMainLine(HalfMove? node)
    {
        if (node is null) return -1;
        for (int i = 0; i < _mainline.Count; i++)
            if (ReferenceEquals(_mainline[i], node)) return i;
        return -1;
    }

    /// <summary>Mistake-jump bar controls: amber and enabled once analysis data exists, faded and disabled while analyzing or empty.</summary>
    private void RefreshMistakeButtons()
    {
        // Active only when not analysing and at least one node has analysis.
        bool active = !_analyzing && _analyzedByNode.Count > 0;
        // Listeners are notified on every refresh, whether or not the state changed.
        AnalysisStateChanged?.Invoke();
        var amber = active
            ? this.FindResource("Warning") as IBrush
            : (this.FindResource("TextDisabled") as IBrush);
        foreach (var b in new[] { PrevMistakeButton, NextMistakeButton })
        {
            b.IsEnabled = active;
            if (amber is not null) b.Foreground = amber;
        }
        // Tooltips are rebuilt on each refresh so a rebound shortcut shows up.
        ToolTip.SetTip(PrevMistakeButton, "Faute précédente" + ShortcutSuffix(ShortcutAction.JumpPrevMistake));
        ToolTip.SetTip(NextMistakeButton, "Faute suivante" + ShortcutSuffix(ShortcutAction.JumpNextMistake));
    }

    /// <summary>Tooltip suffix showing the action's live keyboard shortcut, e.g. " (Suppr)".</summary>
    private static string ShortcutSuffix(ShortcutAction action)
    {
        // Rows with an empty display string are skipped; the first matching row with text wins,
        // otherwise the suffix is empty.
        foreach (var row in AppSettings.Current.Shortcuts)
            if (row.Action == action)
            {
                var d = row.Binding.DisplayString;
                if (!string.IsNullOrEmpty(d)) return " (" + d + ")";
            }
        return string.Empty;
    }

    // ── TEXT-SIZE (flyout on the header button) ──────────────────────────

    /// <summary>Sets the text scale and marks the button active when the scale exceeds 100 %.</summary>
    private void ApplyTextScale(double valeur)
    {
        AppSettings.Current.TextScale = valeur;
        // The 1.01 threshold keeps a scale of exactly or about 100 % from marking the button
        // active.
        TextScaleButton.Classes.Set("active", valeur > 1.01);
    }

    /// <summary>Rebuilds the text-size flyout of the header button (checkmark next to the scale in effect).</summary>
    private void BuildTextScaleMenu()
    {
        var menu = new MenuFlyout();
        // `Tous` and `Cles` are read in parallel by index, so both must have the same order and
        // length.
        for (int i = 0; i < CransDeTexte.Tous.Length; i++)
        {
            string cle = CransDeTexte.Cles[i];
            double valeur = CransDeTexte.Tous[i];
            bool actif = CransDeTexte.Meme(AppSettings.Current.TextScale, valeur);
            var item = new MenuItem
            {
                Header = (actif ? "✓  " : "    ") + Loc.T(cle),
            };
            // The value is a loop-local variable, so each item's handler captures its own scale.
            item.Click += (_, _) => MenuSetTextScale(valeur);
            menu.Items.Add(item);
        }
        // Each build replaces the whole flyout, so the checkmark reflects the scale at build time.
        TextScaleButton.Flyout = menu;
    }
}
