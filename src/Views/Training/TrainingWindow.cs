/*
 * Holds immutable display data for the training window: ranked engine lines split into move chips,
 * one shown played move with its squares and position, and a source card.
 */
using System;
using System.Collections.Generic;

namespace Dallenex.Windows.Views.Training;

public sealed class EngineLineChip
{
    public int Rank { get; init; }
    public string RankText => Rank.ToString();
    public string EvalText { get; init; } = "";
    public bool EstDeroulee { get; init; }
    /// <summary>
    /// Defaults to an empty array, so an unset list enumerates as empty instead of null.
    /// </summary>
    public IReadOnlyList<ReviewChip> Coups { get; init; } = Array.Empty<ReviewChip>();
}

public sealed class ReviewChip
{
    public bool EstJoue { get; init; }
    public string San { get; init; } = "";
}

public sealed class CoupJoueAffiche
{
    /// <summary>
    /// From and To have no default, unlike San and Fen, so they stay null unless initialized.
    /// </summary>
    public string From { get; init; }
    public string To { get; init; }
    public string San { get; init; } = "";
    public string Fen { get; init; } = "";
    public bool Retourne { get; init; }
    public bool EstDernier { get; init; }
}

public sealed record TrainingSourceCard(string Title, TrainedSide TrainedColor, string FileName);
