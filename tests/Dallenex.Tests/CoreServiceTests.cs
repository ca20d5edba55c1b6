/*
 * Checks CoreClient's PGN parsing, legal-move listing and variation insertion, with a new client
 * in each test. Partie carries a comment, a side line and a NAG for the parser to place in the
 * tree.
 */
using Dallenex.Windows.Services;

namespace Dallenex.Tests;

/// <summary>The app's CoreClient against the core service stand-in built beside it.</summary>
public class CoreServiceTests
{
    private const string Partie = """
        [Event "Test"]
        [White "Blancs"]
        [Black "Noirs"]
        [Result "*"]

        1. e4 e5 2. Nf3 {Le cavalier sort.} (2. f4 exf4) 2... Nc6 3. Bb5 $1 *
        """;

    [Fact]
    public async Task A_game_with_a_variation_a_comment_and_a_nag_parses_into_its_tree()
    {
        var game = await new CoreClient().ParseAsync(Partie);

        Assert.Equal(["e4", "e5", "Nf3", "Nc6", "Bb5"], game.Moves.Select(m => m.San));
        Assert.Equal("Le cavalier sort.", game.Moves[2].Comment);
        // The halfmove clock is 3 because Nf3, Nc6 and Bb5 are neither pawn moves nor captures.
        Assert.Equal("r1bqkbnr/pppp1ppp/2n5/1B2p3/4P3/5N2/PPPP1PPP/RNBQK2R b KQkq - 3 3", game.Moves[4].Fen);
        var variation = game.Nodes.Where(n => !n.Main && n.Id != 0).Select(n => n.San).ToList();
        Assert.Equal(["f4", "exf4"], variation);
        Assert.Equal("good", game.Nodes.Single(n => n.San == "Bb5").Nag);
    }

    [Fact]
    public async Task An_illegal_move_is_reported_and_the_game_stops_before_it()
    {
        // After 1. e4 e5 the king on e1 can only reach e2, so Ke3 is illegal and Nc6 after it is
        // dropped as well.
        var game = await new CoreClient().ParseAsync("1. e4 e5 2. Ke3 Nc6 *");

        Assert.Equal(["e4", "e5"], game.Moves.Select(m => m.San));
        Assert.Contains(game.Warnings!, w => w.Contains("Ke3"));
    }

    [Fact]
    public async Task Legal_moves_include_both_castlings_and_en_passant()
    {
        var moves = await new CoreClient().LegalMovesAsync("r3k2r/8/8/3pP3/8/8/8/R3K2R w KQkq d6 0 1");
        var san = moves.Select(m => m.San).ToHashSet();

        Assert.Contains("O-O", san);
        Assert.Contains("O-O-O", san);
        Assert.Contains("exd6", san);
        // 28 = rook a1 10 (a2–a8, b1–d1) + rook h1 9 (h2–h8, f1–g1) + king 5 steps and 2 castlings
        // + pawn e6 and exd6.
        Assert.Equal(28, moves.Count);
    }

    [Fact]
    public async Task A_legal_moves_request_cancelled_before_it_starts_is_not_kept_for_the_next_caller()
    {
        // A view closed meanwhile (its token already cancelled) asks for the position its successor shows.
        const string fen = "3r2k1/5ppp/8/8/8/8/5PPP/6K1 b - - 0 1";
        var client = new CoreClient();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.LegalMovesAsync(fen, new CancellationToken(true)));

        // Same client, same FEN: a full answer containing the back-rank mate Rd1# shows the
        // cancelled request left nothing behind for this call.
        Assert.Contains((await client.LegalMovesAsync(fen)), m => m.San == "Rd1#");
    }

    [Fact]
    public async Task Adding_the_same_variation_twice_leaves_the_pgn_unchanged_the_second_time()
    {
        var client = new CoreClient();
        var game = await client.ParseAsync(Partie);
        var apresE5 = game.Nodes.Single(n => n.Main && n.San == "e5").Id;

        var une = await client.AddVariationAsync(Partie, apresE5, ["Bc4", "Nf6"]);
        var deux = await client.AddVariationAsync(une, apresE5, ["Bc4", "Nf6"]);

        Assert.Contains("Bc4", une);
        // Adding an identical variation after e5 a second time must not duplicate the one already
        // added.
        Assert.Equal(une, deux);
    }
}
