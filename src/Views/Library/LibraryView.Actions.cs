/*
 * Handles the library view's user actions. Most handlers only raise the matching event for the
 * owner to act on, while a few first change local state: sidebar visibility, filters, table
 * columns and density, and the sort option. RefreshBatchMenus rebuilds the add-to-library and tags
 * flyouts from _folders and _tags, and each item raises an event carrying its id. Search typing is
 * debounced through one reused DispatcherTimer before SearchTextChanged fires. The save-view
 * flyout is committed or hidden from both keys and buttons.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Theme;

namespace Dallenex.Windows.Views.Library;

public partial class LibraryView : UserControl
{
	/// <summary>
	/// Both flyouts are cleared before being filled, so repeated calls after _folders or _tags
	/// change replace the items instead of stacking duplicates.
	/// </summary>
	private void RefreshBatchMenus()
	{
		AddToLibraryFlyout.Items.Clear();
		MenuItem root = new MenuItem
		{
			Header = "Racine (sans dossier)"
		};
		root.Click += delegate
		{
			// Null as the folder id stands for the root, with no folder.
			AddToLibraryRequested?.Invoke(null);
		};
		AddToLibraryFlyout.Items.Add(root);
		if (_folders.Count > 0)
		{
			AddToLibraryFlyout.Items.Add(new Separator());
			// A disabled item serves only as a heading above the folder entries.
			AddToLibraryFlyout.Items.Add(new MenuItem
			{
				Header = Loc.T("Bibliotheque.Dossier"),
				IsEnabled = false
			});
			foreach (LibraryFolderRef folder in _folders)
			{
				MenuItem item = new MenuItem
				{
					Header = folder.Name
				};
				item.Click += delegate
				{
					// Each closure captures its own folder from the foreach, so each menu item
					// reports the id of the folder it shows.
					AddToLibraryRequested?.Invoke(folder.Id);
				};
				AddToLibraryFlyout.Items.Add(item);
			}
		}
		TagsFlyout.Items.Clear();
		// With no tags the flyout holds a single disabled hint and the method returns early, after
		// the folder menu is already rebuilt.
		if (_tags.Count == 0)
		{
			TagsFlyout.Items.Add(new MenuItem
			{
				Header = Loc.T("Bibliotheque.AucunTagCreezSidebar"),
				IsEnabled = false
			});
			return;
		}
		foreach (LibraryTag tag in _tags)
		{
			MenuItem item = new MenuItem
			{
				Header = tag.Name
			};
			item.Click += delegate
			{
				AddTagRequested?.Invoke(tag.Id);
			};
			TagsFlyout.Items.Add(item);
		}
	}

	private void OnHomeClick(object? sender, RoutedEventArgs e)
	{
		HomeRequested?.Invoke();
	}

	private void OnBackClick(object? sender, RoutedEventArgs e)
	{
		BackRequested?.Invoke();
	}

	private void OnAnalyzeClick(object? sender, RoutedEventArgs e)
	{
		AnalyzeRequested?.Invoke();
	}

	private void OnSidebarToggle(object? sender, RoutedEventArgs e)
	{
		// The flag is flipped first, so listeners receive the new visibility.
		SidebarVisible = !SidebarVisible;
		SidebarVisibilityChanged?.Invoke(SidebarVisible);
	}

	private void OnSearchTextChanged(object? sender, TextChangedEventArgs e)
	{
		// Null text counts as empty, so the clear button is hidden when the box has no text.
		string text = SearchBox.Text ?? string.Empty;
		ClearSearchButton.IsVisible = text.Length > 0;
		RefreshSaveViewButton();
		// The timer is created lazily on the first keystroke and reused afterwards.
		if (_searchDebounce == null)
		{
			_searchDebounce = new DispatcherTimer
			{
				Interval = TimeSpan.FromMilliseconds(180.0)
			};
		}
		_searchDebounce.Stop();
		// Removing before adding keeps exactly one Tick subscription however many keystrokes
		// arrive, and Stop then Start restarts the 180 ms wait. Typing "abc" quickly therefore
		// yields one SearchTextChanged with "abc", 180 ms after the last key.
		_searchDebounce.Tick -= OnSearchDebounceTick;
		_searchDebounce.Tick += OnSearchDebounceTick;
		_searchDebounce.Start();
	}

	private void OnSearchDebounceTick(object? sender, EventArgs e)
	{
		// Stopping makes the timer fire once per pause instead of every 180 ms.
		_searchDebounce?.Stop();
		SearchTextChanged?.Invoke(SearchBox.Text ?? string.Empty);
	}

	private void OnClearSearch(object? sender, RoutedEventArgs e)
	{
		SearchBox.Text = string.Empty;
	}

	private void OnImportPgnMenu(object? sender, RoutedEventArgs e)
	{
		ImportPgnRequested?.Invoke();
	}

	private void OnImportUrlMenu(object? sender, RoutedEventArgs e)
	{
		ImportUrlRequested?.Invoke();
	}

	private void OnRefresh(object? sender, RoutedEventArgs e)
	{
		RefreshRequested?.Invoke();
	}

	private void OnQueue(object? sender, RoutedEventArgs e)
	{
		QueueRequested?.Invoke();
	}

	public void ChooseSortOption(string id)
	{
		// Listeners get the sanitized id, not the raw argument.
		_sortOptionId = LibrarySort.Sanitize(id);
		// Any column sort is cleared so the chosen option takes effect, and the sort menu is
		// redrawn to match.
		Table.SetSort(null, false);
		RefreshSortMenu(columnSortActive: false);
		SortOptionChanged?.Invoke(_sortOptionId);
	}

	private void OnSortRecentlyAdded(object? sender, RoutedEventArgs e)
	{
		ChooseSortOption("recentlyOpened");
	}

	private void OnSortGameDate(object? sender, RoutedEventArgs e)
	{
		ChooseSortOption("datePartie");
	}

	private void OnSortPlayer(object? sender, RoutedEventArgs e)
	{
		ChooseSortOption("joueur");
	}

	private void OnToggleTimeColumn(object? sender, RoutedEventArgs e)
	{
		// Reads IsChecked after the click, so the column follows the menu item's new checked
		// state.
		Table.ShowTimeControl = ColTimeItem.IsChecked;
	}

	private void OnToggleMovesColumn(object? sender, RoutedEventArgs e)
	{
		Table.ShowMoveCount = ColMovesItem.IsChecked;
	}

	private void OnDensityComfortable(object? sender, RoutedEventArgs e)
	{
		Table.CompactDensity = false;
	}

	private void OnDensityCompact(object? sender, RoutedEventArgs e)
	{
		Table.CompactDensity = true;
	}

	private void OnOpenSelected(object? sender, RoutedEventArgs e)
	{
		OpenSelectedRequested?.Invoke();
	}

	private void OnExportPdf(object? sender, RoutedEventArgs e)
	{
		ExportPdfRequested?.Invoke();
	}

	private void OnExportPgn(object? sender, RoutedEventArgs e)
	{
		ExportPgnRequested?.Invoke();
	}

	private void OnDeleteSelected(object? sender, RoutedEventArgs e)
	{
		DeleteSelectedRequested?.Invoke();
	}

	private void OnClearSelection(object? sender, RoutedEventArgs e)
	{
		// The table's selection is cleared here before the owner is notified.
		Table.ClearSelection();
		ClearSelectionRequested?.Invoke();
	}

	private void OnConnectAccount(object? sender, RoutedEventArgs e)
	{
		ConnectAccountRequested?.Invoke();
	}

	private void OnConsultPseudo(object? sender, RoutedEventArgs e)
	{
		ConsultPseudoRequested?.Invoke();
	}

	private void OnImportPgn(object? sender, RoutedEventArgs e)
	{
		ImportPgnRequested?.Invoke();
	}

	private void OnResetFilters(object? sender, RoutedEventArgs e)
	{
		ResetFiltersRequested?.Invoke();
	}

	private void OnToggleOnlyNonImported(object? sender, RoutedEventArgs e)
	{
		// The flag is toggled in place and then published, so listeners always see the updated
		// filters.
		Filters.OnlyNonImported = !Filters.OnlyNonImported;
		PublishFilters();
	}

	private void OnToggleOnlyInAnalysisQueue(object? sender, RoutedEventArgs e)
	{
		Filters.OnlyInAnalysisQueue = !Filters.OnlyInAnalysisQueue;
		PublishFilters();
	}

	private void OnSaveViewNameKeyDown(object? sender, KeyEventArgs args)
	{
		// Enter commits and Escape hides the flyout; marking the key handled stops it from
		// reaching other handlers.
		if (args.Key == Key.Enter)
		{
			CommitSaveView();
			args.Handled = true;
			return;
		}
		if (args.Key == Key.Escape)
		{
			_saveViewFlyout?.Hide();
			args.Handled = true;
		}
	}

	private void OnSaveViewNameChanged(object? sender, TextChangedEventArgs e)
	{
		// The commit control is re-evaluated on every edit of the view name.
		RefreshSaveViewCommit();
	}

	private void OnSaveViewCancel(object? sender, RoutedEventArgs e)
	{
		_saveViewFlyout?.Hide();
	}

	private void OnSaveViewCommit(object? sender, RoutedEventArgs e)
	{
		CommitSaveView();
	}

	private void OnConsultPseudoMenu(object? sender, RoutedEventArgs e)
	{
		ConsultPseudoRequested?.Invoke();
	}

	private void OnManageAccounts(object? sender, RoutedEventArgs e)
	{
		ManageAccountsRequested?.Invoke();
	}

	private void OnAddToLibraryRoot(object? sender, RoutedEventArgs e)
	{
		// Sends the same null folder id as the root item in the flyout.
		AddToLibraryRequested?.Invoke(null);
	}
}
