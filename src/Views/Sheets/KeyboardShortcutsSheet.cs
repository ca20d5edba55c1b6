using Dallenex.Windows.Services;
using Dallenex.Windows.Views.Chrome;
using Dallenex.Windows.Views.Settings;

namespace Dallenex.Windows.Views.Sheets;

public static class KeyboardShortcutsSheet
{
    public static void Show(Avalonia.Controls.Window owner)
    {
        var sections = new List<SectionRaccourcis>();

        // Menus : une section par menu, dans l'ordre de la table des menus.
        foreach (var g in TitleBarMenu.RaccourcisDeMenus().GroupBy(t => t.menu))
        {
            // GroupBy keeps the order in which each menu first appears. Invariant upper-casing
            // keeps titles independent of the current culture.
            sections.Add(new SectionRaccourcis(
                g.Key.ToUpperInvariant(),
                g.Select(t => new LigneRaccourci(t.libelle, t.geste)).ToList()));
        }

        // Dans la partie : les gestes de la fenêtre de jeu auxquels une
        // touche est attribuée.
        var jeu = AppSettings.Current.Shortcuts
            .Where(r => r.Binding.DisplayString.Length > 0)
            .Select(r => new LigneRaccourci(r.DisplayName, r.Binding.DisplayString))
            .ToList();
        // The in-game section is added only when at least one gesture has a key, so the sheet
        // never shows an empty section.
        if (jeu.Count > 0)
            sections.Add(new SectionRaccourcis(Localization.Loc.T("Raccourcis.DansLaPartie").ToUpperInvariant(), jeu));

        var fenetre = new KeyboardShortcutsWindow { Sections = { ItemsSource = sections } };
        // ShowDialog's task is not awaited, so Show returns while the sheet is still open.
        fenetre.ShowDialog(owner);
    }
}

public sealed record SectionRaccourcis(string Titre, IReadOnlyList<LigneRaccourci> Lignes);

public sealed record LigneRaccourci(string Libelle, string Geste);
