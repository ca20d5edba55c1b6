namespace Dallenex.Windows.Services.Library;

/// <summary>Axe modifiable par utilisateur (chips bandeau, poser/effacer, libellé registre).</summary>
public enum CritereKind
{
    Ouvertures,
    Joueur,
    Adversaire,
    Resultats,
    Cadences,
    Periode,
    Tags,
    Analysees,
    Recherche,
}

/// <summary>
/// Facettes lisibles d'une recherche vivante (bandeau chips, page Critères) avec comportement testable.
/// Vocabulaire clair : on parle d'ouvertures jouées, pas de codes bruts.
/// </summary>
public static class CriteresDeVue
{
    /// <summary>Ordre d'affichage stable des chips (ouvertures d'abord : premier usage naturel).</summary>
    public static readonly IReadOnlyList<CritereKind> Tous = Enum.GetValues<CritereKind>();

    /// <summary>Vrai si le critère restreint réellement la recherche (éligible au bandeau / retrait).</summary>
    public static bool EstActif(ICriteresLisibles c, CritereKind kind) => kind switch
    {
        CritereKind.Ouvertures => c.NombreOuvertures > 0,
        CritereKind.Joueur => !string.IsNullOrWhiteSpace(c.Joueur),
        CritereKind.Adversaire => !string.IsNullOrWhiteSpace(c.Adversaire),
        CritereKind.Resultats => c.NombreResultats > 0,
        CritereKind.Cadences => c.NombreCadences > 0,
        CritereKind.Periode => c.APeriode,
        CritereKind.Tags => c.NombreTags > 0,
        CritereKind.Analysees => c.AnalyseesSeulement,
        CritereKind.Recherche => !string.IsNullOrWhiteSpace(c.Recherche),
        _ => false,
    };

    /// <summary>Facettes actives, dans l'ordre d'affichage stable (<see cref="Tous"/>).</summary>
    public static List<CritereKind> Actifs(ICriteresLisibles c) =>
        Tous.Where(k => EstActif(c, k)).ToList();

    /// <summary>Facettes disponibles à ajouter : tout ce que vous ne avez pas encore posé.</summary>
    public static List<CritereKind> Disponibles(IEnumerable<CritereKind> deja)
    {
        // Duplicates in the already-placed axes collapse into the set; unknown values are ignored,
        // and the result keeps the stable order of Tous.
        var poses = deja.ToHashSet();
        return Tous.Where(k => !poses.Contains(k)).ToList();
    }

    /// <summary>
    /// Efface un critère (retour à l'état « non filtré »). Sécurité gratuite : la recherche se relance alors sans ce critère.
    /// </summary>
    public static void Effacer(SmartFolderCriteriaRecord c, CritereKind kind)
    {
        // Each case must undo exactly what EstActif tests, so that after clearing, the axis reads
        // as inactive and leaves the banner. A kind with no case is left untouched.
        switch (kind)
        {
            case CritereKind.Ouvertures: c.EcoCodes.Clear(); break;
            // The player colour is cleared together with the name because it only makes sense
            // alongside a player.
            case CritereKind.Joueur: c.PlayerName = null; c.PlayerColor = null; break;
            case CritereKind.Adversaire: c.OpponentContains = null; break;
            case CritereKind.Resultats: c.Results.Clear(); break;
            case CritereKind.Cadences: c.TimeClasses.Clear(); break;
            // Both bounds are cleared at once, since the period stays active if either one is
            // left.
            case CritereKind.Periode: c.DateFrom = null; c.DateTo = null; break;
            case CritereKind.Tags: c.RequiredTagIds.Clear(); break;
            // Turning the flag off is the neutral state here, unlike the other axes, which go back
            // to null or empty.
            case CritereKind.Analysees: c.AnalyzedOnly = false; break;
            case CritereKind.Recherche: c.SearchText = null; break;
        }
    }

    /// <summary>Clé de registre du libellé statique (la forme détaillée est composée dans les vues).</summary>
    public static string CleDeLibelle(CritereKind kind) => $"Critere.{kind}";
}
