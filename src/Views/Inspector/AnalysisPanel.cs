using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Dallenex.Windows.Localization;
using Dallenex.Windows.ViewModels;
using Dallenex.Windows.Services;
using Dallenex.Windows.Views.InspectorPanels;
using Dallenex.Windows.Views.MoveList;

namespace Dallenex.Windows.Views.Inspector
{
    public partial class AnalysisPanel : UserControl
    {
        /// <summary>Label court français d'une classification (table unique, localisable côté clé).</summary>
        public static string LabelFor(string key)
        {
            var c = MoveClassificationInfo.Parse(key);
            return c.HasValue ? MoveClassificationInfo.Label(c.Value) : key;
        }

        private static string SymbolFor(string key)
        {
            var c = MoveClassificationInfo.Parse(key);
            return c.HasValue ? MoveClassificationInfo.Symbol(c.Value) : "";
        }

        private static string GlyphFor(string key)
        {
            var c = MoveClassificationInfo.Parse(key);
            return c.HasValue ? MoveClassificationInfo.Glyph(c.Value) : "";
        }

        private readonly ObservableCollection<EngineLineRow> _lines = new();
        private readonly ObservableCollection<ClassificationRow> _summary = new();
        private IReadOnlyDictionary<string, (int white, int black)> _counts = new Dictionary<string, (int, int)>();
        private bool _linesTabActive = true;
        private bool _hasAccuracies;
        public bool GameIsAnalyzed { get; set; } = true;

        private IReadOnlyList<AltLine> _altLines = Array.Empty<AltLine>();
        private readonly ObservableCollection<AltLineRowVm> _altRowVms = new();

        public AnalysisProgressViewModel ProgressState { get; } = new AnalysisProgressViewModel();
        public VerdictBannerViewModel Verdict { get; } = new VerdictBannerViewModel();

        private readonly ObservableCollection<TimeProfileRow> _timeRows = new();

        private bool _infoTabActive;

        // État de la barre de verdict (conservé pour reconstruire sa VM quand la locale change
        // les libellés « Coup non évalué » / « Précision ») — ce panneau n'est pas DynamicResource,
        // ses libellés viennent de Loc.T au moment construit.
        private string _curKey, _curLabel, _curEval;
        private double? _curAccuracy;
        private string _linesSignature;
        private IReadOnlyList<(int Rank, string Eval, IReadOnlyList<string> Moves)>? _rawLines;
        private int _previewSequence;
        private static Action<object> _staticCallback;

        public event Action<int, IReadOnlyList<string>> LineActivated;
        public event Action<string, bool> CountActivated;

        public AnalysisPanel()
        {
            InitializeComponent();
            // Ressources des gabarits du markup : jetons de coup (survol → aperçu) et teintes des rangées.
            Resources["GabaritJeton"] = CreatePvMoveTemplate();
            Resources["TeinteAccent"] = CreateAccentTintBrush();
            Resources["TeinteSubtile"] = CreateSubtleTintBrush();
            LinesItems.ItemsSource = _lines;
            SummaryItems.ItemsPanel = new FuncTemplate<Panel?>(BuildCountRowsPanel);
            SummaryItems.ItemTemplate = new FuncDataTemplate<ClassificationRow>((_, _) => BuildCountRow());
            SummaryItems.ItemsSource = _summary;
            TimeProfileItems.ItemTemplate = new FuncDataTemplate<TimeProfileRow>((_, _) => BuildTimeRow());
            TimeProfileItems.ItemsSource = _timeRows;
            EvalGraph.PlySelected += ply => EvalPlySelected?.Invoke(ply);
            UpdateEvalVisibility();
            // Le contenu est diffusé depuis la ViewModel → reconstruit à l'affichage (idempotent ici
            // puisque la ViewModel rejoue déjà l'état à l'abonnement).
            AttachedToLogicalTree += (_, _) => { ApplyTab(); RebuildSummary(); SetCurrentMove(_curKey, _curLabel, _curEval, _curAccuracy); };
        }

        void OnNotationChanged(object sender, EventArgs e) { if (_rawLines != null) RebuildLines(); }

        protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            Notation.Changed += OnNotationChanged;
            EchelleDeTexte.Changed += OnTextScaleChanged;
            // Notation or text scale may have changed while the panel was detached and
            // unsubscribed, so the rows are rebuilt from the raw lines on reattach.
            if (_rawLines != null) RebuildLines();
        }
        protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            Notation.Changed -= OnNotationChanged;
            EchelleDeTexte.Changed -= OnTextScaleChanged;
        }
        void OnTextScaleChanged(object sender, EventArgs e)
        {
            // Clearing the signature makes the next SetLines call rebuild even with identical
            // lines, because every token carries a font size read when it was created.
            _linesSignature = null;     // force un nouveau jeu de jetons (taille de police baked)
            if (_rawLines != null) RebuildLines();
        }

        public event Action<int> EvalPlySelected;

        public void SetEvalPoints(IReadOnlyList<(int Ply, double Eval)> points)
        {
            EvalGraph.SetPoints(points);
            // Affiché dès qu'il y a ≥ 2 points.
            EvalGraphSection.IsVisible = points.Count >= 2;
        }

        public void SetEvalCurrentPly(int? ply) => EvalGraph.CurrentPly = ply;

        public void SetLines(IReadOnlyList<(int Rank, string Eval, IReadOnlyList<string> Moves)> lines)
        {
            var sig = new System.Text.StringBuilder(128);
            foreach (var l in lines)
            {
                sig.Append(l.Rank).Append('|').Append(l.Eval).Append('|');
                foreach (var m in l.Moves) sig.Append(m).Append(' ');
                sig.Append('\n');
            }
            var s = sig.ToString();
            _rawLines = lines;                      // brut conservé → translittération instantanée
            // The raw lines are stored before the signature check, so a later notation or
            // text-scale change can rebuild from them even when this update is skipped as
            // unchanged.
            if (s == _linesSignature) return;       // inchangé → aucune interruption en cours
            _linesSignature = s;
            RebuildLines();
        }

        // Indice de la ligne / du coup actuellement en aperçu fantôme (null = aucun).
        int? _ghostLineIdx, _ghostStepIdx;

        /// <summary>Applique le surlignage à la rangée et jeton visés.</summary>
        public void SetActiveGhost(int? lineIndex, int? stepIndex)
        {
            // Ignoring a repeated line and step pair skips a full rebuild of the rows during
            // pointer moves that stay on the same token.
            if (_ghostLineIdx == lineIndex && _ghostStepIdx == stepIndex) return;
            _ghostLineIdx = lineIndex; _ghostStepIdx = stepIndex;
            // Without raw lines there is nothing to repaint; the stored indices are applied on the
            // next SetLines.
            if (_rawLines != null) RebuildLines();
        }

        /// <summary>État du surlignage d'aperçu, tel qu'il sera appliqué aux rangées à la
        /// prochaine reconstruction — pour les tests (panneau produit, sans fenêtre).</summary>
        internal (int? Line, int? Step, bool HasLines) SurlignageApercu
            => (_ghostLineIdx, _ghostStepIdx, _rawLines != null);

        /// <summary>Nombre de rangées actuellement affichées — pour les tests.</summary>
        public int EngineLineCount => _lines.Count;

        int? _hoveredLineIdx;

        /// <summary>Ligne survolée dans le panneau (miroir du survol sur l'échiquier) → menu.</summary>
        public void SetHoveredLine(int? index)
        {
            if (_hoveredLineIdx == index) return;
            _hoveredLineIdx = index;
            // Only the flag is flipped on existing rows, with no rebuild, because hovering changes
            // neither the moves nor the tokens.
            foreach (var r in _lines) r.IsHovered = r.Index == index;
        }

        // Résout une ressource du thème ; `fallback` n'est qu'un filet.
        IBrush Res(string key, string fallback)
        {
            // The theme variant is passed so the brush follows the active light or dark theme. The
            // literal color is used only when the key does not resolve to a brush.
            if (this.TryFindResource(key, ActualThemeVariant, out var o) && o is IBrush b) return b;
            return new SolidColorBrush(Color.Parse(fallback));
        }

        /// <summary>
        /// Rows are reused by position, so each field is reassigned on every pass, including
        /// IsHovered and IsGhostLine, which would otherwise keep the state of whatever line last
        /// held that slot.
        /// </summary>
        void RebuildLines()
        {
            // Reconcilie les rangées EXISTANTES en place (plutôt que de tout détruire et reconstruire
            // chaque rangée et ses coups à chaque mise à jour du moteur).
            var lines = _rawLines!;
            // At most five engine lines are shown; rows past the fifth are removed and extra
            // source lines are ignored.
            int want = Math.Min(lines.Count, 5);

            while (_lines.Count > want) _lines.RemoveAt(_lines.Count - 1);
            while (_lines.Count < want) _lines.Add(new EngineLineRow());

            for (int i = 0; i < want; i++)
            {
                var src = lines[i];
                var existing = _lines[i];
                bool isGhost = _ghostLineIdx == i;
                existing.Rank        = src.Rank.ToString(CultureInfo.InvariantCulture);
                existing.Eval        = src.Eval;
                existing.RawMoves    = src.Moves;
                existing.IsFirst     = i == 0;
                existing.IsGhostLine = isGhost;
                existing.Index       = i;
                existing.IsHovered   = _hoveredLineIdx == i;
                ReconcilierJetons(existing, src.Moves, isGhost);
            }
            LinesEmpty.IsVisible = _lines.Count == 0;
        }

        // Reconcilie les jetons d'une rangée en place (troncature en queue + mise à jour qui saute
        // les jetons déjà corrects) → plus de destruction de chaque jeton à chaque recalcul.
        void ReconcilierJetons(EngineLineRow rangee, IReadOnlyList<string> coups, bool isGhost)
        {
            var tokens = rangee.Moves;
            double moveFontSize = EchelleDeTexte.Taille("FontSizeSectionTitle", 12);
            while (tokens.Count > coups.Count) tokens.RemoveAt(tokens.Count - 1);
            for (int j = 0; j < coups.Count; j++)
            {
                var nouveau = new PvMove
                {
                    Text = Notation.Styled(coups[j]),
                    FontSize = moveFontSize,
                    LineMoves = coups,
                    MoveIndex = j,
                    IsStep = isGhost && _ghostStepIdx == j
                };
                if (j < tokens.Count)
                {
                    // A token is replaced only when MemeJeton reports a difference, which keeps
                    // unchanged token objects in the collection and avoids churn in the bound
                    // items.
                    if (!tokens[j].MemeJeton(nouveau)) tokens[j] = nouveau;   // inchangé → on garde l'existant
                }
                else tokens.Add(nouveau);
            }
        }

        public void SetLinesLabel(string label)
        {
            LinesSourceLabel.Text = label ?? "";
            LinesSourceLabel.IsVisible = !string.IsNullOrEmpty(label);
        }

        public void SetSummary(IReadOnlyDictionary<string, (int white, int black)> counts)
        {
            _counts = counts;
            RebuildSummary();
        }

        public void SetAccuracies(double white, double black)
        {
            WhiteAccuracyValue.Text = Percent(white);
            WhiteAccuracyValue.Foreground = AccuracyBrush(white);
            BlackAccuracyValue.Text = Percent(black);
            BlackAccuracyValue.Foreground = AccuracyBrush(black);
            // Accuracies count as present only when at least one side is above zero, and
            // UpdateEvalVisibility uses that flag.
            _hasAccuracies = white > 0 || black > 0;
            UpdateEvalVisibility();
        }

        /// <summary>Bascule les flèches du moteur : l'indicateur passe en accent quand elles sont affichées.</summary>
        public void SetEngineArrowsOn(bool on)
            => EngineArrowsGlyph.Foreground = this.TryFindResource(on ? "Accent" : "TextMuted", out var a) && a is IBrush b
                ? b
                : (on ? Brushes.DodgerBlue : Brushes.Gray);

        public event Action EngineArrowsToggled;
        void OnEngineArrowsToggle(object sender, Avalonia.Interactivity.RoutedEventArgs e) => EngineArrowsToggled?.Invoke();
        public event Action AltArrowsToggled;
        void OnAltArrowsToggle(object sender, Avalonia.Interactivity.RoutedEventArgs e) => AltArrowsToggled?.Invoke();

        /// <summary>Bascule les flèches des suites alternatives (idem : accent quand affichées).</summary>
        public void SetAltArrowsOn(bool on)
            => AltArrowsGlyph.Foreground = on ? Res("Accent", "#4a9eff") : Res("TextMuted", "#888899");

        /// <summary>Index de suite actuellement en aperçu (<c>null</c> = aucune).</summary>
        int? _activeAltLine;

        // Pas de suite visualisé (null = aucun) — seul le jeton de ce pas se teinte.
        int? _activeAltStep;

        /// <summary>Index de la suite activée par un clic.</summary>
        public event Action<int> AltLineActivated;

        /// <summary>Survol d'une suite (<c>null</c> = sorti).</summary>
        public event Action<int?> AltLineHovered;

        /// <summary>Met la ligne en aperçu en évidence (null = aucune) : sa rangée et le jeton
        /// du pas (<paramref name="step"/>) se teintent.</summary>
        public void SetActiveAltLine(int? index, int? step = null)
        {
            if (_activeAltLine == index && _activeAltStep == step) return;
            _activeAltLine = index;
            _activeAltStep = step;
            PaintActiveAltLine();
        }

        void PaintActiveAltLine()
        {
            foreach (var vm in _altRowVms)
            {
                bool actif = _activeAltLine == vm.Index;
                vm.IsActive = actif;
                // The row is matched by its Index value and not by position, so this stays correct
                // when the indices in the alternative lines are not consecutive.
                var ligne = _altLines.FirstOrDefault(l => l.Index == vm.Index);
                // Only the active line passes the step through; every other line is rebuilt with
                // no highlighted step, which clears a tint left by a previous line.
                if (ligne != null) vm.Moves = JetonsDeSuite(ligne, actif ? _activeAltStep : null);
            }
        }

        /// <summary>Jetons d'une ligne alternative. <paramref name="pas"/> = index du pas
        /// visualisé (null = aucun). Une ligne tronquée reçoit un jeton « … » final.</summary>
        List<PvMove> JetonsDeSuite(AltLine ligne, int? pas)
        {
            var jetons = new List<PvMove>(ligne.Moves.Count + 1);
            for (int i = 0; i < ligne.Moves.Count; i++)
                jetons.Add(new PvMove
                {
                    Text = Notation.Styled(ligne.Moves[i]),
                    FontSize = EchelleDeTexte.Taille("FontSizeSectionTitle", 12),
                    MoveIndex = i,
                    IsStep = pas == i
                });
            // The trailing ellipsis token uses MoveIndex -1, so it never matches a step index and
            // never takes the step tint.
            if (ligne.Truncated)
                jetons.Add(new PvMove { Text = "…", FontSize = EchelleDeTexte.Taille("FontSizeSectionTitle", 12), MoveIndex = -1 });
            return jetons;
        }

        public void SetAlternativeLines(IReadOnlyList<AltLine> lines)
        {
            _altLines = lines;            // conservé brut (jetons des rangées rebuildées au dépliage)
            // Rows are cleared before any early return, so an empty list or a collapsed section
            // never leaves stale rows from the previous set.
            _altRowVms.Clear();

            bool visible = GhostZoneRules.SuitesSectionVisible(lines.Count);
            AltLinesSection.IsVisible = visible;
            // The section visibility is set before this return, so GhostZoneRules decides whether
            // an empty list still shows the section header.
            if (lines.Count == 0) return;

            AltCount.Text = string.Format(Loc.T("Inspecteur.NSuites"), lines.Count);
            bool collapsed = AppSettings.Current.AltLinesCollapsed;
            AltChevron.Text = collapsed ? "▸" : "▾";
            AltRows.IsVisible = !collapsed;
            // When GhostZoneRules says rows are not built, for example while folded, only the
            // header and count are updated and the rows are created at unfold time from _altLines.
            if (!GhostZoneRules.SuitesRowsBuilt(lines.Count, collapsed)) return;

            foreach (var l in lines)
            {
                _altRowVms.Add(new AltLineRowVm
                {
                    Index = l.Index,
                    Truncated = l.Truncated,
                    Name = l.Name,
                    Tint = new ImmutableSolidColorBrush(l.Tint, 1.0),
                    Score = l.Score,
                    ScoreBackground = new ImmutableSolidColorBrush(l.ScoreColor, 0.16),
                    ScoreForeground = new ImmutableSolidColorBrush(l.ScoreColor, 1.0),
                    Moves = JetonsDeSuite(l, _activeAltLine == l.Index ? _activeAltStep : null)
                });
            }
            AltRows.ItemsSource = _altRowVms;
            // Repainting here applies the current active line and step to the rows just built.
            PaintActiveAltLine();
        }

        void OnAltRowPressed(object sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            if ((sender as Avalonia.Controls.Control)?.DataContext is not AltLineRowVm vm) return;
            if (!e.GetCurrentPoint(sender as Avalonia.Controls.Control).Properties.IsLeftButtonPressed) return;
            AltLineActivated?.Invoke(vm.Index);
            e.Handled = true;
        }

        void OnAltRowEntered(object sender, Avalonia.Input.PointerEventArgs e)
        { if ((sender as Avalonia.Controls.Control)?.DataContext is AltLineRowVm vm) AltLineHovered?.Invoke(vm.Index); }

        void OnAltRowExited(object sender, Avalonia.Input.PointerEventArgs e) => AltLineHovered?.Invoke(null);

        void OnAltLinesCollapse(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            var s = AppSettings.Current;
            // Only the setting is flipped here; the owner handles the event and is expected to
            // call SetAlternativeLines again, which redraws the chevron and rows from the new
            // value.
            s.AltLinesCollapsed = !s.AltLinesCollapsed;
            AltLinesCollapseToggled?.Invoke();
        }

        public event Action AltLinesCollapseToggled;

        /// <summary>Coup courant SANS verdict (notation standard), injecté par la ViewModel.</summary>
        public string CurrentSanWithoutVerdict { get; set; }

        /// <summary>Coup courant. <paramref name="classification"/> vide = aucun qualificatif évalué
        /// → « Aucun coup sélectionné » / « Coup non évalué » / « Partie non analysée ».</summary>
        public void SetCurrentMove(string classification, string label = null, string evalText = null, double? accuracy = null)
        {
            // The arguments are stored even in the empty case, so attaching to the logical tree
            // can replay the banner with freshly localized labels.
            _curKey = classification; _curLabel = label; _curEval = evalText; _curAccuracy = accuracy;
            if (string.IsNullOrEmpty(classification))
            {
                Verdict.HasVerdict = false;
                Verdict.BareSan = CurrentSanWithoutVerdict ?? "";
                // A game that has not been analyzed takes priority; otherwise an empty current
                // move means nothing is selected, and a present move means it has no verdict.
                Verdict.BareLabel = !GameIsAnalyzed
                    ? Loc.T("Inspecteur.PartieNonAnalysee")
                    : (string.IsNullOrEmpty(CurrentSanWithoutVerdict) ? Loc.T("Inspecteur.AucunCoupSelectionne") : Loc.T("Inspecteur.CoupNonEvalue"));
                return;
            }
            var symb = SymbolFor(classification);
            Verdict.Tint = ClassBrush(classification);
            // A classification with no symbol falls back to a check mark, so the glyph slot is
            // never empty.
            Verdict.Glyph = string.IsNullOrEmpty(symb) ? "✓" : symb;
            Verdict.Label = !string.IsNullOrEmpty(label) ? label : LabelFor(classification);
            Verdict.Accuracy = accuracy is double a ? Loc.T("Inspecteur.Precision2") + Percent(a) : null;
            Verdict.Trailing = evalText;
            Verdict.HasVerdict = true;
        }

        /// <summary>Hauteur plancher du panneau : ses 5 premières rangées + marges.</summary>
        internal double HauteurMinimale
            => Content is Grid g ? g.RowDefinitions.Take(5).Sum(r => r.ActualHeight) + 40 : 120;

        /// <summary>Affiche / met à jour la barre de progression d'analyse : état principal (gauche),
        /// compteur (droite) et valeur. Sans analyse, elle s'efface une fois l'analyse partielle terminée.</summary>
        public void SetProgress(bool analyzing, double progress, int done, int total)
        {
            ProgressState.IsAnalyzing = analyzing;
            // With no analysis running, the bar stays visible only while the analysis is partial.
            // For example, 0 of 40 or 40 of 40 hides it, while 12 of 40 shows it.
            ProgressState.IsVisible = analyzing || (done > 0 && done < total);
            // Progress is clamped to the range from 0 to 1, so out-of-range values from the caller
            // cannot overflow the bar.
            ProgressState.Value = Math.Clamp(progress, 0, 1);
            ProgressState.Label = !analyzing && done < total
                ? $"Analyse partielle · {done}/{total} coups"
                : string.Format(CultureInfo.InvariantCulture, Loc.T("Inspecteur.AnalyseGlobale"), done, Math.Max(total, 1));
        }

        void OnLinesTabPressed(object sender, Avalonia.Input.PointerPressedEventArgs e) { _linesTabActive = true; _infoTabActive = false; ApplyTab(); }
        void OnEvalTabPressed(object sender, Avalonia.Input.PointerPressedEventArgs e) { _linesTabActive = false; _infoTabActive = false; ApplyTab(); }
        /// <summary>
        /// The Lines flag is left as it is, so leaving the Info tab brings back whichever of Lines
        /// or Eval was last selected.
        /// </summary>
        void OnInfoTabPressed(object sender, Avalonia.Input.PointerPressedEventArgs e) { _infoTabActive = true; ApplyTab(); }

        /// <summary>Hôte du contenu de l'onglet d'information.</summary>
        public ContentControl InfoTabHost => InfoHost;

        public event Action<int> TimeRowClicked;

        public void SetTimeProfile(IReadOnlyList<TimeProfileRow> rows)
        {
            _timeRows.Clear();
            foreach (var r in rows) _timeRows.Add(r);
            TimeProfileSection.IsVisible = rows.Count > 0;
        }
    }
}
