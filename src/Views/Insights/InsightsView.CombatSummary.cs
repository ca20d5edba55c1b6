/*
 * Avalonia code-behind that loads its XAML layout and handles two clicks: one flips a combat
 * variant set's expanded state, the other asks the view model to open every match for the combat
 * site.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Dallenex.Windows.Views.Insights;

public partial class InsightsView : UserControl
{
    public InsightsView()
    {
        AvaloniaXamlLoader.Load(this);
    }

    // ----------------------------------------------------------------
    // Combat chevron + open-match
    // ----------------------------------------------------------------

    private void OnChevronClick(object? sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.DataContext is InsightsViewModel.CombatVariantSet set)
        {
            set.IsExpanded = !set.IsExpanded;
            // Marking the click handled stops it from bubbling on to parent controls.
            e.Handled = true;
        }
    }

    private void OnOpenGamesClick(object? sender, RoutedEventArgs e)
    {
        // Silently does nothing when the control's DataContext is not an InsightsViewModel.
        if (DataContext is InsightsViewModel vm)
            vm.OpenAllMatchesForCombatSite();
    }
}
