// Stand-in for the maker's core service: the dashboard report ("insights") computed from the library's
// games.json and the per-game analysis cache files (no engine).
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CoreService;

public static class InsightsRequests
{
    const int MinReliable = 8, MinVariant = 3;
    const double Shrink = 8;
    static readonly DateTime Epoch = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    static readonly int[] EloEdges = [1000, 1200, 1400, 1600, 1800, 2000, 2200, 2400];
    static readonly string[] ClassOrder = ["bullet", "blitz", "rapid", "classical", "correspondence"];

    public static void Register() => Program.Add("insights", Insights);

    /// <summary>ECO line (bare SAN tokens) → code and name; code → side that plays the line's last move.</summary>
    static readonly Lazy<(Dictionary<string, (string Code, string Name)> Lines, Dictionary<string, bool> Owner)> Eco = new(() =>
    {
        var lines = new Dictionary<string, (string, string)>();
        var owner = new Dictionary<string, bool>();
        foreach (var (code, name, moves) in Info.Eco.Value.Where(e => e.Moves != ""))
        {
            var t = TrainingRequests.MainTokens(moves);
            lines.TryAdd(string.Join(" ", t), (code, name));
            owner.TryAdd(code, t.Count % 2 == 1);
        }
        return (lines, owner);
    });

    sealed class Agg
    {
        public int Games, W, D, L, AccN, EpN;
        public double Acc, Ep;
        public void Add(Item c)
        {
            Games++;
            if (c.Score == 1) W++; else if (c.Score == 0.5) D++; else if (c.Score == 0) L++;
            if (c.Acc is double a) { AccN++; Acc += a; }
            if (c.Ep is double e) { EpN++; Ep += e; }
        }
        public double AvgAcc => AccN > 0 ? Acc / AccN : 0;
        public double AvgEp => EpN > 0 ? Ep / EpN : 0;
        public double ScoreRate => W + D + L > 0 ? (W + D / 2.0) / (W + D + L) : 0;
    }

    /// <summary>One game seen from one side (scope "me": the user's side; "all": both sides).</summary>
    sealed record Item(int Game, bool White, double? Score, double? Acc, double? Ep, Dictionary<string, int>? Classes,
        DateTime? Date, string? TimeClass, int? Elo, int? OppElo, string? Eco, string? Name, string? Family);

    sealed record Analysis(double[] Acc, double?[] Ep, Dictionary<string, int>[] Classes);

    static JsonObject ColorStats(IEnumerable<Item> items)
    {
        var a = new[] { new Agg(), new Agg() };
        foreach (var c in items) a[c.White ? 0 : 1].Add(c);
        var o = new JsonObject();
        foreach (var (k, g) in new[] { ("white", a[0]), ("black", a[1]) })
        {
            o[k + "Games"] = g.Games; o[k + "AccuracyGames"] = g.AccN; o[k + "AccuracySum"] = Math.Round(g.Acc, 2);
            o[k + "Wins"] = g.W; o[k + "Draws"] = g.D; o[k + "Losses"] = g.L;
        }
        return o;
    }

    static DateTime? Date(JsonElement e, string k) =>
        e.Num(k) is double s ? Epoch.AddSeconds(s)
        : DateTime.TryParse(e.Str(k), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : null;

    static string? TimeClass(string? tc)
    {
        if (string.IsNullOrEmpty(tc) || tc == "-") return null;
        if (tc.Contains('/')) return "correspondence";
        var p = tc.Split('+');
        if (!double.TryParse(p[0], CultureInfo.InvariantCulture, out double b)) return null;
        double inc = p.Length > 1 && double.TryParse(p[1], CultureInfo.InvariantCulture, out double i) ? i : 0, t = b + 40 * inc;
        return t < 180 ? "bullet" : t < 480 ? "blitz" : t < 1500 ? "rapid" : "classical";
    }

    /// <summary>Per side: accuracy (as the app aggregates it), opening EP loss (plies ≤ 20), classification counts.</summary>
    static Analysis? Load(string dir, string? key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        string path = Path.Combine(dir, key + ".json");
        if (!File.Exists(path)) return null;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var r = doc.RootElement;
            var entries = r.Arr("entries").Select(e => (Path: e.Str("sanPath") ?? "", A: e.TryGetProperty("annotation", out var a) ? a : default))
                .DistinctBy(e => e.Path).Select(e => (Ply: e.Path.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length, e.A)).Where(e => e.Ply > 0).ToList();
            if (r.Int("expectedMoveCount") is not int n || n <= 0 || entries.Count != n) return null;
            bool firstWhite = (r.Str("startingFEN") ?? "").Split(' ') is not [_, "b", ..];
            var hist = r.Arr("evalHistory").Select(x => x.GetDouble()).ToList();
            var acc = new double[2];
            var ep = new double?[2];
            var cls = new[] { new Dictionary<string, int>(), new Dictionary<string, int>() };
            for (int s = 0; s < 2; s++)
            {
                var mine = entries.Where(e => (e.Ply % 2 == 1) == firstWhite == (s == 0)).ToList();
                acc[s] = AnalysisRequests.SideAccuracy(mine.Select(e => (e.Ply, e.A.Num("accuracy") ?? 0)).ToList(), hist);
                var open = mine.Where(e => e.Ply <= 20).ToList();
                if (open.Count > 0) ep[s] = open.Sum(e => Math.Max(0, (e.A.Num("winPercentBefore") ?? 0) - (e.A.Num("winPercentAfter") ?? 0)));
                foreach (var e in mine)
                    if (e.A.Str("classification")?.ToLowerInvariant() is { } k) cls[s][k] = cls[s].GetValueOrDefault(k) + 1;
            }
            return new(acc, ep, cls);
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException or FormatException) { return null; }
    }

    static (string Code, string Name)? Classify(string pgn)
    {
        (string, string)? best = null;
        var t = TrainingRequests.MainTokens(pgn, 36);
        for (int i = 1; i <= t.Count; i++)
            if (Eco.Value.Lines.TryGetValue(string.Join(" ", t.Take(i)), out var e)) best = e;
        return best;
    }

    static Reply Insights(Req r)
    {
        var q = r.P.ValueKind == JsonValueKind.Object && r.P.TryGetProperty("query", out var x) ? x : default;
        string gamesFile = q.Need("gamesFile"), cacheDir = q.Str("cacheDir") ?? "";
        bool all = q.Str("scope") == "all";
        var names = q.Arr("usernames").Select(e => e.GetString() ?? "").Where(s => s != "").ToHashSet(StringComparer.OrdinalIgnoreCase);
        List<JsonElement> recs;
        try { using var doc = JsonDocument.Parse(File.ReadAllText(gamesFile)); recs = doc.RootElement.EnumerateArray().Select(e => e.Clone()).ToList(); }
        catch (FileNotFoundException) { recs = []; }
        catch (JsonException ex) { throw new ServiceError("games.json illisible : " + ex.Message); }
        if (names.Count == 0 && !all)
        {
            // No account given: the player found in most games.
            var top = recs.SelectMany(g => new[] { g.Str("white"), g.Str("black") }).Where(s => !string.IsNullOrWhiteSpace(s) && s != "?")
                .GroupBy(s => s!, StringComparer.OrdinalIgnoreCase).OrderByDescending(g => g.Count()).FirstOrDefault();
            if (top != null && top.Count() > 1) names.Add(top.Key);
        }
        var detected = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var items = new List<Item>();
        var analyzed = new HashSet<int>();
        for (int i = 0; i < recs.Count; i++)
        {
            r.Ct.ThrowIfCancellationRequested();
            var g = recs[i];
            string w = g.Str("white") ?? "", b = g.Str("black") ?? "";
            foreach (var s in new[] { w, b }) if (names.Contains(s)) detected.Add(s);
            var sides = all ? new[] { true, false } : names.Contains(w) ? [true] : names.Contains(b) ? [false] : Array.Empty<bool>();
            if (sides.Length == 0) continue;
            var an = Load(cacheDir, g.Str("analysisCacheKey"));
            if (an != null) analyzed.Add(i);
            string? eco = g.Str("ecoCode"), name = g.Str("ecoName");
            if (string.IsNullOrEmpty(eco) && Classify(g.Str("pgn") ?? "") is { } cl) { eco = cl.Code; name ??= cl.Name; }
            string? family = g.Str("ecoFamily") ?? name?.Split(':', ',')[0].Trim();
            string res = g.Str("result") ?? "*";
            double? whiteScore = res switch { "1-0" => 1, "0-1" => 0, "1/2-1/2" or "½-½" => 0.5, _ => null };
            foreach (bool side in sides)
                items.Add(new Item(i, side, side ? whiteScore : 1 - whiteScore, an?.Acc[side ? 0 : 1], an?.Ep[side ? 0 : 1], an?.Classes[side ? 0 : 1],
                    Date(g, "date") ?? Date(g, "addedAt"), TimeClass(g.Str("timeControl")), g.Int(side ? "whiteElo" : "blackElo"), g.Int(side ? "blackElo" : "whiteElo"),
                    string.IsNullOrEmpty(eco) ? null : eco.ToUpperInvariant(), name, family));
        }
        int total = items.Select(c => c.Game).Distinct().Count();
        var global = new Agg();
        items.ForEach(global.Add);
        JsonObject Stat(IEnumerable<Item> group, JsonObject head)
        {
            var a = new Agg();
            foreach (var c in group) a.Add(c);
            double dAcc = a.AccN > 0 ? a.AvgAcc - global.AvgAcc : 0, dEp = a.EpN > 0 ? a.AvgEp - global.AvgEp : 0;
            double sAcc = dAcc * a.AccN / (a.AccN + Shrink), sEp = dEp * a.EpN / (a.EpN + Shrink), dScore = a.ScoreRate - global.ScoreRate;
            string verdict = sAcc > 1.5 ? dScore < -0.10 ? "preciseButLosing" : "strong"
                : sAcc < -1.5 ? dScore > 0.10 ? "impreciseButWinning" : "weak"
                : dScore > 0.10 ? "strong" : dScore < -0.10 ? "weak" : "neutral";
            head["games"] = a.Games; head["wins"] = a.W; head["draws"] = a.D; head["losses"] = a.L;
            head["accuracyGames"] = a.AccN; head["openingDataGames"] = a.EpN;
            // No game with an accuracy: the average is left out (the protocol's absent number), not 0.
            head.Put("avgAccuracy", a.AccN > 0 ? R(a.AvgAcc) : null); head["deltaVsGlobalAccuracy"] = R(dAcc); head["shrunkDeltaAccuracy"] = R(sAcc);
            head["avgOpeningEPLoss"] = R(a.AvgEp); head["deltaVsGlobalEPLoss"] = R(dEp); head["shrunkDeltaEPLoss"] = R(sEp);
            head["scoreRate"] = Math.Round(a.ScoreRate, 4); head["verdict"] = verdict; head["verdictReliable"] = a.Games >= MinReliable;
            return head;
        }
        string Color(bool white) => white ? "white" : "black";
        string? Owner(string eco) => Eco.Value.Owner.TryGetValue(eco, out bool ow) ? Color(ow) : null;

        var openings = items.Where(c => c.Eco != null).GroupBy(c => (c.Eco!, c.White)).Select(grp => (Key: grp.Key, Items: grp.ToList(),
            Json: Stat(grp, new JsonObject { ["eco"] = grp.Key.Item1, ["name"] = grp.GroupBy(c => c.Name).OrderByDescending(n => n.Count()).First().Key, ["userColor"] = Color(grp.Key.White) }
                .Put("owner", Owner(grp.Key.Item1))))).OrderByDescending(o => o.Items.Count).ToList();
        var families = openings.GroupBy(o => (Key: (o.Items[0].Family ?? o.Key.Item1).ToLowerInvariant(), o.Key.White)).Select(f =>
        {
            var owner = f.Select(o => (string?)o.Json["owner"]?.ToString()).Where(s => s != null).GroupBy(s => s).OrderByDescending(s => s.Count()).FirstOrDefault()?.Key;
            var j = Stat(f.SelectMany(o => o.Items), new JsonObject { ["familyKey"] = f.Key.Key, ["familyName"] = f.First().Items[0].Family ?? f.First().Key.Item1, ["userColor"] = Color(f.Key.White) }.Put("owner", owner));
            j["variants"] = f.ToJson(o => o.Json.DeepClone());
            return (f.Key, Count: f.Count(), Json: j);
        }).ToList();
        // Highlights: accuracy edge plus result edge, both shrunk toward the global figures.
        double Merit(JsonObject o) => (double)o["shrunkDeltaAccuracy"]! + 20 * ((double)o["scoreRate"]! - global.ScoreRate) * (int)o["games"]! / ((int)o["games"]! + Shrink);
        var cands = openings.Where(o => o.Items.Count >= MinVariant).Select(o => o.Json).ToList();
        JsonObject? Highlight(bool best)
        {
            var h = cands.Where(o => best ? Merit(o) > 0 : Merit(o) < 0).OrderByDescending(o => (bool)o["verdictReliable"]!).ThenBy(o => best ? -Merit(o) : Merit(o)).FirstOrDefault();
            if (h == null) return null;
            var fam = families.First(f => f.Json["variants"]!.AsArray().Any(v => (string?)v!["eco"] == (string?)h["eco"] && (string?)v["userColor"] == (string?)h["userColor"]));
            var o = new JsonObject { ["familyKey"] = fam.Key.Key, ["familyName"] = fam.Json["familyName"]!.DeepClone(), ["intraFamily"] = fam.Count > 1 };
            foreach (var k in new[] { "eco", "userColor", "owner", "games", "avgAccuracy", "deltaVsGlobalAccuracy", "shrunkDeltaAccuracy", "avgOpeningEPLoss", "scoreRate", "verdict" })
                o.Put(k, h[k]?.DeepClone());
            return o.Put("variantName", h["name"]?.DeepClone());
        }

        var dated = items.Where(c => c.Date != null).ToList();
        string gran = q.Str("granularity") is "day" or "week" or "month" ? q.Str("granularity")!
            : dated.Count == 0 ? "month" : (dated.Max(c => c.Date!.Value) - dated.Min(c => c.Date!.Value)).TotalDays switch { <= 45 => "day", <= 270 => "week", _ => "month" };
        DateTime Period(DateTime d) => gran == "day" ? d.Date : gran == "week" ? d.Date.AddDays(-(((int)d.DayOfWeek + 6) % 7)) : new DateTime(d.Year, d.Month, 1);
        string Label(DateTime d) => d.ToString(gran == "month" ? "MMM yy" : "d MMM", CultureInfo.InvariantCulture);
        string Iso(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var timeline = dated.GroupBy(c => Period(c.Date!.Value)).OrderBy(p => p.Key).ToJson(p => new JsonObject
        {
            ["date"] = Iso(p.Key), ["label"] = Label(p.Key), ["games"] = p.Select(c => c.Game).Distinct().Count(),
            ["avgAccuracy"] = R(p.Where(c => c.Acc != null).Select(c => c.Acc!.Value).DefaultIfEmpty().Average()),
            ["analyzedGames"] = p.Where(c => c.Acc != null).Select(c => c.Game).Distinct().Count(),
        });
        var perClass = new Dictionary<string, int>();
        var rating = all ? new List<JsonObject>() : dated.Where(c => c.Elo > 0 && c.TimeClass != null).OrderBy(c => c.Date).Select(c => new JsonObject
        {
            ["date"] = Iso(c.Date!.Value), ["label"] = Label(c.Date.Value), ["timeClass"] = c.TimeClass, ["rating"] = c.Elo!.Value,
            ["games"] = perClass[c.TimeClass!] = perClass.GetValueOrDefault(c.TimeClass!) + 1,
        }).ToList();
        var byClass = new JsonObject();
        foreach (var g in items.Where(c => c.TimeClass != null).GroupBy(c => c.TimeClass!).OrderBy(g => Array.IndexOf(ClassOrder, g.Key))) byClass[g.Key] = ColorStats(g);
        var elo = new JsonArray();
        for (int i = 0; i <= EloEdges.Length; i++)
        {
            int? lo = i == 0 ? null : EloEdges[i - 1], hi = i == EloEdges.Length ? null : EloEdges[i];
            var band = items.Where(c => c.OppElo > 0 && (lo == null || c.OppElo >= lo) && (hi == null || c.OppElo < hi)).ToList();
            if (band.Count == 0) continue;
            elo.Add(new JsonObject { ["id"] = i, ["label"] = lo == null ? $"< {hi}" : hi == null ? $"> {lo}" : $"{lo}-{hi}", ["stats"] = ColorStats(band) }.Put("lower", lo).Put("upper", hi));
        }
        JsonObject Classes(bool white)
        {
            var o = new JsonObject();
            foreach (var kv in items.Where(c => c.White == white && c.Classes != null).SelectMany(c => c.Classes!).GroupBy(kv => kv.Key).OrderBy(g => g.Key)) o[kv.Key] = kv.Sum(x => x.Value);
            return o;
        }
        var report = new JsonObject
        {
            ["totalGames"] = total, ["analyzedGames"] = analyzed.Count,
            ["globalScoreRate"] = Math.Round(global.ScoreRate, 4), ["globalOpeningEPLoss"] = R(global.AvgEp),
            ["timelineGranularity"] = gran, ["countsBothColors"] = all, ["detectedUsernames"] = detected.ToJson(s => s),
            ["userColorStats"] = ColorStats(items), ["accuracyByTimeClass"] = byClass,
            ["timeline"] = timeline, ["ratingTimeline"] = new JsonArray(rating.ToArray<JsonNode?>()),
            ["ratingTimeClasses"] = rating.Select(p => (string)p["timeClass"]!).Distinct().OrderBy(c => Array.IndexOf(ClassOrder, c)).ToJson(s => s),
            ["openingStats"] = openings.ToJson(o => o.Json), ["familyStats"] = families.ToJson(f => f.Json),
            ["dailyActivity"] = dated.GroupBy(c => c.Date!.Value.Date).OrderBy(d => d.Key).ToJson(d => new JsonObject { ["date"] = Iso(d.Key), ["count"] = d.Select(c => c.Game).Distinct().Count() }),
            ["eloRanges"] = elo, ["classifications"] = new JsonObject { ["white"] = Classes(true), ["black"] = Classes(false) },
        }.Put("strongestOpening", Highlight(true)).Put("weakestOpening", Highlight(false));
        return new("insights", new JsonObject { ["report"] = report });
    }

    static double R(double v) => Math.Round(v, 2);
}
