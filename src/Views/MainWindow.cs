using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Dallenex.Windows.Services;
using Dallenex.Windows.Views.Chrome;
using Dallenex.Windows.Views.Library;
using Dallenex.Windows.Views.Sheets;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Views.Settings;
using Loc = Dallenex.Windows.Localization.Loc;

namespace Dallenex.Windows.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// La commande de menu reçue par la fenêtre. La barre de titre la publie mais
    /// ne peut pas agir (elle ne fait pas la navigation) ; c'est ici que chaque
    /// commande trouve sa route existante.
    /// </summary>
    private void RouteMenu(MenuCommandEventArgs e)
    {
        switch (e.Command)
        {
            case MenuCommand.Cut:
            case MenuCommand.Copy:
            case MenuCommand.Paste:
            case MenuCommand.SelectAll:
                _edition.Executer(e.Command);
                break;
            case MenuCommand.NewGame: NewGame(); break;
            case MenuCommand.OpenFromUrl: ShowOpenUrlSheet(); break;
            case MenuCommand.OpenPgnFile: _ = OpenPgnGameAsync(); break;
            case MenuCommand.ImportLichessStudy: ShowImportLichessStudySheet(); break;
            case MenuCommand.ImportStudiesFromPgn: ShowStudies(importOnEntry: true, newStudyOnEntry: false); break;
            case MenuCommand.InstallPack: _ = InstallPackAsync(); break;
            case MenuCommand.CreatePack: _ = CreatePackAsync(); break;
            case MenuCommand.OpenRecentFile: OpenRecent(e.RecentIndex); break;
            case MenuCommand.ClearRecents:
                RecentGames.Clear();
                RefreshMenuChrome();
                break;
            case MenuCommand.BrowseGames: ShowLibrary(); break;
            case MenuCommand.BrowseInsights: ShowInsights(); break;
            case MenuCommand.BrowseExercises: ShowExercises(); break;
            case MenuCommand.NewStudy: ShowStudies(newStudyOnEntry: true); break;
            case MenuCommand.CreateExerciseFromPosition:
                if (CurrentDisplayFen is { Length: > 0 } fen) CaptureExerciseFromFen(fen, null);
                break;
            case MenuCommand.ImportPgnToLibrary: _ = ImportLibraryAsync(); break;
            case MenuCommand.Settings: ShowSettings(); break;
            case MenuCommand.Quit: QuitApp(); break;
            case MenuCommand.ExportDiagnostic:
                SupportDiagnostics.ExportAsync(this);
                break;
            case MenuCommand.ContactSupport:
                SupportDiagnostics.Contact();
                break;
            case MenuCommand.GuidedTour: ShowOnboarding(); break;
            case MenuCommand.ShowWelcome: ShowHub(); break;
            case MenuCommand.ToggleFullScreen:
                WindowState = WindowState == WindowState.FullScreen
                    ? WindowState.Normal : WindowState.FullScreen;
                break;
            case MenuCommand.KeyboardShortcuts: KeyboardShortcutsSheet.Show(this); break;
            case MenuCommand.About: ShowAbout(); break;
            case MenuCommand.CheckForUpdates: Updates.Updater.CheckInteractive(this); break;
            case MenuCommand.AnalysisQueue: ShowBatchProgressSheet(); break;
            case MenuCommand.ReturnToPositionSearch: RevenirALaRechercheDePosition(); break;
            case MenuCommand.BoardThemeBrown:
            case MenuCommand.BoardThemeBlue:
            case MenuCommand.BoardThemeGreen:
            case MenuCommand.BoardThemeGray:
            case MenuCommand.BoardThemePurple:
            case MenuCommand.BoardThemeWalnut:
            case MenuCommand.BoardThemeOak:
            case MenuCommand.BoardThemeMarble:
            case MenuCommand.BoardThemeSlate:
                // ThemeId and ThemeCommand must map the same ids both ways. Otherwise the checked
                // menu item would not match the stored theme. Unknown values fall back to brown on
                // both sides.
                AppSettings.Current.BoardTheme = ThemeId(e.Command);
                RefreshMenuChrome();
                break;

            default:
                break;
        }
    }

    private static string ThemeId(MenuCommand c) => c switch
    {
        MenuCommand.BoardThemeBlue => "blue",
        MenuCommand.BoardThemeGreen => "green",
        MenuCommand.BoardThemeGray => "gray",
        MenuCommand.BoardThemePurple => "purple",
        MenuCommand.BoardThemeWalnut => "walnut",
        MenuCommand.BoardThemeOak => "oak",
        MenuCommand.BoardThemeMarble => "marble",
        MenuCommand.BoardThemeSlate => "slate",
        _ => "brown",
    };

    /// <summary>Commande de menu pour un thème d'échiquier connu ; tout le reste donne le brun.</summary>
    internal static MenuCommand ThemeCommand(string id) => id switch
    {
        "blue" => MenuCommand.BoardThemeBlue,
        "green" => MenuCommand.BoardThemeGreen,
        "gray" => MenuCommand.BoardThemeGray,
        "purple" => MenuCommand.BoardThemePurple,
        "walnut" => MenuCommand.BoardThemeWalnut,
        "oak" => MenuCommand.BoardThemeOak,
        "marble" => MenuCommand.BoardThemeMarble,
        "slate" => MenuCommand.BoardThemeSlate,
        _ => MenuCommand.BoardThemeBrown,
    };

    /// <summary>
    /// Reflet de l'état courant dans la barre : récents, cases, libellés, grisés.
    /// Toujours un état déjà connu, jamais une deuxième source.
    /// </summary>
    private void RefreshMenuChrome() => RefreshMenuState(Chrome.Menu, false);

    internal static void RefreshMenuState(TitleBarMenu menu, bool avecPartie)
    {
        // Default enablement comes from MenuPortee first. The explicit SetEnabled calls below run
        // afterwards and override it, so they must stay after this loop.
        foreach (var c in Enum.GetValues<MenuCommand>())
            menu.SetEnabled(c, MenuPortee.EstActive(c, avecPartie));
        menu.SetRecentFiles(RecentGames.All().Select(RecentMenuLabel).ToList());
        foreach (var theme in BoardThemeInfo.All)
            menu.SetChecked(ThemeCommand(theme.Id), theme.Id == AppSettings.Current.BoardTheme);

        // Les imports restent atteignables même sans partie ouverte.
        menu.SetEnabled(MenuCommand.ImportLichessStudy, true);
        menu.SetEnabled(MenuCommand.ImportStudiesFromPgn, true);

        menu.SetEnabled(MenuCommand.InstallPack, true);
        menu.SetEnabled(MenuCommand.CreatePack, true);
        // Return to position search is enabled only while this window has a position search armed.
        // With no instance, the command stays disabled.
        menu.SetEnabled(MenuCommand.ReturnToPositionSearch,
            Instance is { RechercheDePositionArmee: true });
        MenuEdition.Eteindre(menu);
    }

    private static string RecentMenuLabel(RecentEntry entry)
    {
        var online = entry.Online;
        // Local entries show only the file name. A null path gives an empty label instead of
        // throwing.
        if (online is null)
            return Path.GetFileName(entry.Path ?? "") ?? "";
        // An empty platform label falls back to the localized generic "online" text.
        var source = online.PlatformLabel.Length > 0 ? online.PlatformLabel : Loc.T("Accueil.EnLigne");
        return $"{online.DisplayTitle} ({source})";
    }

    private void OpenRecent(int index)
    {
        var entries = RecentGames.All();
        // The index comes from the menu and may refer to a list that has changed since.
        // Out-of-range values are ignored and nothing is opened.
        if (index < 0 || index >= entries.Count) return;
        OpenRecentEntry(entries[index]);
    }

    private void OpenRecentEntry(RecentEntry entry)
    {
        if (entry.Online is { } online)
        {
            _ = OpenRecentOnline(online);
            return;
        }
        var path = entry.Path ?? "";
        // A recent file that has been moved or deleted gives a warning with its file name, and
        // nothing is opened.
        if (!File.Exists(path))
        {
            ToastCenter.Warning(Loc.T("Fenetre.FichierNExiste") + Path.GetFileName(path));
            return;
        }
        OpenPgnText(PgnText.Read(path), Path.GetFileName(path), path);
    }

    private async Task OpenRecentOnline(RecentOnlineGame online)
    {
        var outcome = await RecentOnlineGameOpener.OpenAsync(
            online, NetworkReachability.IsOnline,
            async url => (await new CoreClient().GameByUrlAsync(url)).Pgn);

        // Opened carries a non-null Pgn and the other outcomes carry a Message. The null-forgiving
        // operators rely on that pairing.
        switch (outcome.Kind)
        {
            case RecentOnlineGameOpener.Kind.Opened:
                var gw = OpenGame(outcome.Pgn!, online.DisplayTitle);
                // A game reopened from an online recent entry is not linked to any library row.
                // Clearing the id keeps later saves or tags from landing on an unrelated library
                // game.
                if (gw is not null) gw.LibraryGameId = null;
                RefreshMenuChrome();
                break;
            case RecentOnlineGameOpener.Kind.Offline:
                ToastCenter.Warning(outcome.Message!);
                break;
            default:
                ToastCenter.Error(outcome.Message!);
                break;
        }
    }

    /// <summary>
    /// Ouvre « À propos » : une fenêtre simple rattachée à la principale.
    /// Centrée sur la fenêtre parente, redimensionnement verrouillé.
    /// </summary>
    private void ShowAbout()
    {
        // Only one About window is kept. While it is visible, it is brought to the front and no
        // second one is opened.
        if (_aboutWindow is { IsVisible: true })
        {
            _aboutWindow.Activate();
            return;
        }

        var dialog = new Window
        {
            Title = Loc.T("Fenetre.ProposDallenex"),
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            Background = this.FindResource("BackgroundPrimary") as IBrush,
            Content = new AboutView(),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // The reference is kept so a later request can reuse the window. A closed window is no
        // longer visible, so a fresh one is built next time.
        _aboutWindow = dialog;
        dialog.Show(this);
    }

    // ---- Bibliothèque -------------------------------------------------

    /// <summary>
    /// S'abonne aux changements de compte une seule fois : ajout, retrait, activation.
    /// </summary>
    private void ObserverLesComptes()
    {
        // The flag keeps ShowLibrary, which runs each time the library opens, from stacking
        // several handlers on the accounts collection.
        if (_comptesObserves) return;
        _comptesObserves = true;
        // Collection changes are posted to the UI dispatcher, so the refresh runs on the UI thread
        // whatever thread raised the change.
        AppSettings.Current.Accounts.CollectionChanged += (_, _) => Dispatcher.UIThread.Post(
            () =>
            {
                RefreshLibraryAccounts();
                // Sans ce rafraîchissement, la bibliothèque affichée à l'écran
                // restait sur l'état chargé au démarrage : ajouter un compte, suspendre
                // une plateforme ou retirer un pseudo ne changeait rien jusqu'au prochain
                // lancement.
                if (_library is not null)
                    ToggleAccountAndRefill();
            });
    }

    /// <summary>
    /// Passe en mode bibliothèque : onglets, barre de recherche, filtres, en-tête de
    /// colonnes et tableau dense.
    /// </summary>
    public void ShowLibrary()
    {
        ObserverLesComptes();
        var library = new LibraryView();
        // The current view is recorded before its handlers are wired. Account and store callbacks
        // check _library to decide whether to refill.
        _library = library;
        // The setting stores "hidden" while the view works with "visible", so the value is
        // inverted in both directions.
        library.SidebarVisible = !AppSettings.Current.LibrarySidebarHidden;
        library.SidebarVisibilityChanged += visible =>
            AppSettings.Current.LibrarySidebarHidden = !visible;
        library.SetTitle(Loc.T("Fenetre.Bibliotheque"));
        library.SetBackButtonVisible(false);
        library.HomeRequested += ShowWelcome;
        library.EditPositionQueryRequested += ModifierLaPositionCherchee;
        library.ClearPositionSearchRequested += EffacerLaRechercheDePosition;
        library.BackRequested += ShowWelcome;
        library.GameOpenRequested += OpenRowAt;
        library.OpenSelectedRequested += () =>
        {
            // Opening the selection opens only the first selected row. An empty selection does
            // nothing.
            if (_librarySelection.Count > 0) OpenRowAt(_librarySelection[0]);
        };
        library.SelectionChanged += sel =>
        {
            _librarySelection = sel.ToList();
            RefreshBatchBarShape();
            RefreshLibraryPreview();
        };
        library.PreviewVisibilityChanged += open => { if (open) RefreshLibraryPreview(); };
        library.ClearSelectionRequested += () =>
        {
            _librarySelection.Clear();
            RefreshBatchBarShape();
        };
        library.DeleteSelectedRequested += () => DeleteSelection();
        library.ImportPgnRequested += () => ImportLibraryAsync();
        library.ConnectAccountRequested += () => ShowAccountSheet();
        library.GamesTable.TableTrace = Trace;
        library.AnalyzeRequested += () => AnalyzeSelection();
        library.SearchTextChanged += text =>
        {
            _librarySearch = text;
            RecomposeLibrary();
        };
        library.SortRequested += (key, ascending) =>
        {
            _librarySortKey = (LibraryQuery.SortKey)key;
            _librarySortAscending = ascending;
            RecomposeLibrary();
        };
        library.SortOptionId = AppSettings.Current.LibrarySortId;
        library.SortOptionChanged += id =>
        {
            // Le choix d'affichage l'emporte sur un tri mémorisé par colonne.
            AppSettings.Current.LibrarySortId = id;
            // Clearing the column sort key lets the newly chosen sort option apply instead of the
            // last column header clicked.
            _librarySortKey = null;
            RecomposeLibrary();
        };
        library.MonthSelected += month =>
        {
            _selectedMonth = month;
            // A month change or a filter change reloads the current mode so the source query is
            // rebuilt. A search or sort only recomposes rows that are already loaded.
            _ = SwitchLibraryMode(_libraryMode);
        };
        library.FiltersChanged += filters => { _ = SwitchLibraryMode(_libraryMode); };

        // « Synchroniser mes jeux » : rafraîchit les parties des comptes.
        SurveillerLeReseau(library);
        library.RefreshRequested += () => RefreshUnified();
        library.LoadMoreRequested += () => _ = LoadMoreOnlineAsync();
        library.SaveViewNameSuggester = SuggestedViewName;
        library.SaveViewCommitted += name => CreateSavedViewFromCurrent(name);
        library.EditCurrentViewRequested += () =>
        {
            if (_place.Kind == BrowserPlaceKind.SavedView)
                EditSmartFolder(_place.Id);
        };
        library.ClearInsightsFilterRequested += () =>
        {
            _insightsCriteria = null;
            RecomposeLibrary();
        };
        library.GoToAllRequested += () => GoToPlace(BrowserPlace.All);
        library.ImportUrlRequested += () => ToastCenter.Info(Loc.T("Fenetre.ImportDepuisUrlEncore"));
        library.QueueRequested += ShowBatchProgressSheet;
        library.ManageAccountsRequested += OpenAccountSettings;
        library.ConsultPseudoRequested += () => ShowAccountSheet();
        library.AccountActiveChanged += (pill, on) =>
        {
            // Accounts are matched by Id. Persisted accounts are looked up first, then
            // session-only ones. A pill that matches neither still triggers the refill.
            var realAccount = AppSettings.Current.Accounts.FirstOrDefault(a => a.Id == pill.Id);
            if (realAccount is not null)
            {
                realAccount.IsActive = on;
            }
            else
            {
                // Un pseudo éphémère (« Charger les parties ») n'est PAS dans
                // AppSettings : il se retrouve seulement via _sessionAccounts.
                // Local seulement, volontairement : un compte transitoire ne se
                // persiste pas.
                var sessionAccount = _sessionAccounts.FirstOrDefault(a => a.Id == pill.Id);
                if (sessionAccount is not null)
                    sessionAccount.IsActive = on;
            }
            ToggleAccountAndRefill();
        };

        // Reset : filtres, recherche et mois effacés.
        library.ResetFiltersRequested += () =>
        {
            // The view resets its own filter controls, and the search text and month kept in the
            // window are cleared to match, before one recompose.
            library.ResetFilters();
            _librarySearch = string.Empty;
            _selectedMonth = null;
            RecomposeLibrary();
        };

        // Le menu contextuel de ligne reprend les commandes déjà câblées du menu Jeu,
        // appliquées au jeu de la ligne cliquée.
        library.ExportPdfRequested += () => ExportPdfReportAsync(_librarySelection);
        library.ExportPgnRequested += () => ExportSelectedPgnAsync();
        library.AddToLibraryRequested += folder => ImportOnlineSelection(false, folderId: folder);
        library.AddTagRequested += tag => ApplyTagToRows(_librarySelection, tag, toggle: false);
        library.RowsAnalyzeRequested += rows => _ = AnalyzeRows(rows);
        library.RowsForceReanalyzeRequested += rows => _ = AnalyzeRows(rows, force: true);
        library.RowsExportPdfRequested += rows => ExportPdfReportAsync(rows);
        library.RowCopyUrlRequested += CopyRowUrl;
        library.RowsMoveToFolderRequested += (rows, folder) => MoveRowsToFolder(rows, folder);
        library.RowsToggleTagRequested += (rows, tag) => ApplyTagToRows(rows, tag, toggle: true);
        library.RowsDeleteRequested += rows => DeleteRows(rows);
        library.RowsAddToLibraryRequested += (rows, folder) => ImportOnlineRows(rows, folder);

        // La colonne de lieux se pilote depuis son événement : le clic filtre tout
        // de suite, le glisser-déposer classe.
        library.PlacesSidebarControl.PlaceChosen += place => GoToPlace(place);
        library.PlacesSidebarControl.GamesDropped += OnPlaceDrop;
        Host.Content = library;
        // This subscription is undone when the view leaves the visual tree. Each new LibraryView
        // adds its own handler, so without that detach handler, store changes would recompose
        // through views that are gone.
        LibraryService.Store.Changed += OnStoreChanged;
        library.DetachedFromVisualTree += (_, _) =>
        {
            LibraryService.Store.Changed -= OnStoreChanged;
            // Fermée, la bibliothèque rend sa référence : laissée en place, elle ne
            // se rouvrait plus jamais.
            if (_library == library) _library = null;
        };
        // The load runs detached. Failures go to the log with the given message rather than
        // propagating to ShowLibrary.
        TacheDetachee.Lancer(InitialLibraryLoad(), "chargement initial de la bibliothèque",
            "La bibliothèque n'a pas pu se charger. Voir le journal.");
    }

    private async Task InitialLibraryLoad()
    {
        await LibraryService.EnsureLoadedAsync();
        // Banc (DALLENEX_AUTO_LIBIMPORT) : relit le disque et importe, seulement
        // quand la bibliothèque est vide.
        if (Services.Banc.Variable("DALLENEX_AUTO_LIBIMPORT") == "1"
            && (await LibraryService.Store.GetGamesAsync()).Count == 0)
        {
            // The scan and re-read run off the UI thread. Only the store insert is awaited back in
            // this context.
            var relue = await Task.Run(() => RelirePourImport(LibraryScanner.Scan(null)));
            await LibraryService.Store.AddGamesAsync(relue.records);
        }

        await SwitchLibraryMode("all");
        // Les parties en ligne déjà connues s'affichent tout de suite.
        EnsureOnlineGamesAsync();

        // The game list is read again here, after the optional bench import and the mode switch,
        // so an emptiness check sees the imported games.
        var all = await LibraryService.Store.GetGamesAsync();
        // Première mise en service (bibliothèque vide) : proposer les parties
        // trouvées sur le disque. Uniquement quand la bibliothèque est vide :
        // ne sollicite jamais l'import d'un existant.
        if (all.Count == 0)
        {
            var imports = await Task.Run(() => LibraryScanner.Scan());
            if (imports.Count > 0)
                OfferDesktopImport(imports);
        }

        RefreshStatus();

        // DALLENEX_AUTO_BATCH=N : soumet à la file ses N premières parties en mode Tout.
        var nBatch = Services.Banc.Variable("DALLENEX_AUTO_BATCH");
        // _benchBatchFired makes the batch submission happen only once per window, even if
        // InitialLibraryLoad runs again when the library is reopened.
        if (!_benchBatchFired && nBatch is { Length: > 0 }
            && int.TryParse(nBatch, out var rnBatch) && rnBatch > 0)
        {
            _benchBatchFired = true;
            // Switching to "all" again refreshes _visible, so the first N rows picked come from
            // the full library and not from a filtered view.
            await SwitchLibraryMode("all");
            // If N is larger than the number of visible games, Take simply returns all of them.
            var picked = _visible.Take(rnBatch).ToList();
            // DALLENEX_AUTO_BATCHFORCE=1 : purge d'abord le cache d'analyse des N parties.
            if (Services.Banc.Variable("DALLENEX_AUTO_BATCHFORCE") == "1")
                foreach (var g in picked)
                    if (g.AnalysisCacheKey is { } kAB) LibraryService.Cache.Purge(kAB);
            BatchAnalysisQueue.Shared.Enqueue(picked);
            // DALLENEX_AUTO_BATCHSHEET=1 : ouvre la fiche de progression.
            if (Services.Banc.Variable("DALLENEX_AUTO_BATCHSHEET") == "1")
                ShowBatchProgressSheet();
        }

        // DALLENEX_AUTO_ONLINE : déclenche la synchro en ligne au démarrage.
        if (Services.Banc.Variable("DALLENEX_AUTO_ONLINE") is { Length: > 0 })
            await EnsureOnlineGamesAsync();

        // DALLENEX_AUTO_ANALYZE=i,j,… : comme « Analyser » du menu contextuel —
        // attend le premier chargement, sélectionne les index donnés, puis soumet
        // comme AnalyzeRows.
        var rowSpec = Services.Banc.Variable("DALLENEX_AUTO_ANALYZE");
        if (rowSpec is { Length: > 0 })
        {
            await EnsureOnlineGamesAsync();
            // This waits at most 120 × 500 ms, about 60 s, while a unified fetch runs or nothing
            // is visible yet. After that it goes on with whatever rows are shown.
            for (var tries = 0; tries < 120 && (_unifiedFetching || _visible.Count == 0); tries++)
                await Task.Delay(500);
            // Any entry that does not parse becomes -1 and is dropped by the filter. Negative
            // indexes are dropped the same way, so "2, x,-1,5" selects rows 2 and 5.
            var picked = rowSpec.Split(',')
                .Select(s => int.TryParse(s.Trim(), out var n) ? n : -1)
                .Where(n => n >= 0)
                .ToList();
            _library?.GamesTable.SelectRows(picked);
            // The selection is propagated before AnalyzeRows runs on the same indexes.
            await Task.Delay(400); // laisse couler la propagation de la sélection
            await AnalyzeRows(picked);
        }

        // DALLENEX_AUTO_OPENFIRST=1 : ouvre la première partie de la bibliothèque et
        // réduit la fenêtre principale.
        if (Services.Banc.Variable("DALLENEX_AUTO_OPENFIRST") == "1" && all.Count > 0)
        {
            // Count > 0 is checked above, so all[0] always exists here.
            OpenLibraryGame(all[0]);
            WindowState = WindowState.Minimized;
        }
    }
    /// <summary>Compteur d'observabilité des recompositions de la table.</summary>
    public int RecompositionsDeLaTable { get; private set; }

    /// <summary>
    /// Le magasin annonce ses changements ; la bibliothèque affichée se recompose,
    /// les demandes rapprochées étant regroupées par le coalesceur.
    /// </summary>
    private void OnStoreChanged(object? sender, LibraryChangedEventArgs e)
        => Dispatcher.UIThread.Post(() =>
        {
            // A store change can arrive after the library view has closed and released its
            // reference. In that case there is nothing to recompose.
            if (_library is null) return;
            // The coalescer is created the first time it is needed and then reused. Store changes
            // that arrive close together then trigger only one RecomposeLibrary within the
            // FenetreMagasin window.
            if (_coalesceur is null)
                _coalesceur = new Coalesceur(async () => await RecomposeLibrary(),
                    Coalesceur.FenetreMagasin);
            _coalesceur.Demander();
        });
}
