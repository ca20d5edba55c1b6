/*
 * Lets the user pick Chess.com or Lichess, type a username and, for Lichess only, an optional
 * token, then check the account through the host-supplied Validator before adding or consulting
 * it. Every text edit or platform change goes through Invalidate, which clears the verified state
 * and disables Add and Consult, so those actions only fire for input that the latest verification
 * accepted unchanged. OnVerify awaits the Validator and reports the outcome in the status badge.
 * Enter in the username box verifies, or consults once verified.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using Dallenex.Windows.Services;
using Dallenex.Windows.Views.Settings;

namespace Dallenex.Windows.Views.Library;

public partial class AccountSheet : UserControl
{
    OnlinePlatform _platform = OnlinePlatform.Chesscom;
    /// <summary>
    /// True only after the Validator reported an existing profile for the current input; Invalidate
    /// resets it on any edit.
    /// </summary>
    bool _verified;

    public event Action<OnlinePlatform, string, string?>? Confirmed;
    public event Action? Cancelled;

    /// <summary>
    /// When this is null, OnVerify returns at once, so Add and Consult can never become enabled.
    /// </summary>
    public Func<OnlinePlatform, string, string?, Task<OnlineProfile?>>? Validator { get; set; }

    public AccountSheet()
    {
        InitializeComponent();
        ApplyPlatform();
        UsernameBox.TextChanged += (_, _) => Invalidate();
        TokenBox.TextChanged += (_, _) => Invalidate();
        // Focus is posted through the dispatcher instead of being set inside the attach handler
        // itself.
        AttachedToVisualTree += (_, _) =>
            Avalonia.Threading.Dispatcher.UIThread.Post(() => UsernameBox.Focus(), Avalonia.Threading.DispatcherPriority.Loaded);
        UsernameBox.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            if (_verified) OnConsult(this, new RoutedEventArgs());
            else OnVerify(this, new RoutedEventArgs());
        };
    }

    public void SetPlatform(OnlinePlatform platform)
    {
        _platform = platform;
        ApplyPlatform();
    }

    void ApplyPlatform()
    {
        var chesscom = _platform == OnlinePlatform.Chesscom;
        ChesscomTab.Classes.Set("on", chesscom);
        LichessTab.Classes.Set("on", !chesscom);
        TokenBox.IsVisible = !chesscom;
        Invalidate();
    }

    void Invalidate()
    {
        _verified = false;
        AddButton.IsEnabled = false;
        ConsultButton.IsEnabled = false;
        StatusBadge.IsVisible = false;
        // Verify needs a username with at least one non-whitespace character.
        VerifyButton.IsEnabled = !string.IsNullOrWhiteSpace(UsernameBox.Text);
    }

    void OnPickChesscom(object? sender, RoutedEventArgs e) { _platform = OnlinePlatform.Chesscom; ApplyPlatform(); }
    void OnPickLichess(object? sender, RoutedEventArgs e) { _platform = OnlinePlatform.Lichess; ApplyPlatform(); }

    async void OnVerify(object? sender, RoutedEventArgs e)
    {
        var username = UsernameBox.Text?.Trim() ?? "";
        if (username.Length == 0 || Validator is null) return;

        VerifyButton.IsEnabled = false;
        Status("Vérification…", neutral: true);
        // Platform, username and token are captured before the await so Edited can compare them
        // afterwards. For example, if "magnus" is sent and the user types "magnus2" before the
        // reply, Edited is true and the reply is ignored.
        var (platform, token) = (_platform, Token());
        // A result that comes back after the username, token or platform was edited was not
        // checked for the new input, so it is dropped.
        bool Edited() => platform != _platform || username != (UsernameBox.Text?.Trim() ?? "") || token != Token();
        try
        {
            var profile = await Validator(platform, username, token);
            if (Edited()) return;
            if (profile is { Exists: true })
            {
                _verified = true;
                AddButton.IsEnabled = true;
                ConsultButton.IsEnabled = true;
                // A count of 1 gives " · 1 partie ce mois", 3 gives " · 3 parties ce mois", and a
                // null or zero count adds nothing.
                var games = profile.GamesCount is > 0 and var count
                    ? $" · {count}{(count > 1 ? " parties ce mois" : " partie ce mois")}"
                    : "";
                Status($"✓  « {profile.Username} » trouvé sur {PlatformName()}{games}", Colors.SeaGreen);
            }
            else
            {
                Status($"✗  « {username} » est introuvable sur {PlatformName()}", Colors.IndianRed);
            }
        }
        catch (Exception ex)
        {
            if (Edited()) return;
            Status($"Vérification impossible — {ex.Message}", Colors.IndianRed);
        }
        finally
        {
            // Runs whether the call succeeded, threw or had its result discarded.
            VerifyButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Any platform other than Chess.com is shown as Lichess.
    /// </summary>
    string PlatformName() => _platform != OnlinePlatform.Chesscom ? "Lichess" : "Chess.com";

    /// <summary>
    /// Null for Chess.com and for a blank Lichess token; otherwise the trimmed token.
    /// </summary>
    string? Token() =>
        _platform == OnlinePlatform.Lichess
            ? (TokenBox.Text ?? "").Trim() is { Length: > 0 } t ? t : null
            : null;

    void Status(string text, Color? tint = null, bool neutral = false)
    {
        StatusBadge.IsVisible = true;
        StatusText.Text = text;
        // Neutral messages use a faint white badge and the TextMuted resource brush, falling back
        // to gray if that resource isn't found as a brush.
        if (neutral || tint is null)
        {
            StatusBadge.Background = new SolidColorBrush(Colors.White, 0.06);
            StatusText.Foreground = this.FindResource("TextMuted") as IBrush ?? Brushes.Gray;
        }
        else
        {
            StatusBadge.Background = new SolidColorBrush(tint.Value, 0.16);
            StatusText.Foreground = new SolidColorBrush(tint.Value);
        }
    }

    void OnCancel(object? sender, RoutedEventArgs e) => Cancelled?.Invoke();

    public event Action<OnlinePlatform, string, string?>? Consulted;

    void OnConsult(object? sender, RoutedEventArgs e)
    {
        // Consult and Add pass the same trimmed username and Token() that verification used.
        if (!_verified) return;
        Consulted?.Invoke(_platform, (UsernameBox.Text ?? "").Trim(), Token());
    }

    void OnAdd(object? sender, RoutedEventArgs e)
    {
        if (!_verified) return;
        Confirmed?.Invoke(_platform, (UsernameBox.Text ?? "").Trim(), Token());
    }
}
