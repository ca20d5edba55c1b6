// Stand-in for the maker's core service: .dallenex packs (packOpen, packPlan, packItems, packBuild).
// The pack file is the JSON packBuild returns: {format:"dallenex-pack", formatVersion, packID, version, name, author,
// authorURL?, description?, coverEmoji, language, appVersion, createdAt, tagColors?, items:[{itemID, kind, title, pgn,
// folderPath?, tags:[name], studyColor?, sortIndex?, history:[{version, hash}]}]}. Verdicts compare each item with
// <root>/Studies, <root>/Exercices (files named after the title) and <root>/Library/games.json (the app's dedupe key);
// the history of content hashes tells an older copy of the pack ("update") from a local edit ("locallyModified").
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CoreService.Chess;

namespace CoreService;

public static class PacksRequests
{
    const string Format = "dallenex-pack";
    static readonly string[] Kinds = ["study", "exercise", "game"];
    static readonly string[] Verdicts = ["new", "update", "identical", "locallyModified"];
    static readonly string[] Identity = ["packID", "version", "name", "author", "authorURL", "description", "coverEmoji", "createdAt"];

    public static void Register()
    {
        Program.Add("packOpen", Open);
        Program.Add("packPlan", Plan);
        Program.Add("packItems", Items);
        Program.Add("packBuild", Build);
    }

    static JsonElement Args(Req r) => r.P.ValueKind == JsonValueKind.Object && r.P.TryGetProperty("pack", out var p)
        && p.ValueKind == JsonValueKind.Object ? p : throw new ServiceError("paramètre manquant : pack");

    static string? S(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    static int I(JsonNode? n) => n is JsonValue v && v.TryGetValue<int>(out var i) ? i : 0;

    static JsonObject Read(string path)
    {
        if (!File.Exists(path)) throw new ServiceError("Paquet introuvable : " + path);
        JsonNode? n = null;
        try { n = JsonNode.Parse(File.ReadAllText(path)); } catch (JsonException) { }
        return n is JsonObject o && S(o["format"]) == Format && o["items"] is JsonArray ? o
            : throw new ServiceError("Ce fichier n'est pas un paquet Dallenex lisible : " + Path.GetFileName(path));
    }

    static JsonObject Ident(JsonObject pack)
    {
        var o = new JsonObject();
        foreach (var k in Identity) o.Put(k, pack[k]?.DeepClone());
        return o;
    }

    /// <summary>PGN text in the form both sides compare: every game rewritten by the PGN writer.</summary>
    static string Canon(string text)
    {
        try { if (Pgn.ReadAll(text) is { Count: > 0 } gs) return string.Concat(gs.Select(Pgn.Write)); } catch (FormatException) { }
        return text.Replace("\r\n", "\n").Trim();
    }

    static string Hex(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))[..16]).ToLowerInvariant();
    static string Hash(string pgn) => Hex(Canon(pgn));

    /// <summary>The app's dedupe key of a library game (LibraryGameRecord.DedupKeyFor): its URL, else a hash of the PGN.</summary>
    static string GameKey(string? url, string pgn) =>
        !string.IsNullOrEmpty(url) ? url : "pgn:" + Hex(pgn.Replace("\r\n", "\n").Replace('\r', '\n').Trim());

    static string Sanitize(string name)
    {
        var s = string.Concat(name.Select(c => c < 32 || "<>:\"/\\|?*".Contains(c) ? '_' : c)).Trim().TrimEnd('.');
        if (s.Length > 100) s = s[..100].TrimEnd();
        return s.Length == 0 ? "Sans titre" : s;
    }

    sealed record Item(JsonObject O, string Id, string Kind, string Title, string Pgn, List<Game> Games);

    /// <summary>Items whose kind and PGN are usable; the others are named in <paramref name="unreadable"/>.</summary>
    static List<Item> Readable(JsonObject pack, List<string> unreadable)
    {
        var list = new List<Item>();
        foreach (var o in pack["items"]!.AsArray().OfType<JsonObject>())
        {
            string kind = S(o["kind"]) ?? "", title = S(o["title"]) ?? "", pgn = S(o["pgn"]) ?? "";
            List<Game> games = [];
            try { games = Pgn.ReadAll(pgn); } catch (FormatException) { }
            if (Kinds.Contains(kind) && games.Count > 0) list.Add(new(o, S(o["itemID"]) ?? "", kind, title, pgn, games));
            else unreadable.Add(title.Length > 0 ? title : S(o["itemID"]) ?? "?");
        }
        return list;
    }

    /// <summary>The library under root, read lazily once per request.</summary>
    sealed class Library(string root)
    {
        readonly Dictionary<string, string> _hashes = new();
        HashSet<string>? _games;

        public string Hash(string path) => _hashes.TryGetValue(path, out var h) ? h : _hashes[path] = PacksRequests.Hash(File.ReadAllText(path));

        public IEnumerable<string> Files(string kind) =>
            Path.Combine(root, kind == "exercise" ? "Exercices" : "Studies") is var d && Directory.Exists(d) ? Directory.EnumerateFiles(d, "*.pgn") : [];

        public HashSet<string> Games => _games ??= LoadGames();

        HashSet<string> LoadGames()
        {
            string f = Path.Combine(root, "Library", "games.json");
            JsonNode? n = null;
            try { if (File.Exists(f)) n = JsonNode.Parse(File.ReadAllText(f)); } catch (JsonException) { }
            return (n as JsonArray ?? []).OfType<JsonObject>().Select(g => GameKey(S(g["url"]), S(g["pgn"]) ?? "")).ToHashSet();
        }
    }

    static string? EventOf(string path) => File.ReadLines(path).Take(40)
        .Select(l => Regex.Match(l, @"^\s*\[Event\s+""(.*)""\s*\]")).FirstOrDefault(m => m.Success)?.Groups[1].Value;

    /// <summary>Verdict of an item against the library, the local file it concerns and the pack version found there.</summary>
    static (string Verdict, string? Local, int? Version) Judge(Item it, Library lib, int version)
    {
        if (it.Kind == "game")
        {
            var g = it.Games[0];
            string? url = g.Tag("Link") ?? (g.Tag("Site") is { } s && s.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? s : null);
            return lib.Games.Contains(GameKey(url, it.Pgn)) ? ("identical", null, null) : ("new", null, null);
        }
        string stem = Sanitize(it.Title), hash = Hash(it.Pgn);
        var again = new Regex("^" + Regex.Escape(stem) + @" \(\d+\)$", RegexOptions.IgnoreCase);
        var cands = lib.Files(it.Kind).Select(f => (f, n: Path.GetFileNameWithoutExtension(f)))
            .Where(x => x.n.Equals(stem, StringComparison.OrdinalIgnoreCase) || again.IsMatch(x.n) || EventOf(x.f) == it.Title)
            .OrderBy(x => !x.n.Equals(stem, StringComparison.OrdinalIgnoreCase)).Select(x => x.f).ToList();
        if (cands.FirstOrDefault(f => lib.Hash(f) == hash) is { } same) return ("identical", same, version);
        var history = (it.O["history"] as JsonArray ?? []).OfType<JsonObject>().Select(h => (V: I(h["version"]), H: S(h["hash"])))
            .Where(h => h.V < version).OrderByDescending(h => h.V).ToList();
        foreach (var f in cands)
            if (history.FirstOrDefault(h => h.H == lib.Hash(f)) is { H: not null } old) return ("update", f, old.V);
        return cands.Count > 0 ? ("locallyModified", cands[0], null) : ("new", null, null);
    }

    static JsonObject Counts(IEnumerable<string> verdicts)
    {
        var o = new JsonObject();
        foreach (var v in Verdicts) o[v] = verdicts.Count(x => x == v);
        return o;
    }

    static Reply Open(Req r)
    {
        var pack = Read(Args(r).Need("path"));
        var items = Readable(pack, []);
        var body = Ident(pack);
        body["counts"] = new JsonObject { ["study"] = 0, ["exercise"] = 0, ["game"] = 0 };
        foreach (var k in Kinds) body["counts"]![k] = items.Count(i => i.Kind == k);
        return new("pack", body);
    }

    static Reply Plan(Req r)
    {
        var p = Args(r);
        var pack = Read(p.Need("path"));
        var unreadable = new List<string>();
        var items = Readable(pack, unreadable);
        var lib = new Library(p.Need("root"));
        int version = I(pack["version"]);
        var judged = items.Select(it => (It: it, V: Judge(it, lib, version))).ToList();
        var body = Ident(pack).Put("installedPackVersion", judged.Max(j => j.V.Version));
        body["counts"] = Counts(judged.Select(j => j.V.Verdict));
        var byKind = new JsonObject();
        foreach (var k in Kinds)
            if (judged.Any(j => j.It.Kind == k)) byKind[k] = Counts(judged.Where(j => j.It.Kind == k).Select(j => j.V.Verdict));
        body["countsByKind"] = byKind;
        body["entries"] = judged.ToJson(j => new JsonObject
        {
            ["itemID"] = j.It.Id, ["kind"] = j.It.Kind, ["title"] = j.It.Title, ["displayTitle"] = Display(j.It), ["verdict"] = j.V.Verdict,
        }.Put("localPath", j.V.Local));
        if (unreadable.Count > 0) body["unreadable"] = unreadable.ToJson(u => u);
        return new("packPlan", body);
    }

    static string Display(Item it) => it.Kind == "game"
        ? it.Title + (it.Games[0].Tag("Date") is { Length: >= 4 } d && char.IsDigit(d[0]) ? " · " + d[..4] : "")
        : it.Title + (it.Games.Count > 1 ? $" · {it.Games.Count} chapitres" : "");

    static Reply Items(Req r)
    {
        var p = Args(r);
        var pack = Read(p.Need("path"));
        var lib = new Library(p.Need("root"));
        var wanted = p.Arr("itemIDs").Select(e => e.GetString()).ToHashSet();
        string resolution = p.Str("resolution") ?? "keepMine";
        int version = I(pack["version"]);
        var colors = pack["tagColors"] as JsonObject;
        var list = new JsonArray();
        foreach (var it in Readable(pack, []).Where(i => wanted.Count == 0 || wanted.Contains(i.Id)))
        {
            var (verdict, local, _) = Judge(it, lib, version);
            string action = verdict switch
            {
                "new" => "install", "update" => "update", "identical" => "skip",
                _ => resolution switch { "takeTheirs" => "update", "keepBoth" => "install", _ => "skip" },
            };
            if (action == "install") local = null;
            var tags = (it.O["tags"] as JsonArray ?? []).Select(S).OfType<string>()
                .ToJson(t => new JsonObject { ["name"] = t }.Put("colorID", S(colors?[t])));
            list.Add(new JsonObject
            {
                ["itemID"] = it.Id, ["kind"] = it.Kind, ["title"] = it.Title, ["action"] = action, ["pgn"] = it.Pgn,
                ["suggestedFilename"] = Sanitize(it.Title) + ".pgn", ["tags"] = tags, ["target"] = it.Kind,
            }.Put("folderPath", S(it.O["folderPath"])).Put("localPath", local).Put("studyColor", S(it.O["studyColor"])));
        }
        return new("packItems", new JsonObject { ["items"] = list });
    }

    static Reply Build(Req r)
    {
        var p = Args(r);
        var drafts = p.Arr("drafts").ToList();
        if (drafts.Count == 0) throw new ServiceError("Rien à mettre dans un paquet");
        var prev = p.Str("previousPath") is { Length: > 0 } pp ? Read(pp) : null;
        int version = prev != null ? I(prev["version"]) + 1 : 1;
        var old = prev?["items"]!.AsArray().OfType<JsonObject>().ToList() ?? [];
        var items = new JsonArray();
        var counts = new JsonObject { ["study"] = 0, ["exercise"] = 0, ["game"] = 0 };
        foreach (var d in drafts)
        {
            string kind = d.Need("kind"), title = d.Str("title") is { Length: > 0 } t ? t : "Sans titre";
            if (!Kinds.Contains(kind)) throw new ServiceError("Nature d'élément inconnue : " + kind);
            string pgn = d.Need("pgn").Replace("\r\n", "\n").Trim() + "\n";
            List<Game> games;
            try { games = Pgn.ReadAll(pgn); } catch (FormatException ex) { throw new ServiceError($"PGN illisible ({title}) : {ex.Message}"); }
            if (games.Count == 0) throw new ServiceError($"PGN vide : {title}");
            string? color = d.Str("studyColor") is "white" or "black" && kind != "game" ? d.Str("studyColor") : null;
            if (color != null && games[0].Tag("StudyColor") == null) pgn = $"[StudyColor \"{(color == "white" ? "White" : "Black")}\"]\n" + pgn;
            var before = old.FirstOrDefault(o => S(o["kind"]) == kind && S(o["title"]) == title);
            if (before != null) old.Remove(before);
            var history = new JsonArray((before?["history"] as JsonArray ?? []).OfType<JsonObject>()
                .Where(h => I(h["version"]) < version).Select(h => h.DeepClone()).ToArray());
            history.Add(new JsonObject { ["version"] = version, ["hash"] = Hash(pgn) });
            items.Add(new JsonObject
            {
                ["itemID"] = S(before?["itemID"]) ?? Guid.NewGuid().ToString("N"), ["kind"] = kind, ["title"] = title, ["pgn"] = pgn,
                ["tags"] = d.Arr("tags").Select(e => e.GetString()).OfType<string>().ToJson(x => x),
            }.Put("folderPath", d.Str("folderPath") is { Length: > 0 } f ? f : null).Put("studyColor", color)
                .Put("sortIndex", d.Int("sortIndex")).Put("history", history));
            counts[kind] = I(counts[kind]) + 1;
        }
        string packId = S(prev?["packID"]) ?? Guid.NewGuid().ToString();
        var pack = new JsonObject
        {
            ["format"] = Format, ["formatVersion"] = 1, ["packID"] = packId, ["version"] = version,
            ["name"] = p.Str("name") ?? "", ["author"] = p.Str("author") ?? "",
        }.Put("authorURL", p.Str("authorURL")).Put("description", p.Str("description"))
            .Put("coverEmoji", p.Str("coverEmoji") ?? "").Put("language", p.Str("language")).Put("appVersion", p.Str("appVersion"))
            .Put("createdAt", DateTimeOffset.UtcNow.ToString("o"))
            .Put("tagColors", p.ValueKind == JsonValueKind.Object && p.TryGetProperty("tagColors", out var tc) && tc.ValueKind == JsonValueKind.Object
                ? JsonNode.Parse(tc.GetRawText()) : null);
        pack["items"] = items;
        string json = pack.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        return new("packBuild", new JsonObject { ["json"] = json, ["packID"] = packId, ["version"] = version, ["counts"] = counts });
    }
}
