/*
 * Shared static templates: any item renders as a rectangle filled from its Brush, and items wrap
 * horizontally.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace Dallenex.Windows.Views.Settings;

public partial class SettingsView : UserControl
{
    private static readonly FuncDataTemplate<object> SwatchTemplate = new((_, _) =>
    {
        var rectangle = new Rectangle();
        // Resolved by name at runtime against the templated item, so any item type exposing a
        // Brush property works.
        rectangle.Bind(Shape.FillProperty, new Binding("Brush"));
        return rectangle;
    });

    private static readonly FuncTemplate<Panel?> HorizontalWrapPanelTemplate =
        new(() => new WrapPanel { Orientation = Orientation.Horizontal });
}
