/*
 * Defines the asynchronous contract for license, trial, magic-code and analysis-quota calls, plus
 * the set of license states. Every method takes an optional cancellation token. License calls key
 * on a license key with an instance name or id, while trial, quota and magic-code calls key on a
 * machine id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Dallenex.Windows.Services.Licensing;

public interface ILicenseApi
{
    Task<LicenseResponse> ActivateAsync(string licenseKey, string instanceName, CancellationToken ct = default);
    Task<LicenseResponse> ValidateAsync(string licenseKey, string instanceId, CancellationToken ct = default);
    Task<LicenseResponse> DeactivateAsync(string licenseKey, string instanceId, CancellationToken ct = default);
    /// <summary>
    /// The claimed start is nullable, so a trial can be registered without one.
    /// </summary>
    Task<TrialResponse> RegisterTrialAsync(string machineId, DateTimeOffset? claimedStart, CancellationToken ct = default);
    Task<TrialResponse> VerifyTrialAsync(string machineId, string token, CancellationToken ct = default);
    /// <summary>
    /// These two return a bare Task, so callers learn only whether the call completed or faulted,
    /// with no response body.
    /// </summary>
    Task MarkConvertedAsync(string machineId, string trialToken, CancellationToken ct = default);
    Task MarkDeactivatedAsync(string machineId, string magicCode, CancellationToken ct = default);
    /// <summary>
    /// The amount defaults to 1 when the caller passes none.
    /// </summary>
    Task<AnalysisQuotaResponse> ConsumeAnalysisAsync(string machineId, int amount = 1, CancellationToken ct = default);
    Task<string> IssueLicenseTokenAsync(string licenseKey, string instanceId, string machineId, CancellationToken ct = default);
    Task<MagicCodeResponse> RedeemMagicCodeAsync(string code, string machineId, CancellationToken ct = default);
    Task<MagicCodeResponse> VerifyMagicCodeAsync(string code, string machineId, CancellationToken ct = default);
}

public enum LicenseStatus
{
    Valid = 0,
    Trial = 1,
    TrialExpired = 2,
    Expired = 3,
    Disabled = 4,
    Invalid = 5,
    ClockTampered = 6,
    Unknown = 7,
    NoLicense = 8,
    Offline = 9,
    Revoked = 10,
    WrongVariant = 11,
}
