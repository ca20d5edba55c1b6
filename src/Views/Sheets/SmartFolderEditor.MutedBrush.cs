/*
 * Builds a faint brush whose color tracks the theme's muted text color.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Dallenex.Windows.Services.Library;

namespace Dallenex.Windows.Views.Sheets;

public partial class SmartFolderEditor : UserControl
{
	private SolidColorBrush CreateMutedTextBrush()
	{
		var brush = new SolidColorBrush();
		// Anchoring the dynamic resource to this control resolves the color from its resource
		// scope and updates the brush when that resource changes.
		brush.Bind(SolidColorBrush.ColorProperty, new DynamicResourceExtension("TextMutedColor"), this);
		brush.Opacity = 0.15;
		return brush;
	}
}
