/*
 * Builds in code the composer view's templates: a horizontal chip panel with 8-pixel gaps, and a
 * meta row with a small dot beside a caption. Both templates are static, so every view instance
 * shares them, and each call builds fresh controls. The row binds by name to DotBrush, HasDot and
 * MetaText on its data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace Dallenex.Windows.Views.Packs;

public partial class PackComposerView : UserControl
{
    private static readonly FuncTemplate<Panel?> ChipPanelTemplate = new(BuildChipPanel);

    private static readonly FuncDataTemplate<object> MetaRowTemplate = new((_, _) => BuildMetaRow());

    private static Panel? BuildChipPanel()
    {
        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
    }

    // Small status dot followed by a meta caption.
    private static Control BuildMetaRow()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 3 };

        var dot = new Ellipse
        {
            Width = 6,
            Height = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        dot.Bind(Shape.FillProperty, new Binding("DotBrush"));
        // When HasDot is false, the dot is hidden and only the caption shows.
        dot.Bind(Visual.IsVisibleProperty, new Binding("HasDot"));
        row.Children.Add(dot);

        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("MetaText"));
        text.Classes.Add("rowMeta");
        row.Children.Add(text);

        return row;
    }
}
