/*
 * Main part of the game window. It remembers the window size in AppSettings, keeps menu items
 * enabled and checked in step with the session, and routes menu commands to the session, to
 * MainWindow or to local save and export actions. ShowSession creates the SessionView lazily from
 * _pgn, _fallbackTitle, _liveGame and the opening properties, and subscribes to its events so
 * menus refresh on the UI thread. The save and export methods are async void; each one catches its
 * own errors and reports them through ToastCenter, whose messages appear only in the active
 * window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Services.PdfReport;
using Dallenex.Windows.Views.Chrome;
using Dallenex.Windows.Views.MoveList;
using Dallenex.Windows.Views.Training;
using Dallenex.Windows.Localization;

namespace Dallenex.Windows.Views;

public partial class GameWindow : Window
{
    /// <summary>Reprend la taille retenue de la dernière fenêtre de partie.</summary>
    private void RestaurerTaille()
    {
        var w = AppSettings.Current.GameWindowWidth;
        var h = AppSettings.Current.GameWindowHeight;
        // Zero or negative stored values mean no size was retained, so the window keeps its
        // default size.
        if (w <= 0 || h <= 0) return;
        // Stored sizes are raised to the current minimum; for example, a stored width of 500 with
        // a MinWidth of 800 opens at 800.
        Width = Math.Max(w, MinWidth);
        Height = Math.Max(h, MinHeight);
    }

    /// <summary>Taille retenue pour les fenêtres suivantes — à l'état normal seulement.</summary>
    private void RetenirTaille()
    {
        // Maximized, full-screen and minimized sizes are never recorded, so a restore only ever
        // gets a normal-state size.
        if (WindowState != WindowState.Normal) return;
        var w = Math.Round(Width);
        var h = Math.Round(Height);
        if (w < MinWidth || h < MinHeight) return;
        // Each dimension is assigned only when it differs from the stored value by at least one
        // pixel after rounding.
        if (Math.Abs(AppSettings.Current.GameWindowWidth - w) >= 1) AppSettings.Current.GameWindowWidth = w;
        if (Math.Abs(AppSettings.Current.GameWindowHeight - h) >= 1) AppSettings.Current.GameWindowHeight = h;
    }

    private void RefreshTreeMenus()
    {
        // Without a session, the default tuple is all false, which disables every tree command.
        // The first value drives Delete Move and the six annotations, the second the variation
        // commands, the third Keep and Discard Preview, and the fourth Clear Annotation.
        var (navigue, clic, cloture, modification) = _session?.EtatDesCommandesDArbre() ?? default;
        var menu = Chrome.Menu;
        menu.SetEnabled(MenuCommand.DeleteMove, navigue);
        menu.SetEnabled(MenuCommand.DeleteVariation, clic);
        menu.SetEnabled(MenuCommand.PromoteToMainLine, clic);
        menu.SetEnabled(MenuCommand.PromoteVariation, clic);
        foreach (var glyphe in new[]
        {
            MenuCommand.AnnotateGood, MenuCommand.AnnotateMistake, MenuCommand.AnnotateBrilliant,
            MenuCommand.AnnotateBlunder, MenuCommand.AnnotateInteresting, MenuCommand.AnnotateDubious,
        })
            menu.SetEnabled(glyphe, navigue);
        menu.SetEnabled(MenuCommand.AnnotationClear, modification);
        menu.SetEnabled(MenuCommand.KeepVariation, cloture);
        menu.SetEnabled(MenuCommand.DiscardPreview, cloture);
    }

    public void RefreshPositionSearchMenu()
    {
        // Enabled only when MainWindow exists and reports a position search in progress.
        Chrome.Menu.SetEnabled(MenuCommand.ReturnToPositionSearch, MainWindow.Instance?.RechercheDePositionArmee == true);
    }

    private void RefreshTextScaleMenu()
    {
        var menu = Chrome.Menu;
        // Uses the session's scale, or the app setting when there is no session. Each preset is
        // compared through CransDeTexte.Meme, not with ==.
        var echelle = _session?.CurrentTextScale ?? AppSettings.Current.TextScale;
        menu.SetChecked(MenuCommand.TextScaleNormal, CransDeTexte.Meme(echelle, 1.0));
        menu.SetChecked(MenuCommand.TextScaleLarge, CransDeTexte.Meme(echelle, 1.15));
        menu.SetChecked(MenuCommand.TextScaleXLarge, CransDeTexte.Meme(echelle, 1.30));
    }

    /// <summary>
    /// Runs after DocumentLoaded and after a clock refresh. The commands that are always valid are
    /// switched on first; then the groups that depend on state are re-evaluated.
    /// </summary>
    private void EnableSessionMenus()
    {
        var menu = Chrome.Menu;
        menu.SetEnabled(MenuCommand.FlipBoard, true);
        menu.SetEnabled(MenuCommand.AnalyzeGame, true);
        menu.SetEnabled(MenuCommand.CopyPgn, true);
        menu.SetEnabled(MenuCommand.CopyFen, true);
        menu.SetEnabled(MenuCommand.EditComment, true);
        menu.SetEnabled(MenuCommand.CloseGame, true);
        menu.SetEnabled(MenuCommand.ToggleInspector, true);
        menu.SetEnabled(MenuCommand.ToggleExplorer, true);
        menu.SetEnabled(MenuCommand.Save, true);
        menu.SetEnabled(MenuCommand.SaveAs, true);
        menu.SetEnabled(MenuCommand.SaveToLibrary, true);
        menu.SetEnabled(MenuCommand.SaveAsStudy, true);
        menu.SetEnabled(MenuCommand.CopyPositionImage, true);
        menu.SetEnabled(MenuCommand.SavePositionImage, true);
        menu.SetEnabled(MenuCommand.TextScaleIncrease, true);
        menu.SetEnabled(MenuCommand.TextScaleDecrease, true);
        menu.SetEnabled(MenuCommand.TextScaleNormal, true);
        menu.SetEnabled(MenuCommand.TextScaleLarge, true);
        menu.SetEnabled(MenuCommand.TextScaleXLarge, true);
        RefreshTextScaleMenu();
        RefreshTreeMenus();
        menu.SetEnabled(MenuCommand.RefreshChesscomClocks, PeutRafraichirLesHorloges());
        menu.SetEnabled(MenuCommand.StudySnapshots, EtudeOuverte() is not null);
        RefreshMistakeMenus();
    }

    /// <summary>La part d'étude du document ouvert, s'il en a une.</summary>
    private StudyEntry? EtudeOuverte()
        => SourcePath is { Length: > 0 } path
            ? LibraryService.Studies.Entries.FirstOrDefault(e =>
                string.Equals(e.FilePath, path, StringComparison.OrdinalIgnoreCase))
            : null;

    /// <summary>Enregistre la partie ouverte comme étude dans « Mes études ».</summary>
    private void EnregistrerCommeEtude()
    {
        // Without a session, nothing happens.
        if (_session is null) return;
        // A game with no moves is refused with a warning, and no study is created.
        if (_session.MoveCount == 0)
        {
            ToastCenter.Warning(Loc.T("Fenetre.PartieVideJoueMoins"));
            return;
        }
        try
        {
            var pgn = _session.CurrentPgn;
            var blancs = Nom(StudiesStore.ExtractHeaderTag(pgn, "White"));
            var noirs = Nom(StudiesStore.ExtractHeaderTag(pgn, "Black"));
            // The title is built from the White and Black names, with "?" for a missing side. For
            // example, White "X" with Black "?" gives "Étude · X vs ?". When both are missing, the
            // localised default is used.
            var titre = blancs.Length > 0 || noirs.Length > 0
                ? "Étude · " + (blancs.Length == 0 ? "?" : blancs) + " vs " + (noirs.Length == 0 ? "?" : noirs)
                : Loc.T("Fenetre.EtudeImportee");
            LibraryService.Studies.Save(AvecTagsDEtude(pgn, titre), titre);
            ToastCenter.Success($"Étude « {titre} » créée");
        }
        catch (Exception ex) { ToastCenter.Error(Loc.T("Fenetre.EchecCreationEtude") + ex.Message); }
    }

    /// <summary>Valeur du tag, vide s'il est absent ou anonyme (« ? »).</summary>
    private static string Nom(string? tag) => tag is { Length: > 0 } t and not "?" ? t : "";

    /// <summary>
    /// Pose le titre dans Event et la marque Type « Study » dans les en-têtes
    /// du PGN, en les ajoutant s'ils manquent.
    /// </summary>
    private static string AvecTagsDEtude(string pgn, string titre)
    {
        // Double quotes in the title become apostrophes, so the Event value stays a single quoted
        // token.
        var safe = titre.Replace("\"", "'");
        var lines = new List<string>();
        var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int i = 0;
        // CRLF is normalised to LF; the result is joined with \n.
        var raw = pgn.Replace("\r\n", "\n").Split('\n');
        for (; i < raw.Length; i++)
        {
            var line = raw[i];
            // The header block is the leading run of lines starting with "["; the first other
            // line, blank or movetext, ends the scan, and i keeps its index.
            if (!line.StartsWith("[", StringComparison.Ordinal)) break;
            // The tag name is the text after "[" up to the first space; for example, [White "A"]
            // gives White.
            var name = line.Length > 1 ? line[1..].Split(' ', 2)[0] : "";
            // Every Event line is rewritten with the title and every Type line is forced to Study;
            // name matching ignores case.
            if (name.Equals("Event", StringComparison.OrdinalIgnoreCase))
                line = "[Event \"" + safe + "\"]";
            if (name.Equals("Type", StringComparison.OrdinalIgnoreCase))
                line = "[Type \"Study\"]";
            tags.Add(name);
            lines.Add(line);
        }
        // A missing Event is inserted at the top and a missing Type after the last header. For
        // example, [White "A"], "", "1. e4 *" becomes [Event], [White "A"], [Type "Study"], "",
        // "1. e4 *".
        if (!tags.Contains("Event")) lines.Insert(0, "[Event \"" + safe + "\"]");
        if (!tags.Contains("Type")) lines.Add("[Type \"Study\"]");
        // Everything from the first non-header line on is appended unchanged.
        lines.AddRange(raw[i..]);
        return string.Join("\n", lines);
    }

    public void OuvrirInstantanesDeLEtude() => OuvrirInstantanes();

    private void OuvrirInstantanes()
    {
        // Does nothing when the open document is not a known study.
        if (EtudeOuverte() is { } etude)
            MainWindow.Instance?.ShowStudySnapshotsFor(etude);
    }

    private async void Save()
    {
        if (_session is null) return;
        var path = SourcePath;
        // A document with no file path falls through to the Save As dialog.
        if (path is null || path.Length == 0)
        {
            SaveAs();
            return;
        }
        try
        {
            // The writer receives the path, the current PGN and the container origin; a result of
            // PartieIntrouvable gives an error toast and no success toast.
            if (await EcrivainPgn.EcrireAsync(path, _session.CurrentPgn, OrigineConteneur)
                == ResultatEcriturePgn.PartieIntrouvable)
            {
                ToastCenter.Error(Loc.T("Fenetre.PartieIntrouvableDansFichier"));
                return;
            }
            ToastCenter.Success(Loc.T("Fenetre.PartieEnregistree") + Path.GetFileName(path));
        }
        catch (Exception ex)
        {
            ToastCenter.Error(Loc.T("Fenetre.EnregistrementImpossible") + ex.Message);
        }
    }

    private async void ExportPgnWithAnalysis()
    {
        // Needs an available analysis, the same condition RefreshMistakeMenus uses to enable this
        // command.
        if (_session is null || !_session.IsAnalysisAvailable) return;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Fenetre.ExporterPgnAvecAnalyse"),
            SuggestedFileName = SuggestedFileName() + "-analyse.pgn",
            DefaultExtension = "pgn",
            FileTypeChoices = new[] { new FilePickerFileType("Parties PGN") { Patterns = new[] { "*.pgn" } } },
        });
        if (file is null) return;
        try
        {
            // The export PGN is built only after a file has been chosen.
            var pgn = await _session.PgnPourExportAsync();
            await using var stream = await file.OpenWriteAsync();
            await using var writer = new StreamWriter(stream);
            await writer.WriteAsync(pgn);
            ToastCenter.Success(Loc.T("Fenetre.PartieEnregistree") + file.Name);
        }
        catch (Exception ex) { ToastCenter.Error(Loc.T("Fenetre.EnregistrementImpossible") + ex.Message); }
    }

    private async void SaveAs()
    {
        // Always asks for a file and writes the plain current PGN, without the export analysis.
        if (_session is null) return;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Fenetre.EnregistrerPgn"),
            SuggestedFileName = SuggestedFileName() + ".pgn",
            DefaultExtension = "pgn",
            FileTypeChoices = new[] { new FilePickerFileType("Parties PGN") { Patterns = new[] { "*.pgn" } } },
        });
        if (file is null) return;
        try
        {
            await using var stream = await file.OpenWriteAsync();
            await using var writer = new StreamWriter(stream);
            await writer.WriteAsync(_session.CurrentPgn);
            ToastCenter.Success(Loc.T("Fenetre.PartieEnregistree") + file.Name);
        }
        catch (Exception ex)
        {
            ToastCenter.Error(Loc.T("Fenetre.EnregistrementImpossible") + ex.Message);
        }
    }

    private async void SaveToLibrary()
    {
        if (_session is null) return;
        if (_session.MoveCount == 0)
        {
            ToastCenter.Warning(Loc.T("Fenetre.PartieVideJoueMoins"));
            return;
        }
        try
        {
            // La bibliothèque charge au plus tard ici — la fenêtre peut
            // précéder la première visite de Mes parties.
            await LibraryService.EnsureLoadedAsync();
            var record = LibraryService.RecordFromPgn(_session.CurrentPgn);
            var saved = await LibraryService.Store.AddGameAsync(record);
            // A null result from AddGameAsync means the game is already in the library; the user
            // gets an information toast, not an error.
            if (saved is null)
            {
                ToastCenter.Info(Loc.T("Fenetre.PartieDejaMesParties"));
                return;
            }
            ToastCenter.Success(Loc.T("Fenetre.PartieEnregistreeMesParties"));
        }
        catch (Exception ex)
        {
            ToastCenter.Error(Loc.T("Fenetre.EnregistrementImpossible") + ex.Message);
        }
    }

    /// <summary>Nom de la partie pour la boîte d'enregistrement.</summary>
    private string SuggestedFileName()
    {
        // Every character the platform forbids in file names becomes "-"; for example, "A/B" gives
        // "A-B". A blank result falls back to "partie".
        var title = Title ?? _fallbackTitle;
        foreach (var c in Path.GetInvalidFileNameChars()) title = title.Replace(c, '-');
        return title.Trim().Length == 0 ? "partie" : title.Trim();
    }

    private void RefreshMistakeMenus()
    {
        var menu = Chrome.Menu;
        // All four analysis-dependent commands follow IsAnalysisAvailable, and all are off without
        // a session.
        var analysable = _session?.IsAnalysisAvailable == true;
        menu.SetEnabled(MenuCommand.NextMistake, analysable);
        menu.SetEnabled(MenuCommand.PreviousMistake, analysable);
        menu.SetEnabled(MenuCommand.ExportGamePdf, analysable);
        menu.SetEnabled(MenuCommand.ExportPgnWithAnalysis, analysable);
    }

    private async void ExportPdf()
    {
        if (_session is null) return;
        var (ouverture, ecole) = _session.OpeningLabels;
        ReportInput? input;
        try
        {
            // The report is built with no cancellation, from the current PGN, the user's colour
            // and the session's opening labels.
            input = await PdfReportService.BuildAsync(_session.CurrentPgn, _session.UserIsBlack,
                ouverture, ecole, CancellationToken.None);
        }
        catch (Exception ex) { ToastCenter.Error(Loc.T("Fenetre.RapportImpossible") + ex.Message); return; }
        // A null report or one without moves is rejected before any file dialog opens.
        if (input is null || input.Moves.Count == 0)
        {
            ToastCenter.Error(Loc.T("Fenetre.PartieSansCoupMettre"));
            return;
        }
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Fenetre.ExporterRapportPdf"),
            SuggestedFileName = PdfReportService.SuggestedFileName(input),
            DefaultExtension = "pdf",
            FileTypeChoices = new[] { new FilePickerFileType("Document PDF") { Patterns = new[] { "*.pdf" } } },
        });
        if (file is null) return;
        try
        {
            var path = file.Path.LocalPath;
            // Locals are captured so that the background task does not read the picker result or
            // the fields.
            var report = input;
            // Écrire tout un PDF sur le fil de l'UI gelait la fenêtre : le
            // rendu se fait dans un fil pour elle.
            await Task.Run(() => PdfReportService.Write(report, path));
            ToastCenter.Success(Loc.T("Fenetre.RapportPdfGenere") + file.Name);
        }
        catch (Exception ex) { ToastCenter.Error(Loc.T("Fenetre.EchecEcriturePdf") + ex.Message); }
    }

    private void RefreshUndoMenus()
    {
        var menu = Chrome.Menu;
        var canUndo = _session?.CanUndo == true;
        var canRedo = _session?.CanRedo == true;
        menu.SetEnabled(MenuCommand.Undo, canUndo);
        menu.SetEnabled(MenuCommand.Redo, canRedo);
        // Without a session, both commands keep their default titles.
        menu.SetTitle(MenuCommand.Undo, _session?.UndoTitle ?? "Annuler");
        menu.SetTitle(MenuCommand.Redo, _session?.RedoTitle ?? Loc.T("Fenetre.Retablir"));
    }

    private void RouteMenu(MenuCommandEventArgs e)
    {
        // Commands not listed here are ignored by this window.
        switch (e.Command)
        {
            case MenuCommand.Undo:
                _session?.MenuUndo();
                break;
            case MenuCommand.Redo:
                _session?.MenuRedo();
                break;
            case MenuCommand.Cut:
                // Cut, Copy, Paste and Select All are all handed to _edition with the command
                // unchanged.
                _edition.Executer(e.Command);
                break;
            case MenuCommand.Copy:
                _edition.Executer(e.Command);
                break;
            case MenuCommand.Paste:
                _edition.Executer(e.Command);
                break;
            case MenuCommand.SelectAll:
                _edition.Executer(e.Command);
                break;
            // ---------- navigation ----------
            case MenuCommand.FlipBoard:
                _session?.MenuFlip();
                break;
            case MenuCommand.AnalyzeGame:
                _session?.MenuAnalyze();
                break;
            case MenuCommand.NextMistake:
                _session?.MenuNextMistake();
                break;
            case MenuCommand.PreviousMistake:
                _session?.MenuPrevMistake();
                break;
            case MenuCommand.SearchThisPosition:
                // Searches from the session's current position; without a session, nothing
                // happens.
                if (_session is { } session)
                    MainWindow.Instance?.RechercherCettePosition(session.CurrentFen);
                break;
            case MenuCommand.ReturnToPositionSearch:
                MainWindow.Instance?.RevenirALaRechercheDePosition();
                break;
            case MenuCommand.ToggleInspector:
                _session?.MenuToggleInspector();
                break;
            case MenuCommand.ToggleExplorer:
                _session?.MenuToggleExplorer();
                break;
            case MenuCommand.ToggleAnalysisColumn:
                _session?.MenuToggleAnalysisColumn();
                break;
            // ---------- partie ----------
            case MenuCommand.CopyPgn:
                _session?.MenuCopyPgn();
                break;
            case MenuCommand.CopyFen:
                _session?.MenuCopyFen();
                break;
            case MenuCommand.EditComment:
                _session?.MenuEditComment();
                break;
            case MenuCommand.DeleteMove:
                _session?.MenuDeleteMove();
                break;
            case MenuCommand.DeleteVariation:
                _session?.MenuDeleteVariation();
                break;
            case MenuCommand.PromoteToMainLine:
                _session?.MenuPromoteToMainLine();
                break;
            case MenuCommand.PromoteVariation:
                _session?.MenuPromoteVariation();
                break;
            // Bon/Erreur/Brillant/Gros coup/Intéressant/Douteux – un seul
            // point d'appui, on choisit le signe ici, pas dans la session.
            case MenuCommand.AnnotateGood:
                _session?.MenuAnnotate(MoveNag.Good);
                break;
            case MenuCommand.AnnotateMistake:
                _session?.MenuAnnotate(MoveNag.Mistake);
                break;
            case MenuCommand.AnnotateBrilliant:
                _session?.MenuAnnotate(MoveNag.Brilliant);
                break;
            case MenuCommand.AnnotateBlunder:
                _session?.MenuAnnotate(MoveNag.Blunder);
                break;
            case MenuCommand.AnnotateInteresting:
                _session?.MenuAnnotate(MoveNag.Interesting);
                break;
            case MenuCommand.AnnotateDubious:
                _session?.MenuAnnotate(MoveNag.Dubious);
                break;
            case MenuCommand.AnnotationClear:
                _session?.MenuAnnotate(null);
                break;
            case MenuCommand.KeepVariation:
                _session?.MenuKeepVariation();
                break;
            case MenuCommand.DiscardPreview:
                _session?.MenuDiscardPreview();
                break;
            // ---------- outils ----------
            case MenuCommand.ExportGamePdf:
                ExportPdf();
                break;
            case MenuCommand.RefreshChesscomClocks:
                RafraichirHorlogesChessCom();
                break;
            case MenuCommand.CopyPositionImage:
                CopierPositionEnImage();
                break;
            case MenuCommand.SavePositionImage:
                EnregistrerPositionEnImage();
                break;
            case MenuCommand.StudySnapshots:
                OuvrirInstantanes();
                break;
            case MenuCommand.SaveAsStudy:
                EnregistrerCommeEtude();
                break;
            case MenuCommand.Save:
                Save();
                break;
            case MenuCommand.SaveAs:
                SaveAs();
                break;
            case MenuCommand.ExportPgnWithAnalysis:
                ExportPgnWithAnalysis();
                break;
            case MenuCommand.ExportStudyPgn:
                // Exporting the study PGN reuses the plain Save As path.
                SaveAs();
                break;
            case MenuCommand.TrainOnStudy:
                ShowTraining();
                break;
            case MenuCommand.SaveToLibrary:
                SaveToLibrary();
                break;
            case MenuCommand.CloseGame:
                Close();
                break;
            case MenuCommand.Quit:
                MainWindow.QuitApp();
                break;
            case MenuCommand.ExportDiagnostic:
                // The export is started without being awaited.
                SupportDiagnostics.ExportAsync(this);
                break;
            case MenuCommand.ContactSupport:
                SupportDiagnostics.Contact();
                break;
            case MenuCommand.TextScaleIncrease:
                // The text scale moves one step up or down, and the session decides the resulting
                // value.
                _session?.MenuStepTextScale(+1);
                break;
            case MenuCommand.TextScaleDecrease:
                _session?.MenuStepTextScale(-1);
                break;
            case MenuCommand.TextScaleNormal:
                _session?.MenuSetTextScale(1.0);
                break;
            case MenuCommand.TextScaleLarge:
                _session?.MenuSetTextScale(1.15);
                break;
            case MenuCommand.TextScaleXLarge:
                _session?.MenuSetTextScale(1.30);
                break;
            case MenuCommand.ToggleFullScreen:
                // Switches between full screen and Normal; leaving full screen always returns to
                // Normal, even if the window was maximized before.
                WindowState = WindowState == WindowState.FullScreen
                    ? WindowState.Normal : WindowState.FullScreen;
                break;
            case MenuCommand.ShowWelcome:
                MainWindow.Instance?.ShowHub();
                break;
            // The exercise capture runs from the displayed FEN, and only when one is displayed.
            case MenuCommand.CreateExerciseFromPosition:
                if (CurrentDisplayFen is { Length: > 0 } fen)
                {
                    // The exercise is titled with the window's fallback title.
                    MainWindow.Instance?.CaptureExerciseFromFen(fen, _fallbackTitle);
                }
                break;
            case MenuCommand.NewGame:
            case MenuCommand.OpenPgnFile:
            case MenuCommand.OpenFromUrl:
            case MenuCommand.OpenRecentFile:
            case MenuCommand.ClearRecents:
            case MenuCommand.BrowseGames:
            case MenuCommand.NewStudy:
            case MenuCommand.ImportLichessStudy:
            case MenuCommand.ImportStudiesFromPgn:
            case MenuCommand.InstallPack:
            case MenuCommand.CreatePack:
            case MenuCommand.AnalysisQueue:
            case MenuCommand.GuidedTour:
            case MenuCommand.CheckForUpdates:
            case MenuCommand.BoardThemeBrown:
            case MenuCommand.BoardThemeBlue:
            case MenuCommand.BoardThemeGreen:
            case MenuCommand.BoardThemeGray:
            case MenuCommand.BoardThemePurple:
            case MenuCommand.BoardThemeWalnut:
            case MenuCommand.BoardThemeOak:
            case MenuCommand.BoardThemeMarble:
            case MenuCommand.BoardThemeSlate:
            case MenuCommand.BrowseInsights:
            case MenuCommand.BrowseExercises:
            case MenuCommand.ImportPgnToLibrary:
            case MenuCommand.Settings:
            case MenuCommand.KeyboardShortcuts:
            case MenuCommand.About:
                // App-wide commands go to MainWindow; afterwards this window's menu state is
                // refreshed by MainWindow.RefreshMenuState.
                MainWindow.Instance?.RouteMenuFromGameWindow(e);
                MainWindow.RefreshMenuState(Chrome.Menu, true);
                break;
        }
    }

    /// <summary>FEN de la position affichée. Null hors d'une vraie session.</summary>
    public string? CurrentDisplayFen => _session?.DisplayFen;

    /// <summary>Demi-coups de sortie de l'ouverture, passés à la session à sa construction.</summary>
    public int? PlyDOuverture { get; set; }

    /// <summary>Chemin de coups à atteindre dès que le document est prêt.</summary>
    public IReadOnlyList<string>? CheminDOuvertureSan { get; set; }

    /// <summary>
    /// Va à une position de la partie : la session prend le chemin à sa
    /// construction, sinon elle y va tout de suite.
    /// </summary>
    public void ShowSessionAt(IReadOnlyList<string> sans)
    {
        if (_session is null)
        {
            // With no session yet, the path is stored so the session can take it at construction.
            CheminDOuvertureSan = sans;
            ShowSession();
        }
        else
        {
            // With an existing session, it is re-hosted first and then navigated straight to the
            // path.
            ShowSession();
            _session.AllerAuCheminSan(sans);
        }
    }

    public void ShowSession()
    {
        if (_session is null)
        {
            // The opening path is handed over once and then cleared, so a later rebuild after a
            // clock refresh or custom position does not replay it.
            _session = new SessionView(this, _pgn, _fallbackTitle) { LiveGame = _liveGame, PlyDOuverture = PlyDOuverture, CheminDOuvertureSan = CheminDOuvertureSan };
            CheminDOuvertureSan = null;
            _session.EngineStatusChanged += s => Status.SetEngineStatus(s);
            // These handlers post to the UI thread, while the engine status and text scale
            // handlers run directly.
            _session.AnalysisStateChanged += () => Avalonia.Threading.Dispatcher.UIThread.Post(RefreshMistakeMenus);
            _session.UndoStateChanged += () => Avalonia.Threading.Dispatcher.UIThread.Post(RefreshUndoMenus);
            _session.CurrentMoveChanged += () => Avalonia.Threading.Dispatcher.UIThread.Post(RefreshTreeMenus);
            _session.TextScaleChanged += (_, _) => RefreshTextScaleMenu();
            // Session menus are enabled only once the document has loaded.
            _session.DocumentLoaded += () => Avalonia.Threading.Dispatcher.UIThread.Post(EnableSessionMenus);
        }
        // The undo menus are refreshed on every call, even when the existing session is kept.
        RefreshUndoMenus();
        // Hosting the session replaces whatever Host showed, for example the training view.
        Host.Content = _session;
        _session.Focus();
    }

    public void ShowTraining(TrainingRequest? request = null)
    {
        // Replaces the session view with training; ShowSession brings the session back.
        Host.Content = TrainingHost.Create(this, request ?? TrainingRequestForOpenGame());
    }

    private TrainingRequest TrainingRequestForOpenGame()
    {
        var path = SourcePath;
        // Finds the study the same way EtudeOuverte does.
        var study = path is { Length: > 0 }
            ? LibraryService.Studies.Entries.FirstOrDefault(e =>
                string.Equals(e.FilePath, path, StringComparison.OrdinalIgnoreCase)) : null;
        var title = study?.Title ?? _fallbackTitle;
        // A known study trains from its file, id, side and title, with any other side mapped to
        // null. Otherwise the raw _pgn is used under the fallback title with no side, and the
        // request holds this single spec.
        var spec = study is not null
            ? new TrainingStudySpec(study.FilePath, null, study.Id, study.StudyColor switch
            {
                StudySide.White => TrainedSide.White,
                StudySide.Black => TrainedSide.Black,
                _ => null,
            }, study.Title)
            : new TrainingStudySpec(null, _pgn, null, null, title);
        return new TrainingRequest([spec], title, false, null);
    }

    /// <summary>Rouvre l'accueil et ferme la fenêtre de partie.</summary>
    public void ReturnToHub()
    {
        // The hub is shown before this window closes.
        MainWindow.Instance?.ShowHub();
        Close();
    }

    public void SetOpenCounts(int openGames, int libraryCount)
        => Status.SetCounts(openGames, libraryCount);

    private void OnToast(ToastLevel level, string message)
    {
        // Les messages peuvent partir d'un autre fil : retour dans l'UI avant
        // de monter la bulle.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // Only the active window shows the bubble; the others drop the message.
            if (IsActive) ShowToast(level, message);
        });
    }

    private async void ShowToast(ToastLevel level, string message)
    {
        // Success, Warning and Error use their own brushes; any other level, such as Info, uses
        // Accent.
        IBrush? accent = level switch
        {
            ToastLevel.Success => this.FindResource("Success") as IBrush,
            ToastLevel.Warning => this.FindResource("Warning") as IBrush,
            ToastLevel.Error => this.FindResource("Error") as IBrush,
            _ => this.FindResource("Accent") as IBrush,
        };
        var toast = new Border
        {
            Background = this.FindResource("BackgroundElevated") as IBrush,
            BorderBrush = accent,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 9),
            MaxWidth = 360,
            Child = new TextBlock
            {
                Text = message,
                Foreground = this.FindResource("TextPrimary") as IBrush,
                FontSize = EchelleDeTexte.Taille("FontSizeSectionTitle", 12),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            },
        };
        // Annoncé aussi aux lecteurs d'écran par la région vivante.
        ToastAnnonce.Text = message;
        Toasts.Children.Add(toast);
        // Errors stay for 6 seconds and other levels for 3.2; toasts that arrive meanwhile stack
        // in Toasts.
        await System.Threading.Tasks.Task.Delay(level == ToastLevel.Error ? 6000 : 3200);
        Toasts.Children.Remove(toast);
    }
}
