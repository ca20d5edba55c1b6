using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dallenex.Windows.Services.Library;

/// <summary>
/// Bilan de la suppression d un tag. <see cref="Complete"/> est vrai quand aucune purge
/// n a échoué et que le tag a été retiré du catalogue.
/// <paramref name="Retire"/> dit que le tag a été retiré du catalogue.
/// </summary>
public sealed record SuppressionDeTagResultat(
    int Parties,
    int Etudes,
    int Exercices,
    bool Retire,
    IReadOnlyList<string> Echecs)
{
    /// <summary>
    /// Complete is false if any purge or save failed, or if the tag was not in the catalogue at
    /// all.
    /// </summary>
    public bool Complete => Echecs.Count == 0 && Retire;
}

/// <summary>
/// Supprime un tag partout — parties, études, exercices et catalogue — en un seul geste
/// et sans boîte de dialogue.
/// </summary>
/// <remarks>
/// Ordre figé : les trois magasins de contenu d abord, le catalogue en dernier.
/// </remarks>
public static class SuppressionDeTag
{
    public static async Task<SuppressionDeTagResultat> ExecuterAsync(
        Guid tagId,
        LibraryStore parties,
        StudiesStore etudes,
        StudiesStore exercices,
        TagStore catalogue)
    {
        var echecs = new List<string>();

        // Les échecs de sauvegarde des magasins vont dans le bilan.
        Action<string> consigner = message => echecs.Add(message);
        // Handlers go on before any purge, so save failures raised during the purges are recorded
        // too.
        etudes.SaveFailed += consigner;
        exercices.SaveFailed += consigner;
        catalogue.SaveFailed += consigner;
        try
        {
            // The games store has no SaveFailed hook here; only an exception from its purge is
            // recorded.
            var toucheesParties = await Purger(() => parties.PurgeTagAsync(tagId), "parties", echecs)
                .ConfigureAwait(false);
            var toucheesEtudes = await Purger(() => Task.FromResult(etudes.PurgeTag(tagId)), "études", echecs)
                .ConfigureAwait(false);
            var toucheesExercices = await Purger(
                    () => Task.FromResult(exercices.PurgeTag(tagId)), "exercices", echecs)
                .ConfigureAwait(false);

            var retire = false;
            try
            {
                // The catalogue goes last, so a tag is never gone from the catalogue while content
                // still refers to it.
                retire = catalogue.Delete(tagId);
            }
            catch (Exception ex)
            {
                echecs.Add($"Catalogue des tags : {ex.Message}");
            }

            return new SuppressionDeTagResultat(
                toucheesParties, toucheesEtudes, toucheesExercices, retire, echecs);
        }
        finally
        {
            // Handlers come off in finally so the shared stores keep no reference to this call's
            // failure list.
            etudes.SaveFailed -= consigner;
            exercices.SaveFailed -= consigner;
            catalogue.SaveFailed -= consigner;
        }
    }

    private static async Task<int> Purger(Func<Task<int>> purge, string quoi, List<string> echecs)
    {
        try
        {
            return await purge().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failed purge counts as 0 items touched and does not stop the later stores.
            echecs.Add($"Purge des {quoi} : {ex.Message}");
            return 0;
        }
    }
}
