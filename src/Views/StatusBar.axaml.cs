using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace Dallenex.Windows.Views;

// Barre d'état : capsule processeur, position, indexation, compteurs.
public partial class StatusBar : UserControl
{
    public event Action? BatchTapped;

    public StatusBar() => InitializeComponent();

    // Capsule d'indexation : visible pendant un lot, même ligne que la capsule.
    public void SetBatch(bool running, int done, int total,
        string? currentName, double progress)
    {
        // Hidden when no batch runs or when total is zero, so a "0/0" capsule never shows; the
        // early return leaves the old text and bar value as they were.
        BatchCapsule.IsVisible = running && total > 0;
        if (!BatchCapsule.IsVisible) return;
        // Invariant culture keeps the count as plain digits in every locale, e.g. "12/40", so the
        // monospace text keeps its width.
        BatchCount.Text = done.ToString(CultureInfo.InvariantCulture) + "/"
            + total.ToString(CultureInfo.InvariantCulture);
        BatchName.Text = currentName ?? string.Empty;
        BatchName.IsVisible = !string.IsNullOrEmpty(currentName);
        // Clamped to the bar's 0–1 range: 1.4 shows as full, -0.2 as empty.
        BatchBar.Value = Math.Clamp(progress, 0, 1);
    }

    void OnBatchTapped(object? sender, RoutedEventArgs e) => BatchTapped?.Invoke();

    public void SetEngineStatus(string text) => EngineLabel.Text = text;

    // Capsule neutre : imprécision secondaire du moteur, à côté du
    // nom — rien dans la zone d'analyse, jamais de message modal.
    public void SetPositionNote(string? texte)
    {
        bool visible = !string.IsNullOrEmpty(texte);
        PositionNoteLabel.Text = texte ?? string.Empty;
        PositionNoteLabel.IsVisible = visible;
        PositionNoteSeparator.IsVisible = visible;
    }

    // Compteurs : parties ouvertes (éditeur en cours inclus) à gauche,
    // parties de la bibliothèque à droite. Masqués à zéro.
    public void SetCounts(int openGames, int libraryCount)
    {
        OpenLabel.IsVisible = openGames > 0;
        // One game takes the singular string, two or more the plural; zero is hidden anyway.
        OpenLabel.Text = openGames + (openGames > 1
            ? Localization.Loc.T("BarreEtat.PartiesOuvertes")
            : Localization.Loc.T("BarreEtat.PartieOuverte"));
        LibraryLabel.IsVisible = libraryCount > 0;
        LibraryLabel.Text = "⌸ " + libraryCount;
        // The dot only separates, so it shows just when both counters are visible.
        CountsDot.IsVisible = openGames > 0 && libraryCount > 0;
    }
}
