/*
 * Turns pointer input on the panel's best-move element and move chips into events for a host. A
 * left press raises StepActivated with a step index: 0 for the best move, or the chip's Step.
 * Hovering a chip makes it the only hovered chip, shows its Prefix in the popup and raises
 * PreviewRequested. Leaving the hovered chip closes the popup and raises PreviewClosed. The view
 * model lives in DataContext, and hover handling assumes it is set.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Dallenex.Windows.ViewModels;

namespace Dallenex.Windows.Views.InspectorPanels;

public partial class ReviewPanel : UserControl
{
    public ReviewPanel()
    {
        InitializeComponent();
    }

    public ReviewPanelViewModel? Model
    {
        get => (ReviewPanelViewModel?)DataContext;
        set => DataContext = value;
    }

    public ContentControl PreviewBoardHost => BoardHost;

    public event Action<int>? StepActivated;
    public event Action<IReadOnlyList<string>>? PreviewRequested;
    public event Action? PreviewClosed;

    private void OnBestMovePressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        StepActivated?.Invoke(0);
        e.Handled = true;
    }

    private void OnChipPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control c || c.Tag is not ReviewChipItem chip) return;
        if (!e.GetCurrentPoint(c).Properties.IsLeftButtonPressed) return;
        StepActivated?.Invoke(chip.Step);
        e.Handled = true;
    }

    private void OnChipEntered(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        if (sender is not Control c || c.Tag is not ReviewChipItem chip) return;
        // Unhovering every other chip keeps at most one chip marked hovered.
        foreach (var item in Model!.Chips) item.IsHovered = item == chip;
        PreviewMoves.Text = string.Join(" ", chip.Prefix);
        PreviewPopup.PlacementTarget = c;
        PreviewPopup.IsOpen = true;
        PreviewRequested?.Invoke(chip.Prefix);
    }

    private void OnChipExited(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        if (sender is not Control c || c.Tag is not ReviewChipItem chip) return;
        // If entering another chip already cleared this one, its exit is ignored, so the new
        // chip's preview stays open.
        if (!chip.IsHovered) return;
        chip.IsHovered = false;
        ClosePreview();
    }

    private void ClosePreview()
    {
        PreviewPopup.IsOpen = false;
        PreviewClosed?.Invoke();
    }
}
