using Dallenex.Windows.Localization;

namespace Dallenex.Windows.Services;

/// <summary>
/// Ouverture d'une entrée « Parties en ligne récentes ».
/// On la rejoue EN LIGNE via l'URL conservée (arbre
/// d'analyse restauré complet) ; sans réseau, on explique
/// calmement au lieu d'afficher une erreur.
/// </summary>
public static class RecentOnlineGameOpener
{
    /// <summary>Issue d'une tentative d'ouverture.</summary>
    public enum Kind
    {
        /// <summary>PGN récupéré : à charger comme un import normal.</summary>
        Opened,
        /// <summary>
        /// Hors ligne : message explicite à afficher, rien d'autre.
        /// </summary>
        Offline,
        /// <summary>Réseau joignable mais la partie reste introuvable.</summary>
        Failed,
    }

    /// <param name="Kind">Résultat de l'ouverture.</param>
    /// <param name="Pgn">Le PGN récupéré (<see cref="Kind.Opened"/>).</param>
    /// <param name="Message">
    /// Message calme à montrer (offline / échec).
    /// </param>
    public readonly record struct Outcome(
        Kind Kind, string Pgn, string Message);

    /// <summary>
    /// Tente d'ouvrir une entrée : en ligne, appelle
    /// <paramref name="fetch"/> (téléchargement PGN via son URL) et,
    /// au succès, renvoie le PGN pour chargement normal ; hors
    /// ligne, renvoie le message explicite sans rien tenter
    /// d'autre ; en cas d'échec du téléchargement, le dit
    /// calmement.
    /// </summary>
    public static async Task<Outcome> OpenAsync(
        RecentOnlineGame entry,
        bool isOnline,
        Func<string, Task<string>> fetch)
    {
        // Offline is decided by the caller's flag alone, so fetch is never invoked and the recent
        // list is left untouched in that case.
        if (!isOnline)
        {
            // Pgn stays empty on every non-Opened outcome; callers must branch on Kind, not on
            // Pgn.
            return new Outcome(
                Kind.Offline,
                "",
                OfflineMessage(entry));
        }
        try
        {
            var pgn = await fetch(entry.Url).ConfigureAwait(false);
            // A blank or whitespace-only download counts as "game not found" and is not re-marked
            // as recent.
            if (string.IsNullOrWhiteSpace(pgn))
                return new Outcome(
                    Kind.Failed,
                    "",
                    Loc.T("Accueil.PgnIntrouvableAdresse"));
            // Re-marque comme récent (URL connue → entrée EN LIGNE).
            RecentGames.AddOnline(
                entry.Url, entry.White, entry.Black, entry.Platform);
            // Message is empty on success; only Offline and Failed carry text.
            return new Outcome(Kind.Opened, pgn, "");
        }
        catch (Exception ex)
        {
            // Any exception from fetch, including a network timeout, becomes Failed with the
            // exception text appended; nothing propagates to the caller.
            return new Outcome(
                Kind.Failed,
                "",
                Loc.T("Accueil.RecuperationImpossible") + ex.Message);
        }
    }

    /// <summary>
    /// Message hors ligne explicite d'une partie en ligne récente
    /// (libellé de plateforme inclus, ex. « Partie Chess.com
    /// récente », ou « … » générique sans plateforme).
    /// </summary>
    public static string OfflineMessage(RecentOnlineGame entry)
    {
        // An empty platform label falls back to the generic "online" wording, so the message
        // always names some source.
        var platform = entry.PlatformLabel.Length > 0
            ? entry.PlatformLabel
            : Loc.T("Accueil.EnLigne");
        return Loc.T("Accueil.PartieEnLigneHorsLigne", entry.DisplayTitle, platform);
    }
}
