using System.Collections.Generic;
using System.Linq;

namespace Dallenex.Windows.Views.Insights;

/// <summary>
/// Puce d'une note : la cadence et la note du compte dans cette cadence.
/// </summary>
public sealed record PuceElo(string Cadence, string Note);

/// <summary>
/// Ligne du classement : une plateforme, un compte, ses notes par cadence.
/// </summary>
public sealed class LigneCompteElo
{
    /// <summary>
    /// Each tuple in ByTimeClass becomes one chip, in the same order; an account with none yields
    /// an empty list, which the view shows as the no-rating note.
    /// </summary>
    public LigneCompteElo(Services.EloRecap.AccountRating compte)
    {
        // Any platform other than Chess.com is labelled Lichess, so a new platform would show
        // under that name.
        EstChesscom = compte.Platform == Settings.OnlinePlatform.Chesscom;
        Plateforme = EstChesscom ? "CHESS.COM" : "LICHESS";
        Pseudo = compte.Username;
        // Ratings are formatted with the app culture so digit grouping follows the chosen
        // language.
        Puces = compte.ByTimeClass
            .Select(p => new PuceElo(
                Services.EloRecap.LabelOf(p.TimeClass).ToUpperInvariant(),
                p.Rating.ToString(Localization.Loc.Culture)))
            .ToList();
    }

    /// <summary>Vrai quand le compte est un compte Chess.com.</summary>
    public bool EstChesscom { get; }

    /// <summary>Nom de la plateforme, en capitales.</summary>
    public string Plateforme { get; }

    public string Pseudo { get; }

    /// <summary>Les notes du compte, une par cadence.</summary>
    public IReadOnlyList<PuceElo> Puces { get; }

    /// <summary>Vrai quand le compte a au moins une note à afficher.</summary>
    public bool ADesNotes => Puces.Count > 0;
}
