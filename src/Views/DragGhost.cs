using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Dallenex.Windows.Views;

/// <summary>
/// The badge that rides beside the cursor during a drag: a glyph, a title and,
/// for more than one item, a count of the rest.
///
/// It lives in the window's overlay layer and follows the pointer through the
/// window's drag-over events.
///
/// It is decoration: it takes no hits and owns no events, so the drop still
/// lands on the control underneath it.
/// </summary>
internal sealed class DragGhost : IDisposable
{
    private readonly OverlayLayer _couche;
    private readonly Border _etiquette;
    private readonly InputElement _racine;
    private readonly EventHandler<DragEventArgs> _surSurvol;
    bool _disposed;

    private DragGhost(OverlayLayer couche, Border etiquette, InputElement racine, EventHandler<DragEventArgs> surSurvol)
    {
        _couche = couche;
        _etiquette = etiquette;
        _racine = racine;
        _surSurvol = surSurvol;
    }

    /// <summary>
    /// Shows the ghost over <paramref name="source"/>'s window and starts tracking
    /// the pointer. Returns <c>null</c> when there is no overlay layer to draw in,
    /// so a drag without one simply goes unbadged rather than failing.
    /// </summary>
    public static DragGhost? Montrer(Visual source, string titre, int total, string glyphe = "▤")
    {
        // Both lookups fail for a visual not yet attached to a window, and the drag then goes
        // unbadged.
        var couche = OverlayLayer.GetOverlayLayer(source);
        if (couche is null)
        {
            return null;
        }

        if (TopLevel.GetTopLevel(source) is not { } fenetre)
        {
            return null;
        }

        var ligne = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    Text = glyphe,
                    FontSize = Services.EchelleDeTexte.Taille("FontSizeCaption", 11),
                    Opacity = 0.75,
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center,
                },
                new TextBlock
                {
                    Text = titre,
                    FontSize = Services.EchelleDeTexte.Taille("FontSizeSectionTitle", 12),
                    Foreground = Brushes.White,
                    MaxWidth = 220,
                    TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };

        // The count shows everything beyond the named item, so three items read "+2".
        if (total > 1)
        {
            ligne.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.Parse("#3B4CCA")),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(6, 1, 6, 2),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = $"+{total - 1}",
                    FontSize = Services.EchelleDeTexte.Taille("FontSizeCaption", 11),
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brushes.White,
                },
            });
        }

        var etiquette = new Border
        {
            Child = ligne,
            Padding = new Thickness(8, 4, 8, 5),
            CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(Color.Parse("#F21E2233")),
            BorderBrush = new SolidColorBrush(Color.Parse("#66FFFFFF")),
            BorderThickness = new Thickness(1),
            IsHitTestVisible = false,
            Opacity = 0.95,
            [Avalonia.Controls.Canvas.LeftProperty] = -1000.0,
            [Avalonia.Controls.Canvas.TopProperty] = -1000.0,
        };

        couche.Children.Add(etiquette);
        void suivre(object? _, DragEventArgs e)
        {
            var p = e.GetPosition(couche);
            // Offset down and right of the pointer, so the badge does not sit under the cursor.
            etiquette.SetValue(Avalonia.Controls.Canvas.LeftProperty, p.X + 14, Avalonia.Data.BindingPriority.LocalValue);
            etiquette.SetValue(Avalonia.Controls.Canvas.TopProperty, p.Y + 16, Avalonia.Data.BindingPriority.LocalValue);
        }

        // Handled events are included and both routes are listened to, so the ghost keeps
        // following even over controls that handle the drag-over themselves.
        fenetre.AddHandler(DragDrop.DragOverEvent, suivre, Avalonia.Interactivity.RoutingStrategies.Tunnel | Avalonia.Interactivity.RoutingStrategies.Bubble, true);
        return new DragGhost(couche, etiquette, fenetre, suivre);
    }

    public void Dispose()
    {
        // Dispose can run more than once, but the handler and badge are removed only once.
        if (_disposed) return;
        _disposed = true;
        // The same delegate instance added in Montrer must be passed here, or the handler would
        // stay attached.
        _racine.RemoveHandler(DragDrop.DragOverEvent, _surSurvol);
        _couche.Children.Remove(_etiquette);
    }
}
