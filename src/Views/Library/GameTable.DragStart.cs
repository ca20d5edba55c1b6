/*
 * Turns a left-button press on a game row into a drag of one or more game indexes once the pointer
 * moves far enough, with a ghost preview shown during the drag. Also builds the table's brushes
 * from theme colours at fixed opacities.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace Dallenex.Windows.Views.Library;

public partial class GameTable : UserControl
{
    private async void OnGamePointerMoved(object? _, PointerEventArgs e)
    {
        // Moves are ignored unless the origin, index and trigger are all set.
        if (_dragOrigin is { } origin && _dragIndex >= 0 && _dragTrigger is { } trigger)
        {
            // Releasing the button cancels the pending drag.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) { ResetGameDrag(); return; }
            var diff = e.GetCurrentPoint(this).Position - origin;
            if (Math.Abs(diff.X) >= DragThreshold || Math.Abs(diff.Y) >= DragThreshold)
            {
                // The whole selection is dragged only when the pressed row belongs to a multi-row
                // selection.
                var indices = SelectedIndexes.Count > 1 && SelectedIndexes.Contains(_dragIndex) ? SelectedIndexes.ToList() : [_dragIndex];
                var data = new DataTransfer();
                var item = new DataTransferItem();
                // Indexes are sent as newline-joined text, so [2, 5] becomes "2\n5".
                item.Set(GameIndexesFormat, string.Join("\n", indices));
                data.Add(item);
                // The drag state is reset before the await, so moves during the drag cannot start
                // a second one.
                ResetGameDrag();
                var preview = _games[indices[0]];
                // The ghost is disposed when the drag ends.
                using var ghost = DragGhost.Montrer(this, $"{preview.White} – {preview.Black}", indices.Count, "♟");
                await DragDrop.DoDragDropAsync(trigger, data, DragDropEffects.Move);
            }
        }
    }

    #region Ressources
    private void AddTableBrushes()
    {
        Resources["TableFaintBorderBrush"] = ThemeBrush("BorderFaintColor", 0.5);
        Resources["TableSelectedRowBrush"] = ThemeBrush("AccentColor", 0.18);
        Resources["TableDropTargetBorderBrush"] = ThemeBrush("AccentColor", 0.75);
        Resources["TableHoverRowBrush"] = ThemeBrush("AccentColor", 0.2);
        Resources["TableAccentTintBrush"] = ThemeBrush("AccentColor", 0.08);
        Resources["TableNegativeBrush"] = ThemeBrush("EvalNegativeColor", 0.85);
        Resources["TableSyncedBrush"] = new SolidColorBrush { Color = Color.FromUInt32(0xFF7FA650) };
    }

    private SolidColorBrush ThemeBrush(string colorKey, double opacity)
    {
        var brush = new SolidColorBrush { Opacity = opacity };
        // The colour follows later changes to the resource, while the opacity stays fixed.
        brush.Bind(SolidColorBrush.ColorProperty, this.GetResourceObservable(colorKey));
        return brush;
    }
    #endregion
}
