using Avalonia.Controls;

namespace Dallenex.Windows.Views.Session;

public partial class SessionToolbar : UserControl
{
}
