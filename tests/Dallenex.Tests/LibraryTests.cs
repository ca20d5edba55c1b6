/*
 * Exercises the shared library store and what builds on it: PGN import with duplicate detection,
 * and folder, tag and saved-view filtering through PlaceFilter. It also covers position search,
 * the library view opening a found game, the batch analysis queue with its trial accounting, and
 * the batch sheet's rows. Every game gets player names with a fresh suffix, and results are
 * narrowed to the test's own games, because all tests use the same LibraryService.Store.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Services.Licensing;
using Dallenex.Windows.Views;
using Dallenex.Windows.Views.Library;
using Dallenex.Windows.Views.PositionBuilder;
using Dallenex.Windows.Theme;
using Dallenex.Windows.Views.Sheets;

namespace Dallenex.Tests;

/// <summary>The library (LibraryService's store, places, position search, batch queue) against the stand-in.</summary>
public class LibraryTests
{
    /// <summary>
    /// Ends with a blank line so that several results concatenate into one multi-game text.
    /// </summary>
    private static string Pgn(string white, string black, string result, string moves) =>
        $"[White \"{white}\"]\n[Black \"{black}\"]\n[Result \"{result}\"]\n\n{moves} {result}\n\n";

    private static string Unique() => Guid.NewGuid().ToString("N")[..10];

    private static async Task<LibraryStore> Store()
    {
        await LibraryService.EnsureLoadedAsync();
        return LibraryService.Store;
    }

    /// <summary>
    /// Single asserts that the text imported as exactly one new game.
    /// </summary>
    private static async Task<LibraryGameRecord> Add(string pgn, Guid? folder = null) =>
        (await (await Store()).ImportPgnTextAsync(pgn, folder)).Imported.Single();

    [Fact]
    public async Task Importing_a_pgn_file_adds_each_game_once_and_a_second_import_skips_them()
    {
        var store = await Store();
        var u = Unique();
        var a = Pgn("A" + u, "B", "1-0", "1. e4 e5 2. Qh5 Nc6 3. Bc4 Nf6 4. Qxf7#");
        var file = Path.Combine(Path.GetTempPath(), u + ".pgn");
        // The file holds game a, then C with an unknown date, then a again. The first import keeps
        // two games and counts one duplicate; the second finds all three already present.
        File.WriteAllText(file, a + "[Date \"????.??.??\"]\n" + Pgn("C" + u, "D", "0-1", "1. f3 e5 2. g4 Qh4#") + a);
        // Counted first, since other tests leave games in the shared store.
        int before = (await store.GetGamesAsync()).Count;

        var first = await store.ImportPgnFileAsync(file);
        var second = await store.ImportPgnFileAsync(file);
        File.Delete(file);

        Assert.Equal((2, 1), (first.Imported.Count, first.Duplicates));
        // A date made of question marks is stored as null.
        Assert.Null(first.Imported.Single(g => g.White == "C" + u).Date);
        Assert.Equal((0, 3), (second.Imported.Count, second.Duplicates));
        Assert.Equal(before + 2, (await store.GetGamesAsync()).Count);
    }

    [Fact]
    public async Task A_folder_a_tag_and_a_saved_view_each_show_the_games_they_should()
    {
        var store = await Store();
        var me = "me" + Unique();
        var folder = await store.CreateFolderAsync("Dossier " + me);
        var filed = await Add(Pgn(me, "x", "1-0", "1. e4 e5"), folder.Id);
        var tagged = await Add(Pgn("y", me, "0-1", "1. d4 d5"));
        var lost = await Add(Pgn(me, "z", "0-1", "1. c4 e5"));
        var tag = LibraryService.Tags.Add("Marque " + me);
        await store.AddTagAsync(tag.Id, tagged.Id);
        // Wins for me are filed (me White, 1-0) and tagged (me Black, 0-1); lost is me White at
        // 0-1.
        var wins = store.SmartFolders.Create("Victoires " + me,
            new SmartFolderCriteriaRecord { PlayerName = me, Results = ["win"] });
        var all = (await store.GetGamesAsync()).ToList();

        // No position ids and a predicate that always answers false, so only the place decides
        // what is shown.
        List<Guid> Shown(BrowserPlace place) =>
            PlaceFilter.Apply(all, place, new HashSet<Guid>(), store.SmartFolders, _ => false).Select(g => g.Id).ToList();

        Assert.Equal([filed.Id], Shown(BrowserPlace.Folder(folder.Id)));
        Assert.Equal([tagged.Id], Shown(BrowserPlace.Tag(tag.Id)));
        // Both sides are sorted because only membership is asserted.
        Assert.Equal(new[] { filed.Id, tagged.Id }.Order(), Shown(BrowserPlace.SavedView(wins.Id)).Order());
        var unfiled = Shown(BrowserPlace.Unfiled);
        Assert.DoesNotContain(filed.Id, unfiled);
        Assert.Contains(lost.Id, unfiled);
    }

    // After 1. e4 e5 2. Nf3 Nc6, with move counters that differ from the games' own.
    private const string Italienne = "r1bqkbnr/pppp1ppp/2n5/4p3/4P3/5N2/PPPP1PPP/RNBQKB1R w KQkq - 0 1";

    [Fact]
    public async Task A_position_search_finds_the_games_that_reach_the_fen_by_any_move_order_or_in_a_variation()
    {
        var store = await Store();
        var u = Unique();
        var direct = await Add(Pgn("a" + u, "b", "1-0", "1. e4 e5 2. Nf3 Nc6 3. Bb5 a6"));
        var transposed = await Add(Pgn("c" + u, "d", "0-1", "1. Nf3 Nc6 2. e4 e5 3. d4 exd4"));
        var variation = await Add(Pgn("e" + u, "f", "1-0", "1. e4 e5 2. Bc4 (2. Nf3 Nc6 3. Bc4) 2... Nf6"));
        var elsewhere = await Add(Pgn("g" + u, "h", "1-0", "1. d4 d5 2. c4 e6"));
        var mine = new[] { direct.Id, transposed.Id, variation.Id, elsewhere.Id };

        // Narrowed to this test's four games, since others in the store may reach the same
        // position.
        var hits = (await store.PositionHitsAsync(Italienne)).Where(h => mine.Contains(h.GameId)).ToDictionary(h => h.GameId);

        Assert.Equal(3, hits.Count);
        // Both games reach the position at ply 4: direct by 2. Nf3 Nc6, transposed by 1. Nf3 Nc6
        // 2. e4 e5.
        Assert.Equal(4, hits[direct.Id].PlyDeLaPosition);
        Assert.Equal(4, hits[transposed.Id].PlyDeLaPosition);
        Assert.True(hits[variation.Id].SeulementEnVariante);
        // A Position place shows the games whose ids are in positionGameIds.
        var shown = PlaceFilter.Apply(await store.GetGamesAsync(), BrowserPlace.Position(Italienne),
            positionGameIds: hits.Keys.ToHashSet());
        Assert.Equal(3, shown.Count);
    }

    [AvaloniaFact]
    public async Task A_game_found_by_a_position_search_shows_its_moves_and_opens_on_the_position_the_search_edits()
    {
        var game = await Add(Pgn("s" + Unique(), "t", "1-0", "1. e4 e5 2. Nf3 Nc6 3. Bb5 a6 4. Ba4"));
        // Written without spaces after move numbers; its count below must still be 4.
        var packed = await Add(Pgn("p" + Unique(), "t", "1-0", "1.e4 e5 2.Nf3 Nc6 3.Bb5 a6 4.Ba4 Nf6"));
        var autoAnalyse = AppSettings.Current.AutoAnalyzeOnOpen;
        // Captured and switched off so opening the game starts no review; the value is restored at
        // the end.
        AppSettings.Current.AutoAnalyzeOnOpen = false;
        var hub = new MainWindow();
        hub.Show();
        hub.RechercherCettePosition(Italienne);
        var library = hub.GetLogicalDescendants().OfType<LibraryView>().Single();
        int Row() => library.GamesTable.Games.ToList().FindIndex(r => r.Key == game.Id.ToString());
        void Click(Func<Button, bool> which) =>
            library.GetLogicalDescendants().OfType<Button>().Single(which).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Polls until the search results list this game, for up to about 10 s.
        for (var i = 0; i < 200 && Row() < 0; i++) await Task.Delay(50);

        // Full-move count: 4. Ba4 is ply 7 and ends on move 4, as does packed's 4... Nf6 at ply 8.
        Assert.Equal("4", library.GamesTable.Games[Row()].MoveCountText);
        Assert.Equal("4", library.GamesTable.Games.Single(r => r.Key == packed.Id.ToString()).MoveCountText);
        library.GamesTable.SelectRows([Row()]);
        Click(b => b.Name == "OpenButton");
        var session = MainWindow.FenetresDePartie[^1].GetVisualDescendants().OfType<SessionView>().Single();
        for (var i = 0; i < 200 && session.MoveCount == 0; i++) await Task.Delay(50);
        // The window opens at the searched position with the game's own counters, 2 3, not the
        // search's 0 1.
        Assert.Equal("r1bqkbnr/pppp1ppp/2n5/4p3/4P3/5N2/PPPP1PPP/RNBQKB1R w KQkq - 2 3", session.DisplayFen);
        Click(b => b.Content as string == "Modifier la position");
        // The editor opened from the search gets the searched FEN, counters included.
        Assert.Equal(Italienne, hub.OwnedWindows[^1].GetLogicalDescendants().OfType<PositionBuilderSheet>().Single().CurrentFen);

        MainWindow.FenetresDePartie[^1].Close();
        hub.Close();
        AppSettings.Current.AutoAnalyzeOnOpen = autoAnalyse;
    }

    [AvaloniaFact]
    public async Task The_batch_queue_analyses_queued_games_reports_each_done_and_spends_a_trial_analysis_only_once_per_game()
    {
        var u = Unique();
        var games = new[]
        {
            await Add(Pgn("k" + u, "l", "0-1", "1. f3 e5 2. g4 Qh4#")),
            await Add(Pgn("m" + u, "n", "1-0", "1. e4 f6 2. d4 g5 3. Qh5#")),
        };
        var queue = BatchAnalysisQueue.Shared;
        // Trial analyses used today, read before the batch runs.
        int used = LicenseManager.Shared.Snapshot.TrialAnalysesUsedToday;

        var hub = new MainWindow();
        hub.Show();
        var capsule = hub.GetVisualDescendants().OfType<Button>().Single(b => b.Name == "BatchCapsule");

        async Task<IReadOnlyList<BatchAnalysisQueue.CompletedGame>> Run(IEnumerable<LibraryGameRecord> batch, bool tapCapsule = false)
        {
            // Completed by Finished. The handler is subscribed before Enqueue so an early finish
            // is not missed, and TrySetResult tolerates a second call.
            var finished = new TaskCompletionSource();
            void Done(int n, bool stopped) => finished.TrySetResult();
            queue.Finished += Done;
            queue.Enqueue(batch);
            if (tapCapsule)
            {
                // The hub's status-bar capsule shows the running batch and opens its sheet.
                Dispatcher.UIThread.RunJobs();
                Assert.True(capsule.IsVisible);
                capsule.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                Assert.Single(hub.GetVisualDescendants().OfType<BatchProgressSheet>());
            }
            // WaitAsync fails with a timeout after two minutes instead of hanging.
            await finished.Task.WaitAsync(TimeSpan.FromMinutes(2));
            queue.Finished -= Done;
            return queue.Completed;
        }

        var done = await Run(games, tapCapsule: true);

        // Games complete in the order they were queued.
        Assert.Equal(games.Select(g => g.Id), done.Select(c => c.Id));
        Assert.Null(queue.CurrentName);  // the sheet's « En cours » row shows only for a game in progress
        Assert.All(done, c => Assert.True(c.Success && c.Accuracy is not null, c.PartialText));
        // Two new games spend two trial analyses.
        Assert.Equal(used + 2, LicenseManager.Shared.Snapshot.TrialAnalysesUsedToday);
        foreach (var g in games)
            Assert.True(LibraryService.Cache.IsAnalyzed((await LibraryService.Store.GetGameAsync(g.Id))!.AnalysisCacheKey!));
        // Analysis also fills the ECO codes: A00 for 1. f3 and B00 for 1. e4 f6.
        Assert.Equal(["A00", "B00"], (await Task.WhenAll(games.Select(g => LibraryService.Store.GetGameAsync(g.Id)))).Select(r => r!.EcoCode));

        // Reloaded so the record carries its cache key. Queuing an analysed game again succeeds
        // without spending a trial.
        var again = await Run([(await LibraryService.Store.GetGameAsync(games[0].Id))!]);

        Assert.True(again.Single().Success);
        Assert.Equal(used + 2, LicenseManager.Shared.Snapshot.TrialAnalysesUsedToday);
        hub.Close();
    }

    [AvaloniaFact]
    public void The_batch_sheet_shows_each_finished_game_with_its_icon_and_its_accuracy_or_why_it_failed()
    {
        var sheet = new BatchProgressSheet();
        sheet.SetState(new BatchProgressSheet.BatchProgressState
        {
            Total = 2,
            Completed =
            [
                new BatchCompletedItem { Name = "a", Success = true, AverageAccuracy = 71.4 },
                new BatchCompletedItem { Name = "b", Success = false, PartialText = "Limite d'essai atteinte" },
            ],
        });
        // Shown in a window so the items control builds its rows; the visual tree is captured
        // before the window closes.
        var window = new Window { Content = sheet };
        window.Show();
        var shown = sheet.FindControl<ItemsControl>("CompletedRows")!.GetVisualDescendants().ToList();
        window.Close();

        Assert.Equal(["IconCheckmarkCircleFill", "IconXmarkCircleFill"], shown.OfType<IconView>().Select(i => i.Icon));
        // 71.4 is shown rounded as "71 %", and a failed game shows its PartialText in place of an
        // accuracy.
        Assert.Equal(["a", "71 %", "b", "Limite d'essai atteinte"], shown.OfType<TextBlock>().Select(t => t.Text));
    }
}
