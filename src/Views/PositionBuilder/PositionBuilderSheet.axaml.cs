/*
 * Builds, in code, the control and data templates that the position builder sheet uses, and
 * handles pasting position text from the clipboard. The templates are static, so every sheet
 * shares one instance of each, and each build call makes fresh controls. Several templates take
 * brushes or sizes from resources through observables, so those values follow changes to the
 * resources. The paste handler copies clipboard text into FenBox, passes it to _model.TryLoadFen,
 * and passes the negated result to SetFenInvalid.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Dallenex.Windows.Theme;
namespace Dallenex.Windows.Views.PositionBuilder;
public partial class PositionBuilderSheet : UserControl
{
    /// <summary>
    /// Passes only the background, border brush, border thickness and corner radius through to a
    /// Border, and stretches the content to fill it.
    /// </summary>
    static readonly IControlTemplate PlainContentTemplate = new FuncControlTemplate<ContentControl>((_, _) => new Border
    {
        [!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
        [!Border.BorderBrushProperty] = new TemplateBinding(TemplatedControl.BorderBrushProperty),
        [!Border.BorderThicknessProperty] = new TemplateBinding(TemplatedControl.BorderThicknessProperty),
        [!Border.CornerRadiusProperty] = new TemplateBinding(TemplatedControl.CornerRadiusProperty),
        Child = new ContentPresenter
        {
            [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        }
    });

    /// <summary>
    /// Unlike the plain template, this one takes its border brush from the Border resource rather
    /// than from the control, and fixes the border thickness at 1.
    /// </summary>
    static readonly IControlTemplate SegmentTemplate = new FuncControlTemplate<ContentControl>((_, scope) =>
    {
        var segment = new Border
        {
            Name = "PART_Seg",
            [!Border.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
            BorderThickness = new Thickness(1),
            Child = new ContentPresenter
            {
                [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
                [!ContentPresenter.ForegroundProperty] = new TemplateBinding(TemplatedControl.ForegroundProperty),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        // Registers the border under PART_Seg so that lookups by name inside the template's scope
        // can find it.
        scope.Register("PART_Seg", segment);
        segment.Bind(Border.BorderBrushProperty, segment.GetResourceObservable("Border"));
        return segment;
    });

    /// <summary>
    /// The message text uses a fixed color rather than a resource, so it does not follow the theme
    /// brushes.
    /// </summary>
    static readonly IDataTemplate ValidationLineTemplate = new FuncDataTemplate<ValidationLine>((_, _) =>
    {
        var text = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(nameof(ValidationLine.Message)),
            Foreground = new ImmutableSolidColorBrush(0xFFFF9F0A),
            TextWrapping = TextWrapping.Wrap
        };
        text.Bind(TextBlock.FontSizeProperty, text.GetResourceObservable("FontSizeCaption"));
        return text;
    });

    static readonly ITemplate<Panel?> PaletteItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 4
    });

    /// <summary>
    /// The template is typed as object, so every binding is a string path resolved at run time;
    /// items are expected to expose Activate, NomAccessible, Tooltip, IsSelected, Image and
    /// IsEraser.
    /// </summary>
    static readonly IDataTemplate PaletteButtonTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        var button = new Button
        {
            [!Button.CommandProperty] = new Binding("Activate"),
            [!AutomationProperties.NameProperty] = new Binding("NomAccessible"),
            [!ToolTip.TipProperty] = new Binding("Tooltip")
        };
        button.Classes.Add("palette");
        button.BindClass("selected", new Binding("IsSelected"), null);
        // The image shows when IsEraser is false and the eraser icon shows when it is true, so
        // each item shows exactly one of the two.
        var image = new Image
        {
            [!Image.SourceProperty] = new Binding("Image"),
            Margin = new Thickness(3),
            [!Visual.IsVisibleProperty] = new Binding("!IsEraser")
        };
        // Marked raw so the automation tree skips the image and leaves the button's bound name to
        // describe it.
        AutomationProperties.SetAccessibilityView(image, AccessibilityView.Raw);
        var eraser = new IconView
        {
            Icon = "IconEraser",
            Size = 16,
            [!Visual.IsVisibleProperty] = new Binding("IsEraser"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        eraser.Bind(IconView.ForegroundProperty, eraser.GetResourceObservable("TextSecondary"));
        // A Panel places both children in the same cell, overlaid.
        button.Content = new Panel { Children = { image, eraser } };
        return button;
    });

    static readonly ITemplate<Panel?> ButtonRowItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 4
    });

    static readonly ITemplate<Panel?> StackedItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel
    {
        Spacing = 3
    });

    async void PasteFen_Click(object? sender, RoutedEventArgs e)
    {
        IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        string? text = clipboard is null ? null : await clipboard.TryGetTextAsync();
        // The handler stops here if there is no top level, no clipboard or no text; an empty
        // string still goes on to the box and the loader.
        if (text is null) return;
        FenBox.Text = text;
        // The error state follows the load result, since a valid text may already match the box.
        SetFenInvalid(!_model.TryLoadFen(text));
    }
}
