using CommunityToolkit.Mvvm.ComponentModel;

namespace Dallenex.Windows.Views.Sheets;

/// <summary>
/// Ligne « en attente » du panneau Export feuilles : nom seul. Le rendu d'état est
/// porté par <see cref="BatchCompletedItem" />.
///</summary>
public sealed class BatchPendingItem
{
    /// <summary>
    /// Carries no status or accuracy; those appear only once the row becomes a BatchCompletedItem.
    /// </summary>
    public required string Name { get; init; }
}
