/*
 * Checks the position builder at two levels. On the sheet, a FEN with two white kings fills the
 * validation list and disables Apply. PositionBuilderModel is used directly to check side-to-move
 * validity and the FEN it writes from placed pieces and castling flags.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Dallenex.Windows.Views.PositionBuilder;

namespace Dallenex.Tests;

/// <summary>The position builder: its sheet, model and draft.</summary>
public class PositionBuilderTests
{
    /// <summary>
    /// Finds a named control among the sheet's logical descendants; Single fails if the name is
    /// missing or repeated.
    /// </summary>
    private static T Part<T>(PositionBuilderSheet sheet, string name) where T : Control =>
        sheet.GetLogicalDescendants().OfType<T>().Single(c => c.Name == name);

    [AvaloniaFact]
    public void A_draft_with_two_white_kings_is_refused_with_its_validation_line()
    {
        var sheet = new PositionBuilderSheet();
        // White has kings on e1 and h1, Black a single king on e8.
        sheet.SetInitialFen("4k3/8/8/8/8/8/8/4K2K w - - 0 1");

        var lines = Part<ItemsControl>(sheet, "ValidationList").ItemsSource!.Cast<ValidationLine>();
        Assert.Equal(["Il faut exactement 1 roi blanc (actuellement : 2)"], lines.Select(l => l.Message));
        Assert.False(Part<Button>(sheet, "ApplyButton").IsEnabled);
    }

    [Fact]
    public void A_draft_whose_side_not_to_move_is_in_check_is_refused_and_accepted_with_the_other_side_to_move()
    {
        // The rook on e4 checks the black king on e8 down the e-file while White is to move, which
        // cannot happen in a legal position.
        var model = new PositionBuilderModel("4k3/8/8/8/4R3/8/8/4K3 w - - 0 1");

        Assert.False(model.IsValid);
        Assert.Equal(["Position invalide (trait, échec impossible, ou format)"], model.ValidationErrors);
        // Giving Black the move makes the same placement legal.
        model.SideToMove = PieceColor.Black;
        Assert.True(model.IsValid);
        Assert.Empty(model.ValidationErrors);
    }

    private static ChessPiece P(PieceKind kind, PieceColor color) => new(kind, color);

    [Fact]
    public void A_legal_draft_gives_its_fen_with_the_castling_rights_its_rooks_and_kings_allow()
    {
        var model = new PositionBuilderModel();
        // The board is cleared first, so only the four placed pieces remain.
        model.ClearBoard();
        model.SetPiece(P(PieceKind.King, PieceColor.White), Squares.Parse("e1"));
        model.SetPiece(P(PieceKind.Rook, PieceColor.White), Squares.Parse("h1"));
        model.SetPiece(P(PieceKind.King, PieceColor.Black), Squares.Parse("e8"));
        model.SetPiece(P(PieceKind.Rook, PieceColor.Black), Squares.Parse("a8"));
        // Only White kingside and Black queenside castling are set, which the rooks on h1 and a8
        // allow, so the FEN's castling field reads "Kq".
        model.WhiteOO = true;
        model.BlackOOO = true;

        Assert.True(model.IsValid);
        Assert.Equal("r3k3/8/8/8/8/8/8/4K2R w Kq - 0 1", model.Fen);
    }

}
