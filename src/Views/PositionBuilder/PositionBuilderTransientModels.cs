/*
 * Small immutable carriers for the editor view: a status-panel line exposing its text plain or
 * bulleted, and event arguments carrying a FEN for a confirmed position or for an image request
 * with board orientation.
 */
using System;

namespace Dallenex.Windows.Views.PositionBuilder;

/// <summary>Une ligne du panneau de statut (point = issue de validation).</summary>
public sealed record ValidationLine(string Text)
{
    public string Bullet => "• " + Text;
    public string Message => Text;
}

public sealed class PositionConfirmedEventArgs(string fen) : EventArgs
{
    public string Fen { get; } = fen;
}

public sealed class PositionImageRequestedEventArgs(string fen, bool flipped) : EventArgs
{
    public string Fen { get; } = fen;
    public bool Flipped { get; } = flipped;
}
