using Avalonia.Controls;

namespace Dallenex.Windows.Views.Training;

public partial class TrainingView : UserControl
{
}
