using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;

namespace Dallenex.Windows.Services;

/// <summary>
/// Applique le réglage « Afficher les info-bulles ».
///
/// La bascule se fait par un <b>style d'application</b> qui pose la valeur attachée
/// <c>ToolTip.ServiceEnabled</c> à <c>false</c> sur tout contrôle.
///
/// La préférence tient dans AppSettings.TooltipsEnabled et se restaure à chaque
/// démarrage via Apply.
/// </summary>
public static class Tooltips
{
    /// <summary>
    /// A single shared instance lets Apply detect the style with Contains and remove exactly that
    /// style.
    /// </summary>
    private static readonly Style Suppression = BuildSuppressionStyle();

    private static bool _bound;

    /// <summary>
    /// The selector matches every Control, so one style turns tooltips off for the whole
    /// application.
    /// </summary>
    private static Style BuildSuppressionStyle()
    {
        var style = new Style(x => Selectors.Is<Control>(x));
        style.Add(new Setter(ToolTip.ServiceEnabledProperty, false));
        return style;
    }

    /// <summary>Premier rendu d'après le réglage (idempotent).</summary>
    public static void Apply()
    {
        var app = Application.Current;
        if (app is null) return;

        var want = AppSettings.Current.TooltipsEnabled;
        var has  = app.Styles.Contains(Suppression);
        // Adding or removing only on a state mismatch keeps Apply idempotent and prevents the
        // style from being added twice.
        if (want && has)
            app.Styles.Remove(Suppression);
        else if (!want && !has)
            app.Styles.Add(Suppression);

        // L'état effectif est consigné : réglage, présence du style et valeur lue sur la fenêtre.
        string visuel;
        if ((app.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow is Avalonia.Controls.Window fenetre) visuel = ToolTip.GetServiceEnabled(fenetre).ToString();
        else visuel = "(pas de fenêtre)";
        BancReglages.Ecrire($"info-bulles : reglage={want} style-suppression={app.Styles.Contains(Suppression)} serviceEnabled(fenêtre)={visuel}");
    }

    // Sans cet abonnement, le réglage ne s'appliquerait qu'au démarrage : un basculement
    // dans l'onglet Affichage resterait sans effet jusqu'au prochain lancement.
    public static void BindToSettings()
    {
        // This guard keeps repeated calls from stacking PropertyChanged handlers; it is not
        // synchronised across threads.
        if (_bound) return;
        _bound = true;
        Apply();
        AppSettings.Current.PropertyChanged += (_, e) =>
        {
            // A null property name means "all properties changed", so it also triggers a reapply.
            if (e.PropertyName is null or nameof(Settings.TooltipsEnabled)) Apply();
        };
    }
}
