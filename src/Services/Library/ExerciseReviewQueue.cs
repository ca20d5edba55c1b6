namespace Dallenex.Windows.Services.Library;

/// <summary>
/// Un exercice tel que vu par la Répétition espacée : dû ou non, déjà tenté ou non.
/// </summary>
public readonly record struct ExerciseReviewItem(Guid Id, bool Due, bool Attempted);

/// <summary>
/// File quotidienne de la Répétition espacée : on rejoue d'abord ce qui est dû (ou en
/// retard), puis de nouveaux exercices non encore tentés jusqu'au quota de la session.
/// </summary>
public static class ExerciseReviewQueue
{
    /// <summary>Exercices actuellement dus ou en retard (non maîtrisés).</summary>
    public static int DueCount(IEnumerable<ExerciseReviewItem> items) => items.Count(i => i.Due);

    /// <summary>
    /// Construit la file : <c>limit</c> exercices — d'abord les dus (par ordre du catalogue), puis des
    /// exercices jamais tentés (sinon la Répétition sert toujours les mêmes positions).
    /// </summary>
    public static List<ExerciseReviewItem> Build(IReadOnlyList<ExerciseReviewItem> items, int limit)
    {
        // A zero or negative quota gives an empty queue instead of an error from Take.
        if (limit <= 0)
        {
            return [];
        }

        // Due items keep their catalogue order and always come first, whether or not they were
        // attempted.
        var due = items.Where(i => i.Due);
        // Only items that are neither due nor attempted fill the remaining space, so an attempted
        // item that is not due never comes back. For example, with 3 due items, 10 fresh items and
        // limit 5, the queue holds the 3 due items and then 2 fresh ones.
        var fresh = items.Where(i => !i.Due && !i.Attempted);
        return due.Concat(fresh).Take(limit).ToList();
    }
}
