/*
 * Builds item visuals in code for the training view. One is a compact labelled border for a
 * position, with a hover tooltip that shows a small board and a caption. The other is a full-width
 * quiet button for an entry, with a prefix and a title. Every shown value comes from a binding by
 * property name against the item's data context. Fonts and colours are looked up through
 * BindResource as resource keys rather than fixed values.
 */
using Dallenex.Windows.Chess;

namespace Dallenex.Windows.Views.Training {
    public partial class TrainingView : Avalonia.Controls.UserControl {
        /// <summary>
        /// Expects a data context exposing IsStep, Fen, LastMoveFrom, LastMoveTo, Flipped and
        /// Label. The names are plain strings, so a renamed property only shows up as a failed
        /// binding at runtime.
        /// </summary>
        private static Avalonia.Controls.Control BuildPositionPreview() {
            Avalonia.Controls.Border border = new Avalonia.Controls.Border();
            border.Classes.Add("pv");
            // BindClass adds or removes the "step" class as IsStep changes, so styles aimed at
            // "pv" borders with "step" apply only to those items.
            Avalonia.StyledElementExtensions.BindClass(border, "step", new Avalonia.Data.Binding("IsStep"), null);
            border.Margin = new Avalonia.Thickness(0d, 1d, 4d, 1d);

            // The tooltip content is a separate tree built once per border and handed to
            // ToolTip.SetTip below.
            Avalonia.Controls.StackPanel tip = new Avalonia.Controls.StackPanel();
            tip.Spacing = 6d;

            BoardControl board = new BoardControl();
            // Equal width and height keep the board preview square at a fixed hover size.
            board.Width = 180d;
            board.Height = 180d;
            board.ShowCoordinates = false;
            board.Bind(BoardControl.FenProperty, new Avalonia.Data.Binding("Fen"));
            board.Bind(BoardControl.LastMoveFromProperty, new Avalonia.Data.Binding("LastMoveFrom"));
            board.Bind(BoardControl.LastMoveToProperty, new Avalonia.Data.Binding("LastMoveTo"));
            board.Bind(BoardControl.FlippedProperty, new Avalonia.Data.Binding("Flipped"));
            tip.Children.Add(board);

            // The caption repeats Label under the board in muted monospace text.
            Avalonia.Controls.TextBlock tipCaption = new Avalonia.Controls.TextBlock();
            tipCaption.Bind(Avalonia.Controls.TextBlock.TextProperty, new Avalonia.Data.Binding("Label"));
            BindResource(tipCaption, Avalonia.Controls.TextBlock.FontFamilyProperty, "FontMono");
            BindResource(tipCaption, Avalonia.Controls.TextBlock.FontSizeProperty, "FontSizeCaption");
            BindResource(tipCaption, Avalonia.Controls.TextBlock.ForegroundProperty, "TextMuted");
            tip.Children.Add(tipCaption);

            Avalonia.Controls.ToolTip.SetTip(border, tip);

            // The visible content is just the Label text; the board only appears in the tooltip.
            Avalonia.Controls.TextBlock label = new Avalonia.Controls.TextBlock();
            label.Bind(Avalonia.Controls.TextBlock.TextProperty, new Avalonia.Data.Binding("Label"));
            BindResource(label, Avalonia.Controls.TextBlock.FontSizeProperty, "FontSizeCaption");
            BindResource(label, Avalonia.Controls.TextBlock.FontFamilyProperty, "FontMono");
            border.Child = label;

            return border;
        }

        /// <summary>
        /// Expects OpenCommand, ToolTipText, Prefix and Title on the data context. ToolTipText
        /// feeds both the automation name and the hover tip, so accessibility tools read the same
        /// text the user sees.
        /// </summary>
        private static Avalonia.Controls.Control BuildEntryButton() {
            Avalonia.Controls.Button button = new Avalonia.Controls.Button();
            button.Classes.Add("quiet");
            button.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left;
            button.Padding = new Avalonia.Thickness(8d, 3d, 8d, 3d);
            BindResource(button, Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty, "FontSizeSectionTitle");
            button.Margin = new Avalonia.Thickness(0d, 0d, 0d, 2d);
            button.Bind(Avalonia.Controls.Button.CommandProperty, new Avalonia.Data.Binding("OpenCommand"));
            button.Bind(Avalonia.Automation.AutomationProperties.NameProperty, new Avalonia.Data.Binding("ToolTipText"));
            button.Bind(Avalonia.Controls.ToolTip.TipProperty, new Avalonia.Data.Binding("ToolTipText"));

            Avalonia.Controls.Grid grid = new Avalonia.Controls.Grid();
            // "Auto,*" gives the prefix its natural width and leaves the remaining width to the
            // title.
            grid.ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("Auto,*");

            Avalonia.Controls.TextBlock prefix = new Avalonia.Controls.TextBlock();
            Avalonia.Controls.Grid.SetColumn(prefix, 0);
            prefix.Bind(Avalonia.Controls.TextBlock.TextProperty, new Avalonia.Data.Binding("Prefix"));
            prefix.Margin = new Avalonia.Thickness(0d, 0d, 8d, 0d);
            BindResource(prefix, Avalonia.Controls.TextBlock.FontSizeProperty, "FontSizeCaption");
            prefix.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            BindResource(prefix, Avalonia.Controls.TextBlock.ForegroundProperty, "TextMuted");
            grid.Children.Add(prefix);

            Avalonia.Controls.TextBlock title = new Avalonia.Controls.TextBlock();
            Avalonia.Controls.Grid.SetColumn(title, 1);
            title.Bind(Avalonia.Controls.TextBlock.TextProperty, new Avalonia.Data.Binding("Title"));
            // Long titles are cut with an ellipsis instead of widening the stretched button.
            title.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
            title.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            grid.Children.Add(title);

            button.Content = grid;
            return button;
        }

        /// <summary>
        /// Binds to GetResourceObservable instead of reading the resource once, so the property
        /// takes a new value when the resource under that key changes or becomes resolvable from
        /// the control's place in the tree.
        /// </summary>
        private static void BindResource(Avalonia.Controls.Control control, Avalonia.AvaloniaProperty property, string key) {
            control.Bind(property, Avalonia.Controls.ResourceNodeExtensions.GetResourceObservable(control, key));
        }
    }
}
