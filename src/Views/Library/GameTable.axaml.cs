/*
 * Shows a host-supplied list of game rows, keeps the selection across list replacements, and
 * reports user actions through events instead of changing any data itself. SetGames binds a new
 * list, pushes the current column and density settings onto every row, reselects rows whose Key
 * was selected before, and tells the host only if the sorted selected indexes changed. Header
 * clicks flip or set the sort key and raise SortRequested; the host sorts, then calls SetSort so
 * the arrows match. A right-click builds a fresh context menu from the targeted rows and from the
 * folders and tags the host passed in. The _reconstruction flag links SetGames and
 * OnSelectionChanged, muting selection changes made during a rebuild.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Selection;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dallenex.Windows.Views.Library
{
    public sealed partial class GameTable : UserControl
    {
        /// <summary>
        /// The list bound to Rows; SetGames swaps in a new instance rather than editing this one,
        /// and every index raised in an event is a position in the list current at that moment.
        /// </summary>
        private List<GameRow> _games = new();
        /// <summary>
        /// Used only to build the context menu; folders and tags start as empty arrays so
        /// BuildRowMenu can loop over them before the host calls SetFolders or SetTags.
        /// </summary>
        private IReadOnlyList<LibraryFolderRef> _folders = Array.Empty<LibraryFolderRef>();
        private IReadOnlyList<LibraryTag> _tags = Array.Empty<LibraryTag>();

        /// <summary>Reconstruction de la table en cours : <see cref="SetGames"/> remplace
        /// les lignes et re-selectionne, ce qui declencherait autrement un
        /// SelectionChanged fantome vers l'hote.</summary>
        private bool _reconstruction;

        /// <summary>
        /// Null means no header shows an arrow; this holds only the indicator state, since the rows
        /// themselves are sorted by the host.
        /// </summary>
        private GameTableSortKey? _sortKey;
        private bool _sortAscending = true;
        /// <summary>
        /// Defaults: time control column hidden, move count column shown, normal density; the
        /// constructor applies the header part of these at startup.
        /// </summary>
        private bool _showTimeControl = false;
        private bool _showMoveCount = true;
        private bool _compactDensity = false;

        // Drag-out natif : origine du press + index de la rangee sous le
        // curseur. Le drag ne demarre qu'apres un mouvement suffisant.
        private Point? _dragOrigin;
        /// <summary>
        /// -1 means no press is being tracked; ResetGameDrag restores this together with the origin
        /// and trigger.
        /// </summary>
        private int _dragIndex = -1;
        private PointerPressedEventArgs? _dragTrigger;
        private const double DragThreshold = 6.0;

        /// <summary>
        /// Raised with a row index on double-click; RowOpenRequested is the context-menu
        /// counterpart.
        /// </summary>
        public event Action<int>? GameOpenRequested;
        /// <summary>
        /// Always carries indexes in ascending order, because every raise goes through
        /// SelectedIndexes.
        /// </summary>
        public event Action<IReadOnlyList<int>>? SelectionChangedEvent;

        public GameTable()
        {
            // Must run first so Rows and the header controls exist before ItemsSource is set and
            // column visibility is applied.
            InitializeComponent();
            Rows.ItemsSource = _games;
            ApplyColumnVisibility();
        }

        /// <summary>Remplace la liste (nouvelle query de recherche).</summary>
        public void SetGames(IReadOnlyList<GameRow> games)
        {
            // Etat avant reconstruction, pour la trace de cycle de vie.
            var beforeTrace =
                $"{_games.Count} rangees, sel={Rows.Selection.Count}, " +
                $"defilement={Rows.Scroll?.Offset.Y ?? -1:0}";

            // Apres l'operation, la selection attendue est exactement l'union
            // des cles deja selectionnees dans la nouvelle copie : on a les
            // cles en tete, pas besoin de cartographier chaque index a priori.
            var keepKeys = Rows.Selection.SelectedItems
                .OfType<GameRow>()
                .Select(r => r.Key)
                .Where(k => k != null)
                .ToHashSet(StringComparer.Ordinal);
            // Index selectionnes avant l'operation, compares a ceux d'apres
            // pour decider si l'hote doit etre notifie.
            var previousIndexes = Rows.Selection.SelectedIndexes
                .OrderBy(i => i).ToList();

            // The caller's row objects are reused, not copied; only the list is new, and each row
            // gets the current settings before binding so its cells render correctly from the
            // first layout.
            var fresh = new List<GameRow>(games.Count);
            foreach (var g in games)
            {
                g.ApplyTableSettings(_showTimeControl, _showMoveCount, _compactDensity);
                fresh.Add(g);
            }
            // Set before the source is replaced, so any SelectionChanged raised while rebinding
            // and reselecting is ignored; the finally block clears it even if a SelectRange call
            // throws.
            _reconstruction = true;
            try
            {
                _games = fresh;
                Rows.ItemsSource = _games;
                if (keepKeys.Count > 0)
                {
                    using (Rows.Selection.BatchUpdate())
                    {
                        // Selects contiguous runs of kept rows as ranges. Example: keys b, c, e
                        // selected, new rows a, b, c, d, e: a run starts at 1, row d closes it
                        // with SelectRange(1, 2), a new run starts at 4, and the check after the
                        // loop selects (4, 4). Rows with a null Key are never reselected.
                        var runStart = -1;
                        for (var i = 0; i < _games.Count; i++)
                        {
                            var key = _games[i].Key;
                            if (key != null && keepKeys.Contains(key))
                            {
                                if (runStart < 0)
                                {
                                    runStart = i;
                                }
                            }
                            else if (runStart >= 0)
                            {
                                Rows.Selection.SelectRange(runStart, i - 1);
                                runStart = -1;
                            }
                        }
                        if (runStart >= 0)
                        {
                            Rows.Selection.SelectRange(runStart, _games.Count - 1);
                        }
                    }
                }
            }
            finally
            {
                _reconstruction = false;
            }

            // Un seul evenement pour l'hote comme pour la reconstruction :
            // silencieux si la selection resultante est identique
            // a l'entree, sinon l'hote re-synchronise ses donnees.
            var indexes = SelectedIndexes;
            // Example: indexes [2, 5] before and after means no event even though the rows were
            // replaced; if a selected row moved to the top, the host receives [0].
            if (!MemesIndex(previousIndexes, indexes))
            {
                SelectionChangedEvent?.Invoke(indexes);
            }

            // Trace de cycle de vie : etat de la table avant et apres.
            var trace = TableTrace;
            // Read once into a local so the same delegate is checked and called; the after-state
            // text is built only when a listener exists.
            if (trace != null)
            {
                // A scroll offset of -1 means Rows had no scroll viewer; the "0" format rounds the
                // offset to a whole number.
                var afterTrace =
                    $"{_games.Count} rangees, sel={Rows.Selection.Count}, " +
                    $"defilement={Rows.Scroll?.Offset.Y ?? -1:0}";
                trace($"TABLE reconstruite : avant {beforeTrace} | apres {afterTrace}");
            }
        }

        /// <summary>Machinage optionnel : journal de cycle de vie
        /// (rafraichissement/selection de la table), fourni par l'hote.</summary>
        public Action<string>? TableTrace { get; set; }

        /// <summary>
        /// Compares element by element, so order matters; both callers pass lists sorted ascending,
        /// which makes equal selections compare equal. Two empty lists count as the same.
        /// </summary>
        private static bool MemesIndex(IReadOnlyList<int> a, IReadOnlyList<int> b)
        {
            if (a.Count != b.Count)
            {
                return false;
            }
            for (var i = 0; i < a.Count; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Exposes the live list, so a reference taken before SetGames still points at the old rows
        /// afterward.
        /// </summary>
        public IReadOnlyList<GameRow> Games => _games;

        /// <summary>Index croissants des rangees selectionnees (source : le
        /// modele de selection Avalonia).</summary>
        public IReadOnlyList<int> SelectedIndexes =>
            Rows.Selection.SelectedIndexes.OrderBy(i => i).ToList();

        /// <summary>
        /// No rebuild is in progress here, so any SelectionChanged this raises reaches the host
        /// through OnSelectionChanged.
        /// </summary>
        public void ClearSelection() => Rows.Selection.Clear();

        /// <summary>Re-applique une selection precedente (index valides
        /// seulement — apres un changement de filtre, les index bruts ne
        /// survivent pas).</summary>
        public void SelectRows(IReadOnlyList<int> indexes)
        {
            // Indexes out of range are skipped silently, and the batch groups the clear and every
            // select into one update.
            using (Rows.Selection.BatchUpdate())
            {
                Rows.Selection.Clear();
                foreach (var i in indexes)
                {
                    if (i >= 0 && i < _games.Count)
                    {
                        Rows.Selection.Select(i);
                    }
                }
            }
            // Only the first entry decides scrolling: [-1, 3] selects row 3 but does not scroll to
            // it.
            if (indexes.Count > 0 && indexes[0] >= 0 && indexes[0] < _games.Count)
            {
                Rows.ScrollIntoView(indexes[0]);
            }
        }

        /// <summary>
        /// Changing this updates the header at once and pushes the new value to every bound row,
        /// without rebinding or touching the selection.
        /// </summary>
        public bool ShowTimeControl
        {
            get => _showTimeControl;
            set
            {
                _showTimeControl = value;
                ApplyColumnVisibility();
                PushTableSettings();
            }
        }

        public bool ShowMoveCount
        {
            get => _showMoveCount;
            set
            {
                _showMoveCount = value;
                ApplyColumnVisibility();
                PushTableSettings();
            }
        }

        /// <summary>
        /// Density has no header column, so this setter only pushes settings to the rows.
        /// </summary>
        public bool CompactDensity
        {
            get => _compactDensity;
            set
            {
                _compactDensity = value;
                PushTableSettings();
            }
        }

        /// <summary>Affichage de tri courant ; la logique de tri est hors ce
        /// module (l'hote re-filtre et appelle SetSort apres son propre tri).</summary>
        public GameTableSortKey? CurrentSortKey => _sortKey;
        /// <summary>
        /// Unlike ToggleSort, this raises no SortRequested, so the host can call it after its own
        /// sort without triggering another one.
        /// </summary>
        public void SetSort(GameTableSortKey? key, bool ascending)
        {
            _sortKey = key;
            _sortAscending = ascending;
            RefreshSortIndicators();
        }

        /// <summary>La facon d'obtenir les lignes suivantes reste l'affaire de
        /// l'hote via cet evenement — le composant ne fait que demander.</summary>
        public event Action? LoadMoreRequested;

        /// <summary>Pied de table : compteur ("N parties", "50 sur 1200") et
        /// bouton de chargement de la page suivante.</summary>
        public void SetFooter(string countLabel, bool showLoadMore = false, bool isLoading = false)
        {
            FooterCount.Text = countLabel;
            // The footer stays visible while a page loads even with an empty label; during loading
            // the button is hidden and only the loading indicator shows.
            Footer.IsVisible = !string.IsNullOrEmpty(countLabel) || showLoadMore || isLoading;
            FooterLoading.IsVisible = isLoading;
            LoadMoreButton.IsVisible = showLoadMore && !isLoading;
        }

        private void ApplyColumnVisibility()
        {
            HeadTimeButton.IsVisible = _showTimeControl;
            HeadMoves.IsVisible = _showMoveCount;
            // Les cellules correspondantes suivent les reglages de table
            // pousses sur chaque item (voir PushTableSettings).
        }

        private void PushTableSettings()
        {
            foreach (var g in _games)
            {
                // Each row receives all three settings at once; cell visibility follows these
                // values, while ApplyColumnVisibility handles only the headers.
                g.ApplyTableSettings(_showTimeControl, _showMoveCount, _compactDensity);
            }
        }

        // ----- En-tete cliquable ------------------------------------------

        private void OnSortWhite(object? sender, RoutedEventArgs e) => ToggleSort(GameTableSortKey.White);
        private void OnSortBlack(object? sender, RoutedEventArgs e) => ToggleSort(GameTableSortKey.Black);
        private void OnSortResult(object? sender, RoutedEventArgs e) => ToggleSort(GameTableSortKey.Result);
        private void OnSortTime(object? sender, RoutedEventArgs e) => ToggleSort(GameTableSortKey.Time);
        private void OnSortEco(object? sender, RoutedEventArgs e) => ToggleSort(GameTableSortKey.Eco);
        private void OnSortDate(object? sender, RoutedEventArgs e) => ToggleSort(GameTableSortKey.Date);

        public event Action<GameTableSortKey, bool>? SortRequested;

        /// <summary>
        /// Example: the first click on Date gives Date descending, a second click gives ascending,
        /// and a click on White then gives White descending. The arrows are updated before the host
        /// is asked to sort.
        /// </summary>
        private void ToggleSort(GameTableSortKey key)
        {
            if (_sortKey == key)
            {
                _sortAscending = !_sortAscending;
            }
            else
            {
                _sortKey = key;
                _sortAscending = false; // premier clic : descendant (dates recentes d'abord)
            }
            RefreshSortIndicators();
            SortRequested?.Invoke(key, _sortAscending);
        }

        private void RefreshSortIndicators()
        {
            // Every arrow gets the current direction text, but only the active column shows its
            // arrow, so the glyph is already correct when a column becomes active.
            void Mark(TextBlock label, TextBlock arrow, GameTableSortKey key)
            {
                var active = _sortKey == key;
                label.Classes.Set("active", active);
                arrow.IsVisible = active;
                arrow.Text = _sortAscending ? "▲" : "▼";
            }
            Mark(HeadWhite, ArrowWhite, GameTableSortKey.White);
            Mark(HeadBlack, ArrowBlack, GameTableSortKey.Black);
            Mark(HeadResult, ArrowResult, GameTableSortKey.Result);
            Mark(HeadTime, ArrowTime, GameTableSortKey.Time);
            Mark(HeadEco, ArrowEco, GameTableSortKey.Eco);
            Mark(HeadDate, ArrowDate, GameTableSortKey.Date);
        }

        // ----- Selection, ouverture, defilement infini --------------------

        private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_reconstruction)
            {
                return; // la reconstruction gere son propre evenement, une seule fois
            }
            // Outside a rebuild, each selection change sends the host the whole sorted index list,
            // not just the items added or removed.
            SelectionChangedEvent?.Invoke(SelectedIndexes);
        }

        private void OnRowDoubleTapped(object? sender, TappedEventArgs e)
        {
            if (e.Source is not Avalonia.Visual source)
            {
                return;
            }
            // Passing true includes the source itself, so a tap that lands directly on the
            // ListBoxItem still finds the row.
            var item = source.FindAncestorOfType<ListBoxItem>(true);
            if (item == null)
            {
                return;
            }
            var index = Rows.IndexFromContainer(item);
            // IndexFromContainer gives -1 for an unknown container, and the bounds check also
            // rejects an index beyond the current list.
            if (index < 0 || index >= _games.Count)
            {
                return;
            }
            GameOpenRequested?.Invoke(index);
        }

        private void OnLoadMore(object? sender, RoutedEventArgs e) => LoadMoreRequested?.Invoke();

        // ----- menu contextuel de la liste + drag-and-drop -------

        public event Action<int>? RowOpenRequested;
        /// <summary>
        /// Index lists passed to these events are positions in Games at the moment the menu item is
        /// clicked.
        /// </summary>
        public event Action<IReadOnlyList<int>>? RowsAnalyzeRequested;
        public event Action<IReadOnlyList<int>>? RowsForceReanalyzeRequested;
        public event Action<IReadOnlyList<int>>? RowsExportPdfRequested;
        public event Action<int>? RowCopyUrlRequested;
        public event Action<IReadOnlyList<int>, Guid?>? RowsMoveToFolderRequested;
        public event Action<IReadOnlyList<int>, Guid>? RowsToggleTagRequested;
        public event Action<IReadOnlyList<int>>? RowsDeleteRequested;
        public event Action<IReadOnlyList<int>, Guid?>? RowsAddToLibraryRequested;

        /// <summary>
        /// Stored as given; the context menu is rebuilt on each right-click, so the latest folders
        /// and tags appear in it.
        /// </summary>
        public void SetFolders(IReadOnlyList<LibraryFolderRef> folders) => _folders = folders;
        public void SetTags(IReadOnlyList<LibraryTag> tags) => _tags = tags;

        private void OnRowContextRequested(object? sender, ContextRequestedEventArgs e)
        {
            if (e.Source is not Avalonia.Visual source)
            {
                return;
            }
            var item = source.FindAncestorOfType<ListBoxItem>(true);
            if (item == null)
            {
                return;
            }
            var index = Rows.IndexFromContainer(item);
            if (index < 0 || index >= _games.Count)
            {
                return;
            }
            var selection = SelectedIndexes;
            // A right-click on an unselected row replaces the selection with that row, while one
            // on a selected row keeps the whole multi-selection.
            if (!selection.Contains(index))
            {
                Rows.Selection.Clear();
                Rows.Selection.Select(index);
                selection = new[] { index };
            }
            // After the step above the clicked row is always in the selection, so targets is the
            // full selection when more rows are selected and only the clicked row otherwise.
            IReadOnlyList<int> targets = selection.Count > 1 && selection.Contains(index)
                ? selection : new[] { index };
            var menu = BuildRowMenu(index, targets);
            menu.Open(item);
            // Marking the event handled keeps it from reaching other context-request handlers
            // after this menu opens.
            e.Handled = true;
        }

        private ContextMenu BuildRowMenu(int clicked, IReadOnlyList<int> targets)
        {
            var menu = new ContextMenu();
            var multi = targets.Count > 1;
            var rows = targets.Select(i => _games[i]).ToList();
            // Targets are split by source: local rows get move, tag and delete entries, and other
            // rows get add-to-library entries. A mixed selection shows both sections, and each
            // acts only on its own subset.
            var localTargets = targets.Where(i => _games[i].Source == GameSourceKind.Local).ToList();
            var onlineTargets = targets.Where(i => _games[i].Source != GameSourceKind.Local).ToList();

            // Open and copy-URL act on a single row, so they appear only when one row is targeted.
            if (!multi)
            {
                menu.Items.Add(Item(Localization.Loc.T("GameTable.Ouvrir"), () => RowOpenRequested?.Invoke(clicked)));
            }
            menu.Items.Add(Item(multi ? $"Analyser ({targets.Count})" : "Analyser",
                () => RowsAnalyzeRequested?.Invoke(targets)));
            menu.Items.Add(Item(multi ? $"Forcer la réanalyse ({targets.Count})" : "Forcer la réanalyse",
                () => RowsForceReanalyzeRequested?.Invoke(targets)));
            menu.Items.Add(Item(multi ? $"Exporter PDF combiné ({targets.Count})" : "Exporter le rapport PDF",
                () => RowsExportPdfRequested?.Invoke(targets)));
            if (!multi && !string.IsNullOrEmpty(_games[clicked].Url))
            {
                menu.Items.Add(Item(Dallenex.Windows.Localization.Loc.T("Bibliotheque.CopierUrl"), () => RowCopyUrlRequested?.Invoke(clicked)));
            }

            // Local helper that builds a menu item running the given action on click; the action
            // captures its target list when the menu is built.
            MenuItem Item(string header, Action action)
            {
                var item = new MenuItem { Header = header };
                item.Click += (_, _) => action();
                return item;
            }

            if (localTargets.Count > 0)
            {
                menu.Items.Add(new Separator());
                var move = new MenuItem { Header = Dallenex.Windows.Localization.Loc.T("Bibliotheque.DeplacerVers") };
                // A null folder id stands for the root entry; each real folder entry passes its
                // own Id.
                move.Items.Add(Item(Dallenex.Windows.Localization.Loc.T("Bibliotheque.Racine"), () => RowsMoveToFolderRequested?.Invoke(localTargets, null)));
                if (_folders.Count > 0)
                {
                    move.Items.Add(new Separator());
                }
                foreach (var folder in _folders)
                {
                    var f = folder;
                    move.Items.Add(Item(f.Name, () => RowsMoveToFolderRequested?.Invoke(localTargets, f.Id)));
                }
                menu.Items.Add(move);

                // Coche tiers-etat : coche pleine si tous les targets ont le
                // tag, mention (partiel) si certains, decochee si aucun —
                // convention Windows.
                var tagsMenu = new MenuItem { Header = "Tags", IsEnabled = _tags.Count > 0 };
                // Three-state example: with three local targets and a tag on two of them, count is
                // 2, so the entry reads "Name (partiel)" and stays unchecked; on all three it is
                // checked. located is never empty here, so all needs at least one match. A click
                // sends every local target with the tag id.
                var located = localTargets.Select(i => _games[i]).ToList();
                foreach (var tag in _tags)
                {
                    var t = tag;
                    var count = located.Count(g => g.TagIds.Contains(t.Id));
                    var all = count == located.Count;
                    var partial = count > 0 && !all;
                    var tagItem = new MenuItem
                    {
                        Header = partial ? $"{t.Name} (partiel)" : t.Name,
                        ToggleType = MenuItemToggleType.CheckBox,
                        IsChecked = all
                    };
                    tagItem.Click += (_, _) => RowsToggleTagRequested?.Invoke(localTargets, t.Id);
                    tagsMenu.Items.Add(tagItem);
                }
                menu.Items.Add(tagsMenu);

                menu.Items.Add(new Separator());
                // The count shows only local rows, since online rows in the same selection are not
                // deleted.
                menu.Items.Add(Item(localTargets.Count > 1 ? $"Supprimer ({localTargets.Count})" : "Supprimer",
                    () => RowsDeleteRequested?.Invoke(localTargets)));
            }

            if (onlineTargets.Count > 0)
            {
                menu.Items.Add(new Separator());
                var add = new MenuItem
                {
                    Header = onlineTargets.Count > 1
                        ? $"Ajouter à mes parties ({onlineTargets.Count})"
                        : Localization.Loc.T("GameTable.AjouterMesParties")
                };
                // Online rows are added either to the root (null id) or to one of the known
                // folders, following the same layout as the move submenu.
                add.Items.Add(Item(Dallenex.Windows.Localization.Loc.T("Bibliotheque.Racine"), () => RowsAddToLibraryRequested?.Invoke(onlineTargets, null)));
                if (_folders.Count > 0)
                {
                    add.Items.Add(new Separator());
                }
                foreach (var folder in _folders)
                {
                    var f = folder;
                    add.Items.Add(Item(f.Name,
                        () => RowsAddToLibraryRequested?.Invoke(onlineTargets, f.Id)));
                }
                menu.Items.Add(add);
            }

            return menu;
        }

        private void OnGamePointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only a left-button press starts tracking; any other button leaves the previous state
            // unchanged.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                return;
            }
            if (e.Source is not Avalonia.Visual source)
            {
                return;
            }
            var item = source.FindAncestorOfType<ListBoxItem>(true);
            if (item == null)
            {
                return;
            }
            var index = Rows.IndexFromContainer(item);
            if (index < 0 || index >= _games.Count)
            {
                return;
            }
            // The origin is taken relative to this control; the row index and the press event are
            // stored together with it.
            _dragOrigin = e.GetPosition(this);
            _dragIndex = index;
            _dragTrigger = e;
        }

        /// <summary>
        /// A release ends tracking, returning all three fields to their idle values.
        /// </summary>
        private void OnGamePointerReleased(object? sender, PointerReleasedEventArgs e) => ResetGameDrag();
        private void ResetGameDrag()
        {
            _dragOrigin = null;
            _dragIndex = -1;
            _dragTrigger = null;
        }

        public static IReadOnlyList<int> GameIndexesFrom(DragEventArgs e)
        {
            // Null DataTransfer or a missing value gives an empty list.
            var raw = e.DataTransfer?.TryGetValue(GameIndexesFormat);
            if (raw == null)
            {
                return Array.Empty<int>();
            }
            // The payload is parsed as newline-separated integers, and entries that fail to parse
            // or are negative are dropped: "3\n7\nx" gives [3, 7]. Being static, this can be
            // called from any drop handler.
            return raw.Split('\n')
                .Select(s => int.TryParse(s, out var i) ? i : -1)
                .Where(i => i >= 0)
                .ToList();
        }
    }
}
