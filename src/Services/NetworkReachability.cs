using System.Net.NetworkInformation;

namespace Dallenex.Windows.Services;

/// <summary>
/// Détection réseau minimaliste et honnête.
/// Pas d'analyse moteur distante → aucun pipeline à couper de
/// toute façon, mais l'accueil « Parties en ligne récentes » (et
/// toute future fonction réseau optionnelle) annonce clairement
/// l'absence de connexion au lieu de la masquer silencieusement.
/// </summary>
public static class NetworkReachability
{
    /// <summary>
    /// Projection testable : <see cref="NetworkInterface
    /// .GetIsNetworkAvailable"/> dans l'app, injectable en test.
    /// Conçue pour ne JAMAIS lever (borné aux interrogations).
    /// </summary>
    public static Func<bool> Probe { get; set; } =
        NetworkInterface.GetIsNetworkAvailable;

    /// <summary>
    /// <c>true</c> si une interface réseau active existe. Une
    /// joignabilité réelle d'un service précis (Lichess, etc.)
    /// reste à la charge de l'appelant (timeout propre côté HTTP).
    /// </summary>
    public static bool IsOnline
    {
        get
        {
            // A probe that throws is treated as online, so the app never hides network features
            // because detection itself failed; real reachability is left to the HTTP call.
            try { return Probe(); }
            catch { return true; }
        }
    }
}
