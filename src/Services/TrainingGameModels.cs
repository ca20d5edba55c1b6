/*
 * Two immutable records hold move data as strings; only the review step's comment may be null.
 */
using System.Text.Json;

namespace Dallenex.Windows.Services;

public sealed record TrainingOpponentMove(
    string San,
    string From,
    string To,
    string Fen,
    string Comment);

/// <summary>
/// Fen comes before From and To here, unlike in the opponent move's parameters.
/// </summary>
public sealed record TrainingReviewStep(
    string San,
    string Fen,
    string From,
    string To,
    string? Comment);
