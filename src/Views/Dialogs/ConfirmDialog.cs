/*
 * Builds a modal yes/no window in code, styled from application resources, and reports whether the
 * confirm button closed it. The answer is a captured flag that only the confirm handler sets, so
 * the cancel button, Escape or the window's close box all give false.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Dallenex.Windows.Services;

namespace Dallenex.Windows.Views.Dialogs;

/// <summary>
/// Boîte de confirmation simple, exprimée dans les couleurs de Dallenex.
/// </summary>
public static class ConfirmDialog
{
    /// <summary>
    /// Looks up a brush by resource key on the current application. A missing application, a
    /// missing key or a resource that is not a brush gives null.
    /// </summary>
    private static IBrush? Brush(string key)
        => Application.Current?.FindResource(key) as IBrush;

    /// <summary>Affiche la confirmation. Renvoie <see langword="true"/> si l'utilisateur confirme.</summary>
    public static async Task<bool> Ask(Visual source, string title, string body,
                                       string confirmLabel = "Supprimer")
    {
        // Without an owning Window, for example when source is not attached to one, no dialog is
        // shown and the answer counts as a refusal.
        if (TopLevel.GetTopLevel(source) is not Window owner) return false;

        bool confirmed = false;
        Window? dialog = null;

        // IsDefault lets Enter trigger confirm and IsCancel lets Escape trigger cancel, so
        // keyboard answers go through the same handlers as clicks.
        var confirm = new Button { Content = confirmLabel, Classes = { "primary" }, IsDefault = true };
        var cancel = new Button { Content = "Annuler", IsCancel = true };

        dialog = new Window
        {
            Title = title,
            Width = 400,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Brush("BackgroundPrimary"),
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(16),
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = title, FontSize = EchelleDeTexte.Taille("FontSizeBody", 13), FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = body, FontSize = EchelleDeTexte.Taille("FontSizeSectionTitle", 12), Foreground = Brush("TextSecondary"), TextWrapping = TextWrapping.Wrap },
                    new StackPanel
                    {
                        Orientation = Avalonia.Layout.Orientation.Horizontal,
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                        Spacing = 8,
                        Children = { cancel, confirm }
                    }
                }
            }
        };

        confirm.Click += (_, _) => { confirmed = true; dialog.Close(); };
        cancel.Click += (_, _) => dialog.Close();

        // This await completes only when the dialog closes, and by then confirmed holds the
        // answer.
        await dialog.ShowDialog(owner);
        return confirmed;
    }
}
