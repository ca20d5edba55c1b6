/*
 * Holds one icon-and-text line, and both values must be set when it is created.
 */
namespace Dallenex.Windows.Views.Packs;

public sealed class PackContentLine
{
    public required string Icon { get; init; }
    public required string Text { get; init; }
}
