/*
 * Handles dropping dragged studies onto a study row to set a manual order, reloads the view when
 * it is attached and unsubscribes from store changes when it is detached, and flattens the folder
 * tree into indented rows. A drop rewrites the visible order, saves it through
 * Store.SetManualOrder, then reloads.
 */
using Avalonia.Controls;

namespace Dallenex.Windows.Views.Studies
{
    public partial class StudiesBrowserView : UserControl
    {
        /// <summary>
        /// Static, so every instance of the view shares one sort key.
        /// </summary>
        private static SortKey _sort = SortKey.Recent;

        private void OnStudyDrop(object? sender, Avalonia.Input.DragEventArgs e)
        {
            // Drops count only on a control bound to a StudyRow.
            if (sender is not Control { DataContext: StudyRow target }) return;
            var ids = System.Linq.Enumerable.ToHashSet(StudyIdsFrom(e));
            // Dropping a selection onto one of its own studies does nothing.
            if (ids.Count == 0 || ids.Contains(target.Id)) return;

            var order = VisibleStudyIds();
            // Dragged ids keep their current visible order, and ids that are not visible are
            // ignored.
            var dragged = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(order, ids.Contains));
            if (dragged.Count == 0) return;
            order.RemoveAll(ids.Contains);
            // Example: order [A,B,C,D] with {A,C} dropped on D gives dragged [A,C], remaining
            // [B,D], at 1, result [B,A,C,D].
            var at = order.IndexOf(target.Id);
            // If the target is not visible, the dragged studies go to the end.
            if (at < 0) at = order.Count;
            order.InsertRange(at, dragged);
            Store.SetManualOrder(order);

            e.Handled = true;
            ClearDropMarkers();
            Reload();
        }

        private static readonly Avalonia.Input.DataFormat<string> StudyIdsFormat =
            Avalonia.Input.DataFormat.CreateStringApplicationFormat("dallenex-study-ids");

        private void OnViewAttached(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
        {
            Reload();
        }

        private void OnViewDetached(object? sender, Avalonia.VisualTreeAttachmentEventArgs e)
        {
            Store.Changed -= OnStoreChanged;
        }

        private void AddFolderRows(System.Guid? parent, int depth)
        {
            // Depth-first, so each folder is followed by its subfolders at depth+1, unless it is
            // collapsed.
            foreach (var folder in Store.ChildFolders(parent))
            {
                var children = Store.ChildFolders(folder.Id);
                var isCollapsed = _collapsed.Contains(folder.Id);

                _folderRows.Add(new StudyFolderRow
                {
                    FolderId = folder.Id,
                    Label = folder.Name,
                    Icon = "IconFolderFill",
                    Count = Store.EntriesInFolderRecursive(folder.Id).Count,
                    Depth = depth,
                    HasChildren = children.Count > 0,
                    IsCollapsed = isCollapsed,
                    IsSelected = _selectedFolder == folder.Id
                });

                if (children.Count > 0 && !isCollapsed)
                    AddFolderRows(folder.Id, depth + 1);
            }
        }

        internal static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;

        /// <summary>True while a drag started here is in flight.</summary>
        private bool _dragTransferActive;

        /// <summary>File paths compare case-insensitively on Windows only.</summary>
        private static readonly System.StringComparer PathOrdinal =
            System.OperatingSystem.IsWindows() ? System.StringComparer.OrdinalIgnoreCase : System.StringComparer.Ordinal;

        /// <summary>The window hosting the view (owner of the dialogs and pickers).</summary>
        private Window TopLevelWindow() => (Window)TopLevel.GetTopLevel(this)!;
    }
}
