using System;
using System.Collections.Generic;
using System.Linq;

namespace Dallenex.Windows.Services;

/// <summary>Les verdicts d'analyse suivent leur coup d'un arbre relu à l'autre par sa route SAN.</summary>
public static class AnalysisLedger
{
    public static string PathKey(IEnumerable<string> sans) => string.Join(" ", sans);

    public static Dictionary<int, AnalyzedMove> Rebind(Dictionary<string, AnalyzedMove> byPath,
        IEnumerable<KeyValuePair<int, string>> pathByNode)
    {
        var result = new Dictionary<int, AnalyzedMove>();
        foreach (var (id, path) in pathByNode)
            if (byPath.TryGetValue(path, out var a)) result[id] = a with { NodeId = id };
        return result;
    }
}

/// <summary>Orientation de l'échiquier : les Noirs en bas quand le joueur les tient.</summary>
public static class BoardOrientationRule
{
    public static bool ShouldFlip(string white, string black, string? pov, HashSet<string> mine)
    {
        if (pov is { Length: > 0 }) return pov == "black";
        static string N(string? s) => (s ?? "").Trim().ToLowerInvariant();
        return mine.Contains(N(black)) && !mine.Contains(N(white));
    }
}

/// <summary>Les sources fantômes retenues dans les réglages, en clés de zone.</summary>
public static class GhostSourceMemory
{
    public static string Encode(IEnumerable<string> keys) => string.Join("\n", keys.Where(k => k.Length > 0));

    public static string RestoredPrimary(string? stored) => string.IsNullOrWhiteSpace(stored) ? "engine" : stored.Trim();

    public static IReadOnlyList<string> RestoredExtras(string? stored)
        => (stored ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct().ToList();
}

/// <summary>Un coup donné par ses cases retrouve sa suite connue, si elle est unique.</summary>
public static class KnownMoveReplay
{
    /// <summary>Index de l'unique ligne allant de <paramref name="from"/> à <paramref name="to"/> ; -1 sinon.</summary>
    public static int UniqueIndex((string From, string To, string San)[] lines, string from, string to)
    {
        int found = -1;
        for (int i = 0; i < lines.Length; i++)
        {
            if (lines[i].From != from || lines[i].To != to) continue;
            if (found >= 0) return -1;
            found = i;
        }
        return found;
    }
}
