/*
 * Builds the visual tree for one game row in the pack composer's list, entirely in code, and binds
 * its controls by property name to whatever item becomes the row's data context. A bordered
 * three-column grid holds a selection checkbox, a middle details stack and a result label on the
 * right. The details stack has two lines: the two players, each with a colour dot, name and
 * optional Elo, split by a dash; below them, either a summary text or a horizontal list of tags.
 * The tag list's panel and item visuals come from Build_7 and Build_8, which receive the same
 * service provider.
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

namespace Dallenex.Windows.Views.Packs {

    public partial class PackComposerView : UserControl
    {
        private partial class XamlClosure_23
        {
            /// <summary>
            /// Returns a new, unbound Border on each call, so each row gets its own controls; every
            /// binding below is resolved later against the item set as the row's data context.
            /// </summary>
            public static object Build_9(IServiceProvider serviceProvider)
            {
                var row = new Border();
                row.Classes.Add("pickRow");

                // The Auto columns size to the checkbox and the result text, and the star column
                // gives all remaining width to the details stack.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    Margin = new Thickness(14, 6, 14, 6)
                };
                row.Child = grid;

                // Zero minimum sizes let the checkbox shrink to its content instead of any larger
                // default minimum that a theme may set.
                var pick = new CheckBox
                {
                    MinWidth = 0,
                    MinHeight = 0,
                    Margin = new Thickness(0, 0, 10, 0)
                };
                Grid.SetColumn(pick, 0);
                pick.Classes.Add("pick");
                // TwoWay lets clicking the box write back into the item's IsSelected; with the
                // default one-way mode the tick would show but never reach the item.
                pick.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
                grid.Children.Add(pick);

                var details = new StackPanel { Spacing = 2 };
                Grid.SetColumn(details, 1);
                grid.Children.Add(details);

                // The two star columns split the width left after the separator equally. For
                // example, with 300 units and a 20-unit dash, each player side gets 140, so both
                // names start at the same offsets on every row.
                var players = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*") };
                details.Children.Add(players);

                // With LastChildFill off, every child docked left keeps its natural width, so the
                // Elo sits right after the name instead of stretching to fill the side.
                var whiteSide = new DockPanel
                {
                    LastChildFill = false,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(whiteSide, 0);
                players.Children.Add(whiteSide);

                var whiteDot = new Ellipse
                {
                    Width = 7,
                    Height = 7,
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    StrokeThickness = 0.5
                };
                DockPanel.SetDock(whiteDot, Dock.Left);
                // Binding through a resource observable, rather than reading the brush once, makes
                // the dot follow later changes to the resource, such as a theme switch.
                whiteDot.Bind(Shape.FillProperty, whiteDot.GetResourceObservable("PieceWhite"));
                whiteDot.Bind(Shape.StrokeProperty, whiteDot.GetResourceObservable("BorderFaint"));
                whiteSide.Children.Add(whiteDot);

                var whiteTitle = new TextBlock { Margin = new Thickness(0, 0, 6, 0) };
                DockPanel.SetDock(whiteTitle, Dock.Left);
                whiteTitle.Classes.Add("rowTitle");
                whiteTitle.Bind(TextBlock.TextProperty, new Binding("White"));
                whiteSide.Children.Add(whiteTitle);

                var whiteElo = new TextBlock();
                DockPanel.SetDock(whiteElo, Dock.Left);
                whiteElo.Classes.Add("rowElo");
                whiteElo.Bind(TextBlock.TextProperty, new Binding("WhiteElo"));
                // The Elo text is hidden when HasWhiteElo is false, and its margin-free layout
                // then leaves no gap after the name.
                whiteElo.Bind(Visual.IsVisibleProperty, new Binding("HasWhiteElo"));
                whiteSide.Children.Add(whiteElo);

                var separator = new TextBlock
                {
                    Text = "—",
                    Margin = new Thickness(8, 0, 8, 0)
                };
                Grid.SetColumn(separator, 1);
                separator.Classes.Add("rowMeta");
                players.Children.Add(separator);

                var blackSide = new DockPanel
                {
                    LastChildFill = false,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(blackSide, 2);
                players.Children.Add(blackSide);

                var blackDot = new Ellipse
                {
                    Width = 7,
                    Height = 7,
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    StrokeThickness = 0.5
                };
                DockPanel.SetDock(blackDot, Dock.Left);
                blackDot.Bind(Shape.FillProperty, blackDot.GetResourceObservable("PieceBlack"));
                blackDot.Bind(Shape.StrokeProperty, blackDot.GetResourceObservable("BorderFaint"));
                blackSide.Children.Add(blackDot);

                var blackTitle = new TextBlock { Margin = new Thickness(0, 0, 6, 0) };
                DockPanel.SetDock(blackTitle, Dock.Left);
                blackTitle.Classes.Add("rowTitle");
                blackTitle.Bind(TextBlock.TextProperty, new Binding("Black"));
                blackSide.Children.Add(blackTitle);

                var blackElo = new TextBlock();
                DockPanel.SetDock(blackElo, Dock.Left);
                blackElo.Classes.Add("rowElo");
                blackElo.Bind(TextBlock.TextProperty, new Binding("BlackElo"));
                blackElo.Bind(Visual.IsVisibleProperty, new Binding("HasBlackElo"));
                blackSide.Children.Add(blackElo);

                // The tags column is Auto, so the tag list takes its natural width first, and the
                // summary gets what remains and is cut with an ellipsis when too long.
                var categories = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
                details.Children.Add(categories);

                var summary = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
                Grid.SetColumn(summary, 0);
                summary.Bind(TextBlock.TextProperty, new Binding("Meta"));
                summary.Classes.Add("rowMeta");
                // HasMeta and HasTags are separate flags, and this code does not stop
                // both being true or both false; the item decides which of the two appears.
                summary.Bind(Visual.IsVisibleProperty, new Binding("HasMeta"));
                categories.Children.Add(summary);

                var breakdown = new ItemsControl { Margin = new Thickness(10, 0, 0, 0) };
                Grid.SetColumn(breakdown, 1);
                breakdown.Bind(Visual.IsVisibleProperty, new Binding("HasTags"));
                breakdown.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tags"));
                // The template calls Build_7 each time a panel is needed and captures
                // serviceProvider, so the panel is built with the same provider as this row.
                breakdown.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)Build_7(serviceProvider));
                // Both template arguments are ignored; each tag's visuals get the
                // PackComposerTagRow through the inherited data context of its item container, not
                // through this lambda.
                breakdown.ItemTemplate = new FuncDataTemplate<PackComposerTagRow>((_, _) => (Control)Build_8(serviceProvider));
                categories.Children.Add(breakdown);

                // The result goes in the outer grid's right Auto column, outside the details
                // stack, so it lines up across both text lines of the row.
                var result = new TextBlock { Margin = new Thickness(12, 0, 0, 0) };
                Grid.SetColumn(result, 2);
                result.Bind(TextBlock.TextProperty, new Binding("Result"));
                result.Classes.Add("rowResult");
                result.Bind(Visual.IsVisibleProperty, new Binding("HasResult"));
                grid.Children.Add(result);

                return row;
            }
        }
    }

}
