/*
 * Shows a list of game entries and reports the user's choice through events: the position of the
 * clicked row, or a cancel. SetGames fills the list that the rows are bound to.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Dallenex.Windows.Views.Sheets;

public partial class GamePickerSheet : UserControl
{
    private readonly ObservableCollection<GamePickerItem> _items = new();

    public event Action<int>? Confirmed;
    public event Action? Cancelled;

    public GamePickerSheet()
    {
        InitializeComponent();
        Rows.ItemsSource = _items;
    }

    public void SetGames(IReadOnlyList<GamePickerItem> games)
    {
        _items.Clear();
        for (int i = 0; i < games.Count; i++)
        {
            // Marks every row except the first for a separator, changing the caller's item objects
            // in place.
            games[i].ShowSeparator = i > 0;
            _items.Add(games[i]);
        }
    }

    private void OnRowClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control c && c.DataContext is GamePickerItem item)
        {
            // The index matches the item's position in the list given to SetGames. If the same
            // item appears twice, the first position wins.
            int idx = _items.IndexOf(item);
            // IndexOf returns -1 when the item is no longer in the list, so no event fires.
            if (idx >= 0)
                Confirmed?.Invoke(idx);
        }
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Cancelled?.Invoke();
}
