/*
 * Builds the control tree for one pack entry in code. A vertical stack holds a one-pixel divider
 * above a three-column grid with a selection checkbox, a title, and a status dot with its label.
 * All values come from bindings by property name against the inherited data context. The two
 * themed brushes are looked up as resource observables.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dallenex.Windows.Views.Packs;

public partial class PackInstallView : Avalonia.Controls.UserControl
{
    private partial class XamlClosure_25
    {
        /// <summary>
        /// Each call returns a new, independent tree; none of its bindings has a value until the
        /// root receives a data context.
        /// </summary>
        public static object Build_6(System.IServiceProvider prov)
        {
            var root = new StackPanel();

            var divider = new Border
            {
                Height = 1d,
                Margin = new Thickness(12d, 0d, 12d, 0d)
            };
            root.Children.Add(divider);
            // When ShowSeparator is false the divider is collapsed, so it takes no height in the
            // stack and the grid moves up.
            divider.Bind(Visual.IsVisibleProperty, new Binding("ShowSeparator"));
            // The resource observable pushes a new brush whenever DividerSubtle changes, so the
            // divider follows theme switches.
            divider.Bind(Border.BackgroundProperty, divider.GetResourceObservable("DividerSubtle"));

            // With Auto,*,Auto the checkbox and status keep their natural widths, and the title
            // gets whatever is left.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(12d, 6d, 12d, 6d)
            };
            root.Children.Add(row);
            // RowOpacity fades the whole grid, including the checkbox, but not the divider above
            // it.
            row.Bind(Visual.OpacityProperty, new Binding("RowOpacity"));

            var selectBox = new CheckBox
            {
                MinWidth = 0d,
                MinHeight = 0d,
                Margin = new Thickness(0d, 0d, 10d, 0d)
            };
            row.Children.Add(selectBox);
            Grid.SetColumn(selectBox, 0);
            selectBox.Classes.Add("entry");
            // TwoWay lets a click write back to IsSelected, while IsSelectable can lock the box
            // without hiding it.
            selectBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
            selectBox.Bind(InputElement.IsEnabledProperty, new Binding("IsSelectable"));

            var nameText = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            row.Children.Add(nameText);
            Grid.SetColumn(nameText, 1);
            nameText.Bind(TextBlock.TextProperty, new Binding("DisplayTitle"));
            nameText.Classes.Add("body");
            // The tooltip shows LocalPath, so a title cut short by the ellipsis still has its path
            // reachable on hover.
            nameText.Bind(ToolTip.TipProperty, new Binding("LocalPath"));
            nameText.Bind(TextBlock.ForegroundProperty, nameText.GetResourceObservable("TextPrimary"));

            var statusPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6d,
                Margin = new Thickness(12d, 0d, 0d, 0d),
                VerticalAlignment = VerticalAlignment.Center
            };
            row.Children.Add(statusPanel);
            Grid.SetColumn(statusPanel, 2);

            var dot = new Ellipse
            {
                Width = 6d,
                Height = 6d,
                VerticalAlignment = VerticalAlignment.Center
            };
            statusPanel.Children.Add(dot);
            // VerdictTint must resolve to a brush, because it feeds both this Fill and the label's
            // Foreground.
            dot.Bind(Shape.FillProperty, new Binding("VerdictTint"));

            var statusText = new TextBlock();
            statusPanel.Children.Add(statusText);
            statusText.Bind(TextBlock.TextProperty, new Binding("VerdictLabel"));
            statusText.Classes.Add("caption");
            // Reusing VerdictTint keeps the label coloured the same as the dot.
            statusText.Bind(TextBlock.ForegroundProperty, new Binding("VerdictTint"));

            return root;
        }
    }
}
