/*
 * Declares explorer view enums for the source kind, the kind of result row and the display state,
 * each with explicit values from zero.
 */
namespace Dallenex.Windows.Views.Explorer;

public enum ExplorerSourceKind
{
    Library = 0,
    Studies = 1,
    Lichess = 2,
}

public enum ExplorerSourceRowKind
{
    Game = 0,
    Study = 1,
}

public enum ExplorerState
{
    Loading = 0,
    Empty = 1,
    Error = 2,
    Data = 3,
}
