/*
 * Builds a player strip in code. The colour disc, name, rating, result, captured-piece images and
 * material lead sit on the left, and the clock is docked on the right. Every property setter
 * stores its value and calls Update, which rewrites each child from the stored fields, so the
 * order in which properties are set does not matter. Colours come from dynamic theme resources, so
 * they follow theme changes. The clock's resources are rebound on each update to match the active
 * flag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace Dallenex.Windows.Views.Session;

/// <summary>
/// La bande d'un joueur au-dessus ou au-dessous de l'échiquier : couleur, nom, Elo, résultat,
/// pièces prises, avance matérielle et pendule (en relief quand il a le trait).
/// </summary>
public sealed class PlayerInfoBar : Border
{
    private readonly Ellipse _disc = new() { Width = 10, Height = 10, StrokeThickness = 1, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _name = new() { FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _elo = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _outcome = new() { FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// The negative spacing makes the captured-piece images overlap slightly.
    /// </summary>
    private readonly StackPanel _captured = new() { Orientation = Orientation.Horizontal, Spacing = -3, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _score = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _clock = new() { FontWeight = FontWeight.SemiBold };
    private readonly Border _clockBox = new() { Padding = new Thickness(8, 2), CornerRadius = new CornerRadius(4), MinWidth = 64 };

    /// <summary>
    /// These backing fields are the only state Update reads. The child controls are always rebuilt
    /// from them.
    /// </summary>
    private string? _playerName, _eloText, _clockText, _capturedPieces;
    private bool _isWhite = true, _isActive;
    private int _materialScore;
    private PlayerOutcome _outcomeValue;

    public PlayerInfoBar()
    {
        Background = Brushes.Transparent;
        MinHeight = 28;
        Res(_name, TextBlock.ForegroundProperty, "TextPrimary");
        Res(_elo, TextBlock.ForegroundProperty, "TextMuted");
        Res(_score, TextBlock.ForegroundProperty, "TextMuted");
        Res(_disc, Shape.StrokeProperty, "BorderSubtle");
        _clock.FontFamily = new FontFamily("monospace");
        _clockBox.Child = _clock;
        _clockBox.HorizontalAlignment = HorizontalAlignment.Right;
        _clockBox.VerticalAlignment = VerticalAlignment.Center;
        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        left.Children.AddRange(new Control[] { _disc, _name, _elo, _outcome, _captured, _score });
        var dock = new DockPanel();
        // The clock box is added first and docked right. The left stack, added last, fills the
        // remaining width.
        DockPanel.SetDock(_clockBox, Dock.Right);
        dock.Children.Add(_clockBox);
        dock.Children.Add(left);
        Child = dock;
        // This first pass gives a consistent initial look before any property is set: a white
        // disc, no rating, no result and a hidden clock.
        Update();
    }

    public string? PlayerName { get => _playerName; set { _playerName = value; Update(); } }
    public string? Elo { get => _eloText; set { _eloText = value; Update(); } }
    public bool IsWhite { get => _isWhite; set { _isWhite = value; Update(); } }
    /// <summary>Le joueur au trait : sa pendule passe en relief.</summary>
    public bool IsActive { get => _isActive; set { _isActive = value; Update(); } }
    public string? ClockText { get => _clockText; set { _clockText = value; Update(); } }
    /// <summary>L'écart matériel, positif quand les Blancs mènent.</summary>
    public int MaterialScore { get => _materialScore; set { _materialScore = value; Update(); } }
    /// <summary>Les lettres FEN des pièces prises par ce joueur.</summary>
    public string? CapturedPieces { get => _capturedPieces; set { _capturedPieces = value; Update(); } }
    public PlayerOutcome Outcome { get => _outcomeValue; set { _outcomeValue = value; Update(); } }

    private static void Res(AvaloniaObject target, AvaloniaProperty property, string key)
        => target.Bind(property, new DynamicResourceExtension(key));

    private void Update()
    {
        _disc.Fill = _isWhite ? Brushes.White : Brushes.Black;
        _name.Text = _playerName;
        // The rating is wrapped in parentheses, for example "(1850)". A null or empty rating hides
        // the block.
        _elo.Text = string.IsNullOrEmpty(_eloText) ? null : $"({_eloText})";
        _elo.IsVisible = _elo.Text is not null;
        // Any outcome other than Win, Loss or Draw gives null text, which hides the result. A draw
        // is shown as ½.
        _outcome.Text = _outcomeValue switch { PlayerOutcome.Win => "1", PlayerOutcome.Loss => "0", PlayerOutcome.Draw => "½", _ => null };
        _outcome.Foreground = _outcomeValue switch
        {
            PlayerOutcome.Win => new SolidColorBrush(BoardPalette.SystemGreen),
            PlayerOutcome.Loss => new SolidColorBrush(BoardPalette.SystemRed),
            _ => Brushes.Gray,
        };
        _outcome.IsVisible = _outcome.Text is not null;
        _captured.Children.Clear();
        // Each FEN letter becomes a 16-pixel image. Letters with no image are skipped, and null
        // shows nothing.
        foreach (char piece in _capturedPieces ?? "")
            if (CapturedPieceImages.Get(piece) is { } image)
                _captured.Children.Add(new Image { Source = image, Width = 16, Height = 16 });
        // MaterialScore is counted from White's side, so it is negated for Black. Each strip shows
        // only its own lead. For example, a score of -3 hides White's text and shows "+3" on
        // Black's strip.
        int advantage = _isWhite ? _materialScore : -_materialScore;
        _score.Text = advantage > 0 ? $"+{advantage}" : null;
        _score.IsVisible = advantage > 0;
        _clock.Text = _clockText;
        // Only a null clock text hides the box. An empty string still shows an empty box.
        _clockBox.IsVisible = _clockText is not null;
        // Rebinding on each update swaps the resource key, so the highlight follows the active
        // flag while still tracking theme changes.
        Res(_clockBox, Border.BackgroundProperty, _isActive ? "AccentSoft" : "BackgroundSubtle");
        Res(_clock, TextBlock.ForegroundProperty, _isActive ? "TextBright" : "TextMuted");
    }
}
