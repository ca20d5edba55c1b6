/*
 * Scales the application's named font-size resources by the user's text-scale setting. Unscaled
 * base sizes are read from application resources and cached, so each Apply writes base × scale
 * without compounding earlier scaling. BindToSettings applies once and then reapplies whenever the
 * setting changes, raising Changed after each pass.
 */
using Avalonia;

namespace Dallenex.Windows.Services;

public static class EchelleDeTexte
{
    public const string Micro = "FontSizeMicro";
    public const string Caption = "FontSizeCaption";
    public const string SectionTitle = "FontSizeSectionTitle";
    public const string Body = "FontSizeBody";
    public const string ButtonPrimary = "FontSizeButtonPrimary";
    public const string Heading = "FontSizeHeading";
    public const string Title = "FontSizeTitle";
    public const string ClassSymbol = "FontSizeClassSymbol";
    public const string ResultScore = "FontSizeResultScore";
    public const string AccuracyLarge = "FontSizeAccuracyLarge";
    public const string Display = "FontSizeDisplay";
    public const string Hero = "FontSizeHero";

    /// <summary>
    /// Apply rescales exactly these keys; any other font resource is left unchanged.
    /// </summary>
    public static readonly string[] Crans =
    [
        Micro, Caption, SectionTitle, Body, ButtonPrimary, Heading, Title,
        ClassSymbol, ResultScore, AccuracyLarge, Display, Hero,
    ];

    /// <summary>
    /// The first read of each key happens in Apply before the resource is overwritten, so the
    /// cached value is the unscaled one.
    /// </summary>
    private static readonly Dictionary<string, double> Bases = new();
    private static bool _bound;

    public static double Courante => AppSettings.Current.TextScale;

    public static event EventHandler? Changed;

    /// <summary>
    /// Example: a body base of 13 at scale 1.25 gives 16.25.
    /// </summary>
    public static double Taille(string cran, double baseSiAbsente) =>
        Base(cran, baseSiAbsente) * Courante;

    private static double Base(string cran, double repli)
    {
        if (Bases.TryGetValue(cran, out var memorisee)) return memorisee;
        if (Application.Current is { } app &&
            app.TryGetResource(cran, null, out var valeur) && valeur is double lue)
        {
            Bases[cran] = lue;
            return lue;
        }
        // The fallback is not cached, so a resource that appears later is still read.
        return repli;
    }

    public static void Apply()
    {
        var app = Application.Current;
        if (app is null) return;
        var courante = Courante;
        foreach (var cran in Crans)
        {
            var b = Base(cran, 0);
            // Tiers with no double resource come back as 0 and are skipped rather than set to
            // zero.
            if (b > 0) app.Resources[cran] = b * courante;
        }
        BancReglages.Ecrire(
            $"echelle de texte : reglage={courante:0.00} " +
            $"caption={Taille(Caption, 11):0.0} body={Taille(Body, 13):0.0}");
        Changed?.Invoke(null, EventArgs.Empty);
    }

    public static void BindToSettings()
    {
        // Keeps a second call from subscribing another handler.
        if (_bound) return;
        _bound = true;
        Apply();
        AppSettings.Current.PropertyChanged += (_, e) =>
        {
            // A null property name is treated as every property having changed.
            if (e.PropertyName is null or nameof(Settings.TextScale)) Apply();
        };
    }
}
