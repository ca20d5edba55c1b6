/*
 * Builds the pack composer's layout in code as a three-column grid. The left column holds a list
 * of places, the middle column is a one-pixel divider, and the right column has a toolbar above a
 * scrolling list of rows. Every control gets its data by binding to the inherited DataContext. The
 * view model must therefore expose PlacesHeader, Places, SelectedPlace, CountText,
 * SelectVisibleCommand, ClearVisibleCommand, HasVisibleRows, VisibleRows and EmptyText. Choosing a
 * place writes SelectedPlace back through a two-way binding, and the toolbar and rows then show
 * whatever the view model publishes.
 */
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dallenex.Windows.Views.Packs;

/// <summary>
/// Composition de pack : liste des emplacements à gauche,
/// panneau de composition avec barre « tout cocher / tout décocher » à droite.
/// </summary>
public partial class PackComposerView : UserControl
{
    private Control BuildComposerLayout()
    {
        // "228,1,*" fixes the places column at 228 pixels and the divider at 1 pixel, and the
        // composition column takes all remaining width.
        var root = new Grid { ColumnDefinitions = new ColumnDefinitions("228,1,*") };

        // Colonne gauche : emplacements
        var placesBorder = new Border();
        root.Children.Add(placesBorder);
        Grid.SetColumn(placesBorder, 0);
        // GetResourceObservable keeps the brush in step with the resource, so it follows theme
        // changes instead of being read once.
        placesBorder.Bind(Border.BackgroundProperty, placesBorder.GetResourceObservable("BackgroundPanel"));

        var placesDock = new DockPanel();
        placesBorder.Child = placesDock;

        var placesHeader = new TextBlock();
        placesDock.Children.Add(placesHeader);
        DockPanel.SetDock(placesHeader, Dock.Top);
        placesHeader.Classes.Add("placesHeader");
        placesHeader.Bind(TextBlock.TextProperty, new Binding("PlacesHeader"));

        var placesList = new ListBox();
        placesDock.Children.Add(placesList);
        placesList.Classes.Add("places");
        placesList.SelectionMode = SelectionMode.Single;
        // The list's accessible name reuses the header text, so assistive tools announce the same
        // caption that is shown above it.
        placesList.Bind(AutomationProperties.NameProperty, new Binding("PlacesHeader"));
        placesList.Bind(ItemsControl.ItemsSourceProperty, new Binding("Places"));
        placesList.Bind(ListBox.SelectedItemProperty, new Binding("SelectedPlace") { Mode = BindingMode.TwoWay });
        // With horizontal scrolling disabled, long place labels stay within the 228-pixel column
        // instead of widening the list.
        ScrollViewer.SetHorizontalScrollBarVisibility(placesList, ScrollBarVisibility.Disabled);
        // The item container's DataContext is its place, so each ListBoxItem is announced by that
        // place's Label.
        placesList.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters = { new Setter(AutomationProperties.NameProperty, new Binding("Label")) }
        });
        // This template applies to PackComposerPlaceRow items; both lambda arguments are ignored
        // and a new row control is built for each item.
        placesList.ItemTemplate = new FuncDataTemplate<PackComposerPlaceRow>((_, _) => BuildPlaceRow());

        // Séparateur vertical
        var divider = new Border();
        root.Children.Add(divider);
        Grid.SetColumn(divider, 1);
        divider.Bind(Border.BackgroundProperty, divider.GetResourceObservable("Divider"));

        // Colonne droite : composition
        var compositionDock = new DockPanel();
        root.Children.Add(compositionDock);
        Grid.SetColumn(compositionDock, 2);

        var toolbar = new Border { Padding = new Thickness(14, 9, 14, 9) };
        compositionDock.Children.Add(toolbar);
        DockPanel.SetDock(toolbar, Dock.Top);

        var toolbarGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        toolbar.Child = toolbarGrid;

        var summary = new TextBlock();
        toolbarGrid.Children.Add(summary);
        Grid.SetColumn(summary, 0);
        summary.Bind(TextBlock.TextProperty, new Binding("CountText"));
        summary.Classes.Add("captionMedium");
        summary.VerticalAlignment = VerticalAlignment.Center;
        summary.Bind(TextBlock.ForegroundProperty, summary.GetResourceObservable("TextSecondary"));

        var checkButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        toolbarGrid.Children.Add(checkButtons);
        Grid.SetColumn(checkButtons, 1);

        var checkAll = new Button { Content = "Tout cocher" };
        checkButtons.Children.Add(checkAll);
        checkAll.Classes.Add("linkish");
        checkAll.Bind(Button.CommandProperty, new Binding("SelectVisibleCommand"));
        // Both buttons depend on HasVisibleRows for enablement, so neither can be clicked while
        // the visible list is empty.
        checkAll.Bind(Avalonia.Input.InputElement.IsEnabledProperty, new Binding("HasVisibleRows"));

        var uncheckAll = new Button { Content = "Tout décocher" };
        checkButtons.Children.Add(uncheckAll);
        uncheckAll.Classes.Add("linkish");
        uncheckAll.Bind(Button.CommandProperty, new Binding("ClearVisibleCommand"));
        uncheckAll.Bind(Avalonia.Input.InputElement.IsEnabledProperty, new Binding("HasVisibleRows"));

        var toolbarDivider = new Border { Height = 1 };
        compositionDock.Children.Add(toolbarDivider);
        DockPanel.SetDock(toolbarDivider, Dock.Top);
        toolbarDivider.Bind(Border.BackgroundProperty, toolbarDivider.GetResourceObservable("DividerSubtle"));

        // A plain Panel puts its children in the same space, which fills the rest of the dock
        // below the toolbar and its divider.
        var content = new Panel();
        compositionDock.Children.Add(content);

        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        content.Children.Add(scroller);
        // The scroller and the empty message share one Panel cell. They bind to HasVisibleRows and
        // !HasVisibleRows, so exactly one of them shows at a time.
        scroller.Bind(Visual.IsVisibleProperty, new Binding("HasVisibleRows"));

        var rows = new ItemsControl();
        scroller.Content = rows;
        rows.Bind(ItemsControl.ItemsSourceProperty, new Binding("VisibleRows"));
        // Rows are laid out in a plain StackPanel, which does not virtualize, so every visible row
        // gets its own control.
        rows.ItemsPanel = new FuncTemplate<Panel?>(() => BuildRowsPanel());
        // The template is picked by the item's runtime type, so PackComposerItemRow and
        // PackComposerGameRow entries can be mixed in VisibleRows and each gets its own layout.
        rows.DataTemplates.Add(new FuncDataTemplate<PackComposerItemRow>((_, _) => BuildItemRow()));
        rows.DataTemplates.Add(new FuncDataTemplate<PackComposerGameRow>((_, _) => BuildGameRow()));

        var emptyMessage = new TextBlock();
        content.Children.Add(emptyMessage);
        emptyMessage.Classes.Add("emptyList");
        emptyMessage.Bind(TextBlock.TextProperty, new Binding("EmptyText"));
        emptyMessage.Bind(Visual.IsVisibleProperty, new Binding("!HasVisibleRows"));

        return root;
    }

    private static Panel BuildRowsPanel() => new StackPanel();
    /// <summary>
    /// Both row builders pass null as the argument and cast the result to Control, so a result of
    /// any other type throws InvalidCastException when a row is created.
    /// </summary>
    private static Control BuildItemRow() => (Control)XamlClosure_23.Build_6(null!);
    private static Control BuildGameRow() => (Control)XamlClosure_23.Build_9(null!);
}
