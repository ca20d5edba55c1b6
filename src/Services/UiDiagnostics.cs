using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Rendering;
using Avalonia.VisualTree;

namespace Dallenex.Windows.Services;

/// <summary>
/// Instruments de mesure de l'interface, pour qui voit l'interface tressauter sans savoir
/// pourquoi.
///
/// Les passes de mise en page ou de rendu en trop ne cassent rien de visible mais se paient
/// en saccades de rendu. Ces mesures les rendent lisibles :
///  · DALLENEX_UI_SONDES=fps,zones,mise-en-page,rendu,tout  affiche les compteurs de rendu
///    d'Avalonia à l'écran ;
///  · DALLENEX_UI_CHRONO=chemin.log enregistre les rangées de grille et les tailles de zone,
///    et les opérations marquées qui dépassent DALLENEX_UI_SEUIL millisecondes (8 par défaut).
///
/// Aucun effet quand ces variables ne sont pas posées.
/// </summary>
public static class UiDiagnostics
{
    private static readonly string? Journal = Banc.Variable("DALLENEX_UI_CHRONO");
    /// <summary>
    /// If the variable is missing or not an invariant-culture number, the threshold is 8 ms; "12.5"
    /// gives 12.5, and "12,5" falls back to 8.
    /// </summary>
    private static readonly double SeuilMs = double.TryParse(Banc.Variable("DALLENEX_UI_SEUIL"),
        CultureInfo.InvariantCulture, out var s) ? s : 8;

    public static bool ChronoActif => !string.IsNullOrEmpty(Journal);

    /// <summary>Affiche les compteurs de rendu d'Avalonia sur la fenêtre.</summary>
    public static void Installer(TopLevel? fenetre)
    {
        if (fenetre?.RendererDiagnostics is not { } rapport) return;
        var sondes = Banc.Variable("DALLENEX_UI_SONDES");
        if (string.IsNullOrWhiteSpace(sondes)) return;

        var drapeaux = RendererDebugOverlays.None;
        // Names are trimmed and compared in lower case; unknown names add nothing, so "fps, ZONES,
        // foo" enables only Fps and DirtyRects.
        foreach (var nom in sondes.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            drapeaux |= nom.Trim().ToLowerInvariant() switch
            {
                "fps"         => RendererDebugOverlays.Fps,
                "zones"       => RendererDebugOverlays.DirtyRects,
                "mise-en-page" => RendererDebugOverlays.LayoutTimeGraph,
                "rendu"       => RendererDebugOverlays.RenderTimeGraph,
                "tout"        => RendererDebugOverlays.Fps | RendererDebugOverlays.DirtyRects
                                 | RendererDebugOverlays.LayoutTimeGraph | RendererDebugOverlays.RenderTimeGraph,
                _             => RendererDebugOverlays.None,
            };
        }
        // Unlike the other entry points, the overlays do not depend on DALLENEX_UI_CHRONO; only the
        // log line written just after does.
        rapport.DebugOverlays = drapeaux;
        Ecrire($"sondes de rendu : {drapeaux}");
    }

    /// <summary>
    /// Chronomètre de grain fin pour localiser une course dans un gel de plusieurs secondes.
    /// Ne consigne que les opérations marquées qui dépassent <see cref="SeuilMs"/> ms, et
    /// seulement si DALLENEX_UI_CHRONO est posé — sûr à laisser en place.
    /// <code>using var t = UiDiagnostics.Chrono("chargement des parties");</code>
    /// </summary>
    public static Mesure Chrono(string quoi) => new(quoi);

    /// <summary>Enregistre les tailles de rangées d'une grille.</summary>
    public static void Rangees(string colonne, Grid grille)
    {
        if (!ChronoActif) return;
        var sb = new StringBuilder($"rangées de {colonne} (hauteur {grille.Bounds.Height:0}) :");
        for (var i = 0; i < grille.RowDefinitions.Count; i++)
        {
            var rangee = grille.RowDefinitions[i];
            var contenu = new List<string>();
            foreach (var enfant in grille.Children)
            {
                // A child whose row is out of range is listed under no row, and Grid.GetRow
                // returns 0 for a child without an explicit row.
                if (Grid.GetRow(enfant) == i) contenu.Add(
                    enfant.GetType().Name + (enfant.IsVisible ? "" : " (masqué)"));
            }
            sb.Append($"{Environment.NewLine}    {i}. {rangee.Height} "
                + $"min={rangee.MinHeight:0} max={(double.IsInfinity(rangee.MaxHeight) ? "∞" : rangee.MaxHeight.ToString("0"))} "
                + $"→ {rangee.ActualHeight:0} px · {string.Join(", ", contenu)}");
        }
        Ecrire(sb.ToString());
    }

    /// <summary>Taille effective d'une zone et, si elle a un ascenseur, ce qui reste à faire défiler.</summary>
    public static void Zone(string quoi, Control? controle)
    {
        if (!ChronoActif || controle is null) return;
        var defilement = "";
        // Take(1) keeps only the first ScrollViewer in visual-tree order; nested scroll viewers
        // are not reported.
        foreach (var asc in controle.GetVisualDescendants().OfType<ScrollViewer>().Take(1))
            defilement = $" · ascenseur : fenêtre {asc.Viewport.Height:0} "
                       + $"contenu {asc.Extent.Height:0} décalage {asc.Offset.Y:0}";
        Ecrire($"{quoi} : {controle.Bounds.Width:0}×{controle.Bounds.Height:0} "
             + $"(voulu {controle.DesiredSize.Height:0}){defilement}");
    }

    private static void Ecrire(string ligne)
    {
        if (string.IsNullOrEmpty(Journal)) return;
        try
        {
            // Each line is opened, appended and closed separately, which costs more per call but
            // means nothing is lost if the process crashes.
            File.AppendAllText(Journal!, $"[{DateTime.Now:HH:mm:ss.fff}] {ligne}{Environment.NewLine}");
        }
        catch
        {
            // Le journal de diagnostic ne doit jamais faire tomber l'application.
        }
    }

    /// <summary>Chronomètre d'opération marquée — voir <see cref="Chrono"/>.</summary>
    public readonly struct Mesure : IDisposable
    {
        private readonly string? _quoi;
        private readonly long _debut;

        internal Mesure(string quoi)
        {
            // A null _quoi marks a disabled timer, and a default(Mesure) is also disabled, so
            // Dispose writes nothing in either case.
            if (!ChronoActif) { _quoi = null; _debut = 0; return; }
            _quoi = quoi;
            _debut = Stopwatch.GetTimestamp();
        }

        public void Dispose()
        {
            if (_quoi is null) return;
            var ms = Stopwatch.GetElapsedTime(_debut).TotalMilliseconds;
            // Only operations at or above the threshold are written; {ms,7:0.0} right-aligns the
            // value, so 12.34 ms becomes "   12.3 ms".
            if (ms >= SeuilMs) Ecrire($"{ms,7:0.0} ms  {_quoi}");
        }
    }
}
