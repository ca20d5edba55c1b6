/*
 * Declares an application-specific string data format for game indexes, plus a helper that builds
 * a menu item running a given action.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;

namespace Dallenex.Windows.Views.Library;

public partial class GameTable : UserControl
{
    private static readonly DataFormat<string> GameIndexesFormat =
        DataFormat.CreateStringApplicationFormat("dallenex-game-indexes");

    internal static MenuItem CreateMenuItem(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        // The click's sender and arguments are ignored, and the action runs on every click.
        item.Click += (_, _) => action();
        return item;
    }
}
