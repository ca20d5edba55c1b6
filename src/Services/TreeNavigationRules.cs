using System;

namespace Dallenex.Windows.Services;

// Règles pures de la navigation de l'arbre.
public static class TreeNavigationRules
{
    /// <summary>
    /// Le plus proche ascendant de <paramref name="courant"/> dont le coup porte
    /// plusieurs suites — le point d'embranchement qui mérite un choix. Faux si
    /// <paramref name="courant"/> est nul ou si aucun ascendant ne convient.
    /// </summary>
    public static bool TryPreviousBranchPoint<T>(T? courant, Func<T, T?> parent, Func<T?, int> suites, out T? cible)
        where T : class
    {
        cible = null;
        if (courant is null) return false;
        T? candidat = parent(courant);
        while (true)
        {
            // suites is called before the null check, so it must accept null; passing the root's
            // null parent gives that call a chance to match.
            if (suites(candidat) > 1) { cible = candidat; return true; }
            // When suites does not match the null returned above the root, the walk stops here
            // with false.
            if (candidat is null) return false;
            candidat = parent(candidat);
        }
    }

    /// <summary>
    /// The selector is armed only in analysis mode, with no choice already open, no designated
    /// variation, no ghost engaged, and at least two variations.
    /// </summary>
    public static bool ShouldArmForkSelector(
        bool forkPromptEnabled,
        bool isAnalysisMode,
        bool forkChoiceOpen,
        bool hasDesignatedVariation,
        bool ghostEngaged,
        int variationChoiceCount)
        => forkPromptEnabled && isAnalysisMode && !forkChoiceOpen && !hasDesignatedVariation
           && !ghostEngaged && variationChoiceCount > 1;
}
