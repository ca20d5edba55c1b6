/*
 * Builds one selectable row of the pack composer's item list in code: a bordered two-column grid
 * with a checkbox on the left and, on the right, a title above a metadata line. Every shown value
 * and every visibility flag is bound to the row's data context, so the same tree serves any item
 * it is given. The metadata line is a three-column grid holding an optional side marker, a place
 * label and a tag list. The tag list's panel and per-tag template come from Build_7 and Build_8,
 * which receive the same service provider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
namespace Dallenex.Windows.Views.Packs;
public partial class PackComposerView : UserControl
{
    private partial class XamlClosure_23
    {
        public static object Build_6(IServiceProvider serviceProvider)
        {
            // The Border is the root that gets returned, and its "pickRow" class is the hook for
            // styling the whole row.
            var row = new Border();
            row.Classes.Add("pickRow");

            var rowGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Margin = new Thickness(14, 6, 14, 6)
            };
            row.Child = rowGrid;

            var pick = new CheckBox();
            rowGrid.Children.Add(pick);
            Grid.SetColumn(pick, 0);
            pick.Classes.Add("pick");
            // Local zero minimums take precedence over any styled minimum size, so the checkbox
            // can be as small as its content.
            pick.MinWidth = 0;
            pick.MinHeight = 0;
            pick.Margin = new Thickness(0, 0, 10, 0);
            // TwoWay means ticking the box writes IsSelected back to the item, and changes to
            // IsSelected on the item re-tick the box.
            pick.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });

            var body = new StackPanel();
            rowGrid.Children.Add(body);
            Grid.SetColumn(body, 1);
            body.Spacing = 2;

            var title = new TextBlock();
            body.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.Classes.Add("rowTitle");

            // With Auto,*,Auto the middle column gets only the leftover width, so the place label
            // shrinks first while the tags keep the right edge.
            var metaGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            body.Children.Add(metaGrid);

            var side = new StackPanel();
            metaGrid.Children.Add(side);
            Grid.SetColumn(side, 0);
            side.Orientation = Orientation.Horizontal;
            side.Spacing = 4;
            side.Margin = new Thickness(0, 0, 8, 0);
            // When HasSide is false the whole marker is hidden, and its Auto column and 8-pixel
            // margin take no space.
            side.Bind(Visual.IsVisibleProperty, new Binding("HasSide"));

            // Both ellipses sit stacked in one 7x7 panel; SideIsWhite and its negation keep
            // exactly one of them visible at a time.
            var dot = new Panel { Width = 7, Height = 7, VerticalAlignment = VerticalAlignment.Center };
            side.Children.Add(dot);

            var whiteDot = new Ellipse { Width = 7, Height = 7 };
            dot.Children.Add(whiteDot);
            // The brush is looked up as a resource from the ellipse's own position in the tree,
            // and the binding follows later changes to that resource.
            whiteDot.Bind(Shape.FillProperty, whiteDot.GetResourceObservable("PieceWhite"));
            whiteDot.Bind(Shape.StrokeProperty, whiteDot.GetResourceObservable("BorderFaint"));
            whiteDot.StrokeThickness = 0.5;
            whiteDot.Bind(Visual.IsVisibleProperty, new Binding("SideIsWhite"));

            var blackDot = new Ellipse { Width = 7, Height = 7 };
            dot.Children.Add(blackDot);
            blackDot.Bind(Shape.FillProperty, blackDot.GetResourceObservable("PieceBlack"));
            blackDot.Bind(Shape.StrokeProperty, blackDot.GetResourceObservable("BorderFaint"));
            blackDot.StrokeThickness = 0.5;
            // The "!" prefix negates the bound value, so this dot shows only when SideIsWhite is
            // false.
            blackDot.Bind(Visual.IsVisibleProperty, new Binding("!SideIsWhite"));

            var sideLabel = new TextBlock();
            side.Children.Add(sideLabel);
            sideLabel.Bind(TextBlock.TextProperty, new Binding("SideLabel"));
            sideLabel.Classes.Add("rowMeta");

            var summary = new TextBlock();
            metaGrid.Children.Add(summary);
            Grid.SetColumn(summary, 1);
            summary.Bind(TextBlock.TextProperty, new Binding("PlaceLabel"));
            summary.Classes.Add("rowMeta");
            // Long place labels are cut with an ellipsis inside the star column instead of pushing
            // the tags out.
            summary.TextTrimming = TextTrimming.CharacterEllipsis;
            summary.Bind(Visual.IsVisibleProperty, new Binding("HasPlaceLabel"));

            var tags = new ItemsControl();
            metaGrid.Children.Add(tags);
            Grid.SetColumn(tags, 2);
            tags.Margin = new Thickness(10, 0, 0, 0);
            tags.Bind(Visual.IsVisibleProperty, new Binding("HasTags"));
            tags.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tags"));
            // Both templates are lambdas, so Build_7 and Build_8 run anew whenever a panel or a
            // tag item is created; the item template ignores its data and parent arguments.
            tags.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel?)Build_7(serviceProvider));
            tags.ItemTemplate = new FuncDataTemplate<PackComposerTagRow>((_, _) => (Control)Build_8(serviceProvider));

            return row;
        }
    }
}
