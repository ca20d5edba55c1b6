using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.ViewModels;
using Dallenex.Windows.Views.Library;

namespace Dallenex.Windows.Views;

public partial class MainWindow
{
	private async Task SwitchLibraryMode(string mode)
    {
        if (_library == null)
        {
            return;
        }

		// Counted before any await, so each recomposition is recorded even if a later step throws.
		RecompositionsDeLaTable++;
        _libraryMode = mode;
		var all = (await LibraryService.Store.GetGamesAsync()).ToList();
		var folders = await LibraryService.Store.GetFoldersAsync();
        var composition = ComposeForPlace(all);
		// Avant la recomposition même : le filtre de la liste lit _ephemeralIds.
		_ephemeralIds = composition.ShownEphemeralIds;
		// The position search must be refreshed before filtering, because PlaceFilter reads
		// _positionGameIds.
		await RafraichirRechercheDePositionAsync();
		var mine = MyUsernames();
		_visible = SortLibraryRecords(ApplyLibraryFilters(PlaceFilter.Apply(
			composition.Shown, _place, _ephemeralIds, LibraryService.Store.SmartFolders,
			IsRecordAnalyzed,
			mine, _positionGameIds)));
		TraceRows("apres recomposition");
        // The selection is cleared before SetGames, so rows from the previous place are not kept
        // selected in the new list.
        if (_clearSelectionOnNextPaint)
        {
            _clearSelectionOnNextPaint = false;
            _library.GamesTable.ClearSelection();
            _librarySelection.Clear();
        }
        var rows = _visible.Select(r => RowFor(r, mine)).ToList();
        _library.SetGames(rows);
		// Fire-and-forget: opening names and online analysis fill in after the rows are shown, and
		// the list is not held up waiting for them.
		_ = ResolveOpeningNames(rows);
		_ = ResolveOnlineAnalysisAsync(_visible, all);
		var ephemeralHere = _visible.Count(r => _ephemeralIds.Contains(r.Id));
		// The footer names how many of the visible games are fetched online; the part is dropped
		// when there are none.
		_library.SetFooter($"{_visible.Count}{(_visible.Count > 1 ? Loc.T("Fenetre.Parties") : Loc.T("Fenetre.Partie"))}{(ephemeralHere > 0 ? $" · {ephemeralHere} en ligne" : "")}",
			CanLoadMoreOnline(), _unifiedFetching);
		if (_place.Kind == BrowserPlaceKind.SavedView
			&& LibraryService.Store.SmartFolders.All.FirstOrDefault(f => f.Id == _place.Id) is { } sf)
		{
			_library.SetSavedViewBanner(sf.Name, CriteriaSummary(sf.Criteria));
		}
		else _library.SetSavedViewBanner(null, null);
		_library.SetInsightsBanner(_insightsCriteria is { } ic ? InsightsPrefilterLabel(ic) : null);
		_library.SetSaveViewPlace(_place.IsSaveableAsView, _place.Kind == BrowserPlaceKind.Tag);
		if (_visible.Count == 0)
		{
			_library.ShowEmptyState(LibraryEmptyReason(all.Count), HasToolbarFilters, _insightsCriteria != null, CanLoadMoreOnline());
		}
		else _library.HideEmptyState();
		RefreshPlaces(all, composition.Corpus, folders);
        RefreshBatchBarShape();
        ApplyBatchStateToRows();
        RefreshLibraryPreview();
    }

	// True when the screen is filtered by a control living IN the toolbar — a period, the
	// search or the filter panel. The blue smart-folder filters have their own banner and
	// are told apart by the caller.
	private bool HasToolbarFilters
	{
		get
		{
			// The period and the search text decide on their own, so they report a filter even
			// before the library view exists.
			if (!_selectedMonth.HasValue && _librarySearch.Trim().Length <= 0)
			{
				if (_library is null)
				{
					return false;
				}
				var filters = _library.Filters;
				// Each toolbar filter counts as active only while it narrows its set: fewer than
				// the four time classes or three result buckets means some are unticked, and "all"
				// means no analysis filter.
				return filters.TimeClasses.Count < 4 || filters.Results.Count < 3
					|| filters.OnlyNonImported || filters.OnlyInAnalysisQueue || filters.AnalysisId != "all";
			}
			return true;
		}
	}

	// Why the list is empty, decided from the current place and the active filters.
	private LibraryEmptyStateKind LibraryEmptyReason(int storeCount)
	{
		// Missing accounts come first: with no active account an online place can never show
		// anything, whatever the filters.
		if (_place.Kind == BrowserPlaceKind.Online && ActiveOnlineAccounts().Count == 0)
		{
			return LibraryEmptyStateKind.NoAccounts;
		}
		// A position search explains itself before the generic filter reason, since an empty
		// result there means the position was not found or the index is still building.
		if (_place.IsPositionSearch)
		{
			// L'index se construit : le rang de CETTE position n'existe pas encore.
			return Dallenex.Windows.Services.LibraryService.Store.IsRebuildingIndex
				? LibraryEmptyStateKind.PositionIndexEnConstruction
				: LibraryEmptyStateKind.PositionIntrouvable;
		}
		if (HasToolbarFilters || _insightsCriteria != null)
		{
			return LibraryEmptyStateKind.FilteredOut;
		}
		if (_place.Kind == BrowserPlaceKind.Online)
		{
			return LibraryEmptyStateKind.OnlineNothingLoaded;
		}
		return _place.Kind switch
		{
			BrowserPlaceKind.Folder => LibraryEmptyStateKind.EmptyFolder,
			BrowserPlaceKind.Tag => LibraryEmptyStateKind.EmptyTag,
			BrowserPlaceKind.Unfiled => LibraryEmptyStateKind.NothingUnfiled,
			BrowserPlaceKind.SavedView => LibraryEmptyStateKind.EmptySavedView,
			_ => LibraryEmptyStateKind.Empty
		};
	}

	// The era chips narrow whatever place is showing — the corpus view is just the everything
	// case, so the corpus and a saved view are filtered by exactly the same rule.
	private List<LibraryGameRecord> ApplyLibraryFilters(List<LibraryGameRecord> records)
    {
        if (_library is null)
        {
            return records;
        }
        var insights = _insightsCriteria;
        if (insights != null)
        {
            // The analyzed set is built from the records still in hand, so the insights prefilter
            // judges analysis state on this same list.
            records = SmartFolderStore.Apply(records, insights, records
                .Where(IsRecordAnalyzed)
                .Select(r => r.Id)
                .ToHashSet(), MyUsernames());
        }
        if (_selectedMonth is { } month)
        {
            records = records.Where(r => r.Date is { } d && d.Year == month.Year && d.Month == month.Month).ToList();
        }

        var filters = _library.Filters;
        if (filters.TimeClasses.Count < 4)
        {
            // A game whose time class cannot be inferred from its time control is kept, so
            // unticking classes never hides games with no usable time control.
            records = records.Where(r => LibraryQuery.InferTimeClass(r.TimeControl) is not { } time || filters.TimeClasses.Contains(time)).ToList();
        }
        if (filters.Results.Count < 3)
        {
            // A fresh criteria record is passed so the result bucket comes only from the result
            // and the user's handles, not from any saved-view setting.
            var neutral = new SmartFolderCriteriaRecord();
            var mine = MyUsernames();
            records = records.Where(r => filters.Results.Contains(LibraryQuery.ResultBucket(r.Result, r.White, r.Black, neutral, mine))).ToList();
        }
        if (filters.OnlyNonImported)
        {
            // "Only non-imported" keeps just the games fetched online for this screen; it relies
            // on _ephemeralIds having been set before this runs.
            records = records.Where(r => _ephemeralIds.Contains(r.Id)).ToList();
        }
        if (filters.AnalysisId == "analyzed")
        {
            records = records.Where(IsRecordAnalyzed).ToList();
        }
        else if (filters.AnalysisId == "notAnalyzed")
        {
            records = records
                .Where(r => !IsRecordAnalyzed(r))
                .ToList();
        }

		// The search is trimmed, so a query of blanks filters nothing, in step with
		// HasToolbarFilters.
		var needle = _librarySearch.Trim();
		if (needle.Length > 0)
		{
			records = records.Where(r => ContainsIgnoreCase(r.White, needle) || ContainsIgnoreCase(r.Black, needle)
				|| ContainsIgnoreCase(r.EcoName, needle) || ContainsIgnoreCase(r.EcoCode, needle)).ToList();
		}
		return records;
	}

	private static bool IsRecordAnalyzed(LibraryGameRecord r)
		=> r.AnalysisCacheKey is { } key && LibraryService.Cache.IsAnalyzed(key);

	// The user's own handles, normalized once for every comparison.
	private static IReadOnlySet<string> MyUsernames()
		=> SmartFolderStore.NormalizeUsernames(AppSettings.Current.Accounts
			.Where(a => a.IsMine).Select(a => a.Username));

	private List<LibraryGameRecord> SortLibraryRecords(List<LibraryGameRecord> records)
	{
		// A column header sort, once chosen, takes over from the sort stored in the settings.
		if (_librarySortKey is { } key)
		{
			return LibraryQuery.Sort(records, key, _librarySortAscending);
		}
		return LibrarySort.Sanitize(AppSettings.Current.LibrarySortId) switch
		{
			"recentlyOpened" => records
				.OrderByDescending(r => _ephemeralIds.Contains(r.Id) ? r.Date ?? DateTime.MinValue : r.AddedAt)
				.ThenBy(r => r.Id)
				.ToList(),
			"joueur" => records
				.OrderBy(r => r.White, StringComparer.CurrentCultureIgnoreCase)
				.ThenBy(r => r.Id)
				.ToList(),
			// Default: newest game first.
			_ => records
				.OrderByDescending(r => r.Date ?? DateTime.MinValue)
				.ThenBy(r => r.Id)
				.ToList()
		};
	}

	private GameRow RowFor(LibraryGameRecord r, IReadOnlySet<string> mine)
	{
		var row = new GameRow
		{
			Key = r.Id.ToString(),
			Url = r.Url,
			YouAreWhite = mine.Contains(r.White.Trim().ToLowerInvariant()),
			YouAreBlack = mine.Contains(r.Black.Trim().ToLowerInvariant()),
			White = r.White,
			Black = r.Black,
			WhiteElo = r.WhiteElo,
			BlackElo = r.BlackElo,
			Result = r.Result,
			Date = r.Date,
			EcoCode = r.EcoCode,
			EcoName = r.EcoName,
			TimeControl = r.TimeControl,
			MoveCount = (Studies.StudyMetadataBuilder.Analyze(r.Pgn).Plies + 1) / 2,
			Source = r.Platform switch
			{
				"lichess" => GameSourceKind.Lichess,
				"chesscom" => GameSourceKind.Chesscom,
				_ => GameSourceKind.Local
			},
			Tags = LibraryService.Tags.Resolve(r.TagIds).Select(t => new LibraryTag
			{
				Id = t.Id,
				Name = t.Name,
				Color = Enum.TryParse<TagColorKind>(t.Color.ToString(), true, out var kind) ? kind : default
			}).ToList()
		};
		if (r.AnalysisCacheKey is { } cachedKey)
		{
			// A cache key marks the row analyzed up front; PoserChiffresDAnalyse then lowers it to
			// Partial or None when the figures are missing.
			row.AnalysisState = AnalysisRowState.Analyzed;
			PoserChiffresDAnalyse(row, cachedKey, DocumentOrigin.FromPgn(r.Pgn));
		}
		return row;
	}

	// Sets the accuracy and move-quality figures of a row from the analysis cache. Real
	// figures only: without them the row shows nothing, and a partial analysis is flagged
	// with its coverage.
	private static void PoserChiffresDAnalyse(GameRow row, string key, DocumentOrigin origin)
	{
		if (LibraryService.Cache.FiguresFor(key, origin) is { } figures)
		{
			row.AnalysisState = AnalysisRowState.Analyzed;
			row.WhiteAccuracy = figures.WhiteAccuracy;
			row.BlackAccuracy = figures.BlackAccuracy;
			row.Brilliant = figures.Brilliant;
			row.Excellent = figures.Excellent;
		}
		else
		{
			row.WhiteAccuracy = null;
			row.BlackAccuracy = null;
			row.Brilliant = 0;
			row.Excellent = 0;
			if (LibraryService.Cache.PartialCoverageFor(key) is { } coverage)
			{
				// For example, coverage of 12 out of 40 shows "Partielle · 12/40".
				row.PartialText = $"Partielle · {coverage.Item1}/{coverage.Item2}";
				row.AnalysisState = AnalysisRowState.Partial;
			}
			else
			{
				row.PartialText = "Analyse partielle";
				row.AnalysisState = AnalysisRowState.None;
			}
		}
	}

	public void RafraichirLigneAnalysee(string cacheKey)
	{
		// A null or empty key would match every record without a key, so it is turned away here.
		if (_library is not { } library || cacheKey is not { Length: > 0 } key) return;
		var rows = library.GamesTable.Games;
		foreach (var record in _visible)
		{
			if (!string.Equals(record.AnalysisCacheKey, key, StringComparison.Ordinal)) continue;
			var rowKey = record.Id.ToString();
			// One record may match several rows with the same key, so every matching row is
			// updated.
			foreach (var row in rows)
			{
				if (!string.Equals(row.Key, rowKey, StringComparison.Ordinal)) continue;
				row.AnalysisState = AnalysisRowState.Analyzed;
				PoserChiffresDAnalyse(row, key, DocumentOrigin.FromPgn(record.Pgn));
			}
		}
	}

	// Pushes the accounts, then this session's extra accounts, into the titlebar pill.
	private void RefreshLibraryAccounts()
	{
		if (_library is null)
		{
			return;
		}
		var accounts = AppSettings.Current.Accounts.Select(ToLibraryAccount).ToList();
		// Session accounts are appended after the saved ones, so the saved accounts keep their
		// places in the pill.
		accounts.AddRange(_sessionAccounts);
		_library.SetAccounts(accounts);
	}

	// Traces the visibility flags of the saved accounts and of the pills shown for them.
	private void TraceAccounts(string moment)
	{
		Trace(AccountVisibility.Journal("réglages · " + moment,
			AppSettings.Current.Accounts.Select(a => new AccountVisibility.AccountState(a.Username, a.IsActive, false))));
		Trace(AccountVisibility.Journal("pilules  · " + moment,
			(_library?.Accounts ?? Array.Empty<LibraryAccount>()).Select(a => new AccountVisibility.AccountState(a.Username, a.IsActive, a.IsEphemeral))));
	}

	// Fills the missing opening NAMES from the core's table. On a miss or a failure the
	// EcoName stays as it was.
	private async Task ResolveOpeningNames(IReadOnlyList<GameRow> rows)
	{
		var codes = rows
			.Where(r => !string.IsNullOrEmpty(r.EcoCode)
				&& (string.IsNullOrWhiteSpace(r.EcoName) || r.EcoName.Equals("Undefined", StringComparison.OrdinalIgnoreCase)))
			.Select(r => r.EcoCode!)
			.Distinct()
			.ToList();
		if (codes.Count == 0)
		{
			return;
		}
		IReadOnlyDictionary<string, string> names;
		try
		{
			names = await new CoreClient().EcoNamesAsync(codes);
			// The lookup finishes off the UI thread; the rows are bound to the view, so their
			// names are set on the UI thread.
			Dispatcher.UIThread.Post(() =>
			{
				foreach (var row in rows)
				{
					if (!string.IsNullOrEmpty(row.EcoCode)
						&& names.TryGetValue(row.EcoCode.ToUpperInvariant(), out var name)
						&& !string.IsNullOrEmpty(name))
					{
						row.EcoName = name;
					}
				}
			});
		}
		catch
		{
		}
	}

	private void OpenRowAt(int index)
	{
		if (index < 0 || index >= _visible.Count)
		{
			return;
		}
		var record = _visible[index];
		if (_ephemeralIds.Contains(record.Id))
		{
			// A game fetched for the opponent view: no stored record behind it, so it is opened
			// as an unsaved document — the PGN travels with the tab, nothing is imported.
			if (OpenGame(@record.Pgn, @record.DisplayTitle) is { } onlineWindow)
			{
				// A null id keeps the window from tying itself to a stored record that does not
				// exist.
				onlineWindow.LibraryGameId = null;
				if (!string.IsNullOrWhiteSpace(record.Url))
				{
					RecentGames.AddOnline(record.Url, record.White, record.Black, record.Platform);
				}
			}
			return;
		}
		// The ply comes only from the "By position" results; elsewhere the game opens at its
		// start.
		int? plyDOuverture = _positionPlies != null && _positionPlies.TryGetValue(record.Id, out var ply) ? ply : null;
		OpenLibraryGame(record, plyDOuverture);
	}

	// Opens the game at its start (or the given ply) and ties the window to the record.
	// plyDOuverture vient des colonnes mises en cache de CE rang (lieu « Par position »).
	public GameWindow? OpenLibraryGame(LibraryGameRecord record, int? plyDOuverture = null)
	{
		if (OpenGame(record.Pgn, record.DisplayTitle, plyDOuverture: plyDOuverture) is not { } window)
		{
			return null;
		}
		window.LibraryGameId = record.Id;
		return window;
	}
}
