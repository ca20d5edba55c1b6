/*
 * Builds in code the visual tree for one shortcut row of the settings view: a table row with a
 * marker dot, the shortcut's name, and a key area that switches between a button listing the key
 * caps and a recording prompt with a cancel button. Build_13 resolves the SettingsView from the
 * service provider's IRootObjectProvider so it can attach the two buttons' Click events to the
 * view's handlers, and RootProvider is one provider that supplies that view. Build_14 and Build_15
 * run through the templates of Build_13's ItemsControl to make the horizontal caps panel and each
 * cap. Row data comes from bindings on the row's data context, and colours and sizes come from
 * named resources.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Theme;

namespace Dallenex.Windows.Views.Settings;

public partial class SettingsView : UserControl
{
    private partial class XamlClosure_29
    {
        public static object Build_13(IServiceProvider serviceProvider)
        {
            // The provider must answer IRootObjectProvider with a SettingsView as its root; if
            // GetService returns null, reading RootObject throws, and if the root is another type,
            // the cast throws.
            var view = (SettingsView)((IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!).RootObject;

            // Stacks the row above its divider, so each row draws its own separator below itself.
            var root = new StackPanel();

            var row = new Border();
            row.Classes.Add("tableRow");
            root.Children.Add(row);

            // Column 0 is a fixed 24 pixels for the dot, column 1 is a star column that gives the
            // label the leftover width, and column 2 is Auto and sizes to the key area.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(24, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)
                },
                MinHeight = 36,
                Margin = new Thickness(0, 0, 16, 0)
            };
            row.Child = grid;

            var modifiedDot = new Avalonia.Controls.Shapes.Ellipse
            {
                Width = 5,
                Height = 5,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(modifiedDot, 0);
            modifiedDot.Bind(Visual.IsVisibleProperty, new Binding("IsCustom"));
            // GetResourceObservable follows resource lookup, so the fill changes when the Accent
            // resource changes, for example on a theme switch.
            modifiedDot.Bind(Avalonia.Controls.Shapes.Shape.FillProperty, modifiedDot.GetResourceObservable("Accent"));
            grid.Children.Add(modifiedDot);

            var label = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(label, 1);
            label.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            label.Bind(TextBlock.FontSizeProperty, label.GetResourceObservable("FontSizeBody"));
            label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("TextPrimary"));
            grid.Children.Add(label);

            var keysButton = new Button
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            // The key button and recordingBorder both sit in column 2. Their visibility comes from
            // IsNotRecording and IsRecording, so only one shows when those two values are
            // opposite.
            Grid.SetColumn(keysButton, 2);
            keysButton.Classes.Add("keycaps");
            // An empty binding path puts the whole row item in Tag, which lets OnStartRecording
            // reach that item through the sender.
            keysButton.Bind(Control.TagProperty, new Binding());
            keysButton.Bind(Visual.IsVisibleProperty, new Binding("IsNotRecording"));
            keysButton.Click += view.OnStartRecording;
            grid.Children.Add(keysButton);

            // Each string in Caps becomes one cap from Build_15 inside the panel from Build_14,
            // and both templates get the same serviceProvider.
            var keys = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel>(() => (Panel)Build_14(serviceProvider)),
                ItemTemplate = new FuncDataTemplate<string>((_, _) => (Control)Build_15(serviceProvider))
            };
            keys.Bind(ItemsControl.ItemsSourceProperty, new Binding("Caps"));
            keysButton.Content = keys;

            var recordingBorder = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 4, 10, 4),
                VerticalAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(1)
            };
            Grid.SetColumn(recordingBorder, 2);
            recordingBorder.Bind(Border.BorderBrushProperty, recordingBorder.GetResourceObservable("AccentRing"));
            recordingBorder.Bind(Border.BackgroundProperty, recordingBorder.GetResourceObservable("AccentWash"));
            recordingBorder.Bind(Visual.IsVisibleProperty, new Binding("IsRecording"));
            grid.Children.Add(recordingBorder);

            var recordingPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };
            recordingBorder.Child = recordingPanel;

            var prompt = new TextBlock
            {
                FontWeight = FontWeight.Medium,
                FontStyle = FontStyle.Italic,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The localization extension may return a binding, which is bound so the text follows
            // it, or a plain value, which is set once as text. A null result leaves Text null.
            object? promptText = new TExtension("Reglages.AppuyezTouche").ProvideValue(serviceProvider);
            if (promptText is BindingBase promptBinding)
                prompt.Bind(TextBlock.TextProperty, promptBinding);
            else
                prompt.Text = promptText?.ToString();
            prompt.Bind(TextBlock.FontSizeProperty, prompt.GetResourceObservable("FontSizeCaption"));
            prompt.Bind(TextBlock.ForegroundProperty, prompt.GetResourceObservable("TextMuted"));
            recordingPanel.Children.Add(prompt);

            var cancelButton = new Button
            {
                Padding = new Thickness(2)
            };
            cancelButton.Classes.Add("keycaps");
            // Clicking cancel goes to the view's handler. This button only shows while
            // recordingBorder is visible.
            cancelButton.Click += view.OnCancelRecording;
            recordingPanel.Children.Add(cancelButton);

            var cancelIcon = new IconView
            {
                Icon = "IconXmarkCircleFill",
                Size = 12
            };
            cancelIcon.Bind(IconView.ForegroundProperty, cancelIcon.GetResourceObservable("TextMuted"));
            cancelButton.Content = cancelIcon;

            // A 1-pixel line indented 16 from the left, so it does not reach the row's left edge.
            var divider = new Border
            {
                Height = 1,
                Margin = new Thickness(16, 0, 0, 0)
            };
            divider.Bind(Border.BackgroundProperty, divider.GetResourceObservable("DividerSubtle"));
            root.Children.Add(divider);

            return root;
        }

        /// <summary>One key cap of a shortcut: the item is the cap's text.</summary>
        public static object Build_15(IServiceProvider serviceProvider)
        {
            var cap = new Border { CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 1, 6, 1) };
            cap.Bind(Border.BackgroundProperty, cap.GetResourceObservable("BackgroundElevated"));
            var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            // The "." path binds to the item itself, which here is the cap's string.
            text.Bind(TextBlock.TextProperty, new Binding("."));
            text.Bind(TextBlock.FontFamilyProperty, text.GetResourceObservable("FontMono"));
            text.Bind(TextBlock.FontSizeProperty, text.GetResourceObservable("FontSizeCaption"));
            text.Bind(TextBlock.ForegroundProperty, text.GetResourceObservable("TextSecondary"));
            cap.Child = text;
            return cap;
        }

        private sealed record Context(SettingsView RootObject);

        /// <summary>
        /// Resolves the root SettingsView in the same way as Build_13 and has the same failure
        /// cases.
        /// </summary>
        private static Context CreateContext(IServiceProvider provider) =>
            new((SettingsView)((IRootObjectProvider)provider.GetService(typeof(IRootObjectProvider))!).RootObject);

        /// <summary>Gives the row builders the view as their root object.</summary>
        public sealed class RootProvider(SettingsView view) : IServiceProvider, IRootObjectProvider
        {
            public object RootObject => view;
            public object IntermediateRootObject => view;
            /// <summary>
            /// Any request for a service other than IRootObjectProvider gets null.
            /// </summary>
            public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
        }

        public static object Build_14(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            // These values go in at Template priority and not as local values, so a local value
            // set on the panel later takes precedence over them.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 3.0, BindingPriority.Template);
            return panel;
        }
    }
}
