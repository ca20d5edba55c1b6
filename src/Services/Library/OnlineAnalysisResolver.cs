namespace Dallenex.Windows.Services.Library;

/// <summary>
/// Résout la clé d'analyse des parties en ligne, dans cet ordre :
/// <list type="number">
/// <item>déjà présente sur la fiche : rien à faire ;</item>
/// <item>la bibliothèque locale a une clé pour le même dedup : elle est reprise ;</item>
/// <item>une clé mémorisée existe : elle est réutilisée ;</item>
/// <item>sinon, rejouer les coups et en déduire la clé.</item>
/// </list>
/// Les clés trouvées sont mémorisées pour les sessions suivantes.
/// </summary>
public static class OnlineAnalysisResolver
{
    public readonly record struct Outcome(int Resolved, int Parsed);

    /// <summary>Rejoue une partie en ligne et rend le hex de départ et ceux d'après chaque coup.</summary>
    public delegate Task<(string HexRacine, IReadOnlyList<string> HexPostCoup)?> ParseGame(
        string pgn, CancellationToken cancel);

    /// <param name="localKeyByDedup">Clés des parties déjà analysées chez l'utilisateur,
    /// indexées comme <see cref="LibraryGameRecord.DedupeKey"/>.</param>
    /// <param name="memo">Clés résolues aux sessions passées.</param>
    /// <param name="parse">Rejoue une partie en ligne.</param>
    /// <param name="compteDe">Le compte auquel rattacher la partie, ou <c>null</c>.</param>
    public static async Task<Outcome> ResolveAsync(
        IReadOnlyList<LibraryGameRecord> records,
        IReadOnlyDictionary<string, string> localKeyByDedup,
        OnlineAnalysisKeyStore memo,
        ParseGame parse,
        Func<LibraryGameRecord, string?>? compteDe = null,
        CancellationToken cancel = default)
    {
        var resolved = 0;
        var parsed = 0;
        var fresh = new List<(string dedup, string key, string? compte)>();

        foreach (var record in records)
        {
            if (cancel.IsCancellationRequested) break;
            // Games that already carry a key are not counted and are not added to the store.
            if (!string.IsNullOrEmpty(record.AnalysisCacheKey)) continue;
            var dedup = record.DedupeKey;
            var compte = compteDe?.Invoke(record);

            // A local key takes priority over the stored one and, when they differ, overwrites it.
            if (localKeyByDedup.TryGetValue(dedup, out var localKey) && !string.IsNullOrEmpty(localKey))
            {
                record.AnalysisCacheKey = localKey;
                fresh.Add((dedup, localKey, compte));
                resolved++;
                continue;
            }

            var remembered = memo.Key(dedup);
            if (!string.IsNullOrEmpty(remembered))
            {
                record.AnalysisCacheKey = remembered;
                fresh.Add((dedup, remembered, compte));  // le compte est rattrapé au passage
                resolved++;
                continue;
            }

            if (string.IsNullOrWhiteSpace(record.Pgn)) continue;
            // Parsing runs one game at a time; cancellation between games leaves the later ones
            // unresolved but still stores what was found.
            var outcome = await parse(record.Pgn, cancel).ConfigureAwait(false);
            parsed++;
            // A failed replay, or one with no moves, is counted in Parsed but not in Resolved.
            if (outcome is not { HexPostCoup.Count: > 0 } p) continue;

            var key = AnalysisResultsCache.ComputeKey(p.HexRacine, p.HexPostCoup);
            record.AnalysisCacheKey = key;
            fresh.Add((dedup, key, compte));
            resolved++;
        }

        // Everything found is stored in one write at the end; store errors are swallowed inside
        // SetBulk.
        memo.SetBulk(fresh);
        return new Outcome(resolved, parsed);
    }
}
