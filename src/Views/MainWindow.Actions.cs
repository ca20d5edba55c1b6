/*
 * Handles the main window's file actions: importing PGN files into the library, opening one PGN
 * game in the engine, and asking for a tag through a modal dialog. Import reads each chosen file,
 * splits it into games, turns each game into a record and stores the batch. It then shows one
 * summary toast and refreshes the library view and status bar. Size, count and read errors are
 * reported per file, and the loop moves on to the next file.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Timers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Localization;
using Dallenex.Windows.ViewModels;
using Dallenex.Windows.Views.Library;
using Dallenex.Windows.Views.Sheets;
using Dallenex.Windows.Views.Training;

namespace Dallenex.Windows.Views;

public partial class MainWindow : Window
{
    /// <summary>Importe des fichiers .pgn dans la bibliothèque.</summary>
    public async Task ImportLibraryAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Importer des parties PGN",
            AllowMultiple = true,
            FileTypeFilter = new[] { new FilePickerFileType("Parties PGN") { Patterns = new[] { "*.pgn" } } },
        });
        // Cancelling the picker returns at once, with no toast and no refresh.
        if (files.Count == 0) return;

        // Un import PGN géant chargé en entier faisait doubler fortement la mémoire :
        // on contrôle la taille avant lecture.
        const long MAX_TAILLE = 64L * 1024 * 1024;   // 64 Mo par fichier
        // A file with more games than this is skipped whole; it is not cut down to the first 2000.
        const int  MAX_PARTIES = 2000;               // parties ajoutées par fichier

        // These counters add up across all files and feed the single summary toast at the end.
        int ajoutees = 0, dejaPresentes = 0;
        foreach (var file in files)
        {
            try
            {
                var props = await file.GetBasicPropertiesAsync();
                // When the platform gives no size, the check is skipped and the file is read
                // anyway. Example: a 100 MB file gives 104857600 > 67108864, so the toast says
                // "100 Mo" and the loop moves on.
                if (props.Size is { } taille && taille > MAX_TAILLE)
                {
                    ToastCenter.Error($"{file.Name} : fichier trop volumineux ({taille / (1024 * 1024)} Mo), l'import est limité à {MAX_TAILLE / (1024 * 1024)} Mo.");
                    continue;
                }

                // The stream is disposed at the end of each pass through the loop.
                await using var stream = await file.OpenReadAsync();
                // UTF-8 strict d'abord, repli Latin-1.
                var contenu = await PgnText.ReadAsync(stream);
                var lots = PgnText.SplitGames(contenu);
                var enregistrements = lots.Select(g => LibraryService.RecordFromPgn(g)).ToList();
                // Every record is built before this count is checked, so a rejected file has still
                // been fully parsed.
                if (enregistrements.Count > MAX_PARTIES)
                {
                    ToastCenter.Error($"{file.Name} : {enregistrements.Count} parties, l'import est limité à {MAX_PARTIES} parties à la fois.");
                    continue;
                }

                // Only the newly stored games come back. The rest count as duplicates: 10 records
                // with 7 added gives 3 already present.
                var ajoutes = await LibraryService.Store.AddGamesAsync(enregistrements);
                ajoutees += ajoutes.Count;
                dejaPresentes += enregistrements.Count - ajoutes.Count;
            }
            catch (Exception ex) { ToastCenter.Error($"{file.Name} : {ex.Message}"); }
        }

        // The toast is shown even when nothing was added. The singular form is used when the count
        // is 0 or 1.
        ToastCenter.Success($"{Loc.T("Fenetre.Import")}{ajoutees}{(ajoutees > 1 ? Loc.T("Fenetre.Parties") : Loc.T("Fenetre.Partie"))}" +
                            (dejaPresentes > 0 ? $" ({dejaPresentes} déjà présentes)" : ""));
        // The library view is rebuilt only when it already exists.
        if (_library != null) await RecomposeLibrary();
        RefreshStatus();
    }

    /// <summary>Ouvre une partie PGN dans le moteur de jeu (Fichier ▸ Ouvrir une partie).</summary>
    public async Task OpenPgnGameAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Ouvrir une partie PGN",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Parties PGN") { Patterns = new[] { "*.pgn" } } },
        });
        var file = files.FirstOrDefault();
        if (file is null) return;
        try
        {
            await using var stream = await file.OpenReadAsync();
            var text = await PgnText.ReadAsync(stream); // UTF-8 strict, repli Latin-1
            // The local path is null when the file has no path on disk.
            OpenPgnText(text, file.Name, file.TryGetLocalPath());
        }
        catch (Exception ex) { ToastCenter.Error(Loc.T("Fenetre.ImpossibleLireFichier") + ex.Message); }
    }

    /// <summary>
    /// Ouvre l'éditeur d'étiquette dans une fenêtre modale ; renvoie nom + couleur,
    /// ou null si l'utilisateur annule.
    /// </summary>
    private async Task<(string Name, TagColorKind Color)?> PickTagAsync(string titre,
        Action<TagEditorSheet> configurer)
    {
        var sheet = new TagEditorSheet();
        // The caller sets up the sheet before it goes into the window.
        configurer(sheet);

        var dialog = new Window
        {
            Title = titre,
            Width = 480,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = this.FindResource("BackgroundPrimary") as IBrush,
            Content = new ScrollViewer { Content = sheet, MaxHeight = 640 },
        };

        (string Name, TagColorKind Color)? resultat = null;
        // The result is set only on confirm, so closing the window any other way returns null.
        sheet.Confirmed += (name, color) => { resultat = (name, color); dialog.Close(); };
        sheet.Cancelled += () => dialog.Close();
        // Focus is given once the window has opened, so keyboard input goes straight to the sheet.
        dialog.Opened += (_, _) => sheet.Focus();
        // The call waits until the dialog closes and blocks input to this window meanwhile.
        await dialog.ShowDialog(this);
        return resultat;
    }
}
