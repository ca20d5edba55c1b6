using System.Collections.Generic;
using Dallenex.Windows.Chess;

namespace Dallenex.Windows.Views;

/// <summary>
/// Identité d'une séquence de flèches — référence d'abord pour le cas courant où
/// la source fournit une collection stable, valeur dans l'ordre ensuite.
/// </summary>
public static class PoseDeFleches
{
    /// <summary>
    /// Reference equality first, so a caller that hands back the same collection skips the loop;
    /// two nulls count as the same sequence, one null as different.
    /// </summary>
    public static bool MemeSequence(IReadOnlyList<BoardArrow> a, IReadOnlyList<BoardArrow> b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a == null || b == null) return false;
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
            if (a[i] != b[i]) return false;
        return true;
    }

    /// <summary>
    /// Pose les flèches du moteur. <br/>
    /// <b>Ne les remplace pas si la séquence est inchangée.</b> <br/>
    /// <b>Retourne</b> : false s'il n'y a rien à faire.
    /// </summary>
    public static bool PoserFlechesMoteur(this BoardControl echiquier,
                                          IReadOnlyList<BoardArrow> neuves)
    {
        // Skipping the assignment when nothing changed avoids raising the property change, and
        // with it a redraw, for an identical arrow set.
        if (MemeSequence(echiquier.EngineArrows, neuves)) return false;
        echiquier.EngineArrows = neuves;
        return true;
    }

    /// <summary>
    /// Pose les flèches de la variante en cours — même contrat que
    /// <see cref="PoserFlechesMoteur"/>.
    /// </summary>
    public static bool PoserFlechesDeVariante(this BoardControl echiquier,
                                              IReadOnlyList<BoardArrow> neuves)
    {
        // Same guard as for engine arrows, applied to the variation arrows property.
        if (MemeSequence(echiquier.VariationArrows, neuves)) return false;
        echiquier.VariationArrows = neuves;
        return true;
    }
}
