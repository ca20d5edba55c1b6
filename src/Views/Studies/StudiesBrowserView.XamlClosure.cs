/*
 * Builds, by hand, the control trees used as item templates by the studies browser: two
 * StackPanels with 6-pixel spacing, a MoveFlowPanel with 4-pixel item and line spacing, and a
 * compact button whose class, command and caption come from the bound item. Each Build method
 * makes a new context from the service provider, records its new element as the intermediate root,
 * and sets properties between BeginInit and EndInit. The two helpers create binding values from
 * markup extensions by giving the shared context a target property for the duration of the
 * ProvideValue call.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Input.Platform;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Views.MoveList;

namespace Dallenex.Windows.Views.Studies;

/// <summary>
/// Vue « Études » — navigateur de la bibliothèque locale, avec tri (récent / titre /
/// camp).
/// </summary>
public partial class StudiesBrowserView : UserControl
{

    private partial class XamlClosure_38
    {
        /// <summary>
        /// Every call returns a fresh panel, so templated items never share an instance; Build_12
        /// produces an identical one.
        /// </summary>
        public static object Build_11(IServiceProvider serviceProvider)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<StudiesBrowserView> context = CreateContext(serviceProvider);
            context.IntermediateRoot = new StackPanel();
            object intermediateRoot = context.IntermediateRoot;
            ((ISupportInitialize)intermediateRoot).BeginInit();
            ((AvaloniaObject)intermediateRoot).SetValue(StackPanel.SpacingProperty, 6.0, BindingPriority.Template);
            ((ISupportInitialize)intermediateRoot).EndInit();
            return intermediateRoot;
        }

        public static object Build_12(IServiceProvider serviceProvider)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<StudiesBrowserView> context = CreateContext(serviceProvider);
            context.IntermediateRoot = new StackPanel();
            object intermediateRoot = context.IntermediateRoot;
            ((ISupportInitialize)intermediateRoot).BeginInit();
            ((AvaloniaObject)intermediateRoot).SetValue(StackPanel.SpacingProperty, 6.0, BindingPriority.Template);
            ((ISupportInitialize)intermediateRoot).EndInit();
            return intermediateRoot;
        }

        public static object Build_13(IServiceProvider serviceProvider)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<StudiesBrowserView> context = CreateContext(serviceProvider);
            context.IntermediateRoot = new MoveFlowPanel();
            object intermediateRoot = context.IntermediateRoot;
            ((ISupportInitialize)intermediateRoot).BeginInit();
            ((AvaloniaObject)intermediateRoot).SetValue(MoveFlowPanel.SpacingProperty, 4.0, BindingPriority.Template);
            ((AvaloniaObject)intermediateRoot).SetValue(MoveFlowPanel.LineSpacingProperty, (double?)4.0, BindingPriority.Template);
            ((ISupportInitialize)intermediateRoot).EndInit();
            return intermediateRoot;
        }

        /// <summary>
        /// Builds one clickable move entry: a quiet button, padded 4 by 2 with no minimum height,
        /// wrapping a monospaced caption.
        /// </summary>
        public static object Build_14(IServiceProvider serviceProvider)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<StudiesBrowserView> context = CreateContext(serviceProvider);
            var button = new Button();
            context.IntermediateRoot = button;
            ((ISupportInitialize)button).BeginInit();
            // Pushing the button as parent lets the bindings created below resolve against it;
            // each PushParent is matched by a PopParent in reverse order at the end, and the
            // pushes and pops must stay balanced.
            context.PushParent(button);
            button.Padding = new Thickness(4.0, 2.0, 4.0, 2.0);
            button.MinHeight = 0.0;
            button.Classes.Add("quiet");

            CompiledBinding currentBinding = ProvideCompiledBinding(context, "class:courant", CompiledAvaloniaXaml.XamlIlHelpers.lps());
            // The "courant" class is added or removed as the bound value changes, rather than
            // fixed once.
            StyledElementExtensions.BindClass(button, "courant", currentBinding, null);

            CompiledBinding commandBinding = ProvideCompiledBinding(context, Button.CommandProperty, CompiledAvaloniaXaml.XamlIlHelpers.lpv());
            button.Bind(Button.CommandProperty, commandBinding);

            var label = new TextBlock();
            ((ISupportInitialize)label).BeginInit();
            // The label becomes the button's content before its own bindings are set up, so it is
            // already inside the button when they are created.
            button.Content = label;
            context.PushParent(label);

            CompiledBinding textBinding = ProvideCompiledBinding(context, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.lpy());
            label.Bind(TextBlock.TextProperty, textBinding);

            // Dynamic resources keep the caption's size and font in step with later changes to
            // those resource keys.
            BindingBase fontSize = ProvideDynamicResource(context, TextBlock.FontSizeProperty, "FontSizeCaption");
            label.Bind(TextBlock.FontSizeProperty, fontSize);

            BindingBase fontFamily = ProvideDynamicResource(context, TextBlock.FontFamilyProperty, "FontMono");
            label.Bind(TextBlock.FontFamilyProperty, fontFamily);

            context.PopParent();
            ((ISupportInitialize)label).EndInit();
            context.PopParent();
            ((ISupportInitialize)button).EndInit();
            return button;
        }

        /// <summary>
        /// Wraps a single INPC-observed property in a compiled binding path and resolves it for the
        /// given target property.
        /// </summary>
        private static CompiledBinding ProvideCompiledBinding(
            CompiledAvaloniaXaml.XamlIlContext.Context<StudiesBrowserView> context,
            object targetProperty,
            IPropertyInfo property)
        {
            var extension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            context.ProvideTargetProperty = targetProperty;
            CompiledBinding binding = extension.ProvideValue(context);
            // Clearing the target after use keeps a later ProvideValue on the same context from
            // seeing this property.
            context.ProvideTargetProperty = null;
            return binding;
        }

        private static BindingBase ProvideDynamicResource(
            CompiledAvaloniaXaml.XamlIlContext.Context<StudiesBrowserView> context,
            object targetProperty,
            string resourceKey)
        {
            var extension = new DynamicResourceExtension(resourceKey);
            context.ProvideTargetProperty = targetProperty;
            BindingBase binding = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            return binding;
        }
    }
}
