using Avalonia.Controls;
using Dallenex.Windows.Localization;

namespace Dallenex.Windows.Views.Sheets;

/// <summary>
/// Fenetre de reference des raccourcis clavier.
/// </summary>
public partial class KeyboardShortcutsWindow : Window
{
    /// <summary>
    /// Sections stay empty until a caller fills the ItemsSource of Sections.
    /// </summary>
    public KeyboardShortcutsWindow()
    {
        // Loads the markup, which defines the fixed layout and theme-driven styles.
        InitializeComponent();
    }
}
