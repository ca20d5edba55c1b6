namespace Dallenex.Windows.Services;

/// <summary>
/// Les identifiants de ligne de l'explorateur et les décisions d'affichage, sans rien de graphique.
/// </summary>
/// <remarks>
/// Une position locale est <c>{partie}#{demi coup}</c>, une étude est son seul identifiant. Une
/// position en ligne est reconnue à son préfixe (<c>masters:</c>, <c>lichess:</c>) suivi d'un seul
/// identifiant.
/// </remarks>
public static class ExplorerPresentation
{
    /// <summary>Quoi dire quand la base locale n'a rien à proposer.</summary>
    /// <param name="indexBuilding">Les parties sont en train d'en rejoindre l'index.</param>
    public static ExplorerVerdict ForLibrary(int gamesInLibrary, int movesFound, bool indexBuilding = false)
    {
        // Un index en construction l'emporte sur un résultat vide.
        if (indexBuilding && movesFound <= 0)
        {
            // This verdict is checked before the game count, so it also shows for an empty library
            // that is being indexed.
            return ExplorerVerdict.LibraryIndexBuilding;
        }
        if (gamesInLibrary <= 0)
        {
            return ExplorerVerdict.LibraryNoGames;
        }
        // Any positive move count means data, whatever the game count.
        return movesFound <= 0 ? ExplorerVerdict.LibraryNoMatch : ExplorerVerdict.Data;
    }

    /// <summary>Quoi dire quand les études ne fournissent rien.</summary>
    public static ExplorerVerdict ForStudies(int studiesInScope, bool scopeLoaded, int movesFound)
    {
        if (studiesInScope <= 0)
        {
            // With no study in scope, the loading state is never reported.
            return ExplorerVerdict.StudiesNoStudies;
        }
        // Le résultat est vide tant que les études ne sont pas lues, pas parce qu'aucune ne
        // correspond.
        if (!scopeLoaded)
        {
            // Reported even when moves were found, until the scope is loaded.
            return ExplorerVerdict.Loading;
        }
        return movesFound <= 0 ? ExplorerVerdict.StudiesNoMatch : ExplorerVerdict.Data;
    }

    /// <summary>
    /// Quoi dire quand Lichess n'a rien à proposer. <paramref name="wireState"/> : <c>""</c> ou
    /// absent attend encore, <c>"needsToken"</c> demande un jeton, <c>"failed"</c> est une erreur,
    /// <c>"success"</c> sans coup est une position sans suite connue.
    /// </summary>
    public static ExplorerVerdict ForLichess(string? wireState, int movesFound)
    {
        switch (wireState)
        {
            case null:
            case "":
                // Null and empty both mean no reply has come yet.
                return ExplorerVerdict.Loading;
            case "needsToken":
                return ExplorerVerdict.LichessNeedsToken;
            case "failed":
                return ExplorerVerdict.LichessFailed;
            // Success with zero or negative moves falls through to not found.
            case "success" when movesFound > 0:
                return ExplorerVerdict.Data;
            // Any unrecognised state is also shown as not found.
            default:
                return ExplorerVerdict.LichessNotFound;
        }
    }

    /// <summary>Une cible, d'après ce que contient <paramref name="id"/>.</summary>
    public static ExplorerCible LireCible(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return ExplorerCible.Aucune;
        }

        // Checked first, so an identifier with exactly one colon and a known prefix is read as an
        // online position before any other form.
        string[] banc = id.Split(':');
        if (banc.Length == 2 && banc[0] is "masters" or "lichess" && banc[1].Length > 0)
        {
            // The prefix is kept as the database name, for example "masters:abc" gives BaseLichess
            // "masters" and IdEnLigne "abc".
            return new(ExplorerCibleKind.PartieEnLigne,
                BaseLichess: banc[0], IdEnLigne: banc[1]);
        }

        // Requires exactly one "#", a Guid before it and an integer ply after it. For example,
        // "{guid}#12" gives ply 12.
        string[] locale = id.Split('#');
        if (locale.Length == 2
            && Guid.TryParse(locale[0], out Guid partie)
            && int.TryParse(locale[1], out int demi))
        {
            return new(ExplorerCibleKind.PartieLocale, partie, demi);
        }

        // Any other valid Guid is read as a study, and anything else gives no target.
        return Guid.TryParse(id, out Guid etude)
            ? new(ExplorerCibleKind.Etude, etude)
            : ExplorerCible.Aucune;
    }

    /// <summary>Part en pourcentage du total ; 0 si le total n'est pas positif.</summary>
    public static double Percent(int part, int total) => total > 0 ? 100.0 * part / total : 0;
}
