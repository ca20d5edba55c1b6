/*
 * Builds click handlers that each capture one value, letting menu items toggle entries in the
 * shared Filters and republish them, flip an account's active flag, or forward a folder or tag id
 * through an event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Dallenex.Windows.Views.Library;

public partial class LibraryView : UserControl
{

    /// <summary>
    /// LINQ filtering is deferred, so the result reflects IsActive when enumerated, not when
    /// called.
    /// </summary>
    private static IEnumerable<LibraryAccount> ActiveAccounts(IEnumerable<LibraryAccount> accounts)
    {
        return accounts.Where(x => x.IsActive);
    }

    private EventHandler<RoutedEventArgs> ToggleTimeClassHandler(string tc)
    {
        return (_, _) =>
        {
            // Remove returns false if the value is absent, so one call both removes a present
            // entry and signals adding a missing one.
            if (!Filters.TimeClasses.Remove(tc))
            {
                Filters.TimeClasses.Add(tc);
            }
            PublishFilters();
        };
    }

    private EventHandler<RoutedEventArgs> ToggleResultHandler(string r)
    {
        return (_, _) =>
        {
            if (!Filters.Results.Remove(r))
            {
                Filters.Results.Add(r);
            }
            PublishFilters();
        };
    }

    private EventHandler<RoutedEventArgs> SelectAnalysisHandler(string id)
    {
        return (_, _) =>
        {
            Filters.AnalysisId = id;
            PublishFilters();
        };
    }

    private EventHandler<RoutedEventArgs> ToggleAccountHandler(LibraryAccount account)
    {
        return (_, _) =>
        {
            // The chrome is refreshed before the event fires, and subscribers receive the
            // already-flipped value.
            account.IsActive = !account.IsActive;
            RefreshAccountsChrome();
            AccountActiveChanged?.Invoke(account, account.IsActive);
        };
    }

    private EventHandler<RoutedEventArgs> AddToLibraryHandler(LibraryFolderRef folder)
    {
        // With no subscribers, the click does nothing.
        return (_, _) => AddToLibraryRequested?.Invoke(folder.Id);
    }

    private EventHandler<RoutedEventArgs> AddTagHandler(LibraryTag tag)
    {
        return (_, _) => AddTagRequested?.Invoke(tag.Id);
    }
}
