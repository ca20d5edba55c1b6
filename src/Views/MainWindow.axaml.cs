/*
 * Runs the main hub window, which swaps views (welcome, studies, exercises) into its Host panel,
 * opens game windows and keeps the shared OpenGames list and the status counts in step. The
 * constructor wires menu, key, lifecycle and service events and publishes the window as the static
 * Instance, which static helpers such as GameWindowClosed and QuitApp go through. Closing the hub
 * while game windows remain only hides it. GameWindowClosed shows it again once the last game
 * window is gone, unless QuitApp has set the quit flag first. Hub counts and the resume offer are
 * computed asynchronously and posted back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Views;
using Dallenex.Windows.Views.Chrome;
using Dallenex.Windows.Views.Exercises;
using Dallenex.Windows.Views.Insights;
using Dallenex.Windows.Views.Library;
using Dallenex.Windows.Views.Sheets;
using Dallenex.Windows.Views.Settings;
using Dallenex.Windows.Views.Studies;
using Dallenex.Windows.Views.Training;
using Dallenex.Windows.Views.Welcome2;
using static Dallenex.Windows.Services.LibraryScanner;

namespace Dallenex.Windows.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>Opera Game, Morphy (1858), used as the demo game.</summary>
        private const string OperaGame =
            "1. e4 e5 2. Nf3 d6 3. d4 Bg4 4. dxe5 Bxf3 5. Qxf3 dxe5 6. Bc4 Nf6 7. Qb3 Qe7 "
            + "8. Nc3 c6 9. Bg5 b5 10. Nxb5 cxb5 11. Bxb5+ Nbd7 12. O-O-O Rd8 13. Rxd7 Rxd7 "
            + "14. Rd1 Qe6 15. Bxd7+ Nxd7 16. Qb8+ Nxb8 17. Rd8# 1-0";

        /// <summary>
        /// Set by the constructor. Static members such as GameWindowClosed and QuitApp reach the
        /// hub through it, and treat it as absent while it is null.
        /// </summary>
        public static MainWindow? Instance { get; private set; }

        // --- library window ---
        private IReadOnlyList<ScannedGame> _scanned = Array.Empty<ScannedGame>();

        // --- settings window ---
        private Window? _settingsWindow;

        /// <summary>
        /// Built in the constructor from the chrome menu and this window.
        /// </summary>
        private readonly MenuEdition _edition;
        private Window? _aboutWindow;
        private LibraryView? _library;
        private SmartFolderCriteriaRecord? _insightsCriteria;
        private string? _libraryMode;
        private List<LibraryGameRecord> _visible = new();
        private List<int> _librarySelection = new();
        private string _librarySearch = string.Empty;
        private LibraryQuery.SortKey? _librarySortKey;
        private bool _librarySortAscending;
        private YearMonth? _selectedMonth;
        private bool _comptesObserves;
        private bool _benchBatchFired;
        private Coalesceur? _coalesceur;
        private readonly List<LibraryAccount> _sessionAccounts = new();
        private string? _sessionToken;
        private object? _onlineImportPanel;
        private BatchProgressSheet? _batchSheet;
        private Avalonia.Controls.Border? _batchSheetVeil;
        private InsightsView? _insights;
        private CancellationTokenSource? _insightsRecompute;
        private BrowserPlace _place = BrowserPlace.All;
        private bool _clearSelectionOnNextPaint;
        private Dictionary<Guid, int>? _positionPlies;
        private HashSet<Guid>? _positionGameIds;
        private CancellationTokenSource? _positionEnLigne;
        private string? _rechercheArmee;
        private CancellationTokenSource? _previewCancel;
        private readonly Dictionary<string, List<OnlineGameDto>> _onlineByAccount = new();
        private readonly HashSet<string> _onlineFetched = new();
        private IReadOnlySet<Guid> _ephemeralIds = new HashSet<Guid>();
        private bool _unifiedFetching;
        private int _onlinePage = 1;
        private const int OnlinePageSize = 50;
        private const int OnlineMonthsPerPage = 3;
        private const int OnlineMaxMonths = 24;
        private bool _onlineHistoryExhausted;
        private int _onlineFetchCalls;
        private bool _reseauSurveille;
        private ImportLichessStudySheet? _studySheet;
        private Avalonia.Controls.Border? _studySheetVeil;
        private readonly Dictionary<Guid, LichessStudyChapter> _studyChapters = new();
        private string? _studyName;
        private Guid? _importedFolder;
        private int _importedCount;
        private OpenGameUrlSheet? _urlSheet;
        private Avalonia.Controls.Border? _urlSheetVeil;
        private const string PackExtension = "dallenex";

        // --- game windows ---
        public static IReadOnlyList<GameWindow> FenetresDePartie => OpenGames;

        /// <summary>
        /// Wiring order matters here: named controls must exist before events are attached, and the
        /// welcome view is installed last so the window never opens empty.
        /// </summary>
        public MainWindow()
        {
            // Creates the named controls (Chrome, Status, Host) that every later line of the
            // constructor dereferences.
            InitializeComponent();
            // Published before any handler can fire, so callbacks routed through Instance find
            // this window.
            Instance = this;
            _edition = new MenuEdition(Chrome.Menu, this);
            Chrome.Menu.CommandInvoked += OnMenuCommand;
            KeyDown += OnWindowKeyDown;
            // Both handlers are on the same KeyDown event and run in subscription order, so the
            // window's own key handling runs before the menu's gesture handling.
            KeyDown += Chrome.Menu.LancerGeste;
            // OnHubClosing may cancel the close and hide the window instead.
            Closing += OnHubClosing;
            Closed += OnWindowClosed;
            Opened += InstallDiagnostics;
            Opened += RefreshServiceState;
            // Runs after the window is shown: onboarding first if not yet seen, then the optional
            // automatic actions keyed by the named Banc.Variable values.
            Opened += (_, _) =>
            {
                if (!AppSettings.Current.OnboardingSeen) ShowOnboarding();
                // The demo flag is true only when the DALLENEX_AUTO_DEMO value is exactly "1"; any
                // other value, including null, gives false.
                RunAutoPage(Banc.Variable("DALLENEX_AUTO_PAGE"), Banc.Variable("DALLENEX_AUTO_DEMO") == "1");
                // The property pattern requires a non-null string of length at least one, so a
                // missing or empty value skips the import.
                if (Banc.Variable("DALLENEX_AUTO_LICHESS") is { Length: > 0 } etude) RunAutoLichessImport(etude);
                // The export task is started and discarded; its completion is not awaited here.
                if (Banc.Variable("DALLENEX_AUTO_PDF") is { Length: > 0 } pdf) _ = BenchExportPdf(pdf);
            };
            PropertyChanged += (_, e) =>
            {
                // Re-runs on every WindowState change, so maximising, restoring or minimising each
                // adjusts the margin.
                if (e.Property == WindowStateProperty) AdjustMarginForState(WindowState);
            };
            ToastCenter.Published += OnToast;
            BatchAnalysisQueue.Shared.Changed += OnBatchQueueChanged;
            BatchAnalysisQueue.Shared.Finished += OnBatchQueueFinished;
            Status.BatchTapped += ShowBatchProgressSheet;
            VeilleDuService.Change += OnServiceChange;
            AppSettings.Current.PropertyChanged += OnSettingsPropertyChanged;
            // The license is attached before the menu is refreshed and the welcome view is built.
            AttachLicense();
            RefreshMenuChrome();
            ShowWelcome();
            RefreshStatus();
        }

        /// <summary>
        /// Resolves the games for a folder or a saved view, then hands them to
        /// StartOpeningDrillOnGamesAsync. Any other place kind, or a saved view whose record no
        /// longer exists, returns silently without starting a drill.
        /// </summary>
        private async Task StartOpeningDrillAsync(BrowserPlace place, string label)
        {
            List<LibraryGameRecord> games;
            if (place.Kind == BrowserPlaceKind.Folder)
            {
                games = (await LibraryService.Store.GetGamesInFolderAsync(place.Id)).ToList();
            }
            else if (place.Kind == BrowserPlaceKind.SavedView)
            {
                SmartFolderRecord? smart = LibraryService.Store.SmartFolders.Get(place.Id);
                if (smart is null)
                {
                    return;
                }
                List<LibraryGameRecord> all = (await LibraryService.Store.GetGamesAsync()).ToList();
                // The analysed set is built from every game so that the saved-view criteria can
                // filter on analysis state along with the user's own usernames.
                HashSet<Guid> analysed = all.Where(IsRecordAnalyzed).Select(r => r.Id).ToHashSet();

                games = SmartFolderStore.Apply(all, smart.Criteria, analysed, MyUsernames());
            }
            else
            {
                return;
            }
            await StartOpeningDrillOnGamesAsync(games, label);
        }

        /// <summary>
        /// Reloads the study store before the lookup, so a study file written since the last load
        /// is found. The path comparison ignores case.
        /// </summary>
        private void TrainStudyAtPath(string path)
        {
            LibraryService.Studies.Reload();
            var entry = LibraryService.Studies.Entries
                .FirstOrDefault(e => string.Equals(e.FilePath, path, StringComparison.OrdinalIgnoreCase));
            if (entry is null)
            {
                // The unknown path is appended to the localized message.
                ToastCenter.Error(Loc.T("Fenetre.EtudeInconnueMagasin") + path);
                return;
            }
            var spec = new TrainingStudySpec(
                entry.FilePath,
                null,
                entry.Id,
                entry.StudyColor switch
                {
                    StudySide.White => TrainedSide.White,
                    StudySide.Black => TrainedSide.Black,
                    _ => null
                },
                entry.Title);
            // OpenGame returns null when the license is blocked, so training starts only if a
            // window was actually created.
            var window = OpenGame(PgnText.Read(path), entry.Title, path);
            window?.ShowTraining(new TrainingRequest(new[] { spec }, entry.Title, false, null, false, false, null, false, false));
        }

        /// <summary>
        /// Resets the hub to the welcome view before opening the fixed demo game, which has no
        /// source path.
        /// </summary>
        private GameWindow? OpenDemo()
        {
            ShowWelcome();
            return OpenGame(OperaGame, "Morphy — Partie de l'Opéra (1858)", null);
        }

        /// <summary>
        /// Refuses to open anything while the license snapshot is blocked: it shows an error toast,
        /// opens license settings and returns null. Otherwise the window is added to OpenGames
        /// before it is shown, so the status refresh that follows already counts it.
        /// </summary>
        public GameWindow? OpenGame(string pgn, string title, string? sourcePath = null, bool liveGame = false, int? plyDOuverture = null, PartieDeConteneur? origineConteneur = null)
        {
            if (Services.Licensing.LicenseManager.Shared.Snapshot.IsBlocked)
            {
                ToastCenter.Error(Loc.T("Fenetre.DallenexVerrouille"));
                OpenLicenseSettings();
                return null;
            }
            var gameWindow = new GameWindow(pgn, title, sourcePath, liveGame, origineConteneur, plyDOuverture);
            OpenGames.Add(gameWindow);
            gameWindow.Show();
            RefreshStatus();
            return gameWindow;
        }

        /// <summary>
        /// Called as each game window goes away. It removes the window and refreshes counts, and it
        /// rebuilds a visible welcome view so that its resume block and counts match the windows
        /// that remain.
        /// </summary>
        public static void GameWindowClosed(GameWindow window)
        {
            OpenGames.Remove(window);
            Instance?.RefreshStatus();
            if (Instance is { IsVisible: true } host && host.Host.Content is Welcome2View)
            {
                host.ShowWelcome();
            }
            // A hub hidden by OnHubClosing comes back once the last game window is gone, so the
            // application never sits with no visible window; not while quitting, the hub is closed.
            if (OpenGames.Count == 0 && Instance is { IsVisible: false, _quitte: false })
            {
                Instance.ShowHub();
            }
        }

        /// <summary>
        /// Set only by QuitApp. While it is true, OnHubClosing lets the close proceed and
        /// GameWindowClosed no longer brings the hub back.
        /// </summary>
        private bool _quitte;

        /// <summary>
        /// A close request is honoured when quitting or when no game window is open. Otherwise it
        /// is cancelled and the hub is hidden, and GameWindowClosed shows it again later.
        /// </summary>
        private void OnHubClosing(object? sender, WindowClosingEventArgs e)
        {
            if (_quitte || OpenGames.Count == 0)
            {
                return;
            }
            e.Cancel = true;
            Hide();
        }

        /// <summary>
        /// Shows and restores the hub if it is hidden or minimised, rebuilds the welcome view and
        /// brings the window to the front.
        /// </summary>
        public void ShowHub()
        {
            if (!IsVisible)
            {
                Show();
            }
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            ShowWelcome();
            Activate();
        }

        /// <summary>
        /// The flag is set before shutdown so that OnHubClosing does not cancel the hub's close
        /// during it. Without a classic desktop lifetime, closing the hub is the fallback.
        /// </summary>
        public static void QuitApp()
        {
            if (Instance is not null)
            {
                Instance._quitte = true;
            }
            if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
            {
                lifetime.Shutdown();
            }
            else
            {
                Instance?.Close();
            }
        }

        /// <summary>
        /// Pushes the same two counts, open games and scanned games, to the status bar and to each
        /// game window. The engine label is reset only while the batch queue is idle, so a running
        /// batch keeps its own status text.
        /// </summary>
        private void RefreshStatus()
        {
            Status.SetCounts(OpenGames.Count, _scanned.Count);
            if (!BatchAnalysisQueue.Shared.IsRunning)
            {
                Status.SetEngineStatus("Stockfish");
            }
            foreach (GameWindow gameWindow in OpenGames)
            {
                gameWindow.SetOpenCounts(OpenGames.Count, _scanned.Count);
            }
        }

        // --- views ---

        public void ShowWelcome()
        {
            // Leaving for the welcome view drops any insights filter.
            _insightsCriteria = null;
            // A new view is built on every call, so every handler below is attached to that fresh
            // instance only.
            var welcome = new Welcome2View();
            welcome.BrowseGamesRequested += (_, _) => ShowLibrary();
            welcome.OpenPgnRequested += async (_, _) => await OpenPgnGameAsync();
            welcome.NewGameRequested += (_, _) => NewGame();
            welcome.OpenFromUrlRequested += (_, _) => ShowOpenUrlSheet();
            welcome.DemoRequested += (_, _) => OpenGame(OperaGame, "Morphy — Partie de l'Opéra (1858)", null);
            welcome.StudiesRequested += (_, _) => ShowStudies();
            welcome.ExercisesRequested += (_, _) => ShowExercises();
            welcome.ImportStudiesRequested += (_, _) => ShowStudies(importOnEntry: true);
            welcome.InstallPackRequested += (_, _) => InstallPackAsync();
            welcome.ImportLichessStudyRequested += (_, _) => ShowImportLichessStudySheet();
            welcome.StatsRequested += (_, _) => ShowInsights();
            welcome.SettingsRequested += (_, _) => ShowSettings();
            welcome.RecentRequested += (_, entry) => OpenRecentEntry(entry);
            // Clears the stored recents, then refreshes both the list on this view and the menu
            // chrome, which shows the same entries.
            welcome.ClearRecentsRequested += (_, _) =>
            {
                RecentGames.Clear();
                welcome.SetRecents(RecentGames.All());
                RefreshMenuChrome();
            };
            welcome.SetRecents(RecentGames.All());
            CablerBlocsConditionnels(welcome);
            Host.Content = welcome;
            // Not awaited: the counts fill in once the asynchronous summary completes.
            FillWelcomeCounts(welcome);
        }

        /// <summary>
        /// Subscribes the welcome view to batch progress and unsubscribes when it leaves the visual
        /// tree, so replaced welcome views stop receiving updates. It calls the handler once
        /// straight away to show the current state.
        /// </summary>
        private void CablerBlocsConditionnels(Welcome2View welcome)
        {
            void AfficherProgressionAnalyse() => RefreshWelcomeBatchProgress(welcome);
            BatchAnalysisQueue.Shared.Changed += AfficherProgressionAnalyse;
            welcome.DetachedFromVisualTree += (_, _) => BatchAnalysisQueue.Shared.Changed -= AfficherProgressionAnalyse;
            AfficherProgressionAnalyse();
            // With game windows open, the resume block offers the newest one. Otherwise the most
            // recent file is checked asynchronously for an unfinished game.
            if (OpenGames.Count > 0)
            {
                welcome.SetResume(OpenGames[^1].Title, Loc.T("Accueil.PartieEnCours"));
                welcome.ResumeRequested += (_, _) => Reprendre();
            }
            else
            {
                _ = ProposerDeReprendreUnRecent(welcome);
            }
        }

        /// <summary>
        /// Walks OpenGames from newest to oldest. A window whose Show throws
        /// InvalidOperationException is dropped from the list and the next one is tried, and the
        /// first window that shows returns.
        /// </summary>
        private void Reprendre()
        {
            for (int i = OpenGames.Count - 1; i >= 0; i--)
            {
                GameWindow gameWindow = OpenGames[i];
                try
                {
                    gameWindow.Show();
                    gameWindow.Activate();
                }
                catch (InvalidOperationException)
                {
                    OpenGames.RemoveAt(i);
                    continue;
                }
                return;
            }

            // With no usable window left, the latest recent entry is opened only if it has a path
            // or is an online game.
            RecentEntry dernier = RecentGames.All().FirstOrDefault();
            if (!string.IsNullOrEmpty(dernier.Path) || dernier.IsOnline)
            {
                OpenRecentEntry(dernier);
            }
        }

        /// <summary>
        /// Offers to resume only a local recent file. It reads the first 4096 bytes on a worker
        /// thread and looks for an exact [Result "*"] tag. A file tagged [Result "1-0"] gets no
        /// offer, and neither does one whose tag lies past that first block. Any read error also
        /// drops the offer silently.
        /// </summary>
        private static async Task ProposerDeReprendreUnRecent(Welcome2View welcome)
        {
            RecentEntry dernier = RecentGames.All().FirstOrDefault();
            if (dernier.IsOnline || string.IsNullOrEmpty(dernier.Path))
            {
                return;
            }

            string chemin = dernier.Path!;
            bool enCours;
            try
            {
                enCours = await Task.Run(() =>
                {
                    using (FileStream stream = File.OpenRead(chemin))
                    {
                        byte[] buffer = new byte[4096];
                        int lus = stream.Read(buffer, 0, buffer.Length);
                        return Encoding.UTF8.GetString(buffer, 0, lus).Contains("[Result \"*\"]", StringComparison.Ordinal);
                    }
                });
            }
            catch (Exception)
            {
                return;
            }
            if (!enCours)
            {
                return;
            }

            // The resume block and its handler are attached on the UI thread.
            Dispatcher.UIThread.Post(() =>
            {
                welcome.SetResume(dernier.Title, dernier.Subtitle);
                welcome.ResumeRequested += (_, _) => Instance?.OpenRecentEntry(dernier);
            });
        }

        /// <summary>Counts the games shown on the hub. The summary is computed on a worker thread.</summary>
        private static async Task FillWelcomeCounts(Welcome2View welcome)
        {
            // Loads the library before reading its games, so the total is not taken from an empty
            // store.
            await LibraryService.EnsureLoadedAsync();
            var games = await LibraryService.Store.GetGamesAsync();

            // Account keys are collected before switching to the worker thread, which then only
            // computes the visible keys and the summary.
            List<string> comptes = ClesDesComptesActifs();
            (int parties, double precisionMoyenne) resume = await Task.Run(() =>
            {
                HashSet<string> cles = PartiesVisibles.Cles(games, OnlineKeys.KeysOfAccounts(comptes));

                return LibraryService.Cache.WelcomeSummary(cles);
            });
            // Passes the total game count together with the count and mean precision over the
            // visible games only.
            Dispatcher.UIThread.Post(() => welcome.SetCounts(games.Count, resume.parties, resume.precisionMoyenne));
        }

        /// <summary>
        /// Builds a fresh studies view and places it in Host. The import picker and new-study
        /// actions run only after the view is installed, and only when their flags are set.
        /// </summary>
        public void ShowStudies(bool importOnEntry = false, bool newStudyOnEntry = false)
        {
            var studies = new StudiesBrowserView();
            studies.HomeRequested += (_, _) => ShowWelcome();
            studies.StudyOpenRequested += (path, title) =>
            {
                try
                {
                    // Reading or opening a study that fails shows the exception message in an
                    // error toast instead of propagating.
                    OpenGame(PgnText.Read(path), title, path);
                }
                catch (Exception ex)
                {
                    ToastCenter.Error(Loc.T("Fenetre.EtudeIllisible") + ex.Message);
                }
            };
            studies.SnapshotsRequested += entry => ShowStudySnapshots(entry);
            studies.FileImportRequested += (nom, parties) => ShowImportStudiesFromFileSheet(nom, parties);
            studies.TrainingRequested += req => LaunchTrainingStudy(req);
            studies.ImportLichessRequested += (_, _) => ShowImportLichessStudySheet();
            studies.StudyStatsRequested += ShowRepertoireStats;
            Host.Content = studies;
            if (importOnEntry)
            {
                studies.ImportStudiesFromPicker();
            }
            if (newStudyOnEntry)
            {
                studies.CreerUneEtude();
            }
        }

        /// <summary>Switches to the exercise tab. Same mechanics as the studies tab: no second window, the host panel changes content.</summary>
        public void ShowExercises()
        {
            // A fresh exercises view returns to the welcome view through its home request.
            var exercises = new ExercisesBrowserView();
            exercises.HomeRequested += ShowWelcome;
            WireExercisesView(exercises);
            Host.Content = exercises;
        }

        /// <summary>Saves a `[SetUp "1"]` exercise holding the given position in the exercises library.</summary>
        public void CaptureExerciseFromFen(string fen, string? title)
        {
            // Builds a single-position exercise PGN with a `*` result and saves it. A blank title
            // falls back to a localized default name, and a save failure surfaces as an error
            // toast with the exception message.
            var bibliotheque = LibraryService.Exercises;
            string nom = string.IsNullOrWhiteSpace(title) ? Loc.T("Exercices.PositionCapturee") : title!;
            string[] morceaux = fen.Split(' ');
            // The side to move comes from the second FEN field. "8/8/8/8/8/8/8/K6k b - - 0 1"
            // gives "Noirs", while a FEN holding only the board field gives "Blancs".
            string trait = morceaux.Length >= 2 && morceaux[1] == "b" ? "Noirs" : "Blancs";
            string pgn =
                $"[Event \"{nom}\"]\n[Site \"Régence\"]\n[Result \"*\"]\n"
                + $"[Type \"Study\"]\n[SetUp \"1\"]\n[FEN \"{fen}\"]\n"
                + $"[Solver \"{trait}\"]\n\n*\n";
            try
            {
                bibliotheque.Save(pgn, nom, null);
                ToastCenter.Success(Loc.T("Exercices.PositionAjoutee"));
            }
            catch (Exception ex)
            {
                ToastCenter.Error(ex.Message);
            }
        }

        private string? CurrentDisplayFen => null;

        public void ShowStudySnapshotsFor(StudyEntry entry) => ShowStudySnapshots(entry);

        /// <summary>
        /// Opens a fixed-size 520×520 snapshots window owned by the hub and centred on it.
        /// Show(this) keeps it non-modal. The background resource is applied only if it resolves to
        /// a brush.
        /// </summary>
        private void ShowStudySnapshots(StudyEntry entry)
        {
            var sheet = new StudySnapshotsSheet();
            var window = new Window
            {
                Title = "Instantanés — " + entry.Title,
                Width = 520,
                Height = 520,
                CanResize = false,
                Background = this.FindResource("BackgroundPrimary") as Avalonia.Media.IBrush,
                Content = sheet,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            // Handlers are wired before the title is set and before the window is shown.
            WireStudySnapshots(sheet, entry, window);
            sheet.SetStudyTitle(entry.Title);
            window.Show(this);
        }

        /// <summary>Copie un texte (une adresse de partie) dans le presse-papiers.</summary>
        public async Task CopierVersPressePapiersAsync(string texte)
        {
            // Without a clipboard the method returns with no toast.
            if (Clipboard is not { } presse) return;
            await presse.SetTextAsync(texte);
            ToastCenter.Info(Loc.T("Fenetre.UrlCopiee"));
        }

        /// <summary>Un réglage de retour visuel a changé : chaque partie ouverte se redessine.</summary>
        public void RefreshFeedback()
        {
            // Each open game window redraws its feedback in turn.
            foreach (GameWindow gameWindow in OpenGames)
            {
                gameWindow.RefreshFeedback();
            }
        }
    }
}
