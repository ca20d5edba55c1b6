namespace Dallenex.Windows.Services.Library;

/// <summary>
/// Moteur pur de filtrage de la bibliothèque par place :
/// <list type="bullet">
/// <item>Tout · En ligne · Bibliothèque — chaque partie ;</item>
/// <item>Non rangé — sans dossier ET sans être éphémère ;</item>
/// <item>dossier · marque · position · vue enregistrée — leurs parties.</item>
/// </list>
/// </summary>
public static class PlaceFilter
{
    /// <param name="games">Le jeu à partir duquel on filtre (chargé).</param>
    /// <param name="place">La place active.</param>
    /// <param name="ephemeralIds">Ids ouverts par fichier (<b>Fichier → Ouvrir</b>) —
    /// exclus de <see cref="BrowserPlaceKind.Unfiled"/>.</param>
    /// <param name="myUsernames">Comptes actifs, pour les règles d'une vue enregistrée.</param>
    /// <param name="positionGameIds">Ids des parties qui passent par la position consultée.</param>
    public static List<LibraryGameRecord> Apply(
        IEnumerable<LibraryGameRecord> games,
        BrowserPlace place,
        IReadOnlySet<System.Guid>? ephemeralIds = null,
        SmartFolderStore? smartFolders = null,
        Func<LibraryGameRecord, bool>? isAnalyzed = null,
        IReadOnlySet<string>? myUsernames = null,
        IReadOnlySet<System.Guid>? positionGameIds = null)
    {
        // A List is used as is and returned directly for the unfiltered places, so the caller gets
        // the same instance back.
        var list = games as List<LibraryGameRecord> ?? games.ToList();
        return place.Kind switch
        {
            // La position consultée. Sans position : vide,
            // pas toute la bibliothèque.
            BrowserPlaceKind.Position => positionGameIds is null
                ? []
                : [.. list.Where(r => positionGameIds.Contains(r.Id))],

            // « Tout », « En ligne » et « Bibliothèque » = chaque partie, rangée ou non.
            BrowserPlaceKind.All or BrowserPlaceKind.Online or BrowserPlaceKind.Library => list,

            // Les parties inscrites dans aucun dossier — mais pas les onglets éphémères.
            BrowserPlaceKind.Unfiled => [.. list.Where(r => !r.FolderId.HasValue && !(ephemeralIds?.Contains(r.Id) ?? false))],

            BrowserPlaceKind.Folder => [.. list.Where(r => r.FolderId == place.Id)],
            BrowserPlaceKind.Tag => [.. list.Where(r => r.TagIds is { } ids && ids.Contains(place.Id))],

            BrowserPlaceKind.SavedView => smartFolders?.Get(place.Id) is { } vue
                ? SmartFolderStore.Apply(list, vue.Criteria,
                    isAnalyzed is null ? new HashSet<System.Guid>() : list.Where(isAnalyzed).Select(r => r.Id).ToHashSet(),
                    myUsernames)
                : list,

            _ => list,
        };
    }
}
