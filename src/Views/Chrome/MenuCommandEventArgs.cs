using System;

namespace Dallenex.Windows.Views.Chrome;

/// <summary>
/// Event args raised when the user picks a menu item. <see cref="Command"/> tells the
/// receiver which action to run; <see cref="RecentIndex"/>
/// is set for recent entries and is -1 otherwise.
/// </summary>
public sealed class MenuCommandEventArgs : EventArgs
{
    /// <summary>
    /// recentIndex keeps its -1 default unless the command opens a recent entry, so callers must
    /// check it before indexing the list.
    /// </summary>
    public MenuCommandEventArgs(MenuCommand command, int recentIndex = -1)
    {
        Command = command;
        RecentIndex = recentIndex;
    }

    /// <summary>
    /// Both values are set once in the constructor and never change afterwards.
    /// </summary>
    public MenuCommand Command { get; }
    public int RecentIndex { get; }
}
