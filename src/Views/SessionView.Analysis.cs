using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Dallenex.Windows;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Services.Licensing;
using Dallenex.Windows.Views.Inspector;
using Dallenex.Windows.Views.InspectorPanels;
using Dallenex.Windows.Views.MoveList;
using Dallenex.Windows.Localization;

namespace Dallenex.Windows.Views
{
    public partial class SessionView : UserControl
    {
        /// Projection à plat des coups analysés de la ligne principale.
        private IEnumerable<(HalfMove Node, AnalyzedMove Analysis)> AnalyzedMainLine()
        {
            foreach (HalfMove node in _mainline)
            {
                AnalyzedMove? analysis = AnalysisOf(node);
                if (analysis != null) yield return (node, analysis);
            }
        }

        // ---------------------------------------------------
        // Service public : production du PGN enrichi pour l'export.
        // Le Core reste l'autorité du format.
        // ---------------------------------------------------
        /// Le PGN de la partie courante avec ses annotations d'analyse.
        /// Lève InvalidOperationException si aucune partie n'est chargée.
        public Task<string> PgnPourExportAsync()
        {
            if (_game == null)
            {
                throw new InvalidOperationException("Aucune partie à exporter.");
            }
            Dictionary<int, AnalyzedMove> byPly = AnalyzedMainLine()
                .ToDictionary(x => x.Node.Ply, x => x.Analysis);
            CachedAnalysisRecord rec = LibraryService.BuildCacheRecord(
                _game.Moves, byPly, _initialWinPercent, default(Dallenex.Windows.Services.DocumentOrigin), _startFen);
            return CoreClient.ExportAnalysisAsync(_pgn, rec.Entries, _cancel.Token);
        }

        private void PersistAnalysis()
        {
            // Nothing is saved without a game, a cache key or at least one analysed node, so an
            // empty record never overwrites the cache.
            if (_game == null || _cacheKey == null || _analyzedByNode.Count == 0) return;
            var byPly = new Dictionary<int, AnalyzedMove>();
            foreach ((HalfMove node, AnalyzedMove analysis) in AnalyzedMainLine())
                byPly[node.Ply] = analysis;
            var rec = LibraryService.BuildCacheRecord(_game.Moves, byPly, _initialWinPercent, DocumentOrigin, _startFen);
            // The library key and row refresh only follow a successful cache save.
            if (!LibraryService.Cache.Save(_cacheKey, rec, DocumentOrigin)) return;
            // La clé de cache doit atteindre la bibliothèque, pas se borner
            // au cache local.
            if (_host.LibraryGameId is Guid gameId)
                _ = LibraryService.Store.SetAnalysisCacheKeyAsync(gameId, _cacheKey);
            // Rafraîchit la ligne de la bibliothèque, qui signalerait sinon
            // "à analyser" une partie pourtant analysée.
            MainWindow.Instance?.RafraichirLigneAnalysee(_cacheKey);
        }

        private void RefreshInfoPanel(string? eco = null, string? opening = null)
        {
            if (_game == null) return;
            _infoPanel.SetGame(new GameInfo
            {
                White = _game.White == "?" ? "Blancs" : _game.White,
                Black = _game.Black == "?" ? "Noirs" : _game.Black,
                Result = _game.Result,
                Eco = eco,
                Opening = opening,
            });
        }

        // ---------------------------------------------------
        // Actions
        // ---------------------------------------------------
        /// L'entrée d'étude en cours (identifiée par son chemin exact), si
        /// la session pointe vers un fichier de la bibliothèque.
        private StudyEntry? EtudeCourante
        {
            get
            {
                string? chemin = _host.SourcePath;
                // An empty path is treated like no path; matching is exact but ignores case.
                if (chemin == null || chemin.Length <= 0) return null;
                return LibraryService.Studies.Entries
                    .FirstOrDefault(e => string.Equals(e.FilePath, chemin, StringComparison.OrdinalIgnoreCase));
            }
        }

        private async Task Analyze()
        {
            if (_game == null) return;
            // When the batch queue accepts this game as priority, that queue performs the analysis
            // and this view starts nothing of its own.
            if (BatchAnalysisQueue.Shared.Prioritize(_host.LibraryGameId))
            {
                return;
            }
            // The slot is claimed before any UI state changes, so a refusal leaves the toolbar and
            // progress untouched.
            if (!await LicenseManager.Shared.ClaimAnalysisSlotAsync(_cancel.Token))
            {
                ToastCenter.Error($"Limite d'essai atteinte ({10} analyses/jour). " +
                    "Revenez demain ou débloquez Régence.");
                return;
            }
            // Le quota est compté au terme d'une analyse complète, pas au
            // clic, et débité sur le jour choisi au clic — minuit peut passer
            // pendant l'analyse.
            string quotaDay = LicenseManager.Shared.CurrentTrialDayKey;
            bool quotaCompte = false;
            BatchAnalysisQueue.Trace("FENETRE lance SA PROPRE analyse id=" + BatchAnalysisQueue.Court(_host.LibraryGameId) + " (file enCours=" + BatchAnalysisQueue.Court(BatchAnalysisQueue.Shared.CurrentId) + ")");
            _analyzing = true;
            ToolbarVM.AnalyzeLabel = "Analyse…";
            ToolbarVM.IsAnalyzeEnabled = false;
            Analysis.SetProgress(true, 0, 0, _game.Moves.Count);
            RefreshMistakeButtons();

            // Handlers are attached just before the call and every one is removed in finally,
            // keeping subscriptions paired with this single run.
            _client.MoveAnalyzed += OnMoveAnalyzed;
            _client.InitialEval += OnInitialEval;
            _client.Progress += OnProgress;
            _client.Completed += OnCompleted;
            _client.Failed += OnFailed;
            try
            {
                await _client.AnalyzeAsync(_pgn, AnalysisProfile.BatchDepth, cancel: _cancel.Token);
                // The quota is only counted when the client reports a complete pass; a cancelled,
                // failed or partial run never consumes a trial slot.
                quotaCompte = _client.LastAnalysisComplete;
            }
            catch (OperationCanceledException)
            {
                // Fermeture d'onglet/fenêtre : rien à signaler.
            }
            catch (Exception ex)
            {
                Journal.Incident("analyse interrompue", ex);
                Dispatcher.UIThread.Post(() =>
                    ToastCenter.Error(Loc.T("Session.CerveauAnalyseNonDemarre") + ex.Message));
            }
            finally
            {
                // Handlers are detached in finally so that a later analysis on the same client
                // does not fire this session's handlers twice, whether this run ended normally,
                // was cancelled or threw.
                _client.MoveAnalyzed -= OnMoveAnalyzed;
                _client.InitialEval -= OnInitialEval;
                _client.Progress -= OnProgress;
                _client.Completed -= OnCompleted;
                _client.Failed -= OnFailed;
                if (quotaCompte)
                {
                    LicenseManager.Shared.RecordFullAnalysis(quotaDay);
                    string? avis = LicenseManager.Shared.TrialQuotaNoticeAfterAnalysis();
                    if (avis != null)
                        Dispatcher.UIThread.Post(() => ToastCenter.Info(avis));
                }

                // Posted last, so it runs on the UI thread after any Completed or Failed callbacks
                // already queued; _analyzing is then the only signal of whether the pass was
                // closed.
                Dispatcher.UIThread.Post(() =>
                {
                    // Garde d'idempotence : si "Completed" ou "Failed" est
                    // arrivé, la passe est déjà close — ne rien rejouer. Sinon
                    // l'analyse a quitté le moteur sans finir : rendre la main à
                    // l'utilisateur plutôt qu'une progression figée.
                    if (!_analyzing)
                        return;
                    Journal.Ecrire("analyse", "sortie sans verdict du service — interface rendue à l'utilisateur");
                    _analyzing = false;
                    ToolbarVM.AnalyzeLabel = "Analyser";
                    ToolbarVM.IsAnalyzeEnabled = true;
                    Analysis.SetProgress(false, 0, _analyzedByNode.Count, _game?.Moves.Count ?? 0);
                    RefreshMistakeButtons();
                    EngineStatusChanged?.Invoke("Stockfish");
                });
            }
        }

        private void OnInitialEval(double winPercent)
        {
            Dispatcher.UIThread.Post(() =>
            {
                _initialWinPercent = winPercent;
                RefreshEvalGraph();
                // La barre ne reprend l'éval initiale que sur la position
                // de départ.
                if (_currentPly == 0) SetEvalBar(winPercent, EvalBar.EvalText, "éval initiale (arrivée)");
            });
        }

        private void OnMoveAnalyzed(AnalyzedMove move)
        {
            Dispatcher.UIThread.Post(() =>
            {
                HalfMove? node;
                // A non-negative NodeId targets a node anywhere in the tree; otherwise the move is
                // located by ply on the main line. An unknown node drops the result silently.
                if (move.NodeId >= 0) node = _tree.ByNodeId.GetValueOrDefault(move.NodeId);
                else node = MainlineAt(move.Ply);
                if (node == null) return;
                RecordAnalysis(node, move);
                // Only a result for the displayed position forces an immediate board and panel
                // refresh; other positions wait for the batched summary and graph refresh.
                bool currentPositionChanged = node == _currentNode;
                if (currentPositionChanged)
                {
                    // Lecture immédiate du point analysé.
                    RefreshBoard();
                }
                QueueAnalysisUi();
                // Panneau de la position courante.
                if (currentPositionChanged) RefreshCurrentMovePanel();
            });
        }

        private void QueueAnalysisUi()
        {
            // Regroupe les rafraîchissements sur 150 ms.
            if (_analysisUiQueued) return;
            _analysisUiQueued = true;
            DispatcherTimer.RunOnce(() =>
            {
                _analysisUiQueued = false;
                RefreshSummary();
                RefreshEvalGraph();
            }, TimeSpan.FromMilliseconds(150));
        }

        /// <summary>
        /// Puts the live engine's best line on the bar. The engine scores from the side to move;
        /// the bar reads from White, so Black-to-move scores are turned over (a mate in 0 means
        /// the side to move is mated).
        /// </summary>
        private void SetEvalBarFromEngine(EngineLineRaw line)
        {
            bool blackToMove = DocumentOrigin.SideToMoveIsWhite(line.Fen) == false;
            int? cp = line.Cp is { } c ? (blackToMove ? -c : c) : null;
            int? mate = line.Mate is { } m
                ? (m == 0 ? (blackToMove ? 1 : -1) : (blackToMove ? -m : m))
                : null;
            string text = _pv.TryGetValue(1, out var best) ? best.eval : EvalBar.EvalText ?? "";
            SetEvalBar(WhiteWinPercent(cp, mate), text, "moteur");
        }

        /// <summary>White's winning chance (0–100) from a score seen from White: the logistic curve
        /// Lichess uses, a mate counting as a certain result.</summary>
        internal static double WhiteWinPercent(int? cp, int? mate)
        {
            if (mate is { } m) return m > 0 ? 100 : 0;
            double c = Math.Clamp(cp ?? 0, -1000, 1000);
            return 50 + 50 * (2 / (1 + Math.Exp(-0.00368208 * c)) - 1);
        }

        private void SetEvalBar(double winPercent, string evalText, string provenance)
        {
            // La trace rejoue chaque changement visible de la barre.
            if (Math.Abs(EvalBar.WinPercent - winPercent) >= 0.05 || EvalBar.EvalText != evalText)
            {
                string ligne = $"BARRE {winPercent:0.0}% « {evalText ?? "—"} » ← {provenance} (ply {_currentPly}, nœud {_currentNode?.NodeId})";
                LogEvalTrace("  " + ligne);
                TraceBarre(ligne);
            }
            // Seule l'analyse en cours anime la barre ; les autres
            // provenances la posent immédiatement.
            if (provenance == ProvenanceAnalyseEnCours)
            {
                EvalBar.WinPercent = winPercent; // ease-out animé
            }
            else
            {
                EvalBar.SetWinPercentImmediate(winPercent);
            }
            EvalBar.EvalText = evalText;
        }

        /// Journal des changements visibles de la barre, si la variable de
        /// banc DALLENEX_BARRE_LOG désigne un fichier.
        private static void TraceBarre(string ligne)
        {
            string? p = Dallenex.Windows.Services.Banc.Variable("DALLENEX_BARRE_LOG");
            if (p == null || p.Length <= 0)
            {
                return;
            }
            // Logging failures are swallowed so a bad or locked log path never disrupts the bar
            // update.
            try { File.AppendAllText(p, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + ligne + Environment.NewLine); }
            catch { /* banc */ }
        }

        private double? HistoricalWinPercent(int ply)
        {
            // Ply 0 and below map to the initial evaluation, which stays null until the engine
            // sends it.
            if (ply <= 0)
            {
                return _initialWinPercent;
            }

            foreach ((HalfMove node, AnalyzedMove analysis) in AnalyzedMainLine())
            {
                if (node.Ply == ply)
                {
                    return analysis.WinPercent;
                }
            }

            // Null when the ply has no analysed main-line move yet.
            return null;
        }

        /// Série d'éval : (ply, pourcentage de gain côté blanc). Le point 0
        /// est l'éval initiale ; le reste reprend le WinPercent de chaque
        /// coup analysé.
        private void RefreshEvalGraph()
        {
            var pts = new List<(int Ply, double WhitePercent)>();
            // Point 0 is added only once the initial evaluation is known, so the graph can begin
            // at ply 1 during an early analysis.
            if (_initialWinPercent is { } initial) pts.Add((0, initial));
            foreach ((HalfMove node, AnalyzedMove analysis) in AnalyzedMainLine())
                pts.Add((node.Ply, analysis.WinPercent));
            Analysis.SetEvalPoints(pts);
        }

        /// Jauge et barre d'état suivent la progression émise par le
        /// CoreClient.
        private void OnProgress(double v)
        {
            Dispatcher.UIThread.Post(() =>
            {
                BatchAnalysisQueue.Trace("FENETRE recoit prog=" + v.ToString("0.00") + " (sa propre analyse)");
                Analysis.SetProgress(true, v, _analyzedByNode.Count, _game?.Moves.Count ?? 0);
                EngineStatusChanged?.Invoke("Analyse globale · " + ((int)Math.Round(v * 100)).ToString() + " %");
            });
        }

        private void OnCompleted(string eco)
        {
            Dispatcher.UIThread.Post(() =>
            {
                _analyzing = false;
                ToolbarVM.AnalyzeLabel = "Analyser";
                ToolbarVM.IsAnalyzeEnabled = true;
                Analysis.SetProgress(false, 1, _analyzedByNode.Count, _game?.Moves.Count ?? 0);
                if (!string.IsNullOrEmpty(eco))
                    SetEco(eco);
                RefreshMistakeButtons();
                PersistAnalysis();
                // Counts analysed main-line moves only; a pass that skipped moves is reported as
                // partial, for example "Analyse partielle · 38/40 coups".
                int got = AnalyzedMainLine().Count();
                int total = _game?.Moves.Count ?? 0;
                EngineStatusChanged?.Invoke(got == total ? "Analyse terminée" : $"Analyse partielle · {got}/{total} coups");
                if (got < total)
                    ToastCenter.Info($"Analyse partielle · {got}/{total} coups");
            });
        }

        private void OnFailed(string msg)
        {
            Dispatcher.UIThread.Post(() =>
            {
                _analyzing = false;
                ToolbarVM.AnalyzeLabel = "Analyser";
                ToolbarVM.IsAnalyzeEnabled = true;
                Analysis.SetProgress(false, 0, _analyzedByNode.Count, _game?.Moves.Count ?? 0);
                ToastCenter.Error(msg);
                RefreshMistakeButtons();
                EngineStatusChanged?.Invoke("Stockfish");
            });
        }

        private void SetEco(string eco)
        {
            var (code, nom) = CatalogueDOuvertures.SeparerEco(eco);
            ToolbarVM.EcoCode = code;
            ToolbarVM.EcoName = nom;
            RefreshInfoPanel(code, nom);
            MoveList.OpeningName = eco;
        }

        /// Relit l'analyse d'arbre depuis le cache Core. Cache froid = silence ;
        /// cache chaud ré-installe l'analyse d'arbre et les lignes alternatives,
        /// sauf si une analyse d'arbre est déjà là ou en cours.
        private async Task RelireAnalyseDArbreDuCacheAsync()
        {
            if (string.IsNullOrEmpty(_pgn)) return;
            try
            {
                StudyTreeAnalysis analyse = await _client.StudyTreeAsync(
                    _pgn, fromCache: true, cancel: _cancel.Token).ConfigureAwait(false);
                // An empty verdict list is treated as a cold cache and nothing is installed.
                if (analyse.LineVerdicts.Count == 0) return;
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Checked on the UI thread after the await: a tree analysis that arrived or
                    // started meanwhile takes precedence over the cached copy.
                    if (_studyTreeAnalysis != null || _analyzingTree) return;
                    MoveList.StudyAnalysis = analyse;
                    _studyTreeAnalysis = analyse;
                    RefreshAlternativeLines();
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Journal.Ecrire("analyse d'arbre (cache)", ex.Message);
            }
        }

        internal void RefreshAlternativeLines()
        {
            IReadOnlyList<HalfMove> choices = VariationChoices;
            if (choices.Count == 0)
            {
                Analysis.SetAlternativeLines(System.Array.Empty<AnalysisPanel.AltLine>());
                return;
            }

            MoveListPalette palette = MoveListPalette.Fallback;
            var lignes = new List<AnalysisPanel.AltLine>(choices.Count);
            for (int i = 0; i < choices.Count; i++)
            {
                HalfMove first = choices[i];
                var moves = new List<string>();
                HalfMove? walk = first;
                int guard = 0;
                // At most 10 moves are listed per line; the guard also bounds the walk if Next
                // were ever to loop.
                while (walk != null && guard++ < 10)
                {
                    moves.Add(walk.SanText);
                    walk = walk.Next;
                }

                // A non-null walk after the cap means the line carries on past the 10 moves shown.
                bool truncated = walk != null; // still had more beyond the cap
                string? eval = null;
                Color tone = Colors.Gray;
                HalfMove leaf = first;
                // The verdict is looked up on the leaf of the whole line, not just the last move
                // displayed, so a truncated line still gets its final evaluation.
                while (leaf.Next is { } leafNext)
                    leaf = leafNext;
                StudyLineVerdict? verdict = _studyTreeAnalysis?.Line(leaf.NodeId);
                if (verdict != null)
                {
                    // Mate is shown as #n or −#n. Centipawns are divided by 100 with one decimal
                    // in invariant culture, e.g. Cp −150 gives "−1.5". A missing Cp counts as 0
                    // and shows "+0.0".
                    eval = verdict.Mate is { } m
                        ? (m >= 0 ? "#" + m : "−#" + (-m))
                        // 0.0 s'affiche « +0.0 ».
                        : ((verdict.Cp ?? 0) >= 0 ? "+" : "−")
                            + Math.Abs((verdict.Cp ?? 0) / 100).ToString("0.0", CultureInfo.InvariantCulture);
                    // Any outcome other than the four named ones, including null, takes the red
                    // tone.
                    tone = verdict.Outcome switch
                    {
                        "winning" or "better" => Color.Parse("#4ade80"),
                        "equal" => Color.Parse("#9ca3af"),
                        // "Moins forte" : perceptible, pas massacrant.
                        "worse" => Color.Parse("#fbbf24"),
                        _ => Color.Parse("#f87171"),
                    };
                }

                lignes.Add(new AnalysisPanel.AltLine(i, first.Name, moves, truncated, eval, tone, palette.OptionTint(i)));
            }

            Analysis.SetAlternativeLines(lignes);
        }

        private void RefreshCurrentMovePanel()
        {
            Analysis.GameIsAnalyzed = HasAnyAnalysis;
            Analysis.CurrentSanWithoutVerdict =
                _currentNode?.San is { Length: > 0 } san ? Notation.Styled(san) : null;
            if (DisplayClassificationKeyOf(_currentNode) is { } key)
            {
                double? accuracy = TryCurrentAnalysis(out AnalyzedMove? a) ? a.Accuracy : null;
                Analysis.SetCurrentMove(key, null, null, accuracy);
            }
            else
                Analysis.SetCurrentMove(null, null, null, null);
            UpdateGhostUi();
        }

        private static bool IsFaulty(string? c) =>
            c is "inaccuracy" or "mistake" or "missed" or "blunder";

        /// "Revoir" est disponible pour toute position courante dont le coup
        /// fautif a un meilleur coup connu.
        private bool ReviewAvailable =>
            TryCurrentAnalysis(out AnalyzedMove? a) && IsFaulty(a.Classification) && !string.IsNullOrEmpty(a.Best);

        /// <summary>
        /// Row 0 is the review line whenever review is available, which is what GhostStep relies on
        /// when it opens review at index 0.
        /// </summary>
        private bool ReviewSelected => _ghostActive && ReviewAvailable && _ghostLineIndex == 0;
        private int GhostLineCount => GhostTabLines().Count;

        private IReadOnlyList<string>? GhostSelectedMoves()
        {
            List<GhostTabLine> tabs = GhostTabLines();
            // An index out of range, including -1 for no selection, or an empty line both give
            // null so callers treat it as nothing to step through.
            if (_ghostLineIndex < 0 || _ghostLineIndex >= tabs.Count) return null;
            IReadOnlyList<string> moves = tabs[_ghostLineIndex].Moves;
            return moves.Count > 0 ? moves : null;
        }

        private void EngageGhost()
        {
            if (_ghostActive) return;
            _ghostActive = true;
        }

        /// Bascule la projection de la ligne fantôme : la replie si elle est
        /// déployée, sinon la déploie depuis le début de la zone suivie.
        private void ToggleGhostProjection()
        {
            // A projection already deployed (step 0 or further) is folded back to -1; any other
            // state deploys it from step 0.
            if (_ghostActive && _ghostStepIndex >= 0)
            {
                _ghostStepIndex = -1;
            }
            else
            {
                _ghostActive = true;
                if (_ghostLineIndex < 0)
                {
                    int debut = GhostZoneRules.ZoneStartIndex(GhostTabLines(), _ghostZone, GhostZoneKey, DocumentEstEtude);
                    // No line in the followed zone: the ghost stays engaged with no line selected
                    // and no evaluation is requested.
                    if (debut < 0)
                    {
                        UpdateGhostUi();
                        return;
                    }
                    _ghostLineIndex = debut;
                }
                _ghostStepIndex = 0;
            }
            RequestEvaluation();
            UpdateGhostUi();
        }

        /// Avance ou recule dans la ligne fantôme choisie ; un enfant désigné
        /// de la position courante sélectionne d'abord sa ligne.
        private bool GhostStep(int direction)
        {
            HalfMove? first = _designated;
            // A designated child of the current position takes precedence: its line is selected
            // first and the step is reset so stepping starts from the beginning.
            if (first != null && first.Parent == _currentNode)
            {
                int variationIndex = IndexOfNode(VariationChoices, first);
                if (variationIndex >= 0)
                {
                    EngageGhost();
                    int row = UnifiedIndexForTreeChoiceRank(variationIndex);
                    if (row >= 0 && row != _ghostLineIndex)
                    {
                        _ghostLineIndex = row;
                        _ghostStepIndex = -1;
                    }
                }
            }

            // Stepping forward while inactive on a faulty move opens review at its first move
            // instead of advancing any other line.
            if (!_ghostActive && direction > 0 && ReviewAvailable)
            {
                _ghostActive = true;
                _ghostLineIndex = 0;
                _ghostStepIndex = 0;
                RequestEvaluation();
                UpdateGhostUi();
                return true;
            }

            IReadOnlyList<string>? moves = GhostSelectedMoves();
            if (moves == null || moves.Count <= 0)
            {
                return false;
            }

            EngageGhost();
            // The step is clamped between -1 (folded) and the last move index, so repeated presses
            // stop at either end.
            _ghostStepIndex = Math.Max(-1, Math.Min(moves.Count - 1, _ghostStepIndex + direction));
            UpdateGhostUi();
            return true;
        }

        /// TAB = ligne fantôme suivante, en boucle.
        private bool GhostCycle(int direction)
        {
            int total = GhostLineCount;
            if (total == 0)
            {
                // With no lines the key is reported as handled only when the ghost is already
                // active.
                return _ghostActive;
            }

            EngageGhost();
            // Double modulo keeps the index in range when direction is negative: with total 4,
            // index 0 and direction -1, (-1 % 4 + 4) % 4 = 3, so the cycle wraps to the last line
            // instead of going to -1.
            _ghostLineIndex = ((_ghostLineIndex + direction) % total + total) % total;
            _ghostStepIndex = -1;
            SyncDesignationWithGhostLine();
            RequestEvaluation();
            UpdateGhostUi();
            return true;
        }

        /// Zone fantôme courante. Hors traversée automatique d'une zone
        /// absente, chaque écriture devient aussi la zone préférée.
        private string? _ghostZone
        {
            get => _ghostZoneStockee;
            set
            {
                _ghostZoneStockee = value;
                if (!_traverseeDeZoneAbsente)
                    _ghostPreferredZone = value;
            }
        }

        /// Vrai quand le document est une étude.
        private bool DocumentEstEtude => ToolbarVM.IsStudy;

        /// La zone que la flèche suit, selon la zone courante et la nature
        /// du document.
        private string? ZoneSuivie => GhostZoneRules.ZoneSuivie(_ghostZone, DocumentEstEtude);

        /// Clé de zone d'une ligne fantôme : revue, arbre, moteur, sinon la
        /// zone ou le badge de sa source.
        internal static string GhostZoneKey(GhostTabLine l)
        {
            if (l.IsReview) return "review";
            if (l.IsTree) return "tree";
            if (l.IsEngine) return "engine";
            // Lines with neither a zone nor a badge all share the key "src:unique".
            return l.ZoneKey ?? "src:" + (l.Badge ?? "unique");
        }

        private bool GhostCycleZone(int direction)
        {
            List<GhostTabLine> vues = GhostTabLines();
            if (vues.Count == 0) return _ghostActive;

            // Each zone keeps the index of its first line in displayed order; zones are then
            // sorted by display rank, not by first appearance.
            var zones = new List<(string Key, int First)>();
            var vuesDejaVues = new HashSet<string>();
            for (int k = 0; k < vues.Count; k++)
            {
                string cle = GhostZoneKey(vues[k]);
                if (vuesDejaVues.Add(cle))
                    zones.Add((cle, k));
            }
            zones = zones.OrderBy(z => GhostZoneRules.ZoneDisplayRank(z.Key)).ToList();

            EngageGhost();
            string? actuelle = _ghostLineIndex >= 0 && _ghostLineIndex < vues.Count ? GhostZoneKey(vues[_ghostLineIndex]) : null;
            List<string> cles = zones.Select(z => z.Key).ToList();
            int suivant = GhostZoneRules.NextZoneSlot(cles, _ghostZone, actuelle, direction, DocumentEstEtude);
            // A negative slot means there is no zone to move to; the state is left as it is.
            if (suivant < 0)
                return _ghostActive;

            // Une préférence mémorisée absente des zones visibles n'est pas
            // écrasée par cette traversée automatique.
            string? preferee = _ghostZone;
            // The flag is raised only around the write to _ghostZone, so the setter leaves
            // _ghostPreferredZone alone while a preference missing from the visible zones is
            // stepped over; it is cleared right after so later writes update the preference again.
            _traverseeDeZoneAbsente = preferee != null && !cles.Contains(preferee);
            _ghostZone = zones[suivant].Key;
            _traverseeDeZoneAbsente = false;
            _ghostLineIndex = zones[suivant].First; _ghostStepIndex = -1;
            SyncDesignationWithGhostLine();
            RequestEvaluation();
            UpdateGhostUi();
            return true;
        }

        private bool GhostCycleLineInZone(int direction)
        {
            GhostRestoreZone();
            List<GhostTabLine> vues = GhostTabLines();
            // Nothing to cycle without a valid selected line; a zone holding one line or none also
            // returns false.
            if (_ghostLineIndex < 0 || _ghostLineIndex >= vues.Count) return false;
            string zone = GhostZoneKey(vues[_ghostLineIndex]);

            // Les lignes d'une même zone, dans leur ordre affiché.
            var vuesDeLaZone = new List<int>();
            for (int k = 0; k < vues.Count; k++)
                if (GhostZoneKey(vues[k]) == zone)
                    vuesDeLaZone.Add(k);
            if (vuesDeLaZone.Count <= 1)
                return false;
            int position = vuesDeLaZone.IndexOf(_ghostLineIndex);
            if (position < 0)
                return false;
            // Same double-modulo wrap as the TAB cycle, but over positions inside the zone: with 3
            // lines in the zone, position 0 and direction -1 give (−1 % 3 + 3) % 3 = 2.
            int cible = ((position + direction) % vuesDeLaZone.Count + vuesDeLaZone.Count) % vuesDeLaZone.Count;
            _ghostZone = zone; _ghostLineIndex = vuesDeLaZone[cible]; _ghostStepIndex = -1;
            SyncDesignationWithGhostLine();
            RequestEvaluation();
            UpdateGhostUi();
            return true;
        }

        /// Retour à la zone suivie ou préférée : resynchronise la ligne
        /// fantôme sur cette zone.
        internal void GhostRestoreZone()
        {
            // Nothing to restore unless the ghost is active and there is a followed zone or a
            // preferred zone.
            if (!_ghostActive || ZoneSuivie == null && _ghostPreferredZone == null) return;
            List<GhostTabLine> vues = GhostTabLines();
            if (vues.Count == 0) return;

            // La zone préférée redevient présente : la reprendre sans
            // réécrire la préférence.
            if (GhostZoneRules.ZonePreféréeReprendLaMain(vues.Select(GhostZoneKey).Distinct().ToList(), _ghostPreferredZone, _ghostZone))
            {
                // Setting the flag around this write restores the preferred zone without the
                // setter rewriting the preference it is restoring from.
                _traverseeDeZoneAbsente = true;
                _ghostZone = _ghostPreferredZone;
                _traverseeDeZoneAbsente = false;
            }
            int restaured = GhostZoneRules.RestoredZoneIndex(vues, ZoneSuivie, _ghostLineIndex, GhostZoneKey);
            // Keeping the same index preserves the current step; the step is reset only when the
            // line actually changes.
            if (restaured == _ghostLineIndex) return;
            _ghostLineIndex = restaured;
            _ghostStepIndex = -1;
        }
    }
}
