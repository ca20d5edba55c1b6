using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.ViewModels;
using Dallenex.Windows.Views.MoveList;
using Dallenex.Windows.Views.Tabs;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Media.Imaging;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Views.Explorer;

namespace Dallenex.Windows.Views.InspectorPanels;

public partial class BranchesTabStrip
{
}
