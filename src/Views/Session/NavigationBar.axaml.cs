/*
 * A navigation bar control that turns three boolean styled properties into button states and turns
 * button clicks into plain events for its host to handle. CanGoBack enables the start and previous
 * buttons, CanGoForward enables the next and end buttons, and ShowFlip shows or hides the flip
 * button with its separator. Refresh applies these values once on construction and again whenever
 * one of the three properties changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Dallenex.Windows.Views.Session;

public partial class NavigationBar : UserControl
{
    /// <summary>
    /// Registered without a default, so CanGoBack and CanGoForward start false and their buttons
    /// start disabled.
    /// </summary>
    public static readonly StyledProperty<bool> CanGoBackProperty =
        AvaloniaProperty.Register<NavigationBar, bool>(nameof(CanGoBack));

    public static readonly StyledProperty<bool> CanGoForwardProperty =
        AvaloniaProperty.Register<NavigationBar, bool>(nameof(CanGoForward));

    public static readonly StyledProperty<bool> ShowFlipProperty =
        AvaloniaProperty.Register<NavigationBar, bool>(nameof(ShowFlip), defaultValue: true);

    public bool CanGoBack
    {
        get => GetValue(CanGoBackProperty);
        set => SetValue(CanGoBackProperty, value);
    }

    public bool CanGoForward
    {
        get => GetValue(CanGoForwardProperty);
        set => SetValue(CanGoForwardProperty, value);
    }

    /// <summary>
    /// Affiche ou cache le bouton "Retourner échiquier".
    /// </summary>
    public bool ShowFlip
    {
        get => GetValue(ShowFlipProperty);
        set => SetValue(ShowFlipProperty, value);
    }

    /// <summary>
    /// The events carry no data, and an event with no subscriber makes its click do nothing.
    /// </summary>
    public event EventHandler? StartRequested;
    public event EventHandler? PrevRequested;
    public event EventHandler? NextRequested;
    public event EventHandler? EndRequested;
    public event EventHandler? FlipRequested;

    public NavigationBar()
    {
        InitializeComponent();
        // Refresh must come after InitializeComponent, which creates the named buttons; it applies
        // the defaults, such as ShowFlip being true.
        Refresh();
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Only these three properties affect the buttons, so other property changes skip Refresh.
        if (change.Property == CanGoBackProperty
            || change.Property == CanGoForwardProperty
            || change.Property == ShowFlipProperty)
        {
            Refresh();
        }
    }

    private void Refresh()
    {
        StartButton.IsEnabled = CanGoBack;
        PrevButton.IsEnabled = CanGoBack;
        NextButton.IsEnabled = CanGoForward;
        EndButton.IsEnabled = CanGoForward;

        FlipSeparator.IsVisible = ShowFlip;
        FlipButton.IsVisible = ShowFlip;
    }

    /// <summary>
    /// Each handler raises its event with the bar, not the clicked button, as sender.
    /// </summary>
    private void OnStartClick(object? sender, RoutedEventArgs e) => StartRequested?.Invoke(this, EventArgs.Empty);
    private void OnPrevClick(object? sender, RoutedEventArgs e) => PrevRequested?.Invoke(this, EventArgs.Empty);
    private void OnNextClick(object? sender, RoutedEventArgs e) => NextRequested?.Invoke(this, EventArgs.Empty);
    private void OnEndClick(object? sender, RoutedEventArgs e) => EndRequested?.Invoke(this, EventArgs.Empty);
    private void OnFlipClick(object? sender, RoutedEventArgs e) => FlipRequested?.Invoke(this, EventArgs.Empty);
}
