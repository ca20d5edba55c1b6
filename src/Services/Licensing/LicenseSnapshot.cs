/*
 * Immutable licence view handed to the UI, with derived properties that turn the status and
 * today's trial analysis count into UI decisions: whether a full analysis may run, how many trial
 * analyses remain, and whether the app is blocked.
 */
namespace Dallenex.Windows.Services.Licensing;

/// <summary>
/// Vue figée de la licence, consommée par l'UI.
/// </summary>
public sealed record LicenseSnapshot
{
    public LicenseStatus Status { get; init; } = LicenseStatus.NoLicense;
    public int TrialDaysRemaining { get; init; }
    public int TrialAnalysesUsedToday { get; init; }
    public string? MaskedLicenseKey { get; init; }
    public string? MagicCodeLabel { get; init; }
    public string? LicenseEmail { get; init; }
    public DateTimeOffset? LastValidation { get; init; }
    public string? MachineIdPrefix { get; init; }
    public bool IsChecking { get; init; }

    /// <summary>Vrai si une licence payante (clé ou code magique) est enregistrée — pour proposer "Se déconnecter".</summary>
    public bool HasStoredCredential =>
        !string.IsNullOrEmpty(MaskedLicenseKey) || !string.IsNullOrEmpty(MagicCodeLabel);

    /// <summary>
    /// Trial and Unknown share a daily cap of 10: 9 used gives true, 10 gives false; any other
    /// status except Valid gives false.
    /// </summary>
    public bool CanRunFullAnalysis => Status switch
    {
        LicenseStatus.Valid => true,
        LicenseStatus.Trial or LicenseStatus.Unknown => TrialAnalysesUsedToday < 10,
        _ => false,
    };

    /// <summary>
    /// Only Trial gets a number, clamped at zero (12 used gives 0, not -2); Unknown yields null
    /// although the cap still applies to it.
    /// </summary>
    public int? TrialAnalysesRemainingToday =>
        Status == LicenseStatus.Trial ? Math.Max(0, 10 - TrialAnalysesUsedToday) : null;

    /// <summary>
    /// Statuses not listed, such as Valid, Trial and Unknown, fall through to false.
    /// </summary>
    public bool IsBlocked => Status switch
    {
        LicenseStatus.Expired or LicenseStatus.Revoked or LicenseStatus.Disabled
            or LicenseStatus.WrongVariant or LicenseStatus.NoLicense
            or LicenseStatus.TrialExpired or LicenseStatus.ClockTampered => true,
        _ => false,
    };
}
