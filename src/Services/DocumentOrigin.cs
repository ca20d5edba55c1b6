using System.Globalization;

namespace Dallenex.Windows.Services;

/// <summary>

/// Where a game or position comes from, as far as its move numbering is concerned.

/// </summary>

/// <remarks>

/// What matters here is only which side moves first and the number the line begins at,

/// which is what decides how every move is numbered — the opening move of a position

/// whose black goes first is "1... e5" however the rest of the line is written.

///

/// One small value is handed to the paths that need this rather than threading a raw

/// text field through half the layers only to look it up again: the number the line

/// begins at and whether black plays first (<c>FirstMoverIsWhite == false</c>).

/// </remarks>

public readonly struct DocumentOrigin : System.IEquatable<DocumentOrigin>

{

    /// <summary>
    /// Equal to default(DocumentOrigin), because both fields are stored inverted or offset so that
    /// zero means white first at move 1.
    /// </summary>
    public static readonly DocumentOrigin Standard = new(true, 1);



    private readonly bool _firstMoverIsBlack;

    private readonly int _firstMoveNumberMinusOne;



    public bool FirstMoverIsWhite => !_firstMoverIsBlack;

    public int FirstMoveNumber => _firstMoveNumberMinusOne + 1;



    public DocumentOrigin(bool firstMoverIsWhite, int firstMoveNumber)

    {

        _firstMoverIsBlack = !firstMoverIsWhite;

        // A move number below 1 becomes 1. Storing it minus one keeps an all-zero struct valid.
        _firstMoveNumberMinusOne = Math.Max(1, firstMoveNumber) - 1;

    }



    public static DocumentOrigin FromStartFen(string? fen)

    {

        var fields = Fields(fen);

        return fields is null ? Standard : new(SideIsWhite(fields), FullMoves(fields) ?? 1);

    }



    public static DocumentOrigin FromPgn(string? pgn) => FromStartFen(FenTag(pgn));



    public static string? FenTag(string? pgn)

    {

        if (string.IsNullOrEmpty(pgn)) return null;

        var offset = 0;

        var inHeader = false;

        while (offset < pgn.Length)

        {

            var end = pgn.IndexOf('\n', offset);

            var lineEnd = end < 0 ? pgn.Length : end;

            if (lineEnd > offset && pgn[lineEnd - 1] == '\r') lineEnd--;



            var first = offset;

            while (first < lineEnd && (pgn[first] == ' ' || pgn[first] == '\t')) first++;

            if (first == lineEnd)

            {

                // A blank line before any tag is skipped; once the tags have begun, it

                // ends the headers without a FEN tag.

                if (inHeader) return null;

            }

            else if (pgn[first] == '%' && first == offset)

            {

                // A '%' escape line in the first column is skipped: it never becomes a

                // PGN tag and does not open the header block.

            }

            else if (pgn[first] != '[')

            {

                // The first line that is not a tag ends the header: the movetext has begun, so no
                // FEN tag can follow.
                return null;

            }

            else

            {

                inHeader = true;

                // The match is case-sensitive and needs exactly one space, as in "[FEN \"". Only
                // the first FEN tag before the first blank line counts.
                if (lineEnd - first >= 6 && string.CompareOrdinal(pgn, first, "[FEN \"", 0, 6) == 0)

                {

                    var valueStart = first + 6;

                    var closeQuote = pgn.IndexOf('"', valueStart);

                    // A closing quote after the end of the line means the value runs past it; the
                    // tag is rejected instead of reading into the next line.
                    if (closeQuote < 0 || closeQuote > lineEnd) return null;

                    var fen = pgn[valueStart..closeQuote].Trim();

                    return fen.Length == 0 ? null : fen;

                }

            }



            if (end < 0) return null;

            offset = end + 1;

        }

        return null;

    }



    public bool IsWhite(int ply) => HalfMoveCount(ply) % 2 == 0;

    public int MoveNumber(int ply) => HalfMoveCount(ply) / 2;



    /// The "N." / "N..." prefix of a move, in the document's own numbering.

    public string NumberPrefix(int ply, string ellipsis = "...") =>

        IsWhite(ply) ? MoveNumber(ply).ToString(CultureInfo.InvariantCulture) + "."

                     : MoveNumber(ply).ToString(CultureInfo.InvariantCulture) + ellipsis;



    /// <summary>
    /// Ply is 1-based. Example: White first at move 1 gives ply 1 → 2 (White, move 1). Black first
    /// at move 1 gives ply 1 → 3 (Black, 1...) and ply 2 → 4 (White, 2.).
    /// </summary>
    private int HalfMoveCount(int ply) => FirstMoveNumber * 2 + (FirstMoverIsWhite ? 0 : 1) + (ply - 1);



    /// Whether the move that reached a position was White's, read off its fen — null when

    /// it has no side-to-move field at all, which a reached position is not required to keep.

    public static bool? MoverIsWhiteReaching(string? reachedFen)

    {

        var fields = Fields(reachedFen);

        return fields is null ? null : !SideIsWhite(fields);

    }



    /// The move number of the move that reached a position. A fen stores its fullmove number

    /// as of its <em>moving</em> side, which is why a white-to-move position carries a number

    /// one past the black move that preceded it — writing it back unchanged would start

    /// the recorded game one full move too late.

    public static int? MoveNumberReaching(string? reachedFen)

    {

        if (Fields(reachedFen) is not { } fields || FullMoves(fields) is not { } number) return null;

        // Example: "w … 5" was reached by Black's move 4, so the result is 4. "b … 5" was reached
        // by White's move 5, so it stays 5. A white-to-move "1" stays 1 instead of becoming 0.
        return SideIsWhite(fields) ? Math.Max(1, number - 1) : number;

    }



    public static bool? SideToMoveIsWhite(string? fen)

    {

        var fields = Fields(fen);

        return fields is null ? null : SideIsWhite(fields);

    }



    private static string[]? Fields(string? fen)

    {

        if (string.IsNullOrWhiteSpace(fen)) return null;

        var fields = fen.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Only two fields are required, a placement and a side to move; the move number is
        // optional.
        return fields.Length >= 2 ? fields : null;

    }



    /// <summary>
    /// Any side field other than exactly "b" counts as White, including malformed values.
    /// </summary>
    private static bool SideIsWhite(string[] fields) => fields[1] != "b";



    private static int? FullMoves(string[] fields)

    {

        // A missing, non-numeric or zero move number gives null, and callers fall back to 1.
        return fields.Length >= 6 && int.TryParse(fields[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n >= 1

            ? n : null;

    }



    public bool Equals(DocumentOrigin other) =>

        _firstMoverIsBlack == other._firstMoverIsBlack &&

        _firstMoveNumberMinusOne == other._firstMoveNumberMinusOne;

    public override bool Equals(object? obj) => obj is DocumentOrigin other && Equals(other);

    /// <summary>
    /// Hashes the public values, which map one-to-one to the stored fields, so it stays consistent
    /// with Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(FirstMoverIsWhite, FirstMoveNumber);

    public static bool operator ==(DocumentOrigin a, DocumentOrigin b) => a.Equals(b);

    public static bool operator !=(DocumentOrigin a, DocumentOrigin b) => !a.Equals(b);



    public override string ToString() =>

        $"{FirstMoveNumber}{(FirstMoverIsWhite ? "." : "…")} (premier coup)";

}
