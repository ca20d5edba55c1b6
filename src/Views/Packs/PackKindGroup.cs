using System.Collections.Generic;
using Avalonia.Media;

namespace Dallenex.Windows.Views.Packs;

/// <summary>
/// One line of a kind group's count summary, e.g. « 3 études nouvelles ».
/// </summary>
public sealed class PackCountLine
{
    /// <summary>
    /// Already localized and agreed in number and gender.
    /// </summary>
    public required string Text { get; init; }

    /// <summary>
    /// Matches the verdict badge tint of the rows it counts.
    /// </summary>
    public required IBrush Tint { get; init; }
}

/// <summary>
/// A kind group on the review or result sheet: a kind header (« Études », « Exercices », « Parties ») with
/// its count summary lines.
/// </summary>
public sealed class PackKindGroup
{
    /// <summary>
    /// Localized kind title, with the generic element title for unknown kinds.
    /// </summary>
    public required string Title { get; init; }

    public required IReadOnlyList<PackCountLine> Lines { get; init; }
}
