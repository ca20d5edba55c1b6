/*
 * Sets up the view: a timer that hides the feedback overlay after 3.3 seconds, overlay presses
 * that raise FeedbackDismissRequested, and size changes that refit the board frame.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace Dallenex.Windows.Views.Training;

public partial class TrainingView : UserControl
{
    private readonly DispatcherTimer _feedbackHide;

    public TrainingView()
    {
        InitializeComponent();

        _feedbackHide = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.3) };
        _feedbackHide.Tick += (_, _) =>
        {
            // Stopping makes each start a single shot; otherwise the tick would fire again every
            // 3.3 seconds.
            _feedbackHide.Stop();
            FeedbackOverlay.IsVisible = false;
        };

        FeedbackOverlay.PointerPressed += (_, e) =>
        {
            FeedbackDismissRequested?.Invoke();
            e.Handled = true;
        };

        PropertyChanged += (_, e) =>
        {
            if (e.Property == BoundsProperty)
            {
                ResizeBoardFrame();
            }
        };
    }
}
