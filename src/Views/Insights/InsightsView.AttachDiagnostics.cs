/*
 * When attached, sets the view model's debug flag from the environment policy, then queues a
 * diagnostics pass on the UI thread whose exceptions are swallowed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Dallenex.Windows.ViewModels.Insights;

namespace Dallenex.Windows.Views.Insights;

public partial class InsightsView : UserControl
{
    /// <summary>
    /// One shared template builds a fresh card for each item, ignoring both arguments.
    /// </summary>
    private static readonly IDataTemplate TimeClassCardTemplate =
        new FuncDataTemplate<TimeClassCardVm>((_, _) => BuildTimeClassCard());

    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);

        // Without this view model as context, neither the flag nor the diagnostics pass is set up.
        if (DataContext is not InsightsViewModel vm)
            return;

        vm.IsDebugView = Shared.Diagnostics.VisibilityPolicy.IsDevEnvironment;

        // Posting queues the pass instead of running it inline, so it runs only after this method
        // returns.
        Avalonia.Threading.Dispatcher.UIThread.Post(static () =>
        {
            try
            {
                Shared.Services.LockStateContext.Refresh();

                Shared.Diagnostics.TraceOutput.FlushBuffered();
                Shared.Diagnostics.LockStateInspector.Check();
            }
            catch
            {
                // Diagnostics must never break the initial render.
            }
        });
    }
}
