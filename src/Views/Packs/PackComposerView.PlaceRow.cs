using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Dallenex.Windows.Theme;

namespace Dallenex.Windows.Views.Packs
{
    public partial class PackComposerView : UserControl
    {
        // ── Place list ────────────────────────────────────────────────────
        // One row per place: pick box, optional icon, place name, item count.
        private static readonly FuncDataTemplate<object> PlaceRowTemplate =
            new((_, _) => BuildPlaceRow());

        // Items panel of the place list.
        private static readonly ITemplate<Panel?> PlaceListPanelTemplate =
            new FuncTemplate<Panel?>(() => new VirtualizingStackPanel());

        /// <summary>
        /// Builds a fresh row each time the template is applied; every binding resolves against the
        /// row's DataContext, so the item must expose SelectionState, Glyph, HasGlyph, Label and CountText.
        /// </summary>
        private static Control BuildPlaceRow()
        {
            // Auto columns size to the box, icon and count, so the star column gives the name all
            // remaining width.
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
                Margin = new Thickness(6, 5, 6, 5),
            };

            var pick = new CheckBox
            {
                MinWidth = 0,
                MinHeight = 0,
                Margin = new Thickness(0, 0, 8, 0),
                IsThreeState = false,
            };
            Grid.SetColumn(pick, 0);
            pick.Classes.Add("pick");
            // TwoWay so ticking the box writes back to the item's SelectionState, not only reflects it.
            pick.Bind(CheckBox.IsCheckedProperty, new Binding("SelectionState") { Mode = BindingMode.TwoWay });
            AutomationProperties.SetName(pick, "Cocher tout le contenu de ce lieu");
            ToolTip.SetTip(pick, "Cocher tout le contenu de ce lieu");
            row.Children.Add(pick);

            var icon = new IconView();
            Grid.SetColumn(icon, 1);
            icon.Bind(IconView.IconProperty, new Binding("Glyph"));
            icon.Size = 12;
            icon.Margin = new Thickness(0, 0, 7, 0);
            // A hidden icon takes no space in its Auto column, so the name moves left when HasGlyph
            // is false.
            icon.Bind(Visual.IsVisibleProperty, new Binding("HasGlyph"));
            icon.VerticalAlignment = VerticalAlignment.Center;
            // Follows the TextSecondary resource, so the icon colour updates when that resource
            // changes.
            icon.Bind(IconView.ForegroundProperty, icon.GetResourceObservable("TextSecondary"));
            row.Children.Add(icon);

            var label = new TextBlock();
            Grid.SetColumn(label, 2);
            label.Classes.Add("placeLabel");
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            row.Children.Add(label);

            var count = new TextBlock();
            Grid.SetColumn(count, 3);
            count.Classes.Add("placeCount");
            count.Bind(TextBlock.TextProperty, new Binding("CountText"));
            row.Children.Add(count);

            return row;
        }
    }
}
