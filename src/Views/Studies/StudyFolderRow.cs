using Avalonia;

namespace Dallenex.Windows.Views.Studies;

/// <summary>
/// One row of the folder panel : a folder, or the synthetic "hors-dossier" pseudo-folder for the
/// studies at the root.
/// </summary>
/// <remarks>
/// Both share one template on purpose : a separate node shape for the root made every drag and drop
/// special-cased only to make root a valid target, and its chevron placeholder had to stay in
/// column so foldered rows align.
/// </remarks>
public sealed partial class StudyFolderRow
{
    /// <summary>Null for the root pseudo-folder.</summary>
    public Guid? FolderId { get; init; }

    /// <summary>True only for the root pseudo-folder — it isn't a real folder and won't save.</summary>
    public bool IsOrphan { get; init; }

    /// <summary>A real folder of the store (not "all" nor the root pseudo-folder).</summary>
    public bool IsFolder => FolderId is not null;

    public required string Label { get; init; }

    /// <summary>An icon name routed through <c>IconRegistry</c> — never a hardcoded glyph.</summary>
    public required string Icon { get; init; }

    public int Count { get; init; }

    /// <summary>The count as displayed — invariant digits, no locale grouping (TextConventions).</summary>
    public string CountText => Count.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public int Depth { get; init; }

    public bool HasChildren { get; init; }

    public bool IsCollapsed { get; init; }

    public bool IsSelected { get; init; }

    /// <summary>
    /// Each nesting level indents 14 pixels, so depth 2 gives a left margin of 28.
    /// </summary>
    public Thickness IndentMargin => new(Depth * 14, 0, 0, 0);

    /// <summary>The placeholder chevron reserved on folders without children keeps the icons aligned.</summary>
    public double ChevronOpacity => HasChildren ? 1 : 0;

    /// <summary>
    /// A collapsed folder points right and an expanded one points down.
    /// </summary>
    public string ChevronIcon => IsCollapsed ? "IconChevronRight" : "IconChevronDown";

    /// <summary>Which rows a study may be moved onto.</summary>
    public bool AcceptsDrop => IsOrphan || IsFolder;
}
