/*
 * Exports library games chosen in the main window, either as a PDF report or as one PGN text file.
 * Both paths turn selection indexes into records with RecordsAt and stop with an info toast when
 * none are found. They then ask for a target file through the storage provider and report success,
 * or the exception message, as a toast. The PDF path writes through PdfFinishExport on a
 * background thread, while the PGN path writes straight to the picked file's stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Services.PdfReport;

namespace Dallenex.Windows.Views;

/// <summary>Fenêtre principale.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// One surviving input gives a single report and two or more give a combined PDF, so three
    /// selected games with one unparsable yield a combined file of two.
    /// </summary>
    private async Task ExportPdfReportAsync(IReadOnlyList<int> indexes)
    {
        List<LibraryGameRecord> records = RecordsAt(indexes);
        if (records.Count == 0)
        {
            ToastCenter.Info(Loc.T("Fenetre.AucunePartieSelectionnee"));
            return;
        }

        ToastCenter.Info(records.Count > 1 ? $"Préparation du rapport · {records.Count} parties…" : "Préparation du rapport…");

        var inputs = new List<ReportInput>();
        foreach (var record in records)
        {
            // Builds are awaited one after another with no cancellation, and a game is dropped
            // when its build returns null or has no moves.
            var input = await PdfReportService.BuildAsync(record.Pgn, false, record.EcoCode, record.EcoName, CancellationToken.None);
            if (input != null && input.Moves.Count > 0)
                inputs.Add(input);
        }

        if (inputs.Count == 0)
        {
            ToastCenter.Error(Loc.T("Fenetre.AucunePartieParsableParmi"));
            return;
        }

        // Decided on parsed inputs rather than selected records, so two selected games with one
        // failing still get the single-report title and file name.
        bool single = inputs.Count == 1;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = single ? Loc.T("Fenetre.ExporterRapportPdf") : "Exporter le PDF combiné",
            SuggestedFileName = single
                ? PdfReportService.SuggestedFileName(inputs[0])
                : PdfReportService.SuggestedBatchFileName(inputs.Count),
            DefaultExtension = "pdf",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("Document PDF") { Patterns = new[] { "*.pdf" } }
            }
        });
        // A null result means the picker was cancelled, so nothing is written and no toast is
        // shown.
        if (file == null)
            return;

        try
        {
            string path = file.Path.LocalPath;
            // Any exception thrown on the background thread surfaces at this await and is caught
            // below.
            await Task.Run(() => PdfFinishExport(single, inputs, path));
            ToastCenter.Success(single
                ? Loc.T("Fenetre.RapportPdfGenere") + file.Name
                : $"PDF généré · {inputs.Count} parties");
        }
        catch (Exception ex)
        {
            ToastCenter.Error(Loc.T("Fenetre.EchecEcriturePdf") + ex.Message);
        }
    }

    private async Task ExportSelectedPgnAsync()
    {
        List<LibraryGameRecord> records = RecordsAt(_librarySelection);
        if (records.Count == 0)
        {
            ToastCenter.Info(Loc.T("Fenetre.AucunePartieSelectionnee"));
            return;
        }

        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Exporter les parties",
            SuggestedFileName = $"dallenex-{records.Count}-parties.pgn",
            DefaultExtension = "pgn",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("Parties PGN") { Patterns = new[] { "*.pgn" } }
            }
        });
        if (file == null)
            return;

        try
        {
            // The writer is disposed before the stream, so its buffered text is flushed before the
            // file closes.
            await using var stream = await file.OpenWriteAsync();
            await using var writer = new StreamWriter(stream);
            foreach (var record in records)
            {
                // Trailing whitespace is trimmed so exactly one blank line separates games, e.g.
                // "1-0\n" is written as "1-0\n\n".
                await writer.WriteAsync(record.Pgn.TrimEnd());
                await writer.WriteAsync("\n\n");
            }
            ToastCenter.Success(records.Count.ToString() + (records.Count > 1 ? " parties exportées" : " partie exportée"));
        }
        catch (Exception ex)
        {
            ToastCenter.Error(ex.Message);
        }
    }
}
