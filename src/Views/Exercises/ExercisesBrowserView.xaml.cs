using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Views.Studies;

namespace Dallenex.Windows.Views.Exercises;

/// <summary>
/// Onglet <b>Exercices</b> — le navigateur de puzzles de tactique (lots). Chaque exercice est
/// <b>l'étude</b> elle-même (FEN par chapitre en tags d'en-tête) ; le lot choisi les liste,
/// <c>EntriesIn</c> étant récursif. Un <b>double-clic</b> ouvre le dialogue d'entraînement sur le
/// lot — celui-ci s'utilise <b>en mode nu uniquement</b> (aucun atelier, aucun barème) ; la
/// progression est propre à l'utilisateur et enregistrée (<c>DrillState</c>).
/// </summary>
public partial class ExercisesBrowserView : UserControl
{
    private Guid? _selectedLotBacking;

    /// <summary>Résolution en cours (bouton « Annuler ») ; <c>null</c> au repos.</summary>
    private CancellationTokenSource? _solveCancel;

    /// <summary>Une résolution tourne ; interdit d'en relancer une (les boutons sont grisés).</summary>
    private bool _solving;
    private bool _syncingLots;
    private const int BlockSize = 10;
    private Point? _dragOrigin;
    private ExerciseRow? _dragCandidate;
    private PointerPressedEventArgs? _dragTrigger;
    private const double DragThreshold = 6d;
    private Point? _lotDragOrigin;
    private LotRow? _lotDragCandidate;
    private PointerPressedEventArgs? _lotDragTrigger;

    private async void OnImportPgnFile(object? sender, RoutedEventArgs e)
    {
        var picker = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (picker == null) return;
        var files = await picker.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("Exercices.ImporterPgnTitre"),
            AllowMultiple = true,
            FileTypeFilter = [ChessFilePickers.PgnFilter],
        });
        foreach (var file in files)
            ImportPgnFile(file.TryGetLocalPath() ?? file.Path.LocalPath);
    }

    /// <summary>
    /// Importe un recueil d'exercices (PGN) : un <b>lot</b> par fichier — un sous-lot si le PGN
    /// en porte un (tag <c>StudyFolder</c>) —, chaque chapitre devenant une étude sous-jacente.
    /// </summary>
    private void ImportPgnFile(string path)
    {
        var chapitres = SplitPgnGames(ReadAllTextSafe(path));
        if (chapitres.Count == 0)
        {
            ToastCenter.Error(Loc.T("Exercices.AucunePartieLisible"));
            return;
        }
        var nom = StudiesStore.ExtractHeaderTag(chapitres[0], "StudyName");
        string name = nom is { Length: > 0 } ? nom : Path.GetFileNameWithoutExtension(path);
        var lot = Store.CreateFolder(name);
        int ok = 0, refuses = 0;
        for (int i = 0; i < chapitres.Count; i++)
        {
            // The two-digit number (01, 02, …) makes chapter titles sort in import order up to 99.
            var n = (i + 1).ToString("D2");
            // Le tag Event du PGN prime ; à défaut, le nom du lot.
            var ev = StudiesStore.ExtractHeaderTag(chapitres[i], "Event");
            // A missing, blank or "?" Event tag falls back to the lot name.
            var titre = string.IsNullOrWhiteSpace(ev) || ev == "?" ? name : ev;
            titre = RangEnTete.Replace(titre, string.Empty);
            // Numéro devant le titre : les chapitres se rangent bien dans l'arbre.
            var title = n + " — " + titre;
            var folderPath = StudiesStore.ExtractHeaderTag(chapitres[i], "StudyFolder");
            var pgn = WithHeader(chapitres[i], "Event", title);
            // Pas de tag StudyFolder : l'appartenance est le dossier.
            pgn = LichessStudyWriter.WithFolderTags(pgn, null, null);
            try
            {
                var saved = Store.Save(pgn, title);
                // The saved entry is looked up by its returned file path; if none is found, the
                // chapter is still counted as imported but not placed.
                var entry = Store.Entries.FirstOrDefault(en => en.FilePath == saved);
                if (entry != null)
                {
                    var placement = Store.EnsureFolderPath(
                        (folderPath ?? string.Empty).Split('/', StringSplitOptions.RemoveEmptyEntries), lot.Id);
                    Store.SetFolderId(entry.Id, placement ?? lot.Id);
                }
                ok++;
            }
            catch (Exception ex)
            {
                // Un chapitre invalide (FEN illégale, etc.) ne tue pas l'import des autres.
                refuses++;
                // The refused chapter is logged with its title and the exception type so the
                // import can go on.
                Journal.Ecrire("import d'exercices", $"« {title} » refusé : {ex.GetType().Name} — {ex.Message}");
            }
        }
        ToastImport(name, ok, refuses);
        SelectedLot = lot.Id;
        Reload();
    }

    /// <summary>Libellé d'import : mention du lot créé et du nombre d'exercices ajoutés — plus
    /// le compte des chapitres refusés, sans quoi un import partiel passerait pour complet.</summary>
    public static string LibelleImport(string lotName, int importes, int refuses) => refuses > 0
        ? string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.T("Exercices.LotImporteAvecRefus"), lotName, importes, refuses)
        : string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.T("Exercices.LotImporte"), lotName, importes);

    private static void ToastImport(string lotName, int importes, int refuses)
    {
        var message = LibelleImport(lotName, importes, refuses);
        // A partial import still shows success; only when nothing was imported is the message an
        // error.
        if (importes > 0) ToastCenter.Success(message); else ToastCenter.Error(message);
    }

    /// <summary>Coupe un PGN multi-parties en parties (<c>PgnText.SplitGames</c>).</summary>
    internal static List<string> SplitPgnGames(string pgn) => PgnText.SplitGames(pgn);

    /// <summary>
    /// Ajoute (ou remplace) un tag d'en-tête PGN (<c>[Key "..."]</c>) en tête du texte. Les
    /// guillemets du texte sont remplacés (<c>"</c> → <c>'</c>) pour ne pas casser le tag.
    /// </summary>
    internal static string WithHeader(string pgn, string key, string value)
    {
        var lignes = pgn.Split('\n').ToList();
        var iTag = lignes.FindIndex(l => l.TrimStart().StartsWith("[" + key + " ", StringComparison.Ordinal));
        // Double quotes in the value become single quotes, since a '"' would end the tag value
        // early.
        var tag = $"[{key} \"{value.Replace("\"", "'")}\"]";
        // The first matching tag is replaced in place; without a match the tag goes first. Later
        // duplicates of the same key stay.
        if (iTag >= 0) lignes[iTag] = tag; else lignes.Insert(0, tag);
        return string.Join("\n", lignes);
    }

    /// <summary>Chemin <i>relatif</i> de l'export : ancré sous le lot exporté, chaque dossier
    /// devenant un sous-dossier. <c>null</c> = à la racine.</summary>
    private string? ExportLotPath(ExerciseRow row, Guid? rootLot, int count)
    {
        var folderId = Store.Entries.FirstOrDefault(e => e.Id == row.Id)?.FolderId;
        if (folderId is not { } f) return null;
        // When exporting a lot, paths are relative to that lot. Otherwise a folder path is written
        // only when there are two or more exercises; a single one goes to the root.
        if (rootLot is { } root) return Store.FolderRelativePath(f, root);
        return count < 2 ? null : Store.FolderRelativePath(f, Guid.Empty);
    }

    /// <summary>
    /// Exporte un lot en PGN — ses exercices, sous-lots compris, dans l'ordre de l'arbre.
    /// </summary>
    private async Task ExportLot(Guid lotId, string name)
    {
        // Entries with no SortIndex sort last, then by natural title order, so "2" comes before
        // "10".
        var etudes = Store.EntriesInFolderRecursive(lotId).OrderBy(e => e.SortIndex ?? int.MaxValue).ThenBy(e => e.Title, NaturalTitleComparer.Instance).ToList();
        if (etudes.Count == 0) { ToastCenter.Error(Loc.T("Exercices.LotVide")); return; }
        var exercices = etudes.Select(e => new ExerciseRow { Id = e.Id, Title = e.Title, FilePath = e.FilePath }).ToList();
        await ExportExercises(exercices, name, rootLot: lotId);
    }

    // ── Résolution moteur des positions sans solution ───────────────────

    private void OnSolveUnsolved(object? sender, RoutedEventArgs e)
        => SolveAsync(_rows.Where(r => !r.HasSolution).ToList());

    private void OnCancelSolve(object? sender, RoutedEventArgs e) => _solveCancel?.Cancel();

    /// <summary>
    /// Fait résoudre chaque position par le moteur ; chaque étude reçoit ses tags de solution
    /// et redevient un véritable exercice.
    /// </summary>
    private async Task SolveAsync(IReadOnlyList<ExerciseRow> targets)
    {
        // A second run is refused while one is in progress, and an empty list does nothing, so the
        // flags stay at rest.
        if (_solving || targets.Count == 0) return;
        _solving = true; _solveCancel = new System.Threading.CancellationTokenSource();
        RefreshButtons();
        var client = new CoreClient();
        int solved = 0; var failed = new List<string>();
        for (int i = 0; i < targets.Count; i++)
        {
            // Cancellation is checked between positions; an engine call already running stops
            // through the token and lands in the OperationCanceledException branch.
            if (_solveCancel.IsCancellationRequested) break;
            SetSolvingLabel(i, targets.Count);
            var row = targets[i];
            try
            {
                var pgn = ReadAllTextSafe(row.FilePath);
                var fen = StudiesStore.ExtractHeaderTag(pgn, "FEN");
                // A position without a FEN cannot be solved and is counted as a failure rather
                // than sent to the engine.
                if (string.IsNullOrWhiteSpace(fen)) { failed.Add(row.Title); continue; }
                var result = await client.SolveExerciseAsync(fen, 26, _solveCancel.Token).ConfigureAwait(true);
                if (result == null || result.Moves.Count == 0) { failed.Add(row.Title); continue; }
                // Tags de solution (+ mouvements en coups, reconstruits depuis le trait porté par le FEN).
                var resolved = WithSolution(pgn, result);
                // The file is rewritten only when the engine returned at least one move; failures
                // leave the file untouched.
                File.WriteAllText(row.FilePath, resolved);
                solved++;
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                failed.Add(row.Title);
                Journal.Ecrire("résolution d'exercice", $"« {row.Title} » : {ex.GetType().Name} — {ex.Message}");
            }
        }
        // The flags are cleared before reloading, so the buttons refresh as idle. Any exception
        // other than cancellation is caught per position, so this line is always reached.
        _solving = false; _solveCancel = null;
        Store.Reload(); Refresh();
        if (solved > 0) ToastCenter.Success(string.Format(
            System.Globalization.CultureInfo.CurrentCulture, Loc.T("Exercices.Resolus"), solved));
        // The titles of the failed positions are listed so the user can see which ones remain
        // unsolved.
        if (failed.Count > 0) ToastCenter.Error(Loc.T("Exercices.SansSolutionTrouvee") + " " + string.Join(", ", failed));
    }

    private void SetSolvingLabel(int done, int total) =>
        Dispatcher.UIThread.Post(() => this.FindControl<TextBlock>("SolvingLabel")!.Text = $"{Loc.T("Exercices.Resolution")} {done}/{total}");

    /// <summary>
    /// Ajoute les tags de solution (<c>Theme</c>, <c>Uniqueness</c>) à un PGN d'exercice,
    /// ainsi que les <b>coups du PGN</b> reconstruits depuis le trait porté par le FEN. Les tags
    /// existants sont gardés, le texte des coups qui les suit est remplacé ; les tags déjà
    /// présents sont remplacés (pas de doublon).
    /// </summary>
    internal static string WithSolution(string pgn, Dallenex.Windows.Services.SolvedExercise result)
    {
        // Les tags commencent en tête : on garde tout jusqu'au dernier tag.
        var lignes = pgn.Split('\n').ToList();
        // Everything up to the last line starting with '[' is kept as the header. A line of moves
        // that starts with '[' would shift this cut.
        var dernier = lignes.FindLastIndex(l => l.TrimStart().StartsWith('['));
        // With no tag at all, debut is 0, so no line is kept and the new tags alone make the
        // header.
        var debut = dernier < 0 ? 0 : dernier + 1;
        // Le thème déjà présent prime ; sinon, celui que le moteur dérive du motif.
        var themeExistant = StudiesStore.ExtractHeaderTag(pgn, "Theme");
        var texte = string.Join("\n", lignes.Take(debut).ToList());
        // The engine's theme is added only when the position has none, so an existing Theme is
        // never overwritten.
        if (!string.IsNullOrWhiteSpace(result.Theme) && string.IsNullOrWhiteSpace(themeExistant))
            texte = WithHeader(texte, "Theme", result.Theme);
        texte = WithHeader(texte, "Uniqueness", result.Uniqueness.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Les coups du PGN, reconstruits depuis le trait porté par le FEN (SAN avec numéros).
        var fenParts = (StudiesStore.ExtractHeaderTag(pgn, "FEN") ?? string.Empty).Split(' ');
        // A FEN with fewer than two fields counts as White to move; only an explicit "b" gives
        // Black the move.
        bool whiteToMove = fenParts.Length < 2 || fenParts[1] != "b";
        // The full-move number is the sixth FEN field; if it is missing or not an integer,
        // numbering starts at 1.
        int fullMove = fenParts.Length >= 6 && int.TryParse(fenParts[5], out var f) ? f : 1;
        var coups = new System.Text.StringBuilder();
        bool trait = whiteToMove; int numero = fullMove;
        for (int i = 0; i < result.Moves.Count; i++)
        {
            if (trait) coups.Append(numero).Append(". ");
            else if (i == 0) coups.Append(numero).Append("... ");
            coups.Append(result.Moves[i]).Append(' ');
            // The number goes up only after Black's move. For example, White to move at 12 with
            // moves a, b, c gives "12. a b 13. c *".
            if (!trait) numero++;
            trait = !trait;
        }
        coups.Append('*');
        // The result "*" closes the movetext; the blank line keeps the header apart from the
        // moves.
        return texte + "\n\n" + coups + "\n";
    }

    // ── Entraînement ────────────────────────────────────────────────────

    /// <summary>Bouton « Entraînement » : lance une session d'entraînement.</summary>
    private void OnTrain(object? sender, RoutedEventArgs e) => StartSession(null);

    private void OnReview(object? sender, RoutedEventArgs e) => StartReviewSession();

    /// <summary>Tous les exercices résolus, avec leurs compteurs de révision.</summary>
    private List<(StudyEntry, ExerciseReviewItem)> CandidatsDeRevision()
    {
        var res = new List<(StudyEntry, ExerciseReviewItem)>();
        foreach (var e in Store.Entries.OrderBy(x => x.SortIndex ?? int.MaxValue).ThenBy(x => x.Title, NaturalTitleComparer.Instance))
        {
            var pgn = ReadAllTextSafe(e.FilePath);
            if (!HasSolution(pgn)) continue;
            // Each entry is a candidate only if its PGN has a solution. It is marked due if any
            // review is due, and as seen once it has any drill record.
            var drill = DrillState.Load(e.Id, null);
            res.Add((e, new ExerciseReviewItem(e.Id, drill.DueCount() > 0, drill.Count > 0)));
        }
        return res;
    }

    /// <summary>Bouton « Exercices à revoir » : visible si des exercices tombent en rappel.</summary>
    private void RefreshReviewButton()
    {
        var due = ExerciseReviewQueue.DueCount(CandidatsDeRevision().Select(c => c.Item2).ToList());
        this.FindControl<Button>("ReviewButton")!.IsVisible = due > 0;
        this.FindControl<TextBlock>("ReviewLabel")!.Text = string.Format(Loc.T("Exercices.ReviserN"), due);
    }

    private void StartReviewSession()
    {
        var candidats = CandidatsDeRevision();
        // BlockSize caps how many due exercises a review session takes from the queue.
        var items = ExerciseReviewQueue.Build(candidats.Select(c => c.Item2).ToList(), BlockSize);
        if (items.Count == 0) { ToastCenter.Info(Loc.T("Exercices.RienARevoir")); return; }
        // Keyed by entry id; two entries with the same id would make ToDictionary throw.
        var parId = candidats.ToDictionary(c => c.Item2.Id, c => c.Item1);
        var specs = items.Select(i => parId[i.Id])
            .Select(entry => new TrainingStudySpec(entry.FilePath, null, entry.Id, SideOf(entry), entry.Title)).ToList();
        TrainingRequested?.Invoke(new TrainingRequest(specs, Loc.T("Exercices.Reviser"),
            false, null, true, true, null, false, false));
    }
}

/// <summary>Filtres des sélecteurs de fichiers d'échecs.</summary>
internal static class ChessFilePickers
{
    public static readonly FilePickerFileType PgnFilter = new("PGN") { Patterns = ["*.pgn"] };
}
