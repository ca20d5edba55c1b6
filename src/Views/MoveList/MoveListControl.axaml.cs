using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;

namespace Dallenex.Windows.Views.MoveList
{

    /// <summary>
    /// Affichage de la liste des coups : colonnes numéro / blanc / noir, variantes imbriquées et
    /// jetons cliquables. Chaque coup est peint avec la palette du thème courant — voir
    /// <see cref="MoveListPalette"/>. Le contrôle est entièrement piloté du code-behind, sans
    /// ViewModel.
    /// </summary>
    public partial class MoveListControl : UserControl
    {
        readonly ObservableCollection<MoveListRow> _rows = [];

        readonly Dictionary<int, HalfMove> _mainlineByPly = [];
        readonly List<HalfMove> _displayedMoves = [];

        // Résolu à chaque construction.
        IReadOnlyDictionary<HalfMove, MoveListRow> _rowByMove = new Dictionary<HalfMove, MoveListRow>();

        HalfMove? _head;
        HalfMove? _current;
        HalfMove? _highlighted;
        VariationDisplayMode _variationMode;
        bool _hideClassificationBadges;
        bool _showEvals;
        string? _openingName;

        // Tête de repli, utilisée quand aucune partie n'est chargée.
        HalfMove? _ephemeralHead;

        // Analyse de l'étude chargée, transmise au modèle des rangées. Null si aucune étude.
        StudyTreeAnalysis? _studyAnalysis;

        // Palette résolue d'après le thème courant, réappliquée à chaque changement de thème.
        MoveListPalette _palette = MoveListPalette.Fallback;

        CommentDisplayMode _commentMode = CommentDisplayMode.Compact;

        // Rangées du nouveau modèle appariées à la rangée vivante qui les remplace, pendant une
        // reconstruction. Vide en dehors d'une reconstruction.
        readonly Dictionary<MoveListRow, MoveListRow> _substitutions = [];
        public MoveListControl()
        {
            InitializeComponent();
            Rows.ItemsSource = _rows;

            ActualThemeVariantChanged += (_, _) => ApplyPalette();
            // The palette is also resolved on attach because `Resolve(this)` reads the theme from
            // the control's place in the tree.
            AttachedToVisualTree += (_, _) => ApplyPalette();
        }
        void OnNotationChanged(object? sender, EventArgs e)
        {
            // Seul le contenu des jetons et des rangées est recalculé, pas la structure.
            foreach (HalfMove move in _displayedMoves)
                move.RaiseVisualsChanged();

            foreach (MoveListRow row in _rows)
                row.RaiseVisualsChanged();
        }

        // S'abonne à la notation partagée et à l'échelle du texte tant que le contrôle est affiché.
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // These events are shared beyond the control, so they are subscribed only while
            // attached and removed on detach. Otherwise a detached control would stay referenced
            // and keep rebuilding.
            Notation.Changed += OnNotationChanged;
            EchelleDeTexte.Changed += OnTextScaleChanged;
            // Runs once on attach so that a notation change made while detached still reaches the
            // displayed moves.
            OnNotationChanged(this, EventArgs.Empty);
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            Notation.Changed -= OnNotationChanged;
            EchelleDeTexte.Changed -= OnTextScaleChanged;
        }

        /// <summary>
        /// A scale change alters row sizing, so all rows are rebuilt rather than just repainted.
        /// </summary>
        void OnTextScaleChanged(object? sender, EventArgs e) => Rebuild();

        internal MoveListPalette Palette => _palette;

        /// <summary>Un coup a été cliqué.</summary>
        public event Action<HalfMove>? MoveNodeClicked;

        /// <summary>Double-clic sur un coup.</summary>
        public event Action<HalfMove>? MoveDoubleClicked;

        /// <summary>Clic droit sur un coup : menu contextuel du coup.</summary>
        public event Action<HalfMove, Control>? MoveContextRequested;

        /// <summary>Ply du coup courant ; <c>0</c> si aucun.</summary>
        public int CurrentPly
        {
            get => _current?.Ply ?? 0;
            // Zero, negative or unknown plies clear the current move, which scrolls the list to
            // the top. Only mainline moves are reachable by ply.
            set => SetCurrentMove(value > 0 && _mainlineByPly.TryGetValue(value, out HalfMove? move) ? move : null);
        }

        /// <summary>
        /// Coup surligné à part du coup courant ; la liste défile pour le centrer. Null efface le
        /// surlignage.
        /// </summary>
        public HalfMove? HighlightedMove
        {
            get => _highlighted;
            set
            {
                if (_highlighted == value) return;
                // The old move is unflagged and its row refreshed before the new one is flagged,
                // so two moves never show as highlighted at once.
                HalfMove? previous = _highlighted;
                _highlighted = value;
                if (previous is not null)
                {
                    previous.IsHighlighted = false;
                    RefreshRowOf(previous);
                }
                if (value is not null)
                {
                    value.IsHighlighted = true;
                    RefreshRowOf(value);
                    // A highlight is centered, whereas the current move only needs to be brought
                    // into view (see SetCurrentMove).
                    ScrollToMove(value, Visee.AuMilieu);
                }
            }
        }

        /// <summary>Mode d'affichage des variantes, modifiable à chaud.</summary>
        public VariationDisplayMode VariationMode
        {
            get => _variationMode;
            set
            {
                if (_variationMode == value) return;
                _variationMode = value;
                Rebuild();
                // The scroll follows the rebuild, because the row index changes when variations
                // are folded or shown.
                if (_current is not null) ScrollToMove(_current, Visee.AuMilieu);
            }
        }

        public CommentDisplayMode CommentMode
        {
            get => _commentMode;
            set { if (_commentMode != value) { _commentMode = value; Rebuild(); } }
        }

        public bool HideClassificationBadges
        {
            get => _hideClassificationBadges;
            set { if (_hideClassificationBadges != value) { _hideClassificationBadges = value; Rebuild(); } }
        }

        public bool ShowEvals
        {
            get => _showEvals;
            set { if (_showEvals != value) { _showEvals = value; Rebuild(); } }
        }

        /// <summary>Nom de l'ouverture affiché dans l'en-tête ; l'en-tête se masque s'il est vide.</summary>
        public string? OpeningName
        {
            get => _openingName;
            set
            {
                _openingName = value;
                // A null name is shown as an empty string, and the header is hidden whenever the
                // name is null or empty.
                OpeningText.Text = value ?? "";
                OpeningHeader.IsVisible = !string.IsNullOrEmpty(value);
            }
        }

        public bool ShowPreviewBadge
        {
            get => PreviewBadge.IsVisible;
            set => PreviewBadge.IsVisible = value;
        }

        /// <summary>
        /// Reconstruit toutes les rangées sans toucher au surlignage courant.
        /// <paramref name="ephemeralHead"/> sert de tête quand aucune partie n'est chargée.
        /// </summary>
        public void RefreshTree(HalfMove? ephemeralHead = null)
        {
            _ephemeralHead = ephemeralHead;
            Rebuild();
        }

        /// <summary>
        /// Charge la ligne principale : chaîne les coups, les indexe par ply, efface le courant et
        /// le surlignage puis reconstruit la liste.
        /// </summary>
        public void SetGame(IReadOnlyList<HalfMove> mainline)
        {
            _mainlineByPly.Clear();
            // Each move is linked to the next one; the last move's `Next` is left as it is. If two
            // moves share a ply, the later one wins in the index.
            for (int i = 0; i < mainline.Count; i++)
            {
                if (i < mainline.Count - 1)
                    mainline[i].Next = mainline[i + 1];
                _mainlineByPly[mainline[i].Ply] = mainline[i];
            }

            _head = mainline.Count > 0 ? mainline[0] : null;
            if (_current is not null) _current.IsCurrent = false;
            _current = null;
            if (_highlighted is not null) _highlighted.IsHighlighted = false;
            _highlighted = null;

            Rebuild();
        }

        /// <summary>Pose ou retire la classification et l'évaluation d'un coup puis rafraîchit sa rangée.</summary>
        public void UpdateMove(int ply, MoveClassification? classification, string? eval = null)
        {
            // Plies that are not on the mainline are ignored; use UpdateMoveNode for variation
            // moves.
            if (!_mainlineByPly.TryGetValue(ply, out HalfMove? move)) return;
            move.Classification = classification;
            move.Eval = eval;
            RefreshRowOf(move);
        }

        /// <summary>Variante texte de <see cref="UpdateMove(int,MoveClassification?,string?)"/>.</summary>
        public void UpdateMove(int ply, string? classificationKey, string? eval = null)
            => UpdateMove(ply, MoveClassificationInfo.Parse(classificationKey), eval);

        /// <summary>Variante par nœud direct (variantes incluses, sans dépendre du ply).</summary>
        public void UpdateMoveNode(HalfMove move, MoveClassification? classification, string? eval = null)
        {
            move.Classification = classification;
            move.Eval = eval;
            RefreshRowOf(move);
        }

        /// <summary>
        /// Notifie qu'un coup a changé hors de la liste : rafraîchit la rangée du coup, variante
        /// incluse.
        /// </summary>
        public void RefreshMove(HalfMove move)
        {
            if (move is not null)
                RefreshRowOf(move);
        }

        /// <summary>Déplie une option d'un carrefour et rafraîchit sa rangée.</summary>
        internal void ExpandOption(CrossroadsOption option, MoveListRow row)
        {
            // Only this row is repainted; the row list and the move index are not rebuilt.
            option.IsExpanded = true;
            row.RaiseVisualsChanged();
        }

        public void SetCurrentMove(HalfMove? move)
        {
            // Setting the same move again does nothing, so it neither repeats the scroll nor
            // refreshes any row.
            if (_current == move) return;
            HalfMove? previous = _current;
            _current = move;

            if (previous is not null)
            {
                previous.IsCurrent = false;
                RefreshRowOf(previous);
            }

            if (move is not null)
            {
                move.IsCurrent = true;
                RefreshRowOf(move);
                ScrollToMove(move, Visee.AuPlusJuste);
            }
            else
            {
                ScrollToTop();
            }
        }

        /// <summary>
        /// Analyse de l'étude chargée, transmise au modèle des rangées. Affectée (ou changée) →
        /// reconstruction.
        /// </summary>
        public StudyTreeAnalysis? StudyAnalysis
        {
            get => _studyAnalysis;
            set
            {
                if (ReferenceEquals(_studyAnalysis, value)) return;
                _studyAnalysis = value;
                Rebuild();
            }
        }

        // ----- Reconstruction --------------------------------------------------

        internal static double TextScale => AppSettings.Current.TextScale;

        void Rebuild()
        {
            // The model always works from the loaded game's head and falls back to the ephemeral
            // head only when no game is set. With neither, the model gets a null head.
            var model = new MoveListRowModel(_head ?? _ephemeralHead, _variationMode, StudyAnalysis);

            // Réconciliation : seules les rangées dont l'identité a changé sont remplacées.
            HashSet<MoveListRow> touched = Reconcilier(model.Rows);

            // Moves are collected again during preparation, so theme and notation changes reach
            // only the moves currently shown.
            _displayedMoves.Clear();

            // Preparation runs over `_rows` after reconciliation, so kept live rows, not the
            // model's copies, receive the palette and comment mode.
            foreach (MoveListRow row in _rows)
            {
                row.Palette = _palette;
                switch (row)
                {
                    case PairRow pair:
                        pair.CommentMode = _commentMode;
                        Prepare(pair.White, variation: false);
                        Prepare(pair.Black, variation: false);
                        break;
                    case CrossroadsRow crossroads:
                        PrepareCrossroads(crossroads);
                        break;
                }
            }

            // Les rangées conservées se rafraîchissent ; les nouvelles viennent d'être montées.
            foreach (MoveListRow row in _rows)
                if (!touched.Contains(row)) row.RaiseVisualsChanged();

            // This must run before `_substitutions` is cleared, since Reindexer reads the pairing
            // that reconciliation recorded.
            _rowByMove = Reindexer(model.RowByMove);
            _substitutions.Clear();

            void PrepareCrossroads(CrossroadsRow crossroads)
            {
                foreach (CrossroadsOption option in crossroads.Options)
                {
                    foreach (HalfMove move in option.Moves)
                        Prepare(move, variation: true);
                    foreach (CrossroadsRow sub in option.SubCrossroads)
                        PrepareCrossroads(sub);
                }
            }
        }

        // ----- Réconciliation --------------------------------------------------

        /// <summary>
        /// Met à jour <see cref="_rows"/> en place pour coller à <paramref name="neuves"/>, en ne
        /// remplaçant que les rangées dont l'identité a changé :
        /// (1) le préfixe commun reste intact, (2) le suffixe commun aussi, (3) au milieu on
        /// écrase les positions, (4) <c>Remove</c>/<c>Insert</c> prennent en charge les écarts de
        /// <c>neuves.Count</c>. Invariant : après le splice, <c>_rows</c> et
        /// <paramref name="neuves"/> partagent la même identité position par position ; chaque
        /// position conservée garde son instance vivante.
        /// </summary>
        /// <returns>Les rangées nouvellement montées.</returns>
        HashSet<MoveListRow> Reconcilier(IReadOnlyList<MoveListRow> neuves)
        {
            // Appariement des rangées conservées, rempli par les passes préfixe et suffixe.
            _substitutions.Clear();

            // Préfixe commun.
            HashSet<MoveListRow> touched = [];
            int avant = 0;
            while (avant < _rows.Count && avant < neuves.Count &&
                   MemeRangee(_rows[avant], neuves[avant]))
                _substitutions[neuves[avant++]] = _rows[avant - 1];

            // Suffixe commun, sans chevaucher le préfixe.
            int apres = 0;
            // Both bounds subtract `avant`, so the suffix never reuses a row already matched by
            // the prefix. For example, with identical lists of 4 rows the prefix takes all 4 and
            // the suffix takes none.
            while (apres < _rows.Count - avant && apres < neuves.Count - avant &&
                   MemeRangee(_rows[_rows.Count - 1 - apres], neuves[neuves.Count - 1 - apres]))
                _substitutions[neuves[neuves.Count - 1 - apres]] = _rows[_rows.Count - 1 - apres++];

            // This is the length of the shorter middle range. With 10 old rows, 12 new, prefix 3
            // and suffix 2, the middles are 5 and 7, so 5 positions are overwritten and 2 are
            // inserted below.
            int cible = Math.Min(_rows.Count - avant - apres, neuves.Count - avant - apres);

            // Remplacement en place dans la plage médiane.
            for (int i = 0; i < cible; i++)
            {
                // An overwrite swaps in the model's row instance, so this position loses its live
                // row and is reported in `touched`.
                _rows[avant + i] = neuves[avant + i];
                touched.Add(neuves[avant + i]);
            }

            // Anciennes rangées en trop : retirées par la fin de la plage médiane.
            for (int i = _rows.Count - avant - apres - 1; i >= cible; i--)
                _rows.RemoveAt(avant + i);

            // Nouvelles rangées en trop : insérées en place.
            for (int i = _rows.Count - avant - apres; i < neuves.Count - avant - apres; i++)
            {
                // The start index is read after the removals, so it equals `cible` whenever new
                // rows outnumber old ones. Otherwise the loop does not run.
                _rows.Insert(avant + i, neuves[avant + i]);
                touched.Add(neuves[avant + i]);
            }

            // Only rows mounted here are returned; prefix and suffix rows keep their instances and
            // are refreshed by Rebuild instead.
            return touched;
        }

        /// <summary>
        /// Projette l'index du modèle sur les rangées vivantes : une rangée conservée prend la
        /// place de sa jumelle du modèle.
        /// </summary>
        Dictionary<HalfMove, MoveListRow> Reindexer(IReadOnlyDictionary<HalfMove, MoveListRow> indexDuModele)
        {
            // The index maps each move to the row actually in `_rows`, so RefreshRowOf and
            // scrolling reach the displayed instance.
            var index = new Dictionary<HalfMove, MoveListRow>(indexDuModele.Count);

            foreach ((HalfMove coup, MoveListRow ligne) in indexDuModele)
                index[coup] = _substitutions.TryGetValue(ligne, out MoveListRow? vivante) ? vivante : ligne;

            return index;
        }

        /// <summary>
        /// Identité de rangée pour la réconciliation : pour une paire, mêmes coups blanc et noir
        /// (par référence), même numéro et même rangée alternative ; pour un carrefour, même forme
        /// récursive.
        /// </summary>
        static bool MemeRangee(MoveListRow ancienne, MoveListRow neuve)
        {
            switch (ancienne)
            {
                // Moves are compared by reference, so an equal move held in a new instance counts
                // as a different row and is remounted.
                case PairRow a when neuve is PairRow b:
                    return ReferenceEquals(a.White, b.White) &&
                           ReferenceEquals(a.Black, b.Black) &&
                           a.Number == b.Number && a.IsAltRow == b.IsAltRow;
                case CrossroadsRow a when neuve is CrossroadsRow b:
                    return MemeCarrefour(a, b);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Forme récursive d'un carrefour : coup remplacé, profondeur, perte et options. Les
        /// sous-carrefours sont comparés depuis chaque option.
        /// </summary>
        static bool MemeCarrefour(CrossroadsRow a, CrossroadsRow n) =>
            ReferenceEquals(a.Replaced, n.Replaced) &&
            a.Depth == n.Depth && a.ReplacedLoss == n.ReplacedLoss &&
            a.Options.Count == n.Options.Count &&
            a.Options.Select((opt, i) => (opt, other: n.Options[i])).All(p => MemeOption(p.opt, p.other));

        static bool MemeOption(CrossroadsOption a, CrossroadsOption n)
        {
            // Cheap field and count checks come first; element-wise and recursive comparisons run
            // only when they all agree.
            if (!ReferenceEquals(a.Root, n.Root) || a.Letter != n.Letter || a.Loss != n.Loss ||
                a.Moves.Count != n.Moves.Count || a.SubCrossroads.Count != n.SubCrossroads.Count)
                return false;
            for (int i = 0; i < a.Moves.Count; i++)
                if (!ReferenceEquals(a.Moves[i], n.Moves[i])) return false;
            for (int i = 0; i < a.SubCrossroads.Count; i++)
                if (!MemeCarrefour(a.SubCrossroads[i], n.SubCrossroads[i])) return false;
            return true;
        }

        void Prepare(HalfMove? move, bool variation)
        {
            if (move is null) return;
            move.Palette = _palette;
            move.IsVariation = variation;
            move.HideClassification = _hideClassificationBadges;
            move.ShowEvalColumn = _showEvals;

            move.RaiseVisualsChanged();

            _displayedMoves.Add(move);
        }

        void ApplyPalette()
        {
            _palette = MoveListPalette.Resolve(this);

            OpeningHeader.Background = _palette.BookHeaderBrush;
            OpeningGlyph.Foreground = _palette.BookBrush;
            OpeningText.Foreground = _palette.TextTertiaryBrush;

            PreviewBadge.Background = _palette.Accent10;
            PreviewGlyph.Foreground = _palette.AccentBrush;
            PreviewText.Foreground = _palette.AccentBrush;

            // Les coups et rangées affichés reprennent la nouvelle palette.
            foreach (HalfMove move in _displayedMoves)
            {
                move.Palette = _palette;
                move.RaiseVisualsChanged();
            }
            foreach (MoveListRow row in _rows)
            {
                row.Palette = _palette;
                row.RaiseVisualsChanged();
            }
        }

        /// <summary>Met à jour les jetons de la rangée d'un coup.</summary>
        void RefreshRowOf(HalfMove move)
        {
            // A move without a displayed row, such as one inside a folded or hidden variation, is
            // ignored.
            if (_rowByMove.TryGetValue(move, out MoveListRow? row))
                row.RaiseVisualsChanged();
        }

        // ----- Défilement -----------------------------------------------------

        enum Visee { AuPlusJuste, AuMilieu }

        void OnMovePressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is not Control control || control.Tag is not HalfMove move) return;
            // A right click first makes the move current, through ReportContextClick, and then
            // asks for its menu.
            if (IsRightClick(control, e)) { ReportContextClick(move, control); return; }
            ReportClick(move);
        }

        void OnMoveDoubleTapped(object? sender, TappedEventArgs e)
        {
            if ((sender as Control)?.Tag is HalfMove move) ReportDoubleClick(move);
        }

        /// <summary>Clic sur un coup : il devient le coup courant, puis l'événement est levé.</summary>
        internal void ReportClick(HalfMove move)
        {
            SetCurrentMove(move);
            MoveNodeClicked?.Invoke(move);
        }

        internal void ReportDoubleClick(HalfMove move) => MoveDoubleClicked?.Invoke(move);

        /// <summary>Clic droit sur un coup : élit le coup puis demande son menu.</summary>
        internal void ReportContextClick(HalfMove move, Control anchor)
        {
            ReportClick(move);
            MoveContextRequested?.Invoke(move, anchor);
        }

        internal static bool IsRightClick(Control target, PointerPressedEventArgs e) =>
            e.GetCurrentPoint(target).Properties.IsRightButtonPressed;

        void ScrollToMove(HalfMove move, Visee visee)
        {
            // A move with no row is not scrolled to.
            if (!_rowByMove.TryGetValue(move, out MoveListRow? row)) return;
            ScrollToRow(row, visee, 0);
        }

        void ScrollToTop() => Scroll.Offset = new Avalonia.Vector(Scroll.Offset.X, 0);

        void ScrollToRow(MoveListRow row, Visee visee, int attempt)
        {
            // Row instances can be replaced by a rebuild between retries, so a row no longer
            // present stops the attempt.
            int index = _rows.IndexOf(row);
            if (index < 0) return;

            // Conteneur matérialisé et mesuré : défilement direct.
            Control? container = Rows.ContainerFromIndex(index);
            // A zero height means the container exists but has not been measured yet, so its
            // position cannot be trusted.
            if (container is not null && container.Bounds.Height > 0)
            {
                if (visee == Visee.AuMilieu) CenterOn(container);
                else container.BringIntoView();
                return;
            }

            // Glissière proportionnelle comme repli pour une rangée non posée ; trois passages max.
            if (attempt >= 3) return;

            double scrollable = Scroll.Extent.Height - Scroll.Viewport.Height;
            if (scrollable > 0 && _rows.Count > 1)
            {
                // The row is approximated by its share of the list. For example, with 1000 px
                // scrollable, index 5 and 11 rows, the offset becomes 500, which lets the
                // virtualizing panel create nearby containers.
                double proportional = scrollable * index / (_rows.Count - 1);
                Scroll.Offset = new Avalonia.Vector(Scroll.Offset.X,
                                                    Math.Clamp(proportional, 0, scrollable));
            }

            // Posting at Background priority lets layout run first, so the next attempt can find
            // the container materialized.
            Dispatcher.UIThread.Post(() => ScrollToRow(row, visee, attempt + 1), DispatcherPriority.Background);
        }

        // Centrage dans le ScrollViewer lui-même : position du conteneur dans la zone défilante,
        // recentrée sur la fenêtre visible.
        void CenterOn(Control container)
        {
            Point? pos = container.TranslatePoint(new Point(0, 0), Scroll);
            if (pos is null) return;

            // The container's position is relative to the visible window, so the current offset is
            // added back below. For example, with a viewport of 400, a row height of 40 and pos
            // 300, offsetY is 300 - 180 = 120, and the view moves down by 120.
            double offsetY = pos.Value.Y - (Scroll.Viewport.Height - container.Bounds.Height) / 2;
            // The maximum is clamped to 0, which covers content shorter than the viewport.
            double maxScroll = Math.Max(0, Scroll.Extent.Height - Scroll.Viewport.Height);
            Scroll.Offset = new Avalonia.Vector(Scroll.Offset.X,
                                                Math.Clamp(Scroll.Offset.Y + offsetY, 0, maxScroll));
        }
    }
}
