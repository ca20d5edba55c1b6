/*
 * Defines an immutable record holding the analysis result for a single move.
 */
using System.Collections.Concurrent;

namespace Dallenex.Windows.Services;
/// <summary>
/// The optional members default to null, and NodeId defaults to -1 when not supplied.
/// </summary>
public sealed record AnalyzedMove(
        int Ply,
        string San,
        string Classification,
        double Accuracy,
        double WinPercent,
        string Best,
        int? EvalCp,
        int? EvalMate,
        IReadOnlyList<string>? BestLine = null,
        int NodeId = -1,
        IReadOnlyList<AnalyzedLine>? BestLines = null);
