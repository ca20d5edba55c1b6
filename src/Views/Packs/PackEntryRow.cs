using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dallenex.Windows.Views.Packs;

/// <summary>
/// A row on the pack review sheet: one element of the bag,
/// named by its OWN title (never the container's), with its kind and the
/// destination verdict. Identical rows are not selectable — there is nothing to
/// install — and are dimmed so genuine changes read first.
/// </summary>
public sealed partial class PackEntryRow : ObservableObject
{
    /// <summary>
    /// The identifier collected into the install choice when the row is selected.
    /// </summary>
    public required string ItemId { get; init; }

    /// <summary>The element's portability kind.</summary>
    public required string Kind { get; init; }

    /// <summary>
    /// The element's own title, never the container's.
    /// </summary>
    public required string DisplayTitle { get; init; }

    /// <summary>
    /// Drives selectability, dimming, badge text and tint; none of these derived values raise
    /// change notifications, so it is fixed at init.
    /// </summary>
    public required string Verdict { get; init; }

    /// <summary>The element's local path, if any.</summary>
    public string? LocalPath { get; init; }

    /// <summary>
    /// Source-generated as an observable IsSelected so checkbox bindings see changes.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>Whether the row offers a check: an identical element is skipped,
    /// so selecting it would promise an install that never happens.</summary>
    public bool IsSelectable => Verdict != "identical";

    /// <summary>Whether the row marks a boundary between kind groups; set by
    /// the sheet.</summary>
    public bool ShowSeparator { get; internal set; }

    /// <summary>
    /// Identical rows are dimmed to 0.55 so genuine changes read first.
    /// </summary>
    public double RowOpacity => IsSelectable ? 1.0 : 0.55;

    public string VerdictLabel => PackWording.EntryVerdict(Kind, Verdict);

    public IBrush VerdictTint => PackWording.VerdictTint(Verdict);
}
