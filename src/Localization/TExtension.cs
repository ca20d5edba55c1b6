using System;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace Dallenex.Windows.Localization;

/// <summary>
/// Extension de balisage qui lie un texte à la cellule de sa clé : le texte suit la
/// langue de l interface.
/// </summary>
public sealed class TExtension : MarkupExtension
{
    public TExtension()
    {
        // The parameterless constructor exists so XAML can set Key as a property; an empty key
        // still binds and shows an empty text.
        Key = "";
    }

    public TExtension(string key)
    {
        Key = key;
    }

    public string Key { get; set; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // Binding to the shared cell rather than a fixed string lets the text follow a language
        // change.
        return new Binding("Valeur") { Source = Loc.Cellule(Key), Mode = BindingMode.OneWay };
    }
}
