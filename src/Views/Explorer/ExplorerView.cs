using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Dallenex.Windows.Localization;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Avalonia.Media;
using Dallenex.Windows.Services.Tactics;
using Dallenex.Windows.Views.GameCards;
using Dallenex.Windows.Views.Tree;
using DallenexColors = Dallenex.Windows.Services.Colors;
using DallenexIcons = Dallenex.Windows.Services.Icons;
using Dallenex.Windows.Views.Tabs;
using DallenexCategoryFilter = Dallenex.Windows.Services.CategoryFilter;

namespace Dallenex.Windows.Views.Explorer;

public partial class ExplorerView
{
}
