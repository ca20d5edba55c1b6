/*
 * Studies are saved into the shared library and drilled through the core service client. UI tests
 * drive import, list refresh and snapshot sheets in the headless app. Drill helper saves a
 * two-line White repertoire under a unique title and starts an in-order session. The drill tests
 * then step through it with move, opponent, hint, next and stop calls, checking the returned
 * snapshot's fields after each step.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Views;
using Dallenex.Windows.Views.Sheets;
using Dallenex.Windows.Views.Studies;
using Dallenex.Windows.Views.Training;

namespace Dallenex.Tests;

/// <summary>Studies: import, drill (TrainingHost's calls to the core service), hints, snapshots.</summary>
public class StudyTests
{
    // White's repertoire: two lines, 1. e4 e5 2. Nf3 and 1. e4 c5 2. Nf3.
    private const string DeuxLignes = "[Event \"Rep\"]\n[StudyColor \"White\"]\n\n1. e4 e5 (1... c5 2. Nf3) 2. Nf3 *\n";

    /// <summary>
    /// Raising Button.ClickEvent directly runs the button's click handlers without pointer input.
    /// </summary>
    private static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// The entry is found by the path Save returned, so the study Id and title match the file. A
    /// GUID in the title keeps repeated runs apart.
    /// </summary>
    private static async Task<(CoreClient, TrainingSnapshot)> Drill()
    {
        var path = LibraryService.Studies.Save(DeuxLignes, "Rep " + Guid.NewGuid());
        var entry = LibraryService.Studies.Entries.Single(e => e.FilePath == path);
        var client = new CoreClient();
        var spec = new TrainingStudySpec(path, null, entry.Id, TrainedSide.White, entry.Title);
        return (client, await client.TrainingStartAsync([spec], LibraryPaths.Root, title: entry.Title, inOrder: true));
    }

    [AvaloniaFact]
    public void A_study_imported_from_pgn_has_its_chapters()
    {
        var nom = "Import " + Guid.NewGuid();
        var hub = new MainWindow();
        hub.Show();
        // SplitGames yields two games. The sheet is expected to turn each one into a chapter of a
        // folder named after nom.
        hub.ShowImportStudiesFromFileSheet(nom, PgnText.SplitGames(
            "[Event \"Ouverture\"]\n\n1. e4 e5 *\n\n[Event \"Finale\"]\n\n1. d4 d5 *\n"));
        var sheet = hub.GetVisualDescendants().OfType<ImportLichessStudySheet>().Single();
        Click(sheet.FindControl<Button>("ImportButton")!);

        var dossier = LibraryService.Studies.Folders.Single(f => f.Name == nom);
        var chapitres = LibraryService.Studies.EntriesInFolderRecursive(dossier.Id).Select(e => e.Title).Order();
        // Chapter titles come from the Event tags. They are sorted so the check does not depend on
        // store order.
        Assert.Equal(["Finale", "Ouverture"], chapitres);
        hub.Close();
    }

    [AvaloniaFact]
    public void A_study_list_shown_again_follows_the_store()
    {
        var view = new StudiesBrowserView();
        var fenetre = new Window { Content = view };
        fenetre.Show();
        fenetre.Content = null;
        fenetre.UpdateLayout();
        fenetre.Content = view;
        // The view is detached and reattached before the study is saved, to check that it still
        // refreshes afterwards.
        Dispatcher.UIThread.RunJobs();

        var path = LibraryService.Studies.Save(DeuxLignes, "Revue " + Guid.NewGuid());
        Dispatcher.UIThread.RunJobs();

        Assert.Contains(view.FindControl<ListBox>("Rows")!.Items.Cast<StudyRow>(), r => r.FilePath == path);
        fenetre.Close();
    }

    [Fact]
    public async Task A_drill_accepts_the_book_move_refuses_another_plays_the_reply_and_ends_the_line()
    {
        var (client, s) = await Drill();
        // Both variations of the repertoire count, so TotalLines is 2.
        Assert.Equal(("userToMove", 2), (s.State, s.TotalLines));

        s = await client.TrainingMoveAsync(s.Session, "e2", "e4");
        Assert.Equal(("correct", "opponentToMove", "e5"), (s.Outcome, s.State, s.Opponent?.San));
        // After a correct user move the session waits with the opponent's reply pending, until
        // this call plays it.
        s = await client.TrainingOpponentAsync(s.Session);
        Assert.Equal(("userToMove", "e5"), (s.State, s.LastSan));

        s = await client.TrainingMoveAsync(s.Session, "d2", "d4");
        // A wrong move reports the book move Nf3 and leaves the session waiting for the
        // correction.
        Assert.Equal(("incorrect", "Nf3", true), (s.Outcome, s.ExpectedSan, s.AwaitingCorrection));

        s = await client.TrainingMoveAsync(s.Session, "g1", "f3");
        Assert.Equal(("correct", "lineCompleted"), (s.Outcome, s.State));
        Assert.True(s.WillBeRetried);
        // Two user moves were seen on this line, e4 and Nf3. Only e4 counts as correct because Nf3
        // was first missed. That single miss makes 1 failed line and marks the line to be retried.
        Assert.Equal((1, 2, 1), (s.CardsCorrect, s.CardsSeen, s.FailedLines));

        // The second line starts with the same e4, after which the opponent answers c5 instead of
        // e5.
        s = await client.TrainingNextAsync(s.Session);
        s = await client.TrainingMoveAsync(s.Session, "e2", "e4");
        Assert.Equal("c5", s.Opponent?.San);
        await client.TrainingStopAsync(s.Session);
    }

    [Fact]
    public async Task A_hint_gives_the_move_at_the_level_asked()
    {
        var (client, s) = await Drill();

        var un = await client.TrainingHintAsync(s.Session, 1);
        var trois = await client.TrainingHintAsync(s.Session, 3);

        // Level 1 reveals only the starting square. Level 3 reveals the destination and the SAN as
        // well.
        Assert.Equal(("e2", null, null), (un.From, un.To, un.San));
        Assert.Equal(("e2", "e4", "e4"), (trois.From, trois.To, trois.San));
        await client.TrainingStopAsync(s.Session);
    }

    [Fact]
    public async Task A_move_played_after_its_hint_is_not_counted_as_known()
    {
        var (client, s) = await Drill();

        await client.TrainingHintAsync(s.Session, 2);
        s = await client.TrainingMoveAsync(s.Session, "e2", "e4");

        // After a level 2 hint, e4 is still judged correct. It is counted as seen, 1, but not as
        // known, 0.
        Assert.Equal(("correct", 0, 1), (s.Outcome, s.CardsCorrect, s.CardsSeen));
        await client.TrainingStopAsync(s.Session);
    }

    [AvaloniaFact]
    public void A_snapshot_restores_the_study_as_it_was()
    {
        var path = LibraryService.Studies.Save(DeuxLignes, "Instantané " + Guid.NewGuid());
        var entry = LibraryService.Studies.Entries.Single(e => e.FilePath == path);
        var hub = new MainWindow();
        hub.Show();
        hub.ShowStudySnapshotsFor(entry);
        var fenetre = hub.OwnedWindows.Single(w => w.Content is StudySnapshotsSheet);
        var sheet = (StudySnapshotsSheet)fenetre.Content!;
        sheet.FindControl<TextBox>("LabelBox")!.Text = "avant";
        // The sheet's primary button saves a snapshot with the label typed into LabelBox.
        Click(sheet.GetVisualDescendants().OfType<Button>().First(b => b.Classes.Contains("primary")));

        // The study file is overwritten behind the sheet's back, so the restore has a change to
        // undo.
        File.WriteAllText(path, "[Event \"Rep\"]\n\n1. d4 *\n");
        Dispatcher.UIThread.RunJobs();
        var rangee = sheet.FindControl<ItemsControl>("Snapshots")!.GetVisualDescendants().OfType<Button>().First();
        Click(rangee);
        // The restore is confirmed with the last button of RestoreAlert.
        Click(sheet.FindControl<Panel>("RestoreAlert")!.GetVisualDescendants().OfType<Button>().Last());

        Assert.Equal(DeuxLignes, File.ReadAllText(path));
        var instantanes = LibraryService.Studies.ListSnapshots(path);
        // Restoring first saves the current state as an automatic snapshot. That snapshot is
        // listed before "avant" and holds the overwritten "1. d4" text.
        Assert.Equal(["auto · avant restauration", "avant"], instantanes.Select(i => i.Label));
        Assert.Contains("1. d4", File.ReadAllText(instantanes[0].FilePath));
        hub.Close();
    }
}
