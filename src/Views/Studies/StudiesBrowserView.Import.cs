/*
 * Imports PGN files chosen in the platform file picker, starts drags of study rows, asks for a
 * name in a modal window, and builds the detail-row template and theme-tinted brushes. Import
 * reads each file and splits it into games. Files with several games or a StudyFolder tag go to
 * FileImportRequested, and the others are saved through Store. Store is reloaded only when at
 * least one file was saved. Starting a drag depends on the _dragOrigin, _dragCandidate and
 * _dragTrigger fields. ResetDrag runs before the drag is awaited, and drop markers are cleared
 * once it ends.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;

namespace Dallenex.Windows.Views.Studies;

/// <summary>Navigateur de la bibliothèque d'études (arborescence de dossiers).</summary>
public partial class StudiesBrowserView
{
    /// <summary>Importe un ou plusieurs fichiers PGN dans la bibliothèque. Un fichier à
    /// plusieurs parties, ou portant un tag StudyFolder, est confié à FileImportRequested.</summary>
    private async System.Threading.Tasks.Task ImportStudies()
    {
        // With no TopLevel there is no StorageProvider to open the picker from.
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;

        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("Etudes.ImporterEtudesPgn"),
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Études PGN") { Patterns = new[] { "*.pgn" } },
            },
        });
        // Cancelling the picker yields an empty list, which ends the import.
        if (files.Count == 0) return;

        int importees = 0;
        foreach (var file in files)
        {
            // Each file has its own try, so a failing file shows an error toast and the loop moves
            // on to the next file.
            try
            {
                await using var stream = await file.OpenReadAsync();
                var text = await PgnText.ReadAsync(stream);
                var games = PgnText.SplitGames(text);
                var folder = StudiesStore.ExtractHeaderTag(text, "StudyFolder");

                // A file with three games, or one game carrying a non-empty StudyFolder tag, is
                // handed off. A single untagged game is saved directly. An empty StudyFolder tag
                // counts as absent.
                if (games.Count > 1 || !string.IsNullOrEmpty(folder))
                {
                    var studyName = StudiesStore.ExtractHeaderTag(text, "StudyName")
                        ?? System.IO.Path.GetFileNameWithoutExtension(file.Name);
                    // Handed-off files are not counted in importees, so they trigger no reload or
                    // toast here.
                    FileImportRequested?.Invoke(studyName, games);
                    continue;
                }

                // The name falls back to the file name without its extension, so "ouvertures.pgn"
                // gives "ouvertures".
                var name = StudiesStore.ExtractHeaderTag(text, "Event")
                    ?? System.IO.Path.GetFileNameWithoutExtension(file.Name);
                Store.Save(text, name);
                importees++;
            }
            catch (System.Exception ex)
            {
                Services.ToastCenter.Error(Loc.T("Etudes.ImportImpossible") + ex.Message);
            }
        }
        // The store is reloaded and the view refreshed once, after the loop. With 3 saved files
        // the toast reads "3" followed by the plural text, and with 1 it uses the singular text.
        if (importees > 0)
        {
            Store.Reload();
            Refresh();
            Services.ToastCenter.Info(
                importees > 1 ? importees + Loc.T("Etudes.EtudesImportees") : Loc.T("Etudes.EtudeImportee"));
        }
    }

    /// <summary>Lance le glisser-déposer des études depuis la ligne candidate, avec un
    /// fantôme qui suit le curseur.</summary>
    private async void DemarrerDragAsync(PointerEventArgs e)
    {
        // The pattern match copies _dragTrigger into a local before the drag state is reset.
        if (_dragOrigin is null || _dragCandidate is null || _dragTrigger is not { } trigger) return;

        var pos = e.GetCurrentPoint(this);
        // If the button is released before the threshold is crossed, the pending drag is
        // abandoned.
        if (!pos.Properties.IsLeftButtonPressed) { ResetDrag(); return; }

        var d = pos.Position - _dragOrigin.Value;
        // The drag starts once either axis reaches DragThreshold. A 10 px horizontal move with no
        // vertical move is enough when DragThreshold is at most 10.
        if (System.Math.Abs(d.X) < DragThreshold && System.Math.Abs(d.Y) < DragThreshold) return;

        var selection = SelectedStudyRows();
        // The whole selection is dragged only if it holds the candidate and more than one row.
        // Otherwise only the candidate goes, even when other rows are selected.
        var lignes = selection.Any(r => r.Id == _dragCandidate.Id) && selection.Count > 1
            ? selection
            : new System.Collections.Generic.List<StudyRow> { _dragCandidate };

        var item = new DataTransferItem();
        // Ids are joined with newlines, so rows 7 and 12 give "7\n12".
        item.Set(StudyIdsFormat, string.Join("\n", lignes.Select(r => r.Id.ToString())));
        var data = new DataTransfer();
        data.Add(item);

        ResetDrag();
        MarkDragging(lignes);

        // The ghost shows the first row's title and the row count, and is disposed when the method
        // returns.
        using var ghost = DragGhost.Montrer(this, lignes[0].Title, lignes.Count, "▤");
        try
        {
            await DragDrop.DoDragDropAsync(trigger, data, DragDropEffects.Move);
        }
        finally
        {
            // Drop markers are cleared even if the drag operation throws.
            ClearDropMarkers();
        }
    }

    private async System.Threading.Tasks.Task<string?> SaisirNomAsync(string titre, string libelle, string? initial = null)
    {
        // The dialog needs a Window as its owner, so a view hosted outside a Window gets null.
        var top = TopLevel.GetTopLevel(this) as Window;
        if (top is null) return null;

        var box = new TextBox { Text = initial, Watermark = libelle, MinWidth = 260 };
        var ok = new Button { Content = Loc.T("Etudes.Creer"), Classes = { "primary" }, IsDefault = true };
        var annuler = new Button { Content = "Annuler", IsCancel = true };

        var dlg = new Window
        {
            Title = titre, Width = 360, SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush("BackgroundPrimary"),
            Content = new StackPanel
            {
                Margin = new Thickness(16), Spacing = 12,
                Children =
                {
                    new TextBlock { Text = titre, FontSize = EchelleDeTexte.Taille("FontSizeBody", 13), FontWeight = FontWeight.SemiBold },
                    box,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8,
                        Children = { annuler, ok },
                    },
                },
            },
        };

        // The result stays null unless OK is clicked. Closing the window or pressing Annuler
        // returns null, while OK returns box.Text, which may be empty.
        string? result = null;
        // IsDefault lets Enter fire OK, and IsCancel lets Escape fire Annuler.
        ok.Click += (_, _) => { result = box.Text; dlg.Close(); };
        annuler.Click += (_, _) => dlg.Close();
        await dlg.ShowDialog(top);
        return result;
    }

    /// <summary>Modèle d'une ligne de détail : intitulé à gauche, valeur à droite.</summary>
    private static readonly FuncDataTemplate<LigneDetail> LigneDetailTemplate = new((_, _) =>
    {
        // The label column takes the remaining width and the value column fits its content, which
        // pushes values to the right edge.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var intitule = new TextBlock { Classes = { "detailIntitule" } };
        Grid.SetColumn(intitule, 0);
        intitule.Bind(TextBlock.TextProperty, new Binding("Intitule"));
        grid.Children.Add(intitule);

        var valeur = new TextBlock { Classes = { "detailValeur" } };
        Grid.SetColumn(valeur, 1);
        valeur.Bind(TextBlock.TextProperty, new Binding("Valeur"));
        grid.Children.Add(valeur);

        return grid;
    });

    private static SolidColorBrush TeinteDynamique(string cle, double opacite)
    {
        var brush = new SolidColorBrush { Opacity = opacite };
        // The colour follows the dynamic resource, so theme changes repaint the brush while its
        // opacity stays fixed.
        brush.Bind(SolidColorBrush.ColorProperty, new DynamicResourceExtension(cle));
        return brush;
    }

    /// <summary>
    /// Each read of these properties creates a new brush.
    /// </summary>
    private static IBrush FondDiscret => TeinteDynamique("TextPrimaryColor", 0.05);

    private static IBrush FondAccentSelection => TeinteDynamique("AccentColor", 0.16);

    private static IBrush FondAccentSurvol => TeinteDynamique("AccentColor", 0.15);

    private static IBrush FondAccentFort => TeinteDynamique("AccentColor", 0.25);
}
