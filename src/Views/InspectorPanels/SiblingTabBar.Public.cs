namespace Dallenex.Windows.Views.InspectorPanels;

/// <summary>
/// Input record describing a sibling element: its id, label, optional
/// accessible Name and whether it is the currently selected one.
/// </summary>
public sealed class SiblingInput {
	public required string Id { get; init; }
	public required string Label { get; init; }
	/// <summary>
	/// Null here means no name; the chip side holds empty instead.
	/// </summary>
	public string? Name { get; init; }
	public bool IsCurrent { get; init; }
}

/// <summary>
/// Display record for a sibling chip: Id, Label, IsCurrent and Name, with
/// HasName reporting whether a non-empty Name is present.
/// </summary>
public sealed class SiblingChip {
	public required string Id { get; init; }
	public required string Label { get; init; }
	public string Name { get; init; } = string.Empty;
	public required bool IsCurrent { get; init; }

	/// <summary>
	/// Empty counts as no name, so an empty string and a missing name read the same; Name defaults
	/// to empty, never null, keeping this check safe.
	/// </summary>
	public bool HasName => Name.Length > 0;
}
