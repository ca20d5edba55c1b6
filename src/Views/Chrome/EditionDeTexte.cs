using System.Collections.Generic;

namespace Dallenex.Windows.Views.Chrome {
    // Menu Édition : ne reste actif que pour ce que la saisie en cours permet. Copier demande
    // une sélection. Couper et Coller demandent en plus un champ modifiable. Tout sélectionner
    // demande seulement un champ actif. La décision ne lit pas l'interface pour pouvoir être
    // vérifiée sans fenêtre.
    // Un instantané, jamais l'interface. C'est ce qui permet de vérifier la décision sans lancer de fenêtre.
    public readonly record struct EtatDeSaisie(bool ChampActif, bool ChampModifiable, bool SelectionCopiable, bool PressePapiersNonVide) {
        /// <summary>Aucun champ de texte en cours : rien à couper, copier ou coller.</summary>
        public static readonly EtatDeSaisie AucunChamp = new EtatDeSaisie(false, false, false, false);
    }

    /// <summary>
    /// Pure rules over a snapshot, so every combination can be checked without a window. Cut needs
    /// an editable field and a copyable selection; Paste needs an editable field and a non-empty
    /// clipboard.
    /// </summary>
    public static class EditionDeTexte {
        /// <summary>Les quatre entrées de l'édition gérées ici. Le reste relève de la TitleBarMenu.</summary>
        public static readonly IReadOnlySet<MenuCommand> Commandes = new HashSet<MenuCommand>() {
            MenuCommand.Cut, MenuCommand.Copy, MenuCommand.Paste, MenuCommand.SelectAll
        };
        /// <summary>
        /// Any command outside the four Edit entries falls through to false, so an unknown command
        /// is never enabled here.
        /// </summary>
        public static bool EstActive(MenuCommand commande, EtatDeSaisie etat) {
            switch (commande) {
            case MenuCommand.Cut:
                return etat.ChampActif && etat.ChampModifiable && etat.SelectionCopiable;
            case MenuCommand.Copy:
                return etat.ChampActif && etat.SelectionCopiable;
            case MenuCommand.Paste:
                return etat.ChampActif && etat.ChampModifiable && etat.PressePapiersNonVide;
            case MenuCommand.SelectAll:
                return etat.ChampActif;
            }
            return false;
        }
    }
}
