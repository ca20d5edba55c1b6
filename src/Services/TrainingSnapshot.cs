/*
 * Holds one immutable picture of a training session as init-only properties, so a changed picture
 * is built with an object initializer or a with-expression rather than by mutation. As a record,
 * two snapshots are equal when every property matches, but list properties compare by reference,
 * not by contents.
 */
using System.Collections.Generic;
using Dallenex.Windows.Views.Training;

namespace Dallenex.Windows.Services;

public sealed record TrainingSnapshot
{
    public int Session { get; init; }
    /// <summary>
    /// Unset snapshots report "finished", an empty position and, further down, full accuracy and
    /// the "everything" scope.
    /// </summary>
    public string State { get; init; } = "finished";
    public string Fen { get; init; } = "";
    public bool AwaitingCorrection { get; init; }
    public TrainedSide TrainedColor { get; init; }
    public bool IsFolderDrill { get; init; }
    public int LinesCompleted { get; init; }
    public int TotalLines { get; init; }
    public int CardsSeen { get; init; }
    public int CardsCorrect { get; init; }
    /// <summary>
    /// Starts at 100, so a snapshot with no cards seen shows full accuracy rather than zero.
    /// </summary>
    public double Accuracy { get; init; } = 100;
    public int FailedLines { get; init; }
    public int Cursor { get; init; }
    /// <summary>
    /// The list properties default to empty rather than null, so readers can enumerate them without
    /// null checks.
    /// </summary>
    public IReadOnlyList<string> PlayedSans { get; init; } = [];
    public string HeaderSubtitle { get; init; } = "";
    /// <summary>
    /// String properties without an initializer, here and among the outcome fields, stay null when
    /// the builder leaves them unset.
    /// </summary>
    public string SourceTitle { get; init; }
    public string SourceFile { get; init; }
    public string SourceStudy { get; init; }
    public string Theme { get; init; }
    public string LastFrom { get; init; }
    public string LastTo { get; init; }
    public string LastSan { get; init; }
    public string Comment { get; init; }
    public TrainingOpponentMove Opponent { get; init; }
    public bool WillBeRetried { get; init; }
    public bool WasLast { get; init; }
    public string ReviewStartFen { get; init; } = "";
    public IReadOnlyList<TrainingReviewStep> ReviewLine { get; init; } = [];
    public IReadOnlyList<TrainingReviewStep> PlayedLine { get; init; } = [];
    public string Outcome { get; init; }
    public string ExpectedSan { get; init; }
    public string ExpectedFrom { get; init; }
    public string ExpectedTo { get; init; }
    public string PlayedSan { get; init; }
    public string AlternativeQuality { get; init; }
    public bool AlternativeAccepted { get; init; }
    public string Scope { get; init; } = "everything";
    public int ExcludedLines { get; init; }
    public bool IsReplay { get; init; }
    public TrainingLineVerdict LineVerdict { get; init; }
    public IReadOnlyList<string> Skipped { get; init; } = [];
}
