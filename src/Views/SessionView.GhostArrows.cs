/*
 * Keeps a preview cursor, made of a selected line in a list of tree, corpus, engine and review
 * lines plus an optional step within that line, in step with the move list's designated variation,
 * and drives everything drawn from it. UpdateGhostUi is the hub: after a cursor change it pushes
 * highlights to the analysis panel, refreshes the band, review and ghost panels, then starts
 * ProjectGhostAsync with a new sequence number. That async path either projects the chosen step
 * onto the board or redraws the engine, coach and variation arrows. Each stage compares the
 * sequence number after every await, so only the newest update touches the board. Lookups that
 * turn SAN into board squares go through a per-position task cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.ViewModels;
using Dallenex.Windows.Views.Inspector;
using Dallenex.Windows.Views.InspectorPanels;
using Dallenex.Windows.Views.MoveList;

namespace Dallenex.Windows.Views
{
    using ArrowZone = Dallenex.Windows.Services.ArrowZone;

    public partial class SessionView : UserControl
    {
        /// <summary>
        /// Copies the cursor onto the designated variation choice. An out-of-range cursor or a
        /// non-tree line clears the designation, and a tree line designates the choice at its rank.
        /// </summary>
        private void SyncDesignationWithGhostLine()
        {
            List<GhostTabLine> lines = GhostTabLines();
            // Off the list, the refresh is skipped when nothing is designated, so repeated calls
            // do no work.
            if (_ghostLineIndex < 0 || _ghostLineIndex >= lines.Count)
            {
                if (_designated == null)
                    return;
                _designated = null;
                MoveList.HighlightedMove = null;
                RefreshTreePanels();
                return;
            }
            if (lines[_ghostLineIndex].IsTree)
            {
                // The line's rank among tree choices indexes VariationChoices. An out-of-range
                // rank leaves the current designation as it is.
                int rank = TreeChoiceRank(_ghostLineIndex);
                IReadOnlyList<HalfMove> choices = VariationChoices;
                if (rank >= 0 && rank < choices.Count)
                {
                    _designated = choices[rank];
                    MoveList.HighlightedMove = _designated;
                    RefreshTreePanels();
                }
            }
            else if (_designated != null)
            {
                _designated = null;
                MoveList.HighlightedMove = null;
                RefreshTreePanels();
            }
        }

        /// <summary>
        /// Works in the other direction: it moves the cursor to the designated node's tree line,
        /// forces the tree zone and selects the whole line (step -1). It does nothing while the
        /// preview is off, when the node is not among the current choices, or when its rank has no
        /// line.
        /// </summary>
        private void SyncGhostLineWithDesignation()
        {
            if (!_ghostActive || _designated is not HalfMove node)
                return;
            int rank = IndexOfNode(VariationChoices, node);
            if (rank < 0)
                return;
            int index = UnifiedIndexForTreeChoiceRank(rank);
            if (index < 0)
                return;
            _ghostLineIndex = index;
            _ghostStepIndex = -1;
            _ghostZone = "tree";
            UpdateGhostUi();
        }

        /// <summary>
        /// Escape works in two stages, and it returns false only when the preview was already off.
        /// </summary>
        private bool GhostEscape()
        {
            if (!_ghostActive)
                return false;
            int zoneStart = GhostZoneRules.ZoneStartIndex(GhostTabLines(), _ghostZone, GhostZoneKey, DocumentEstEtude);
            if (_ghostStepIndex >= 0 || (zoneStart >= 0 && _ghostLineIndex != zoneStart))
            {
                _ghostLineIndex = zoneStart;
                _ghostStepIndex = -1;
            }
            else
            {
                _ghostActive = false;
            }
            RequestEvaluation();
            UpdateGhostUi();
            return true;
        }

        /// <summary>
        /// Debug trace that appends to the file whose path Banc.Variable returns, and does nothing
        /// when that value is unset or empty. Each call writes the cursor state, the engine
        /// highlight just sent, and every tab line with its zone key and first three moves.
        /// </summary>
        private void TracerSurlignage(int? engineIdx, int? stepIdx)
        {
            string? path = Banc.Variable("DALLENEX_GHOSTHL");
            if (string.IsNullOrEmpty(path))
                return;
            try
            {
                List<GhostTabLine> lines = GhostTabLines();
                var sb = new StringBuilder();
                sb.AppendLine($"— {DateTime.Now:HH:mm:ss.fff} —");
                sb.AppendLine($"  actif={_ghostActive} zone={_ghostZone ?? "(aucune)"} ligne={_ghostLineIndex} pas={_ghostStepIndex}");
                sb.AppendLine($"  début du BLOC moteur={GhostEngineBlockStart()?.ToString() ?? "(aucun)"}  lignes moteur={_pv.Count}");
                sb.AppendLine($"  → surlignage envoyé : ligne={engineIdx?.ToString() ?? "(aucune)"} pas={stepIdx?.ToString() ?? "(aucun)"}");
                for (int i = 0; i < lines.Count; i++)
                {
                    sb.AppendLine($"    [{i}] zone={GhostZoneKey(lines[i]),-12} moteur={lines[i].IsEngine} revue={lines[i].IsReview} « {string.Join(" ", lines[i].Moves.Take(3))} »");
                }
                // Any exception from formatting or file I/O is swallowed, so tracing never stops
                // the UI update.
                File.AppendAllText(path, sb.ToString());
            }
            catch
            {
            }
        }

        private void UpdateGhostUi()
        {
            GhostRestoreZone();
            // While exploring, nothing after this point runs, including the toolbar label and the
            // async board projection.
            if (Exploring)
                return;
            RequestEvaluation();
            ToolbarVM.GhostLabel = GhostToolbarLabel();

            int? engineLine = null;
            int? engineStep = null;
            if (_ghostActive && GhostEngineBlockStart() is int blockStart)
            {
                int relative = _ghostLineIndex - blockStart;
                if (relative >= 0 && relative < _pv.Count)
                {
                    engineLine = relative;
                    if (_ghostStepIndex >= 0)
                        engineStep = _ghostStepIndex;
                }
            }
            Analysis.SetActiveGhost(engineLine, engineStep);
            TracerSurlignage(engineLine, engineStep);

            // The alternative-line highlight applies only in the tree zone, where the tree-choice
            // rank names the line.
            bool treeZone = _ghostActive && _ghostZone == "tree";
            int? altLine = treeZone ? TreeChoiceRankOrNull() : null;
            int? altStep = null;
            if (treeZone && _ghostStepIndex >= 0)
                altStep = _ghostStepIndex;
            Analysis.SetActiveAltLine(altLine, altStep);

            RefreshGhostBand();
            RefreshReviewPanel();
            RefreshGhostPanel();
            RefreshRepertoireLinesAsync();
            // The incremented _ghostSeq marks this update. The projection task is not awaited and
            // drops its work once a later update changes the counter.
            ProjectGhostAsync(++_ghostSeq);
        }

        private void RefreshGhostBand()
        {
            List<GhostTabLine>? lines = _ghostActive ? GhostTabLines() : null;
            // The band is hidden when the preview is off or has no lines. An off-list cursor still
            // shows the title and the shortcuts, with empty text.
            if (lines == null || lines.Count <= 0)
            {
                GhostBandInner.IsVisible = false;
                return;
            }
            int index = _ghostLineIndex;
            if (index < 0 || index >= lines.Count)
            {
                GhostBandTitle.Text = Loc.T("Bandeau.Apercu");
                GhostBandText.Text = "";
                GhostBandKeys.Text = Loc.T("Bandeau.Raccourcis");
                GhostBandInner.IsVisible = true;
                return;
            }

            GhostTabLine line = lines[index];
            string zone = GhostZoneKey(line);
            var zoneIndices = new List<int>();
            for (int i = 0; i < lines.Count; i++)
            {
                if (GhostZoneKey(lines[i]) == zone)
                    zoneIndices.Add(i);
            }
            // The position is 1-based among lines with the same zone key. With zone lines at
            // indices 2, 5 and 7 and the cursor on 5, the band reads 2/3.
            int position = zoneIndices.IndexOf(index) + 1;

            string label;
            if (line.IsReview)
            {
                label = Loc.T("Bandeau.Revue");
            }
            else if (line.IsTree)
            {
                // Tree lines are lettered by rank: 0 gives 'A' and 2 gives 'C'. A negative rank
                // shows 'A', and ranks past 25 all show 'Z'.
                int rank = Math.Max(0, TreeChoiceRank(index));
                label = string.Format(Loc.T("Bandeau.Suite"), (char)('A' + Math.Min(rank, 25)));
            }
            else if (line.IsEngine)
            {
                int firstEngine = lines.FindIndex(x => x.IsEngine);
                // Engine lines are numbered from 1, starting at the first engine line. With the
                // first engine line at 4 and the cursor on 6, the label shows 3.
                label = string.Format(Loc.T("Bandeau.Moteur"), index - firstEngine + 1);
            }
            else
            {
                // Other lines use their own badge, or else the book label when the primary preview
                // is a book, or else the primary preview's label.
                label = line.Badge ?? (_ghostPrimary.Kind == GhostKind.Book
                    ? Loc.T("Bandeau.Livre")
                    : _ghostPrimary.Label ?? "");
            }

            string text = $"· {label} ({position}/{zoneIndices.Count})";
            // The step index is shown 1-based, so step 0 reads as step 1.
            if (_ghostStepIndex >= 0)
                text = text + " · " + string.Format(Loc.T("Bandeau.Pas"), _ghostStepIndex + 1);

            GhostBandTitle.Text = Loc.T("Bandeau.Apercu");
            GhostBandText.Text = text;
            GhostBandKeys.Text = Loc.T("Bandeau.Raccourcis");
            GhostBandInner.IsVisible = true;
        }

        /// <summary>
        /// An explicit zone decides first, then the line under the cursor, then the default zone
        /// for the document kind given by DocumentEstEtude.
        /// </summary>
        private bool TreeFollowed()
        {
            if (!_ghostActive)
                return false;
            if (_ghostZone is string zone)
                return zone == "tree";
            List<GhostTabLine> lines = GhostTabLines();
            if (_ghostLineIndex >= 0 && _ghostLineIndex < lines.Count)
                return lines[_ghostLineIndex].IsTree;
            return GhostZoneRules.ZoneParDefaut(DocumentEstEtude) == "tree";
        }

        private bool CorpusFollowed()
        {
            if (!_ghostActive)
                return false;
            if (_ghostZone is string zone)
                return GhostZoneKeys.IsCorpus(zone);
            List<GhostTabLine> lines = GhostTabLines();
            if (_ghostLineIndex < 0 || _ghostLineIndex >= lines.Count)
                return GhostZoneKeys.IsCorpus(GhostZoneRules.ZoneParDefaut(DocumentEstEtude));
            GhostTabLine line = lines[_ghostLineIndex];
            // A corpus line is any line that is not a review, engine or tree line. The same test
            // picks corpus lines in Families and ApplyCorpusArrowsAsync.
            return !line.IsReview && !line.IsEngine && !line.IsTree;
        }

        private ArrowFamilies Families()
        {
            List<GhostTabLine> lines = GhostTabLines();
            // The arrow families come from the toolbar mode, the followed zone, whether tree and
            // corpus lines exist, and whether a zone was chosen explicitly.
            return ArrowModeRules.Resolve(
                ToolbarVM.ArrowMode,
                FollowedArrowZone(),
                lines.Any(l => l.IsTree),
                lines.Any(l => !l.IsReview && !l.IsEngine && !l.IsTree),
                _ghostActive && _ghostZone != null);
        }

        private ArrowZone FollowedArrowZone()
        {
            if (!_ghostActive)
                return ArrowZone.Free;
            if (TreeFollowed())
                return ArrowZone.Tree;
            if (CorpusFollowed())
                return ArrowZone.Corpus;
            // Tree and corpus are tested first, so an explicit zone string only counts here when
            // it is neither.
            if (_ghostZone is string zone)
                return ArrowModeRules.ZoneOf(zone);
            List<GhostTabLine> lines = GhostTabLines();
            // By this point an in-range cursor line can only be an engine or a review line, and a
            // review line maps to Free.
            if (_ghostLineIndex >= 0 && _ghostLineIndex < lines.Count)
                return lines[_ghostLineIndex].IsEngine ? ArrowZone.Engine : ArrowZone.Free;
            return ArrowModeRules.ZoneOf(GhostZoneRules.ZoneParDefaut(DocumentEstEtude));
        }

        /// <summary>
        /// Draws first-move arrows for corpus lines. When the tree family is on without the corpus
        /// family, it draws them for tree lines instead.
        /// </summary>
        private async Task ApplyCorpusArrowsAsync(int seq)
        {
            ArrowFamilies families = Families();
            bool suites = families.Tree && !families.Corpus;
            // Arrows need a base position, no exploring, an active preview, an enabled family and
            // no projected position; failing any of these clears them.
            string? fen = !Exploring && _ghostActive && (families.Corpus || suites) && Board.GhostFen == null
                ? EngineArrowBaseFen
                : null;
            if (fen == null)
            {
                PoseDeFleches.PoserFlechesDeVariante(Board, null);
                return;
            }

            List<GhostTabLine> all = GhostTabLines();
            // The family's setting decides whether every line gets an arrow or only the selected
            // one.
            bool option = suites ? AppSettings.Current.TreeArrowsAll : AppSettings.Current.GhostPanelArrows;
            Dictionary<string, (string From, string To)>? squares = await SanSquaresAsync(fen);
            if (seq != _ghostSeq || squares == null)
            {
                PoseDeFleches.PoserFlechesDeVariante(Board, null);
                return;
            }

            var arrows = new List<(bool Selected, int Rank, string From, string To)>();
            var seen = new HashSet<string>();
            MoveListPalette palette = MoveList.Palette;
            int rank = -1;
            bool anySelected = false;
            for (int i = 0; i < all.Count; i++)
            {
                GhostTabLine line = all[i];
                if (line.IsReview || line.IsEngine || suites != line.IsTree)
                    continue;
                // The rank counts every line of the chosen kind before the option and empty-move
                // skips, so each line keeps the same palette tint whether or not others are drawn.
                rank++;
                bool selected = i == _ghostLineIndex;
                if (selected)
                    anySelected = true;
                if (!option && !selected)
                    continue;
                if (line.Moves.Count == 0)
                    continue;
                string san = line.Moves[0];
                // Lines are deduplicated by first move and the earlier line wins. A selected line
                // that opens like an earlier drawn line gets no arrow of its own.
                if (seen.Add(san) && squares.TryGetValue(san, out var sq))
                    arrows.Add((selected, rank, sq.From, sq.To));
            }

            PoseDeFleches.PoserFlechesDeVariante(Board, arrows.Count == 0
                ? null
                : arrows.Select(t => BoardArrow.Variation(t.From, t.To, palette.OptionTint(t.Rank), t.Selected, t.Selected, anySelected)).ToList());
        }

        /// <summary>
        /// Projects the position at the chosen step onto the board when the setting allows it, the
        /// preview is active, a step is chosen and the line has moves.
        /// </summary>
        private async Task ProjectGhostAsync(int seq)
        {
            IReadOnlyList<string>? moves = _ghostActive ? GhostSelectedMoves() : null;
            bool project = AppSettings.Current.GhostProjectOnBoard && _ghostActive && _ghostStepIndex >= 0
                           && moves != null && moves.Count > 0;
            if (!project)
            {
                // Without a projection, the board is reset before the arrows are redrawn. The
                // engine pass runs before the corpus pass, and the corpus pass sees the GhostFen
                // cleared here.
                Board.GhostFen = null;
                Board.GhostFullOpacity = false;
                Board.HideEngineArrows = false;
                RefreshBoard();
                await ApplyEngineArrowsAsync(seq);
                await ApplyCorpusArrowsAsync(seq);
                return;
            }

            try
            {
                string? fen = GhostBaseFen();
                if (fen == null)
                    return;
                // Expands the SAN line from the base position into one position per move.
                IReadOnlyList<LineStep> steps = await _client.ExpandLineAsync(fen, moves!, default);
                if (seq != _ghostSeq)
                    return;
                // The step is clamped to the last position, so step 5 over 3 positions shows
                // position 2. An empty expansion gives -1, and the board is left unchanged.
                int step = Math.Min(_ghostStepIndex, steps.Count - 1);
                if (step < 0)
                    return;
                Board.GhostFen = steps[step].Fen;
                // While a position is projected, variation and engine arrows, the arrow highlight
                // and the badge are cleared. Full opacity is used only when a review line is
                // selected.
                PoseDeFleches.PoserFlechesDeVariante(Board, null);
                Board.GhostFullOpacity = ReviewSelected;
                Board.HideEngineArrows = true;
                PoseDeFleches.PoserFlechesMoteur(Board, null);
                Board.HighlightedArrowIndex = null;
                Board.BadgeClassification = null;
            }
            catch
            {
            }
        }

        private bool CycleHoveredEngineLine(int direction)
        {
            // Returns true even when there is no next line, so the key counts as handled either
            // way.
            int? next = GhostZoneRules.HoveredLineCursor(_hoveredLineIndex, Analysis.EngineLineCount, direction);
            if (next == null)
                return true;
            _hoveredLineIndex = next;
            Analysis.SetHoveredLine(_hoveredLineIndex);
            // The board highlight follows the hover only when the single preview arrow is not
            // drawn; that arrow keeps index 0.
            if (!_ghostArrowShown)
                Board.HighlightedArrowIndex = _hoveredLineIndex;
            return true;
        }

        private string? EngineArrowBaseFen => GhostBaseFen();

        /// <summary>
        /// Coups légaux d'une position, SAN → (départ, arrivée) : un appel par position, mis en cache
        /// (vidé au-delà de 256 positions).
        /// </summary>
        private Task<Dictionary<string, (string From, string To)>?> SanSquaresAsync(string fen)
        {
            // The task is cached rather than its result, so callers asking for the same position
            // at once share one request.
            if (_sanSquares.TryGetValue(fen, out var cached))
                return cached;
            if (_sanSquares.Count > 256)
                _sanSquares.Clear();
            Task<Dictionary<string, (string From, string To)>?> loading = ChargerSanSquaresAsync(fen);
            // A task that already finished with null is not cached, so the next call retries. A
            // pending task is cached and removes its own entry if it fails.
            if (!loading.IsCompleted || loading.Result != null)
                _sanSquares[fen] = loading;
            return loading;
        }

        private async Task<Dictionary<string, (string From, string To)>?> ChargerSanSquaresAsync(string fen)
        {
            try
            {
                IReadOnlyList<LegalMove> legal = await _client.LegalMovesAsync(fen, _cancel.Token);
                var squares = new Dictionary<string, (string From, string To)>();
                foreach (LegalMove move in legal)
                    squares[move.San] = (move.From, move.To);
                return squares;
            }
            catch
            {
                _sanSquares.Remove(fen);
                return null;
            }
        }

        private async Task ApplyEngineArrowsAsync(int seq)
        {
            // The flag is reset on every pass and set only when the single preview arrow is drawn;
            // CycleHoveredEngineLine reads it.
            _ghostArrowShown = false;
            // The coach arrow is resolved first because engine arrows on the same squares are
            // skipped below.
            BoardArrow? coach = await ApplyCoachArrowAsync(seq);
            if (seq != _ghostSeq)
                return;

            ArrowFamilies families = Families();
            if (!families.Engine)
            {
                ClearEngineArrows();
                return;
            }
            string? fen = EngineArrowBaseFen;
            if (fen == null)
            {
                ClearEngineArrows();
                return;
            }

            IReadOnlyList<string>? ghostMoves = !Exploring && _ghostActive && !ReviewSelected ? GhostSelectedMoves() : null;
            Dictionary<string, (string From, string To)>? squares = await SanSquaresAsync(fen);
            // A stale or failed lookup returns without clearing, which leaves the arrows already
            // drawn.
            if (seq != _ghostSeq || squares == null)
                return;

            // A selected preview line shows only its first move as rank-0 arrow, unless all ranked
            // arrows are requested.
            if (ghostMoves != null && ghostMoves.Count > 0 && squares.TryGetValue(ghostMoves[0], out var ghostSquares)
                && !Board.ShowAllRankedArrows)
            {
                _ghostArrowShown = true;
                PoseDeFleches.PoserFlechesMoteur(Board, new[] { BoardArrow.EngineRanked(ghostSquares.From, ghostSquares.To, 0) });
                Board.HighlightedArrowIndex = 0;
                return;
            }

            // Lines for the current position are preferred (their third item holds the moves),
            // then the PV lines. Without position lines and below depth 10, no engine arrows are
            // drawn.
            var lot = LotLinesForCurrentPosition();
            List<IReadOnlyList<string>> lines = lot.Count > 0
                ? lot.Select(l => l.Item3).ToList()
                : _pv.Values.Select(l => l.Item2).ToList();
            if (lot.Count == 0 && _client.EvaluateDepth < 10)
            {
                ClearEngineArrows();
                return;
            }

            var arrows = new List<BoardArrow>();
            for (int rank = 0; rank < lines.Count && rank < 3; rank++)
            {
                IReadOnlyList<string> moves = lines[rank];
                if (moves.Count > 0 && squares.TryGetValue(moves[0], out var sq))
                {
                    if (coach is not null && coach.From == sq.From && coach.To == sq.To)
                        continue;
                    arrows.Add(BoardArrow.EngineRanked(sq.From, sq.To, rank));
                }
            }
            PoseDeFleches.PoserFlechesMoteur(Board, arrows.Count > 0 ? arrows : null);

            int? ghostIndex = null;
            if (_ghostActive && GhostEngineBlockStart() is int blockStart)
            {
                int relative = _ghostLineIndex - blockStart;
                if (relative >= 0 && relative < lines.Count)
                    ghostIndex = relative;
            }
            int? fallback = Board.ShowAllRankedArrows ? 0 : null;
            // The highlight goes, in order, to the line relative to the engine block, then the
            // hovered line, then index 0 when all ranked arrows are shown.
            Board.HighlightedArrowIndex = ghostIndex ?? _hoveredLineIndex ?? fallback;
        }

        /// <summary>
        /// Shows the best move as a coach arrow when the review family is on and the current move's
        /// classification counts as faulty.
        /// </summary>
        private async Task<BoardArrow?> ApplyCoachArrowAsync(int seq)
        {
            if (Exploring || !Families().Review || _currentNode == null)
            {
                ClearCoachArrow();
                return null;
            }
            if (!TryCurrentAnalysis(out AnalyzedMove analyzed) || !IsFaulty(analyzed.Classification)
                || string.IsNullOrEmpty(analyzed.Best))
            {
                ClearCoachArrow();
                return null;
            }
            // The best move is played from the position before the current move, or from the start
            // position for the first move.
            string parentFen = _currentNode.Parent?.Fen ?? _startFen;
            if (string.IsNullOrEmpty(parentFen))
            {
                ClearCoachArrow();
                return null;
            }

            Dictionary<string, (string From, string To)>? squares = await SanSquaresAsync(parentFen);
            if (seq != _ghostSeq)
                return null;
            if (squares == null || !squares.TryGetValue(analyzed.Best, out var best))
            {
                ClearCoachArrow();
                return null;
            }
            HalfMove? played = _currentNode;
            // No arrow is drawn when the best move matches the squares of the move played.
            if (played != null && best.From == played.From && best.To == played.To)
            {
                ClearCoachArrow();
                return null;
            }

            BoardArrow arrow = BoardArrow.Coach(best.From, best.To);
            Board.CoachArrow = arrow;
            string currentFen = _currentNode?.Fen ?? _startFen;
            char originPiece = PieceAt(parentFen, best.From);
            // A piece that was on the origin square before the move but is gone now is drawn there
            // as a ghost ('\0' meaning no piece). For example, if the played move left g1 with a
            // knight and the best move also starts on g1, a ghost knight appears on g1.
            Board.CoachArrowOriginGhost = PieceAt(currentFen, best.From) == '\0' && originPiece != '\0'
                ? new BoardGhostPiece(best.From, originPiece)
                : null;
            return arrow;
        }

        private string? GhostBaseFen()
        {
            // An empty base position becomes null, so callers only need a null check.
            string? fen = EvaluationBaseFen;
            if (string.IsNullOrEmpty(fen))
                return null;
            return fen;
        }

        private void RefreshReviewPanel()
        {
            if (!ReviewAvailable || !TryCurrentAnalysis(out AnalyzedMove analyzed))
            {
                ReviewVM.Hide();
                return;
            }

            IReadOnlyList<string> line = Array.Empty<string>();
            string evalText = "";
            // With the review line selected, the first PV line and its eval text are used.
            // Otherwise, or when that line is empty, the stored best line is used, or a one-move
            // line holding the best move.
            if (ReviewSelected)
            {
                foreach (var pv in _pv.Values)
                {
                    line = pv.Item2;
                    evalText = pv.Item1;
                    break;
                }
            }
            if (line.Count == 0)
            {
                IReadOnlyList<string>? bestLine = analyzed.BestLine;
                line = bestLine != null && bestLine.Count > 0 ? bestLine : new[] { analyzed.Best };
            }

            var continuation = new List<string>();
            // The continuation holds the moves after the first, at most eight of them (indices 1
            // to 8).
            for (int k = 1; k < line.Count && k <= 8; k++)
                continuation.Add(Notation.Styled(line[k]));

            AnalyzedMove? before = AnalysisOf(_currentNode?.Parent);
            // The win percentage before the move comes from the parent's analysis, else the
            // initial value, else 50. With 62 before and 40 after, the panel gets 22.
            double winBefore = before != null ? before.WinPercent : _initialWinPercent ?? 50d;
            ReviewVM.Show(
                Notation.Styled(analyzed.Best),
                evalText,
                continuation,
                line,
                Math.Abs(winBefore - analyzed.WinPercent),
                ReviewSelected ? _ghostStepIndex : -1,
                ReviewSelected);
        }

        private void RefreshSummary()
        {
            var counts = new Dictionary<string, (int White, int Black)>();
            // Counts each classification per side along the analysed main line. Two white and one
            // black move classed alike give (2, 1).
            foreach (var (node, analysis) in AnalyzedMainLine())
            {
                var current = counts.GetValueOrDefault(analysis.Classification);
                counts[analysis.Classification] = node.IsWhiteMove
                    ? (current.White + 1, current.Black)
                    : (current.White, current.Black + 1);
            }
            Analysis.SetSummary(counts);
            // Accuracies are pushed only when a pair is available; otherwise the panel keeps what
            // it had.
            if (CurrentAccuracyPair() is { } accuracies)
                Analysis.SetAccuracies(accuracies.Item1, accuracies.Item2);
        }
    }
}
