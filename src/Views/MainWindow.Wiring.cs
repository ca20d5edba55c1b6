/*
 * Connects the main window's sheets and browser views to their actions: opening a game from a URL,
 * importing an online study, choosing how to install a pack, opening, training on and creating
 * exercises, managing study snapshots and importing scanned games. Handlers are attached as
 * lambdas on the views' events. Failures become an error shown on the sheet or a toast instead of
 * propagating. Loading a study refills the shared _studyName and _studyChapters fields, keyed by
 * fresh Guids that the preview items carry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Views.Exercises;
using Dallenex.Windows.Views.Library;
using Dallenex.Windows.Views.Packs;
using Dallenex.Windows.Views.PositionBuilder;
using Dallenex.Windows.Views.Settings;
using Dallenex.Windows.Views.Sheets;
using Dallenex.Windows.Views.Studies;
using Dallenex.Windows.Localization;

namespace Dallenex.Windows.Views;

public partial class MainWindow : Window
{
    /// <summary>« Coller une URL de partie ». La feuille s'ouvre, puis se préremplit
    /// avec le contenu du presse-papiers s'il y en a un.</summary>
    private void OpenUrlButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // Close runs before show, so a second click starts from a fresh sheet instead of the one
        // already shown.
        CloseOpenUrlSheet();
        ShowOpenUrlSheet();
    }

    private async void OnUrlSheetOpen(OpenGameUrlSheet sheet, string url)
    {
        // The loading state is set before the await. On success the sheet closes before the game
        // opens; on failure it stays open with the message so the URL can be corrected.
        sheet.SetLoading();
        try
        {
            var game = await new CoreClient().GameByUrlAsync(url);
            CloseOpenUrlSheet();
            OpenUrlGame(game);
        }
        catch (UrlGameException ex)
        {
            // UrlGameException messages are shown as they are, while any other exception gets a
            // generic prefix.
            sheet.SetError(ex.Message);
        }
        catch (Exception ex)
        {
            sheet.SetError($"Récupération impossible — {ex.Message}");
        }
    }

    /// <summary>Préremplit la feuille avec le presse-papiers, s'il contient du texte.</summary>
    private async void OnUrlSheetPaste(OpenGameUrlSheet sheet)
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        // With no top level or clipboard, the sheet is simply left empty.
        if (clipboard is null) return;

        var text = await clipboard.TryGetTextAsync();
        // Null or blank clipboard text is ignored, so it never overwrites what the sheet already
        // holds.
        if (!string.IsNullOrWhiteSpace(text)) sheet.SetUrl(text);
    }

    /// <summary>Import d'une étude en ligne : le chargement valide l'identifiant, récupère
    /// l'étude et présente ses chapitres ; le presse-papiers préremplit la saisie.</summary>
    private void WireLichessStudySheet(ImportLichessStudySheet sheet)
    {
        sheet.LoadRequested += async input =>
        {
            // Validation happens before any network call; the parsed id is only checked, and the
            // raw input is what gets sent.
            if (ImportLichessStudySheet.ParseStudyId(input) is null)
            {
                sheet.SetError("URL ou ID invalide. Format : 8 caractères alphanumériques.");
                return;
            }
            sheet.SetLoading();

            try
            {
                // A blank token is passed as null, so the request is made without one.
                var token = AppSettings.Current.LichessToken;
                var study = await new CoreClient().LichessStudyAsync(input, string.IsNullOrWhiteSpace(token) ? null : token);

                _studyName = study.StudyName;
                // Cleared before refilling so chapters from an earlier load never linger; this
                // happens even when the new study turns out empty.
                _studyChapters.Clear();
                var items = new List<StudyChapterItem>();
                foreach (var chapter in study.Chapters)
                {
                    // Each chapter gets a new Guid, and the item's Id is the key back into
                    // _studyChapters, so loading the same study twice yields different ids.
                    var id = Guid.NewGuid();
                    _studyChapters[id] = chapter;
                    // Only the exact strings "white" and "black" map to a colour; anything else,
                    // null included, leaves DetectedColor null.
                    items.Add(new StudyChapterItem
                    {
                        Id = id,
                        Title = chapter.Title,
                        DetectedColor = chapter.Color switch
                        {
                            "white" => StudyChapterColor.White,
                            "black" => StudyChapterColor.Black,
                            _ => null
                        }
                    });
                }

                // An empty chapter list shows an error instead of a preview, even though
                // _studyName has already been updated.
                if (items.Count == 0)
                {
                    sheet.SetError("L'étude est vide ou inaccessible.");
                    return;
                }
                sheet.SetPreview(study.StudyName, items);
            }
            catch (LichessStudyException ex)
            {
                sheet.SetError(ex.Message);
            }
            catch (Exception ex)
            {
                sheet.SetError($"Téléchargement échoué : {ex.Message}");
            }
        };

        // The clipboard prefill runs once, when the sheet is wired, not on each load.
        OnStudySheetPaste(sheet);
    }

    private async void OnStudySheetPaste(ImportLichessStudySheet sheet)
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null) return;

        var text = await clipboard.TryGetTextAsync();
        if (!string.IsNullOrWhiteSpace(text)) sheet.SetInput(text);
    }

    private void SignalNewFolder(System.Nullable<System.Guid> folder)
    {
        // Nothing happens unless the studies browser is the host's current content.
        if (Host.Content is StudiesBrowserView studies) studies.ReloadFocusing(folder);
    }

    /// <summary>Choix d'installation d'un pack, présenté sous le voile.</summary>
    private void ShowPackInstallChoice(string chemin)
    {
        var sheet = new PackInstallView();
        // The sheet is wrapped in its own Border so the local function can remove exactly that
        // border from the veil on cancel or confirm.
        var voile = new Border { Child = sheet };
        sheet.Cancelled += FermerVoile;
        sheet.Confirmed += choix =>
        {
            FermerVoile();
            // The veil is removed first and the pack is applied without being awaited.
            ApplyPackAsync(chemin, choix);
        };
        Veil.Children.Add(voile);

        void FermerVoile() => Veil.Children.Remove(voile);
    }

    /// <summary>Résout les libellés d'étiquettes à partir de leurs identifiants.</summary>
    private static Func<IEnumerable<Guid>, IReadOnlyList<string>> ResolveurEtiquettes(Dictionary<string, string> couleurs)
        => ids => NomsEtiquettes(ids, couleurs);

    /// <summary>Ouverture d'étude, entraînement et création d'exercice depuis l'écran Exercices.</summary>
    private void WireExercisesView(ExercisesBrowserView exercises)
    {
        exercises.OpenRequested += path =>
        {
            try
            {
                // The file name without its extension becomes the title; a read failure ends in a
                // toast, not an open game.
                OpenGame(PgnText.Read(path), Path.GetFileNameWithoutExtension(path), path, false, null, null);
            }
            catch (Exception ex)
            {
                ToastCenter.Error(Loc.T("Fenetre.ExerciceIllisible") + ex.Message);
            }
        };

        exercises.TrainingRequested += request =>
        {
            // Only the first study spec of the request is opened.
            var spec = request.Studies[0];
            string pgn;
            try
            {
                // A file path wins over inline PGN; when neither is set, an empty string is used.
                pgn = spec.Path != null ? PgnText.Read(spec.Path) : spec.Pgn ?? "";
            }
            catch (Exception ex)
            {
                ToastCenter.Error(Loc.T("Fenetre.EtudeIllisible") + ex.Message);
                return;
            }

            var game = OpenGame(pgn, request.Title, spec.Path, false, null, null);
            // OpenGame can return null, and training is shown only when a game comes back.
            game?.ShowTraining(request);
        };

        exercises.NewExerciseRequested += lot =>
        {
            var builder = new PositionBuilderSheet();
            var dialog = new Window
            {
                Title = Loc.T("Exercices.NouvelExercice"),
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                CanResize = false,
                Content = new ScrollViewer { Content = builder }
            };
            // On confirm the dialog closes first, then the exercise is created from the FEN in the
            // requested batch.
            builder.Confirmed += (_, args) =>
            {
                dialog.Close();
                exercises.CreateFromFen(args.Fen, Loc.T("Exercices.NouvelExercice"), lot);
            };
            builder.Cancelled += (_, _) => dialog.Close();
            dialog.ShowDialog(this);
        };
    }

    /// <summary>Instantanés d'une étude : création, restauration (précédée d'un instantané
    /// automatique) et suppression.</summary>
    private static void WireStudySnapshots(StudySnapshotsSheet sheet, StudyEntry entry, Window window)
    {
        sheet.CreateRequested += label =>
        {
            try
            {
                // The move count stored with the snapshot comes from analysing the file's current
                // PGN.
                var pgn = PgnText.Read(entry.FilePath);
                var moves = StudyMetadataBuilder.Analyze(pgn).Plies;
                LibraryService.Studies.CreateSnapshot(entry.FilePath, pgn, label, moves);
                sheet.ClearLabel();
                sheet.SetError(null);
                RefreshSnapshots();
            }
            catch (Exception ex)
            {
                sheet.SetError("Création impossible : " + ex.Message);
            }
        };

        sheet.RestoreRequested += snap =>
        {
            try
            {
                // The snapshot is looked up again by Id in the current list, so one that has
                // disappeared meanwhile is silently ignored.
                var snapshot = LibraryService.Studies.ListSnapshots(entry.FilePath).FirstOrDefault(s => s.Id == snap.Id);
                if (snapshot is null) return;

                var pgn = PgnText.Read(entry.FilePath);
                var moves = StudyMetadataBuilder.Analyze(pgn).Plies;
                // The current content is snapshotted before being overwritten, so a restore can
                // itself be undone.
                LibraryService.Studies.CreateSnapshot(entry.FilePath, pgn, "auto · avant restauration", moves);
                // The snapshot file replaces the study file, then the library is reloaded; the
                // toast asks for the study to be reopened.
                File.Copy(snapshot.FilePath, entry.FilePath, true);
                LibraryService.Studies.Reload();
                sheet.SetError(null);
                RefreshSnapshots();
                ToastCenter.Info(Loc.T("Fenetre.EtudeRestaureeReOuvrez"));
            }
            catch (Exception ex)
            {
                sheet.SetError("Restauration impossible : " + ex.Message);
            }
        };

        sheet.DeleteRequested += snap =>
        {
            try
            {
                var snapshot = LibraryService.Studies.ListSnapshots(entry.FilePath).FirstOrDefault(s => s.Id == snap.Id);
                // If the snapshot is no longer listed nothing is deleted, but the list is still
                // refreshed.
                if (snapshot is not null) File.Delete(snapshot.FilePath);
                sheet.SetError(null);
                RefreshSnapshots();
            }
            catch (Exception ex)
            {
                sheet.SetError("Suppression impossible : " + ex.Message);
            }
        };

        sheet.Closed += () => window.Close();

        // Fills the list once at wiring time; every successful action refreshes it again.
        RefreshSnapshots();

        void RefreshSnapshots() => sheet.SetSnapshots(LibraryService.Studies.ListSnapshots(entry.FilePath)
            .Select(s => new StudySnapshotItem { Id = s.Id, Label = s.Label, CreatedAt = s.CreatedAt, MoveCount = s.MoveCount })
            .ToList());
    }

    /// <summary>Import des parties trouvées par le scanner : la relecture se fait hors du
    /// fil d'interface, puis la bibliothèque revient sur « tout ».</summary>
    private void WireScanImport(Button importButton, IReadOnlyList<LibraryScanner.ScannedGame> found)
    {
        importButton.Click += async (_, _) =>
        {
            // The trailing toolbar content is cleared before the work starts.
            _library.ToolbarTrailingContent = null;

            // Rereading runs on the thread pool and returns the readable games with a count of the
            // files that failed.
            var (parties, illisibles) = await Task.Run(() => RelirePourImport(found));
            var count = (await LibraryService.Store.AddGamesAsync(parties)).Count;
            // The count is what the store reports as added, which may differ from the games
            // passed; 1 gives "1 partie importée", 3 takes the plural text.
            ToastCenter.Success(count + (count > 1 ? Loc.T("Fenetre.PartiesImportees") : " partie importée"));
            if (illisibles > 0)
                ToastCenter.Warning(illisibles + (illisibles > 1
                    ? " fichiers n'ont pas pu être relus (voir le journal)."
                    : " fichier n'a pas pu être relu (voir le journal)."));

            // After importing, the library returns to the "all" mode.
            await SwitchLibraryMode("all");
        };
    }
}
