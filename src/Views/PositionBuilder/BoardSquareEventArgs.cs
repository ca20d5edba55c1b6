/*
 * Immutable event data for a board tap: the square index and whether Shift was held.
 */
using System;

namespace Dallenex.Windows.Views.PositionBuilder;

public sealed class BoardSquareEventArgs : EventArgs
{
    public BoardSquareEventArgs(int square, bool shift)
    {
        Square = square;
        Shift = shift;
    }

    public int Square { get; }

    /// <summary>
    /// Right taps always pass false here.
    /// </summary>
    public bool Shift { get; }
}
