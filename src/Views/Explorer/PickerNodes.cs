using System;

namespace Dallenex.Windows.Views.Explorer;

/// <summary>
/// A node in the right-click picker list.
/// </summary>
public abstract class PickerNode;

/// <summary>Heading introducing a group of rows (e.g. “Open With”, “Share as”).</summary>
public sealed class PickerSectionNode : PickerNode
{
    public required string Label { get; init; }
}

/// <summary>Divider between groups.</summary>
public sealed class PickerDividerNode : PickerNode;

/// <summary>
/// An actionable row. Activating it runs <see cref="Activate"/>; <see cref="Selected"/> gives a
/// trailing checkmark (e.g. the active share format), <see cref="Check"/> is its text.
/// </summary>
public sealed class PickerRowNode : PickerNode
{
    public required string Label { get; init; }

    public bool Selected { get; init; }

    /// <summary>
    /// Selected rows show a checkmark and all others show an empty string, so the trailing column
    /// exists for every row and stays blank when nothing is selected.
    /// </summary>
    public string Check => Selected ? "✓" : string.Empty;

    /// <summary>
    /// Required, so every row can always be activated.
    /// </summary>
    public required Action Activate { get; init; }
}
