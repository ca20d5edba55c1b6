/*
 * Handles pointer events on the source-line rows of an inspector panel and keeps their hover
 * styling in step with the view model. A left press on a row toggles its breakpoint, and the Ctrl
 * state is passed along. Entering or leaving a row updates HoveredLine and then restyles every row
 * border. Rows are looked up by the zero-based name LineBorder_{i}, while line numbers are
 * one-based, and 0 means no row is hovered.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Dallenex.Windows.Models;
using Dallenex.Windows.Services;
using Dallenex.Windows.ViewModels;

namespace Dallenex.Windows.Views.Inspector;

public partial class AnalysisPanel : UserControl
{
	public AnalysisPanel()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Each row Border carries its line number in Tag. Setting Handled stops the press from routing
	/// any further.
	/// </summary>
	private void OnLinePressed(object? sender, PointerPressedEventArgs e)
	{
		if (sender is not Border border) return;
		if (DataContext is not InspectorControlViewModel vm) return;
		if (border.Tag is not int line) return;

		var props = e.GetCurrentPoint(border).Properties;
		if (!props.IsLeftButtonPressed) return;

		var ctrl = (e.KeyModifiers & KeyModifiers.Control) != 0;
		vm.ToggleBreakpoint(line, ctrl);
		e.Handled = true;
	}

	private void OnLineRowEntered(object? sender, PointerEventArgs e)
	{
		if (sender is not Border border) return;
		if (border.Tag is not int line) return;
		if (DataContext is not InspectorControlViewModel vm) return;
		vm.HoveredLine = line;
		UpdateGutterClasses();
	}

	private void OnLineRowExited(object? sender, PointerEventArgs e)
	{
		if (sender is not Border border) return;
		if (border.Tag is not int line) return;
		if (DataContext is not InspectorControlViewModel vm) return;
		// The value is cleared only if the row being left is still the hovered one, so an enter on
		// another row that arrived first is not undone.
		if (vm.HoveredLine != line) return;
		vm.HoveredLine = 0;
		UpdateGutterClasses();
	}

	private void UpdateGutterClasses()
	{
		if (DataContext is not InspectorControlViewModel vm) return;
		var hovered = vm.HoveredLine;
		var lines = vm.SourceLines;
		for (int i = 0; i < lines.Count; i++)
		{
			if (this.FindControl<Border>($"LineBorder_{i}") is not { } border) continue;

			if (i + 1 == hovered)
				Dallenex.Windows.Services.GabaritRuleFrameHelper.AddClass(border, "line-hover");
			else
				Dallenex.Windows.Services.GabaritRuleFrameHelper.RemoveClass(border, "line-hover");

			// A row gets the matched class only when it has coups at its zero-based index and
			// CoupsVisible allows them.
			var hasMatch = i < vm.HoveredCoupsByLine.Count
				&& vm.HoveredCoupsByLine[i].Count > 0
				&& CoupsVisible(vm);
			if (hasMatch)
				Dallenex.Windows.Services.GabaritRuleFrameHelper.AddClass(border, "line-hover-matched");
			else
				Dallenex.Windows.Services.GabaritRuleFrameHelper.RemoveClass(border, "line-hover-matched");
		}
	}

	private static bool CoupsVisible(InspectorControlViewModel vm)
	{
		var enabled = vm.EnabledColors;
		if (enabled == CouleurCouleur.Aucune) return false;
		if (!enabled.HasFlag(CouleurCouleur.Rouge)
			&& !enabled.HasFlag(CouleurCouleur.Jaune)
			&& !enabled.HasFlag(CouleurCouleur.Vert))
			return false;
		// When breakpoints are hidden, any red, yellow or green flag is enough. Otherwise a
		// breakpoint on the hovered line suppresses the match.
		if (!vm.EffectiveShowBreakpoints) return true;
		return !vm.HasBreakpointAt(vm.HoveredLine);
	}

	private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
