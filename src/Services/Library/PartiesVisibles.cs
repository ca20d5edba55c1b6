namespace Dallenex.Windows.Services.Library;

/// <summary>
/// Clés d'analyse visibles dans la bibliothèque courante et rattachement
/// des parties en ligne aux comptes actifs.
/// </summary>
public static class PartiesVisibles
{
    /// <summary>
    /// Clé d'un compte : la plateforme, puis ':' et le pseudo sans espaces
    /// autour, en minuscules.
    /// </summary>
    public static string CleDeCompte(string plateforme, string pseudo) => plateforme + ":" + (pseudo ?? "").Trim().ToLowerInvariant();

    /// <summary>
    /// Les clés d'analyse des parties de la bibliothèque, plus celles des
    /// parties en ligne des comptes actifs.
    /// </summary>
    public static HashSet<string> Cles(
        IEnumerable<LibraryGameRecord>? bibliotheque,
        IEnumerable<string>? enLigneDesComptesActifs = null)
    {
        var ensemble = new HashSet<string>(StringComparer.Ordinal);

        if (bibliotheque is not null)
        {
            foreach (var jeu in bibliotheque)
            {
                var cle = jeu?.AnalysisCacheKey;
                // Games without a key are skipped; null entries in the sequence are tolerated.
                if (cle is { Length: > 0 }) ensemble.Add(cle);
            }
        }

        if (enLigneDesComptesActifs is not null)
        {
            foreach (var cle in enLigneDesComptesActifs)
            {
                if (!string.IsNullOrEmpty(cle)) ensemble.Add(cle);
            }
        }

        return ensemble;
    }

    /// <summary>
    /// La clé du compte actif de cette plateforme qui joue les blancs ou les noirs, ou null.
    /// </summary>
    public static string? CompteDe(
        string plateforme,
        string? blancs,
        string? noirs,
        IEnumerable<string>? comptesActifs)
    {
        if (comptesActifs is null || string.IsNullOrEmpty(plateforme)) return null;
        foreach (var compte in comptesActifs)
        {
            if (string.IsNullOrEmpty(compte)) continue;
            var deux = compte.IndexOf(':');
            // Skips keys with no colon, an empty platform, or an empty name.
            if (deux <= 0 || deux == compte.Length - 1) continue;   // clé altérée : on l'ignore
            if (!string.Equals(compte[..deux], plateforme, StringComparison.OrdinalIgnoreCase)) continue;

            var pseudo = compte[(deux + 1)..];
            // The first matching account wins, so the order of comptesActifs decides between two
            // active accounts in one game.
            if (Correspond(blancs, pseudo) || Correspond(noirs, pseudo)) return compte;
        }
        return null;
    }

    /// <summary>
    /// Only the player name is trimmed; the name from the key is compared as stored, ignoring case.
    /// </summary>
    private static bool Correspond(string? joueur, string pseudo) =>
        !string.IsNullOrWhiteSpace(joueur) && string.Equals(joueur.Trim(), pseudo, StringComparison.OrdinalIgnoreCase);
}
