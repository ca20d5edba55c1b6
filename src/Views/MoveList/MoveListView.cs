namespace Dallenex.Windows.Views.MoveList;

/// <summary>How comments are shown in the move list.</summary>
public enum CommentDisplayMode
{
    /// <summary>
    /// Comments are not shown at all in this mode.
    /// </summary>
    Hidden,
    Compact,
    Article,
}

/// <summary>Classification badge attached to a move.</summary>
public enum MoveClassification
{
    /// <summary>
    /// Declaration order is not a severity ranking: Book sits between Excellent and Best.
    /// </summary>
    Brilliant,
    Excellent,
    Book,
    Best,
    Great,
    Good,
    Inaccuracy,
    Mistake,
    Missed,
    Blunder,
    Forced,
}

/// <summary>Annotation glyph attached to a move.</summary>
public enum MoveNag
{
    /// <summary>
    /// Distinct from MoveClassification: these are glyphs attached to a move, not analysis badges.
    /// </summary>
    Good,
    Mistake,
    Brilliant,
    Blunder,
    Interesting,
    Dubious,
}

/// <summary>Which variations are shown in the move list.</summary>
public enum VariationDisplayMode
{
    All,
    Principal,
    None,
}
