using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Avalonia.Media;
using Dallenex.Windows.Views.Tree;
using Dallenex.Windows.Views.Tabs;

namespace Dallenex.Windows.Views.Explorer;

public partial class ExplorerView
{
}
