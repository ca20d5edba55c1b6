/*
 * Builds a pack from the chosen studies, exercises and games, then saves it as JSON through a save
 * dialog. Drafts come from the database folders plus the library, are turned into PackDraft
 * objects and are sent with the request details to CoreClient, which returns the JSON and item
 * counts. One colour dictionary goes to the tag-name callback and then to the build call. Failures
 * are shown as toasts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Views.Packs;

namespace Dallenex.Windows.Views;

public partial class MainWindow : Window
{
    private async Task CreerPaquetAsync(IReadOnlyList<StudyEntry> etudes, IReadOnlyList<StudyEntry> exercices,
        IReadOnlyList<LibraryGameRecord> parties, PackExportRequest demande)
    {
        try
        {
            var couleurs = new Dictionary<string, string>();

            // Les dossiers viennent de la base : c'est d'eux que part l'arborescence.
            var folders = await LibraryService.Store.GetFoldersAsync();
            var brouillons = BrouillonsDePaquet.Construire(
                    etudes, LibraryService.Studies, exercices, LibraryService.Exercises, parties, folders,
                    new OptionsDeRangement(demande.IncludeFolders, demande.IncludeTags),
                    chemin =>
                    {
                        // An unreadable PGN file yields null instead of aborting the whole pack
                        // through the outer catch.
                        try { return PgnText.Read(chemin); }
                        catch { return null; }
                    },
                    ids => NomsEtiquettes(ids, couleurs))
                .Select(b => new PackDraft(b.Nature, b.Titre, b.Pgn, b.CheminDeDossier, b.Etiquettes, b.CouleurEtude, b.Rang))
                .ToList();

            // With no drafts, the method stops before building or opening the save dialog.
            if (brouillons.Count == 0)
            {
                ToastCenter.Error("Rien à mettre dans un paquet");
                return;
            }

            // Empty link or description strings are passed as null. The build runs before the
            // dialog, so cancelling it discards the result.
            var resultat = await CoreClient.PackBuildAsync(demande.Name,
                demande.Author, string.IsNullOrEmpty(demande.Link) ? null : demande.Link,
                string.IsNullOrEmpty(demande.Description) ? null : demande.Description,
                demande.Emoji, brouillons, couleurs);
            var fichier = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Créer le paquet",
                SuggestedFileName = demande.Name,
                DefaultExtension = PackExtension,
                FileTypeChoices = [new FilePickerFileType("Paquet Régence") { Patterns = ["*.dallenex"] }]
            });
            // A cancelled dialog returns null: nothing is written and the author is not stored.
            if (fichier == null) return;

            // UTF8Encoding(false) writes no byte-order mark. Disposal closes the writer, then the
            // stream.
            await using (var flux = await fichier.OpenWriteAsync())
            await using (var ecriture = new System.IO.StreamWriter(flux, new System.Text.UTF8Encoding(false)))
                await ecriture.WriteAsync(resultat.Json);

            AppSettings.Current.PackAuthor = demande.Author;
            // For example, 2 studies, 1 exercise and 4 games report 7 items.
            ToastCenter.Info($"Paquet créé — {resultat.Studies + resultat.Exercises + resultat.Games} éléments");
        }
        catch (Exception exception)
        {
            // Any failure, from the build, the dialog or the write, ends here as an error toast.
            ToastCenter.Error(exception.Message);
        }
    }
}
