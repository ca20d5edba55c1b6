using Avalonia.Media;
using Dallenex.Windows.Services.Library;

namespace Dallenex.Windows.Views.Studies;

/// <summary>
/// One row of the studies list, cheap to build : the file is read lazily (see
/// <see cref="LichessStudyWindow.EnsureRowLoadedAsync"/>) so a scrollable list stays responsive on a
/// big library.
/// </summary>
public sealed class StudyRow
{
    public required Guid Id { get; init; }
    public required string Title { get; init; }
    public required string FilePath { get; init; }

    /// <summary>The side we study it from — a column of the list, not a tag.</summary>
    public StudySide? Side { get; init; }

    public bool HasColor => Side is not null;

    /// <summary>
    /// A null side shows as "Noirs", the same as Black.
    /// </summary>
    public string ColorLabel => Side == StudySide.White ? "Blancs" : "Noirs";

    /// <summary>Plain black/white, not the themed <see cref="ColoredDot"/> — a white study needs a
    /// white swatch to mean "White".</summary>
    public IBrush ColorDot => Side == StudySide.White ? Brushes.White : Brushes.Black;

    /// <summary>Null for a root chapter. Drives the "en dossier" badge.</summary>
    public string? FolderPath { get; init; }

    /// <summary>
    /// Both null and "" mean the chapter is at the root.
    /// </summary>
    public bool HasFolder => !string.IsNullOrEmpty(FolderPath);

    /// <summary>
    /// The preview and the counts need the game parsed (expensive). `false` until the row scrolls into
    /// view.
    /// </summary>
    public bool MetadataLoaded { get; set; }

    public int    MainLine   { get; set; }
    public int    Variations { get; set; }
    public string PreviewMoves { get; set; } = string.Empty;

    /// <summary>
    /// Before the game is parsed this shows "…" rather than a misleading 0.
    /// </summary>
    public string MainLineText => MetadataLoaded ? MainLine.ToString(System.Globalization.CultureInfo.InvariantCulture) : "…";
    /// <summary>
    /// Unlike MainLineText, this shows a count even before loading, which is 0 until the metadata
    /// arrives.
    /// </summary>
    public string VariationText => Variations.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public bool HasVariations => Variations > 0;

    public string CountsTooltip => MetadataLoaded
        ? $"{MainLine} coups · {Variations} variante{(Variations > 1 ? "s" : "")}"
        : "Chargement…";

    public System.DateTime ModifiedAt { get; init; }
}
