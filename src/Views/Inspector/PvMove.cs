using Avalonia.Media;

namespace Dallenex.Windows.Views.Inspector;

// Un coup de la ligne principale, prêt à afficher dans le panneau.
public class PvMove
{
    /// <summary>
    /// Text and Color must be set in the object initializer. FontSize is 0 unless assigned.
    /// </summary>
    public required string Text { get; set; }
    public double FontSize { get; set; }
    public required IBrush Color { get; set; }
    public bool IsStep { get; set; }
}
