using Dallenex.Windows.Services;

namespace Dallenex.Windows.Views.Training;

/// <summary>
/// All of <see cref="TrainingSession"/>'s observable state flattened into one immutable record.
/// </summary>
public sealed record TrainingState
{
    // ---- Session arc ---------------------------------------------------------

    public TrainingPhase Phase { get; init; }
    public TrainingStep Step { get; init; }
    /// <summary>
    /// Defaults to an empty string rather than null, so bindings never have to check for null.
    /// </summary>
    public string HeaderSubtitle { get; init; } = "";
    public bool IsFolderDrill { get; init; }
    public bool IsExerciseSession { get; init; }

    // ---- Training in progress ------------------------------------------------

    public TrainedSide ActiveColor { get; init; }

    /// <summary>
    /// Counts lines, while CardsCorrect and CardsSeen count individual cards. The two pairs move
    /// independently and should not be compared with each other.
    /// </summary>
    public int LinesCompleted { get; init; }
    public int TotalLines { get; init; }
    public int CardsCorrect { get; init; }
    public int CardsSeen { get; init; }
    /// <summary>
    /// Starts at 100 rather than 0, so a session that has seen no cards yet shows full accuracy
    /// instead of a zero score.
    /// </summary>
    public double Accuracy { get; init; } = 100.0;
    public int FailedLineCount { get; init; }
    public int HintLevel { get; init; }

    /// <summary>SAN of every ply made so far this drill, for the <see cref="TrainingStep.Seeing"/> reveal title.</summary>
    public IReadOnlyList<string> PlayedSans { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// Holds the same step type as ReviewLine. It is kept separate so the line actually played can
    /// differ from the line chosen for replay.
    /// </summary>
    public IReadOnlyList<Dallenex.Windows.Services.TrainingReviewStep> PlayedLine { get; init; } =
        System.Array.Empty<Dallenex.Windows.Services.TrainingReviewStep>();

    /// <summary>Where the seen line lives in the repertoire, for the <see cref="TrainingStep.Seeing"/> step's origin bar.</summary>
    public TrainingSourceCard? Source { get; init; }

    /// <summary>The card's opponent branches are measured, so <see cref="TrainingLineVerdict"/> is available.</summary>
    public bool HasTreeAnalysis { get; init; }

    // ---- Transient -----------------------------------------------------------

    public Dallenex.Windows.Services.TrainingLineVerdict? LineVerdict { get; init; }

    /// <summary>
    /// This flag, Feedback and LineTransition are transient. Each new snapshot carries them forward
    /// only when the session sets them again.
    /// </summary>
    public bool IsReplay { get; init; }
    public TrainingFeedback? Feedback { get; init; }
    public TrainingLineTransition? LineTransition { get; init; }

    // ---- Review ---------------------------------------------------------------

    public IReadOnlyList<Dallenex.Windows.Services.TrainingReviewStep> ReviewLine { get; init; } =
        System.Array.Empty<Dallenex.Windows.Services.TrainingReviewStep>();

    /// <summary>The FEN the displayed replay line is played from.</summary>
    public string ReviewStartFen { get; init; } = "";

    // ---- Engine lines ---------------------------------------------------------

    public IReadOnlyList<TrainingEngineLine> EngineLines { get; init; } =
        System.Array.Empty<TrainingEngineLine>();

    /// <summary>Search depth of <see cref="EngineLines"/>.</summary>
    public int EngineDepth { get; init; }

    /// <summary>The name of the tree node a drill step comes from, for the status line.</summary>
    public string? Theme { get; init; }
}
