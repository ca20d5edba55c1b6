// Stand-in for the maker's core service: PGN game tree, reader and writer.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace CoreService.Chess;

/// <summary>A tree node: the root holds the start position, every other node one move.</summary>
public sealed class Node
{
    public Node? Parent;
    public readonly List<Node> Children = [];
    public Move Move;
    public string San = "";
    public required Position Pos;          // position after the move (root: start)
    public int Ply;
    public List<int> Nags = [];
    public string? Comment, Cal, Csl, Clk, Name;
    public int Id;                         // pre-order index, root 0 (set by Game.Number)

    public bool IsMain => Parent == null || Parent.Children[0] == this && Parent.IsMain;
    public double? Clock => Clk == null ? null : Pgn.Seconds(Clk);

    public Node Add(Move m)
    {
        var n = new Node { Parent = this, Move = m, San = Pos.San(m), Pos = Pos.Play(m), Ply = Ply + 1 };
        Children.Add(n);
        return n;
    }

    public IEnumerable<Node> Subtree()
    {
        yield return this;
        foreach (var c in Children) foreach (var d in c.Subtree()) yield return d;
    }
}

public sealed class Game
{
    public readonly List<KeyValuePair<string, string>> Tags = [];
    public required Node Root;
    public string Result = "*";
    public readonly List<string> Warnings = [];

    public string? Tag(string name) => Tags.FirstOrDefault(t => t.Key == name).Value;
    public IEnumerable<Node> MainLine() { for (var n = Root; n.Children.Count > 0;) yield return n = n.Children[0]; }

    /// <summary>Numbers nodes in pre-order, main child first; returns them indexed by id.</summary>
    public List<Node> Number()
    {
        var all = Root.Subtree().ToList();
        for (int i = 0; i < all.Count; i++) all[i].Id = i;
        return all;
    }
}

public static class Pgn
{
    static readonly Regex Directive = new(@"\[%(\w+)\s*((?:""[^""]*""|[^\]])*)\]");
    static readonly Regex Token = new(@"\{[^}]*\}?|;[^\n]*|\[\s*\w+\s+""(?:\\.|[^""\\])*""\s*\]|\$\d+|[()]|1-0|0-1|1/2-1/2|\*|\d+\.+|[!?]{1,2}|[^\s{}()\[\];$!?]+[!?]*|\S");

    public static double? Seconds(string clk)
    {
        double s = 0;
        foreach (var part in clk.Split(':'))
            if (double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) s = s * 60 + v;
            else return null;
        return s;
    }

    /// <summary>Reads every game in the text (tags, nested variations, comments, NAGs, directives).</summary>
    public static List<Game> ReadAll(string text)
    {
        var games = new List<Game>();
        var tokens = Token.Matches(text.Replace("\r", "").TrimStart('\uFEFF')).Select(m => m.Value).ToList();
        int i = 0;
        while (i < tokens.Count)
        {
            var g = ReadOne(tokens, ref i);
            if (g != null) games.Add(g);
        }
        return games;
    }

    public static Game Read(string text) =>
        ReadAll(text).FirstOrDefault() ?? throw new FormatException("Aucune partie lisible dans le PGN.");

    static Game? ReadOne(List<string> t, ref int i)
    {
        var tags = new List<KeyValuePair<string, string>>();
        for (; i < t.Count && t[i].StartsWith('['); i++)
        {
            var m = Regex.Match(t[i], @"^\[\s*(\w+)\s+""((?:\\.|[^""\\])*)""");
            if (m.Success) tags.Add(new(m.Groups[1].Value, Regex.Replace(m.Groups[2].Value, @"\\(.)", "$1")));
        }
        string? fen = tags.FirstOrDefault(x => x.Key == "FEN").Value;
        var g = new Game { Root = new Node { Pos = Position.FromFen(string.IsNullOrWhiteSpace(fen) ? Position.StartFen : fen) } };
        g.Tags.AddRange(tags);
        var cur = g.Root;
        bool dead = false, any = tags.Count > 0, varStart = false;
        string? pending = null;                      // comment waiting for the next move
        var stack = new Stack<(Node, bool)>();
        for (; i < t.Count; i++)
        {
            string tok = t[i];
            if (tok.Length > 1 && tok[0] == '[' && stack.Count == 0) break;      // next game's tags
            any = true;
            if (tok is "1-0" or "0-1" or "1/2-1/2" or "*")
            {
                if (stack.Count == 0) { g.Result = tok; i++; break; }
                continue;
            }
            if (tok == "(")
            {
                stack.Push((cur, dead));
                if (cur.Parent == null) dead = true; else cur = cur.Parent;
                pending = null;
                varStart = true;
                continue;
            }
            if (tok == ")")
            {
                if (stack.Count > 0) (cur, dead) = stack.Pop();
                pending = null;
                varStart = false;
                continue;
            }
            if (dead || char.IsDigit(tok[0]) && tok.EndsWith('.')) continue;
            if (tok[0] is '{' or ';')
            {
                string body = tok[0] == '{' ? tok.TrimStart('{').TrimEnd('}') : tok[1..];
                if (varStart) pending = Join(pending, body); else SetComment(cur, body, true);
                continue;
            }
            if (tok[0] == '$') { if (cur != g.Root && int.TryParse(tok[1..], out int n)) cur.Nags.Add(n); continue; }
            string glyph = new(tok.Reverse().TakeWhile(c => c is '!' or '?').Reverse().ToArray());
            string san = tok[..^glyph.Length];
            if (san.Any(char.IsLetterOrDigit))
            {
                var mv = cur.Pos.ParseMove(san);
                if (mv == null)
                {
                    string no = cur.Pos.Full + (cur.Pos.White ? ". " : "... ");
                    g.Warnings.Add($"Coup illégal ou illisible ignoré : {no}{san} (la suite de cette ligne est abandonnée).");
                    dead = true;
                    continue;
                }
                cur = cur.Add(mv.Value);
                varStart = false;
                if (pending != null) { SetComment(cur, pending, true); pending = null; }
            }
            if (GlyphNag(glyph) is int nag && cur != g.Root) cur.Nags.Add(nag);
        }
        if (!any) return null;
        if (g.Tag("Result") is { Length: > 0 } r) g.Result = r;
        return g;
    }

    static string? Join(string? a, string? b) =>
        string.IsNullOrWhiteSpace(a) ? b : string.IsNullOrWhiteSpace(b) ? a : a.Trim() + " " + b.Trim();

    static string? Merge(string? a, string v) =>
        string.Join(",", (a + "," + v).Split(',', ' ').Where(x => x != "")) is { Length: > 0 } s ? s : null;

    static int? GlyphNag(string g) => g switch { "!" => 1, "?" => 2, "!!" => 3, "??" => 4, "!?" => 5, "?!" => 6, _ => null };

    /// <summary>Splits a comment into text and directives (cal, csl, clk, name); appends or replaces.</summary>
    public static void SetComment(Node n, string? body, bool append)
    {
        string text = Directive.Replace(body ?? "", m =>
        {
            string v = m.Groups[2].Value.Trim();
            switch (m.Groups[1].Value)
            {
                case "cal": n.Cal = Merge(n.Cal, v); return "";
                case "csl": n.Csl = Merge(n.Csl, v); return "";
                case "clk": n.Clk = v; return "";
                case "name": n.Name = v.Trim('"'); return "";
                default: return m.Value;
            }
        });
        text = Regex.Replace(text, @"\s+", " ").Trim();
        n.Comment = append ? Join(n.Comment, text) : text;
        if (string.IsNullOrEmpty(n.Comment)) n.Comment = null;
    }

    static string? CommentBlock(Node n)
    {
        var parts = new List<string?> { n.Comment?.Replace("}", ")") };
        if (n.Clk != null) parts.Add($"[%clk {n.Clk}]");
        if (!string.IsNullOrEmpty(n.Cal)) parts.Add($"[%cal {n.Cal}]");
        if (!string.IsNullOrEmpty(n.Csl)) parts.Add($"[%csl {n.Csl}]");
        if (!string.IsNullOrEmpty(n.Name)) parts.Add($"[%name \"{n.Name.Replace("\"", "'").Replace("]", ")")}\"]");
        var s = string.Join(" ", parts.Where(p => !string.IsNullOrEmpty(p)));
        return s == "" ? null : "{" + s + "}";
    }

    /// <summary>Writes the game back: tags as read, full tree, comments, NAGs and directives.</summary>
    public static string Write(Game g)
    {
        var sb = new StringBuilder();
        foreach (var (k, v) in g.Tags) sb.Append('[').Append(k).Append(" \"").Append(v.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append("\"]\n");
        if (g.Tags.Count > 0) sb.Append('\n');
        var toks = new List<string>();
        if (CommentBlock(g.Root) is { } rc) toks.Add(rc);
        Line(g.Root, toks, true);
        toks.Add(g.Result);
        int col = 0;
        foreach (var tok in toks)
        {
            if (col > 0 && col + tok.Length + 1 > 80) { sb.Append('\n'); col = 0; }
            else if (col > 0) { sb.Append(' '); col++; }
            sb.Append(tok);
            col += tok.Length;
        }
        return sb.Append('\n').ToString();
    }

    static void Line(Node from, List<string> toks, bool number)
    {
        for (var n = from; n.Children.Count > 0;)
        {
            var main = n.Children[0];
            number = Emit(main, toks, number);
            foreach (var alt in n.Children.Skip(1))
            {
                toks.Add("(");
                Line(alt, toks, Emit(alt, toks, true));
                toks[^1] += ")";
                number = true;
            }
            n = main;
        }
    }

    /// <summary>Adds one move; returns whether the next move needs its number.</summary>
    static bool Emit(Node n, List<string> toks, bool number)
    {
        var before = n.Parent!.Pos;
        string no = before.White ? $"{before.Full}. " : number ? $"{before.Full}... " : "";
        string tok = no + n.San + string.Concat(n.Nags.Select(x => " $" + x));
        if (toks.Count > 0 && toks[^1] == "(") toks[^1] += tok; else toks.Add(tok);
        if (CommentBlock(n) is { } c) { toks.Add(c); return true; }
        return false;
    }
}
