namespace Dallenex.Windows.Services.Licensing;

/// <summary>Constantes de la licence.</summary>
public static class LicenseConstants
{
    /// <summary>
    /// Compared with the store and product ids in every activation and validation response.
    /// </summary>
    public const int StoreId = 436083;
    public const int ProductId = 1_284_844;
    public const int TrialDays = 7;
    /// <summary>Essai sans appel serveur confirmé : tolérance bornée
    /// avant de traiter l'essai comme écoulé.</summary>
    public const int UnconfirmedTrialGraceDays = 2;
    /// <summary>Analyses d'essai par jour de calendrier — miroir
    /// du quota serveur.</summary>
    public const int TrialDailyAnalysisLimit = 10;
    /// <summary>Taille max d'une réponse API acceptée avant lecture (1 MiB).</summary>
    public const int MaxResponseBytes = 1_048_576;
    /// <summary>Jours de validité hors-ligne d'un code magique.</summary>
    public const int MagicRevalidationDays = 7;
    /// <summary>Jours de validité hors-ligne d'une licence Lemon Squeezy.</summary>
    public const int LicenseRevalidationDays = 90;
    /// <summary>Intervalle de vérification serveur du trial.</summary>
    public const int TrialVerifyIntervalDays = 3;
    /// <summary>Durée max hors-ligne du trial sans vérification.</summary>
    public const int TrialOfflineMaxDays = 7;
    /// <summary>URL d'achat.</summary>
    public const string CheckoutUrl = "https://store.example/acheter";

    /// <summary>Clé publique (base64) pour la
    /// vérification des jetons hors-ligne.</summary>
    public const string OfflineTokenPublicKeyBase64 =
        "gaYOkiAjqhOn0IFwPoK9mh4dy3kr/s95If06NcWgyoA=";

    /// <summary>Date butoir du repli hors-ligne hérité.</summary>
    public static readonly DateTimeOffset LegacyOfflineSunset = new(2026, 10, 1, 0, 0, 0, TimeSpan.Zero);
}
