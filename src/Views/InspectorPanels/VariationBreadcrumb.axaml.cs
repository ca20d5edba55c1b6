using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Input;

namespace Dallenex.Windows.Views.InspectorPanels;

/// <summary>
/// Fil d'Ariane horizontal affichant la position dans le chemin de variations
/// imbriquees (ex. <c>Principale › Alt.D › Timing</c>).
///
/// <para><b>Couleur de profondeur</b> : chaque segment est teinte en fonction de sa
/// profondeur dans le chemin. Voir <see cref="VariationDepthStyle"/>.</para>
///
/// <para><b>Racine <c>⌂</c></b> : un clic leve <see cref="RootActivated"/>. Un clic sur
/// un segment leve <see cref="SegmentActivated"/> avec son identifiant.</para>
/// </summary>
public partial class VariationBreadcrumb : UserControl
{
    /// <summary>
    /// Raised with the clicked segment's Id, exactly as given in SetPath.
    /// </summary>
    public event System.Action<string>? SegmentActivated;
    public event System.Action? RootActivated;

    /// <summary>
    /// Signal de survol d'un segment : (id du segment, entrant).
    /// </summary>
    public event System.Action<string, bool>? HoverChanged;

    /// <summary>
    /// Segments exposes a l'ItemsControl. Remis a jour par <see cref="SetPath"/>
    /// et <see cref="Clear"/>.
    /// </summary>
    private readonly ObservableCollection<BreadcrumbSegment> _segments = new();

    public VariationBreadcrumb()
    {
        InitializeComponent();
        SegmentItems.ItemsSource = _segments;
    }

    /// <summary>
    /// Remplace l'affichage du fil d'Ariane avec les segments du chemin donne. Les
    /// couleurs sont derivees de la profondeur (1-indexed). Le dernier segment recoit un
    /// poids et une opacite de fond plus forts pour signaler la position courante.
    /// </summary>
    public void SetPath(System.Collections.Generic.IReadOnlyList<BreadcrumbInput> path)
    {
        _segments.Clear();
        // An empty path hides the whole trail, home chip included, so the main line shows no
        // breadcrumb; Clear gives the same hidden state.
        Root.IsVisible = path.Count > 0;
        if (path.Count == 0) return;

        for (var depth = 0; depth < path.Count; depth++)
        {
            var info = path[depth];
            // Only the last step is stressed with a stronger background (0.18 against 0.10) and
            // SemiBold weight, marking the current position.
            var isLast = depth == path.Count - 1;
            // Tint is 1-indexed, so path[0] takes depth 1; depth 0 is never asked for here,
            // leaving it free for the main line behind the home chip.
            var tint = new Avalonia.Media.SolidColorBrush(
                VariationDepthStyle.Tint(depth + 1), 1.0);
            _segments.Add(new BreadcrumbSegment
            {
                Id = info.Id,
                Label = info.Label,
                Name = info.Name ?? string.Empty,
                Tint = tint,
                BackgroundOpacity = isLast ? 0.18 : 0.10,
                Weight = isLast ? Avalonia.Media.FontWeight.SemiBold : Avalonia.Media.FontWeight.Medium,
            });
        }
    }

    public void Clear()
    {
        _segments.Clear();
        Root.IsVisible = false;
    }

    private void OnRootPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only left presses count; other buttons pass through untouched.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        RootActivated?.Invoke();
        // Marking the press handled keeps it from bubbling to parent handlers once the host has
        // been told.
        e.Handled = true;
    }

    private void OnSegmentPressed(object? sender, PointerPressedEventArgs e)
    {
        // The Border carries its BreadcrumbSegment in Tag via the template binding; without it the
        // press is ignored.
        if (sender is not Avalonia.Controls.Control ctrl) return;
        if (ctrl.Tag is not BreadcrumbSegment seg) return;
        if (!e.GetCurrentPoint(ctrl).Properties.IsLeftButtonPressed) return;
        SegmentActivated?.Invoke(seg.Id);
        e.Handled = true;
    }

    private void OnSegmentEntered(object? sender, PointerEventArgs e)
    {
        // Hover is reported as a pair of calls, true on enter and false on exit, with the same
        // segment id.
        if (sender is Avalonia.Controls.Control ctrl && ctrl.Tag is BreadcrumbSegment seg)
            HoverChanged?.Invoke(seg.Id, true);
    }

    private void OnSegmentExited(object? sender, PointerEventArgs e)
    {
        if (sender is Avalonia.Controls.Control ctrl && ctrl.Tag is BreadcrumbSegment seg)
            HoverChanged?.Invoke(seg.Id, false);
    }
}
