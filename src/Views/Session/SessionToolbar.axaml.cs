/*
 * Toolbar control that applies the "compact" style class whenever the available width is less than
 * the width its full layout needs.
 */
using Avalonia.Controls;
using Dallenex.Windows.ViewModels;

namespace Dallenex.Windows.Views.Session;

public partial class SessionToolbar : UserControl
{
	private double _wideWidth;

	public SessionToolbar()
	{
		InitializeComponent();
	}

	protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
	{
		// While already compact, the full width is re-measured only once space reaches the last
		// recorded full width.
		if (!Classes.Contains("compact") || availableSize.Width >= _wideWidth)
		{
			Classes.Set("compact", false);
			// Measuring at unlimited width gives the full layout's natural width, e.g. 600 needed
			// against 500 available sets "compact".
			_wideWidth = base
				.MeasureOverride(new(double.PositiveInfinity, availableSize.Height))
				.Width;
			Classes.Set("compact", availableSize.Width < _wideWidth);
		}
		return base.MeasureOverride(availableSize);
	}

	public SessionToolbarViewModel Model
	{
		get => (SessionToolbarViewModel)DataContext;
		set => DataContext = value;
	}
}
