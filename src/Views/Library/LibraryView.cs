namespace Dallenex.Windows.Views.Library;

/// <summary>
/// Online platforms whose accounts the library can list; order and names are independent of the
/// settings enum OnlinePlatform.
/// </summary>
public enum LibraryPlatform
{
    Lichess,
    Chesscom,
}

/// <summary>
/// Empty-state kinds shown by the library.
/// </summary>
public enum LibraryEmptyStateKind
{
    NoAccounts,
    FilteredOut,
    Empty,
    EmptyFolder,
    EmptyTag,
    NothingUnfiled,
    EmptySavedView,
    OnlineNothingLoaded,
    /// <summary>
    /// Position search found no game containing the current position.
    /// </summary>
    PositionIntrouvable,
    PositionIndexEnConstruction,
}

/// <summary>
/// Tag color palette.
/// </summary>
public enum TagColorKind
{
    Gray,
    Red,
    Orange,
    Yellow,
    Green,
    Teal,
    Blue,
    Indigo,
    Purple,
    Pink,
}
