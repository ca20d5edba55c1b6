/*
 * Code-behind for a game library browser: it pushes the owner's data into child controls and turns
 * their interactions into plain events for the owner. The constructor attaches code-built menu
 * flyouts to toolbar buttons and forwards the games table's events onto the view's own events. It
 * then builds the initial menus and chrome. Set methods and properties store the incoming state,
 * usually as a copy, and rebuild only the chrome that depends on it. Sorting has two modes, a
 * clicked table column or a named sort option, and the sort menu only shows a checkmark in the
 * second mode.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Theme;

namespace Dallenex.Windows.Views.Library;

public partial class LibraryView : UserControl
{
    /// <summary>
    /// Outward events for the owning screen; this view does not act on them. Several are raised by
    /// forwarding the identically named events of the games table.
    /// </summary>
    public event Action? HomeRequested;
    public event Action? BackRequested;
    public event Action? AnalyzeRequested;
    public event Action<bool>? SidebarVisibilityChanged;
    public event Action<string>? SearchTextChanged;
    public event Action? ImportUrlRequested;
    public event Action<YearMonth?>? MonthSelected;
    public event Action<LibraryFilters>? FiltersChanged;
    public event Action<string>? SaveViewCommitted;
    public event Action? EditCurrentViewRequested;
    public event Action? ClearInsightsFilterRequested;
    public event Action? GoToAllRequested;
    public event Action<LibraryAccount, bool>? AccountActiveChanged;
    public event Action? ManageAccountsRequested;
    public event Action? RefreshRequested;
    public event Action? QueueRequested;
    public event Action<int>? GameOpenRequested;
    public event Action<IReadOnlyList<int>>? SelectionChanged;
    public event Action<GameTableSortKey, bool>? SortRequested;
    public event Action<string>? SortOptionChanged;
    public event Action? LoadMoreRequested;
    public event Action<IReadOnlyList<int>>? RowsAnalyzeRequested;
    public event Action<IReadOnlyList<int>>? RowsForceReanalyzeRequested;
    public event Action<IReadOnlyList<int>>? RowsExportPdfRequested;
    public event Action<int>? RowCopyUrlRequested;
    public event Action<IReadOnlyList<int>, Guid?>? RowsMoveToFolderRequested;
    public event Action<IReadOnlyList<int>, Guid>? RowsToggleTagRequested;
    public event Action<IReadOnlyList<int>>? RowsDeleteRequested;
    public event Action<IReadOnlyList<int>, Guid?>? RowsAddToLibraryRequested;
    public event Action? OpenSelectedRequested;
    public event Action? ExportPdfRequested;
    public event Action? ExportPgnRequested;
    public event Action? DeleteSelectedRequested;
    public event Action? ClearSelectionRequested;
    public event Action<Guid?>? AddToLibraryRequested;
    public event Action<Guid>? AddTagRequested;
    public event Action? ConnectAccountRequested;
    public event Action? ConsultPseudoRequested;
    public event Action? ImportPgnRequested;
    public event Action? ResetFiltersRequested;

    private bool _sidebarVisible = true;
    private int _selectedCount;
    private bool _offline;
    private bool _loading;
    private bool _placeIsTag;
    private string _sortOptionId = "datePartie";
    private bool _placeSaveableAsView = true;
    private YearMonth? _selectedMonth;
    /// <summary>
    /// Defaults to the 24 most recent months until SetMonths supplies a list.
    /// </summary>
    private IReadOnlyList<YearMonth> _months = YearMonth.Recent(24);
    private readonly List<LibraryAccount> _accounts = [];
    private readonly List<LibraryFolderRef> _folders = [];
    private readonly List<LibraryTag> _tags = [];
    /// <summary>
    /// These flyouts are created in code and attached to their buttons in the constructor, after
    /// InitializeComponent has created the named buttons.
    /// </summary>
    private readonly MenuFlyout MonthFlyout = new();
    private readonly MenuFlyout FiltersFlyout = new();
    private readonly MenuFlyout AccountsFlyout = new();
    private readonly MenuFlyout AddToLibraryFlyout = new();
    private readonly MenuFlyout TagsFlyout = new();
    private Flyout? _saveViewFlyout;
    private TextBox? _saveViewNameBox;
    private Button? _saveViewCommitButton;
    private DispatcherTimer? _searchDebounce;

    /// <summary>
    /// A single instance that is mutated in place and never replaced, so the owner can keep a
    /// reference to it. ResetFilters clears it through Reset.
    /// </summary>
    public LibraryFilters Filters { get; } = new();

    public LibraryView()
    {
        // Resizing the view recalculates the preview width.
        SizeChanged += (_, _) => AdapterLargeurApercu();
        InitializeComponent();
        MonthMenuButton.Flyout = MonthFlyout;
        FiltersMenuButton.Flyout = FiltersFlyout;
        AccountsMenuButton.Flyout = AccountsFlyout;
        AddToLibraryButton.Flyout = AddToLibraryFlyout;
        TagsMenuButton.Flyout = TagsFlyout;

        // Double-click style opens (GameOpenRequested) and row-menu opens (RowOpenRequested) from
        // the table both surface as the same GameOpenRequested.
        Table.GameOpenRequested += i => GameOpenRequested?.Invoke(i);
        Table.SortRequested += (k, asc) => SortRequested?.Invoke(k, asc);
        Table.LoadMoreRequested += () => LoadMoreRequested?.Invoke();
        // The new count is stored before the selection chrome is refreshed and before outside
        // listeners hear of the change.
        Table.SelectionChangedEvent += indexes =>
        {
            _selectedCount = indexes.Count;
            RefreshSelectionChrome();
            SelectionChanged?.Invoke(indexes);
        };
        Table.RowOpenRequested += i => GameOpenRequested?.Invoke(i);
        Table.RowsAnalyzeRequested += r => RowsAnalyzeRequested?.Invoke(r);
        Table.RowsForceReanalyzeRequested += r => RowsForceReanalyzeRequested?.Invoke(r);
        Table.RowsExportPdfRequested += r => RowsExportPdfRequested?.Invoke(r);
        Table.RowCopyUrlRequested += i => RowCopyUrlRequested?.Invoke(i);
        Table.RowsMoveToFolderRequested += (r, f) => RowsMoveToFolderRequested?.Invoke(r, f);
        Table.RowsToggleTagRequested += (r, t) => RowsToggleTagRequested?.Invoke(r, t);
        Table.RowsDeleteRequested += r => RowsDeleteRequested?.Invoke(r);
        Table.RowsAddToLibraryRequested += (r, f) => RowsAddToLibraryRequested?.Invoke(r, f);

        // Builds the initial menus. No column sort is active yet, so the default option
        // "datePartie" starts checked.
        BuildMonthMenu();
        BuildFiltersMenu();
        RefreshSortMenu(columnSortActive: false);
        RefreshAccountsChrome();
        RefreshBatchMenus();
        RefreshPreviewChrome();
    }

    /// <summary>
    /// Exposes the inner controls so the owner can reach members this view does not wrap.
    /// </summary>
    public GameTable GamesTable => Table;
    public PlacesSidebar PlacesSidebarControl => Sidebar;

    public object? ToolbarTrailingContent
    {
        get => ToolbarTrailing.Content;
        set => ToolbarTrailing.Content = value;
    }

    public void SetTitle(string title) => TitleText.Text = title;
    public void SetBackButtonVisible(bool visible) => BackButton.IsVisible = visible;
    /// <summary>
    /// Replacing the rows zeroes the local selected count and refreshes the selection chrome.
    /// SelectionChanged is not raised from here.
    /// </summary>
    public void SetGames(IReadOnlyList<GameRow> games) { Table.SetGames(games); _selectedCount = 0; RefreshSelectionChrome(); }
    public void SetPlaces(IReadOnlyList<PlaceSection> sections, BrowserPlace current) => Sidebar.SetSections(sections, current);
    public void SetFooter(string countLabel, bool showLoadMore = false, bool isLoading = false) =>
        Table.SetFooter(countLabel, showLoadMore, isLoading);
    public void SetSort(GameTableSortKey? key, bool ascending)
    {
        Table.SetSort(key, ascending);
        // Only a non-null key counts as a column sort. Passing null restores the checkmark on the
        // named option.
        RefreshSortMenu(columnSortActive: key.HasValue);
    }

    public string SortOptionId
    {
        get => _sortOptionId;
        // The value is sanitized before storing, and the menu refresh treats the new option as the
        // active sort.
        set { _sortOptionId = LibrarySort.Sanitize(value); RefreshSortMenu(columnSortActive: false); }
    }

    private void RefreshSortMenu(bool columnSortActive)
    {
        // While a column sort is active, all three items are unchecked. Otherwise, only the item
        // matching the stored id is checked. For example, the id "joueur" checks SortPlayerItem
        // alone.
        SortRecentItem.IsChecked = !columnSortActive && _sortOptionId == "recentlyOpened";
        SortGameDateItem.IsChecked = !columnSortActive && _sortOptionId == "datePartie";
        SortPlayerItem.IsChecked = !columnSortActive && _sortOptionId == "joueur";
    }

    public string SearchText
    {
        get => SearchBox.Text ?? string.Empty;
        set => SearchBox.Text = value;
    }

    public bool SidebarVisible
    {
        get => _sidebarVisible;
        set
        {
            _sidebarVisible = value;
            Sidebar.IsVisible = value;
            SidebarDivider.IsVisible = value;
            // An 8-unit left gap separates the content from the visible sidebar. With the sidebar
            // hidden, the gap is removed.
            ContentArea.Margin = value ? new Thickness(8, 0, 0, 0) : new Thickness(0);
            SidebarIcon.Icon = value ? "IconSidebarLeft" : "IconSidebarSquaresLeft";
            // The tooltip describes the action the toggle will take, so a visible sidebar gets the
            // collapse text.
            ToolTip.SetTip(SidebarToggle, Loc.T(value ? "Bibliotheque.ReplierSidebar" : "Bibliotheque.DeplierSidebar"));
        }
    }

    public void SetAccounts(IReadOnlyList<LibraryAccount> accounts)
    {
        // The entries are copied into the view's own list, so later changes to the caller's list
        // do not reach the view.
        _accounts.Clear();
        _accounts.AddRange(accounts);
        RefreshAccountsChrome();
    }

    public IReadOnlyList<LibraryAccount> Accounts => _accounts;

    /// <summary>
    /// If selected is omitted, the current month selection is cleared. Unlike the SelectedMonth
    /// setter, this does not refresh the save-view button.
    /// </summary>
    public void SetMonths(IReadOnlyList<YearMonth> months, YearMonth? selected = null)
    {
        _months = months;
        _selectedMonth = selected;
        BuildMonthMenu();
    }

    public YearMonth? SelectedMonth
    {
        get => _selectedMonth;
        set { _selectedMonth = value; BuildMonthMenu(); RefreshSaveViewButton(); }
    }

    public void RefreshFilters() { BuildFiltersMenu(); RefreshSaveViewButton(); }
    /// <summary>
    /// Clears filters, month and search text together. The month field is set directly, and the
    /// month and filter menus are then rebuilt explicitly.
    /// </summary>
    public void ResetFilters()
    {
        Filters.Reset();
        _selectedMonth = null;
        SearchBox.Text = string.Empty;
        BuildMonthMenu();
        RefreshFilters();
    }

    public void SetOffline(bool offline)
    {
        // The refresh button's state is recomputed whenever the offline or loading flag changes.
        _offline = offline;
        OfflineBadge.IsVisible = offline;
        OfflineDivider.IsVisible = offline;
        RefreshRefreshButton();
    }

    public void SetLoading(bool loading)
    {
        _loading = loading;
        // Toggles the "spinning" style class on the icon instead of swapping the icon.
        RefreshIcon.Classes.Set("spinning", loading);
        RefreshRefreshButton();
    }

    public void SetQueue(bool running, int done = 0, int total = 0)
    {
        // With running true, done 3 and total 10, the label shows "3/10". When not running, the
        // label is hidden and emptied.
        QueueIcon.Icon = running ? "IconTrayFullFill" : "IconTray";
        QueueLabel.IsVisible = running;
        QueueLabel.Text = running ? $"{done}/{total}" : string.Empty;
    }

    public void SetFolders(IReadOnlyList<LibraryFolderRef> folders)
    {
        _folders.Clear();
        _folders.AddRange(folders);
        // The table and the batch menus are both fed from the copied list, so they stay in step.
        Table.SetFolders(_folders);
        RefreshBatchMenus();
    }

    public void SetTags(IReadOnlyList<LibraryTag> tags)
    {
        _tags.Clear();
        _tags.AddRange(tags);
        Table.SetTags(_tags);
        RefreshBatchMenus();
    }

    public bool BatchOnlineActionsVisible
    {
        // The button's own visibility is the stored state, so the getter reflects any direct
        // change to it.
        get => AddToLibraryButton.IsVisible;
        set => AddToLibraryButton.IsVisible = value;
    }

    public bool BatchLocalActionsVisible
    {
        // Only DeleteButton is read back. The setter keeps all three buttons in step, so one
        // stands for the group.
        get => DeleteButton.IsVisible;
        set
        {
            DeleteButton.IsVisible = value;
            ExportPgnButton.IsVisible = value;
            TagsMenuButton.IsVisible = value;
        }
    }

    /// <summary>Mini-vignette + études de la position du plateau courant.</summary>
    public void ShowPositionStudies(string libelle, IReadOnlyList<EtudeTrouvee> etudes, string? fen = null, string compte = "")
    {
        // The banner shows when there is a non-empty FEN or at least one study. With a null FEN
        // and no studies, it is hidden.
        PositionBanner.IsVisible = (fen is not null && fen.Length > 0) || etudes.Count > 0;
        // The miniature's FEN is only replaced when a new one is given. Otherwise it keeps its old
        // position and is simply hidden.
        if (fen is not null && fen.Length > 0) PositionMiniature.Fen = fen;
        PositionMiniature.IsVisible = fen is not null && fen.Length > 0;
        PositionCount.Text = compte;
        PositionBannerLabel.Text = libelle;
        PositionBannerLabel.IsVisible = etudes.Count > 0;
        PositionStudies.ItemsSource = etudes;
    }

    public event Action? EditPositionQueryRequested;
    public event Action? ClearPositionSearchRequested;

    /// <summary>
    /// Routed-event handlers that only re-raise the matching outward event.
    /// </summary>
    private void OnEditPositionQuery(object? sender, RoutedEventArgs e)
        => EditPositionQueryRequested?.Invoke();

    private void OnClearPositionSearch(object? sender, RoutedEventArgs e)
        => ClearPositionSearchRequested?.Invoke();
}
