using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Dallenex.Windows.Services.Analysis;
using Dallenex.Windows.Services.Engines;

namespace Dallenex.Windows.Views.Analysis;

public sealed partial class PositionAnalysisChartControl : Control
{
}
