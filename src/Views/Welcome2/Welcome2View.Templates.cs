/*
 * Builds the view's templates in code rather than markup, as static fields that the rest of the
 * partial class can assign to controls. Two control templates give a templated control its chrome:
 * one plain surface that copies the control's own brushes and spacing, and one dashed surface
 * whose look comes from theme resources. One items-panel template and one item data template lay
 * out a list of tool entries. Each template is a factory: the fields are shared, but every use
 * builds a fresh control tree.
 */
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace Dallenex.Windows.Views.Welcome2
{
    public partial class Welcome2View
    {
        /// <summary>
        /// Each visual property of the border follows the templated control through a template
        /// binding, so whatever Background, BorderBrush, Padding or CornerRadius a style sets on
        /// the control shows up here.
        /// </summary>
        private static readonly IControlTemplate SurfaceTemplate = new FuncControlTemplate((parent, scope) =>
        {
            var surface = new Border
            {
                Name = "PART_Surface",
                [!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
                [!Border.BorderBrushProperty] = new TemplateBinding(TemplatedControl.BorderBrushProperty),
                [!Border.BorderThicknessProperty] = new TemplateBinding(TemplatedControl.BorderThicknessProperty),
                [!Border.CornerRadiusProperty] = new TemplateBinding(TemplatedControl.CornerRadiusProperty),
                [!Border.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty),
                Child = new ContentPresenter
                {
                    [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            // Registering in the template's name scope lets the control or its styles find the
            // border by the name PART_Surface after the template is applied.
            scope.Register("PART_Surface", surface);
            return surface;
        });

        /// <summary>
        /// Unlike the plain surface, nothing here binds to the control's Background or BorderBrush,
        /// so those settings have no effect. Fill and stroke come from the two named dynamic
        /// resources and follow a theme change.
        /// </summary>
        private static readonly IControlTemplate DashedSurfaceTemplate = new FuncControlTemplate((parent, scope) =>
        {
            var dash = new Rectangle
            {
                Name = "PART_Dash",
                RadiusX = 8,
                RadiusY = 8,
                [!Shape.FillProperty] = new DynamicResourceExtension("SurfaceOverlayFaint"),
                [!Shape.StrokeProperty] = new DynamicResourceExtension("SurfaceOverlayEdge"),
                StrokeThickness = 1,
                StrokeDashArray = new AvaloniaList<double> { 4, 3 },
            };
            scope.Register("PART_Dash", dash);

            // A Panel puts both children in the same area, and later children paint on top. Adding
            // the dash first keeps it behind the content, which the 14/12 margin keeps off the
            // dashed edge.
            var panel = new Panel();
            panel.Children.Add(dash);
            panel.Children.Add(new ContentPresenter
            {
                [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
                Margin = new Avalonia.Thickness(14, 12, 14, 12),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
            });
            return panel;
        });

        /// <summary>
        /// Tool entries stack vertically with a 1-unit gap between them.
        /// </summary>
        private static readonly FuncTemplate<Panel?> ToolListPanel = new FuncTemplate<Panel?>(() => new StackPanel
        {
            Spacing = 1,
        });

        /// <summary>
        /// Every binding below finds its property by name on the item at run time, so each tool
        /// item needs Command, Title, IconGlyph, Subtitle and HasSubtitle. Title also gives the
        /// button its accessible name and tooltip.
        /// </summary>
        private static readonly IDataTemplate ToolTemplate = new FuncDataTemplate<object>((item, scope) =>
        {
            var button = new Button
            {
                Classes = { "verb" },
                CornerRadius = new Avalonia.CornerRadius(5, 5, 5, 5),
                Padding = new Avalonia.Thickness(8, 6, 8, 6),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                [!Button.CommandProperty] = new Binding("Command"),
                [!AutomationProperties.NameProperty] = new Binding("Title"),
                [!ToolTip.TipProperty] = new Binding("Title"),
            };

            // The Auto column takes only the glyph's width, and the star column gives the text all
            // the remaining width.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                },
            };

            var icon = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("IconGlyph"),
                Classes = { "recentIcone" },
            };
            Grid.SetColumn(icon, 0);
            grid.Children.Add(icon);

            // When HasSubtitle is false the subtitle is hidden and takes no room, so only the
            // title sits centred beside the icon.
            var texts = new StackPanel
            {
                Spacing = 1,
                Margin = new Avalonia.Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Title"),
                        Classes = { "recentTitre" },
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Subtitle"),
                        [!Avalonia.Visual.IsVisibleProperty] = new Binding("HasSubtitle"),
                        Classes = { "recentSousTitre" },
                    },
                },
            };
            Grid.SetColumn(texts, 1);
            grid.Children.Add(texts);

            button.Content = grid;
            return button;
        });
    }
}
