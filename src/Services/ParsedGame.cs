using System.Collections.Generic;

namespace Dallenex.Windows.Services;

/// <summary>Result of parsing one PGN: start FEN plus replayable moves.</summary>
public sealed record ParsedGame(
    string StartFen,
    string White,
    string Black,
    string Result,
    IReadOnlyList<ParsedMove> Moves,
    IReadOnlyList<ParsedNode> Nodes,
    IReadOnlyList<string>? Warnings = null);
