/*
 * Builds the Insights view's stat cards in code: a few static item-panel templates choose how item
 * lists are laid out, and a data template turns each item into a bordered card. The card reads its
 * text, brushes and visibility flags from named bindings on the item, and takes its fonts and
 * muted colours from theme resources via UseResource. The card is a vertical stack of title, large
 * value and a horizontal footer holding caption, secondary text and note.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dallenex.Windows.Views.Insights;

public partial class InsightsView : UserControl
{
    // ------------------------------------------------------------------ item panels
    static readonly ITemplate<Panel?> StatRowPanel = new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 1 });
    /// <summary>
    /// Each FuncTemplate builds a new panel every time it is used, so no two item controls share a
    /// panel instance; the left and right lists are identical stacks spaced 3.
    /// </summary>
    static readonly ITemplate<Panel?> LeftListPanel = new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 3 });
    static readonly ITemplate<Panel?> RightListPanel = new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 3 });
    /// <summary>
    /// A UniformGrid with Rows = 1 puts every item in one row of equal-width cells.
    /// </summary>
    static readonly ITemplate<Panel?> BottomRowPanel = new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 1 });
    static readonly ITemplate<Panel?> DetailListPanel = new FuncTemplate<Panel?>(() => new StackPanel { Spacing = 8 });

    // ------------------------------------------------------------------ stat card
    static readonly IDataTemplate StatCardTemplate = new FuncDataTemplate<object>((_, _) =>
    {
        // A margin of 3 on each side leaves a gap of 6 between neighbouring cards in a one-row
        // grid.
        var card = new Border
        {
            Margin = new Thickness(3, 0, 3, 0),
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(0.5),
        };
        // Bindings by name resolve against the card's DataContext; the template ignores its item
        // argument and accepts any object, so any item exposing these property names can be shown.
        card.Bind(Border.BackgroundProperty, new Binding("CardBackground"));
        card.Bind(Border.BorderBrushProperty, new Binding("CardBorder"));

        var body = new StackPanel { Spacing = 6 };
        card.Child = body;

        var kicker = new TextBlock();
        kicker.Bind(TextBlock.TextProperty, new Binding("Title"));
        kicker.Classes.Add("sectionKicker");
        body.Children.Add(kicker);

        var value = new TextBlock();
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        // The display size comes from a resource lookup, not a fixed number, so it follows the
        // theme.
        UseResource(value, TextBlock.FontSizeProperty, "FontSizeDisplay");
        value.FontWeight = FontWeight.Bold;
        value.Bind(TextBlock.ForegroundProperty, new Binding("ValueBrush"));
        body.Children.Add(value);

        var footer = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        body.Children.Add(footer);

        var caption = new TextBlock();
        caption.Bind(TextBlock.TextProperty, new Binding("Caption"));
        UseResource(caption, TextBlock.FontFamilyProperty, "FontMono");
        UseResource(caption, TextBlock.FontSizeProperty, "FontSizeCaption");
        UseResource(caption, TextBlock.ForegroundProperty, "TextTertiary");
        footer.Children.Add(caption);

        var secondary = new TextBlock();
        secondary.Bind(TextBlock.TextProperty, new Binding("Secondary"));
        // When HasSecondary is false the text is hidden and takes no space in the footer row.
        secondary.Bind(Visual.IsVisibleProperty, new Binding("HasSecondary"));
        UseResource(secondary, TextBlock.FontFamilyProperty, "FontMono");
        UseResource(secondary, TextBlock.FontSizeProperty, "FontSizeCaption");
        UseResource(secondary, TextBlock.ForegroundProperty, "TextTertiary");
        footer.Children.Add(secondary);

        var note = new TextBlock();
        note.Bind(TextBlock.TextProperty, new Binding("Note"));
        note.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
        UseResource(note, TextBlock.FontSizeProperty, "FontSizeCaption");
        // Unlike the two mono captions, the note keeps the default font family; centring places it
        // in the middle of the footer row's height.
        note.VerticalAlignment = VerticalAlignment.Center;
        UseResource(note, TextBlock.ForegroundProperty, "TextMuted");
        footer.Children.Add(note);

        return card;
    });

    /// <summary>
    /// Binds to the resource's observable, which supplies the current value and pushes new values
    /// when the resource changes or the control's place in the tree changes.
    /// </summary>
    static void UseResource(Control target, AvaloniaProperty property, string key)
        => target.Bind(property, target.GetResourceObservable(key));
}
