namespace Dallenex.Windows.Services;

/// <summary>Familles dont les flèches sont actives — le détail de ce que joue
/// <see cref="ArrowModeRules.Resolve"/>.</summary>
/// <param name="Engine">Meilleur coup du moteur (vert = bon, rouge = gaffe).</param>
/// <param name="Tree">Branches étudiées, et la suggestion de l'erreur sous le curseur
/// quand le nœud n'en a aucune (basculée par la portée contextuelle).</param>
/// <param name="Corpus">Cible de chaque ligne corpus.</param>
/// <param name="Review">Revue posée (badge « Coup joué » carmin, cible du « mieux »).</param>
public readonly record struct ArrowFamilies(bool Engine, bool Tree, bool Corpus, bool Review)
{
    /// <summary>Aucune famille : l'overlay n'est pas même inspecté.</summary>
    public static readonly ArrowFamilies Silent = new(false, false, false, false);
}
