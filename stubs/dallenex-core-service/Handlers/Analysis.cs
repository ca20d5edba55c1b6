// Stand-in for the maker's core service: engine reviews and position lookups.
//   analyze (whole game), deepenMove, solveExercise, studyTree  — stockfish, one private engine process
//     per request, killed when the request ends, is stopped, or the service leaves;
//   ghostLines (tree / study / collection / book sources), studyExplorer — rules and files only, no
//     engine; explorer and positionGames are online only and answered by OnlineRequests.
// The opening book is Debian's scid-data ECO table that Info already loads (Info.Eco).
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CoreService.Chess;

namespace CoreService;

public static class AnalysisRequests
{
    public static void Register()
    {
        Program.Add("analyze", Analyze);
        Program.Add("deepenMove", DeepenMove);
        Program.Add("solveExercise", SolveExercise);
        Program.Add("studyTree", StudyTree);
        Program.Add("ghostLines", GhostLines);
        Program.Add("studyExplorer", StudyExplorer);
        Program.Add("explorer", OnlineRequests.Explorer);
        Program.Add("positionGames", OnlineRequests.PositionGames);
    }

    // ---------------------------------------------------------------- shared helpers

    /// <summary>The client's position key (DrillState.PositionKey): board, side to move, castling.</summary>
    public static string Key(Position pos)
    {
        string fen = pos.Fen(false);
        return fen[..fen.LastIndexOf(' ')];
    }

    static string KeyOfFen(string fen) => Key(Position.FromFen(fen));

    static double Round(double v, int digits = 2) => Math.Round(v, digits, MidpointRounding.AwayFromZero);

    /// <summary>Lichess per-move accuracy from the mover's win% before and after the move.</summary>
    static double MoveAccuracy(double winBefore, double winAfter) =>
        Math.Clamp(103.1668100711649 * Math.Exp(-0.04354415386753951 * Math.Max(0, winBefore - winAfter)) - 3.166924740191411, 0, 100);

    /// <summary>
    /// One side's accuracy from its moves, as the client aggregates it (AnalysisResultsCache.AggregateAccuracy):
    /// mean of a volatility-weighted average and the harmonic mean, each move floored at 20.
    /// </summary>
    internal static double SideAccuracy(List<(int Ply, double Accuracy)> moves, List<double> evalHistory)
    {
        if (moves.Count == 0) return 0;
        var w = moves.Select(m =>
        {
            int lo = Math.Max(0, m.Ply - 2), hi = Math.Min(evalHistory.Count, m.Ply + 2);
            if (hi <= lo) return 0.5;
            var win = evalHistory.Skip(lo).Take(hi - lo).ToList();
            double mean = win.Average();
            return Math.Clamp(Math.Sqrt(win.Average(x => (x - mean) * (x - mean))), 0.5, 12);
        }).ToList();
        var acc = moves.Select(m => Math.Max(m.Accuracy, 20)).ToList();
        double weighted = acc.Zip(w, (a, b) => a * b).Sum() / w.Sum();
        double harmonic = acc.Count / acc.Sum(a => 1 / Math.Max(a, 1));
        return (weighted + harmonic) / 2;
    }

    // ---------------------------------------------------------------- analyze

    /// <summary>Complete runs of analyze, replayed when the same game comes back without force.</summary>
    static readonly ConcurrentDictionary<string, (List<(string Event, string Body)> Events, string Done)> Reviews = new();

    /// <summary>
    /// Whole-game review: every main-line position searched once (multi-PV 3, depth capped by time);
    /// per move the White-POV score after it, the best move and lines from before it, the class (Info.Classify,
    /// plus "forced" for an only move and "book" while the game stays in the ECO table) and the lichess
    /// per-move accuracy. A stop answers done with complete false.
    /// </summary>
    static async Task<Reply> Analyze(Req r)
    {
        string pgn = r.P.Need("pgn");
        int depth = Math.Clamp(r.P.Int("depth") is int d && d > 0 ? d : 18, 1, 30);
        string cacheKey = depth + "\n" + pgn;
        if (!r.P.Bool("force") && Reviews.TryGetValue(cacheKey, out var seen))
        {
            foreach (var (ev, body) in seen.Events) r.Emit(ev, JsonNode.Parse(body)!.AsObject());
            return new("done", JsonNode.Parse(seen.Done)!.AsObject());
        }

        var g = Pgn.Read(pgn);
        g.Number();
        var main = g.MainLine().ToList();
        var pos = new List<Position> { g.Root.Pos };
        pos.AddRange(main.Select(n => n.Pos));
        var book = Task.Run(() => Book.Data);                      // built once, beside the engine start
        var events = new List<(string, string)>();
        void Emit(string ev, JsonObject body) { events.Add((ev, body.ToJsonString())); r.Emit(ev, body); }

        var evals = new Score[pos.Count];
        var lines = new List<Line>[pos.Count];
        var history = new List<double>();
        var white = new List<(int, double)>();
        var black = new List<(int, double)>();
        int reported = 0;
        bool inBook = true;
        try
        {
            using var uci = await Uci.Open(r.Ct);
            int ms = Math.Max(1500, depth * 200);
            for (int i = 0; i < pos.Count; i++)
            {
                (evals[i], lines[i]) = await uci.Evaluate(pos[i], depth, ms, 3, r.Ct, stopOnMate: true);
                var (_, _, winW) = WhitePov(evals[i], pos[i].White);
                history.Add(Round(winW));
                if (i == 0) Emit("initialEval", new JsonObject { ["winPercent"] = Round(winW) });
                else
                {
                    var before = pos[i - 1];
                    var node = main[i - 1];
                    Score mover = evals[i - 1], after = evals[i].Flip();
                    var best = lines[i - 1].FirstOrDefault();
                    bool top = best != null && best.Pv.Count > 0 && best.Pv[0] == node.San;
                    inBook = inBook && (await book).Contains(Key(pos[i]));
                    string cls = before.Legal().Count == 1 ? "forced"
                        : inBook ? "book"
                        : Info.Classify(mover.Cp, mover.Mate, after.Cp, after.Mate, top) ?? "good";
                    double acc = Round(MoveAccuracy(mover.Win, after.Win), 1);
                    (before.White ? white : black).Add((i, acc));
                    var (cp, mate, _) = WhitePov(evals[i], pos[i].White);
                    int sign = before.White ? 1 : -1;
                    var body = new JsonObject
                    {
                        ["ply"] = node.Ply, ["san"] = node.San, ["classification"] = cls, ["accuracy"] = acc,
                        ["winPercent"] = Round(winW), ["node"] = node.Id,
                    }.Put("evalCp", cp).Put("evalMate", mate);
                    if (best != null && best.Pv.Count > 0)
                    {
                        body["best"] = best.Pv[0];
                        body["bestLine"] = best.Pv.ToJson(x => x);
                        body["bestLines"] = lines[i - 1].Where(l => l.Pv.Count > 0).ToJson(l => new JsonObject { ["moves"] = l.Pv.ToJson(x => x) }
                            .Put("cp", l.Score.Mate == null ? sign * (l.Score.Cp ?? 0) : null).Put("mate", sign * l.Score.Mate));
                    }
                    Emit("move", body);
                    reported++;
                }
                Emit("progress", new JsonObject { ["value"] = Round((i + 1.0) / pos.Count, 4) });
            }
        }
        catch (OperationCanceledException) when (r.Ct.IsCancellationRequested)
        {
            return new("done", new JsonObject { ["complete"] = false });
        }

        var done = new JsonObject { ["complete"] = reported == main.Count };
        var data = await book;
        for (int i = pos.Count - 1; i >= 0; i--)
            if (data.Eco(Key(pos[i])) is { } eco) { done["ecoName"] = $"{eco.Code} {eco.Name}"; break; }
        done["whiteAccuracy"] = Round(SideAccuracy(white, history), 1);      // extras: the client sums its own
        done["blackAccuracy"] = Round(SideAccuracy(black, history), 1);
        if (Reviews.Count >= 16) Reviews.Clear();
        Reviews[cacheKey] = (events, done.ToJsonString());
        return new("done", done);
    }

    /// <summary>Side-to-move score to White's view: cp, mate (omitted for a mate on the board) and win%.</summary>
    static (int? Cp, int? Mate, double Win) WhitePov(Score s, bool whiteToMove)
    {
        double win = whiteToMove ? s.Win : 100 - s.Win;
        if (s.Mate == 0) return (null, null, win);
        int sign = whiteToMove ? 1 : -1;
        return s.Mate is int m ? (null, sign * m, win) : (sign * (s.Cp ?? 0), null, win);
    }

    // ---------------------------------------------------------------- deepenMove

    /// <summary>One main-line move searched deeper than the batch (about 20 s at most: the client waits 30).</summary>
    static async Task<Reply> DeepenMove(Req r)
    {
        var g = Pgn.Read(r.P.Need("pgn"));
        var main = g.MainLine().ToList();
        int ply = r.P.Int("ply") ?? 0;
        if (ply < 1 || ply > main.Count) throw new ServiceError($"coup introuvable sur la ligne principale : {ply}");
        var node = main[ply - 1];
        var before = node.Parent!.Pos;
        using var uci = await Uci.Open(r.Ct);
        var (mover, lines) = await uci.Evaluate(before, 26, 10000, 1, r.Ct);
        var (afterStm, _) = await uci.Evaluate(node.Pos, 24, 7000, 1, r.Ct);
        var after = afterStm.Flip();
        var best = lines.FirstOrDefault();
        bool top = best != null && best.Pv.Count > 0 && best.Pv[0] == node.San;
        string? cls = before.Legal().Count == 1 ? "forced" : Info.Classify(mover.Cp, mover.Mate, after.Cp, after.Mate, top);
        var body = new JsonObject
        {
            ["ply"] = ply, ["san"] = node.San, ["accuracy"] = Round(MoveAccuracy(mover.Win, after.Win), 1),
            ["winPercent"] = Round(WhitePov(afterStm, node.Pos.White).Win),
        }.Put("depth", best?.Depth).Put("classification", cls).Put("best", best?.Pv.FirstOrDefault());
        return new("deepened", body);
    }

    // ---------------------------------------------------------------- solveExercise

    /// <summary>
    /// Engine solution from a FEN (multi-PV 2, ≤ 15 s). moves = the mating line, else the best line cut to
    /// ≤ 7 plies ending on the solver's move. uniqueness = margin class of the first move over the second:
    /// 2 only move (the only legal one, the only mate, or ≥ 20 win% ahead), 1 clearly best (≥ 8), 0 several
    /// good moves. theme = mateInN, else crushing / advantage / equality / defensiveMove from the solver's score.
    /// </summary>
    static async Task<Reply> SolveExercise(Req r)
    {
        var pos = Position.FromFen(r.P.Need("fen"));
        int depth = Math.Clamp(r.P.Int("depth") ?? 26, 1, 40);
        int legal = pos.Legal().Count;
        if (legal == 0) return new("solved", new JsonObject { ["moves"] = new JsonArray() });
        using var uci = await Uci.Open(r.Ct);
        var (score, lines) = await uci.Evaluate(pos, depth, 15000, 2, r.Ct, stopOnMate: true);
        var best = lines.FirstOrDefault(l => l.Pv.Count > 0);
        if (best == null) return new("solved", new JsonObject { ["moves"] = new JsonArray() });
        var moves = best.Pv;
        if (score.Mate is > 0 and int m) moves = moves.Take(2 * m - 1).ToList();
        else
        {
            moves = moves.Take(7).ToList();
            if (moves.Count % 2 == 0) moves.RemoveAt(moves.Count - 1);
        }
        var second = lines.Count > 1 ? lines[1].Score : (Score?)null;
        double gap = second is { } s2 ? score.Win - s2.Win : 100;
        int uniqueness = legal == 1 || gap >= 20 || score.Mate > 0 && !(second?.Mate > 0) ? 2 : gap >= 8 ? 1 : 0;
        string theme = score.Mate is > 0 and int n ? (n <= 5 ? $"mateIn{n}" : "mate")
            : score.Win >= 80 ? "crushing" : score.Win >= 60 ? "advantage" : score.Win >= 40 ? "equality" : "defensiveMove";
        return new("solved", new JsonObject { ["moves"] = moves.ToJson(x => x), ["uniqueness"] = uniqueness, ["theme"] = theme });
    }

    // ---------------------------------------------------------------- studyTree

    /// <summary>Last verdict per exact PGN text (fromCache answers from here, never computes).</summary>
    static readonly ConcurrentDictionary<string, string> StudyVerdicts = new();

    const double UnsoundLoss = 15;

    /// <summary>
    /// Every distinct position of a study tree searched once; per move the win% the mover lost (0 for an
    /// only move), per leaf the line's verdict from the study side. studyTreeProgress after each position.
    /// </summary>
    static async Task<Reply> StudyTree(Req r)
    {
        string pgn = r.P.Need("pgn");
        var g = Pgn.Read(pgn);
        var all = g.Number();
        string color = r.P.Str("color") ?? g.Tag("StudyColor")?.Trim().ToLowerInvariant() switch
        {
            "black" or "b" or "noirs" => "black",
            _ => "white",
        };
        if (color != "black") color = "white";
        if (r.P.Bool("fromCache"))
            return new("studyTree", StudyVerdicts.TryGetValue(pgn, out var cached) ? JsonNode.Parse(cached)!.AsObject()
                : new JsonObject { ["studyColor"] = color, ["depth"] = 0, ["evaluated"] = 0, ["missing"] = 0,
                    ["nodes"] = new JsonArray(), ["lines"] = new JsonArray() });

        int depth = Math.Clamp(r.P.Int("depth") ?? 14, 1, 30);
        var distinct = all.Select(n => n.Pos.Fen(false)).Distinct().ToList();
        var scores = new Dictionary<string, Score>();
        int missing = 0;
        using (var uci = await Uci.Open(r.Ct))
            for (int i = 0; i < distinct.Count; i++)
            {
                var p = Position.FromFen(distinct[i]);
                var (s, lines) = await uci.Evaluate(p, depth, 2000, 1, r.Ct);
                if (lines.Count > 0 || p.Legal().Count == 0) scores[distinct[i]] = s; else missing++;
                r.Emit("studyTreeProgress", new JsonObject { ["done"] = i + 1, ["total"] = distinct.Count });
            }

        bool studyWhite = color == "white";
        var loss = new Dictionary<Node, double>();
        var nodes = new JsonArray();
        foreach (var n in all.Skip(1))
        {
            if (!scores.TryGetValue(n.Parent!.Pos.Fen(false), out var before) || !scores.TryGetValue(n.Pos.Fen(false), out var afterStm)) continue;
            var after = afterStm.Flip();
            double l = n.Parent.Pos.Legal().Count == 1 ? 0 : Round(Math.Max(0, before.Win - after.Win), 1);
            loss[n] = l;
            nodes.Add(new JsonObject { ["id"] = n.Id, ["loss"] = l, ["studySide"] = n.Parent.Pos.White == studyWhite, ["winPercent"] = Round(after.Win) }
                .Put("cp", after.Mate == null ? after.Cp : null).Put("mate", after.Mate));
        }
        var verdicts = new JsonArray();
        foreach (var leaf in all.Where(n => n.Children.Count == 0 && n.Parent != null))
        {
            if (!scores.TryGetValue(leaf.Pos.Fen(false), out var end)) continue;
            var study = leaf.Pos.White == studyWhite ? end : end.Flip();
            double own = 0, opp = 0;
            int? ownNode = null;
            for (var n = leaf; n.Parent != null; n = n.Parent)
            {
                if (!loss.TryGetValue(n, out double l)) continue;
                if (n.Parent.Pos.White != studyWhite) opp = Math.Max(opp, l);
                else if (ownNode == null || l > own) (own, ownNode) = (l, n.Id);
            }
            double win = study.Win;
            bool sound = own < UnsoundLoss;
            verdicts.Add(new JsonObject
            {
                ["leaf"] = leaf.Id, ["winPercent"] = Round(win),
                ["outcome"] = win >= 80 ? "winning" : win >= 60 ? "better" : win > 40 ? "equal" : win > 20 ? "worse" : "losing",
                ["sound"] = sound, ["teachesPunishment"] = sound && opp >= UnsoundLoss,
                ["worstOwnLoss"] = own, ["worstOpponentLoss"] = opp,
            }.Put("cp", study.Mate == null ? study.Cp : null).Put("mate", study.Mate).Put("worstOwnNode", ownNode));
        }
        var body = new JsonObject
        {
            ["studyColor"] = color, ["depth"] = depth, ["evaluated"] = scores.Count, ["missing"] = missing,
            ["nodes"] = nodes, ["lines"] = verdicts,
        };
        if (StudyVerdicts.Count >= 32) StudyVerdicts.Clear();
        StudyVerdicts[pgn] = body.ToJsonString();
        return new("studyTree", body);
    }

    // ---------------------------------------------------------------- ghostLines

    const int LinesPerSource = 5, LinePlies = 10;

    /// <summary>PGNs the client sent once: "tree:"+path and "game:"+GUID (its missing-list keys).</summary>
    static readonly ConcurrentDictionary<string, Indexed> Sent = new();

    /// <summary>Keeps a sent PGN under its key; an unreadable one is left out (and so reported missing).</summary>
    static void Remember(string key, string pgn, bool firstGameOnly)
    {
        List<Game> games;
        try { games = Pgn.ReadAll(pgn); }
        catch (FormatException) { games = []; }
        if (firstGameOnly) games = games.Take(1).ToList();
        if (games.Count == 0) { Sent.TryRemove(key, out _); return; }
        if (Sent.Count >= 2000) foreach (var k in Sent.Keys.Take(500)) Sent.TryRemove(k, out _);
        Sent[key] = Indexed.Of(games);
    }

    /// <summary>A move and the main continuation after it, SAN, at most LinePlies moves.</summary>
    static List<string> Follow(Node first)
    {
        var line = new List<string> { first.San };
        for (var n = first; n.Children.Count > 0 && line.Count < LinePlies;) line.Add((n = n.Children[0]).San);
        return line;
    }

    /// <summary>The continuations of every node at the position, one line per distinct first move.</summary>
    static IEnumerable<List<string>> Continuations(IEnumerable<Node> at) =>
        at.SelectMany(n => n.Children).DistinctBy(c => c.San).Take(LinesPerSource).Select(Follow);

    static Reply GhostLines(Req r)
    {
        string fen = r.P.Need("fen");
        string key = KeyOfFen(fen);
        var lines = new JsonArray();
        var missing = new List<string>();
        foreach (var s in r.P.Arr("sources"))
        {
            string kind = s.Str("kind") ?? "";
            string? path = s.Str("path");
            string? label = s.Str("label");
            var found = new List<List<string>>();
            switch (kind)
            {
                case "tree":
                    {
                        string k = "tree:" + (path ?? "");
                        if (s.Str("pgn") is { } text) Remember(k, text, false);
                        if (!Sent.TryGetValue(k, out var tree)) { missing.Add(k); break; }
                        var at = tree.At(key);
                        // The node the client stands on first, when it is at the position.
                        if (s.Int("node") is int id && tree.ById.TryGetValue(id, out var here) && Key(here.Pos) == key)
                            at = at.Where(n => n != here).Prepend(here).ToList();
                        found.AddRange(Continuations(at));
                        break;
                    }
                case "study":
                    if (path != null && Studies.Get(path) is { } study) found.AddRange(Continuations(study.At(key)));
                    break;
                case "collection":
                    foreach (var m in s.Arr("moves"))
                    {
                        string k = "game:" + (m.Str("game") ?? "");
                        if (m.Str("pgn") is { Length: > 0 } text) Remember(k, text, true);
                        if (!Sent.TryGetValue(k, out var game)) { missing.Add(k); continue; }
                        if (CollectionLine(game, key, m.Str("san"), m.Int("ply")) is { } line && !found.Any(f => f.SequenceEqual(line)))
                            found.Add(line);
                    }
                    break;
                case "book":
                    found.AddRange(Book.Data.Lines(key, LinesPerSource, LinePlies));
                    label ??= "Livre";
                    break;
            }
            foreach (var line in found.Where(l => l.Count > 0).Take(LinesPerSource))
                lines.Add(new JsonObject { ["kind"] = kind }.Put("path", path).Put("label", label).Put("moves", line.ToJson(x => x)));
        }
        var body = new JsonObject { ["lines"] = lines };
        if (missing.Count > 0) body["missing"] = missing.Distinct().ToJson(x => x);
        return new("ghostLines", body);
    }

    /// <summary>The game's main line from the move san played at the position (at ply, else anywhere).</summary>
    static List<string>? CollectionLine(Indexed game, string key, string? san, int? ply)
    {
        var mainLine = game.Games[0].MainLine().ToList();
        bool Fits(Node n) => Key(n.Parent!.Pos) == key && (san == null || n.Parent.Pos.ParseMove(san) == n.Move);
        var hit = ply is int p && p >= 1 && p <= mainLine.Count && Fits(mainLine[p - 1]) ? mainLine[p - 1] : mainLine.FirstOrDefault(Fits);
        return hit == null ? null : Follow(hit);
    }

    // ---------------------------------------------------------------- studyExplorer

    /// <summary>
    /// Moves played from the position across the studies, with the studies that play each. The client swaps
    /// path and studyID (SessionView.6): whichever names an existing file is the path, the other the id,
    /// sent back as received.
    /// </summary>
    static Reply StudyExplorer(Req r)
    {
        string key = KeyOfFen(r.P.Need("fen"));
        int matched = 0;
        var moves = new Dictionary<string, List<string>>();
        foreach (var s in r.P.Arr("studies"))
        {
            string? a = s.Str("path"), b = s.Str("studyID");
            var (path, id) = a != null && File.Exists(a) ? (a, b ?? a) : b != null && File.Exists(b) ? (b, a ?? b) : (null, null);
            if (path == null || Studies.Get(path) is not { } study) continue;
            var at = study.At(key);
            if (at.Count == 0) continue;
            matched++;
            foreach (var san in at.SelectMany(n => n.Children).Select(c => c.San).Distinct())
                (moves.TryGetValue(san, out var ids) ? ids : moves[san] = []).Add(id!);
        }
        return new("studyExplorer", new JsonObject
        {
            ["matchedStudies"] = matched,
            ["moves"] = moves.OrderByDescending(kv => kv.Value.Count)
                .ToJson(kv => new JsonObject { ["san"] = kv.Key, ["count"] = kv.Value.Count, ["studies"] = kv.Value.ToJson(x => x) }),
        });
    }
}

/// <summary>Parsed games with every node indexed by position key and by node id (first game's ids).</summary>
public sealed class Indexed
{
    public required List<Game> Games;
    public readonly Dictionary<string, List<Node>> ByKey = new();
    public readonly Dictionary<int, Node> ById = new();

    public static Indexed Of(IEnumerable<Game> games)
    {
        var x = new Indexed { Games = games.ToList() };
        for (int gi = 0; gi < x.Games.Count; gi++)
            foreach (var n in x.Games[gi].Number())
            {
                if (gi == 0) x.ById[n.Id] = n;
                string k = AnalysisRequests.Key(n.Pos);
                (x.ByKey.TryGetValue(k, out var l) ? l : x.ByKey[k] = []).Add(n);
            }
        return x;
    }

    public List<Node> At(string key) => ByKey.TryGetValue(key, out var l) ? l : [];
}

/// <summary>Study and PGN files read from disk, kept while their size and date stay the same.</summary>
static class Studies
{
    static readonly ConcurrentDictionary<string, (DateTime Stamp, long Size, Indexed Tree)> Files = new();

    public static Indexed? Get(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return null;
            if (Files.TryGetValue(path, out var c) && c.Stamp == info.LastWriteTimeUtc && c.Size == info.Length) return c.Tree;
            var tree = Indexed.Of(Pgn.ReadAll(File.ReadAllText(path)));
            if (Files.Count >= 500) Files.Clear();
            Files[path] = (info.LastWriteTimeUtc, info.Length, tree);
            return tree;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            Console.Error.WriteLine($"étude illisible {path} : {ex.Message}");
            return null;
        }
    }
}

/// <summary>
/// Opening book = the ECO table of Debian's scid-data (Info.Eco: code, name, SAN moves) as a move tree.
/// A node's weight is the number of ECO entries through it: the book's popularity stand-in.
/// </summary>
sealed class Book
{
    sealed class Entry
    {
        public required Position Pos;
        public string San = "";
        public int Weight;
        public (string Code, string Name)? Eco;
        public readonly Dictionary<string, Entry> Kids = new();      // by canonical SAN
        public readonly Dictionary<string, Entry> Raw = new();       // by SAN as written in the file
    }

    static readonly Lazy<Book> Built = new(() => new Book());
    public static Book Data => Built.Value;

    readonly Dictionary<string, List<Entry>> _byKey = new();

    public bool Contains(string key) => _byKey.ContainsKey(key);

    Book()
    {
        var clock = Stopwatch.StartNew();
        var root = new Entry { Pos = Position.FromFen(Position.StartFen) };
        _byKey[AnalysisRequests.Key(root.Pos)] = [root];
        foreach (var (code, name, moves) in Info.Eco.Value)
        {
            var n = root;
            n.Weight++;
            foreach (var tok in moves.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                string san = Regex.Replace(tok, @"^\d+\.+", "");
                if (san.Length == 0) continue;
                if (!n.Raw.TryGetValue(san, out var c))
                {
                    if (n.Pos.ParseMove(san) is not { } m) break;
                    string canon = n.Pos.San(m);
                    if (!n.Kids.TryGetValue(canon, out c))
                    {
                        c = n.Kids[canon] = new Entry { Pos = n.Pos.Play(m), San = canon };
                        string k = AnalysisRequests.Key(c.Pos);
                        (_byKey.TryGetValue(k, out var l) ? l : _byKey[k] = []).Add(c);
                    }
                    n.Raw[san] = c;
                }
                (n = c).Weight++;
            }
            if (n != root) n.Eco ??= (code, name);
        }
        Console.Error.WriteLine($"livre d'ouvertures : {_byKey.Count} positions ECO en {clock.ElapsedMilliseconds} ms");
    }

    /// <summary>ECO code and name of the position (first entry of the file that ends there).</summary>
    public (string Code, string Name)? Eco(string key) =>
        _byKey.TryGetValue(key, out var l) ? l.Select(e => e.Eco).FirstOrDefault(e => e != null) : null;

    /// <summary>Book lines from the position: most-weighted first moves, each then following the heaviest branch.</summary>
    public List<List<string>> Lines(string key, int count, int plies)
    {
        if (!_byKey.TryGetValue(key, out var at)) return [];
        return at.SelectMany(e => e.Kids.Values).GroupBy(c => c.San)
            .Select(gr => (Weight: gr.Sum(c => c.Weight), Head: gr.MaxBy(c => c.Weight)!))
            .OrderByDescending(x => x.Weight).Take(count)
            .Select(x =>
            {
                var line = new List<string> { x.Head.San };
                for (var e = x.Head; e.Kids.Count > 0 && line.Count < plies;) line.Add((e = e.Kids.Values.MaxBy(k => k.Weight)!).San);
                return line;
            }).ToList();
    }
}

/// <summary>Side-to-move score; Mate 0 means the side to move is checkmated.</summary>
readonly record struct Score(int? Cp, int? Mate)
{
    public double Win => Mate == 0 ? 0 : Info.WinPercent(Mate == null ? Cp ?? 0 : null, Mate) ?? 50;

    /// <summary>The other side's view. A mate on the board becomes "mate in 1" for the side that gave it.</summary>
    public Score Flip() => Mate is int m ? new(null, m == 0 ? 1 : -m) : new(-(Cp ?? 0), null);
}

/// <summary>One engine line: rank, depth, side-to-move score and PV in SAN.</summary>
sealed record Line(int Rank, int Depth, Score Score, List<string> Pv);

/// <summary>
/// A private stockfish process for one request. It is killed when the request is disposed of, as soon as
/// the request's token is cancelled (the service's stop), and when the service process leaves.
/// </summary>
sealed class Uci : IDisposable
{
    static readonly ConcurrentDictionary<int, Process> Live = new();

    static Uci()
    {
        // Service leaving (quit, end of input): engines still searching die first, and are reaped.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            foreach (var p in Live.Values) Kill(p);
            foreach (var p in Live.Values) try { p.WaitForExit(1000); } catch (Exception) { }
        };
    }

    readonly Process _p;
    readonly CancellationTokenRegistration _reg;
    int _multipv = 1;

    Uci(Process p, CancellationToken ct)
    {
        _p = p;
        _reg = ct.Register(() => Kill(p));
    }

    /// <summary>Number of engine processes alive (for diagnostics and tests).</summary>
    public static int Count => Live.Count;

    static void Kill(Process p)
    {
        try { if (!p.HasExited) p.Kill(true); } catch (Exception) { }
    }

    public static async Task<Uci> Open(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var p = Process.Start(new ProcessStartInfo(Engine.Exe ?? throw new ServiceError("moteur UCI introuvable (installer le paquet stockfish)"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
        })!;
        Live[p.Id] = p;
        var u = new Uci(p, ct);
        try
        {
            if (Quiet) try { p.PriorityClass = ProcessPriorityClass.BelowNormal; } catch (Exception) { }
            u.Send("uci", $"setoption name Threads value {(Quiet ? 1 : Math.Max(1, Environment.ProcessorCount / 2))}",
                "setoption name Hash value 64", "isready");
            while (await u.Read(ct) != "readyok") { }
            return u;
        }
        catch { u.Dispose(); throw; }
    }

    static bool Quiet => Environment.GetEnvironmentVariable("DALLENEX_QUIET_ANALYSIS") == "1";

    void Send(params string[] cmds)
    {
        try { foreach (var c in cmds) _p.StandardInput.WriteLine(c); _p.StandardInput.Flush(); }
        catch (IOException) { }                    // engine gone: the next read reports it
    }

    async Task<string> Read(CancellationToken ct)
    {
        string? line = await _p.StandardOutput.ReadLineAsync();
        ct.ThrowIfCancellationRequested();
        return line ?? throw new ServiceError("le moteur UCI s'est arrêté");
    }

    /// <summary>
    /// Searches the position to depth (at most ms milliseconds) and returns its score (side to move) and
    /// lines. A position without legal moves is scored without the engine (mate 0 or 0). With
    /// stopOnMate the search ends once the first line is a mate for the side to move, checked a few plies deeper.
    /// </summary>
    public async Task<(Score Score, List<Line> Lines)> Evaluate(Position pos, int depth, int ms, int multipv, CancellationToken ct,
        bool stopOnMate = false)
    {
        if (pos.Legal().Count == 0) return (pos.InCheck() ? new Score(null, 0) : new Score(0, null), []);
        if (multipv != _multipv) Send($"setoption name MultiPV value {_multipv = multipv}");
        Send("position fen " + pos.Fen(), $"go depth {depth} movetime {ms}");
        var last = new Dictionary<int, (string Raw, bool Exact)>();
        string line;
        bool stopped = false;
        while (!(line = await Read(ct)).StartsWith("bestmove"))
        {
            if (!line.StartsWith("info ") || !line.Contains(" pv ")) continue;
            var t = line.Split(' ');
            int At(string k) => Array.IndexOf(t, k) is int i and >= 0 && i + 1 < t.Length && int.TryParse(t[i + 1], out int v) ? v : 0;
            int rank = Math.Max(1, At("multipv"));
            bool exact = !line.Contains("bound");
            if (exact || !last.TryGetValue(rank, out var had) || !had.Exact) last[rank] = (line, exact);
            if (stopOnMate && !stopped && exact && rank == 1 && At("mate") is > 0 and int m && At("depth") >= 2 * m + 6)
            {
                Send("stop");
                stopped = true;
            }
        }
        var lines = last.OrderBy(kv => kv.Key).Select(kv =>
        {
            var (rank, d, cp, mate, pv) = Engine.ReadInfo(kv.Value.Raw, pos);
            return new Line(rank, d, new Score(mate == null ? cp ?? 0 : null, mate), pv);
        }).ToList();
        return (lines.FirstOrDefault()?.Score ?? new Score(0, null), lines);
    }

    public void Dispose()
    {
        _reg.Dispose();
        Kill(_p);
        try { _p.WaitForExit(2000); } catch (Exception) { }
        Live.TryRemove(_p.Id, out _);
        _p.Dispose();
    }
}
