/*
 * Helper members of the main window: converters that turn stored tag, account and pack-draft
 * records into library models, handlers that remove a veil overlay and then route to a page, and
 * startup automation driven by DALLENEX_AUTO_* variables read through Banc. The Lichess study
 * import looks up the chosen chapters in _studyChapters and writes them through
 * LichessStudyWriter. It stores the count and folder in fields, which FinishImportLichessStudy
 * then reads to open the studies browser on the new folder. Batch progress is read from the shared
 * BatchAnalysisQueue and pushed to the welcome view on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Avalonia.Controls;
using Avalonia.Threading;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Services.PdfReport;
using Dallenex.Windows.Views.Library;
using Dallenex.Windows.Views.Settings;
using Dallenex.Windows.Views.Sheets;
using Dallenex.Windows.Views.Studies;
using Dallenex.Windows.Views.Welcome2;
namespace Dallenex.Windows.Views;

public partial class MainWindow : Window
{
    private readonly record struct LibraryComposition(List<LibraryGameRecord> Shown, IReadOnlySet<Guid> ShownEphemeralIds, List<LibraryGameRecord> Corpus);

    private static LibraryTag ToLibraryTag(TagRecord t) => new LibraryTag
    {
        Id = t.Id,
        Name = t.Name,
        Color = Enum.TryParse<TagColorKind>(t.Color.ToString(), true, out var kind) ? kind : default,
    };

    private static LibraryAccount ToLibraryAccount(OnlineAccount a) => new LibraryAccount
    {
        Id = a.Id,
        Username = a.Username,
        Platform = a.Platform == OnlinePlatform.Lichess ? LibraryPlatform.Lichess : LibraryPlatform.Chesscom,
        IsActive = a.IsActive,
    };

    private static string? TryReadPgn(string chemin)
    {
        // Any exception while reading yields null instead of propagating.
        try { return PgnText.Read(chemin); }
        catch { return null; }
    }

    private static PackDraft ToPackDraft(BrouillonDePaquet b) => new PackDraft(b.Nature, b.Titre, b.Pgn, b.CheminDeDossier, b.Etiquettes, b.CouleurEtude, b.Rang);

    private void DetachBatchQueue(BatchAnalysisQueue queue)
    {
        // Both events are unsubscribed so the queue no longer calls back into this window.
        queue.Changed -= OnBatchQueueChanged;
        queue.Finished -= OnBatchQueueFinished;
    }

    private void CloseBatchSheet(Border veil)
    {
        Veil.Children.Remove(veil);
        // Clearing both fields makes later code see no open batch sheet.
        _batchSheet = null;
        _batchSheetVeil = null;
    }

    private void StopBatchQueue()
    {
        BatchAnalysisQueue.Shared.RequestStop();
        // Calls the change handler directly so the UI refreshes right after the stop request.
        OnBatchQueueChanged();
    }

    private void PdfFinishExport(bool single, List<ReportInput> inputs, string path)
    {
        // Single mode reads only inputs[0], so the list must hold at least one report.
        if (single) PdfReportService.Write(inputs[0], path);
        else PdfReportService.WriteBatch(inputs, path);
    }

    private void RunAutoLichessImport(string autoStudy)
    {
        // The import flag is on only for the exact value "1". A missing or non-integer pause such
        // as "abc" falls back to 4000.
        AutoImportLichessStudy(autoStudy, Banc.Variable("DALLENEX_AUTO_LICHESS_IMPORT") == "1", int.TryParse(Banc.Variable("DALLENEX_AUTO_LICHESS_PAUSE"), out var pause) ? pause : 4000);
    }

    private void RunAutoPage(string? autoPage, bool autoDemo)
    {
        switch (autoPage)
        {
            case "library":
                ShowLibrary();
                return;
            case "insights":
                ShowInsights();
                return;
            case "settings":
                ShowSettings();
                return;
            case "training":
                var study = Banc.Variable("DALLENEX_AUTO_TRAIN_STUDY");
                // The study file is used only if it exists. Otherwise the demo opens, and if
                // OpenDemo returns null, training is skipped.
                if (!string.IsNullOrEmpty(study) && File.Exists(study))
                    TrainStudyAtPath(study);
                else
                    OpenDemo()?.ShowTraining(null);
                WindowState = WindowState.Minimized;
                return;
            default:
                // Any unknown or null page lands here: an existing DALLENEX_AUTO_OPEN file takes
                // precedence over the demo.
                var open = Banc.Variable("DALLENEX_AUTO_OPEN");
                if (!string.IsNullOrEmpty(open) && File.Exists(open))
                {
                    OpenGame(PgnText.Read(open), Path.GetFileNameWithoutExtension(open), open, false, null, null);
                    WindowState = WindowState.Minimized;
                    return;
                }
                if (autoDemo)
                {
                    OpenDemo();
                    WindowState = WindowState.Minimized;
                }
                return;
        }
    }

    private void OpenSegment(Border veil, IReadOnlyList<SegmentPgn> segments, string? sourcePath, string fileName, int index)
    {
        Veil.Children.Remove(veil);
        // The picker veil is already removed, so an out-of-range index just closes it.
        if (index < 0 || index >= segments.Count) return;
        // A container reference, with a fingerprint of the segment text, is built only when the
        // source path is known.
        var conteneur = !string.IsNullOrEmpty(sourcePath)
            ? new PartieDeConteneur(sourcePath, index, PgnConteneur.Empreinte(segments[index].Texte))
            : null;
        // For fileName "club" and index 0 the title is "club — partie 1".
        OpenGame(segments[index].Texte.Trim(), fileName + " — partie " + (index + 1), sourcePath, false, null, conteneur);
    }

    private void CloseOnboarding(Border veil)
    {
        // The flag is set whichever button closes the onboarding.
        AppSettings.Current.OnboardingSeen = true;
        Veil.Children.Remove(veil);
    }

    private void CloseOnboardingThenShowSettings(Border veil)
    {
        CloseOnboarding(veil);
        ShowSettings();
    }

    private void CloseOnboardingThenShowLibrary(Border veil)
    {
        CloseOnboarding(veil);
        ShowLibrary();
    }

    private static void RefreshWelcomeBatchProgress(Welcome2View welcome)
    {
        // Both the queue state and the view update are read and applied inside the posted
        // UI-thread callback.
        Dispatcher.UIThread.Post(() =>
        {
            var queue = BatchAnalysisQueue.Shared;
            welcome.SetBatchProgress(queue.IsRunning, queue.CurrentProgress, queue.DoneCount, queue.Total);
        });
    }

    private void FinishImportLichessStudy()
    {
        CloseImportLichessStudySheet();
        // When nothing was imported, the sheet just closes.
        if (_importedCount == 0) return;
        ShowStudies(false, false);
        var folder = _importedFolder;
        // Background priority runs the reload after ShowStudies has placed the browser in Host.
        // The folder is copied to a local before the callback.
        Dispatcher.UIThread.Post(() => (Host.Content as StudiesBrowserView)?.ReloadFocusing(folder), DispatcherPriority.Background);
    }

    private void ClearStudyChapters() => _studyChapters.Clear();

    private void ImportSelectedStudyChapters(ImportLichessStudySheet sheet, IReadOnlyList<StudyChapterItem> selected)
    {
        sheet.SetImporting();
        var chapters = new List<StudyChapterToWrite>();
        foreach (var item in selected)
        {
            // Selected items with no entry in _studyChapters are skipped.
            if (!_studyChapters.TryGetValue(item.Id, out var chapter)) continue;
            // Colors other than White and Black give no side.
            StudySide? side = item.Color switch
            {
                StudyChapterColor.White => StudySide.White,
                StudyChapterColor.Black => StudySide.Black,
                _ => null,
            };
            chapters.Add(new StudyChapterToWrite(item.Title, chapter.Pgn, side, chapter.FolderPath));
        }
        var (count, folder) = LichessStudyWriter.Write(LibraryService.Studies, _studyName, chapters);
        _importedFolder = folder;
        // Both values are kept for FinishImportLichessStudy.
        _importedCount = count;
        if (count == 0)
        {
            sheet.SetError(Loc.T("Fenetre.AucuneEtudeNPu"));
            ToastCenter.Error(Loc.T("Fenetre.AucuneEtudeNPu"));
            return;
        }
        // More than one study prefixes the count to a localized suffix; exactly one uses fixed
        // text.
        ToastCenter.Info(count > 1 ? count + Loc.T("Fenetre.EtudesImportees") : "Étude importée");
        sheet.SetDone(count);
    }
}
