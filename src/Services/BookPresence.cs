using System.IO;

namespace Dallenex.Windows.Services;

/// <summary>Le livre d'ouvertures, la table ECO et le moteur sont livrés avec le service
/// d'analyse : s'il manque, on le dit dès l'ouverture plutôt qu'à la première analyse.</summary>
public static class BookPresence
{
    /// <summary>Texte de l'avertissement, ou null quand le service est en place.</summary>
    public static string? Avertissement
    {
        get
        {
            var chemin = CoreClient.ServicePath;
            if (File.Exists(chemin)) return null;
            Journal.Ecrire("démarrage", "service d'analyse absent : " + chemin);
            return ServiceChannel.MoteurIntrouvable(chemin);
        }
    }
}
