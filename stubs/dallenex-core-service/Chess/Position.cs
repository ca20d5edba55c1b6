// Stand-in for the maker's core service: chess rules (board, FEN, legal moves, SAN, UCI).
namespace CoreService.Chess;

/// <summary>A move; castling is the king's move (e1g1), promotion a lowercase piece letter.</summary>
public readonly record struct Move(int From, int To, char Promo = '\0', bool Castle = false, bool EnPassant = false)
{
    public string Uci => Position.Name(From) + Position.Name(To) + (Promo == '\0' ? "" : Promo.ToString());
}

/// <summary>Standard chess position; squares 0..63 = a1..h8, pieces as FEN letters, '\0' empty.</summary>
public sealed class Position
{
    public const string StartFen = "rnbqkbnr/pppppppp/8/8/8/8/PPPPPPPP/RNBQKBNR w KQkq - 0 1";
    static readonly (int, int)[] KnightD = [(1, 2), (2, 1), (2, -1), (1, -2), (-1, -2), (-2, -1), (-2, 1), (-1, 2)];
    static readonly (int, int)[] KingD = [(1, 0), (1, 1), (0, 1), (-1, 1), (-1, 0), (-1, -1), (0, -1), (1, -1)];
    static readonly (int, int)[] RookD = [(1, 0), (0, 1), (-1, 0), (0, -1)];
    static readonly (int, int)[] BishopD = [(1, 1), (-1, 1), (-1, -1), (1, -1)];

    readonly char[] _b = new char[64];
    public bool White = true;
    public string Castling = "";
    public int Ep = -1;
    public int Half, Full = 1;

    public char this[int sq] => _b[sq];
    public static string Name(int sq) => $"{(char)('a' + sq % 8)}{(char)('1' + sq / 8)}";
    public static int Sq(string s) => s.Length == 2 && s[0] is >= 'a' and <= 'h' && s[1] is >= '1' and <= '8' ? (s[1] - '1') * 8 + s[0] - 'a' : -1;
    static bool IsWhite(char p) => char.IsUpper(p);

    public static Position FromFen(string? fen)
    {
        var f = (fen ?? "").Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (f.Length < 2) throw new FormatException("FEN illisible : " + fen);
        var p = new Position();
        var ranks = f[0].Split('/');
        if (ranks.Length != 8) throw new FormatException("FEN illisible : " + fen);
        for (int r = 0; r < 8; r++)
        {
            int file = 0;
            foreach (char c in ranks[7 - r])
            {
                if (c is >= '1' and <= '8') file += c - '0';
                else if ("PNBRQKpnbrqk".Contains(c) && file < 8) p._b[r * 8 + file++] = c;
                else throw new FormatException("FEN illisible : " + fen);
            }
            if (file != 8) throw new FormatException("FEN illisible : " + fen);
        }
        if (p._b.Take(8).Concat(p._b.Skip(56)).Any(c => c is 'P' or 'p')) throw new FormatException("FEN impossible (pion sur la première ou dernière rangée) : " + fen);
        if (p._b.Count(c => c == 'K') != 1 || p._b.Count(c => c == 'k') != 1) throw new FormatException("FEN sans roi valide : " + fen);
        p.White = f[1] switch { "w" => true, "b" => false, _ => throw new FormatException("FEN illisible : " + fen) };
        // Keep only castling rights whose king and rook stand on their home squares.
        string cr = f.Length > 2 ? f[2] : "-";
        p.Castling = string.Concat("KQkq".Where(c => cr.Contains(c) && p._b[c < 'a' ? 4 : 60] == (c < 'a' ? 'K' : 'k')
            && p._b[(c < 'a' ? 0 : 56) + (char.ToUpper(c) == 'K' ? 7 : 0)] == (c < 'a' ? 'R' : 'r')));
        p.Ep = f.Length > 3 ? Sq(f[3]) : -1;
        if (p.Ep >= 0 && p.Ep / 8 != (p.White ? 5 : 2)) p.Ep = -1;
        p.Half = f.Length > 4 && int.TryParse(f[4], out int h) ? h : 0;
        p.Full = f.Length > 5 && int.TryParse(f[5], out int n) && n > 0 ? n : 1;
        if (p.Attacked(p.King(!p.White), p.White)) throw new FormatException("FEN impossible (roi en prise) : " + fen);
        return p;
    }

    public string Fen(bool counters = true)
    {
        var sb = new System.Text.StringBuilder();
        for (int r = 7; r >= 0; r--)
        {
            int empty = 0;
            for (int f = 0; f < 8; f++)
            {
                char c = _b[r * 8 + f];
                if (c == '\0') { empty++; continue; }
                if (empty > 0) { sb.Append(empty); empty = 0; }
                sb.Append(c);
            }
            if (empty > 0) sb.Append(empty);
            if (r > 0) sb.Append('/');
        }
        // The en-passant square is written only when a legal capture exists.
        bool ep = Ep >= 0 && Legal().Any(m => m.EnPassant);
        sb.Append(White ? " w " : " b ").Append(Castling == "" ? "-" : Castling).Append(' ').Append(ep ? Name(Ep) : "-");
        if (counters) sb.Append(' ').Append(Half).Append(' ').Append(Full);
        return sb.ToString();
    }

    Position Clone()
    {
        var p = new Position { White = White, Castling = Castling, Ep = Ep, Half = Half, Full = Full };
        Array.Copy(_b, p._b, 64);
        return p;
    }

    int King(bool white) => Array.IndexOf(_b, white ? 'K' : 'k');
    public bool InCheck() => Attacked(King(White), !White);

    static int Step(int sq, (int df, int dr) d)
    {
        int f = sq % 8 + d.df, r = sq / 8 + d.dr;
        return f is >= 0 and < 8 && r is >= 0 and < 8 ? r * 8 + f : -1;
    }

    /// <summary>Is <paramref name="sq"/> attacked by the given side?</summary>
    bool Attacked(int sq, bool byWhite)
    {
        char P(char c) => byWhite ? char.ToUpper(c) : c;
        foreach (var d in KnightD) { int t = Step(sq, d); if (t >= 0 && _b[t] == P('n')) return true; }
        foreach (var d in KingD) { int t = Step(sq, d); if (t >= 0 && _b[t] == P('k')) return true; }
        int pr = byWhite ? -1 : 1;
        foreach (int df in new[] { -1, 1 }) { int t = Step(sq, (df, pr)); if (t >= 0 && _b[t] == P('p')) return true; }
        foreach (var (dirs, a) in new[] { (RookD, 'r'), (BishopD, 'b') })
            foreach (var d in dirs)
                for (int t = Step(sq, d); t >= 0; t = Step(t, d))
                {
                    if (_b[t] == '\0') continue;
                    if (_b[t] == P(a) || _b[t] == P('q')) return true;
                    break;
                }
        return false;
    }

    IEnumerable<Move> Pseudo()
    {
        for (int s = 0; s < 64; s++)
        {
            char pc = _b[s];
            if (pc == '\0' || IsWhite(pc) != White) continue;
            switch (char.ToLower(pc))
            {
                case 'p':
                    int dir = White ? 8 : -8, startRank = White ? 1 : 6, lastRank = White ? 7 : 0;
                    var targets = new List<(int to, bool ep)>();
                    int one = s + dir;
                    if (_b[one] == '\0')
                    {
                        targets.Add((one, false));
                        if (s / 8 == startRank && _b[one + dir] == '\0') targets.Add((one + dir, false));
                    }
                    foreach (int df in new[] { -1, 1 })
                    {
                        int t = Step(s, (df, White ? 1 : -1));
                        if (t < 0) continue;
                        if (_b[t] != '\0' && IsWhite(_b[t]) != White) targets.Add((t, false));
                        else if (t == Ep) targets.Add((t, true));
                    }
                    foreach (var (t, ep) in targets)
                        if (t / 8 == lastRank) foreach (char pr in "qrbn") yield return new Move(s, t, pr);
                        else yield return new Move(s, t, EnPassant: ep);
                    break;
                case 'n': case 'k':
                    foreach (var d in char.ToLower(pc) == 'n' ? KnightD : KingD)
                    {
                        int t = Step(s, d);
                        if (t >= 0 && (_b[t] == '\0' || IsWhite(_b[t]) != White)) yield return new Move(s, t);
                    }
                    break;
                default:
                    var dirs = char.ToLower(pc) switch { 'r' => RookD, 'b' => BishopD, _ => RookD.Concat(BishopD).ToArray() };
                    foreach (var d in dirs)
                        for (int t = Step(s, d); t >= 0; t = Step(t, d))
                        {
                            if (_b[t] != '\0' && IsWhite(_b[t]) == White) break;
                            yield return new Move(s, t);
                            if (_b[t] != '\0') break;
                        }
                    break;
            }
        }
        // Castling: rights already imply king and rook on their squares.
        int k = White ? 4 : 60;
        foreach (char c in Castling)
        {
            if (IsWhite(c) != White) continue;
            bool shortSide = char.ToUpper(c) == 'K';
            int[] empty = shortSide ? [k + 1, k + 2] : [k - 1, k - 2, k - 3];
            int[] safe = shortSide ? [k, k + 1, k + 2] : [k, k - 1, k - 2];
            if (empty.All(x => _b[x] == '\0') && !safe.Any(x => Attacked(x, !White)))
                yield return new Move(k, shortSide ? k + 2 : k - 2, Castle: true);
        }
    }

    public List<Move> Legal() => Pseudo().Where(m => { var p = Play(m); return !p.Attacked(p.King(White), !White); }).ToList();

    public bool IsCapture(Move m) => m.EnPassant || _b[m.To] != '\0';

    /// <summary>Position after a (pseudo-legal) move.</summary>
    public Position Play(Move m)
    {
        var p = Clone();
        char pc = _b[m.From];
        bool pawn = char.ToLower(pc) == 'p';
        p.Half = pawn || _b[m.To] != '\0' ? 0 : Half + 1;
        p._b[m.To] = m.Promo == '\0' ? pc : White ? char.ToUpper(m.Promo) : m.Promo;
        p._b[m.From] = '\0';
        if (m.EnPassant) p._b[m.To + (White ? -8 : 8)] = '\0';
        if (m.Castle)
        {
            bool shortSide = m.To > m.From;
            int rf = shortSide ? m.From + 3 : m.From - 4, rt = shortSide ? m.From + 1 : m.From - 1;
            p._b[rt] = p._b[rf];
            p._b[rf] = '\0';
        }
        p.Ep = pawn && Math.Abs(m.To - m.From) == 16 ? (m.From + m.To) / 2 : -1;
        // Moving from or onto a king or rook home square drops the matching rights.
        p.Castling = string.Concat(Castling.Where(c =>
        {
            int ks = c < 'a' ? 4 : 60, rs = (c < 'a' ? 0 : 56) + (char.ToUpper(c) == 'K' ? 7 : 0);
            return m.From != ks && m.From != rs && m.To != rs;
        }));
        if (!White) p.Full = Full + 1;
        p.White = !White;
        return p;
    }

    public string San(Move m)
    {
        string s;
        char pc = char.ToUpper(_b[m.From]);
        if (m.Castle) s = m.To > m.From ? "O-O" : "O-O-O";
        else if (pc == 'P')
            s = (IsCapture(m) ? $"{Name(m.From)[0]}x" : "") + Name(m.To) + (m.Promo == '\0' ? "" : "=" + char.ToUpper(m.Promo));
        else
        {
            var rivals = Legal().Where(o => o.To == m.To && o.From != m.From && char.ToUpper(_b[o.From]) == pc).ToList();
            string dis = "";
            if (rivals.Count > 0)
            {
                if (rivals.All(o => o.From % 8 != m.From % 8)) dis = Name(m.From)[..1];
                else if (rivals.All(o => o.From / 8 != m.From / 8)) dis = Name(m.From)[1..];
                else dis = Name(m.From);
            }
            s = pc + dis + (IsCapture(m) ? "x" : "") + Name(m.To);
        }
        var after = Play(m);
        return after.InCheck() ? s + (after.Legal().Count == 0 ? "#" : "+") : s;
    }

    /// <summary>Lenient SAN/UCI reader: 0-0, missing or extra +/#, !? glyphs, e8Q, e8=q, exd6 e.p., e2e4.</summary>
    public Move? ParseMove(string text)
    {
        string s = text.Trim().Replace("e.p.", "").TrimEnd('+', '#', '!', '?', ' ');
        var legal = Legal();
        string c = s.Replace('0', 'O').Replace('o', 'O');
        if (c is "O-O" or "O-O-O" or "OO" or "OOO")
        {
            bool shortSide = c is "O-O" or "OO";
            return legal.Where(m => m.Castle && m.To > m.From == shortSide).Select(m => (Move?)m).FirstOrDefault();
        }
        var uci = System.Text.RegularExpressions.Regex.Match(s, "^([a-h][1-8])-?([a-h][1-8])([qrbnQRBN]?)$");
        if (uci.Success)
        {
            int f = Sq(uci.Groups[1].Value), t = Sq(uci.Groups[2].Value);
            char pr = uci.Groups[3].Value is { Length: 1 } v ? char.ToLower(v[0]) : '\0';
            var hit = legal.Where(m => m.From == f && m.To == t && (m.Promo == pr || pr == '\0' && m.Promo == 'q')).ToList();
            if (hit.Count == 1) return hit[0];
        }
        char promo = '\0';
        int eq = s.IndexOf('=');
        if (eq >= 0 && eq + 1 < s.Length) { promo = char.ToLower(s[eq + 1]); s = s[..eq]; }
        else if (s.Length >= 3 && "QRBNqrbn".Contains(s[^1]) && s[^2] is '1' or '8') { promo = char.ToLower(s[^1]); s = s[..^1]; }
        s = s.Replace("x", "").Replace(":", "").Replace("-", "");
        char piece = s.Length > 0 && "KQRBN".Contains(s[0]) ? s[0] : 'P';
        if (piece != 'P' || s.StartsWith('P')) s = s[1..];
        if (s.Length < 2) return null;
        int to = Sq(s[^2..]);
        string dis = s[..^2];
        if (to < 0 || dis.Length > 2) return null;
        var found = legal.Where(m => m.To == to && char.ToUpper(_b[m.From]) == piece
            && dis.All(c => c is >= 'a' and <= 'h' ? m.From % 8 == c - 'a' : c is >= '1' and <= '8' && m.From / 8 == c - '1')
            && (m.Promo == promo || promo == '\0' && m.Promo is '\0' or 'q')).ToList();
        return found.Count == 1 ? found[0] : null;
    }
}
