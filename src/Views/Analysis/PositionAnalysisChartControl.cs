using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;

namespace Dallenex.Windows.Views.Analysis;

public sealed partial class PositionAnalysisChartControl : Control
{
}
