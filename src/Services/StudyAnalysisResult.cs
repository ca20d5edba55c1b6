using Dallenex.Windows.Views.Training;

namespace Dallenex.Windows.Services;

/// <summary>Verdict on one played move, for the annotator — tree node ids, never coordinates.</summary>
public sealed record StudyMoveVerdict(
    int NodeId,        // the destination position
    double Loss,       // averaged loss; 0 for forced moves
    bool IsStudySide,
    double? Cp,        // mover-pov CP of the played move (null when the line is losing-by-mate)
    int? Mate,         // mover-pov mate-in-N of the played line (null = not forced)
    double WinPercent  // mover win probability (0–100)
);

/// <summary>
/// Verdict on one leaf — the unit the student answers drills against.
/// </summary>
public sealed record StudyLineVerdict(
    int LeafId,
    double? Cp,        // mover-pov CP at the leaf (null = mated/not cleared)
    int? Mate,
    double WinPercent,
    string Outcome,    // STUDY_WIN / WIN / DRAW / LOSS / STUDY_LOSS
    bool Sound,
    bool TeachesPunishment,
    double WorstOwnLoss,         // max StudyMoveVerdict.Loss over own-side nodes (0 if none)
    double WorstOpponentLoss,    // max StudyMoveVerdict.Loss over opponent moves of the leaf (0 if none)
    int? WorstOwnNode            // own-side node attaining WorstOwnLoss, null if none
);

/// <summary>
/// Result of the whole-tree !!/!/? analysis pass. Keyed by tree node id / leaf id;
/// the annotator reads ONLY this — no coordinates flow back out.
/// </summary>
public sealed record StudyTreeAnalysis(
    TrainedSide StudyColor,
    int Depth,
    int EvaluatedPositions,
    int MissingPositions,
    IReadOnlyDictionary<int, StudyMoveVerdict> MoveVerdicts,
    IReadOnlyDictionary<int, StudyLineVerdict> LineVerdicts)
{
    // Structural (not reference) empty-ness.
    public bool IsEmpty => MoveVerdicts.Count == 0 && LineVerdicts.Count == 0;

    /// <summary>
    /// True when every enumerated position was read cleanly.
    /// </summary>
    public bool IsComplete => MissingPositions == 0;

    /// <summary>
    /// Returns null when the node has no stored verdict, so callers must treat null as "no verdict"
    /// rather than as a zero-loss move. The dictionary holds only what the analysis pass chose to
    /// store.
    /// </summary>
    public StudyMoveVerdict? Move(int nodeId) =>
        MoveVerdicts.TryGetValue(nodeId, out var v) ? v : null;

    /// <summary>
    /// Returns null for an id with no line verdict, including ids that are not leaves. Callers
    /// cannot tell those two cases apart through this lookup.
    /// </summary>
    public StudyLineVerdict? Line(int leafId) =>
        LineVerdicts.TryGetValue(leafId, out var v) ? v : null;

    /// <summary>Leaves whose line is not sound.</summary>
    public IReadOnlyCollection<int> UnsoundLeaves =>
        LineVerdicts.Values.Where(l => !l.Sound).Select(l => l.LeafId).ToList();

    /// <summary>Move loss (averaged eval points) at/above which a move counts as unsound.</summary>
    public const double UnsoundLossThreshold = 15.0;

    /// <summary>Move loss at/above which a move/node stat is stored for display.</summary>
    public const double VisibleLossThreshold = 8.0;

    /// <summary>Gap-to-first above which an alternative is no longer equal.</summary>
    public const double EqualAlternativeGap = 3.0;

    /// <summary>Gap-to-first above which an alternative is no longer playable.</summary>
    public const double PlayableAlternativeGap = 10.0;
}
