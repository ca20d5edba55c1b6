/*
 * Declares service-level enums with explicit values from zero upward; no logic or state lives
 * here.
 */
namespace Dallenex.Windows.Services;

public enum ArrowMode
{
    Auto = 0,
    Engine = 1,
    Study = 2,
    None = 3,
}

/// <summary>Le point d'ancrage du cercle.</summary>
public enum ArrowZone
{
    Free = 0,
    Tree = 1,
    Engine = 2,
    Corpus = 3,
}

public enum DestinationDuCoup
{
    Avancer = 0,
    Arbre = 1,
    Exploration = 2,
}

public enum ExplorerCibleKind
{
    Aucune = 0,
    PartieLocale = 1,
    Etude = 2,
    PartieEnLigne = 3,
}

public enum ExplorerReplyState
{
    Success = 0,
    NotFound = 1,
    NeedsToken = 2,
    Failed = 3,
}

/// <summary>
/// Loading and Data bracket the per-source verdicts, which sit in contiguous ranges: Library at
/// 1–3, Studies at 4–5 and Lichess at 6–8.
/// </summary>
public enum ExplorerVerdict
{
    Loading = 0,
    LibraryNoGames = 1,
    LibraryIndexBuilding = 2,
    LibraryNoMatch = 3,
    StudiesNoStudies = 4,
    StudiesNoMatch = 5,
    LichessNeedsToken = 6,
    LichessNotFound = 7,
    LichessFailed = 8,
    Data = 9,
}

public enum ResultatEcriturePgn
{
    FichierEntier = 0,
    PartieRemplacee = 1,
    PartieIntrouvable = 2,
}

public enum SoundEffect
{
    Move = 0,
    Capture = 1,
    Check = 2,
    Checkmate = 3,
    GameStart = 4,
    Win = 5,
    Loss = 6,
    Draw = 7,
    Illegal = 8,
    Chat = 9,
}

public enum ToastLevel
{
    Info = 0,
    Success = 1,
    Warning = 2,
    Error = 3,
}
