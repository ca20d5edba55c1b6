using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Views.Dialogs;

namespace Dallenex.Windows.Views.Studies;

public partial class StudiesBrowserView
{
    // ---- menu contextuel ----

    private ContextMenu BuildStudyMenu(StudyRow clicked, IReadOnlyList<StudyRow> targets)
    {
        var menu = new ContextMenu();

        // With several targets, the single-study actions (open, drill, stats, side, snapshots) are
        // left out and only batch actions are offered.
        if (targets.Count > 1)
        {
            // Multi-sélection : déplacement, export et suppression appliqués à toute la sélection.
            menu.Items.Add(new MenuItem { Header = targets.Count + " études sélectionnées", IsEnabled = false });
            menu.Items.Add(new Separator());
            menu.Items.Add(MoveSubMenu(Loc.T("Etudes.DeplacerSelectionVers"), targets));
            menu.Items.Add(new Separator());
            menu.Items.Add(Item($"Exporter la sélection ({targets.Count})…", () => ExportStudies(targets)));
            menu.Items.Add(new Separator());
            menu.Items.Add(Item($"Supprimer la sélection ({targets.Count})", () => DeleteStudies(targets)));
            return menu;
        }

        // Étude seule : Ouvrir / Réviser l'ouverture / Statistiques / Côté joué / Instantanés /
        // Exporter / Déplacer / Supprimer.
        menu.Items.Add(Item(Loc.T("Etudes.Ouvrir"), () => Open(clicked)));
        menu.Items.Add(Item(Loc.T("Etudes.ReviserOuverture"), () => TrainStudy(clicked)));
        menu.Items.Add(Item(Loc.T("Etudes.Statistiques"), () => StudyStatsRequested?.Invoke(clicked)));
        menu.Items.Add(new Separator());
        var side = new MenuItem { Header = Loc.T("Etudes.CoteJoue") };
        side.Items.Add(Check(Loc.T("Perimetre.Blancs"), clicked.Side == StudySide.White, () => SetStudyColor(clicked, StudySide.White)));
        side.Items.Add(Check(Loc.T("Perimetre.Noirs"), clicked.Side == StudySide.Black, () => SetStudyColor(clicked, StudySide.Black)));
        side.Items.Add(Check(Loc.T("Etudes.AutoDetection"), clicked.Side is null, () => SetStudyColor(clicked, null)));
        menu.Items.Add(side);
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(Loc.T("Etudes.Instantanes"), () =>
        {
            var entry = EntryOf(clicked);
            // Rows without a library entry show nothing.
            if (entry is not null) SnapshotsRequested?.Invoke(entry);
        }));
        menu.Items.Add(Item(Loc.T("Etudes.ExporterEtude"), () => ExportStudies([clicked], clicked.Title)));
        menu.Items.Add(new Separator());
        menu.Items.Add(MoveSubMenu(Loc.T("Etudes.DeplacerVers"), [clicked]));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(Loc.T("Etudes.Supprimer"), () => DeleteStudies([clicked])));
        return menu;
    }

    /// <summary>Déplace en lot et rafraîchit ; le reste de la sélection est effacé, car ses
    /// lignes sont désormais ailleurs dans le classeur.</summary>
    private MenuItem MoveSubMenu(string header, IReadOnlyList<StudyRow> targets)
    {
        var sub = new MenuItem { Header = header };
        sub.Items.Add(Item(Loc.T("Etudes.AucunDossier"), () => MoveRows(targets, null)));
        var folders = Store.Folders
            .Select(f => (id: f.Id, path: Store.FolderPathName(f.Id)))
            .OrderBy(t => t.path, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        // The separator is added only when at least one folder follows "no folder".
        if (folders.Count > 0) sub.Items.Add(new Separator());
        foreach (var (id, path) in folders) sub.Items.Add(Item(path, () => MoveRows(targets, id)));
        return sub;
    }

    private void MoveRows(IReadOnlyList<StudyRow> rows, Guid? folderId)
    {
        foreach (var r in rows) Store.SetFolderId(r.Id, folderId);
        // The selection is cleared because the moved rows may no longer be listed in the same
        // place after Refresh.
        Rows.Selection.Clear();
        Refresh();
    }

    /// Writes (or removes) StudyColor in the .pgn headers, then reloads. Any existing StudyColor
    /// line is stripped first and the new tag inserted as one "[StudyColor "White"]" line after the last
    /// header line.
    private void SetStudyColor(StudyRow row, StudySide? side)
    {
        var entry = EntryOf(row);
        if (entry is null) return;
        try
        {
            var lines = PgnText.Read(entry.FilePath).Replace("\r\n", "\n").Split('\n').ToList();
            // Every existing StudyColor line is removed first. This keeps at most one tag, and
            // leaves none when side is null (auto-detection).
            lines.RemoveAll(l => l.TrimStart().StartsWith("[StudyColor ", StringComparison.Ordinal));
            if (side is { } s)
            {
                var tag = "[StudyColor \"" + (s == StudySide.White ? "White" : "Black") + "\"]";
                // The tag goes after the last line that begins with '['. A file with no such line
                // gets it at the very top.
                int lastTag = lines.FindLastIndex(l => l.TrimStart().StartsWith('['));
                lines.Insert(lastTag < 0 ? 0 : lastTag + 1, tag);
            }
            // The file is written back with "\n" line endings, whatever it used before, because
            // CRLF was normalised when it was read.
            File.WriteAllText(entry.FilePath, string.Join("\n", lines));
            // The store is reloaded so the row's Side reflects the new header.
            Store.Reload();
            Refresh();
        }
        catch (Exception ex) { ToastCenter.Error(Loc.T("Etudes.EcritureImpossible") + ex.Message); }
    }

    // ---- détail ----

    private void RefreshDetail()
    {
        // Colonne de droite : détails de l'étude quand exactement une est sélectionnée.
        if (SelectedRows() is not [var row])
            return;

        DetailTitle.Text = row.Title;
        // Couleur de l'étude.
        DetailColorDot.IsVisible = row.HasColor;
        if (row.HasColor) DetailColorDot.Fill = row.ColorDot;
        DetailColorLabel.Text = row.HasColor ? row.ColorLabel : Loc.T("Etudes.CouleurNonDefinie");

        DetailMetrics.ItemsSource = new LigneDetail[]
        {
            new(Loc.T("Etudes.CoupsMainline"), row.MainLineText),
            new("Variantes", row.VariationText),
            new(Loc.T("Etudes.Modifie"), DatePartie.Locale(row.ModifiedAt).ToString("d MMM yyyy", CultureInfo.CurrentCulture)),
            new("Dossier", row.FolderPath ?? "—"),
        };
        // Pas encore de compteur réel : valeurs fixes.
        DetailDrills.ItemsSource = new LigneDetail[]
        {
            new("Drills", "0"),
            new(Loc.T("Etudes.Reussite"), "—"),
        };

        DetailPreviewBlock.IsVisible = row.PreviewMoves.Length > 0;
        DetailPreview.Text = row.PreviewMoves;

        // On part d'un état vierge (le chargement précédent est annulé), puis on charge l'aperçu plateau.
        ResetPreview();
        // This is not awaited. Errors and cancellation are caught inside LoadPreviewAsync, and a
        // stale result is dropped by its selection check.
        LoadPreviewAsync(row);
    }

    /// <summary>Vide l'aperçu plateau et remet la colonne sur le texte principal (mode lecture seule).</summary>
    private void ResetPreview()
    {
        _previewCancel?.Cancel();
        _previewCancel = null;
        _previewMoves = [];
        _previewStartFen = "";
        _previewPly = null;
        _previewTruncated = false;
        _previewStudyId = Guid.Empty;
        // Both the board and the move list are hidden until a new load fills them, leaving only
        // the plain text preview visible.
        DetailBoardBlock.IsVisible = false;
        DetailMoves.IsVisible = false;
        DetailMoves.ItemsSource = null;
        DetailPreview.IsVisible = true;
        DetailPreviewTitle.Text = Loc.T("Etudes.DebutMainline");
    }

    /// <summary>
    /// Lit le fichier PGN, demande à la Core ses coups, puis construit l'aperçu plateau. La lecture
    /// passe hors du thread UI.
    /// </summary>
    private async Task LoadPreviewAsync(StudyRow row)
    {
        // Stored before the first await so that the next ResetPreview can cancel this load.
        var cancel = new CancellationTokenSource();
        _previewCancel = cancel;
        var studyId = row.Id;
        try
        {
            var pgn = await Task.Run(() => PgnText.Read(row.FilePath), cancel.Token)
                                .ConfigureAwait(true);
            // This is checked after each await because ResetPreview cancels the source without
            // awaiting this task. The token alone cannot stop work that has already finished.
            if (cancel.IsCancellationRequested) return;

            var parsed = await new CoreClient().ParseAsync(pgn, cancel.Token).ConfigureAwait(true);
            if (cancel.IsCancellationRequested) return;

            // Another row selected while we were waiting : do not overwrite its preview.
            if (SelectedRows() is not [var stillSelected] || stillSelected.Id != studyId) return;

            _previewStudyId = studyId;
            _previewStartFen = parsed.StartFen;
            // Only the first MaxPreviewPlies moves are kept. The flag adds a trailing "…" token so
            // the line does not look complete.
            _previewTruncated = parsed.Moves.Count > MaxPreviewPlies;
            _previewMoves = parsed.Moves.Take(MaxPreviewPlies).ToList();
            _previewFlipped = row.Side == StudySide.Black;
            BuildPreviewMoveTokens();
            RenderPreview();
        }
        catch (OperationCanceledException) { /* a newer selection superseded this preview */ }
        catch { /* Core offline ou PGN illisible : le texte principal reste affiché */ }
    }

    /// <summary>Affiche la liste de coups cliquables une fois l'aperçu plateau prêt.</summary>
    private void BuildPreviewMoveTokens()
    {
        var tokens = new List<PreviewMoveItem>(_previewMoves.Count + 1);
        for (var i = 0; i < _previewMoves.Count; i++)
        {
            // capturedPly is a fresh local on each pass, so every command activates its own ply.
            // Plies are 1-based to match CurrentPreviewPly.
            var ply = i + 1;
            tokens.Add(new PreviewMoveItem
            {
                Label = PreviewMoveLabel(_previewMoves[i].Ply, _previewMoves[i].San),
                Ply = ply,
                Activate = new RelayCommand(() => { _previewPly = ply; RenderPreview(); }),
            });
        }
        // The ellipsis token has Ply 0 and no command. It can still be marked current when the
        // start position is shown.
        if (_previewTruncated) tokens.Add(new PreviewMoveItem { Label = "…" });
        DetailMoves.ItemsSource = tokens;
        DetailMoves.IsVisible = _previewMoves.Count > 0;
        DetailPreview.IsVisible = _previewMoves.Count == 0;
        DetailPreviewTitle.Text = _previewMoves.Count > 0 ? Loc.T("Etudes.LignePrincipale") : Loc.T("Etudes.DebutMainline");
    }

    /// <summary>Ply actuellement montré : par défaut le 10e, ou le dernier si la ligne est plus courte.</summary>
    private int CurrentPreviewPly => _previewPly ?? Math.Min(10, _previewMoves.Count);

    /// <summary>Rend la position et met à jour les boutons de navigation et le coup surligné.</summary>
    private void RenderPreview()
    {
        // Aucun coup → pas de plateau.
        if (_previewMoves.Count == 0) { DetailBoardBlock.IsVisible = false; return; }
        // The clamp protects against a stored _previewPly that is outside the current move list.
        // Ply 0 is the start position, and ply n uses the FEN after move n.
        var current = Math.Clamp(CurrentPreviewPly, 0, _previewMoves.Count);
        var fen = current == 0 ? _previewStartFen : _previewMoves[current - 1].Fen;
        // An empty FEN, such as the reset value of _previewStartFen, hides the board instead of
        // passing an empty position to the control.
        if (string.IsNullOrEmpty(fen)) { DetailBoardBlock.IsVisible = false; return; }

        var lastMove = current > 0 ? _previewMoves[current - 1] : null;
        DetailBoard.BoardThemeId = AppSettings.Current.BoardTheme;
        DetailBoard.Fen = fen;
        DetailBoard.LastMoveFrom = lastMove?.From;
        DetailBoard.LastMoveTo = lastMove?.To;
        DetailBoard.Flipped = _previewFlipped;
        DetailBoardBlock.IsVisible = true;

        NavLabel.Text = current == 0 ? Loc.T("Etudes.Depart") : PreviewMoveLabel(_previewMoves[current - 1].Ply, _previewMoves[current - 1].San);
        NavStart.IsEnabled = current > 0;
        NavPrev.IsEnabled = current > 0;
        NavNext.IsEnabled = current < _previewMoves.Count;
        NavEnd.IsEnabled = current < _previewMoves.Count;

        if (DetailMoves.ItemsSource is IEnumerable<PreviewMoveItem> tokens)
            foreach (var t in tokens) t.IsCurrent = t.Ply == current;
    }

    /// <summary>Numéro de coup suivi du SAN mis en forme par la notation.</summary>
    private string PreviewMoveLabel(int ply, string san)
    {
        // Full-move number taken from the start FEN's 6th field, plus the side to move (2nd field)
        // and the parity of this move.
        var fenParts = _previewStartFen.Split(' ');
        bool blackToMove = fenParts.Length >= 2 && fenParts[1] == "b";
        // A missing, unparsable or non-positive full-move field falls back to 1, so the numbering
        // still starts at move 1.
        int startFull = fenParts.Length >= 6 && int.TryParse(fenParts[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out var f) && f >= 1 ? f : 1;
        // Counts plies from the start of the game: two per full move, plus one when Black moves
        // first. From the standard start (full move 1, White to move), ply 1 gives 2 (White's move
        // 1) and ply 2 gives 3 (Black's move 1). Dividing by two gives the move number, and the
        // parity tells the side.
        var absoluteIndex = startFull * 2 + (blackToMove ? 1 : 0) + (ply - 1);
        var isWhiteMove = absoluteIndex % 2 == 0;
        return (absoluteIndex / 2).ToString(CultureInfo.InvariantCulture) + (isWhiteMove ? "." : "…") + Notation.Styled(san);
    }

    /// <summary>Police mono tirée de la ressource « FontMono », sinon la police par défaut.</summary>
    private static FontFamily MonoFont() => Application.Current?.FindResource("FontMono") as FontFamily ?? FontFamily.Default;

    // ---- contrôles du plateau ----

    private void StepPreview(int delta)
    {
        // Stepping from the default ply (10 or the last move) starts from the position already
        // shown, and the value stays between 0 and the move count.
        _previewPly = Math.Clamp(CurrentPreviewPly + delta, 0, _previewMoves.Count);
        RenderPreview();
    }

    /// <summary>Flèches gauche/droite du clavier : parcourent l'aperçu, sauf si une zone de texte a le focus.</summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Only bare arrows step the preview. Modified arrows are left for other handlers.
        if (e.Key is not (Key.Left or Key.Right) || e.KeyModifiers != KeyModifiers.None) return;
        // Left/Right inside a text box should move the caret, not the preview, so the event is
        // left unhandled there.
        if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox) return;
        if (_previewMoves.Count == 0) return;
        StepPreview(e.Key == Key.Left ? -1 : 1);
        e.Handled = true;
    }

    private void OnPreviewStart(object? s, RoutedEventArgs e) { _previewPly = 0; RenderPreview(); }

    private void OnPreviewPrev(object? s, RoutedEventArgs e) => StepPreview(-1);

    private void OnPreviewNext(object? s, RoutedEventArgs e) => StepPreview(1);

    private void OnPreviewEnd(object? s, RoutedEventArgs e) { _previewPly = _previewMoves.Count; RenderPreview(); }

    // ---- utilitaires de menu et de dialogue ----

    private static MenuItem Item(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>Entrée cochable du sous-menu — la coche est rendue par Avalonia.</summary>
    private static MenuItem Check(string header, bool isChecked, Action action)
    {
        var item = new MenuItem { Header = header, ToggleType = MenuItemToggleType.CheckBox, IsChecked = isChecked };
        item.Click += (_, _) => action();
        return item;
    }

    private async Task<string?> PromptText(string title, string? watermark, string? initial)
    {
        var box = new TextBox { Text = initial ?? "", Watermark = watermark };
        var dialog = new DialogBox(title, box);
        await dialog.ShowDialog(TopLevelWindow());
        // Cancel or close returns null rather than the edited text.
        return dialog.Result == DialogResult.Ok ? box.Text : null;
    }

    private async Task<bool> Confirm(string title, string body, string confirmLabel)
    {
        var dialog = new DialogBox(title, new TextBlock { Text = body, TextWrapping = Avalonia.Media.TextWrapping.Wrap }, confirmLabel);
        await dialog.ShowDialog(TopLevelWindow());
        return dialog.Result == DialogResult.Ok;
    }

    // ---- glissement d'études ----

    /// <summary>Le bouton gauche appuyé sur une ligne d'étude arme le glissement ; le départ du
    /// glissement effectif attend le premier mouvement assez net (<see cref="OnStudyPointerMoved"/>).</summary>
    private void OnStudyPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control { DataContext: StudyRow row }) return;
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        _dragOrigin = e.GetPosition(this);
        _dragCandidate = row;
        _dragTrigger = e;
    }

    private async void OnStudyPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_dragOrigin is not { } origin || _dragCandidate is not { } row || _dragTrigger is null) return;
        var pos = e.GetPosition(this);
        var dx = pos.X - origin.X; var dy = pos.Y - origin.Y;
        // The drag starts only once the pointer has moved at least DragThreshold from the press
        // point. The squared distance avoids a square root.
        if (dx * dx + dy * dy < DragThreshold * DragThreshold) return;
        var rows = SelectedStudyRows();
        // Une ligne hors de la sélection est glissée seule.
        if (!rows.Any(r => r.Id == row.Id)) rows = [row];
        var ids = rows.Select(r => r.Id.ToString()).ToArray();
        var names = rows.Select(r => r.Title).ToArray();
        // The armed state is cleared before the awaits below, so further move events during the
        // drag do not start a second one.
        ResetDrag();
        MarkDragging(rows);
        var data = new DataTransfer();
        // Les identifiants sont joints par des sauts de ligne et accompagnés des noms.
        data.Add(DataTransferItem.CreateText(string.Join('\n', ids)));
        foreach (var name in names)
            data.Add(DataTransferItem.CreateText(name));
        // Les fichiers des études sont aussi joints, pour les cibles qui ouvrent des PGN.
        var openable = rows.Select(r => EntryOf(r)?.FilePath).OfType<string>().Distinct(PathOrdinal).ToArray();
        if (openable.Length > 0)
        {
            var storage = TopLevelWindow().StorageProvider;
            foreach (var path in openable)
                if (await storage.TryGetFileFromPathAsync(path) is { } file)
                    data.Add(DataTransferItem.CreateFile(file));
            data.Add(DataTransferItem.CreateText(string.Join(Environment.NewLine, openable)));
        }
        await DragDrop.DoDragDropAsync(e, data, DragDropEffects.Copy | DragDropEffects.Move);
        // This runs once the drag ends, dropped or not, so row and target markers never outlive
        // it.
        _dragTransferActive = false; ClearDropMarkers();
    }

    private void OnStudyPointerReleased(object? sender, PointerReleasedEventArgs e) => ResetDrag();

    private void ResetDrag()
    {
        _dragOrigin = null; _dragCandidate = null; _dragTrigger = null;
    }

    private static IReadOnlyList<Guid> StudyIdsFrom(DragEventArgs e)
    {
        var raw = e.DataTransfer?.TryGetValue(StudyIdsFormat);
        if (raw is null) return [];
        // Tokens that do not parse are mapped to Guid.Empty and then filtered out, so foreign text
        // yields no ids.
        return raw.Split('\n').Select(s => Guid.TryParse(s, out var g) ? g : Guid.Empty)
                  .Where(g => g != Guid.Empty).ToList();
    }

    private List<StudyRow> SelectedStudyRows() => Rows.SelectedItems?.OfType<StudyRow>().ToList() ?? [];

    private List<Guid> VisibleStudyIds() => _rows.Select(r => r.Id).ToList();

    private void OnFolderDragOver(object? sender, DragEventArgs e)
    {
        // Only a payload carrying at least one study id may be dropped here, and it is offered as
        // a move.
        var canDrop = StudyIdsFrom(e).Count > 0;
        e.DragEffects = canDrop ? DragDropEffects.Move : DragDropEffects.None;
        if (canDrop && sender is Border b) b.Classes.Add("dropTarget");
        e.Handled = true;
    }

    private void OnFolderDragLeave(object? sender, DragEventArgs e)
    {
        if (sender is Border b) b.Classes.Remove("dropTarget");
    }

    private void OnFolderDrop(object? sender, DragEventArgs e)
    {
        if (sender is not Control { DataContext: StudyFolderRow folder }) return;
        var ids = StudyIdsFrom(e);
        if (ids.Count == 0) return;
        // The folder row that is not a real folder stands for "no folder", so its studies are
        // cleared to a null folder id.
        var targetId = folder.IsFolder ? folder.FolderId : null;
        foreach (var id in ids) Store.SetFolderId(id, targetId);
        e.Handled = true;
        ClearDropMarkers();
        Reload();
    }

    private void OnStudyDragOver(object? sender, DragEventArgs e)
    {
        var canDrop = StudyIdsFrom(e).Count > 0;
        e.DragEffects = canDrop ? DragDropEffects.Move : DragDropEffects.None;
        if (canDrop && sender is Border b) b.Classes.Add("dropInsert");
        e.Handled = true;
    }

    private void OnStudyDragLeave(object? sender, DragEventArgs e)
    {
        if (sender is Border b) b.Classes.Remove("dropInsert");
    }

    /// <summary>Retire les marqueurs de dépôt et de glissement de toutes les bordures de la vue.</summary>
    private void ClearDropMarkers()
    {
        foreach (var b in this.GetVisualDescendants().OfType<Border>())
        {
            b.Classes.Remove("dropInsert");
            b.Classes.Remove("dropTarget");
            b.Classes.Remove("dragging");
        }
    }

    private void MarkDragging(IReadOnlyList<StudyRow> rows)
    {
        foreach (var row in rows)
        {
            if (Rows.ContainerFromItem(row) is not Control container) continue;
            var border = container.GetVisualDescendants().OfType<Border>().FirstOrDefault(b => b.Classes.Contains("studyRow"));
            if (border is not null) border.Classes.Add("dragging");
        }
    }
}
