using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Dallenex.Windows;

namespace Dallenex.Windows.Views.PositionBuilder;

/// 
/// The 8×8 editor board. Light/dark squares in the board's fixed colors,
/// pieces drawn from the shared piece set, a highlight on the marked en
/// passant square, and pointer input that maps a position to a board square
/// (honouring the board flip) and bubble taps up as <see cref="SquareTapped"/>.
/// Read-only: all editing lives on <see cref="Model"/>'s side.
/// 
public sealed class PositionBoardControl : Control
{
    public const double BoardSize = 480;
    private const double Cell = BoardSize / 8;
    private const double PiecePadding = 2;

    private static readonly IBrush LightSquare = new ImmutableSolidColorBrush(BoardPalette.SquareLight);
    private static readonly IBrush DarkSquare = new ImmutableSolidColorBrush(BoardPalette.SquareDark);
    private static readonly IPen EnPassantPen = new ImmutablePen(new ImmutableSolidColorBrush(BoardPalette.SystemOrange), 2);

    public static readonly StyledProperty<bool> FlippedProperty =
        AvaloniaProperty.Register<PositionBoardControl, bool>(nameof(Flipped));

    private static PieceSet PieceBitmaps => PieceSets.Current;

    private PositionBuilderModel? _model;

    public PositionBoardControl()
    {
        Width = BoardSize;
        Height = BoardSize;
        Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand);
    }

    static PositionBoardControl()
    {
        FlippedProperty.Changed.AddClassHandler<PositionBoardControl>((c, _) => c.InvalidateVisual());
    }

    public bool Flipped
    {
        get => GetValue(FlippedProperty);
        set => SetValue(FlippedProperty, value);
    }

    /// 
    /// The model this board renders and reports taps for; setting it
    /// rebinds the change subscription.
    /// 
    public PositionBuilderModel? Model
    {
        get => _model;
        set
        {
            if (ReferenceEquals(_model, value)) return;
            if (_model is not null) _model.Changed -= OnModelChanged;
            _model = value;
            if (_model is not null) _model.Changed += OnModelChanged;
            InvalidateVisual();
        }
    }

    /// 
    /// A left click landed on this board square; the args tell whether
    /// Shift was held.
    /// 
    public event EventHandler<BoardSquareEventArgs>? SquareTapped;

    public event EventHandler<BoardSquareEventArgs>? SquareRightTapped;

    private void OnModelChanged(object? sender, EventArgs e) => InvalidateVisual();

    protected override Size MeasureOverride(Size availableSize) => new(BoardSize, BoardSize);

    public override void Render(DrawingContext context)
    {
        for (var ranksDown = 0; ranksDown < 8; ranksDown++)    // screen row, top to bottom
        {
            // Unflipped, the top screen row is rank 8; flipped, it is rank 1, so the board is seen
            // from Black's side.
            var rank = Flipped ? ranksDown + 1 : 8 - ranksDown;
            for (var colRight = 0; colRight < 8; colRight++)
            {
                // Flipping reverses files too, so h is on the left when viewed from Black.
                var file = Flipped ? 8 - colRight : colRight + 1;
                var square = Squares.Index(file, rank);
                var rect = new Rect(colRight * Cell, ranksDown * Cell, Cell, Cell);

                // a1 gives (1 + 1) % 2 == 0, a dark square, as on a real board; an odd sum is
                // light.
                var lightSquare = (file + rank) % 2 != 0;
                context.FillRectangle(lightSquare ? LightSquare : DarkSquare, rect);

                if (_model?.PieceAt(square) is { } piece)
                    DrawPiece(context, PositionDraft.FenChar(piece)[0], rect.Deflate(PiecePadding));

                // The en passant outline is drawn after the piece, so it stays visible on an
                // occupied square.
                if (_model?.EnPassantSquare == square)
                    context.DrawRectangle(null, EnPassantPen, rect.Deflate(PiecePadding));
            }
        }
    }

    private static void DrawPiece(DrawingContext context, char fenChar, Rect rect)
    {
        // A missing bitmap leaves the square bare instead of failing the whole render.
        if (!PieceBitmaps.TryGet(fenChar, out var bitmap)) return;

        // Disposing the pushed state restores the previous render options once the image is drawn.
        using var _ = context.PushRenderOptions(
            new RenderOptions { BitmapInterpolationMode = BitmapInterpolationMode.HighQuality });
        context.DrawImage(bitmap, rect);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        var point = e.GetCurrentPoint(this);
        if (SquareAt(point.Position) is not { } square) return;

        // Right is tested before left, so a press with both buttons counts only as a right tap,
        // and it never carries Shift.
        if (point.Properties.IsRightButtonPressed)
        {
            SquareRightTapped?.Invoke(this, new BoardSquareEventArgs(square, false));
            e.Handled = true;
            return;
        }

        if (point.Properties.IsLeftButtonPressed)
        {
            var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            SquareTapped?.Invoke(this, new BoardSquareEventArgs(square, shift));
            e.Handled = true;
        }
    }

    /// /// The 0-63 square under a point, applying the current flip, or /// null outside the board. /// 
    public int? SquareAt(Point position)
    {
        // The upper bounds are exclusive: X == 480 would be column 8, past the h file.
        if (position.X < 0 || position.Y < 0
            || position.X >= BoardSize || position.Y >= BoardSize) return null;

        // The clamp guards against rounding at the edge; for example X = 479.9 / 60 gives column
        // 7.
        var column = Math.Clamp((int)(position.X / Cell), 0, 7);
        var row = Math.Clamp((int)(position.Y / Cell), 0, 7);
        // This mirrors the mapping in Render, so a tap hits the square drawn under the pointer.
        var rank = Flipped ? row + 1 : 8 - row;
        var file = Flipped ? 8 - column : column + 1;
        return Squares.Index(file, rank);
    }
}
