/*
 * Shows one chip per sibling item and turns pointer input on the bar into events for the host.
 * SetSiblings rebuilds the chip collection that the item list displays, and hides the bar when
 * there is at most one sibling. Chip handlers find their chip through the sender's Tag and report
 * its Id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Dallenex.Windows.Localization;

namespace Dallenex.Windows.Views.InspectorPanels;

/// <summary>Barre des lignes sœurs pour l'inspecteur : une chip par sibling, avec navigation précédent/suivant.</summary>
public partial class SiblingsBar : UserControl
{
    public event Action<string>? SiblingActivated;
    public event Action? PreviousRequested;
    public event Action? NextRequested;
    /// <summary>
    /// Raised with the chip Id and true when the pointer enters a chip, false when it leaves.
    /// </summary>
    public event Action<string, bool>? HoverChanged;

    // Chips affichées, reconstruites à chaque appel de SetSiblings.
    private readonly ObservableCollection<SiblingChip> _chips = new();

    public SiblingsBar()
    {
        InitializeComponent();
        // The collection is bound once, so later Clear and Add calls update the displayed chips.
        ChipItems.ItemsSource = _chips;
    }

    public bool ShowsTabHint
    {
        get { return TabHint.IsVisible; }
        set { TabHint.IsVisible = value; }
    }

    public void SetSiblings(IReadOnlyList<SiblingInput> siblings)
    {
        _chips.Clear();
        // With zero or one sibling there is nothing to navigate, so the bar is hidden and no chips
        // are built.
        Root.IsVisible = siblings.Count > 1;
        if (siblings.Count <= 1) return;

        // Invariant formatting keeps the digits the same in every locale; only the suffix is
        // localized, so 3 siblings gives "3" followed by that text.
        CountText.Text = siblings.Count.ToString(CultureInfo.InvariantCulture) + Loc.T("Inspecteur.Lignes");
        foreach (var s in siblings)
            _chips.Add(new SiblingChip { Id = s.Id, Label = s.Label, Name = s.Name ?? string.Empty, IsCurrent = s.IsCurrent });
    }

    public void Clear()
    {
        _chips.Clear();
        Root.IsVisible = false;
    }

    // Clic gauche sur une chip : navigue vers le sibling correspondant.
    private void OnChipPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control c || c.Tag is not SiblingChip chip) return;
        var pt = e.GetCurrentPoint(c);
        if (!pt.Properties.IsLeftButtonPressed) return;
        SiblingActivated?.Invoke(chip.Id);
        // Handling the press stops it from routing on to parent controls.
        e.Handled = true;
    }

    private void OnChipEntered(object? sender, PointerEventArgs e)
    {
        if (sender is Control c && c.Tag is SiblingChip chip) HoverChanged?.Invoke(chip.Id, true);
    }

    private void OnChipExited(object? sender, PointerEventArgs e)
    {
        if (sender is Control c && c.Tag is SiblingChip chip) HoverChanged?.Invoke(chip.Id, false);
    }

    private void OnPreviousPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left press raises the request; other buttons pass through unhandled.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        PreviousRequested?.Invoke();
        e.Handled = true;
    }

    private void OnNextPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        NextRequested?.Invoke();
        e.Handled = true;
    }
}
