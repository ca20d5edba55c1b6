/*
 * Builds the visual for one lot entry in code, with no markup, and binds its parts to properties
 * of the row's DataContext. Pointer, context and drag-drop events from the row go to handlers on
 * this view. Theme colours and sizes come from resource observables, so they update when the
 * resources change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Dallenex.Windows.Theme;

namespace Dallenex.Windows.Views.Exercises;

public partial class ExercisesBrowserView : UserControl
{
	// Lot row template: icon, name and caption on one line, with a thin
	// progress bar below that is shown only when the lot has progress.
	private Control BuildLotRow()
	{
		var row = new Border();
		row.Classes.Add("lotRow");
		// Each call registers its own handlers, so every built row reports its events to the same
		// view methods.
		row.AddHandler(Control.ContextRequestedEvent, OnLotContext);
		row.AddHandler(InputElement.PointerPressedEvent, OnLotPointerPressed);
		row.AddHandler(InputElement.PointerMovedEvent, OnLotPointerMoved);
		row.AddHandler(InputElement.PointerReleasedEvent, OnLotPointerReleased);
		DragDrop.SetAllowDrop(row, true);
		row.AddHandler(DragDrop.DragOverEvent, OnLotDragOver);
		row.AddHandler(DragDrop.DragLeaveEvent, OnLotDragLeave);
		// Drag events reach the row only because AllowDrop is set just above.
		row.AddHandler(DragDrop.DropEvent, OnLotDrop);

		// A transparent brush rather than no background makes the whole stack hit-testable, so
		// presses and drops land on gaps between children too.
		var stack = new StackPanel
		{
			Spacing = 4,
			Background = new ImmutableSolidColorBrush(0x00FFFFFFu)
		};
		row.Child = stack;

		var header = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
		};
		stack.Children.Add(header);

		var icon = new IconView
		{
			Size = 12,
			Margin = new Thickness(0, 0, 7, 0),
			VerticalAlignment = VerticalAlignment.Center
		};
		Grid.SetColumn(icon, 0);
		icon.Bind(IconView.IconProperty, new Binding("Icon"));
		icon.Bind(IconView.ForegroundProperty, icon.GetResourceObservable("TextSecondary"));
		header.Children.Add(icon);

		var name = new TextBlock
		{
			VerticalAlignment = VerticalAlignment.Center,
			TextTrimming = TextTrimming.CharacterEllipsis
		};
		Grid.SetColumn(name, 1);
		name.Bind(TextBlock.TextProperty, new Binding("Label"));
		header.Children.Add(name);

		var caption = new TextBlock
		{
			FontFamily = new FontFamily("Consolas"),
			VerticalAlignment = VerticalAlignment.Center
		};
		Grid.SetColumn(caption, 2);
		caption.Bind(TextBlock.TextProperty, new Binding("Counter"));
		caption.Bind(TextBlock.FontSizeProperty, caption.GetResourceObservable("FontSizeCaption"));
		caption.Bind(TextBlock.ForegroundProperty, caption.GetResourceObservable("TextMuted"));
		header.Children.Add(caption);

		var progress = new ProgressBar
		{
			Height = 3,
			Minimum = 0,
			Maximum = 1
		};
		progress.Bind(ProgressBar.ValueProperty, new Binding("Ratio"));
		progress.Bind(ProgressBar.ForegroundProperty, new Binding("GaugeBrush"));
		progress.Bind(Visual.IsVisibleProperty, new Binding("ShowGauge"));
		stack.Children.Add(progress);

		return row;
	}
}
