namespace Dallenex.Windows.Views.Inspector
{
	using System;
	using Avalonia;
	using Avalonia.Controls;
	using Avalonia.Controls.Shapes;
	using Avalonia.Controls.Templates;
	using Avalonia.Data;
	using Avalonia.Data.Core;
	using Avalonia.Input;
	using Avalonia.Interactivity;
	using Avalonia.Layout;
	using Avalonia.Markup.Xaml;
	using Avalonia.Markup.Xaml.MarkupExtensions;
	using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
	using Avalonia.Media;

	partial class AnalysisPanel : 
		global::Avalonia.Controls.UserControl
	{
		private partial class XamlClosure_9
		{
			public static Object Build_6(global::System.IServiceProvider provider)
			{
				return new WrapPanel { Orientation = Orientation.Horizontal };
			}

			public static Object Build_7(global::System.IServiceProvider provider)
			{
				return new StackPanel { Spacing = 2 };
			}

			public static Object Build_8(global::System.IServiceProvider provider)
			{
				var root = GetRoot(provider);

				var row = new Border();
				row.Classes.Add("altRow");
				row.BindClass("actif", CreateBinding(provider, CompiledAvaloniaXaml.XamlIlHelpers.jwh()), null);
				row.AddHandler(InputElement.PointerPressedEvent, new EventHandler<PointerPressedEventArgs>(root.OnAltRowPressed), RoutingStrategies.Direct | RoutingStrategies.Bubble);
				row.AddHandler(InputElement.PointerEnteredEvent, new EventHandler<PointerEventArgs>(root.OnAltRowEntered), RoutingStrategies.Direct | RoutingStrategies.Bubble);
				row.AddHandler(InputElement.PointerExitedEvent, new EventHandler<PointerEventArgs>(root.OnAltRowExited), RoutingStrategies.Direct | RoutingStrategies.Bubble);

				var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto") };
				row.Child = grid;

				var marker = new Ellipse
				{
					Width = 6,
					Height = 6,
				};
				grid.Children.Add(marker);
				marker.Bind(Shape.FillProperty, CreateBinding(provider, CompiledAvaloniaXaml.XamlIlHelpers.jwk()));
				marker.VerticalAlignment = VerticalAlignment.Center;
				marker.Margin = new Thickness(0, 0, 8, 0);

				var label = new TextBlock();
				grid.Children.Add(label);
				Grid.SetColumn(label, 1);
				label.Bind(TextBlock.TextProperty, CreateBinding(provider, CompiledAvaloniaXaml.XamlIlHelpers.jwn()));
				label.Bind(Visual.IsVisibleProperty, CreateBinding(provider, CompiledAvaloniaXaml.XamlIlHelpers.jwp()));
				label.Bind(TextBlock.FontSizeProperty, label.GetResourceObservable("FontSizeCaption"));
				label.FontWeight = FontWeight.SemiBold;
				label.FontStyle = FontStyle.Italic;
				label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("Accent"));
				label.VerticalAlignment = VerticalAlignment.Center;
				label.Margin = new Thickness(0, 0, 6, 0);

				var moves = new ItemsControl();
				grid.Children.Add(moves);
				Grid.SetColumn(moves, 2);
				moves.Bind(ItemsControl.ItemsSourceProperty, CreateBinding(provider, CompiledAvaloniaXaml.XamlIlHelpers.jwr()));
				moves.ItemTemplate = root.FindResource("GabaritCoup") as IDataTemplate;
				moves.VerticalAlignment = VerticalAlignment.Center;
				moves.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)Build_9(provider));

				var badge = new Border();
				grid.Children.Add(badge);
				Grid.SetColumn(badge, 3);
				badge.Bind(Visual.IsVisibleProperty, CreateBinding(provider, CompiledAvaloniaXaml.XamlIlHelpers.jww()));
				badge.Bind(Border.BackgroundProperty, CreateBinding(provider, CompiledAvaloniaXaml.XamlIlHelpers.jwz()));
				badge.CornerRadius = new CornerRadius(3, 3, 3, 3);
				badge.Padding = new Thickness(5, 1, 5, 1);
				badge.Margin = new Thickness(8, 0, 0, 0);
				badge.VerticalAlignment = VerticalAlignment.Center;

				var badgeText = new TextBlock();
				badge.Child = badgeText;
				badgeText.Bind(TextBlock.TextProperty, CreateBinding(provider, CompiledAvaloniaXaml.XamlIlHelpers.jxc()));
				badgeText.Bind(TextBlock.FontSizeProperty, badgeText.GetResourceObservable("FontSizeCaption"));
				badgeText.FontWeight = FontWeight.SemiBold;
				badgeText.FontFamily = new FontFamily("Cascadia Mono,Consolas,monospace");
				badgeText.Bind(TextBlock.ForegroundProperty, CreateBinding(provider, CompiledAvaloniaXaml.XamlIlHelpers.jxf()));

				return row;
			}

			public static Object Build_9(global::System.IServiceProvider provider)
			{
				var panel = new WholeMovesPanel();
				panel.Bind(WholeMovesPanel.ForceEllipsisProperty, CreateBinding(provider, CompiledAvaloniaXaml.XamlIlHelpers.jwu()));
				return panel;
			}

			private static AnalysisPanel GetRoot(IServiceProvider provider)
			{
				var rootProvider = (IRootObjectProvider)provider.GetService(typeof(IRootObjectProvider))!;
				return (AnalysisPanel)rootProvider.RootObject;
			}

			private static CompiledBindingExtension CreateBinding(IServiceProvider provider, IPropertyInfo property)
			{
				var path = new CompiledBindingPathBuilder()
					.Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
					.Build();
				return new CompiledBindingExtension(path).ProvideValue(provider);
			}
		}
	}
}
