using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.Messaging;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Theme;
using Dallenex.Windows.ViewModels;
using Dallenex.Windows.Views.Chrome;
using Dallenex.Windows.Views.Sheets;

namespace Dallenex.Windows.Views;

/// <summary>
/// The single host window. Drawn contents live in the inner
/// <see cref="ContentControl"/> named <c>Host</c>.
/// </summary>
public partial class MainWindow : Window
{
}
