using Avalonia.Media;

namespace Dallenex.Windows.Views.InspectorPanels;

/// <summary>
/// One breadcrumb level as the header renders it.
/// </summary>
public sealed class BreadcrumbSegment
{
    /// <summary>
    /// True once a non-empty name is known.
    /// </summary>
    public bool HasName => Name.Length > 0;

    /// <summary>
    /// Identifies the level this segment renders.
    /// </summary>
    public required string Id { get; init; }

    public required string Label { get; init; }

    /// <summary>The level's name, or empty when unknown.</summary>
    public string Name { get; init; } = string.Empty;

    public required IBrush Tint { get; init; }

    /// <summary>
    /// Opacity applied to the segment's background.
    /// </summary>
    public required double BackgroundOpacity { get; init; }

    public required FontWeight Weight { get; init; }
}

/// <summary>
/// The caller-supplied chain input for one breadcrumb level.
/// </summary>
public sealed class BreadcrumbInput
{
    public required string Id { get; init; }
    public required string Label { get; init; }

    /// <summary>
    /// Null here means no name was supplied; the rendered segment's Name is never null and defaults
    /// to empty, so HasName is false for both null and empty.
    /// </summary>
    public string? Name { get; init; }
}
