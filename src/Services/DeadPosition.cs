namespace Dallenex.Windows.Services;

using Dallenex.Windows.Localization;

/// A material-only ending neither side can win : dead draw, detected from the
/// board's FEN alone.
public enum DeadPositionKind
{
    /// Two bare kings.
    BareKings,

    /// King against king and one lone minor piece.
    LonelyMinor,

    /// One bishop per side, both on squares of the same colour.
    SameColourBishops,
}

public static class DeadPosition
{
    /// <summary>
    /// The dead draw contained in the given FEN position, else null.
    /// <param name="fen">The position, bare piece placement or full FEN.</param>
    /// </summary>
    public static DeadPositionKind? Detect(string fen)
    {
        if (string.IsNullOrWhiteSpace(fen)) return null;
        // Only the placement field is read. Side to move, castling and the other fields are
        // ignored.
        string placement = fen.Split(' ')[0];
        int minors = 0, bishops = 0;
        bool? whiteSquareBishop = null, secondBishopOnWhite = null;
        int whiteBishops = 0, blackBishops = 0;
        // rank counts down from 7 for the eighth rank. file tracks the file index from 0 to 7
        // within the rank, advanced by digits and by each piece.
        int rank = 7, file = 0;
        foreach (char c in placement)
        {
            if (c == '/') { rank--; file = 0; continue; }
            if (char.IsDigit(c)) { file += c - '0'; continue; }
            switch (char.ToLowerInvariant(c))
            {
                // Any pawn, queen or rook means mate may still be possible, so no dead draw is
                // reported.
                case 'p' or 'q' or 'r':
                    return null;
                case 'b':
                    minors++; bishops++;
                    // A square is light when file plus rank index is odd. For example, a8 gives 0
                    // + 7 = 7.
                    bool whiteSquare = (file + rank) % 2 == 1;
                    // The first bishop's colour is kept. The second bishop's colour goes into
                    // secondBishopOnWhite, so their equality below means both stand on one colour.
                    if (whiteSquareBishop is null) whiteSquareBishop = whiteSquare;
                    else secondBishopOnWhite ??= whiteSquare;
                    if (char.IsUpper(c)) whiteBishops++; else blackBishops++;
                    break;
                case 'n':
                    minors++;
                    break;
                case 'k':
                case 'o':
                    break;
            }
            file++;
        }
        // Kings are not counted. minors totals bishops and knights of both sides.
        return minors switch
        {
            0 => DeadPositionKind.BareKings,
            1 => DeadPositionKind.LonelyMinor,
            2 when bishops == 2 && whiteBishops == 1 && blackBishops == 1
                 && whiteSquareBishop == secondBishopOnWhite =>
                DeadPositionKind.SameColourBishops,
            _ => null,
        };
    }

    public static string Libelle(DeadPositionKind kind) => kind switch
    {
        DeadPositionKind.BareKings => Loc.T("Partie.NulleRoisSeuls"),
        DeadPositionKind.LonelyMinor => Loc.T("Partie.NulleMaterielInsuffisant"),
        _ => Loc.T("Partie.NulleFousMemeCouleur"),
    };

    public static string Infobulle(DeadPositionKind kind) => kind switch
    {
        DeadPositionKind.BareKings => Loc.T("Partie.NulleRoisSeulsAide"),
        DeadPositionKind.LonelyMinor => Loc.T("Partie.NulleMaterielInsuffisantAide"),
        _ => Loc.T("Partie.NulleFousMemeCouleurAide"),
    };
}
