/*
 * Lists the studies held by the shared library store, scoped by the sidebar selection (one folder
 * with its subfolders, studies without a folder, or everything), then filtered by a title search
 * and sorted by the current sort key. Refresh rebuilds the sidebar rows, list rows, stats tiles
 * and selection chrome in one pass, then starts a background pass that computes missing per-study
 * metadata and writes it into both the store cache and the visible rows. Store change
 * notifications are heard only while the view is attached and are posted to the UI thread.
 * Training is not run here: requests are raised as TrainingRequested events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Dallenex.Windows.Chess;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Views.Training;
using StoreMeta = Dallenex.Windows.Services.Library.StudyMetaRecord;

namespace Dallenex.Windows.Views.Studies;

/// <summary>
/// "Mes études" file browser: top bar, file tree, stats banner, the list pane and the detail pane.
/// </summary>
public partial class StudiesBrowserView : UserControl
{
    /// <summary>
    /// Together with _orphanSelected this sets the scope: a folder id means that folder's subtree,
    /// null with _orphanSelected set means studies with no folder, and null with it unset means all
    /// studies.
    /// </summary>
    private Guid? _selectedFolder;
    private bool _orphanSelected;
    /// <summary>
    /// Ids of folders whose children are hidden in the sidebar; OnToggleCollapse toggles them and
    /// RefreshSidebar reads them while walking the tree.
    /// </summary>
    private readonly HashSet<Guid> _collapsed = [];
    /// <summary>
    /// Both collections are bound once in the constructor and then cleared and refilled on each
    /// refresh, never replaced.
    /// </summary>
    private readonly ObservableCollection<StudyFolderRow> _folderRows = [];
    private readonly ObservableCollection<StudyRow> _rows = [];
    private StudiesStore Store => LibraryService.Studies;
    private string _search = string.Empty;
    /// <summary>
    /// Re-entry guard for Refresh.
    /// </summary>
    private bool _refreshing;

    private const int MaxPreviewPlies = 80;
    private IReadOnlyList<ParsedMove> _previewMoves = Array.Empty<ParsedMove>();
    private string _previewStartFen = "";
    private bool _previewFlipped;
    private bool _previewTruncated;
    private int? _previewPly;
    private Guid _previewStudyId;
    private CancellationTokenSource? _previewCancel;
    private Point? _dragOrigin;
    private StudyRow? _dragCandidate;
    private PointerPressedEventArgs? _dragTrigger;
    private const double DragThreshold = 6d;

    public event EventHandler? HomeRequested;
    public event Action<string, string>? StudyOpenRequested;
    /// <summary>Asks the view model to open an entry's version-history pane.</summary>
    public event Action<Dallenex.Windows.Services.StudyEntry>? SnapshotsRequested;
    /// <summary>Paths of dropped PGN/PACE files (drag-and-drop import).</summary>
    public event Action<string, IReadOnlyList<string>>? FileImportRequested;
    /// <summary>Asks the view model to run a training card (single study or a folder / library).</summary>
    public event Action<TrainingRequest>? TrainingRequested;
    /// <summary>Asks the view model to compute the drill stats of a study.</summary>
    public event Action<StudyRow>? StudyStatsRequested;

    /// <summary>
    /// Colors other than White and Black map to a null trained side.
    /// </summary>
    private static TrainingStudySpec SpecOf(StudyEntry entry) =>
        new(entry.FilePath, null, entry.Id, entry.StudyColor switch
        {
            StudySide.White => TrainedSide.White,
            StudySide.Black => TrainedSide.Black,
            _ => null
        }, entry.Title);

    /// <summary>
    /// Does nothing when EntryOf finds no entry for the row; otherwise raises a request with a
    /// single spec, titled with the entry's title.
    /// </summary>
    private void TrainStudy(StudyRow row)
    {
        var entry = EntryOf(row);
        if (entry == null)
            return;
        TrainingRequested?.Invoke(new TrainingRequest([SpecOf(entry)], entry.Title, false));
    }

    /// <summary>
    /// Gathers the studies of the folder and of all its subfolders; an empty result shows an error
    /// toast and raises no request.
    /// </summary>
    private void TrainFolder(StudyFolderRecord folder)
    {
        var specs = Store.EntriesInFolderRecursive(folder.Id).Select(SpecOf).ToList();
        if (specs.Count == 0)
        {
            ToastCenter.Error(Loc.T("Etudes.DossierContientAucuneEtude"));
            return;
        }
        TrainingRequested?.Invoke(new TrainingRequest(specs, Store.FolderPathName(folder.Id), false));
    }

    public StudiesBrowserView()
    {
        InitializeComponent();
        FolderRows.ItemsSource = _folderRows;
        Rows.ItemsSource = _rows;
        // Both detail lists share one row template.
        DetailMetrics.ItemTemplate = LigneDetailTemplate;
        DetailDrills.ItemTemplate = LigneDetailTemplate;
        RefreshSortChecks();
        // Registered for the tunnel phase, so this view sees key presses before the focused child
        // control handles them.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        // Each attach listens to the store again and reloads from disk, so the list is current
        // when the view is shown again.
        AttachedToVisualTree += (_, _) => { Store.Changed += OnStoreChanged; Reload(); };
        // Unsubscribing here means only an attached view reacts to store changes, and repeated
        // attach/detach cycles never stack handlers.
        DetachedFromVisualTree += (_, _) => Store.Changed -= OnStoreChanged;
    }

    private void OnStoreChanged()
    {
        // The store may raise Changed from a background task (e.g. after an import).
        Dispatcher.UIThread.Post(Refresh);
    }

    public void Reload()
    {
        Store.Reload();
        Refresh();
    }

    private IReadOnlyList<StudyEntry> AllStudies => Store.Entries;

    /// <summary>
    /// Scope is applied first, then the search; the search is trimmed, so a whitespace-only query
    /// filters nothing, and matching is a case-insensitive substring test in the current culture.
    /// </summary>
    private List<StudyEntry> FilteredStudies()
    {
        IEnumerable<StudyEntry> all = AllStudies;
        IEnumerable<StudyEntry> scoped = _selectedFolder is { } f
            ? Store.EntriesInFolderRecursive(f)
            : _orphanSelected
                ? all.Where(e => e.FolderId == null)
                : all;
        var query = _search.Trim();
        if (query.Length > 0)
            scoped = scoped.Where(e => e.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase));

        int ColorOrder(StudyEntry e) => e.StudyColor switch
        {
            StudySide.White => 0,
            StudySide.Black => 1,
            _ => 2
        };
        // Color sort puts White, then Black, then any other side, with ties broken by title; for
        // example White "Sicilienne", no side "Najdorf" and Black "Caro" come out as Sicilienne,
        // Caro, Najdorf. Any other sort key gives the most recently modified first.
        return _sort switch
        {
            SortKey.Title => scoped.OrderBy(e => e.Title, StringComparer.CurrentCultureIgnoreCase).ToList(),
            SortKey.Color => scoped.OrderBy(ColorOrder)
                .ThenBy(e => e.Title, StringComparer.CurrentCultureIgnoreCase).ToList(),
            _ => scoped.OrderByDescending(e => e.ModifiedAt).ToList()
        };
    }

    private string CurrentSectionTitle()
    {
        if (_selectedFolder is { } folder)
        {
            var path = Store.FolderPathName(folder);
            // Falls back to a fixed label when the folder has no path name.
            return string.IsNullOrEmpty(path) ? "Dossier" : path;
        }
        return _orphanSelected ? Loc.T("Etudes.SansDossier") : Loc.T("Etudes.ToutesEtudes");
    }

    private void Refresh()
    {
        // A Refresh reached while one is already running is dropped instead of clearing
        // collections that are still being filled.
        if (_refreshing)
            return;
        _refreshing = true;
        try
        {
            RefreshSidebar();
            RefreshList();
            RefreshStats();
            RefreshSelectionChrome();
        }
        finally
        {
            _refreshing = false;
        }
        // Started after the guard is released and not awaited; it only fills rows whose metadata
        // was not found in the cache.
        _ = LoadMetadataAsync();
    }

    /// <summary>
    /// Two fixed rows (all studies, no folder) come first, followed by the folder tree in
    /// depth-first order.
    /// </summary>
    private void RefreshSidebar()
    {
        _folderRows.Clear();
        var all = AllStudies;
        _folderRows.Add(new StudyFolderRow
        {
            Label = Loc.T("Etudes.ToutesEtudes"),
            Icon = "IconBooksVerticalFill",
            Count = all.Count,
            IsSelected = _selectedFolder == null && !_orphanSelected
        });
        _folderRows.Add(new StudyFolderRow
        {
            IsOrphan = true,
            Label = Loc.T("Etudes.SansDossier"),
            Icon = "IconTray",
            Count = all.Count(e => e.FolderId == null),
            IsSelected = _orphanSelected
        });
        // A collapsed folder keeps its own row but its subtree is skipped: with A holding B
        // holding C and B collapsed, the rows are A at depth 0 and B at depth 1, and C is left
        // out. Counts always include the whole subtree, even when it is collapsed.
        void Walk(Guid? parent, int depth)
        {
            foreach (var folder in Store.ChildFolders(parent))
            {
                var children = Store.ChildFolders(folder.Id);
                var collapsed = _collapsed.Contains(folder.Id);
                _folderRows.Add(new StudyFolderRow
                {
                    FolderId = folder.Id,
                    Label = folder.Name,
                    Icon = "IconFolderFill",
                    Count = Store.EntriesInFolderRecursive(folder.Id).Count,
                    Depth = depth,
                    HasChildren = children.Count > 0,
                    IsCollapsed = collapsed,
                    IsSelected = _selectedFolder == folder.Id
                });
                if (children.Count > 0 && !collapsed)
                    Walk(folder.Id, depth + 1);
            }
        }
        Walk(null, 0);
    }

    private void RefreshList()
    {
        var filtered = FilteredStudies();
        _rows.Clear();
        foreach (var entry in filtered)
        {
            // Rows without cached metadata start with zero counts, an empty preview and
            // MetadataLoaded false, so LoadMetadataAsync picks them up.
            var meta = Store.CachedMeta(entry);
            _rows.Add(new StudyRow
            {
                Id = entry.Id,
                Title = entry.Title,
                FilePath = entry.FilePath,
                Side = entry.StudyColor,
                FolderPath = entry.FolderId is { } fid ? NullIfEmpty(Store.FolderPathName(fid)) : null,
                ModifiedAt = entry.ModifiedAt,
                MetadataLoaded = meta != null,
                MainLine = meta?.MainLineCount ?? 0,
                Variations = meta?.VariationCount ?? 0,
                PreviewMoves = meta == null ? string.Empty : StudyMetadataBuilder.FormatPreview(meta.FirstMoves, default(DocumentOrigin))
            });
        }
        SectionTitle.Text = CurrentSectionTitle();
        SectionCount.Text = "(" + filtered.Count + ")";
        var empty = filtered.Count == 0;
        EmptyState.IsVisible = empty;
        Rows.IsVisible = !empty;
        // The empty-state text depends on the scope: a folder, the orphan group, or the whole
        // library.
        if (empty)
        {
            if (_selectedFolder != null)
            {
                EmptyTitle.Text = Loc.T("Etudes.DossierVide");
                EmptyBody.Text = Loc.T("Etudes.DossierContientAucuneEtude2");
            }
            else if (_orphanSelected)
            {
                EmptyTitle.Text = Loc.T("Etudes.AucuneEtudeOrpheline");
                EmptyBody.Text = Loc.T("Etudes.ToutesTesEtudesDeja");
            }
            else
            {
                EmptyTitle.Text = Loc.T("Etudes.AucuneEtude");
                EmptyBody.Text = Loc.T("Etudes.CreeTonPremierRepertoire");
            }
        }
    }

    private void RefreshStats()
    {
        StatsBanner.ItemsSource = new[]
        {
            new TuileStat(AllStudies.Count.ToString(CultureInfo.InvariantCulture), Loc.T("Etudes.Etudes")),
            new TuileStat(Store.Folders.Count.ToString(CultureInfo.InvariantCulture), "dossiers"),
            new TuileStat("0", Loc.T("Etudes.DrillsCumules"))
        };
    }

    private static IBrush? Brush(string key) => Application.Current?.FindResource(key) as IBrush;

    /// <summary>
    /// Works on a snapshot of the rows still missing metadata, taken when the method starts, and
    /// processes them one by one.
    /// </summary>
    private async Task LoadMetadataAsync()
    {
        var pending = _rows.Where(r => !r.MetadataLoaded).ToList();
        if (pending.Count == 0)
            return;
        foreach (var row in pending)
        {
            var path = row.FilePath;
            var id = row.Id;
            // Reading and counting each document runs on the thread pool, one file at a time.
            var (mainLine, variations, firstMoves, origin) = await Task.Run(() =>
            {
                var pgn = PgnText.Read(path);
                var (main, pvCount, first) = StudyMetadataBuilder.Analyze(pgn);
                return (main, pvCount, first, StudyMetadataBuilder.OriginOf(pgn));
            }).ConfigureAwait(true);
            // The result is cached in the store even when the row has left the list in the
            // meantime, so a later RefreshList can use it.
            Store.StoreMeta(id, new StoreMeta
            {
                MainLineCount = mainLine,
                VariationCount = variations,
                FirstMoves = firstMoves,
                ComputedAt = DateTime.Now
            });
            var idx = _rows.IndexOf(row);
            // The row is no longer shown, for example because a refresh rebuilt the list during
            // the await.
            if (idx < 0)
                continue;
            row.MetadataLoaded = true;
            row.MainLine = mainLine;
            row.Variations = variations;
            row.PreviewMoves = StudyMetadataBuilder.FormatPreview(firstMoves, origin);
            // Assigning the same instance back at its index raises a Replace notification, which
            // makes the list redraw the updated row.
            _rows[idx] = row;
        }
        // The detail pane is refreshed once, after every pending row has been handled.
        RefreshDetail();
    }

    private void OnHome(object? sender, RoutedEventArgs e) => HomeRequested?.Invoke(this, EventArgs.Empty);

    private static StudyFolderRow? RowOf(object? sender) =>
        (sender as Control)?.DataContext as StudyFolderRow;

    private void OnFolderPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press changes the selection.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;
        if (RowOf(sender) is not { } row)
            return;
        _selectedFolder = row.FolderId;
        _orphanSelected = row.IsOrphan;
        // The list selection is cleared because the rows are about to be rebuilt for the new
        // scope.
        Rows.Selection.Clear();
        Refresh();
    }

    private void OnToggleCollapse(object? sender, RoutedEventArgs e)
    {
        // Applies only to folder rows that have children.
        if (RowOf(sender) is not { FolderId: { } id, HasChildren: true })
            return;
        // Remove returns false when the id was absent, so the id is added instead; this toggles
        // the collapsed state.
        if (!_collapsed.Remove(id))
            _collapsed.Add(id);
        // Marked handled so parent handlers do not also react to this click.
        e.Handled = true;
        Refresh();
    }

    private void OnNewFolder(object? sender, RoutedEventArgs e) => CreateFolder(null);
}
