// Stand-in for the maker's core service: rules and PGN requests
// (parse, positions, legalMoves, annotate, addVariation, treeEdit, exportAnalysis, openingDrill).
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using CoreService.Chess;

namespace CoreService;

public static class Games
{
    static readonly string[] NagKeys = ["", "good", "mistake", "brilliant", "blunder", "interesting", "dubious"];

    public static void Register()
    {
        Program.Add("parse", Parse);
        Program.Add("positions", Positions);
        Program.Add("legalMoves", LegalMoves);
        Program.Add("annotate", Annotate);
        Program.Add("addVariation", AddVariation);
        Program.Add("treeEdit", TreeEdit);
        Program.Add("exportAnalysis", ExportAnalysis);
        Program.Add("openingDrill", OpeningDrill);
    }

    static Node At(List<Node> all, int id) =>
        id >= 0 && id < all.Count ? all[id] : throw new ServiceError($"nœud inconnu : {id}");

    /// <summary>Follows or adds the moves from a node; returns the last node and whether anything was added.</summary>
    public static (Node Last, bool Added) Graft(Node from, IEnumerable<string> sans, bool strict = true)
    {
        bool added = false;
        foreach (var san in sans)
        {
            var m = from.Pos.ParseMove(san);
            if (m == null)
            {
                if (strict) throw new ServiceError($"coup illégal ou ambigu : {san}");
                break;
            }
            var child = from.Children.FirstOrDefault(c => c.Move == m.Value);
            if (child == null) { child = from.Add(m.Value); added = true; }
            from = child;
        }
        return (from, added);
    }

    static void SetNag(Node n, int nag)
    {
        n.Nags.RemoveAll(x => x is >= 1 and <= 6);
        if (nag > 0) n.Nags.Insert(0, nag);
    }

    static JsonObject MoveFields(Node n, JsonObject o)
    {
        if (n.Parent != null) o.Put("san", n.San).Put("from", Position.Name(n.Move.From)).Put("to", Position.Name(n.Move.To));
        return o.Put("fen", n.Pos.Fen()).Put("comment", n.Comment).Put("clock", n.Clock).Put("cal", n.Cal).Put("csl", n.Csl);
    }

    static Reply Parse(Req r)
    {
        var g = Pgn.Read(r.P.Need("pgn"));
        if (g.Root.Children.Count == 0 && g.Tags.Count == 0 && g.Warnings.Count > 0) throw new ServiceError(g.Warnings[0]);
        var all = g.Number();
        var nodes = all.ToJson(n => MoveFields(n, new JsonObject { ["id"] = n.Id }.Put("parent", n.Parent?.Id)
                .Put("ply", n.Ply).Put("main", n.IsMain))
            .Put("nag", n.Nags.FirstOrDefault(x => x is >= 1 and <= 6) is int k and > 0 ? NagKeys[k] : null).Put("name", n.Name));
        var body = new JsonObject
        {
            ["startFen"] = g.Root.Pos.Fen(),
            ["white"] = g.Tag("White") ?? "?",
            ["black"] = g.Tag("Black") ?? "?",
            ["result"] = g.Result,
            ["moves"] = g.MainLine().ToJson(n => MoveFields(n, new JsonObject { ["ply"] = n.Ply })),
            ["nodes"] = nodes,
        };
        if (g.Warnings.Count > 0) body["warnings"] = g.Warnings.ToJson(w => w);
        return new("game", body);
    }

    static Reply Positions(Req r)
    {
        var pos = Position.FromFen(r.P.Need("fen"));
        var steps = new JsonArray();
        foreach (var e in r.P.Arr("sanMoves"))
        {
            string san = e.GetString() ?? "";
            var m = pos.ParseMove(san) ?? throw new ServiceError($"coup illégal ou ambigu : {san}");
            pos = pos.Play(m);
            steps.Add(new JsonObject { ["fen"] = pos.Fen(), ["from"] = Position.Name(m.From), ["to"] = Position.Name(m.To) });
        }
        return new("positions", new JsonObject { ["steps"] = steps });
    }

    static Reply LegalMoves(Req r)
    {
        var pos = Position.FromFen(r.P.Need("fen"));
        var moves = pos.Legal().ToJson(m =>
        {
            var after = pos.Play(m);
            return new JsonObject
            {
                ["from"] = Position.Name(m.From), ["to"] = Position.Name(m.To), ["san"] = pos.San(m), ["fen"] = after.Fen(),
                ["isCapture"] = pos.IsCapture(m), ["isCheck"] = after.InCheck(),
            }.Put("promotion", m.Promo == '\0' ? null : m.Promo.ToString());
        });
        return new("legalMoves", new JsonObject { ["moves"] = moves });
    }

    static Reply Annotate(Req r)
    {
        var g = Pgn.Read(r.P.Need("pgn"));
        var all = g.Number();
        var main = g.MainLine().ToList();
        foreach (var e in r.P.Arr("edits"))
        {
            Node n = e.Int("node") is int id ? At(all, id)
                : e.Int("ply") is int ply && ply >= 1 && ply <= main.Count ? main[ply - 1]
                : throw new ServiceError("annotation sans nœud ni coup valide");
            Pgn.SetComment(n, e.Str("comment"), false);
            if (e.Str("cal") is { } cal) n.Cal = cal == "" ? null : cal;
            if (e.Str("csl") is { } csl) n.Csl = csl == "" ? null : csl;
            if (e.Str("nag") is { } nag && n.Parent != null) SetNag(n, Math.Max(0, Array.IndexOf(NagKeys, nag)));
        }
        return new("annotated", new JsonObject { ["pgn"] = Pgn.Write(g) });
    }

    static Reply AddVariation(Req r)
    {
        string pgn = r.P.Need("pgn");
        var g = Pgn.Read(pgn);
        var from = At(g.Number(), r.P.Int("parentNode") ?? 0);
        var (_, added) = Graft(from, r.P.Arr("sanMoves").Select(e => e.GetString() ?? ""));
        // Unchanged input comes back byte for byte: the client reads that as "line already there".
        return new("variationAdded", new JsonObject { ["pgn"] = added ? Pgn.Write(g) : pgn });
    }

    /// <summary>First node of the variation holding n (n itself or an ancestor), null on the main line.</summary>
    static Node? VariationStart(Node n)
    {
        for (; n.Parent != null; n = n.Parent) if (n.Parent.Children[0] != n) return n;
        return null;
    }

    static Reply TreeEdit(Req r)
    {
        var g = Pgn.Read(r.P.Need("pgn"));
        var all = g.Number();
        var n = At(all, r.P.Int("node") ?? 0);
        bool dry = r.P.Bool("dryRun");
        Node? target = n;
        int moves = 0;
        string action;
        switch (r.P.Need("op"))
        {
            case "deleteNode":
            case "deleteVariation":
                bool whole = r.P.Str("op") == "deleteVariation";
                target = whole ? VariationStart(n) : n.Parent == null ? null : n;
                action = whole ? "suppression de variante" : "suppression du coup";
                moves = target?.Subtree().Count() ?? 0;
                if (!dry) target?.Parent!.Children.Remove(target);
                break;
            case "promoteToMainLine":
                action = "promotion en ligne principale";
                for (var x = n; x.Parent != null; x = x.Parent)
                    if (x.Parent.Children[0] != x) { moves++; x.Parent.Children.Remove(x); x.Parent.Children.Insert(0, x); }
                if (moves == 0) target = null;
                break;
            case "promote":
                action = "promotion de variante";
                target = VariationStart(n);
                if (target != null)
                {
                    var sib = target.Parent!.Children;
                    int i = sib.IndexOf(target);
                    (sib[i - 1], sib[i]) = (sib[i], sib[i - 1]);
                    moves = 1;
                }
                break;
            case "setBranchName":
                action = "nommage de branche";
                n.Name = string.IsNullOrWhiteSpace(r.P.Str("name")) ? null : r.P.Str("name")!.Trim();
                break;
            default:
                throw new ServiceError($"opération inconnue : {r.P.Str("op")}");
        }
        var body = new JsonObject { ["applied"] = target != null, ["actionName"] = action };
        if (target == null) return new("treeEdited", body);
        body.Put("target", target.Id).Put("moves", moves);
        if (!dry) body["pgn"] = Pgn.Write(g);
        return new("treeEdited", body);
    }

    static string Eval(double? cp, int? mate, bool white) =>
        mate is int m ? "#" + (white ? m : -m)
        : ((white ? 1 : -1) * (cp ?? 0) / 100).ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture);

    static Reply ExportAnalysis(Req r)
    {
        var g = Pgn.Read(r.P.Need("pgn"));
        var main = g.MainLine().ToList();
        foreach (var e in r.P.Arr("entries"))
        {
            var path = (e.Str("sanPath") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (path.Length == 0 || path.Length > main.Count) continue;
            var n = main[path.Length - 1];
            if (path.Where((s, i) => main[i].Parent!.Pos.ParseMove(s) != main[i].Move).Any()) continue;      // off the main line
            var a = e.TryGetProperty("annotation", out var an) ? an : default;
            string cls = a.Str("classification") ?? "";
            int nag = cls switch { "brilliant" => 3, "great" => 1, "inaccuracy" => 6, "mistake" => 2, "blunder" or "missed" => 4, _ => 0 };
            if (nag > 0) SetNag(n, nag);
            var best = a.Arr("bestLines").FirstOrDefault();
            var sans = best.Arr("moves").Select(x => x.GetString() ?? "").ToList();
            if (cls is "inaccuracy" or "mistake" or "blunder" or "missed" && sans.Count > 0
                && n.Parent!.Pos.ParseMove(sans[0]) is { } bm && bm != n.Move)
            {
                var (last, _) = Graft(n.Parent, sans, false);
                Pgn.SetComment(last, $"[%eval {Eval(best.Num("evalCentipawns"), best.Int("evalMate"), n.Parent.Pos.White)}]", true);
            }
        }
        return new("exportAnalysis", new JsonObject { ["pgn"] = Pgn.Write(g) });
    }

    /// <summary>Merges the openings of several games into one tree, keeping moves shared by minGames games.</summary>
    static Reply OpeningDrill(Req r)
    {
        int maxPly = r.P.Int("maxPly") ?? 16, minGames = Math.Max(1, r.P.Int("minGames") ?? 2);
        var root = new Node { Pos = Position.FromFen(Position.StartFen) };
        var count = new Dictionary<Node, int>();
        foreach (var e in r.P.Arr("pgns"))
        {
            Game g;
            try { g = Pgn.Read(e.Str("pgn") ?? ""); }
            catch (Exception) { continue; }
            if (g.Root.Pos.Fen(false) != root.Pos.Fen(false)) continue;
            var n = root;
            foreach (var m in g.MainLine().Take(maxPly))
            {
                n = Graft(n, [m.San]).Last;
                count[n] = count.GetValueOrDefault(n) + 1;
            }
        }
        foreach (var n in root.Subtree().ToList())
        {
            n.Children.RemoveAll(c => count[c] < minGames);
            n.Children.Sort((a, b) => count[b] - count[a]);
            if (n != root) n.Comment = $"{count[n]} parties";
        }
        var body = new JsonObject();
        if (root.Children.Count > 0)
        {
            var drill = new Game { Root = root };
            foreach (var (k, v) in new[] { ("Event", "Ouvertures communes"), ("White", "?"), ("Black", "?"), ("Result", "*") })
                drill.Tags.Add(new(k, v));
            body["pgn"] = Pgn.Write(drill);
        }
        return new("openingDrill", body);
    }
}
