/*
 * Builds, in code, the tiles the settings view uses to offer board themes. Tiles flow left to
 * right in a wrapping panel. Each tile is a button whose bindings read Id, Cells, Texture,
 * IsSelected, IsNotSelected and Label from its data context, and whose clicks go to
 * OnBoardThemeClick. Its 80-pixel preview layers a 4×4 grid of coloured squares, the theme's
 * texture, a muted outline and, while selected, an accent frame with a check badge.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Threading;
using Dallenex.Windows.Theme;

namespace Dallenex.Windows.Views.Settings;

public partial class SettingsView : UserControl
{
    private static Panel BuildBoardThemesPanel()
    {
        var panel = new WrapPanel();
        // Template priority outranks style setters but still yields to a local value set on the
        // panel.
        panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        return panel;
    }

    private Control BuildBoardThemeTile()
    {
        var button = new Button
        {
            Padding = new Thickness(4),
            Margin = new Thickness(0, 0, 8, 8),
            Width = 96
        };
        button.Classes.Add("tile");
        // Tag holds the theme's Id, the only per-theme value placed on the button itself.
        button.Bind(Control.TagProperty, new Binding("Id"));
        // Listening on both direct and bubbling routes lets a click raised on the button or one
        // bubbling up through it reach the handler.
        button.AddHandler(Button.ClickEvent, OnBoardThemeClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var content = new StackPanel { Spacing = 5 };
        button.Content = content;

        // Children added later draw on top, so the order below sets the stacking: squares,
        // texture, outline, selection frame, badge.
        var preview = new Panel { Width = 80, Height = 80 };
        content.Children.Add(preview);

        var squaresBorder = new Border
        {
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true
        };
        preview.Children.Add(squaresBorder);

        var squares = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(BuildBoardPreviewPanel),
            ItemTemplate = new FuncDataTemplate<SquareCell>((_, _) => BuildSquareCell())
        };
        squares.Bind(ItemsControl.ItemsSourceProperty, new Binding("Cells"));
        squaresBorder.Child = squares;

        var imageBorder = new Border
        {
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true
        };
        preview.Children.Add(imageBorder);

        // Uniform keeps the texture's aspect ratio. While Texture is null the image draws nothing
        // and the squares stay visible.
        var image = new Image { Stretch = Stretch.Uniform };
        // Raw keeps the decorative preview image out of the control and content views of the
        // automation tree.
        AutomationProperties.SetAccessibilityView(image, AccessibilityView.Raw);
        image.Bind(Image.SourceProperty, new Binding("Texture"));
        // The texture is scaled into an 80-pixel box, so smoother resampling keeps it from looking
        // jagged.
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
        imageBorder.Child = image;

        var outline = new Border
        {
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1)
        };
        // A resource observable rather than a one-time lookup repaints the border whenever the
        // BorderMuted resource changes, for example when the app theme switches.
        outline.Bind(Border.BorderBrushProperty, outline.GetResourceObservable("BorderMuted"));
        preview.Children.Add(outline);

        var selectionFrame = new Border
        {
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(2.5)
        };
        selectionFrame.Bind(Border.BorderBrushProperty, selectionFrame.GetResourceObservable("Accent"));
        // The frame, badge and accent label all follow the same IsSelected flag, so they appear
        // and vanish together.
        selectionFrame.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        preview.Children.Add(selectionFrame);

        var badge = new Grid
        {
            Width = 16,
            Height = 16,
            Margin = new Thickness(3),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top
        };
        badge.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        preview.Children.Add(badge);

        var badgeDot = new Ellipse();
        badgeDot.Bind(Shape.FillProperty, badgeDot.GetResourceObservable("Accent"));
        badge.Children.Add(badgeDot);

        var check = new IconView
        {
            Icon = "IconCheckmark",
            Size = 10,
            StrokeThickness = 3,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF)
        };
        badge.Children.Add(check);

        // Two labels carry the same text and differ only in foreground. IsNotSelected and
        // IsSelected decide which one shows.
        var label = new TextBlock();
        label.Classes.Add("tileLabel");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Bind(Visual.IsVisibleProperty, new Binding("IsNotSelected"));
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("TextMuted"));
        content.Children.Add(label);

        var selectedLabel = new TextBlock();
        selectedLabel.Classes.Add("tileLabel");
        selectedLabel.Bind(TextBlock.TextProperty, new Binding("Label"));
        selectedLabel.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        selectedLabel.Bind(TextBlock.ForegroundProperty, selectedLabel.GetResourceObservable("Accent"));
        content.Children.Add(selectedLabel);

        return button;
    }

    /// <summary>Une case de la vignette, peinte du pinceau Fill de sa SquareCell.</summary>
    private static Control BuildSquareCell()
    {
        var cell = new Border();
        cell.Bind(Border.BackgroundProperty, new Binding("Fill"));
        return cell;
    }

    private static Panel BuildBoardPreviewPanel()
    {
        var grid = new UniformGrid();
        // With both counts fixed at 4, sixteen cells fill the grid. In the 80-pixel preview each
        // square is 80 / 4 = 20 pixels on a side.
        grid.SetValue(UniformGrid.RowsProperty, 4, BindingPriority.Template);
        grid.SetValue(UniformGrid.ColumnsProperty, 4, BindingPriority.Template);
        return grid;
    }
}
