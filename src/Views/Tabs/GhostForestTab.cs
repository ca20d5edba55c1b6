using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dallenex.Windows.Views.Tabs;

#pragma warning disable AVUR001
public partial class GhostForestTab : UserControl
{
}
#pragma warning restore AVUR001
