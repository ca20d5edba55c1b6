using System.Linq;

namespace Dallenex.Windows.Services.Library;

/// <summary>
/// Cherche dans la partathèque les parties qui passent par une position donnée (FEN) — le
/// « Chercher » de Chessbase : saisir une position et retrouver toutes les parties de la base
/// où elle apparaît. Chaque partie résultat est raccrochée à sa <b>plus longue séquence de
/// coups menant à la position</b> (« connexion maximale »).
/// </summary>
public static class PositionSearch
{
    /// <summary>Plafond de parties raccrochées (même borne que la recherche FEN du module).</summary>
    public const int Plafond = 500;

    /// <summary>
    /// Résout les parties qui passent par <paramref name="fen"/>, chacune accompagnée de sa
    /// connexion maximale. Vide si la position n'est pas trouvée.
    /// </summary>
    public static List<PositionHit> Trouver(
        FenIndex index,
        string fen,
        Func<Guid, IndexedGameInfo?> resolveGame)
    {
        // An empty index result means the position never occurs, so the empty list is returned
        // before any aggregation work.
        var matches = index.Matches(fen, resolveGame);
        if (matches.TotalGames == 0)
        {
            return [];
        }

        // PositionMatches agrège par COUP (les parties d'un coup peuvent venir de variantes) ;
        // ici on veut une ligne par partie, avec pour chaque coup SES sources. Pour la
        // connexion maximale : la source mainline au ply minimal ; s'il n'y en a aucune
        // (partie vue en variante seulement), la profondeur reste inconnue.
        var profondeur = new Dictionary<Guid, (int? ply, List<string> coups)>();
        foreach (var move in matches.Moves)
        {
            foreach (var source in move.Sources)
            {
                // Only mainline occurrences give a usable depth; a variation ply is not a move
                // count of the game itself, so it becomes null.
                int? ply = source.OnMainLine ? source.Ply : null;
                if (!profondeur.TryGetValue(source.GameId, out var found))
                {
                    profondeur[source.GameId] = (ply, [move.San]);
                }
                else
                {
                    found.coups.Add(move.San);
                    // Null means unknown, not zero: a known ply always beats null, and two known
                    // plies keep the smaller, so the earliest mainline arrival wins.
                    var best = found.ply is null ? ply : ply is null ? found.ply : Math.Min(found.ply.Value, ply.Value);
                    profondeur[source.GameId] = (best, found.coups);
                }
            }
        }

        // The stored ply is turned into a move count by subtracting one, floored at zero; for
        // example ply 7 gives 6 and ply 0 gives 0. Games seen only in variations keep a null
        // depth.
        return profondeur
            .Select(kv => new PositionHit(
                kv.Key,
                kv.Value.ply is int p ? Math.Max(0, p - 1) : null,
                kv.Value.coups))
            .ToList();
    }

    /// <summary>
    /// Identifiants seuls — pour un filtre de partathèque (dossier intelligent), sans le
    /// détail des coups.
    /// </summary>
    public static HashSet<Guid> Identifiants(
        FenIndex index,
        string fen,
        Func<Guid, IndexedGameInfo?> resolveGame)
        => Trouver(index, fen, resolveGame).Select(h => h.GameId).ToHashSet();
}
