/*
 * Immutable record pairing kind, path and label strings with an ordered move list.
 */
namespace Dallenex.Windows.Services;

public sealed record GhostSourceLine(
    string Kind,
    string Path,
    string Label,
    IReadOnlyList<string> Moves);
