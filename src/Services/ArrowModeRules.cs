namespace Dallenex.Windows.Services;

/// <summary>Règles pures du mode d'affichage des flèches
/// et du point d'ancrage — aucun état : tables de vérité exhaustives.</summary>
public static class ArrowModeRules
{
    /// <summary>Cycle Auto → Moteur → Étude → Aucune → Auto.</summary>
    public static ArrowMode Next(this ArrowMode mode) => mode switch
    {
        ArrowMode.Auto => ArrowMode.Engine,
        ArrowMode.Engine => ArrowMode.Study,
        ArrowMode.Study => ArrowMode.None,
        _ => ArrowMode.Auto,
    };

    /// <summary>Projette la couche authoritative (valeur brute émise par le JS,
    /// clés d'<see cref="GhostZoneKeys"/>) sur la zone vécue par le cercle.</summary>
    public static ArrowZone ZoneOf(string? ghostZone) => ghostZone switch
    {
        "tree" => ArrowZone.Tree,
        "engine" => ArrowZone.Engine,
        string z when GhostZoneKeys.IsCorpus(z) => ArrowZone.Corpus,
        _ => ArrowZone.Free,
    };

    /// <summary>Familles actives selon le mode et la zone ; avec une zone choisie
    /// (verrou posé) hors zone libre, les règles d'Auto s'appliquent.</summary>
    public static ArrowFamilies Resolve(ArrowMode mode, ArrowZone zone,
        bool hasTreeChoices, bool hasCorpusLines, bool zoneChosen = false)
    {
        // A chosen zone makes Study behave like Auto, except in the free zone. The recursive call
        // passes false, so it goes at most one level deep.
        if (zoneChosen && (mode is ArrowMode.Auto or ArrowMode.Study) && zone != ArrowZone.Free)
            return Resolve(ArrowMode.Auto, zone, hasTreeChoices, hasCorpusLines, false);
        // Engine mode always shows the engine and review arrows, whatever the zone or the tree and
        // corpus lines.
        return mode switch
        {
            ArrowMode.None => ArrowFamilies.Silent,
            ArrowMode.Engine => new(true, false, false, true),
            ArrowMode.Study => zone == ArrowZone.Corpus
                ? new(false, false, true, false)
                : new(false, true, false, false),
            _ => zone switch
            {
                ArrowZone.Engine => new(true, false, false, true),
                ArrowZone.Tree => new(!hasTreeChoices, true, false, true),
                ArrowZone.Corpus => new(!hasCorpusLines, false, true, true),
                _ => new(true, true, false, true),   // Auto libre = la Couche du jour
            },
        };
    }
}
