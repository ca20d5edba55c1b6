using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace Dallenex.Windows.Views.Insights;

/// <summary>
/// La pastille de verdict d'un coup : son libellé, sa teinte et son fond. Ce contrôle reçoit les couleurs déjà choisies et n'en choisit aucune.
/// </summary>
public sealed class VerdictPillView : TemplatedControl
{
    /// <summary>
    /// The template reads these three styled properties; a style, binding or local value can set
    /// each one, and all accept null.
    /// </summary>
    public static readonly StyledProperty<string?> LibelleProperty =
        AvaloniaProperty.Register<VerdictPillView, string?>(nameof(Libelle));

    public static readonly StyledProperty<IBrush?> TeinteProperty =
        AvaloniaProperty.Register<VerdictPillView, IBrush?>(nameof(Teinte));

    /// <summary>
    /// The background brush is separate from the text tint, so both colours must be supplied to get
    /// a complete pill.
    /// </summary>
    public static readonly StyledProperty<IBrush?> FondProperty =
        AvaloniaProperty.Register<VerdictPillView, IBrush?>(nameof(Fond));

    public string? Libelle
    {
        get => GetValue(LibelleProperty);
        set => SetValue(LibelleProperty, value);
    }

    public IBrush? Teinte
    {
        get => GetValue(TeinteProperty);
        set => SetValue(TeinteProperty, value);
    }

    public IBrush? Fond
    {
        get => GetValue(FondProperty);
        set => SetValue(FondProperty, value);
    }
}
