/*
 * Exercise sets are driven through the headless Avalonia app, while solving and drilling go
 * through the core service client. A set is written as a PGN file and imported through the browser
 * view's private import method. Tests then inspect the view's lot and exercise lists, press its
 * buttons, or wait for background work with a polling helper. The last test plays a drill through
 * CoreClient and then checks that the review button asks for the failed exercise only.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dallenex.Windows.Chess;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Views;
using Dallenex.Windows.Views.Exercises;
using Dallenex.Windows.Views.Training;

namespace Dallenex.Tests;

/// <summary>Exercises: import of a set, capture, engine solving, spaced review after a drill.</summary>
public class ExerciseTests
{
    // White mates in one by Rd8#.
    private const string Mat = "6k1/5ppp/8/8/8/8/5PPP/3R2K1 w - - 0 1";

    /// <summary>
    /// Builds one PGN game in the mate-in-one position, with SetUp "1" so the FEN tag is used. The
    /// default movetext "*" gives an exercise with no solution. Passing "1. Rd8# *" gives one with
    /// its answer.
    /// </summary>
    private static string Exercice(string titre, string coups = "*") =>
        $"[Event \"{titre}\"]\n[SetUp \"1\"]\n[FEN \"{Mat}\"]\n\n{coups}\n\n";

    /// <summary>The set goes where the view's PGN picker hands it (headless has no file picker).</summary>
    private static (ExercisesBrowserView, string) Importer(string pgn)
    {
        // A GUID makes each lot name unique, since every test shares the same library folder. The
        // tests find the imported lot by a label equal to the file name without ".pgn".
        var lot = "Lot " + Guid.NewGuid();
        var fichier = Path.Combine(Path.GetTempPath(), lot + ".pgn");
        File.WriteAllText(fichier, pgn);
        var view = new ExercisesBrowserView();
        // ImportPgnFile is non-public, so reflection calls it on the view instance with the file
        // path as its only argument.
        typeof(ExercisesBrowserView).GetMethod("ImportPgnFile", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(view, [fichier]);
        return (view, lot);
    }

    /// <summary>
    /// Reads the exercises of the selected lot straight from the ExerciseList items, in display
    /// order.
    /// </summary>
    private static List<ExerciseRow> Rows(ExercisesBrowserView v) =>
        v.FindControl<ListBox>("ExerciseList")!.Items.Cast<ExerciseRow>().ToList();

    private static async Task Until(Func<bool> ok)
    {
        // Polls the condition every 50 ms and throws TimeoutException once 60 seconds pass. A
        // condition that is already true returns at once, without any delay.
        for (var fin = DateTime.Now.AddSeconds(60); !ok(); await Task.Delay(50))
            if (DateTime.Now > fin) throw new TimeoutException();
    }

    [AvaloniaFact]
    public void An_imported_set_lists_its_exercises()
    {
        // The second game's Event is "?". The assertion below expects its row to fall back to the
        // lot name. The rows are numbered 01 and 02 in file order.
        var (view, lot) = Importer(Exercice("Mat du couloir") + Exercice("?"));

        var rangee = view.FindControl<ListBox>("LotList")!.Items.Cast<LotRow>().Single(r => r.Label == lot);
        Assert.Equal(2, rangee.Count);
        Assert.Equal(["01 — Mat du couloir", "02 — " + lot], Rows(view).Select(r => r.Title));
    }

    [AvaloniaFact]
    public async Task Choosing_another_lot_shows_its_exercises()
    {
        var (view, lot) = Importer(Exercice("Premier"));
        var (_, second) = Importer(Exercice("Second"));
        var fenetre = new Window { Content = view };
        fenetre.Show();
        var lots = view.FindControl<ListBox>("LotList")!;
        // The second import happens after the view was built, so the lot list only shows it once
        // the view has picked up the store change.
        await Until(() => lots.Items.Cast<LotRow>().Any(r => r.Label == second));
        // Shown again, the view still follows the store.
        fenetre.Content = null;
        fenetre.UpdateLayout();
        fenetre.Content = view;
        // Runs the queued dispatcher jobs so the view has finished being reattached before the
        // third lot is imported. The wait below then shows the reattached view still receives new
        // lots.
        Dispatcher.UIThread.RunJobs();
        var (_, troisieme) = Importer(Exercice("Troisième"));
        await Until(() => lots.Items.Cast<LotRow>().Any(r => r.Label == troisieme));

        // Switching the selected lot replaces the exercise rows. Each lot holds a single exercise
        // numbered 01.
        lots.SelectedItem = lots.Items.Cast<LotRow>().Single(r => r.Label == second);
        await Until(() => Rows(view).Select(r => r.Title).SequenceEqual(["01 — Second"]));
        lots.SelectedItem = lots.Items.Cast<LotRow>().Single(r => r.Label == lot);
        await Until(() => Rows(view).Select(r => r.Title).SequenceEqual(["01 — Premier"]));
    }

    [AvaloniaFact]
    public async Task An_exercise_with_black_to_move_is_practised_as_black()
    {
        // Black is to move in this FEN, and the movetext starts with "1..." for Black's Rd1#.
        Importer("[Event \"Noirs\"]\n[SetUp \"1\"]\n[FEN \"3r2k1/5ppp/8/8/8/8/5PPP/6K1 b - - 0 1\"]\n\n1... Rd1# *\n\n");
        // The user's auto-analyse setting is saved here and put back at the end.
        var (autoAnalyse, hub) = (AppSettings.Current.AutoAnalyzeOnOpen, new MainWindow());
        AppSettings.Current.AutoAnalyzeOnOpen = false;
        hub.Show();
        hub.ShowExercises();
        hub.GetVisualDescendants().OfType<ExercisesBrowserView>().Single().FindControl<Button>("TrainButton")!
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var fenetre = MainWindow.FenetresDePartie.Last();
        var entrainement = fenetre.GetVisualDescendants().OfType<TrainingView>().Single();
        entrainement.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Commencer")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // Flipped means the board shows Black at the bottom. MoveGesturesEnabled means the user
        // may now play.
        await Until(() => entrainement.Board is BoardControl { Flipped: true, MoveGesturesEnabled: true });
        fenetre.Close();
        hub.Close();
        AppSettings.Current.AutoAnalyzeOnOpen = autoAnalyse;
    }

    [AvaloniaFact]
    public void A_captured_board_becomes_an_exercise_with_its_fen()
    {
        const string fen = "6k1/5ppp/8/8/8/8/5PPP/3r2K1 b - - 0 1";
        var titre = "Capture " + Guid.NewGuid();

        // The FEN has Black to move. The saved PGN is expected to carry SetUp "1" and the Solver
        // tag "Noirs".
        new MainWindow().CaptureExerciseFromFen(fen, titre);

        var pgn = File.ReadAllText(LibraryService.Exercises.Entries.Single(e => e.Title == titre).FilePath);
        Assert.Equal(fen, StudiesStore.ExtractHeaderTag(pgn, "FEN"));
        Assert.Equal(("1", "Noirs"), (StudiesStore.ExtractHeaderTag(pgn, "SetUp"), StudiesStore.ExtractHeaderTag(pgn, "Solver")));
    }

    [AvaloniaFact]
    public async Task Solving_a_mate_in_one_gives_the_mating_move()
    {
        var (view, _) = Importer(Exercice("Sans solution"));
        Assert.False(Rows(view).Single().HasSolution);

        view.FindControl<Button>("SolveButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Solving runs in the background, so the test waits for the row to report a solution
        // instead of asserting at once.
        await Until(() => Rows(view).Single().HasSolution);

        var pgn = File.ReadAllText(Rows(view).Single().FilePath);
        Assert.Contains("1. Rd8#", pgn);
        // Rd8# is the only mate here. The header tags record the theme and the value "2" for
        // Uniqueness as they stand.
        Assert.Equal(("mateIn1", "2"), (StudiesStore.ExtractHeaderTag(pgn, "Theme"), StudiesStore.ExtractHeaderTag(pgn, "Uniqueness")));
    }

    [AvaloniaFact]
    public async Task A_failed_exercise_comes_due_for_review_before_a_solved_one()
    {
        var (view, _) = Importer(Exercice("Raté", "1. Rd8# *") + Exercice("Réussi", "1. Rd8# *"));
        var (rate, reussi) = (Rows(view)[0], Rows(view)[1]);
        var client = new CoreClient();
        // Both exercises are drilled as White. inOrder: true makes the failed exercise come first.
        var specs = new[] { rate, reussi }.Select(r => new TrainingStudySpec(r.FilePath, null, r.Id, TrainedSide.White, r.Title)).ToList();

        var s = await client.TrainingStartAsync(specs, LibraryPaths.Root, inOrder: true, exercises: true);
        // Rd7 is wrong, so the outcome is "incorrect". Rd8 is then played to finish the line
        // before moving on to the second exercise.
        s = await client.TrainingMoveAsync(s.Session, "d1", "d7");
        Assert.Equal("incorrect", s.Outcome);
        s = await client.TrainingMoveAsync(s.Session, "d1", "d8");
        s = await client.TrainingNextAsync(s.Session);
        s = await client.TrainingMoveAsync(s.Session, "d1", "d8");
        Assert.Equal(("correct", "lineCompleted"), (s.Outcome, s.State));
        await client.TrainingStopAsync(s.Session);

        view.Reload();
        TrainingRequest? revision = null;
        // The handler is attached before the click so that the request raised by ReviewButton is
        // captured.
        view.TrainingRequested += r => revision = r;
        var bouton = view.FindControl<Button>("ReviewButton")!;
        Assert.True(bouton.IsVisible);
        bouton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        var ids = revision!.Studies.Select(x => x.StudyId).ToList();
        Assert.Contains(rate.Id, ids);
        Assert.DoesNotContain(reussi.Id, ids);
    }
}
