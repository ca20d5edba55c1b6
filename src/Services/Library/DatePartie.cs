using System.Globalization;

namespace Dallenex.Windows.Services.Library;

/// <summary>
/// Forme des dates de partie : <c>d MMM HH:mm</c>, heure locale — mêmes règles aux Détails et dans le poste
/// de partie de la liste.
/// </summary>
public static class DatePartie
{
    /// <summary>Format par défaut des dates de partie : <c>22 juil. 21:15</c>.</summary>
    public const string Format = "d MMM HH:mm";
    /// <summary>
    /// A null date shows a dash rather than an empty string, so the slot stays visible in the list
    /// and in the details.
    /// </summary>
    public static string Texte(DateTime? date) => date is { } d
        ? Locale(d).ToString(Format, CultureInfo.CurrentCulture)
        : "—";

    /// <summary>
    /// Unspecified is treated as UTC by ToLocalTime and shifted to local time; only Local values
    /// are kept as they are.
    /// </summary>
    public static DateTime Locale(DateTime date) => date.Kind == DateTimeKind.Local ? date : date.ToLocalTime();
}
