namespace Dallenex.Windows.Views.Training;

/// <summary>The colour of the pieces the user plays as in a training session.</summary>
public enum TrainedSide
{
    White,
    Black,
}

/// <summary>Step within an active training line.</summary>
public enum TrainingStep
{
    /// <summary>
    /// A line moves between the two ToMove steps, then reaches LineCompleted; Finished ends the
    /// session.
    /// </summary>
    UserToMove,
    OpponentToMove,
    LineCompleted,
    Finished,
}

/// <summary>Phase of a training session.</summary>
public enum TrainingPhase
{
    /// <summary>
    /// ColorPicker comes first because the trained side must be chosen before a session runs.
    /// </summary>
    ColorPicker,
    Running,
    Summary,
}
