using Avalonia.Controls;

namespace Dallenex.Windows.Views.Session;

public partial class SessionToolbar : UserControl
{
    // The tree is built in code (SessionToolbar.Layout); localized texts need no service provider.
    private void InitializeComponent() => BuildLayout(null!, this);

    /// <summary>The ghost button, anchor of the ghost menu.</summary>
    internal Button GhostButton => this.FindControl<Button>("GhostButton")!;
}
