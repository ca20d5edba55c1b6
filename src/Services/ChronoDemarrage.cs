using System.Diagnostics;

namespace Dallenex.Windows.Services;

/// <summary>Chronométrage du démarrage : chaque étape est journalisée avec le temps écoulé
/// depuis <see cref="Commencer"/>.</summary>
public static class ChronoDemarrage
{
    static readonly Stopwatch Chrono = new();

    public static void Commencer() => Chrono.Restart();

    /// <param name="decisif">L'étape qui marque l'interface utilisable (temps de démarrage retenu).</param>
    public static void Etape(string libelle, bool decisif = false)
    {
        var ms = Chrono.ElapsedMilliseconds;
        Journal.Ecrire("démarrage", $"{libelle} : {ms} ms{(decisif ? " — démarrage complet" : "")}");
        BancReglages.Ecrire($"démarrage : {libelle} = {ms} ms");
    }
}
