using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dallenex.Windows.Views.Dialogs;

public enum DialogResult { Cancel, Ok }

/// <summary>
/// Petite fenêtre modale : un titre, un contenu, Annuler et un bouton de validation.
/// <see cref="Result"/> ne vaut Ok que si l'utilisateur valide.
/// </summary>
public sealed class DialogBox : Window
{
    public DialogResult Result { get; private set; } = DialogResult.Cancel;

    public DialogBox(string title, Control body, string confirmLabel = "OK")
    {
        Title = title;
        Width = 400;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Application.Current?.FindResource("BackgroundPrimary") as IBrush;

        // IsDefault lets Enter validate, IsCancel lets Escape cancel.
        var ok = new Button { Content = confirmLabel, Classes = { "primary" }, IsDefault = true };
        var cancel = new Button { Content = "Annuler", IsCancel = true };
        ok.Click += (_, _) => { Result = DialogResult.Ok; Close(); };
        cancel.Click += (_, _) => Close();
        Content = new StackPanel
        {
            Margin = new Thickness(16),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = title, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                body,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Children = { cancel, ok },
                },
            },
        };
        Opened += (_, _) => body.Focus();
    }
}
