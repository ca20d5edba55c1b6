using System.Collections.Generic;

namespace Dallenex.Windows.Services;

/// <summary>La question que se pose l'échiquier avant d'envoyer un coup : « ce coup est-il une
/// promotion ? », et, pour le choix de la pièce, quel camp est au trait.</summary>
public static class PromotionRule
{
    /// <summary>Y a-t-il, parmi les coups légaux d'origine <paramref name="from"/> et de destination
    /// <paramref name="to"/>, une promotion ? <paramref name="coupsLegaux"/> : la liste des coups
    /// légaux <c>(From, To, Promo)</c>, <c>Promo</c> étant nulle pour un coup sans promotion.
    /// <para>Si un coup de la même paire n'a pas de promotion, la réponse est non.</para></summary>
    public static bool DemandeLaPiece(IEnumerable<(string From, string To, string Promo)> coupsLegaux,
        string from, string to)
    {
        // This stays false when no legal move uses the pair, so an illegal move never asks for a
        // piece.
        bool trouve = false;
        foreach (var c in coupsLegaux)
        {
            if (c.From != from || c.To != to) continue;
            // un coup ordinaire sur la même paire : ce n'est pas une promotion.
            if (c.Promo == null) return false;
            // Every matching move must carry a promotion, because a single plain move on the pair
            // ends the loop with false.
            trouve = true;
        }
        return trouve;
    }

    /// <summary>La couleur qui joue, d'après le FEN — blancs si le champ manque.</summary>
    public static char Camp(string fen)
    {
        string[] parties = fen.Split(' ');
        // Only the first character of the side field is returned. A missing or empty field gives
        // 'w'.
        return parties is { Length: > 1 } && parties[1].Length > 0 ? parties[1][0] : 'w';
    }
}
