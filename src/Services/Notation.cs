using Dallenex.Windows.Views.Settings;

namespace Dallenex.Windows.Services;

/// <summary>
/// Conversion de notation pour l'affichage : la presentation interne est anglaise
/// (K, Q, R, B, N), l'affichage francais traduit les pieces (R, D, T, F, C) sans
/// toucher aux donnees.
/// </summary>
public static class Notation
{
    /// <summary>SAN de presentation, transpose en francais selon le reglage.</summary>
    public static string Styled(string san)
        => AppSettings.Current.Notation == NotationStyle.French ? French(san) : san;

    /// <summary>Notifie quand le style de notation change (reglages).</summary>
    public static event EventHandler? Changed;

    public static bool IsFrench
        => AppSettings.Current.Notation == NotationStyle.French;

    /// <summary>S'abonne aux reglages une seule fois, au demarrage.</summary>
    private static bool _bound;
    public static void BindToSettings()
    {
        if (_bound) return;
        _bound = true;
        AppSettings.Current.PropertyChanged += (_, e) =>
        {
            // A null property name means every property changed, so the notation may have changed
            // as well.
            if (e.PropertyName is null or nameof(Settings.Notation))
                Changed?.Invoke(null, EventArgs.Empty);
        };
    }

    /// <summary>SAN de presentation en notation francaise (pieces uniquement).</summary>
    public static string French(string san)
    {
        if (string.IsNullOrEmpty(san)) return san;
        // Every uppercase K, Q, R, B and N is replaced, and lowercase file letters are left as
        // they are; for example "Nxe5+" gives "Cxe5+".
        var car = san.ToCharArray();
        for (int i = 0; i < car.Length; i++)
            car[i] = car[i] switch
            {
                'K' => 'R',
                'Q' => 'D',
                'R' => 'T',
                'B' => 'F',
                'N' => 'C',
                var c => c,
            };
        return new string(car);
    }

    public static int NombreAbonnes => Changed?.GetInvocationList().Length ?? 0;
}

public static class NouveauCoupRules
{
    /// <summary>
    /// A move already in the tree advances; a new move goes to exploration while the preview is
    /// running, and otherwise to the tree.
    /// </summary>
    public static DestinationDuCoup Destination(bool coupConnu, bool deroulerApercu)
        => !coupConnu
            ? (deroulerApercu ? DestinationDuCoup.Exploration : DestinationDuCoup.Arbre)
            : DestinationDuCoup.Avancer;
}
