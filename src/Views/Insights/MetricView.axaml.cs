/*
 * Defines a templated Avalonia control that carries a value string, a label string and a brush for
 * its control template to bind to. Each CLR property only reads or writes its styled property, so
 * styles, bindings and code all set the same stored value.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace Dallenex.Windows.Views.Insights;

/// <summary>
/// Une métrique de l'analyse : sa valeur, son libellé et sa teinte (<see cref="TeinteProperty"/>).
/// </summary>
public sealed class MetricView : TemplatedControl
{
    public static readonly StyledProperty<string?> ValeurProperty =
        AvaloniaProperty.Register<MetricView, string?>(nameof(Valeur));

    public static readonly StyledProperty<string?> LibelleProperty =
        AvaloniaProperty.Register<MetricView, string?>(nameof(Libelle));

    /// <summary>
    /// No default value is registered, so the brush stays null until a style, binding or setter
    /// supplies one.
    /// </summary>
    public static readonly StyledProperty<IBrush?> TeinteProperty =
        AvaloniaProperty.Register<MetricView, IBrush?>(nameof(Teinte));

    public string? Valeur
    {
        get => GetValue(ValeurProperty);
        set => SetValue(ValeurProperty, value);
    }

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
}
