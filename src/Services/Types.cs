using System.Collections.Generic;

namespace Dallenex.Windows.Services;

// ── public record types ───────────────────────────────────────────────────────

/// <summary>A single chapter within a Lichess study.</summary>
public sealed record LichessStudyChapter(
    /// <summary>Chapter name shown in Lichess.</summary>
    string Title,
    /// <summary>Side the student plays in this chapter: <c>"White"</c> or <c>"Black"</c>.</summary>
    string Color,
    /// <summary>PGN move text for the full chapter.</summary>
    string Pgn,
    /// <summary>Folder path inside the study — empty string for top-level chapters.</summary>
    string FolderPath);

/// <summary>Result of fetching and parsing a full Lichess study.</summary>
public sealed record LichessStudy(
    /// <summary>Study name shown on the Lichess page.</summary>
    string StudyName,
    /// <summary>All chapters in the study.</summary>
    IReadOnlyList<LichessStudyChapter> Chapters);

// ── public exception ─────────────────────────────────────────────────────────

public sealed class LichessStudyException : System.Exception
{
    /// <summary>
    /// The only constructor takes just a message, so any underlying cause is not chained as an
    /// inner exception and the message text must describe the failure itself.
    /// </summary>
    public LichessStudyException(string message) : base(message) { }
}

/// <summary>
/// Raised for game-link imports, kept separate from LichessStudyException so a catch block can tell
/// a failed game link from a failed study fetch. The class is sealed, so a catch on this type never
/// receives a subtype.
/// </summary>
public sealed class UrlGameException : System.Exception
{
    /// <summary>
    /// This is the only constructor, so no inner exception is attached and the message alone
    /// carries the failure detail to whoever catches it.
    /// </summary>
    public UrlGameException(string message) : base(message) { }
}

// ── spaced-rep line runner models ────────────────────────────────────────────

/// <summary>One half-move step of a mainline.</summary>
/// <param name="Fen">Board FEN <b>before</b> this move was played.</param>
/// <param name="From">Source square, e.g. <c>"e2"</c>.</param>
/// <param name="To">Destination square, e.g. <c>"e4"</c>.</param>
public sealed record LineStep(string Fen, string From, string To);

/// <summary>One legal move from the current user-mainline position.</summary>
/// <param name="From">Source square, e.g. <c>"e2"</c>.</param>
/// <param name="To">Destination square, e.g. <c>"e4"</c>.</param>
/// <param name="San">SAN text (e.g. <c>"Nf3"</c>, <c>"exd5"</c>, <c>"O-O"</c>).</param>
/// <param name="Fen">FEN after this move is played.</param>
/// <param name="Promotion">Promotion piece letter when the move requires one (<c>"q"</c>/<c>"r"</c>/<c>"b"</c>/<c>"n"</c>); otherwise empty.</param>
public sealed record LegalMove(
    string From,
    string To,
    string San,
    string Fen,
    bool IsCapture,
    bool IsCheck,
    string Promotion);

/// <summary>
/// One ghost-suggestion candidate — a move from an adjacent study or master
/// collection, packaged together with its source.
/// </summary>
/// <param name="Kind">Provenance label of the candidate's source.</param>
/// <param name="Path">
/// Breadcrumb back to the source: collection file path or sibling study PGN
/// path.
/// </param>
/// <param name="Label">User-visible source name.</param>
/// <param name="Moves">
/// SAN moves from the current position to the candidate target, in order.
/// </param>
/// <param name="Pgn">PGN of the game/node containing the target.</param>
/// <param name="Node">
/// Ply index of the target node in <paramref name="Pgn"/>'s mainline, if known.
/// </param>
public sealed record GhostSourceRef(
    string Kind,
    string Path,
    string Label,
    IReadOnlyList<GhostCollectionMove>? Moves = null,
    string? Pgn = null,
    int? Node = null);

/// <summary>One SAN move inside a <see cref="GhostSourceRef"/>.</summary>
public sealed record GhostCollectionMove(
    string San,
    int Ply,
    string? Game,
    string Pgn);
