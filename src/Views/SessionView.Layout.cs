/*
 * Sizes the grid rows of the session view: a top area holding the analysis panel, the review and
 * the ghost preview, and the explorer below it. ApplyExplorerCollapseLayout picks star, auto or
 * saved pixel heights from the collapse state. It then refreshes the ghost row and recomputes the
 * min/max caps from measured bounds. RetenirHauteurs writes pixel heights into
 * AppSettings.Current, and RestaurerHauteurs reads them back.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Dallenex.Windows.Services;

namespace Dallenex.Windows.Views;

public partial class SessionView
{
    private void ApplyExplorerCollapseLayout()
    {
        // With the explorer expanded and no saved split, the top row gets 2* against the
        // explorer's 1*, so it takes two thirds of the space.
        RowTopDef.Height = Explorer.IsCollapsed
            ? new GridLength(1, GridUnitType.Star)
            : (AppSettings.Current.ExplorerSplitTop > 0
                ? new GridLength(AppSettings.Current.ExplorerSplitTop)
                : new GridLength(2, GridUnitType.Star));
        RowExplorerDef.Height = Explorer.IsCollapsed ? GridLength.Auto : new GridLength(1, GridUnitType.Star);
        RowExplorerDef.MinHeight = Explorer.IsCollapsed ? 0 : 140;
        ExplorerSplitter.IsVisible = !Explorer.IsCollapsed;

        MajRangeeApercu();
        MajPlafondDuHaut();
        SonderApresMiseEnPage();
    }

    private void MajPlafondDuHaut()
    {
        var total = AnalysisColumn.Bounds.Height;
        // Before the first layout pass the column has no height, so the caps are left unchanged.
        if (total <= 0) return;
        var revue = Review.IsVisible ? Review.DesiredSize.Height : 0;
        var ghost = Ghost.IsVisible ? GhostSplitter.Bounds.Height : 0;
        var analyse = Math.Max(120, Analysis.HauteurMinimale) + revue;
        var minimumHaut = analyse + ghost + (Ghost.IsVisible ? Ghost.MinHeight : 0);
        var explorateur = Explorer.IsCollapsed ? Explorer.DesiredSize.Height : RowExplorerDef.MinHeight;
        // Example: a total of 800 with an expanded explorer (minimum 140) and a 4 px splitter
        // gives a cap of 656. Math.Max keeps the cap from dropping below the minimum in a short
        // window.
        var maximumHaut = Math.Max(minimumHaut, total - explorateur
                                                     - (ExplorerSplitter.IsVisible ? ExplorerSplitter.Bounds.Height : 0));

        PoserMinimum(RowTopDef, minimumHaut);
        PoserMaximum(RowTopDef, maximumHaut);
        PoserMinimum(AnalysisTop.RowDefinitions[0], analyse);

        // Le plafond de l'aperçu tombe après le calcul de la mise en page : il
        // vaut la hauteur réelle du haut, aperçu compris, et non sa préférence.
        var maximumGhost = Math.Max(Ghost.MinHeight,
            Math.Min(Ghost.MaxHeight, AnalysisTop.Bounds.Height - analyse - ghost));
        PoserMaximum(RowGhostDef, maximumGhost);
    }

    /// <summary>Ne réécrit que sur un vrai changement : une rangée neuve
    /// invaliderait la mise en page, et sa taille retombe jusqu'à sa gaine.
    /// </summary>
    private static void PoserMinimum(RowDefinition rangee, double valeur)
    {
        if (Math.Abs(rangee.MinHeight - valeur) > 0.5) rangee.MinHeight = valeur;
    }

    private static void PoserMaximum(RowDefinition rangee, double valeur)
    {
        if (Math.Abs(rangee.MaxHeight - valeur) > 0.5) rangee.MaxHeight = valeur;
    }

    private void MajRangeeApercu()
    {
        RowGhostDef.MinHeight = Ghost.IsVisible ? Ghost.MinHeight : 0;
        var hauteur = AppSettings.Current.GhostSplitHeight;
        // A saved height of 900 with a MaxHeight of 400 is restored as 400. With no saved height,
        // the row sizes to its content.
        RowGhostDef.Height = Ghost.IsVisible && hauteur > 0
            ? new GridLength(Math.Clamp(hauteur, Ghost.MinHeight, Ghost.MaxHeight))
            : GridLength.Auto;
    }

    private void RetenirHauteurs()
    {
        // Only pixel heights are stored, so star and auto sizes stay proportional when they are
        // restored.
        if (Ghost.IsVisible && RowGhostDef.Height.IsAbsolute)
            AppSettings.Current.GhostSplitHeight = RowGhostDef.ActualHeight;
        if (!Explorer.IsCollapsed && RowTopDef.Height.IsAbsolute)
            AppSettings.Current.ExplorerSplitTop = RowTopDef.ActualHeight;
    }

    private void RestaurerHauteurs()
    {
        MajRangeeApercu();
        var enregistree = AppSettings.Current.ExplorerSplitTop;
        // While the explorer is collapsed, the top row keeps its 1* height and the saved split
        // waits for the next expand.
        if (enregistree > 0 && !Explorer.IsCollapsed)
            RowTopDef.Height = new GridLength(enregistree);
    }

    private void SonderApresMiseEnPage()
    {
        if (!UiDiagnostics.ChronoActif) return;
        // Loaded priority runs the probe after the pending layout pass, so the logged sizes are
        // the arranged ones.
        Dispatcher.UIThread.Post(() =>
        {
            UiDiagnostics.Rangees("colonne d'analyse", AnalysisColumn);
            UiDiagnostics.Rangees("analyse et aperçu", AnalysisTop);
            UiDiagnostics.Zone("panneau d'analyse", Analysis);
            UiDiagnostics.Zone("explorateur", Explorer);
        }, DispatcherPriority.Loaded);
    }
}
