using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Dallenex.Windows.Chess;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;

namespace Dallenex.Windows.Views.Tree;

public partial class TreeGraph
{
}
