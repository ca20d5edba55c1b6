/*
 * Builds the unified game list from local records and the cached games of active online accounts,
 * merged by dedupe key. Compose fills one dictionary keyed by that key: locals first, then online
 * games not yet present. Each added online game gets a Guid derived from its key and is reported
 * as ephemeral. CachedOnlineCount counts the same accounts' cached games without deduplication.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Dallenex.Windows.Services.Library;

namespace Dallenex.Windows.Services;

/// <summary>
/// Logique pure : composition de la vue unifiée (base locale + parties des comptes actifs),
/// dédoublonnée. Première occurrence gardée.
/// </summary>
public static class UnifiedComposition
{
    public readonly record struct Composition(
        List<LibraryGameRecord> Games,
        IReadOnlySet<Guid> EphemeralIds);

    /// <summary>Clé de compte, déléguée à PartiesVisibles.CleDeCompte.</summary>
    public static string AccountKey(string platform, string username)
        => Library.PartiesVisibles.CleDeCompte(platform, username);

    public static Composition Compose(
        bool includeLocal,
        IReadOnlyList<LibraryGameRecord> locals,
        bool includeOnline,
        IReadOnlyCollection<string> activeAccountKeys,
        IReadOnlyDictionary<string, List<OnlineGameDto>> onlineByAccount)
    {
        var ephemeral = new HashSet<Guid>();
        var seen      = new Dictionary<string, LibraryGameRecord>(StringComparer.Ordinal);

        if (includeLocal)
        {
            // Base locale en premier : elle gagne les collisions d'ordre.
            foreach (var r in locals) seen[r.DedupeKey] = r;
        }

        // When online is excluded, an empty set makes the loop below skip every account. Account
        // keys compare case-insensitively, while dedupe keys stay ordinal.
        var activeSet = includeOnline
            ? new HashSet<string>(activeAccountKeys, StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (key, games) in onlineByAccount)
        {
            if (!activeSet.Contains(key)) continue;
            foreach (var g in games)
            {
                var k = LibraryGameRecord.DedupKeyFor(g.Url, g.Pgn);
                // Example: a local game with key A, plus an active account holding A and B, yields
                // local A and online B. Only B's Id enters the ephemeral set.
                if (seen.ContainsKey(k)) continue;
                var rec = LibraryService.RecordFromOnline(g);
                // Because it is derived from the key, the Id is the same each time the view is
                // recomposed.
                rec.Id = StableId(k);
                ephemeral.Add(rec.Id);
                seen[k] = rec;
            }
        }

        return new Composition(seen.Values.ToList(), ephemeral);
    }

    public static int CachedOnlineCount(
        bool includeOnline,
        IReadOnlyCollection<string> activeAccountKeys,
        IReadOnlyDictionary<string, List<OnlineGameDto>> onlineByAccount)
    {
        if (!includeOnline) return 0;
        var active = new HashSet<string>(activeAccountKeys, StringComparer.OrdinalIgnoreCase);
        // Duplicates count too: in the example above this returns 2, although Compose added one
        // online game.
        return onlineByAccount.Where(kv => active.Contains(kv.Key)).Sum(kv => kv.Value.Count);
    }

    /// <summary>
    /// Identifiant déterministe d'une partie « en ligne éphémère », dérivé de sa
    /// <see cref="LibraryGameRecord.DedupeKey"/>.
    /// </summary>
    public static Guid StableId(string dedupKey)
        => UnifiedIdentity.ForDedupKey(dedupKey);
}
