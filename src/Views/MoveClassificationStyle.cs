using Avalonia.Media;

namespace Dallenex.Windows.Views;

/// <summary>
/// The reviewer's way of painting a move's quality: a colored badge on the
/// destination square plus a glyph after the move, looked up by the engine's own
/// word for the classification.
/// </summary>
public static class MoveClassificationStyle
{
    /// <summary>
    /// The badge color, symbol and glyph for a classification, or <c>null</c> for
    /// a name it does not know.
    /// </summary>
    public static ClassificationStyle? For(string? name) => name?.ToLowerInvariant() switch
    {
        "brilliant" => new ClassificationStyle(BoardPalette.Hex(0x1baca6U), BadgeSymbol.Text, "‼"),
        "excellent" => new ClassificationStyle(BoardPalette.Hex(0x1b98c6U), BadgeSymbol.Text, "!"),
        "best" => new ClassificationStyle(BoardPalette.Hex(0x4e9a3aU), BadgeSymbol.Star, EarlyGraphemes.Star),
        "great" => new ClassificationStyle(BoardPalette.Hex(0x56c35cU), BadgeSymbol.CheckCircle, EarlyGraphemes.CheckMark),
        "good" => new ClassificationStyle(BoardPalette.Hex(0x96bc4bU), BadgeSymbol.ThumbsUp, EarlyGraphemes.ThumbsUp),
        "book" => new ClassificationStyle(BoardPalette.Hex(0xc4a86bU), BadgeSymbol.Text, "≡"),
        "inaccuracy" => new ClassificationStyle(BoardPalette.Hex(0xe5a54bU), BadgeSymbol.Text, "?!"),
        "mistake" => new ClassificationStyle(BoardPalette.Hex(0xe07840U), BadgeSymbol.Text, "?"),
        "missed" => new ClassificationStyle(BoardPalette.Hex(0xb766c4U), BadgeSymbol.XmarkCircle, EarlyGraphemes.CircledCross),
        "blunder" => new ClassificationStyle(BoardPalette.Hex(0xe04040U), BadgeSymbol.Text, "??"),
        "forced" => new ClassificationStyle(BoardPalette.Hex(0x8a8f98U), BadgeSymbol.Text, "→"),
        _ => null,
    };
}
