using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using CommunityToolkit.Mvvm.ComponentModel;
using MediaColor = Avalonia.Media.Color;
using Dallenex.Windows.Services;
using Dallenex.Windows.Localization;

namespace Dallenex.Windows.Views.Sheets;

public partial class SmartFolderEditor : UserControl
{
}
