using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;

namespace Dallenex.Windows.Views.Inspector;

/// <summary>
/// Engine analysis readouts with a hover preview of the moves in each line.
/// </summary>
public partial class AnalysisPanel : UserControl
{
    public sealed record AltLine(
        int Index, string Name, System.Collections.Generic.IReadOnlyList<string> Moves,
        bool Truncated, string Score, Color ScoreColor, Color Tint);

    // Accent-tinted background brush.
    private IBrush CreateAccentTintBrush()
    {
        var brush = new SolidColorBrush { Opacity = 0.22 };
        // The color follows the theme resource, so the tint updates when the theme changes.
        // Opacity stays fixed at 22%.
        brush.Bind(SolidColorBrush.ColorProperty, this.GetResourceObservable("AccentColor"));
        return brush;
    }

    // Subtle-text-tinted background brush.
    private IBrush CreateSubtleTintBrush()
    {
        var brush = new SolidColorBrush { Opacity = 0.12 };
        brush.Bind(SolidColorBrush.ColorProperty, this.GetResourceObservable("TextSubtleColor"));
        return brush;
    }

    // One move token of an engine line; hovering it opens the preview.
    private FuncDataTemplate<PvMove> CreatePvMoveTemplate() =>
        new((_, _) =>
        {
            var token = new TextBlock { Background = Brushes.Transparent };
            token.Bind(TextBlock.TextProperty, new Binding("Text"));
            token.Bind(TextBlock.FontFamilyProperty, token.GetResourceObservable("FontMono"));
            token.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
            token.PointerEntered += OnPvTokenEntered;
            // The token carries its own PvMove as Tag, which the hover handler reads back to find
            // the line and move index.
            token.Bind(Control.TagProperty, new Binding());
            var border = new Border { Margin = new Thickness(0, 1, 4, 1), Child = token };
            border.Classes.Add("pv");
            border.BindClass("step", new Binding("IsStep"), null);
            return border;
        });

    // A hovered engine move shows a small board of that move's position,
    // with a from/to highlight, in a popup next to its line.
    private async void OnPvTokenEntered(object? sender, PointerEventArgs e)
    {
        // Tokens without a provider, a PvMove tag or line moves show no preview.
        if (PreviewProvider == null || (sender as TextBlock)?.Tag is not PvMove pm || pm.LineMoves is not { } moves)
            return;
        // Resolve the row (owner) for the preview's placement target.
        var owner = sender as Control;
        while (owner != null && (owner as Border)?.Tag is not EngineLineRow) owner = owner.Parent as Control;
        if (owner == null) return;
        // Each hover bumps the counter, so only the newest request may fill the popup. A slower
        // earlier lookup that finishes late sees a changed value and is dropped.
        var seq = ++_previewSequence;
        MiniPreview? mm;
        try
        {
            // A failed lookup is swallowed and simply shows nothing, because an exception escaping
            // an async void handler would not reach any caller.
            // The provider takes a move count: the glyph at MoveIndex 0 previews the board after it.
            mm = await PreviewProvider(moves, pm.MoveIndex + 1, default);
        }
        catch { return; }
        // A null preview or a superseded sequence leaves the popup as it was rather than showing a
        // stale position.
        if (mm == null || seq != _previewSequence) return;
        PreviewBoard.Fen = mm.Fen;
        PreviewBoard.LastMoveFrom = mm.From;
        PreviewBoard.LastMoveTo = mm.To;
        PreviewBoard.Flipped = mm.Flipped;
        PreviewMoves.Text = mm.MovesText;
        PreviewPopup.PlacementTarget = owner;
        PreviewPopup.IsOpen = true;
    }
}
