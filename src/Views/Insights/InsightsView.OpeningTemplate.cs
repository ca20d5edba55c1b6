/*
 * Supplies the data template for opening rows, handing control creation to
 * CreateOpeningRowContent.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Path = System.IO.Path;

namespace Dallenex.Windows.Views.Insights;

public partial class InsightsView : UserControl
{
    private static IDataTemplate CreateOpeningRowTemplate()
    {
        // Each row gets new controls built without reading the row item or name scope.
        return new FuncDataTemplate<OpeningRowVm>((row, _) => CreateOpeningRowContent());
    }
}
