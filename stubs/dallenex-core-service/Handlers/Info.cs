// Stand-in for the maker's core service: ECO names (read at run time from Debian's scid-data)
// and move classification from scores.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CoreService;

public static class Info
{
    /// <summary>ECO classification files, first existing wins (Debian package scid-data).</summary>
    static readonly string[] EcoFiles = ["/usr/share/scid/data/scid.eco", "/usr/local/share/scid/data/scid.eco"];

    /// <summary>Code → (name, SAN moves) for every entry of the file, in file order.</summary>
    public static readonly Lazy<List<(string Code, string Name, string Moves)>> Eco = new(LoadEco);

    public static void Register()
    {
        Program.Add("ecoNames", EcoNames);
        Program.Add("classifyMove", ClassifyMove);
    }

    static List<(string, string, string)> LoadEco()
    {
        string? path = EcoFiles.FirstOrDefault(File.Exists);
        if (path == null) { Console.Error.WriteLine("fichier ECO introuvable (paquet scid-data)"); return []; }
        string text = Regex.Replace(File.ReadAllText(path), "#[^\n]*", "");
        return Regex.Matches(text, @"([A-E]\d\d)[a-z]?\d?\s+""([^""]*)""([^*]*)\*")
            .Select(m => (m.Groups[1].Value, m.Groups[2].Value, Regex.Replace(m.Groups[3].Value, @"\s+", " ").Trim())).ToList();
    }

    /// <summary>A code is named after its first entry that has moves (else its first entry).</summary>
    static Reply EcoNames(Req r)
    {
        var names = new JsonObject();
        var codes = r.P.Arr("codes").Select(e => (e.GetString() ?? "").ToUpperInvariant()).ToHashSet();
        foreach (var (code, name, moves) in Eco.Value.OrderBy(e => e.Moves == ""))
            if (codes.Contains(code) && !names.ContainsKey(code)) names[code] = name;
        return new("ecoNames", new JsonObject { ["names"] = names });
    }

    public static double? WinPercent(int? cp, int? mate) =>
        mate is int m ? (m > 0 ? 100 : 0) : cp is int c ? 50 + 50 * (2 / (1 + Math.Exp(-0.00368208 * c)) - 1) : null;

    /// <summary>Win% drop of the played move (mover's view) turned into a class key.</summary>
    static Reply ClassifyMove(Req r)
    {
        var p = r.P;
        return new("classified", new JsonObject().Put("classification",
            Classify(p.Int("beforeCp"), p.Int("beforeMate"), p.Int("afterCp"), p.Int("afterMate"), p.Bool("isTopEngineMove"))));
    }

    /// <summary>The class key of a move from its scores (mover's view), null without both; shared with analyze.</summary>
    public static string? Classify(int? beforeCp, int? beforeMate, int? afterCp, int? afterMate, bool isTopEngineMove)
    {
        if (isTopEngineMove) return "best";
        if (WinPercent(beforeCp, beforeMate) is not double b || WinPercent(afterCp, afterMate) is not double a) return null;
        double drop = b - a;
        return drop <= 2 ? "excellent" : drop <= 5 ? "good" : drop <= 10 ? "inaccuracy" : drop <= 20 ? "mistake" : "blunder";
    }
}
