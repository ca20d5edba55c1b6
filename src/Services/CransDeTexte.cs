namespace Dallenex.Windows.Services;

/// Trois crans nommés de taille du texte.
public static class CransDeTexte
{
    public const double Normal = 1.0;
    public const double Grand = 1.15;
    public const double TresGrand = 1.3;

    /// Les crans dans l'ordre.
    public static readonly double[] Tous = { Normal, Grand, TresGrand };

    /// Clés des libellés des crans, alignées sur <see cref="Tous"/>.
    public static readonly string[] Cles = { "Session.TailleNormal", "Session.TailleGrand", "Session.TailleTresGrand" };

    /// Comparaison avec une tolérance de 0.01.
    public static bool Meme(double a, double b) => Math.Abs(a - b) < 0.01;

    /// <summary>
    /// Returns the index in Tous of the step within 0.01 of the value. An unknown value maps to 0,
    /// the normal step.
    /// </summary>
    public static int Index(double valeur)
    {
        for (int i = 0; i < Tous.Length; i++)
            if (Meme(Tous[i], valeur)) return i;
        return 0;
    }

    /// <summary>Cran adjacent de <paramref name="direction"/>, à l'intérieur des bornes.</summary>
    public static double Pas(double valeur, int direction)
        => Tous[Math.Clamp(Index(valeur) + direction, 0, Tous.Length - 1)];

    /// <summary>Le plus proche des crans : une valeur hors palette est ramenée dessus.</summary>
    public static double CranLePlusProche(double valeur)
    {
        // Starts from the normal step. The strict comparison keeps the earlier step on a tie. For
        // example, 1.2 gives 1.15, since 0.05 is less than 0.1.
        double meilleur = Tous[0];
        foreach (double c in Tous)
            if (Math.Abs(c - valeur) < Math.Abs(meilleur - valeur)) meilleur = c;
        return meilleur;
    }

    /// <summary>
    /// Le nouveau réglage l'emporte, sinon l'ancien, sinon le cran normal,
    /// ramené sur le cran le plus proche.
    /// </summary>
    public static double Reprise(double? nouvelle, double? ancienne)
        => CranLePlusProche(nouvelle ?? ancienne ?? Normal);
}
