using Avalonia.Controls;
using Avalonia.Media;
using Dallenex.Windows.Localization;

namespace Dallenex.Windows.Views.Packs;

/// <summary>
/// Player-facing wording for the pack review and result sheets.
/// Pure helpers: kind titles, number- and gender-agreed nouns and count
/// phrases, verdict badge texts and their design-system tints.
/// </summary>
internal static class PackWording
{
    /// <summary>Fixed order of kind groups on the review and result sheets.</summary>
    public static readonly string[] KindOrder = { "study", "exercise", "game" };

    /// <summary>Title-cased grouping label for a portability kind.</summary>
    public static string KindTitle(string kind) => kind switch
    {
        "study" => Loc.T("Paquets.TitreEtudes"),
        "exercise" => Loc.T("Paquets.TitreExercices"),
        "game" => Loc.T("Paquets.TitreParties"),
        _ => Loc.T("Paquets.TitreElements"),
    };

    /// <summary>
    /// Gender for an element kind (the catalog's canonical singular genders):
    /// study and game are feminine (« une étude », « une partie »); every other
    /// kind is treated as masculine.
    /// </summary>
    private static bool Feminine(string kind) => kind is "study" or "game";

    /// <summary>
    /// The item noun for an element kind, number-agreed. A kind outside the
    /// known catalog falls back to the generic element noun.
    /// </summary>
    public static string Noun(string kind, bool one) => kind switch
    {
        "study" => one ? Loc.T("Paquets.NatureEtudeUn") : Loc.T("Paquets.NatureEtudePluriel"),
        "exercise" => one ? Loc.T("Paquets.NatureExerciceUn") : Loc.T("Paquets.NatureExercicePluriel"),
        "game" => one ? Loc.T("Paquets.NaturePartieUn") : Loc.T("Paquets.NaturePartiePluriel"),
        _ => one ? Loc.T("Paquets.NatureElementUn") : Loc.T("Paquets.NatureElementPluriel"),
    };

    /// <summary>
    /// The generic fallback noun and, as the sheets' mixed-kind count line, the
    /// only noun usable at the pack level (the pack may hold several kinds).
    /// </summary>
    public static string GenericNoun(bool one) => Noun(string.Empty, one);

    /// <summary>
    /// The comparison-summary count phrase: « 3 études nouvelles », « 1 étude mise à
    /// jour », « 2 études modifiées », « 4 parties identiques », agreeing in number
    /// and gender.
    /// </summary>
    public static string CountPhrase(string kind, string verdict, int n)
    {
        // Only an exact count of 1 takes the singular keys; 0 and every other count use the plural
        // forms.
        var one = n == 1;
        // Gender comes from the kind alone, so an unknown kind agrees as masculine with the
        // generic element noun.
        var feminine = Feminine(kind);
        // Any verdict other than new, update or identical, including locallyModified and unknown
        // values, reads as the modified phrase.
        var key = verdict switch
        {
            "new" =>
                feminine ? (one ? "Paquets.CompteNouveauFemUn" : "Paquets.CompteNouveauFemPluriel")
                         : (one ? "Paquets.CompteNouveauMascUn" : "Paquets.CompteNouveauMascPluriel"),
            "update" =>
                feminine ? (one ? "Paquets.CompteMiseAJourFemUn" : "Paquets.CompteMiseAJourFemPluriel")
                         : (one ? "Paquets.CompteMiseAJourMascUn" : "Paquets.CompteMiseAJourMascPluriel"),
            "identical" =>
                feminine ? (one ? "Paquets.CompteIdentiqueFemUn" : "Paquets.CompteIdentiqueFemPluriel")
                         : (one ? "Paquets.CompteIdentiqueMascUn" : "Paquets.CompteIdentiqueMascPluriel"),
            _ =>
                feminine ? (one ? "Paquets.CompteModifieFemUn" : "Paquets.CompteModifieFemPluriel")
                         : (one ? "Paquets.CompteModifieMascUn" : "Paquets.CompteModifieMascPluriel"),
        };
        // The count and the number-agreed noun are passed as arguments; with 3 and study the noun
        // is the plural study noun.
        return Loc.T(key, n, Noun(kind, one));
    }

    /// <summary>A row's verdict badge text for its element kind and verdict.</summary>
    public static string EntryVerdict(string kind, string verdict)
    {
        // Unlike the count phrase, an unknown verdict here is not folded into modified but used as
        // its own localization key.
        var feminine = Feminine(kind);
        return verdict switch
        {
            "new" => Loc.T(feminine ? "Paquets.VerdictNouveauFem" : "Paquets.VerdictNouveauMasc"),
            "update" => Loc.T(feminine ? "Paquets.VerdictMiseAJourFem" : "Paquets.VerdictMiseAJourMasc"),
            "identical" => Loc.T(feminine ? "Paquets.VerdictIdentiqueFem" : "Paquets.VerdictIdentiqueMasc"),
            "locallyModified" => Loc.T(feminine ? "Paquets.VerdictModifieFem" : "Paquets.VerdictModifieMasc"),
            _ => Loc.T(verdict),
        };
    }

    /// <summary>The design-system tint for a row's verdict badge.</summary>
    public static IBrush VerdictTint(string verdict) => verdict switch
    {
        "new" => Token("Success"),
        "update" => Token("Accent"),
        "locallyModified" => Token("Warning"),
        _ => Token("TextMuted"),
    };

    /// <summary>
    /// Falls back to gray when there is no running application, the key is missing, or the resource
    /// is not a brush, so callers always get a brush.
    /// </summary>
    private static IBrush Token(string key)
        => Avalonia.Application.Current is { } app
           && app.TryFindResource(key, out var v) && v is IBrush b
            ? b
            : Brushes.Gray;
}
