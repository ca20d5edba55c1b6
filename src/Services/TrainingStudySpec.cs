/*
 * Immutable record of path, Pgn, optional study id, optional TrainedSide and title.
 */
using Dallenex.Windows.Views.Training;

namespace Dallenex.Windows.Services;

public sealed record TrainingStudySpec(string Path, string Pgn, Guid? StudyId, TrainedSide? Color, string Title);
