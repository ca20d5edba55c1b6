using System.Collections.Generic;

namespace Dallenex.Windows.Views.Chrome {
    /// <summary>
    /// Les commandes du menu actives selon qu'une partie est ouverte ou non.
    /// </summary>
    public static class MenuPortee {
        /// <summary>
        /// None is never active, nor any command in SansRoute; the rest are active with an open
        /// game, or without one only if listed in Accueil.
        /// </summary>
        public static bool EstActive(MenuCommand command, bool avecPartie) {
            if (command == MenuCommand.None)
                return false;
            if (SansRoute.Contains(command))
                return false;
            // Example: NewGame is active either way, while a command missing from Accueil is
            // active only when avecPartie is true.
            return avecPartie || Accueil.Contains(command);
        }

        /// <summary>
        /// Les commandes offertes depuis l'Accueil, sans partie ouverte : toutes celles qui ne
        /// vivent pas dans l'éditeur, plus les quatre d'Édition.
        /// </summary>
        public static readonly IReadOnlySet<MenuCommand> Accueil = new HashSet<MenuCommand>() {
            MenuCommand.NewGame, MenuCommand.NewStudy, MenuCommand.OpenPgnFile,
            MenuCommand.OpenFromUrl, MenuCommand.OpenRecentFile, MenuCommand.ClearRecents,
            MenuCommand.BrowseGames, MenuCommand.BrowseInsights, MenuCommand.BrowseExercises,
            MenuCommand.ImportPgnToLibrary, MenuCommand.ImportLichessStudy,
            MenuCommand.ImportStudiesFromPgn, MenuCommand.InstallPack, MenuCommand.CreatePack,
            MenuCommand.CreateExerciseFromPosition, MenuCommand.AnalysisQueue,
            MenuCommand.ReturnToPositionSearch,
            MenuCommand.Cut, MenuCommand.Copy, MenuCommand.Paste, MenuCommand.SelectAll,
            MenuCommand.BoardThemeBrown, MenuCommand.BoardThemeBlue, MenuCommand.BoardThemeGreen,
            MenuCommand.BoardThemeGray, MenuCommand.BoardThemePurple, MenuCommand.BoardThemeWalnut,
            MenuCommand.BoardThemeOak, MenuCommand.BoardThemeMarble, MenuCommand.BoardThemeSlate,
            MenuCommand.ToggleFullScreen, MenuCommand.Settings, MenuCommand.Quit,
            MenuCommand.GuidedTour, MenuCommand.KeyboardShortcuts, MenuCommand.CheckForUpdates,
            MenuCommand.ExportDiagnostic, MenuCommand.ContactSupport, MenuCommand.About,
        };

        /// <summary>
        /// Les commandes qui n'ont aucune route : elles ne sont jamais actives.
        /// </summary>
        public static readonly IReadOnlySet<MenuCommand> SansRoute = new HashSet<MenuCommand>();
    }
}
