using System.Collections.Generic;

namespace Dallenex.Windows.Views.Training;

/// <summary>
/// Result of finishing a practised line: whether it will be retried, and whether it was the last.
/// </summary>
public sealed record TrainingLineTransition(bool WillBeRetried, bool WasLast);

/// <summary>
/// Une ligne top-N moteur : rang, évaluation et coups.
/// </summary>
public sealed record TrainingEngineLine(int Rank, string EvalText, IReadOnlyList<string> Moves);
