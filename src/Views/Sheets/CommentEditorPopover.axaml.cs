using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Dallenex.Windows.Views.Sheets;

/// <summary>
/// Small popover hosting a multi-line text editor for annotating a move.
/// Just a TextBox + Save/Cancel/Delete.
///
/// <para><b>Keys:</b>
/// <list type="bullet">
///   <item>Ctrl+Enter → commit</item>
///   <item>Esc → cancel (close)</item>
///   <item>Ctrl+Backspace → delete (only when there's existing text
///         to remove)</item>
/// </list>
/// Plain Enter inside the textbox adds a newline (multi-line editor).</para>
/// </summary>
public partial class CommentEditorPopover : UserControl
{
    /// <summary>Raised with the editor's text when the comment is saved.</summary>
    public event Action<string>? Saved;

    /// <summary>Host clears the existing comment and closes.</summary>
    public event Action? Deleted;

    /// <summary>Host closes without writing.</summary>
    public event Action? Cancelled;

    /// <summary>
    /// Snapshot of the text given to SetText. It gates Delete, so Ctrl+Backspace and the Delete
    /// button follow the original comment, not the live draft.
    /// </summary>
    private string _initialText = string.Empty;

    public CommentEditorPopover()
    {
        InitializeComponent();
    }

    /// <summary>Live editor text.</summary>
    public string Text => Editor.Text ?? string.Empty;

    /// <summary>Pre-fills the editor with the move's existing comment.
    /// Focuses the editor and places the caret at the end so the user
    /// can immediately append without a click.</summary>
    public void SetText(string initialText)
    {
        // A null argument becomes an empty draft, so the length checks below never see null.
        _initialText = initialText ?? string.Empty;
        Editor.Text = _initialText;
        // Delete is only meaningful when there's something to remove —
        // hide it for an empty draft so the button row stays clear.
        DeleteButton.IsVisible = _initialText.Length > 0;
        // Focus comes before the caret move so the caret lands in the focused editor at the end.
        Editor.Focus();
        // Caret at end so adding a trailing annotation doesn't require
        // a manual End key.
        Editor.CaretIndex = Editor.Text.Length;
    }

    private void OnEditorKeyDown(object? sender, KeyEventArgs e)
    {
        // Ctrl+Enter → save.
        if (e.Key == Key.Enter && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // Marked handled before raising the event so the TextBox never also inserts a newline
            // for this Enter.
            e.Handled = true;
            Commit();
            return;
        }
        // Ctrl+Backspace → delete (only when there's an existing
        // comment to delete).
        if (e.Key == Key.Back
            && e.KeyModifiers.HasFlag(KeyModifiers.Control)
            && _initialText.Length > 0)
        {
            // Handled so the TextBox does not also erase the previous word; with no original
            // comment the keys fall through to a normal Ctrl+Backspace.
            e.Handled = true;
            Deleted?.Invoke();
            return;
        }
        // Esc → cancel.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Cancelled?.Invoke();
        }
    }

    private void OnSave(object? sender, RoutedEventArgs e) => Commit();

    /// <summary>
    /// Shared by Ctrl+Enter and the Save button. Only emptiness is trimmed; Saved gets the text
    /// untrimmed, so leading and trailing whitespace is kept.
    /// </summary>
    private void Commit()
    {
        // An empty / whitespace-only save is interpreted as a delete.
        var text = Editor.Text ?? string.Empty;
        // Raises Deleted even when there was no original comment, so the host must accept a delete
        // with nothing to remove.
        if (text.Trim().Length == 0) { Deleted?.Invoke(); return; }
        Saved?.Invoke(text);
    }

    private void OnDelete(object? sender, RoutedEventArgs e) => Deleted?.Invoke();

    private void OnCancel(object? sender, RoutedEventArgs e) => Cancelled?.Invoke();
}
