/*
 * Runs CoreClient's engine work: a whole-game review, a live evaluation and ghost-line lookups.
 * The review test claims a trial slot and gathers each analysed ply from events. Once the analysis
 * is complete it records it, then turns the parsed moves and the results into a cache record to
 * get both accuracies. The ghost-line tests share a helper that saves a fresh study and asks for
 * its lines from a FEN.
 */
using System.Collections.Concurrent;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Services.Licensing;

namespace Dallenex.Tests;

/// <summary>Engine analysis through CoreClient and the core service stand-in (stockfish), shallow.</summary>
public class AnalysisTests
{
    [Fact]
    public async Task A_review_marks_the_one_blunder_and_gives_both_sides_an_accuracy()
    {
        // Black's 2... Qh4 loses the queen to 3. Nxh4. Counting 1. e4 as ply 1, that move is ply
        // 4.
        const string pgn = "[Event \"R\"]\n[Result \"*\"]\n\n1. e4 e5 2. Nf3 Qh4 3. Nxh4 *";
        // As the game window's review: a trial analysis slot first, counted once complete.
        Assert.True(await LicenseManager.Shared.ClaimAnalysisSlotAsync());
        // The day key is read right after the claim and later handed to RecordFullAnalysis, so the
        // completed analysis is recorded against the same trial day.
        var day = LicenseManager.Shared.CurrentTrialDayKey;
        var client = new CoreClient();
        var moves = new ConcurrentDictionary<int, AnalyzedMove>();
        double? initial = null;
        client.MoveAnalyzed += m => moves[m.Ply] = m;
        client.InitialEval += w => initial = w;

        await client.AnalyzeAsync(pgn, 8, force: true);
        Assert.True(client.LastAnalysisComplete);
        LicenseManager.Shared.RecordFullAnalysis(day);

        Assert.Equal([4], moves.Values.Where(m => m.Classification == "blunder").Select(m => m.Ply));
        var game = await client.ParseAsync(pgn);
        var (white, black) = AnalysisResultsCache.ComputeAccuracyPair(
            LibraryService.BuildCacheRecord(game.Moves, moves, initial));
        Assert.InRange(white, 50, 100);
        // Black must score at least 1 and at least 10 below White: with White at 90, Black may be
        // anywhere from 1 to 80.
        Assert.InRange(black, 1, white - 10);
    }

    [Theory]
    [InlineData("6k1/5ppp/8/8/8/8/8/R5K1 w - - 0 1", "M1 Ra8#")]
    // The engine scores from the side to move; the line reads from White's side.
    [InlineData("r5k1/8/8/8/8/8/5PPP/6K1 b - - 0 1", "-M1 Ra1#")]
    public async Task A_live_evaluation_of_a_mate_in_one_reports_the_mate_from_whites_side(string fen, string line)
    {
        var client = new CoreClient();
        var lines = new ConcurrentQueue<string>();
        // Lines for any other FEN become "?", which the DoesNotContain check turns into a failure.
        // Kept lines read as the eval plus the first PV move, for example "M1 Ra8#".
        client.LineReceived += (at, _, eval, pv) => lines.Enqueue(at == fen ? eval + " " + pv[0] : "?");

        await client.EvaluateAsync(fen, 1, 6);
        client.ShutdownEvaluate();

        Assert.Contains(line, lines);
        Assert.DoesNotContain("?", lines);
    }

    private static async Task<IReadOnlyList<GhostSourceLine>> GhostLines(string fen)
    {
        var path = LibraryService.Studies.Save("[Event \"G\"]\n\n1. e4 e5 2. Nf3 (2. Bc4 Nf6) 2... Nc6 3. Bb5 *", "Ghost " + Guid.NewGuid());
        var (lines, missing) = await new CoreClient().GhostLinesAsync(fen, [new GhostSourceRef("study", path, "S")]);
        Assert.Empty(missing);
        return lines;
    }

    [Fact]
    public async Task Ghost_lines_from_a_study_give_its_continuations_from_the_current_position()
    {
        var lines = await GhostLines("rnbqkbnr/pppp1ppp/8/4p3/4P3/8/PPPP1PPP/RNBQKBNR w KQkq - 0 2");

        Assert.Equal([["Nf3", "Nc6", "Bb5"], ["Bc4", "Nf6"]], lines.Select(l => l.Moves));
        Assert.All(lines, l => Assert.Equal("study", l.Kind));
    }

    [Fact]
    public async Task A_position_the_study_never_reaches_gets_no_ghost_lines()
    {
        Assert.Empty(await GhostLines("rnbqkbnr/pppppppp/8/8/3P4/8/PPP1PPPP/RNBQKBNR b KQkq - 0 1"));
    }
}
