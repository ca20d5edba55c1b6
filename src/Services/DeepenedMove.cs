/*
 * Immutable record, compared by value, that bundles per-move analysis numbers and labels.
 */
namespace Dallenex.Windows.Services;

public sealed record DeepenedMove(int Ply, int Depth, string San, string Classification, double Accuracy, double WinPercent, string Best);
