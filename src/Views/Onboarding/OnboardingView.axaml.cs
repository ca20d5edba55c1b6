using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Dallenex.Windows.Views.Onboarding;

// First-run welcome with Dallenex branding — lets the player start
// immediately, add their chess accounts, connect their Lichess account
// or browse their games.
public partial class OnboardingView : UserControl
{
    /// <summary>
    /// Raised by the default footer button, so Enter also fires it; the view only signals and
    /// leaves closing or navigation to the host.
    /// </summary>
    public event EventHandler? Completed;

    /// <summary>
    /// Each step event carries no data; the host decides what page or dialog opens.
    /// </summary>
    public event EventHandler? AddAccountsRequested;

    public event EventHandler? ConnectLichessRequested;

    public event EventHandler? BrowseGamesRequested;

    public OnboardingView()
    {
        InitializeComponent();
    }

    private void OnStart(object? sender, RoutedEventArgs e)
    {
        Completed?.Invoke(this, EventArgs.Empty);
    }

    private void OnAddAccounts(object? sender, RoutedEventArgs e)
    {
        AddAccountsRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnConnectLichess(object? sender, RoutedEventArgs e)
    {
        ConnectLichessRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnBrowseGames(object? sender, RoutedEventArgs e)
    {
        BrowseGamesRequested?.Invoke(this, EventArgs.Empty);
    }
}
