/*
 * Declares shared library contracts: four enums with explicit values starting at zero, a read-only
 * criteria interface of counts, flags and text, and an asynchronous delegate that turns PGN text
 * into a list of ply occurrences. None of these types holds state; they only fix shapes and
 * numeric values that other code depends on.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Dallenex.Windows.Services.Library;

public enum GesteDeMigration
{
    RienAFaire = 0,
    PremierMarqueur = 1,
    VersionChangee = 2,
    DejaFaite = 3,
}

/// <summary>
/// The interface has only getters, so code holding it can read the criteria but cannot change them
/// through it.
/// </summary>
public interface ICriteresLisibles
{
    int NombreOuvertures { get; }
    string Joueur { get; }
    string Adversaire { get; }
    int NombreResultats { get; }
    int NombreCadences { get; }
    bool APeriode { get; }
    int NombreTags { get; }
    bool AnalyseesSeulement { get; }
    string Recherche { get; }
}

public enum LibraryChangeKind
{
    Loaded = 0,
    Games = 1,
    Folders = 2,
    SmartFolders = 3,
    Tags = 4,
}

public enum MoveClassificationKind
{
    Brilliant = 0,
    Excellent = 1,
    Book = 2,
    Best = 3,
    Great = 4,
    Good = 5,
    Inaccuracy = 6,
    Mistake = 7,
    Missed = 8,
    Blunder = 9,
    Forced = 10,
}

/// <summary>
/// The cancellation token is passed with the PGN so a long replay can be stopped.
/// </summary>
public delegate Task<IReadOnlyList<PlyOccurrence>> PgnReplay(string pgn, CancellationToken cancel);

public enum StudySide
{
    White = 0,
    Black = 1,
}

public enum TagColorKey
{
    Gray = 0,
    Red = 1,
    Orange = 2,
    Yellow = 3,
    Green = 4,
    Teal = 5,
    Blue = 6,
    Indigo = 7,
    Purple = 8,
    Pink = 9,
}
