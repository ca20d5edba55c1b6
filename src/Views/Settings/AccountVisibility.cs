using System.Collections.Generic;
using System.Linq;

namespace Dallenex.Windows.Services;

/// <summary>Visibilité des comptes en ligne : règle après une vérification, et trace des états.</summary>
public static class AccountVisibility
{
    public sealed record AccountState(string Username, bool IsActive, bool IsEphemeral);

    /// <summary>Un compte introuvable est masqué ; trouvé, il reste comme l'utilisateur l'a laissé,
    /// sauf s'il vient d'être ajouté (alors actif). Sans réponse, rien ne change.</summary>
    public static bool ActiveAfterCheck(bool isActive, bool? exists, bool justAdded) => exists switch
    {
        null => isActive,
        false => false,
        true => justAdded || isActive,
    };

    /// <summary>Une ligne de trace : « contexte : pseudo (actif|masqué[, session]) … ».</summary>
    public static string Journal(string context, IEnumerable<AccountState> accounts) =>
        context + " : " + string.Join(", ", accounts.Select(a =>
            a.Username + " (" + (a.IsActive ? "actif" : "masqué") + (a.IsEphemeral ? ", session" : "") + ")"));
}
