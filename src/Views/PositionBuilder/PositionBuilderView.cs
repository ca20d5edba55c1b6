namespace Dallenex.Windows.Views.PositionBuilder;

/// <summary>
/// The two sides a builder piece can belong to.
/// </summary>
public enum PieceColor
{
    White,
    Black,
}

public enum PieceKind
{
    Pawn,
    Knight,
    Bishop,
    Rook,
    Queen,
    King,
}

/// <summary>
/// Problems that make a built position unusable.
/// </summary>
public enum ValidationIssueKind
{
    /// <summary>The position doesn't have the expected number of kings.</summary>
    WrongKingCount,

    /// <summary>Position contains pawns on rank 1 or rank 8.</summary>
    PawnOnBackRank,

    /// <summary>The position could not be parsed.</summary>
    Unparsable,
}
