using System;
using System.Threading.Tasks;

namespace Dallenex.Windows.Services;

/// <summary>
/// Point d'observation unique des tâches lancées <b>sans</b> rien pour les attendre.
///
/// Sans cet observateur, une exception de l'une de ces tâches resterait non observée.
/// Ici, l'exception est journalisée avec le nom du composant d'origine et l'utilisateur
/// en est informé par un bandeau.
/// </summary>
public static class TacheDetachee
{
    /// <summary>
    /// Observe une tâche lancée et ignorée. Sans effet si <paramref name="tache"/> est nulle.
    /// </summary>
    /// <param name="origine">
    /// Nom du composant tel que le journal l'attend (« Analyse de position », « Banque d'ouvertures » …).
    /// </param>
    /// <param name="avis">
    /// Bandeau à afficher si la tâche échoue ; <c>null</c> pour un message générique
    /// construit à partir de <paramref name="origine"/>.
    /// </param>
    public static void Lancer(Task? tache, string origine, string? avis = null)
    {
        if (tache is null)
        {
            return;
        }
        // The discard is deliberate: Observer catches everything itself, so the returned task
        // never faults.
        _ = Observer(tache, origine, avis);
    }

    private static async Task Observer(Task tache, string origine, string? avis)
    {
        try
        {
            // ConfigureAwait(false) means the catch blocks may run off the UI thread; ToastCenter
            // subscribers handle the marshalling.
            await tache.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Une tâche détachée annulée n'est pas un incident : simple trace au journal.
            Journal.Ecrire("tache", $"« {origine} » : annulée.");
        }
        catch (Exception ex)
        {
            // The incident is logged before the toast, so the trace exists even if displaying the
            // toast fails.
            Journal.Incident($"tâche détachée — {origine}", ex);
            ToastCenter.Error(avis ?? $"Échec : {origine}.");
        }
    }
}
