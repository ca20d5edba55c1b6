using Dallenex.Windows.Views.Training;

namespace Dallenex.Windows.Services;

/// <summary>
/// Constats du moteur sur une ligne jouée en entraînement.
/// </summary>
public sealed record TrainingLineVerdict(
    double? Cp,
    int? Mate,
    double WinPercent,
    string Outcome,
    bool Sound,
    bool TeachesPunishment);

/// <summary>Un coup de la ligne d'étude, pour le résumé des coups.</summary>
public sealed record TrainingReviewStep(
    string San,
    string Fen,
    string From,
    string To,
    string? Comment);

/// <summary>Constat du moteur sur un coup d'un arbre, du point de vue du camp d'étude.</summary>
public sealed record StudyMoveVerdict(
    int Node,
    double LossCp,
    bool IsForcing,
    double? ScoreCp,
    int? ScoreMate,
    double WinPercent);

/// <summary>Constat sur une ligne jouée jusqu'au bout.</summary>
public sealed record StudyLineVerdict(
    int Leaf,
    double? Cp,
    int? Mate,
    double WinPercent,
    string Outcome,
    bool Sound,
    bool TeachesPunishment,
    double WorstOwnLossCp,
    double WorstOpponentLossCp,
    int? WorstOwnNode);

/// <summary>
/// Bilan moteur d'un arbre d'étude : les verdicts par coup, et la lecture de
/// chaque ligne de l'arbre.
/// </summary>
public sealed record StudyTreeAnalysis(
    TrainedSide StudyColor,
    int Depth,
    int Evaluated,
    int Missing,
    IReadOnlyDictionary<int, StudyMoveVerdict> Nodes,
    IReadOnlyDictionary<int, StudyLineVerdict> Lines);
