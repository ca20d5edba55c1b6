using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Dallenex.Windows.Services.Library;

namespace Dallenex.Windows.Views.Library;

/// The sidebar place navigator of the library view: one block per section
/// (optional heading with an add button, then a single-selection list of place rows).
/// Games dragged onto a row or an accepting heading are reported through GamesDropped.
public partial class PlacesSidebar : UserControl
{
    private readonly PlacesSidebarViewModel _model = new();

    public PlacesSidebar()
    {
        InitializeComponent();

        // The sections are bound once here; later population goes through SetSections on the same
        // model.
        SectionsHost.ItemsSource = _model.Sections;
        // Re-raised through this control's own event so hosts need not reach into the view-model.
        _model.PlaceChosen += p => PlaceChosen?.Invoke(p);
    }

    /// The sidebar's view-model.
    public PlacesSidebarViewModel Model => _model;

    /// Relays the view-model's PlaceChosen.
    public event System.Action<BrowserPlace>? PlaceChosen;

    /// Fires when games are dropped onto a row that accepts game drops, or onto a
    /// heading that accepts drops (then reported against the Library place).
    public event System.Action<BrowserPlace, IReadOnlyList<int>>? GamesDropped;

    /// Populates the sections; `current` selects its row.
    public void SetSections(IReadOnlyList<PlaceSection> sections, BrowserPlace current)
        => _model.SetSections(sections, current);

    /// The place behind the selected row.
    public BrowserPlace CurrentPlace => _model.CurrentPlace;

    /// Re-selects the row for `place`.
    public void SelectPlace(BrowserPlace place) => _model.SelectPlace(place);

    // Row drops: highlight the target while hovering, accept on drop -> GamesDropped(target, the dragged indices).
    private void OnRowDragOver(object? sender, DragEventArgs e)
    {
        var item = (sender as Avalonia.Controls.Control)?.DataContext as PlaceItem;
        var indices = GameTable.GameIndexesFrom(e);
        // Any non-matching hover clears the highlight and refuses the drag, so a stale target from
        // a previous row never stays lit.
        if (item == null || indices.Count == 0 || !item.AcceptsGameDrop)
        {
            e.DragEffects = DragDropEffects.None;
            _model.SetDropTarget(null, null);
            return;
        }
        e.DragEffects = DragDropEffects.Copy;
        _model.SetDropTarget(item, null);
        // Marked handled only when accepted, so a refused drag can still reach other handlers.
        e.Handled = true;
    }

    private void OnRowDrop(object? sender, DragEventArgs e)
    {
        var item = (sender as Avalonia.Controls.Control)?.DataContext as PlaceItem;
        var indices = GameTable.GameIndexesFrom(e);
        // The drop target is cleared before the checks so a rejected drop never leaves a row
        // highlighted.
        _model.SetDropTarget(null, null);
        if (item == null || indices.Count == 0 || !item.AcceptsGameDrop)
            return;
        GamesDropped?.Invoke(item.Place, indices);
        e.Handled = true;
    }

    // Heading drops: accepted only where the section's heading accepts drops.
    private void OnHeaderDragOver(object? sender, DragEventArgs e)
    {
        var section = (sender as Avalonia.Controls.Control)?.DataContext as PlaceSection;
        var indices = GameTable.GameIndexesFrom(e);
        if (section == null || !section.HeaderAcceptsDrop || indices.Count == 0)
        {
            e.DragEffects = DragDropEffects.None;
            _model.SetDropTarget(null, null);
            return;
        }
        e.DragEffects = DragDropEffects.Copy;
        _model.SetDropTarget(null, section);
        e.Handled = true;
    }

    private void OnHeaderDrop(object? sender, DragEventArgs e)
    {
        var section = (sender as Avalonia.Controls.Control)?.DataContext as PlaceSection;
        var indices = GameTable.GameIndexesFrom(e);
        // Cleared first for the same reason as a row drop: the highlight must go even when the
        // drop is refused.
        _model.SetDropTarget(null, null);
        if (section == null || !section.HeaderAcceptsDrop || indices.Count == 0)
            return;
        // A heading drop has no row of its own, so it is always reported against the Library
        // place, whichever section accepted it.
        GamesDropped?.Invoke(BrowserPlace.Library, indices);
        e.Handled = true;
    }

    /// <summary>
    /// Shared by rows and headings: leaving either clears both highlights, since SetDropTarget
    /// takes a row and a section together.
    /// </summary>
    private void OnDragLeave(object? sender, DragEventArgs e) => _model.SetDropTarget(null, null);
}
