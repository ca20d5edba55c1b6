/*
 * Imports games into the library, flushes it to its file, and asks CoreClient for the insights
 * report or a repertoire's statistics. Player and study names carry a fresh suffix so that earlier
 * library contents do not count.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Dallenex.Windows.Services;
using Dallenex.Windows.Views.Insights;

namespace Dallenex.Tests;

/// <summary>The insights dashboard and repertoire statistics, as the hub asks the core service for them.</summary>
public class InsightsTests
{
    private static async Task Add(params string[] pgns)
    {
        await LibraryService.EnsureLoadedAsync();
        // Each text must import exactly one game; a duplicate would fail Assert.Single.
        foreach (var pgn in pgns) Assert.Single((await LibraryService.Store.ImportPgnTextAsync(pgn)).Imported);
        // The core service reads the library from its file.
        await LibraryService.FlushAllAsync();
    }

    private static string Pgn(string white, string black, string result, string eco, string moves) =>
        $"[White \"{white}\"]\n[Black \"{black}\"]\n[Result \"{result}\"]\n[ECO \"{eco}\"]\n\n{moves} {result}\n";

    [AvaloniaFact]
    public async Task The_dashboard_counts_my_wins_draws_and_losses_per_colour_and_per_opening()
    {
        var me = "Me" + Guid.NewGuid().ToString("N")[..10];
        await Add(
            Pgn(me, "a", "1-0", "C20", "1. e4 e5"),
            Pgn(me, "b", "1/2-1/2", "C20", "1. e4 e5 2. Nf3"),
            Pgn("c", me, "1-0", "A40", "1. d4 e6"),
            Pgn("d", me, "0-1", "A40", "1. d4 e6 2. c4"),
            Pgn("e", me, "*", "A40", "1. d4 e6 2. Nf3"));

        // The name is sent upper-cased, and the counts below expect it to match anyway.
        var report = await new CoreClient().InsightsAsync([me.ToUpperInvariant()], DashboardScope.Me);

        var c = report.UserColorStats;
        Assert.Equal(5, report.TotalGames);
        Assert.Equal((2, 1, 1, 0), (c.WhiteGames, c.WhiteWins, c.WhiteDraws, c.WhiteLosses));
        // As Black: c's 1-0 is a loss, d's 0-1 is a win, and e's * counts as a game with no
        // result, giving 3, 1, 0, 1.
        Assert.Equal((3, 1, 0, 1), (c.BlackGames, c.BlackWins, c.BlackDraws, c.BlackLosses));
        var white = report.OpeningStats.Single(o => o.UserColor == PieceColor.White);
        var black = report.OpeningStats.Single(o => o.UserColor == PieceColor.Black);
        // There is one opening row per colour, since each colour played only one ECO.
        Assert.Equal(("C20", 2, 1, 1, 0), (white.Eco, white.Games, white.Wins, white.Draws, white.Losses));
        Assert.Equal(("A40", 3, 1, 0, 1), (black.Eco, black.Games, black.Wins, black.Draws, black.Losses));

        // No game analysed: the opening rows give no accuracy, rather than 0 %.
        var view = new InsightsView();
        view.SetReport(report);
        var rows = view.FindControl<ItemsControl>("WhiteFamilies")!.Items.Cast<OpeningRowVm>();
        Assert.Equal("—", rows.Single().AccuracyText);
    }

    [Fact]
    public async Task A_repertoire_s_stats_count_its_lines_and_the_moves_my_games_played_from_it()
    {
        var title = "Rep " + Guid.NewGuid().ToString("N")[..10];
        var path = LibraryService.Studies.Save("[Event \"Rep\"]\n\n1. b3 h5 (1... a5 2. Bb2) 2. Bb2 *\n", title);
        var study = LibraryService.Studies.Entries.Single(e => e.FilePath == path);
        // This game follows the repertoire for three plies, then leaves it with 2... h4. No drills
        // are recorded here, so drill moves and mastery stay at 0.
        await Add(Pgn("f", "g", "*", "A01", "1. b3 h5 2. Bb2 h4"));

        var stats = await new CoreClient().RepertoireStatsAsync(study.FilePath, study.Id);

        Assert.Equal(2, stats.WeakBranches.Count);
        Assert.Equal(2, stats.MovesFromGames);
        Assert.Equal(0, stats.MovesFromDrills);
        Assert.Equal(0, stats.MasteryPercent);
    }
}
