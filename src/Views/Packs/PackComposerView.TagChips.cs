/*
 * Builds two horizontal stack panels in code for laying out tags: an empty container with 8 units
 * between children, and a chip made of a small dot and a text label. The chip's parts are bound by
 * name to the Dot, HasDot and Name properties of its data context. A helper turns a single
 * property into a compiled binding path.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using CompiledAvaloniaXaml;

namespace Dallenex.Windows.Views.Packs;

public partial class PackComposerView : UserControl
{
    private static partial class XamlClosure_23
    {
        public static object Build_7(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            // Template priority lets a local value set later on the panel override these defaults.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
            return panel;
        }

        public static object Build_8(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 3.0
            };

            var dot = new Ellipse
            {
                Width = 6.0,
                Height = 6.0,
                VerticalAlignment = VerticalAlignment.Center
            };
            dot.Bind(Shape.FillProperty, new Binding(nameof(PackComposerTagRow.Dot)));
            // HasDot decides whether the dot is shown, so one chip layout serves rows with and
            // without a dot.
            dot.Bind(Visual.IsVisibleProperty, new Binding(nameof(PackComposerTagRow.HasDot)));
            panel.Children.Add(dot);

            var meta = new TextBlock();
            meta.Bind(TextBlock.TextProperty, new Binding(nameof(PackComposerTagRow.Name)));
            // The rowMeta class lets styles format the label.
            meta.Classes.Add("rowMeta");
            panel.Children.Add(meta);

            return panel;
        }

        private static CompiledBindingExtension CreateBinding(IPropertyInfo property, IServiceProvider serviceProvider)
        {
            // The path has a single step, read through an accessor that follows property-change
            // notifications.
            var path = new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build();
            return new CompiledBindingExtension(path).ProvideValue(serviceProvider);
        }
    }
}
