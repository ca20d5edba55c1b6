using System;
using System.Collections.Generic;
using System.Linq;

namespace Dallenex.Windows.Views.PositionBuilder;

///
/// A piece: its kind and side.
///
public readonly record struct ChessPiece(PieceKind Kind, PieceColor Color);

///
/// One problem the draft's board has.
///
public readonly record struct ValidationIssue(ValidationIssueKind Kind,
                                              PieceColor Color = PieceColor.White,
                                              int Found = 0,
                                              int Square = 0);

///
/// Square indexing.
///
/// Squares are numbered 0-63 from a1 = 0 to h8 = 63; everything that works in
/// squares uses (file,rank) 1-8 through here.
///
public static class Squares
{
    // This scheme = (rank - 1) * 8 + (file - 1), with rank counted from 1 at
    // White's home side up to 8.

    public const int Count = 64;

    /// <summary>
    /// e4 is file 5, rank 4, so (4 - 1) * 8 + (5 - 1) = 28; h8 is 7 * 8 + 7 = 63.
    /// </summary>
    public static int Index(int fileNumber, int rank)
        => (rank - 1) * 8 + (fileNumber - 1);

    public static int FileNumber(int square) => square % 8 + 1;

    public static int Rank(int square) => square / 8 + 1;

    public static string FileChar(int square) => FileChars[square % 8];

    public static string Name(int square) => FileChar(square) + Rank(square).ToString(
        System.Globalization.CultureInfo.InvariantCulture);

    /// The file letters, a to h.
    public static readonly string[] FileChars = { "a", "b", "c", "d", "e", "f", "g", "h" };

    /// <summary>
    /// Never fails: an unknown file letter falls back to a, and a missing or bad rank falls back to
    /// 1, so "" and "z" both give a1 = 0. Only the first and last characters are read, and the rank
    /// is clamped to 1-8.
    /// </summary>
    public static int Parse(string notation)
    {
        var fileChar = notation.Length > 0 ? notation.Substring(0, 1) : "";
        var fileNumber = Array.IndexOf(FileChars, fileChar);
        if (fileNumber < 0) fileNumber = 0;
        if (!int.TryParse(
            notation.Length > 0 ? notation.Substring(notation.Length - 1) : "",
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out var rank)) rank = 1;
        return Index(fileNumber + 1, Math.Clamp(rank, 1, 8));
    }
}

/// 
/// A working position for the builder: 64 squares plus the FEN's position sub-fields.
/// 
/// 
/// Squares use the scheme of <see cref="Squares"/> (a1 = 0), never FEN rank order.
/// 
public sealed partial class PositionDraft
{
    public const string StartingFen = "rnbqkbnr/pppppppp/8/8/8/8/PPPPPPPP/RNBQKBNR w KQkq - 0 1";

    // Everything the editor surface needs: the squares, whose move it is,
    // the castling rights, the en passant square and the two counters.

    public PositionDraft() => CopyFrom(FromFen(StartingFen)!);
    /// <summary>
    /// Leaves every square empty and skips the start position the public constructor loads.
    /// </summary>
    private PositionDraft(bool empty) { }

    public PieceColor SideToMove { get; set; }
    public bool WhiteOO { get; set; }
    public bool WhiteOOO { get; set; }
    public bool BlackOO { get; set; }
    public bool BlackOOO { get; set; }
    public int? EnPassantSquare { get; set; }

    public int HalfmoveClock { get; set; }

    public ChessPiece?[] Pieces { get; private set; } = new ChessPiece?[Squares.Count];

    public int FullmoveNumber { get; set; } = 1;

    // ---- construction ---------------------------------------------------

    // null when the FEN does not have exactly six fields

    public static PositionDraft? FromFen(string fen)
    {
        var trimmed = fen.Trim();
        // The board and side come from ParseFen, which demands exactly six fields. The other
        // fields are read again by Fields.
        if (ParseFen(trimmed) is not { } parts) return null;
        var draft = new PositionDraft(true) { Pieces = parts.Pieces, SideToMove = parts.SideToMove };
        var (rights, enPassant, halfmove, fullmove) = Fields(trimmed);
        // Each right is tested on its own, so the order and duplicates in the castling text do not
        // matter, and unknown letters are ignored.
        draft.WhiteOO = rights.Contains('K');
        draft.WhiteOOO = rights.Contains('Q');
        draft.BlackOO = rights.Contains('k');
        draft.BlackOOO = rights.Contains('q');
        draft.EnPassantSquare = enPassant;
        draft.HalfmoveClock = halfmove;
        draft.FullmoveNumber = fullmove;
        return draft;
    }

    // ---- six-field parse ---------------------------------------------------

    // The FEN fields after the side to move, read straight off the text.

    private static (string Rights, int? EnPassant, int Halfmove, int Fullmove) Fields(string fen)
    {
        // RemoveEmptyEntries lets repeated spaces still line up the fields. ParseFen splits
        // without it and also on tabs, so FromFen has already rejected text with runs of spaces.
        var parts = fen.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var rights = parts.Length > 2 ? parts[2] : "-";
        var enPassant = parts.Length > 3 ? parts[3] : "-";
        // A bad or missing halfmove count reads as 0, and a bad fullmove number reads as 1.
        var halfmove = parts.Length > 4 ? int.TryParse(parts[4],
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var h) ? h : 0 : 0;
        var fullmove = parts.Length > 5 ? int.TryParse(parts[5],
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : 1 : 1;
        return (rights, enPassant == "-" ? null : Squares.Parse(enPassant), halfmove, fullmove);
    }

    // -------------------------------------------------------------------
    // The draft works in scheme numbering throughout — the 0-63 the editor
    // reasons in — and only the FEN reader and writer know FEN's rank order.
    // -------------------------------------------------------------------

    /// 
    /// Reads the board and side-to-move out of a six-field FEN string. null when
    /// the text does not split into six fields. Used by <see cref="FromFen"/>.
    /// 
    private static (ChessPiece?[] Pieces, PieceColor SideToMove)? ParseFen(string fen)
    {
        // Exactly six fields are required, so a FEN with its counters left off is rejected.
        var fields = fen.Split(' ', '\t');
        if (fields.Length != 6) return null;

        var pieces = new ChessPiece?[Squares.Count];
        // FEN lists rank 8 first, so row i from the top is rank 8 - i. The clamp keeps more than
        // eight rows from indexing off the board; extra rows write into rank 1.
        foreach (var (rowTop, rankText) in fields[0].Split('/').Select((r, i) => (i, r)))
        {
            var rank = Math.Clamp(8 - rowTop, 1, 8);
            var file = 0;
            foreach (var c in rankText)
            {
                // A digit skips that many empty squares. For example "3p4" puts the pawn on file
                // 4.
                if (c is >= '1' and <= '8') { file += c - '0'; continue; }
                file++;
                // A digit run past h makes later pieces pile onto the h file instead of throwing.
                var f = Math.Clamp(file, 1, 8); // a bad run would walk off the rank
                // Letters that are not pieces still advance the file but place nothing.
                if (FromFenChar(c) is { } piece) pieces[Squares.Index(f, rank)] = piece;
            }
        }
        var side = fields[1] == "b" ? PieceColor.Black : PieceColor.White;
        return (pieces, side);
    }

    // ---- pieces off squares --------------------------------------------

    /// The piece standing on the square (scheme index), or null.
    public ChessPiece? PieceAt(int square) => Pieces[square];

    /// Puts the piece on the square (null clears the square).
    public void SetPiece(ChessPiece? piece, int square) => Pieces[square] = piece;

    /// Removes every piece and forgets any en passant square and castling rights.
    public void ClearBoard()
    {
        Pieces = new ChessPiece?[Squares.Count];
        EnPassantSquare = null;
        // The side to move and the two counters are left as they were.
        WhiteOO = WhiteOOO = BlackOO = BlackOOO = false;
    }

    /// Clears and sets the standard start.
    public void SetStartingPosition() => CopyFrom(FromFen(StartingFen)!);

    /// 
    /// Mirrors the position: square (f, r) → (f, 9 - r), colors swapped, the
    /// side to move and castling rights follow, and the en passant square is cleared.
    /// 
    public void Mirror()
    {
        var mirrored = new ChessPiece?[Squares.Count];
        for (var sq = 0; sq < Squares.Count; sq++)
        {
            if (Pieces[sq] is not { } piece) continue;
            var toRank = 9 - Squares.Rank(sq);
            var toSq = Squares.Index(Squares.FileNumber(sq), toRank);
            mirrored[toSq] = piece with { Color = Opposite(piece.Color) };
        }
        Pieces = mirrored;
        SideToMove = Opposite(SideToMove);
        (WhiteOO, BlackOO, BlackOOO, WhiteOOO) = (BlackOO, WhiteOO, WhiteOOO, BlackOOO);
        // An en passant square cannot stay valid once the ranks and side are swapped.
        EnPassantSquare = null;
    }

    // ---- copying ---------------------------------------------------

    public void CopyFrom(PositionDraft other)
    {
        // Clone gives this draft its own array, so later SetPiece calls do not change the source.
        // ChessPiece is a value type, so the copy is complete.
        Pieces = (ChessPiece?[])other.Pieces.Clone();
        SideToMove = other.SideToMove;
        WhiteOO = other.WhiteOO;
        WhiteOOO = other.WhiteOOO;
        BlackOO = other.BlackOO;
        BlackOOO = other.BlackOOO;
        EnPassantSquare = other.EnPassantSquare;
        HalfmoveClock = other.HalfmoveClock;
        FullmoveNumber = other.FullmoveNumber;
    }

    // ---- FEN text -----------------------------------------------

    // Rank 8 first down to rank 1, "/" between ranks, empty runs as
    // counts, then the side to move, the castling rights ("-" when none),
    // the en passant square ("-" when none), and the two counters.

    public string Fen
    {
        get
        {
            var ranks = new List<string>(8);
            for (var rank = 8; rank >= 1; rank--)
            {
                var rowText = "";
                var empty = 0;
                for (var file = 1; file <= 8; file++)
                {
                    if (Pieces[Squares.Index(file, rank)] is { } piece)
                    {
                        // An empty run is written out before each piece and once at the end of the
                        // rank. A bare rank comes out as "8".
                        if (empty > 0) { rowText += empty.ToString(System.Globalization.CultureInfo.InvariantCulture); empty = 0; }
                        rowText += FenChar(piece);
                    }
                    else empty++;
                }
                if (empty > 0) rowText += empty.ToString(System.Globalization.CultureInfo.InvariantCulture);
                ranks.Add(rowText);
            }
            var board = string.Join("/", ranks);
            var side = SideToMove == PieceColor.White ? "w" : "b";
            var castling = "";
            if (WhiteOO) castling += "K";
            if (WhiteOOO) castling += "Q";
            if (BlackOO) castling += "k";
            if (BlackOOO) castling += "q";
            // FEN needs a placeholder when no rights remain; an empty field would shift the fields
            // after it.
            if (castling.Length == 0) castling = "-";
            var enPassant = EnPassantSquare is int ep ? Squares.Name(ep) : "-";
            return $"{board} {side} {castling} {enPassant} {HalfmoveClock} {FullmoveNumber}";
        }
    }

    // ---- validation ----------------------------------------------

    // The rules: one king per colour, no pawn on the first or last rank.
    // With neither broken, a draft without a position counts as unparsable.

    public IReadOnlyList<ValidationIssue> ValidationIssues
    {
        get
        {
            var issues = new List<ValidationIssue>();
            foreach (var color in new[] { PieceColor.White, PieceColor.Black })
            {
                // Counts kings of one colour. Zero and two both report WrongKingCount, with the
                // actual number in Found.
                var kings = Pieces.Count(p => p is { Kind: PieceKind.King, Color: var c } && c == color);
                if (kings != 1)
                    issues.Add(new ValidationIssue(ValidationIssueKind.WrongKingCount, color, kings));
            }
            for (var sq = 0; sq < Squares.Count; sq++)
            {
                if (Pieces[sq] is not { Kind: PieceKind.Pawn } piece) continue;
                var rank = Squares.Rank(sq);
                // Each pawn on rank 1 or 8 gets its own issue, with its square recorded.
                if (rank is 1 or 8)
                    issues.Add(new ValidationIssue(ValidationIssueKind.PawnOnBackRank, piece.Color, 0, sq));
            }
            // Unparsable is added only when no other issue exists, so it never hides a more
            // specific problem.
            if (!HasPosition && issues.Count == 0)
                issues.Add(new ValidationIssue(ValidationIssueKind.Unparsable));
            return issues;
        }
    }

    /// <summary>
    /// HasPosition is checked again because a draft can be invalid with an empty issue list only
    /// when it has a position missing and other issues present.
    /// </summary>
    public bool IsValid => ValidationIssues.Count == 0 && HasPosition;

    // ---- FEN piece letters ---------------------------------------------

    public static string FenChar(ChessPiece piece)
    {
        var letter = piece.Kind switch
        {
            PieceKind.King => "K",
            PieceKind.Queen => "Q",
            PieceKind.Rook => "R",
            PieceKind.Bishop => "B",
            PieceKind.Knight => "N",
            _ => "P",
        };
        // FEN uses lowercase letters for Black, so any non-White colour is lowercased.
        return piece.Color != PieceColor.White ? letter.ToLowerInvariant() : letter;
    }

    /// <summary>
    /// Any character other than the twelve piece letters gives null.
    /// </summary>
    public static ChessPiece? FromFenChar(char c) => c switch
    {
        'p' => new ChessPiece(PieceKind.Pawn, PieceColor.Black),
        'b' => new ChessPiece(PieceKind.Bishop, PieceColor.Black),
        'n' => new ChessPiece(PieceKind.Knight, PieceColor.Black),
        'r' => new ChessPiece(PieceKind.Rook, PieceColor.Black),
        'q' => new ChessPiece(PieceKind.Queen, PieceColor.Black),
        'k' => new ChessPiece(PieceKind.King, PieceColor.Black),
        'P' => new ChessPiece(PieceKind.Pawn, PieceColor.White),
        'B' => new ChessPiece(PieceKind.Bishop, PieceColor.White),
        'N' => new ChessPiece(PieceKind.Knight, PieceColor.White),
        'R' => new ChessPiece(PieceKind.Rook, PieceColor.White),
        'Q' => new ChessPiece(PieceKind.Queen, PieceColor.White),
        'K' => new ChessPiece(PieceKind.King, PieceColor.White),
        _ => null,
    };

    public static PieceColor Opposite(PieceColor color) => color == PieceColor.White ? PieceColor.Black : PieceColor.White;

    /// <summary>Position jouable : le camp qui n'a pas le trait n'est pas en échec.</summary>
    private bool HasPosition
    {
        get
        {
            var idle = Opposite(SideToMove);
            var king = Array.FindIndex(Pieces, p => p is { Kind: PieceKind.King } k && k.Color == idle);
            return king < 0 || !Attacked(king, SideToMove);
        }
    }

    /// <summary>La case est-elle attaquée par une pièce de <paramref name="by"/> ?</summary>
    private bool Attacked(int sq, PieceColor by)
    {
        int f = Squares.FileNumber(sq), r = Squares.Rank(sq);
        ChessPiece? At(int df, int dr) =>
            f + df is >= 1 and <= 8 && r + dr is >= 1 and <= 8 ? Pieces[Squares.Index(f + df, r + dr)] : null;
        bool Is(ChessPiece? p, params PieceKind[] kinds) => p is { } q && q.Color == by && kinds.Contains(q.Kind);
        // A white pawn attacks upwards, so it stands one rank below the square.
        var pawnRank = by == PieceColor.White ? -1 : 1;
        if (Is(At(-1, pawnRank), PieceKind.Pawn) || Is(At(1, pawnRank), PieceKind.Pawn)) return true;
        foreach (var (df, dr) in new[] { (1, 2), (2, 1), (2, -1), (1, -2), (-1, -2), (-2, -1), (-2, 1), (-1, 2) })
            if (Is(At(df, dr), PieceKind.Knight)) return true;
        for (var df = -1; df <= 1; df++)
            for (var dr = -1; dr <= 1; dr++)
            {
                if (df == 0 && dr == 0) continue;
                if (Is(At(df, dr), PieceKind.King)) return true;
                var slider = df != 0 && dr != 0 ? PieceKind.Bishop : PieceKind.Rook;
                for (var k = 1; f + df * k is >= 1 and <= 8 && r + dr * k is >= 1 and <= 8; k++)
                    if (At(df * k, dr * k) is { } p) { if (Is(p, slider, PieceKind.Queen)) return true; break; }
            }
        return false;
    }
}
