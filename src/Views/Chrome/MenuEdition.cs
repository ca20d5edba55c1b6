using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Dallenex.Windows.Services;

namespace Dallenex.Windows.Views.Chrome {
    public sealed partial class MenuEdition {
        // Le champ dont l'état est relevé. Retenu à mesure plutôt que cherché dans l'arbre
        // logique : la retrouvaille est pour un menu, dont la fenêtre a perdu sa sélection en
        // s'ouvrant, pas pour une succession de rafraîchissements qui n'ont rien d'une ouverture.
        private readonly TitleBarMenu _menu;
        private readonly TopLevel _fenetre;
        /// <summary>
        /// Null when no text field holds the focus; the selection bounds are then reset to zero.
        /// </summary>
        private TextBox _champ;
        private int _debut;
        private int _fin;
        /// <summary>
        /// Starts true so Paste is not greyed out before the first read of the clipboard at menu
        /// opening.
        /// </summary>
        private bool _pressePapiersNonVide = true;

        public MenuEdition(TitleBarMenu menu, TopLevel fenetre) {
            _menu = menu;
            _fenetre = fenetre;
            fenetre.AddHandler(InputElement.GotFocusEvent, SurPriseDeFocus, RoutingStrategies.Bubble);
            // Le presse-papiers se lit ici, à l'ouverture du menu, et pas à chaque focus :
            // l'interroger sur tout le bureau à chaque clic prendrait la main à d'autres
            // logiciels, et bloquerait plus d'une seconde quand l'un d'eux tient la ressource.
            menu.MenuOpening += (_, _) => TacheDetachee.Lancer(RafraichirAsync(), "mise à jour du menu Édition", null);
            // Starts with all four entries disabled until a field takes the focus.
            Appliquer(EtatDeSaisie.AucunChamp);
        }

        public async Task RafraichirAsync() {
            // Applies the field state at once, before the clipboard await, so the menu never shows
            // stale entries while the read is pending.
            Appliquer(Lire());
            IClipboard presse = _fenetre.Clipboard;
            if (presse == null) return;  // Pas de presse-papiers : l'état du champ n'a pas bougé.
            try {
                string texte = await presse.TryGetTextAsync();
                _pressePapiersNonVide = !string.IsNullOrEmpty(texte);
            } catch (Exception ex) {
                Journal.Incident("lecture du presse-papiers pour le menu Édition", ex);
                // On failure the last known clipboard state is kept and the menu keeps what was
                // applied before the await.
                return;
            }
            // Read again after the await: focus or selection may have changed meanwhile.
            Appliquer(Lire());
        }

        public void Executer(MenuCommand commande) {
            TextBox champ = ChampVivant();
            if (champ == null) return;
            // Checked again at run time because the menu may be stale when the entry is clicked.
            if (!EditionDeTexte.EstActive(commande, Lire())) return;
            // Copied before Focus(): refocusing can reset the selection and fire
            // SurProprieteDuChamp, which would overwrite the saved bounds.
            int debut = _debut;
            int fin = _fin;
            champ.Focus();
            champ.SelectionStart = debut;
            champ.SelectionEnd = fin;
            switch (commande) {
            case MenuCommand.Cut:       champ.Cut();       break;
            case MenuCommand.Copy:      champ.Copy();      break;
            case MenuCommand.Paste:     champ.Paste();     break;
            case MenuCommand.SelectAll: champ.SelectAll(); break;
            }
        }

        /// <summary>
        /// Désactive les quatre entrées sans posséder un menu.
        /// </summary>
        public static void Eteindre(TitleBarMenu menu) {
            // Used where no MenuEdition instance owns the menu.
            foreach (MenuCommand commande in EditionDeTexte.Commandes) menu.SetEnabled(commande, false);
        }

        // Repère le champ qui vient de prendre le focus et ses limites de sélection.
        // RoutingStrategies.Bubble sur la fenêtre écoute le focus partout : l'événement
        // remonte du champ jusqu'à elle.
        private void SurPriseDeFocus(object sender, GotFocusEventArgs e) {
            if (e.Source is not Visual source) return;
            // Focus taken by a menu item is not text input; keeping the previous field lets Edit
            // act on it.
            if (source.FindAncestorOfType<MenuItem>(true) != null) return;
            // Un menu qui s'ouvre peut prendre le focus : ses clics ne sont pas ceux de la
            // saisie, et lui pardonner passerait à côté d'un champ que l'utilisateur tient.
            if (source.FindAncestorOfType<Menu>(true) != null) return;
            // Null when the focused element is not inside a TextBox, which clears the tracked
            // field.
            Retenir(source.FindAncestorOfType<TextBox>(true));
        }

        /// <summary>Le champ suivi et ses limites de sélection d'alors, s'il n'est pas déjà suivi.</summary>
        private void Retenir(TextBox champ) {
            // Avoids subscribing twice to the same field.
            if (ReferenceEquals(_champ, champ)) return;
            // Unsubscribes the previous field so a closed editor is not kept alive by this
            // handler.
            if (_champ != null) _champ.PropertyChanged -= SurProprieteDuChamp;
            _champ = champ;
            if (champ == null) { _fin = _debut = 0; return; }
            champ.PropertyChanged += SurProprieteDuChamp;
            _debut = champ.SelectionStart;
            _fin = champ.SelectionEnd;
        }

        // Retient la sélection à mesure qu'elle change, pendant que le champ a le focus :
        // derrière un menu ouvert, il ne l'a plus.
        private void SurProprieteDuChamp(object sender, AvaloniaPropertyChangedEventArgs e) {
            // Ignores changes while unfocused, so the selection made before the menu opened is
            // kept.
            if (sender is not TextBox champ || !champ.IsFocused) return;
            if (e.Property != TextBox.SelectionStartProperty && e.Property != TextBox.SelectionEndProperty) return;
            _debut = champ.SelectionStart;
            _fin = champ.SelectionEnd;
        }

        /// <summary>
        /// Le champ suivi s'il vit encore, visible et actif. L'utilisateur peut avoir fermé
        /// l'éditeur depuis que le champ a été retenu.
        /// </summary>
        private TextBox ChampVivant() {
            TextBox champ = _champ;
            if (champ == null) return null;
            // Une fenêtre fermée garde ses contrôles actifs et visibles.
            if (TopLevel.GetTopLevel(champ) == null) { Retenir(null); return null; }
            if (!champ.IsEffectivelyVisible || !champ.IsEffectivelyEnabled) return null;
            return champ;
        }

        private EtatDeSaisie Lire() {
            TextBox champ = ChampVivant();
            if (champ == null) return EtatDeSaisie.AucunChamp;
            // A masked field (non-zero PasswordChar) never has a copyable selection; an empty
            // selection (start equals end) is not copyable either.
            return new EtatDeSaisie(true, !champ.IsReadOnly, champ.PasswordChar == '\0' && _debut != _fin, _pressePapiersNonVide);
        }

        private void Appliquer(EtatDeSaisie etat) {
            foreach (MenuCommand commande in EditionDeTexte.Commandes) {
                _menu.SetEnabled(commande, EditionDeTexte.EstActive(commande, etat));
            }
        }
    }
}
