using System;
using System.Collections.Generic;

namespace Dallenex.Windows.Views.Insights;

/// <summary>
/// Filtre d'un "ouvrir les parties" depuis le panneau Statistiques : le même
/// que celui qu'aurait composé un clic manuel dans la barre de filtres.
/// <see cref="EcoCodes" /> vide = aucun filtre d'ouverture ;
/// <see cref="PlayerColor" /> null = les deux côtés.
/// </summary>
public sealed class OpenGamesRequest
{
    public IReadOnlyList<string> EcoCodes { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Null applies no player filter, matching an untouched filter bar.
    /// </summary>
    public string? PlayerName { get; init; }

    public string? PlayerColor { get; init; }
}
