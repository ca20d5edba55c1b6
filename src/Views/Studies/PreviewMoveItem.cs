using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dallenex.Windows.Views.Studies;

public sealed partial class PreviewMoveItem : ObservableObject
{
    public required string Label { get; init; }

    /// <summary>
    /// Ply on the board that Activate is expected to jump to.
    /// </summary>
    public int Ply { get; init; }

    /// <summary>
    /// Aller à ce coup sur le plateau.
    /// </summary>
    public ICommand? Activate { get; init; }

    /// <summary>
    /// Generates an observable IsCurrent that raises change notifications, so the highlight updates
    /// when the current move changes.
    /// </summary>
    [ObservableProperty]
    private bool _isCurrent;
}
