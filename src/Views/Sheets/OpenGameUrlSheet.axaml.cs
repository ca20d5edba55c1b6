using System;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Theme;

namespace Dallenex.Windows.Views.Sheets;

/// <summary>
/// "Ouvrir une partie depuis une URL" sheet. Accepts a Lichess, Chess.com or PGN URL
/// and reports it back to the host window via events; the host owns the actual
/// fetch/parse logic.
/// </summary>
public partial class OpenGameUrlSheet : UserControl
{
    /// <summary>
    /// True between SetLoading and the next SetError or Reset; while set, submission and detection
    /// are suppressed.
    /// </summary>
    private bool _loading;

    /// <summary>Raised when the user submits a URL with Enter or the Open button.</summary>
    public event Action<string>? OpenRequested;

    /// <summary>Raised when the user cancels the sheet via its close or cancel button.</summary>
    public event Action? Cancelled;

    /// <summary>Raised when the user presses the clipboard paste button.</summary>
    public event Action? PasteRequested;

    public OpenGameUrlSheet()
    {
        InitializeComponent();
        // Syncs the status lines and Open button with the initial empty field before any
        // TextChanged fires.
        UpdateStatusLine();
        UpdateSubmitState();

        // Focus the URL field once the sheet is actually on screen.
        AttachedToVisualTree += (_, _) =>
            Dispatcher.UIThread.Post(() => UrlBox.Focus(), DispatcherPriority.Loaded);
    }

    /// <summary>The raw URL or file path currently entered in the field.</summary>
    public string Url
    {
        get => UrlBox.Text ?? string.Empty;
        set => SetUrl(value);
    }

    /// <summary>Pre-fills the field (e.g. from the clipboard) and focuses it.</summary>
    public void SetUrl(string url)
    {
        UrlBox.Text = (url ?? string.Empty).Trim();
        UrlBox.Focus();
        // Caret goes to the end so further typing appends to the pasted value.
        UrlBox.CaretIndex = UrlBox.Text.Length;
    }

    /// <summary>Shows the loading state and keeps the sheet open while a game is fetched.</summary>
    public void SetLoading()
    {
        _loading = true;
        ErrorText.Text = string.Empty;
        UpdateStatusLine();
        UpdateSubmitState();
    }

    /// <summary>Shows an error message under the field and re-enables input.</summary>
    public void SetError(string message)
    {
        _loading = false;
        ErrorText.Text = message;
        UpdateStatusLine();
        UpdateSubmitState();
    }

    /// <summary>Clears the loading/error state, e.g. when the sheet reopens.</summary>
    public void Reset()
    {
        _loading = false;
        ErrorText.Text = string.Empty;
        UpdateStatusLine();
        UpdateSubmitState();
    }

    /// <summary>Moves keyboard focus into the URL field.</summary>
    public void FocusField() => UrlBox.Focus();

    private DetectedPlatform? Detect()
    {
        // Lower-casing makes "LiChess.ORG" match; an input of only spaces becomes empty and yields
        // no detection.
        string value = (UrlBox.Text ?? string.Empty).ToLowerInvariant().Trim();
        if (value.Length == 0) return null;

        // Order matters: host checks run before the ".pgn" suffix test, so "lichess.org/abc.pgn"
        // is reported as Lichess, not as a PGN file.
        if (value.Contains("lichess.org")) return DetectedPlatform.Lichess;
        if (value.Contains("chess.com")) return DetectedPlatform.Chesscom;
        if (value.EndsWith(".pgn", StringComparison.Ordinal)) return DetectedPlatform.PgnFile;
        return null;
    }

    private static string Label(DetectedPlatform p) => p switch
    {
        DetectedPlatform.Lichess => "Lichess",
        DetectedPlatform.Chesscom => "Chess.com",
        _ => "Fichier PGN",
    };

    private IBrush? DotBrush(DetectedPlatform p)
    {
        string key = p switch
        {
            DetectedPlatform.Lichess => "Accent",
            DetectedPlatform.Chesscom => "Success",
            _ => "TextMuted",
        };
        // Returns null when the theme lacks the key, leaving the dot unfilled rather than
        // throwing.
        return this.TryFindResource(key, out var res) ? res as IBrush : null;
    }

    private void UpdateStatusLine()
    {
        // An error counts only outside loading; SetLoading clears ErrorText anyway, so this guard
        // keeps a stale message from showing beside the spinner.
        bool hasError = !_loading && !string.IsNullOrEmpty(ErrorText.Text);
        LoadingLine.IsVisible = _loading;
        ErrorLine.IsVisible = hasError;

        // Detection only runs when neither loading nor an error is shown, so the three lines share
        // one 16px slot and at most one is visible at a time.
        var detected = _loading || hasError ? null : Detect();
        DetectedLine.IsVisible = detected is not null;
        if (detected is { } d)
        {
            DetectedText.Text = Label(d) + " détecté";
            DetectedDot.Fill = DotBrush(d);
        }
    }

    private void UpdateSubmitState()
    {
        OpenButton.IsEnabled = !_loading && (UrlBox.Text ?? string.Empty).Trim().Length > 0;
    }

    private void OnUrlChanged(object? sender, TextChangedEventArgs e)
    {
        // Typing resets a previous error state.
        if (!_loading && !string.IsNullOrEmpty(ErrorText.Text))
            ErrorText.Text = string.Empty;

        UpdateStatusLine();
        UpdateSubmitState();
    }

    private void OnUrlKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Return)
        {
            // Marking Return handled keeps the key from reaching parent handlers, such as a
            // default button on the host.
            e.Handled = true;
            Submit();
        }
    }

    private void OnSubmit(object? sender, RoutedEventArgs e) => Submit();

    private void Submit()
    {
        string trimmed = (UrlBox.Text ?? string.Empty).Trim();
        // Enter bypasses the disabled Open button, so the empty and loading checks are repeated
        // here to stop a second request while a fetch is pending.
        if (trimmed.Length == 0 || _loading) return;

        OpenRequested?.Invoke(trimmed);
    }

    private void OnPaste(object? sender, RoutedEventArgs e) => PasteRequested?.Invoke();

    private void OnCancel(object? sender, RoutedEventArgs e) => Cancelled?.Invoke();

    private enum DetectedPlatform
    {
        Lichess = 0,
        Chesscom = 1,
        PgnFile = 2,
    }
}
