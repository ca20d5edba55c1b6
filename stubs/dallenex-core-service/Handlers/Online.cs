// Stand-in for the maker's core service: the online requests (onlineProfile, onlineGames, onlineGamePGN,
// gameByUrl, lichessStudy, online databases of explorer and positionGames). No network: everything is read from PGN files in the
// folder named by DALLENEX_STANDIN_ONLINE (no folder = "server unreachable"):
//   lichess/<user>.pgn, chesscom/<user>.pgn   a user's games (also the "lichess" explorer database)
//   masters/*.pgn                             the "masters" explorer database (positionGames: masters, lichess, chesscom)
//   lichess-study/<id>.pgn                    a Lichess study, one game per chapter
//   games/<id>.pgn                            a game by id (else found by GameId/Link/Site tags in the files above)
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CoreService.Chess;

namespace CoreService;

public static class OnlineRequests
{
    public const string Variable = "DALLENEX_STANDIN_ONLINE";
    static readonly Regex UserName = new("^[A-Za-z0-9_-]{1,30}$"), StudyId = new("^[A-Za-z0-9]{8}$");
    static readonly string[] NotGames = ["study", "training", "broadcast", "tournament", "practice", "analysis", "streamer", "editor"];

    /// <summary>A game of a file with what the requests need, computed once per file version.</summary>
    sealed record Entry(Game G, string Pgn, string Id, string? Url, DateTime? Date, List<(string Key, Move M, string San)> Line, string Final);

    static readonly ConcurrentDictionary<string, (DateTime Stamp, List<Entry> Games)> Cache = new();

    public static void Register()
    {
        Program.Add("onlineProfile", Profile);
        Program.Add("onlineGames", Games);
        Program.Add("onlineGamePGN", GamePgn);
        Program.Add("gameByUrl", GameByUrl);
        Program.Add("lichessStudy", LichessStudy);
    }

    static string Root() => Environment.GetEnvironmentVariable(Variable) is { Length: > 0 } d && Directory.Exists(d) ? d
        : throw new ServiceError($"Serveur injoignable (service de remplacement hors ligne : {Variable} ne désigne aucun dossier).");

    static string Site(string platform) => platform switch
    {
        "lichess" => "Lichess", "chesscom" => "Chess.com", _ => throw new ServiceError("Plateforme inconnue : " + platform),
    };

    /// <summary>The file named (case ignored) in a subfolder, or null.</summary>
    static string? FileOf(string sub, string name)
    {
        string dir = Path.Combine(Root(), sub);
        return Directory.Exists(dir) ? Directory.EnumerateFiles(dir, "*.pgn")
            .FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase)) : null;
    }

    static IEnumerable<string> FilesOf(string sub) =>
        Directory.Exists(Path.Combine(Root(), sub)) ? Directory.EnumerateFiles(Path.Combine(Root(), sub), "*.pgn").Order() : [];

    static List<Entry> Load(string path)
    {
        var stamp = File.GetLastWriteTimeUtc(path);
        if (Cache.TryGetValue(path, out var c) && c.Stamp == stamp) return c.Games;
        var games = Pgn.ReadAll(File.ReadAllText(path)).Select(g =>
        {
            string text = Pgn.Write(g);
            var url = ParseUrl(g.Tag("Link")) ?? ParseUrl(g.Tag("Site"));
            string id = g.Tag("GameId") is { Length: > 0 } gid ? gid : url?.Id
                ?? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))[..5]).ToLowerInvariant();
            var line = g.MainLine().Select(n => (n.Parent!.Pos.Fen(false), n.Move, n.San)).ToList();
            return new Entry(g, text, id, url?.Canonical, DateOf(g), line, (g.MainLine().LastOrDefault() ?? g.Root).Pos.Fen(false));
        }).ToList();
        Cache[path] = (stamp, games);
        return games;
    }

    static DateTime? DateOf(Game g)
    {
        string? d = g.Tag("UTCDate") ?? g.Tag("Date"), t = g.Tag("UTCDate") != null ? g.Tag("UTCTime") : null;
        return DateTime.TryParseExact(d + (t != null ? " " + t : ""), t != null ? "yyyy.MM.dd HH:mm:ss" : "yyyy.MM.dd",
            CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var v) ? v : null;
    }

    static string Iso(DateTime d) => d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    /// <summary>Lichess and chess.com game addresses → platform, id, canonical address.</summary>
    public static (string Platform, string Id, string Canonical)? ParseUrl(string? text)
    {
        text = text?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        if (!text.Contains("://")) text = "https://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var u)) return null;
        var seg = u.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (u.Host.EndsWith("lichess.org"))
        {
            var s = seg.SkipWhile(x => x is "game" or "export" or "embed").FirstOrDefault();
            var m = Regex.Match(s ?? "", @"^([A-Za-z0-9]{8})(?:[A-Za-z0-9]{4})?(?:\.pgn)?$");
            return m.Success && !NotGames.Contains(s) ? ("lichess", m.Groups[1].Value, "https://lichess.org/" + m.Groups[1].Value) : null;
        }
        if (u.Host.EndsWith("chess.com"))
        {
            string id = seg.LastOrDefault(x => x.All(char.IsDigit)) ?? Regex.Match(u.Fragment, @"g=(\d+)").Groups[1].Value;
            string kind = seg.Contains("daily") ? "daily" : "live";
            return id.Length > 0 ? ("chesscom", id, $"https://www.chess.com/game/{kind}/{id}") : null;
        }
        return null;
    }

    /// <summary>bullet/blitz/rapid/classical from "base+inc" (estimated 40 moves); daily or correspondence otherwise.</summary>
    static string? TimeClass(string? tc, string platform)
    {
        if (string.IsNullOrEmpty(tc) || tc == "?") return null;
        var p = tc.Split('+');
        if (tc == "-" || tc.Contains('/') || !int.TryParse(p[0], out int b)) return platform == "chesscom" ? "daily" : "correspondence";
        int est = b + 40 * (p.Length > 1 && int.TryParse(p[1], out int i) ? i : 0);
        return est < 180 ? "bullet" : est < (platform == "chesscom" ? 600 : 480) ? "blitz" : est < 1500 || platform == "chesscom" ? "rapid" : "classical";
    }

    static int? Elo(Game g, string tag) => int.TryParse(g.Tag(tag), out int v) ? v : null;

    static string? EcoName(Game g) => g.Tag("Opening") is { Length: > 0 } o && o != "?" ? o
        : g.Tag("ECOUrl") is { Length: > 0 } e ? e.Split('/').Last().Replace('-', ' ') : null;

    static string UserFile(string platform, string user) => FileOf(platform, user) is { } f && UserName.IsMatch(user) ? f
        : throw new ServiceError($"« {user} » est introuvable sur {Site(platform)}.");

    static Reply Profile(Req r)
    {
        string platform = r.P.Need("platform"), user = r.P.Need("username").Trim();
        Site(platform);
        if (!UserName.IsMatch(user) || FileOf(platform, user) is not { } file)
            return new("onlineProfile", new JsonObject { ["username"] = user, ["exists"] = false });
        var games = Load(file);
        string name = games.SelectMany(e => new[] { e.G.Tag("White"), e.G.Tag("Black") })
            .FirstOrDefault(n => string.Equals(n, user, StringComparison.OrdinalIgnoreCase)) ?? Path.GetFileNameWithoutExtension(file);
        var now = DateTime.UtcNow;
        return new("onlineProfile", new JsonObject
        {
            ["username"] = name, ["exists"] = true,
            ["gamesCount"] = games.Count(e => e.Date is { } d && d.Year == now.Year && d.Month == now.Month),
        });
    }

    static Reply Games(Req r)
    {
        string platform = r.P.Need("platform"), user = r.P.Need("username").Trim();
        Site(platform);
        int max = r.P.Int("max") ?? 50;
        DateTime? since = DateTime.TryParseExact(r.P.Str("since"), "yyyy-MM", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var s) ? s : null;
        var games = Load(UserFile(platform, user)).Where(e => since == null || e.Date >= since)
            .OrderByDescending(e => e.Date ?? DateTime.MinValue).Take(Math.Max(0, max));
        foreach (var e in games)
        {
            r.Ct.ThrowIfCancellationRequested();
            var g = e.G;
            string? tc = g.Tag("TimeControl") is { Length: > 0 } t && t != "?" ? t : null;
            r.Emit("onlineGame", new JsonObject
            {
                ["gameId"] = e.Id, ["platform"] = platform, ["white"] = g.Tag("White") ?? "?", ["black"] = g.Tag("Black") ?? "?",
                ["result"] = g.Result, ["pgn"] = e.Pgn,
            }.Put("whiteElo", Elo(g, "WhiteElo")).Put("blackElo", Elo(g, "BlackElo")).Put("timeControl", tc)
                .Put("timeClass", TimeClass(tc, platform)).Put("ecoCode", g.Tag("ECO")).Put("ecoName", EcoName(g))
                .Put("date", e.Date is { } d ? Iso(d) : null).Put("url", e.Url));
        }
        return new("onlineDone", new JsonObject());
    }

    /// <summary>A game by id: games/&lt;id&gt;.pgn, else the first game with that id in the given folders.</summary>
    static Entry? Find(string id, params string[] subs) =>
        (FileOf("games", id) is { } f ? Load(f).FirstOrDefault() : null)
        ?? subs.SelectMany(FilesOf).SelectMany(Load).FirstOrDefault(e => e.Id == id);

    static Reply GamePgn(Req r)
    {
        string id = r.P.Need("gameId");
        var e = Find(id, "masters", "lichess", "chesscom") ?? throw new ServiceError("Partie introuvable : " + id);
        return new("onlineGamePGN", new JsonObject { ["pgn"] = e.Pgn });
    }

    static Reply GameByUrl(Req r)
    {
        string url = r.P.Need("url");
        var (platform, id, canonical) = ParseUrl(url)
            ?? throw new ServiceError("Adresse non reconnue : seules les parties lichess.org et chess.com s'ouvrent par URL.");
        var e = Find(id, platform) ?? throw new ServiceError($"Partie introuvable sur {Site(platform)} : {canonical}");
        var g = e.G;
        return new("gameByUrl", new JsonObject
        {
            ["pgn"] = e.Pgn, ["white"] = g.Tag("White") ?? "?", ["black"] = g.Tag("Black") ?? "?", ["result"] = g.Result,
            ["url"] = canonical, ["platform"] = platform,
        }.Put("ecoCode", g.Tag("ECO")).Put("ecoName", EcoName(g)).Put("date", e.Date is { } d ? Iso(d) : null));
    }

    static Reply LichessStudy(Req r)
    {
        string input = r.P.Need("input").Trim();
        string? id = StudyId.IsMatch(input) ? input
            : Uri.TryCreate(input.Contains("://") ? input : "https://" + input, UriKind.Absolute, out var u)
              && u.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries) is var seg
              && Array.IndexOf(seg, "study") is int i and >= 0 && i + 1 < seg.Length && StudyId.IsMatch(seg[i + 1]) ? seg[i + 1] : null;
        if (id == null) throw new ServiceError("URL ou ID invalide. Format : 8 caractères alphanumériques.");
        var games = Load(FileOf("lichess-study", id) ?? throw new ServiceError($"Étude introuvable ou privée : {id}"));
        string? Part(Game g, int k) => g.Tag("Event")?.Split(": ", 2) is { Length: 2 } p ? p[k] : null;
        var first = games.FirstOrDefault()?.G;
        var chapters = games.Select((e, n) => new JsonObject
        {
            ["title"] = e.G.Tag("ChapterName") ?? Part(e.G, 1) ?? e.G.Tag("Event") ?? $"Chapitre {n + 1}", ["pgn"] = e.Pgn,
        }.Put("color", e.G.Tag("Orientation")?.ToLowerInvariant() is "white" or "black" ? e.G.Tag("Orientation")!.ToLowerInvariant() : null));
        return new("lichessStudy", new JsonObject
        {
            ["studyName"] = first?.Tag("StudyName") ?? (first != null ? Part(first, 0) : null) ?? id,
            ["chapters"] = new JsonArray(chapters.ToArray()),
        });
    }

    /// <summary>
    /// The online databases of <c>explorer</c> ({fen, database: "masters"|"lichess"}): moves played from fen in
    /// masters/*.pgn or lichess/*.pgn, with White/draw/Black counts and up to 4 recent games per move.
    /// </summary>
    public static Reply Explorer(Req r)
    {
        string key = Position.FromFen(r.P.Need("fen")).Fen(false), db = r.P.Need("database");
        if (db is not ("masters" or "lichess")) throw new ServiceError("Base inconnue : " + db);
        var hits = new List<(Entry E, Move M, string San)>();
        foreach (var e in FilesOf(db).SelectMany(Load))
        {
            r.Ct.ThrowIfCancellationRequested();
            int at = e.Line.FindIndex(x => x.Key == key);
            if (at >= 0 && e.G.Result != "*") hits.Add((e, e.Line[at].M, e.Line[at].San));
        }
        var moves = hits.GroupBy(h => h.San).OrderByDescending(x => x.Count()).ToJson(x =>
        {
            var games = x.OrderByDescending(h => h.E.Date ?? DateTime.MinValue).Take(4).ToJson(h => new JsonObject
            {
                ["gameID"] = h.E.Id, ["players"] = Players(h.E.G), ["result"] = h.E.G.Result,
            }.Put("year", h.E.Date?.Year.ToString()).Put("speed", db == "lichess" ? TimeClass(h.E.G.Tag("TimeControl"), "lichess") : null));
            return new JsonObject
            {
                ["uci"] = x.First().M.Uci, ["san"] = x.Key, ["white"] = x.Count(h => h.E.G.Result == "1-0"),
                ["draws"] = x.Count(h => h.E.G.Result == "1/2-1/2"), ["black"] = x.Count(h => h.E.G.Result == "0-1"), ["games"] = games,
            };
        });
        return new("explorer", new JsonObject { ["state"] = "success", ["totalGames"] = hits.Count, ["moves"] = moves });
    }

    static string Players(Game g)
    {
        string Who(string c) => (g.Tag(c) ?? "?") + (g.Tag(c + "Elo") is { Length: > 0 } elo && elo != "?" ? $" ({elo})" : "");
        return Who("White") + " – " + Who("Black");
    }

    /// <summary>positionGames ({fen}): games of masters/, lichess/ and chesscom/ whose main line reaches fen, newest first.</summary>
    public static Reply PositionGames(Req r)
    {
        string key = Position.FromFen(r.P.Need("fen")).Fen(false);
        var games = new[] { "masters", "lichess", "chesscom" }.SelectMany(db => FilesOf(db).SelectMany(Load).Select(e => (Db: db, E: e)))
            .Where(x => { r.Ct.ThrowIfCancellationRequested(); return x.E.Final == key || x.E.Line.Any(l => l.Key == key); })
            .DistinctBy(x => x.Db + x.E.Id).OrderByDescending(x => x.E.Date ?? DateTime.MinValue).Take(200)
            .ToJson(x => new JsonObject
            {
                ["id"] = x.Db + ":" + x.E.Id, ["gameID"] = x.E.Id, ["db"] = x.Db, ["players"] = Players(x.E.G), ["result"] = x.E.G.Result,
                ["openable"] = true,
            }.Put("year", x.E.Date?.Year.ToString()).Put("speed", x.Db == "masters" ? null : TimeClass(x.E.G.Tag("TimeControl"), x.Db))
                .Put("url", x.E.Url));
        return new("positionGames", new JsonObject { ["state"] = games.Count > 0 ? "success" : "empty", ["games"] = games });
    }
}
