/*
 * Immutable record holding a move sequence with an integer uniqueness and a theme.
 */
namespace Dallenex.Windows.Services;

public sealed record SolvedExercise(IReadOnlyList<string> Moves, int Uniqueness, string Theme);
