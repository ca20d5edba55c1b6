using System.Globalization;

namespace Dallenex.Windows.Services;

/// <summary>
/// Une évaluation en texte : pions depuis des <c>centipawns</c>, ou un mat.
/// </summary>
/// <remarks>
/// Un point décimal, <c>+</c> devant une valeur positive, un signe moins devant une négative, et
/// des valeurs inférieures à <see cref="ZoneMorte"/> pion écrites <c>0.0</c>.
/// </remarks>
public static class EvalFormat
{
    /// <summary>En dessous de cette valeur absolue (en pions), l'évaluation s'écrit <c>0.0</c>.</summary>
    public const double ZoneMorte = 0.05;

    /// <summary>
    /// Le mat en nombre de coups : <c>M3</c> pour une valeur positive, <c>-M3</c> pour une valeur
    /// négative ou nulle.
    /// </summary>
    public static string Mat(int coups) => coups <= 0 ? $"-M{Math.Abs(coups)}" : $"M{coups}";

    /// <summary>
    /// L'évaluation en pions ; un mat l'emporte sur <paramref name="cp"/>, et sans l'un ni l'autre
    /// le texte est un tiret.
    /// </summary>
    public static string Pions(double? cp, int? mate)
    {
        // A mate value is used even when cp is also set.
        if (mate is { } coups)
        {
            return Mat(coups);
        }
        if (cp is not { } valeur)
        {
            return "—";
        }
        // For example, cp 4 gives 0.04 and prints "0.0", and cp -123 gives -1.23 and prints
        // "-1.2".
        double pion = valeur / 100.0;
        if (Math.Abs(pion) < ZoneMorte)
        {
            return "0.0";
        }
        string texte = pion.ToString("0.0", CultureInfo.InvariantCulture);
        // The minus sign comes from the formatting itself, so only a "+" is added.
        return pion > 0 ? "+" + texte : texte;
    }
}
