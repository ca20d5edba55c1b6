/*
 * Builds one clickable tile for a piece-style picker: a button whose data context supplies Id,
 * SquareBrush, KingImage, KnightImage, DisplayName and the IsSelected and IsNotSelected flags. The
 * tile stacks a 96×56 preview above a name caption. The preview overlays a backdrop, two piece
 * images, a muted frame, and an accent frame plus a check badge that show only while the item is
 * selected. Clicks go to OnPieceStyleClick on the context's root object, and theme brushes and the
 * caption font size are bound to resources, so they follow changes to those resources.
 */
namespace Dallenex.Windows.Views.Settings
{
    using System;
    using Avalonia;
    using Avalonia.Automation;
    using Avalonia.Controls;
    using Avalonia.Controls.Shapes;
    using Avalonia.Data;
    using Avalonia.Interactivity;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;
    using Dallenex.Windows.Theme;

    public partial class SettingsView : UserControl
    {
        private partial class XamlClosure_29
        {
            public static object Build_12(IServiceProvider provider)
            {
                // The context supplies RootObject, which owns the click handler wired to the tile
                // below.
                var context = CreateContext(provider);

                // tile styling
                var tile = new Button
                {
                    Padding = new Thickness(4),
                    // gap between tiles
                    Margin = new Thickness(0, 0, 8, 8),
                    // fixed tile width
                    Width = 112
                };
                tile.Classes.Add("tile");
                // Copies the item's Id onto the tile's Tag, so each tile carries an identifier
                // that can be read from the clicked control.
                tile.Bind(Control.TagProperty, new Binding("Id"));
                // The handler runs for clicks raised on the tile itself or bubbling up from its
                // content; because the last argument is false, it is skipped once another handler
                // has marked the event handled.
                tile.AddHandler(Button.ClickEvent, context.RootObject.OnPieceStyleClick, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);

                // The tile is 112 wide with 4 padding on each side, which leaves 104 for content,
                // so the 96-wide preview fits with room to spare.
                var content = new StackPanel { Spacing = 5 };
                tile.Content = content;

                // composed preview: backdrop with two preview images side by side
                var preview = new Panel
                {
                    Width = 96,
                    Height = 56
                };
                content.Children.Add(preview);

                // backdrop
                var backdrop = new Border { CornerRadius = new CornerRadius(6) };
                // A Panel draws its children over one another in insertion order, so this backdrop
                // sits at the bottom and the badge, added last, is drawn on top.
                preview.Children.Add(backdrop);
                backdrop.Bind(Border.BackgroundProperty, new Binding("SquareBrush"));

                // A margin of 6 inside the 56-high preview leaves 44 units, which matches the 44
                // image height, so both images fill the inner height exactly.
                var images = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 2,
                    Margin = new Thickness(6),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                preview.Children.Add(images);

                var firstImage = new Image();
                images.Children.Add(firstImage);
                // Raw keeps this decorative image out of the automation control and content views;
                // the caption below carries the readable name.
                AutomationProperties.SetAccessibilityView(firstImage, AccessibilityView.Raw);
                firstImage.Bind(Image.SourceProperty, new Binding("KingImage"));
                firstImage.Stretch = Stretch.Uniform;
                firstImage.Height = 44;

                var secondImage = new Image();
                images.Children.Add(secondImage);
                AutomationProperties.SetAccessibilityView(secondImage, AccessibilityView.Raw);
                secondImage.Bind(Image.SourceProperty, new Binding("KnightImage"));
                secondImage.Stretch = Stretch.Uniform;
                secondImage.Height = 44;

                // frame
                var frame = new Border
                {
                    CornerRadius = new CornerRadius(6),
                    BorderThickness = new Thickness(1)
                };
                preview.Children.Add(frame);
                frame.Bind(Border.BorderBrushProperty, frame.GetResourceObservable("BorderMuted"));

                // selection frame, visible when this piece is the chosen style
                var selectionFrame = new Border
                {
                    CornerRadius = new CornerRadius(6),
                    BorderThickness = new Thickness(2.5)
                };
                // Added after the muted frame so that, when visible, the 2.5-wide accent border is
                // drawn over the 1-wide one.
                preview.Children.Add(selectionFrame);
                selectionFrame.Bind(Border.BorderBrushProperty, selectionFrame.GetResourceObservable("Accent"));
                selectionFrame.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));

                // check badge — only for the chosen piece
                var badge = new Grid
                {
                    Width = 15,
                    Height = 15,
                    Margin = new Thickness(3),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top
                };
                preview.Children.Add(badge);
                badge.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));

                var badgeBackground = new Ellipse();
                badge.Children.Add(badgeBackground);
                badgeBackground.Bind(Shape.FillProperty, badgeBackground.GetResourceObservable("Accent"));

                var checkmark = new IconView();
                badge.Children.Add(checkmark);
                checkmark.Icon = "IconCheckmark";
                checkmark.Size = 9;
                checkmark.StrokeThickness = 3;
                checkmark.HorizontalAlignment = HorizontalAlignment.Center;
                checkmark.VerticalAlignment = VerticalAlignment.Center;
                // uint.MaxValue sets every ARGB channel to 255, giving an opaque white check on
                // the accent circle.
                checkmark.Foreground = new ImmutableSolidColorBrush(uint.MaxValue);

                // piece name while not selected
                var label = new TextBlock();
                // This caption and the next differ only in colour and visibility flag; exactly one
                // shows only while the item keeps IsNotSelected the opposite of IsSelected,
                // otherwise both or neither appear.
                content.Children.Add(label);
                label.Classes.Add("tileLabel");
                label.Bind(TextBlock.FontSizeProperty, label.GetResourceObservable("FontSizeCaption"));
                label.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
                label.Bind(Visual.IsVisibleProperty, new Binding("IsNotSelected"));
                label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("TextMuted"));

                // piece name while selected
                var selectedLabel = new TextBlock();
                content.Children.Add(selectedLabel);
                selectedLabel.Classes.Add("tileLabel");
                selectedLabel.Bind(TextBlock.FontSizeProperty, selectedLabel.GetResourceObservable("FontSizeCaption"));
                selectedLabel.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
                selectedLabel.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
                selectedLabel.Bind(TextBlock.ForegroundProperty, selectedLabel.GetResourceObservable("Accent"));

                // The string-path bindings above resolve against whatever data context the
                // returned tile receives.
                return tile;
            }
        }
    }
}
