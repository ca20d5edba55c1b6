/*
 * Immutable record for one ranked line; Cp and Mate are nullable, and Fen is optional.
 */
namespace Dallenex.Windows.Services;

public sealed record EngineLineRaw(int Rank, int Depth, int? Cp, int? Mate, IReadOnlyList<string> Moves, string Fen = "");
