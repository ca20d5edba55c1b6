using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;

namespace Dallenex.Windows.Views.Chrome;

/// <summary>
/// Le menu de la barre de titre. Il publie la commande choisie (<see cref="CommandInvoked"/>) ;
/// la fenêtre qui le porte fait la route.
/// </summary>
public sealed class TitleBarMenu : Menu
{
    /// <summary>Une entrée : menu, commande (None = séparateur), libellé, geste, sous-menu.</summary>
    private readonly record struct Entree(string Menu, MenuCommand Commande, string Libelle, string Geste = "", string? SousMenu = null);

    private static readonly Entree[] Table =
    {
        new("Fichier", MenuCommand.NewGame, "Nouvelle partie", "Ctrl+N"),
        new("Fichier", MenuCommand.NewStudy, "Nouvelle étude"),
        new("Fichier", MenuCommand.OpenPgnFile, "Ouvrir un PGN…"),
        new("Fichier", MenuCommand.OpenFromUrl, "Ouvrir depuis une URL…", "Ctrl+Alt+O"),
        new("Fichier", MenuCommand.OpenRecentFile, "Ouvrir récent"),
        new("Fichier", MenuCommand.None, ""),
        new("Fichier", MenuCommand.BrowseGames, "Mes parties"),
        new("Fichier", MenuCommand.BrowseInsights, "Statistiques"),
        new("Fichier", MenuCommand.BrowseExercises, "Exercices"),
        new("Fichier", MenuCommand.CreateExerciseFromPosition, "Créer un exercice depuis la position"),
        new("Fichier", MenuCommand.None, ""),
        new("Fichier", MenuCommand.ImportPgnToLibrary, "Importer des PGN dans Mes parties…", "", "Importer"),
        new("Fichier", MenuCommand.ImportLichessStudy, "Importer une étude Lichess…", "", "Importer"),
        new("Fichier", MenuCommand.ImportStudiesFromPgn, "Importer des études depuis un PGN…", "", "Importer"),
        new("Fichier", MenuCommand.InstallPack, "Installer un paquet…"),
        new("Fichier", MenuCommand.CreatePack, "Créer un paquet…"),
        new("Fichier", MenuCommand.None, ""),
        new("Fichier", MenuCommand.Save, "Enregistrer", "Ctrl+S"),
        new("Fichier", MenuCommand.SaveAs, "Enregistrer sous…", "Ctrl+Maj+S"),
        new("Fichier", MenuCommand.SaveToLibrary, "Enregistrer dans Mes parties"),
        new("Fichier", MenuCommand.SaveAsStudy, "Enregistrer comme étude"),
        new("Fichier", MenuCommand.RefreshChesscomClocks, "Récupérer les pendules chess.com"),
        new("Fichier", MenuCommand.ExportPgnWithAnalysis, "PGN avec l'analyse…", "", "Exporter"),
        new("Fichier", MenuCommand.ExportGamePdf, "Rapport PDF…", "", "Exporter"),
        new("Fichier", MenuCommand.CopyPositionImage, "Copier la position en image", "", "Exporter"),
        new("Fichier", MenuCommand.SavePositionImage, "", "", "Exporter"),
        new("Fichier", MenuCommand.ExportStudyPgn, "PGN de l'étude…", "", "Exporter"),
        new("Fichier", MenuCommand.CloseGame, "Fermer la partie", "Ctrl+W"),
        new("Fichier", MenuCommand.None, ""),
        new("Fichier", MenuCommand.Settings, "Réglages…", "Ctrl+,"),
        new("Fichier", MenuCommand.Quit, "Quitter"),
        new("Édition", MenuCommand.Undo, "", "Ctrl+Z"),
        new("Édition", MenuCommand.Redo, "Rétablir", "Ctrl+Y"),
        new("Édition", MenuCommand.None, ""),
        new("Édition", MenuCommand.Cut, "Couper", "Ctrl+X"),
        new("Édition", MenuCommand.Copy, "Copier", "Ctrl+C"),
        new("Édition", MenuCommand.Paste, "Coller", "Ctrl+V"),
        new("Édition", MenuCommand.SelectAll, "Tout sélectionner", "Ctrl+A"),
        new("Édition", MenuCommand.None, ""),
        new("Édition", MenuCommand.CopyPgn, "Copier le PGN"),
        new("Édition", MenuCommand.CopyFen, "Copier la FEN"),
        new("Partie", MenuCommand.FlipBoard, "Retourner l'échiquier"),
        new("Partie", MenuCommand.TrainOnStudy, "S'entraîner sur l'étude"),
        new("Partie", MenuCommand.StudySnapshots, "Instantanés de l'étude…"),
        new("Partie", MenuCommand.None, ""),
        new("Partie", MenuCommand.DeleteMove, "Supprimer le coup"),
        new("Partie", MenuCommand.DeleteVariation, "Supprimer la variante"),
        new("Partie", MenuCommand.PromoteToMainLine, "Promouvoir en ligne principale"),
        new("Partie", MenuCommand.PromoteVariation, "Promouvoir la variante"),
        new("Partie", MenuCommand.KeepVariation, "Garder la variante"),
        new("Partie", MenuCommand.DiscardPreview, "Abandonner l'aperçu"),
        new("Partie", MenuCommand.EditComment, "Commenter…"),
        new("Partie", MenuCommand.AnnotateBrilliant, "Brillant (!!)", "", "Annoter"),
        new("Partie", MenuCommand.AnnotateGood, "Bon coup (!)", "", "Annoter"),
        new("Partie", MenuCommand.AnnotateInteresting, "Intéressant (!?)", "", "Annoter"),
        new("Partie", MenuCommand.AnnotateDubious, "Douteux (?!)", "", "Annoter"),
        new("Partie", MenuCommand.AnnotateMistake, "Erreur (?)", "", "Annoter"),
        new("Partie", MenuCommand.AnnotateBlunder, "Gaffe (??)", "", "Annoter"),
        new("Partie", MenuCommand.AnnotationClear, "Effacer l'annotation", "", "Annoter"),
        new("Analyse", MenuCommand.AnalyzeGame, "Analyser la partie"),
        new("Analyse", MenuCommand.NextMistake, "Faute suivante"),
        new("Analyse", MenuCommand.PreviousMistake, "Faute précédente"),
        new("Analyse", MenuCommand.AnalysisQueue, "File d'analyse…"),
        new("Analyse", MenuCommand.None, ""),
        new("Analyse", MenuCommand.SearchThisPosition, ""),
        new("Analyse", MenuCommand.ReturnToPositionSearch, "Revenir à la recherche de position"),
        new("Affichage", MenuCommand.ShowWelcome, "Accueil"),
        new("Affichage", MenuCommand.ToggleInspector, "Inspecteur"),
        new("Affichage", MenuCommand.ToggleExplorer, "Explorateur"),
        new("Affichage", MenuCommand.ToggleAnalysisColumn, "Colonne d'analyse"),
        new("Affichage", MenuCommand.None, ""),
        new("Affichage", MenuCommand.BoardThemeBrown, "Brun", "", "Thème de l'échiquier"),
        new("Affichage", MenuCommand.BoardThemeBlue, "Bleu", "", "Thème de l'échiquier"),
        new("Affichage", MenuCommand.BoardThemeGreen, "Vert", "", "Thème de l'échiquier"),
        new("Affichage", MenuCommand.BoardThemeGray, "Gris", "", "Thème de l'échiquier"),
        new("Affichage", MenuCommand.BoardThemePurple, "Violet", "", "Thème de l'échiquier"),
        new("Affichage", MenuCommand.BoardThemeWalnut, "Noyer", "", "Thème de l'échiquier"),
        new("Affichage", MenuCommand.BoardThemeOak, "Chêne", "", "Thème de l'échiquier"),
        new("Affichage", MenuCommand.BoardThemeMarble, "Marbre", "", "Thème de l'échiquier"),
        new("Affichage", MenuCommand.BoardThemeSlate, "Ardoise", "", "Thème de l'échiquier"),
        new("Affichage", MenuCommand.TextScaleIncrease, "Agrandir", "", "Taille du texte"),
        new("Affichage", MenuCommand.TextScaleDecrease, "Réduire", "", "Taille du texte"),
        new("Affichage", MenuCommand.TextScaleNormal, "Normale", "", "Taille du texte"),
        new("Affichage", MenuCommand.TextScaleLarge, "Grande", "", "Taille du texte"),
        new("Affichage", MenuCommand.TextScaleXLarge, "Très grande", "", "Taille du texte"),
        new("Affichage", MenuCommand.ToggleFullScreen, "Plein écran"),
        new("Aide", MenuCommand.GuidedTour, "Visite guidée"),
        new("Aide", MenuCommand.KeyboardShortcuts, ""),
        new("Aide", MenuCommand.None, ""),
        new("Aide", MenuCommand.ExportDiagnostic, "Exporter un diagnostic…"),
        new("Aide", MenuCommand.ContactSupport, "Contacter le support"),
        new("Aide", MenuCommand.CheckForUpdates, "Rechercher les mises à jour"),
        new("Aide", MenuCommand.About, "À propos de Dallenex"),
    };

    /// <summary>Libellé d'une entrée ; les quatre qui ont leur clé passent par Loc.</summary>
    private static string Libelle(Entree e) => e.Commande switch
    {
        MenuCommand.Undo => Loc.T("Chrome.Annuler"),
        MenuCommand.SavePositionImage => Loc.T("Chrome.EnregistrerPositionImage"),
        MenuCommand.SearchThisPosition => Loc.T("Chrome.RechercherCettePosition"),
        MenuCommand.KeyboardShortcuts => Loc.T("Chrome.RaccourcisClavier"),
        _ => e.Libelle,
    };

    private static readonly HashSet<MenuCommand> Cochables = new()
    {
        MenuCommand.BoardThemeBrown, MenuCommand.BoardThemeBlue, MenuCommand.BoardThemeGreen,
        MenuCommand.BoardThemeGray, MenuCommand.BoardThemePurple, MenuCommand.BoardThemeWalnut,
        MenuCommand.BoardThemeOak, MenuCommand.BoardThemeMarble, MenuCommand.BoardThemeSlate,
        MenuCommand.TextScaleNormal, MenuCommand.TextScaleLarge, MenuCommand.TextScaleXLarge,
    };

    // Le thème du Menu de base (sans lui, aucun gabarit : la barre reste vide).
    protected override Type StyleKeyOverride => typeof(Menu);

    private readonly Dictionary<MenuCommand, MenuItem> _items = new();
    private readonly MenuItem _recents;

    /// <summary>La commande choisie par l'utilisateur.</summary>
    public event EventHandler<MenuCommandEventArgs>? CommandInvoked;

    /// <summary>Un menu de premier niveau s'ouvre.</summary>
    public event EventHandler? MenuOpening;

    public TitleBarMenu()
    {
        foreach (var g in Table.GroupBy(e => e.Menu))
        {
            var top = new MenuItem { Header = g.Key };
            top.SubmenuOpened += (_, e) => { if (e.Source == top) MenuOpening?.Invoke(this, EventArgs.Empty); };
            MenuItem? sous = null;
            foreach (var e in g)
            {
                if (e.Commande == MenuCommand.None) { top.Items.Add(new Separator()); sous = null; continue; }
                var item = new MenuItem { Header = Libelle(e) };
                if (e.Geste.Length > 0) item.InputGesture = KeyGesture.Parse(e.Geste.Replace("Maj", "Shift").Replace("Ctrl+,", "Ctrl+OemComma"));
                if (Cochables.Contains(e.Commande)) item.ToggleType = MenuItemToggleType.Radio;
                var commande = e.Commande;
                if (commande != MenuCommand.OpenRecentFile)
                    item.Click += (_, _) => CommandInvoked?.Invoke(this, new MenuCommandEventArgs(commande));
                _items[commande] = item;
                if (e.SousMenu is null) { top.Items.Add(item); sous = null; continue; }
                if (sous is null || (string?)sous.Header != e.SousMenu)
                    top.Items.Add(sous = new MenuItem { Header = e.SousMenu });
                sous.Items.Add(item);
            }
            Items.Add(top);
        }
        _recents = _items[MenuCommand.OpenRecentFile];
        var vider = new MenuItem { Header = "Effacer la liste" };
        vider.Click += (_, _) => CommandInvoked?.Invoke(this, new MenuCommandEventArgs(MenuCommand.ClearRecents));
        _items[MenuCommand.ClearRecents] = vider;
        SetRecentFiles(new List<string>());
    }

    /// <summary>
    /// Le geste montré d'une entrée active lance sa commande, quand la touche arrive libre à la
    /// fenêtre (ni prise avant elle, ni raccourci de l'échiquier passé par la vue qui les tient,
    /// où que soit le focus sinon) : InputGesture n'est qu'un libellé.
    /// </summary>
    public void LancerGeste(object? sender, KeyEventArgs e)
    {
        if (ShortcutResolver.Resolve(e) is not null && e.Source is Visual v
            && v.GetSelfAndVisualAncestors().Any(a => a is SessionView or Training.TrainingView)) return;
        var commande = _items.FirstOrDefault(p => p.Value.IsEnabled && p.Value.InputGesture?.Matches(e) == true).Key;
        if (commande == MenuCommand.None) return;
        e.Handled = true;
        CommandInvoked?.Invoke(this, new MenuCommandEventArgs(commande));
    }

    public void SetEnabled(MenuCommand commande, bool actif)
    {
        if (_items.TryGetValue(commande, out var item)) item.IsEnabled = actif;
    }

    public void SetChecked(MenuCommand commande, bool coche)
    {
        if (_items.TryGetValue(commande, out var item)) item.IsChecked = coche;
    }

    public void SetTitle(MenuCommand commande, string titre)
    {
        if (_items.TryGetValue(commande, out var item)) item.Header = titre;
    }

    /// <summary>Remplit « Ouvrir récent » ; l'index de l'entrée part avec la commande.</summary>
    public void SetRecentFiles(List<string> libelles)
    {
        var vider = _items[MenuCommand.ClearRecents];
        _recents.Items.Clear();
        for (int i = 0; i < libelles.Count; i++)
        {
            int index = i;
            var item = new MenuItem { Header = libelles[i] };
            item.Click += (_, _) => CommandInvoked?.Invoke(this, new MenuCommandEventArgs(MenuCommand.OpenRecentFile, index));
            _recents.Items.Add(item);
        }
        if (libelles.Count > 0) _recents.Items.Add(new Separator());
        _recents.Items.Add(vider);
    }

    /// <summary>Les entrées qui ont un geste, dans l'ordre de la table, pour la feuille des raccourcis.</summary>
    public static IEnumerable<(string menu, string libelle, string geste)> RaccourcisDeMenus()
        => Table.Where(e => e.Geste.Length > 0).Select(e => (e.Menu, Libelle(e), e.Geste));
}
