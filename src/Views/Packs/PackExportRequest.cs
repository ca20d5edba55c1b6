/*
 * Carries the settings for exporting a pack: its descriptive metadata plus flags for including
 * folders and tags, all of which must be set when the request is created.
 */
namespace Dallenex.Windows.Views.Packs;

public sealed class PackExportRequest
{
    public required string Name { get; init; }
    public required string Author { get; init; }
    public required string Link { get; init; }
    public required string Description { get; init; }
    public required string Emoji { get; init; }
    public required bool IncludeFolders { get; init; }
    public required bool IncludeTags { get; init; }
}
