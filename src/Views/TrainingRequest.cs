using System.Collections.Generic;

namespace Dallenex.Windows.Views;

using Dallenex.Windows.Services;

/// <summary>Describes what the user asked to drill — one card study or a whole folder — so the
/// dialog can be opened (or re-opened) for either.</summary>
public sealed record TrainingRequest(
    IReadOnlyList<TrainingStudySpec> Studies,
    string Title,
    bool DueOnly = false,
    int? StartNode = null,
    bool InOrder = false,
    bool FromExercises = false,
    string? Scope = null,
    bool Shuffle = false,
    bool IncludeUnsound = false)
{
    /// <summary>True for a selection-scoped drill over more than one study.</summary>
    public bool IsFolderDrill => Studies.Count > 1;
}
