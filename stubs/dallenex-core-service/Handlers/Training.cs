// Stand-in for the maker's core service: training drills over study trees (sessions kept in this process,
// Leitner state in <root>/Studies/.drill-state) and repertoire statistics. Insights live in Insights.cs.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CoreService.Chess;

namespace CoreService;

public static class TrainingRequests
{
    static readonly Dictionary<int, Drill> Sessions = new();
    static int _next;

    public static void Register()
    {
        Program.Add("trainingStart", Start);
        Program.Add("trainingMove", r => Step(r, d => d.Play(r.P.Str("from") ?? "", r.P.Str("to") ?? "", r.P.Str("promotion"))));
        Program.Add("trainingOpponent", r => Step(r, d => d.Opponent()));
        Program.Add("trainingNext", r => Step(r, d => d.Next()));
        Program.Add("trainingHint", r => { var d = Find(r); lock (d) return new Reply("trainingHint", d.Hint(Math.Clamp(r.P.Int("level") ?? 1, 1, 3))); });
        Program.Add("trainingStop", r => { lock (Sessions) Sessions.Remove(r.P.Int("session") ?? 0); return new Reply("trainingStopped", new JsonObject()); });
        Program.Add("repertoireStats", RepertoireStats);
        InsightsRequests.Register();
    }

    static Drill Find(Req r)
    {
        lock (Sessions)
            return Sessions.TryGetValue(r.P.Int("session") ?? 0, out var d) ? d : throw new ServiceError($"session de drill inconnue : {r.P.Int("session")}");
    }

    static Reply Step(Req r, Func<Drill, JsonObject> f) { var d = Find(r); lock (d) return new("training", f(d)); }

    /// <summary>Side the study trains: [StudyColor], else the side that branches less (one answer per position).</summary>
    public static bool TrainsWhite(Game g, bool? given = null) => given ?? g.Tag("StudyColor") switch
    {
        "White" or "white" => true, "Black" or "black" => false,
        _ => g.Root.Subtree().Count(n => n.Children.Count > 1 && n.Pos.White) <= g.Root.Subtree().Count(n => n.Children.Count > 1 && !n.Pos.White),
    };

    public static string Key(Position p) => string.Join(" ", p.Fen(false).Split(' ').Take(3));

    public static IEnumerable<Node> Path(Node n) { var l = new List<Node>(); for (; n.Parent != null; n = n.Parent) l.Add(n); l.Reverse(); return l; }

    public static string PathSan(Node n) => string.Join(" ", Path(n).Select((m, i) =>
        (m.Parent!.Pos.White ? $"{m.Parent.Pos.Full}. " : i == 0 ? $"{m.Parent.Pos.Full}... " : "") + m.San));

    /// <summary>SAN tokens of a PGN's main line, without glyphs or check marks (no legality check).</summary>
    public static List<string> MainTokens(string pgn, int max = 400)
    {
        string t = Regex.Replace(pgn, @"^\s*\[[^\n]*\]\s*$|\{[^}]*\}|;[^\n]*|\$\d+", " ", RegexOptions.Multiline);
        for (string prev = ""; prev != t;) { prev = t; t = Regex.Replace(t, @"\([^()]*\)", " "); }
        return Regex.Split(t, @"\s+|\d+\.+").Select(Bare).Where(s => s.Length > 1 && !s.Contains('-') || s.StartsWith("O-O")).Take(max).ToList();
    }

    public static string Bare(string san) => san.Trim().TrimEnd('+', '#', '!', '?').Replace('0', 'O');

    static JsonObject Step(Node n) => new JsonObject { ["san"] = n.San, ["fen"] = n.Pos.Fen(), ["from"] = Position.Name(n.Move.From), ["to"] = Position.Name(n.Move.To) }.Put("comment", n.Comment);

    static Reply Start(Req r)
    {
        var p = r.P;
        string? stateDir = p.Str("stateDir"), order = p.Str("order");
        bool exercises = p.Bool("exercises");
        var specs = p.Arr("pgns").ToList();
        var d = new Drill { Folder = specs.Count > 1, Scope = p.Str("scope") ?? "everything", Exercises = exercises };
        foreach (var s in specs)
        {
            string? file = s.Str("pgn"), text = s.Str("pgnText"), study = s.Str("studyID");
            string title = s.Str("title") ?? (file != null ? System.IO.Path.GetFileNameWithoutExtension(file) : p.Str("title")) ?? "Étude";
            bool? white = s.Str("color") switch { "white" => true, "black" => false, _ => null };
            var texts = new List<(string Text, string? File)>();
            try
            {
                if (text != null) texts.Add((text, null));
                else if (file != null && Directory.Exists(file))
                    texts.AddRange(Directory.EnumerateFiles(file, "*.pgn", SearchOption.AllDirectories).Order().Select(f => (File.ReadAllText(f), (string?)f)));
                else if (file != null && File.Exists(file)) texts.Add((File.ReadAllText(file), file));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { texts.Clear(); }
            var state = study != null && stateDir != null ? Leitner.Load(stateDir, study) : null;
            int before = d.Lines.Count;
            foreach (var (t, f) in texts)
            {
                List<Game> games;
                try { games = Pgn.ReadAll(t); } catch (FormatException) { continue; }
                foreach (var g in games)
                {
                    var src = new Source(title, f ?? file, study, state, g.Tag("Theme"));
                    bool w = exercises ? white ?? g.Root.Pos.White : TrainsWhite(g, white);
                    var leaves = exercises ? g.MainLine().TakeLast(1) : g.Root.Subtree().Where(n => n.Parent != null && n.Children.Count == 0);
                    var ids = p.Int("startNode") is int sn && before == 0 && d.Lines.Count == 0 ? g.Number() : null;
                    foreach (var leaf in leaves)
                    {
                        var moves = Path(leaf).ToList();
                        if (ids != null && !moves.Any(m => m.Id == p.Int("startNode"))) continue;
                        d.Lines.Add(new Line(src, g.Root, moves, w, false));
                    }
                }
            }
            if (d.Lines.Count == before) d.Skipped.Add(title);
        }
        var plan = d.Lines.ToList();
        if (order == "due") plan = plan.Where(l => l.Src.State == null || l.UserNodes().Any(n => l.Src.State.Due(Key(n.Pos)))).ToList();
        if (order != "inOrder" && p.Bool("shuffle")) plan = plan.OrderBy(_ => Random.Shared.Next()).ToList();
        d.Lines.Clear();
        d.Lines.AddRange(plan);
        d.Plan.AddRange(plan);
        lock (Sessions) Sessions[d.Id = ++_next] = d;
        lock (d)
        {
            if (d.Plan.Count == 0) d.State = "finished"; else d.Begin();
            return new("training", d.Snap());
        }
    }

    sealed record Source(string Title, string? File, string? Study, Leitner? State, string? Theme);

    sealed record Line(Source Src, Node Root, List<Node> Moves, bool White, bool Retry)
    {
        public IEnumerable<Node> UserNodes() => Moves.Select(m => m.Parent!).Where(n => n.Pos.White == White);
    }

    /// <summary>One drill: a plan of lines (failed ones come back once at the end), the cursor in the current line.</summary>
    sealed class Drill
    {
        public int Id, Cur, Ply, Done, Seen, Correct, HintLevel;
        public bool Folder, Exercises, Mistake, Judged, Awaiting, WillRetry;
        public string State = "finished", Scope = "everything";
        public readonly List<Line> Lines = [], Plan = [];
        public readonly List<string> Skipped = [];
        readonly HashSet<Line> _failed = [];
        readonly List<JsonObject> _played = [];
        readonly HashSet<string> _boxed = [];
        string? _lastFen;

        Line? L => Cur < Plan.Count ? Plan[Cur] : null;
        Node At => Ply == 0 ? L!.Root : L!.Moves[Ply - 1];

        public void Begin()
        {
            Ply = 0; Mistake = Judged = Awaiting = WillRetry = false; HintLevel = 0; _played.Clear();
            Turn();
        }

        void Turn()
        {
            var l = L!;
            if (Ply >= l.Moves.Count)
            {
                State = "lineCompleted";
                if (!l.Retry)
                {
                    Done++;
                    if (Mistake && !Exercises) { Plan.Add(l with { Retry = true }); WillRetry = true; }
                }
            }
            else State = At.Pos.White == l.White ? "userToMove" : "opponentToMove";
            _lastFen = At.Pos.Fen();
        }

        public JsonObject Next()
        {
            if (L == null) return Snap();
            Cur++;
            if (L == null) State = "finished"; else Begin();
            return Snap();
        }

        public JsonObject Opponent()
        {
            if (State != "opponentToMove") return Snap();
            _played.Add(Step(L!.Moves[Ply]));
            Ply++;
            Turn();
            return Snap();
        }

        public JsonObject Play(string from, string to, string? promo)
        {
            if (State != "userToMove") return Snap();
            var l = L!;
            var pos = At.Pos;
            char pr = promo is { Length: > 0 } ? char.ToLowerInvariant(promo[0]) : '\0';
            var ms = pos.Legal().Where(m => Position.Name(m.From) == from && Position.Name(m.To) == to && (m.Promo == pr || pr == '\0' && m.Promo is '\0' or 'q')).ToList();
            if (ms.Count == 0) return Snap();
            var m = ms[0];
            var exp = l.Moves[Ply];
            var o = new JsonObject { ["playedSan"] = pos.San(m), ["expectedSan"] = exp.San, ["expectedFrom"] = Position.Name(exp.Move.From), ["expectedTo"] = Position.Name(exp.Move.To) };
            if (m == exp.Move)
            {
                bool ok = !Judged && HintLevel < 2;
                if (!Judged) { Seen++; Record(ok); }
                if (ok) Correct++; else Fail();
                if (_played.Count == Ply) _played.Add(Step(exp));
                Ply++; Judged = Awaiting = false; HintLevel = 0;
                Turn();
                o["outcome"] = "correct";
                return Snap(o);
            }
            if (At.Children.Any(c => c.Move == m))
            {
                o["outcome"] = "alternative"; o["alternativeQuality"] = "equallyGood"; o["alternativeAccepted"] = false;
                o["comment"] = $"{o["playedSan"]} est aussi dans l'étude ; cette ligne continue par {exp.San}.";
                return Snap(o);
            }
            if (!Judged) { Judged = true; Seen++; Record(false); Fail(); }
            if (_played.Count == Ply) _played.Add(new JsonObject { ["san"] = pos.San(m), ["fen"] = pos.Play(m).Fen(), ["from"] = from, ["to"] = to });
            Awaiting = true;
            o["outcome"] = "incorrect";
            return Snap(o);
        }

        void Fail() { Mistake = true; _failed.Add(L! with { Retry = false }); }

        /// <summary>A position shared by several lines moves up one box per session at most.</summary>
        void Record(bool ok)
        {
            if (L!.Src.State is { } st && (_boxed.Add(L.Src.Study + Key(At.Pos)) || !ok)) st.Record(Key(At.Pos), ok);
        }

        public JsonObject Hint(int level)
        {
            var o = new JsonObject { ["level"] = level };
            if (State != "userToMove") return o;
            HintLevel = Math.Max(HintLevel, level);
            var exp = L!.Moves[Ply];
            o["from"] = Position.Name(exp.Move.From);
            if (level >= 2) o["to"] = Position.Name(exp.Move.To);
            if (level >= 3) o.Put("san", exp.San).Put("comment", exp.Comment);
            return o;
        }

        public JsonObject Snap(JsonObject? extra = null)
        {
            var o = new JsonObject
            {
                ["session"] = Id, ["state"] = State, ["awaitingCorrection"] = Awaiting, ["isFolderDrill"] = Folder,
                ["linesCompleted"] = Done, ["totalLines"] = Lines.Count, ["cardsSeen"] = Seen, ["cardsCorrect"] = Correct,
                ["accuracy"] = Seen == 0 ? 100 : Math.Round(100.0 * Correct / Seen, 1), ["failedLines"] = _failed.Count,
                ["cursor"] = Math.Min(Cur, Plan.Count), ["scope"] = Scope, ["skipped"] = Skipped.ToJson(s => s),
            }.Put("fen", _lastFen ?? Position.StartFen);
            if (L is { } l && State != "finished")
            {
                var at = At;
                o["trainedColor"] = l.White ? "white" : "black";
                o["playedSans"] = l.Moves.Take(Ply).ToJson(n => n.San);
                o.Put("headerSubtitle", l.Src.Title).Put("sourceTitle", l.Src.Title).Put("sourceFile", l.Src.File)
                    .Put("sourceStudy", l.Src.Study).Put("theme", l.Src.Theme);
                if (at.Parent != null) o.Put("lastFrom", Position.Name(at.Move.From)).Put("lastTo", Position.Name(at.Move.To)).Put("lastSan", at.San).Put("comment", at.Comment);
                if (State == "opponentToMove") o["opponent"] = Step(l.Moves[Ply]);
                if (State == "lineCompleted") { o["willBeRetried"] = WillRetry; o["wasLast"] = Cur >= Plan.Count - 1; }
                o["isReplay"] = l.Retry;
                o["reviewStartFen"] = l.Root.Pos.Fen();
                o["reviewLine"] = l.Moves.ToJson(Step);
                o["playedLine"] = _played.ToJson(x => x.DeepClone());
            }
            if (extra != null) foreach (var (k, v) in extra.ToList()) { extra.Remove(k); o[k] = v; }
            return o;
        }
    }

    /// <summary>Leitner file of one study: {"positions":{key:{hits,misses,box,lastSeen (s since 2001)}}}.</summary>
    public sealed class Leitner
    {
        static readonly DateTime Epoch = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        readonly string _path;
        readonly JsonObject _root;
        public JsonObject Positions => (JsonObject)_root["positions"]!;

        Leitner(string path, JsonObject root) { _path = path; _root = root; }

        public static Leitner Load(string root, string study)
        {
            string dir = System.IO.Path.Combine(root, "Studies", ".drill-state"), up = System.IO.Path.Combine(dir, study.ToUpperInvariant() + ".json"),
                low = System.IO.Path.Combine(dir, study.ToLowerInvariant() + ".json");
            string? path = File.Exists(up) ? up : File.Exists(low) ? low : null;
            JsonObject? o = null;
            try { if (path != null) o = JsonNode.Parse(File.ReadAllText(path)) as JsonObject; } catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
            o ??= new JsonObject();
            if (o["positions"] is not JsonObject) o["positions"] = new JsonObject();
            return new(path ?? up, o);
        }

        public (int Hits, int Misses, int Box, DateTime? Seen) Get(string key)
        {
            if (Positions[key] is not JsonObject e) return (0, 0, 1, null);
            int I(string k, int def) => Num(e[k]) is double x && Math.Abs(x) < int.MaxValue ? (int)x : def;
            DateTime? seen = Num(e["lastSeen"]) is double sec ? Epoch.AddSeconds(sec) : e["lastSeen"] is JsonValue s && s.GetValueKind() == JsonValueKind.String
                && DateTime.TryParse(s.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt) ? dt : null;
            return (I("hits", 0), I("misses", 0), Math.Max(1, I("box", 1)), seen);
        }

        static double? Num(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.Number ? double.Parse(v.ToJsonString(), CultureInfo.InvariantCulture) : null;

        public static TimeSpan Interval(int box) => TimeSpan.FromDays(box switch { <= 1 => 0, 2 => 1, 3 => 3, 4 => 7, _ => 16 });

        /// <summary>Due when its interval has passed; a position never drilled counts as due too.</summary>
        public bool Due(string key) => Get(key) is var s && (s.Seen is not { } t || DateTime.UtcNow - t >= Interval(s.Box));

        public void Record(string key, bool ok)
        {
            lock (typeof(Leitner))
            {
                var (h, m, box, _) = Get(key);
                Positions[key] = new JsonObject
                {
                    ["hits"] = h + (ok ? 1 : 0), ["misses"] = m + (ok ? 0 : 1), ["box"] = ok ? Math.Min(box + 1, 5) : 1,
                    ["lastSeen"] = Math.Round((DateTime.UtcNow - Epoch).TotalSeconds, 3),
                };
                try
                {
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
                    string tmp = _path + ".tmp-" + Environment.ProcessId;
                    File.WriteAllText(tmp, _root.ToJsonString());
                    File.Move(tmp, _path, true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Console.Error.WriteLine($"état Leitner non écrit : {ex.Message}"); }
            }
        }
    }

    /// <summary>Mastery of a repertoire study from its Leitner file and the library games that follow it.</summary>
    static Reply RepertoireStats(Req r)
    {
        var s = r.P.ValueKind == JsonValueKind.Object && r.P.TryGetProperty("study", out var x) ? x : default;
        string path = s.Need("studyPath"), id = s.Need("studyID"), root = s.Str("root") ?? "";
        List<Game> games;
        try { games = Pgn.ReadAll(File.ReadAllText(path)); }
        catch (IOException) { throw new ServiceError("étude introuvable : " + path); }
        var state = Leitner.Load(root, id);
        bool white = games.Count == 0 || TrainsWhite(games[0]);
        // Positions where the trained side has a prepared answer, first occurrence per key.
        var user = new Dictionary<string, Node>();
        foreach (var n in games.SelectMany(g => g.Root.Subtree()))
            if (n.Pos.White == white && n.Children.Count > 0) user.TryAdd(Key(n.Pos), n);
        bool Mastered(string k) => state.Get(k) is var t && t.Hits + t.Misses > 0 && t.Box >= 4;
        double Pct(ICollection<string> keys) => keys.Count == 0 ? 0 : Math.Round(100.0 * keys.Count(Mastered) / keys.Count, 1);

        var fromGames = new HashSet<Node>();
        string gamesFile = System.IO.Path.Combine(root, "Library", "games.json");
        if (File.Exists(gamesFile) && games.Count > 0)
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(gamesFile));
                foreach (var rec in doc.RootElement.EnumerateArray())
                {
                    r.Ct.ThrowIfCancellationRequested();
                    string pgn = rec.Str("pgn") ?? "";
                    if (pgn.Contains("[FEN ") || pgn.Contains("[SetUp \"1\"]")) continue;
                    foreach (var g in games)
                    {
                        if (g.Tag("FEN") is { Length: > 0 }) continue;
                        var n = g.Root;
                        foreach (var tok in MainTokens(pgn, 60))
                        {
                            n = n.Children.FirstOrDefault(c => Bare(c.San) == tok)!;
                            if (n == null) break;
                            if (n.Parent!.Pos.White == white) fromGames.Add(n);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException) { }

        var branches = games.SelectMany(g => g.Root.Subtree()).Where(n => n.Parent is { Children.Count: > 1 })
            .Select(n => (Node: n, Keys: n.Subtree().Where(m => m.Pos.White == white && m.Children.Count > 0).Select(m => Key(m.Pos)).ToHashSet()))
            .Where(b => b.Keys.Count > 0).Select(b => (b.Node, b.Keys, Pct: Pct(b.Keys)))
            .Where(b => b.Pct < 75).OrderBy(b => b.Pct).ThenByDescending(b => b.Keys.Count).Take(5);
        var priority = user.Select(kv => (kv.Value, St: state.Get(kv.Key))).Where(p => p.St.Misses > 0 || p.St.Hits > 0 && p.St.Box <= 2)
            .OrderByDescending(p => p.St.Misses - p.St.Hits).ThenBy(p => p.St.Box).Take(8);
        var days = Enumerable.Range(0, 14).Select(i => DateTime.UtcNow.Date.AddDays(i - 13)).ToList();
        var seen = user.Keys.Select(k => state.Get(k).Seen?.Date).ToList();
        var stats = new JsonObject
        {
            ["masteryPercent"] = Pct(user.Keys),
            ["movesFromGames"] = fromGames.Count,
            ["movesFromDrills"] = user.Keys.Count(k => state.Get(k) is var t && t.Hits + t.Misses > 0),
            ["weakBranches"] = branches.ToJson(b => new JsonObject
            {
                ["rootNodeID"] = new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(id + "|" + PathSan(b.Node)))).ToString("D"),
                ["label"] = PathSan(b.Node), ["masteryPercent"] = b.Pct,
            }),
            ["priorityPositions"] = priority.ToJson(p => new JsonObject
            {
                ["pathSAN"] = p.Value.Parent == null ? "Position de départ" : PathSan(p.Value), ["hits"] = p.St.Hits, ["misses"] = p.St.Misses, ["box"] = p.St.Box,
            }),
            ["recentActivity"] = days.ToJson(d => (JsonNode)seen.Count(x => x == d)),
        };
        return new("repertoireStats", new JsonObject { ["stats"] = stats });
    }
}
