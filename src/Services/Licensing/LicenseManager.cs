/*
 * Keeps one licence status and a trial day count, built from the persisted vault state, and pushes
 * a fresh snapshot to Changed subscribers whenever either changes. At construction,
 * LoadCachedStatus picks one of two paths without using the network: an offline check of a stored
 * key or magic code, or the local trial clock. The network methods (activation, ValidateAsync,
 * DeactivateAsync, SyncTrialWithServerAsync) then refine that status and write their results back
 * to the vault. Trial analyses are claimed through the server; while offline, a bounded debt is
 * counted and then reported in one later call. CheckTrialStatus sets the registration and
 * verification flags that SyncTrialWithServerAsync reads, so the sync only does useful work after
 * a status check.
 */
using System.Globalization;

namespace Dallenex.Windows.Services.Licensing;

/// <summary>
/// Cœur du système de licence-trial.
/// Machine à états : Unknown → NoLicense | Trial(n) | TrialExpired | Valid | Invalid |
/// Expired | Disabled | Offline | ClockTampered.
/// </summary>
public sealed class LicenseManager
{
    /// <summary>
    /// Built on the first read of Shared with the default vault, API and clock. RemplacerPourLeBanc
    /// is the only way to replace it.
    /// </summary>
    private static LicenseManager? _shared;
    public static LicenseManager Shared => _shared ??= new LicenseManager();

    /// <summary>Bac à sable de test : substitue le singleton.<para>
    /// Garde : hors bac à sable, <b>non-op</b>.</para></summary>
    public static void RemplacerPourLeBanc(LicenseManager manager)
    {
        // When Banc.Actif is false, the call returns and the shared instance stays as it was.
        if (!Banc.Actif) return;
        _shared = manager;
    }

    private readonly LicenseVault _vault;
    private readonly ILicenseApi _api;
    /// <summary>
    /// Every date computation goes through this clock, including the day key and the trial's
    /// elapsed days, so an injected clock fixes them all.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;

    /// <summary>
    /// Always replaced before the constructor returns, because LoadCachedStatus sets a status on
    /// both of its paths.
    /// </summary>
    private LicenseStatus _status = LicenseStatus.Unknown;
    /// <summary>
    /// Only meaningful for Trial. SetStatus resets it to 0 for any other status.
    /// </summary>
    private int _trialDaysRemaining;
    private bool _isChecking;
    private string? _licenseEmail;
    /// <summary>
    /// Set only by CheckTrialStatus and read only by SyncTrialWithServerAsync. It is cleared only
    /// after a successful server call, so a failed call is retried on the next sync.
    /// </summary>
    private bool _needsServerRegistration;
    private bool _needsServerVerification;

    public LicenseManager(
        LicenseVault? vault = null,
        ILicenseApi? api = null,
        Func<DateTimeOffset>? now = null)
    {
        _vault = vault ?? new LicenseVault();
        _api = api ?? new LicenseApi(AppVersion());
        _now = now ?? (() => DateTimeOffset.Now);
        // Works from cached state alone. Changed has no subscribers yet, so the status set here is
        // not announced to anyone.
        LoadCachedStatus();
    }

    private static string AppVersion()
    {
        var v = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
        // Gives "?" when there is no entry assembly or it has no version. The string is passed to
        // LicenseApi.
        return v?.ToString() ?? "?";
    }

    // ---------- État exposé ------------------------------------------------
    public LicenseSnapshot Snapshot => new()
    {
        Status = _status,
        TrialDaysRemaining = _trialDaysRemaining,
        // Quota trial en temps réel (ex. « 1 analyse restante »)
        TrialAnalysesUsedToday = CountUsedToday(),
        MaskedLicenseKey = _vault.State.MaskedLicenseKey,
        MagicCodeLabel = _vault.State.MagicLabel,
        LicenseEmail = _licenseEmail ?? _vault.State.LicenseEmail,
        LastValidation = _vault.State.LastValidation,
        MachineIdPrefix = MachineId.ShortPrefix(),
        IsChecking = _isChecking,
    };

    public event Action<LicenseSnapshot>? Changed;

    private void Publish()
    {
        // Snapshot builds a new object and recounts today's usage on every read, so each
        // subscriber gets the state as it was at that moment.
        Changed?.Invoke(Snapshot);
    }

    private void SetStatus(LicenseStatus status, int trialDays = 0)
    {
        _status = status;
        // Callers that omit trialDays get 0, so any status other than Trial clears the day count.
        _trialDaysRemaining = trialDays;
        Publish();
    }

    /// <summary>
    /// Re-vérifie l'état de licence depuis le cache local sans appel réseau.
    /// </summary>
    public void RecheckStatus()
    {
        // Runs the same bootstrap as the constructor. On the trial path this can set the server
        // flags again and advances the clock high-water mark.
        LoadCachedStatus();
    }

    public bool CanRunFullAnalysis => Snapshot.CanRunFullAnalysis;
    /// <summary>Clé « yyyy-MM-dd » du jour courant,
    /// pour tamponner une analyse au début de son exécution.</summary>
    public string CurrentTrialDayKey => TodayKey();

    // ---------- Quota -----------------------------------------------------
    /// <summary>Analyses hors-ligne tolérées avant confirmation serveur.</summary>
    public const int OfflineAnalysisAllowance = 5;

    /// <summary>
    /// Invariant culture keeps the key in fixed digits whatever the user's locale, so keys compare
    /// reliably as strings. The day boundary follows the offset of _now.
    /// </summary>
    private string TodayKey() =>
        _now().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private int CountUsedToday()
    {
        var s = _vault.State;
        // The count belongs only to its stored day. If the day differs, for example stored count 4
        // on another day, the result is 0, and the vault itself is left untouched.
        return s.UsageDay == TodayKey() ? s.UsageCount : 0;
    }

    /// <summary>
    /// Consomme une analyse d'essai via le serveur (source de vérité unique).
    /// Licence valide : autorise toujours. Repli hors-ligne : quota local +
    /// dette (<see cref="LicenseState.OfflineAnalysisDebt"/>, plafond
    /// <see cref="OfflineAnalysisAllowance"/>).
    /// </summary>
    public async Task<bool> ClaimAnalysisSlotAsync(CancellationToken ct = default)
    {
        // A licensed user skips the quota and the server entirely.
        if (_status == LicenseStatus.Valid) return true;
        var machineId = MachineId.Hashed();
        // Without a machine id, neither the server nor the debt is used. With 9 analyses used
        // today the claim passes, with 10 it fails. Nothing is counted here; RecordFullAnalysis
        // does the counting.
        if (machineId is null) return CountUsedToday() < LicenseConstants.TrialDailyAnalysisLimit;
        // A negative stored debt is treated as 0.
        var debt = Math.Max(0, _vault.State.OfflineAnalysisDebt);
        try
        {
            // Sends the offline analyses plus this one in a single count. For example, a debt of 3
            // asks the server for 4.
            var r = await _api.ConsumeAnalysisAsync(machineId, debt + 1, ct).ConfigureAwait(false);
            // Le serveur a confirmé le compte cumulé (hors-ligne + celle-ci)
            _vault.State.OfflineAnalysisDebt = 0;
            // The debt is cleared even when r.Allowed is false, because the server has now counted
            // those analyses.
            _vault.Save();
            // Solde renvoyé par le serveur : annonce éventuelle
            _serverRemainingToday = r.Remaining;
            return r.Allowed;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates and leaves the debt unchanged, unlike every other failure.
            throw;
        }
        catch
        {
            // Hors-ligne : borne locale + dette
            if (debt >= OfflineAnalysisAllowance) return false;
            // Any other failure counts as offline. A debt of 0 to 4 becomes 1 to 5 and the
            // analysis is allowed; at 5 the line above refuses. The debt is saved, so it carries
            // across restarts and days until a server call succeeds.
            _vault.State.OfflineAnalysisDebt = debt + 1;
            _vault.Save();
            return true;
        }
    }

    // ---------- Quota trial : annonce ------------------------------------
    private int? _serverRemainingToday;

    /// <summary>Message à afficher après une analyse, s'agissant d'un
    /// essai (ex. « … 2 restantes »), sinon null. Préfère le solde renvoyé par
    /// le serveur ; replie sur le compteur local.</summary>
    public string? TrialQuotaNoticeAfterAnalysis()
    {
        // Only the Trial status yields a notice. The server's remaining count wins over the local
        // snapshot figure.
        int? remaining = _status == LicenseStatus.Trial
            ? (_serverRemainingToday ?? Snapshot.TrialAnalysesRemainingToday)
            : null;
        if (remaining is not int n) return null;
        // A remaining count of 0 means this was the last analysis, 1 gets the singular text, and
        // other values are formatted into the plural text.
        if (n == 0) return Localization.Loc.T("Licence.EssaiDerniereAnalyse");
        if (n == 1) return Localization.Loc.T("Licence.EssaiUneRestante");
        return string.Format(Localization.Loc.T("Licence.EssaiNRestantes"), n);
    }

    /// <summary>
    /// Compte une analyse intégrale pour l'essai.
    /// <paramref name="onDay"/> : clé du jour de DÉBUT de l'analyse.
    /// No-op hors essai.
    /// </summary>
    public void RecordFullAnalysis(string onDay)
    {
        // Also counts while the status is Unknown; Valid and every other status are ignored.
        if (_status is not (LicenseStatus.Trial or LicenseStatus.Unknown)) return;
        _vault.Update(s =>
        {
            // Using the start-day key means an analysis begun before midnight and finished after
            // it counts for the day it began. For example, a stored count of 3 on the same day
            // becomes 4, while a different stored day restarts at 1.
            s.UsageCount = (s.UsageDay == onDay) ? s.UsageCount + 1 : 1;
            s.UsageDay = onDay;
        });
        // Lets subscribers see the new TrialAnalysesUsedToday.
        Publish();
    }

    // ---------- Activation -------------------------------------

    /// <summary>Active une clé Lemon Squeezy. True si succès ; lève sinon.</summary>
    public async Task<bool> ActivateAsync(string key)
    {
        _isChecking = true;
        // Publishing before the await lets the UI show IsChecking during the network call. The
        // finally block clears it and publishes again, whether the call succeeds or throws.
        Publish();
        try
        {
            var trimmed = key.Trim();
            var instanceName = Environment.MachineName;
            var response = await _api.ActivateAsync(trimmed, instanceName, default).ConfigureAwait(false);
            // A null Activated is rejected the same way as false. The server's error text is used
            // when there is one.
            if (response.Activated != true)
                throw LicenseException.ActivationFailed(response.Error ?? "Activation refusée.");
            // A non-empty instance id is required because ValidateAsync and DeactivateAsync need
            // it later.
            if (response.Instance?.Id is not { Length: > 0 } instanceId)
                throw LicenseException.ActivationFailed("Réponse serveur incomplète (instance manquante).");

            // Checked before anything is persisted, so a response for another product leaves the
            // vault unchanged.
            VerifyMeta(response.Meta);
            _vault.Update(s =>
            {
                s.LicenseKey = trimmed;
                s.InstanceId = instanceId;
                s.LastValidation = _now();
                s.LicenseEmail = response.LicenseKey?.CustomerEmail;
            });
            _licenseEmail = response.LicenseKey?.CustomerEmail;
            SetStatus(LicenseStatus.Valid);

            // The token and machine id are captured before the background work, which may run
            // after this method returns.
            var trialToken = _vault.State.TrialServerToken;
            var machineId = MachineId.Hashed();
            if (machineId is not null)
            {
                // Fire-and-forget: activation returns true without waiting. The two calls fail
                // independently, so a failed conversion mark does not stop the offline token
                // request.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _api.MarkConvertedAsync(machineId, trialToken);
                    }
                    catch
                    {
                        /* ignoré */
                    }

                    try
                    {
                        // Replaces only OfflineToken, so fields changed in the meantime are kept.
                        // The offline check later reads this token.
                        var offline = await _api.IssueLicenseTokenAsync(trimmed, instanceId, machineId);
                        // Mise à jour atomique : on ne réécrit que le jeton offline
                        _vault.Update(s => s.OfflineToken = offline);
                    }
                    catch
                    {
                        /* échec silencieux */
                    }
                });
            }

            return true;
        }
        finally
        {
            _isChecking = false;
            Publish();
        }
    }

    // ---------- Activation par code universel ------------------------------

    /// <summary>Active un code universel (mode vente) : le serveur crée
    /// la licence à la volée, personnalisée. Retourne le
    /// libellé à afficher en remerciement. Distinct de la clé
    /// (<see cref="ActivateAsync"/>) mais partage le même cache de licence.</summary>
    public async Task<string> ActivateMagicCodeAsync(string code)
    {
        _isChecking = true;
        Publish();
        try
        {
            // The code is trimmed and upper-cased, and an empty code is rejected before any
            // network call.
            var trimmed = code.Trim().ToUpperInvariant();
            if (trimmed.Length == 0) throw LicenseException.ActivationFailed("Code vide.");

            var machineId = MachineId.Hashed();
            // A machine id is required because the server ties the code to this machine.
            if (machineId is null)
                throw LicenseException.ActivationFailed("Identifiant machine introuvable.");

            MagicCodeResponse resp;
            try
            {
                resp = await _api.RedeemMagicCodeAsync(trimmed, machineId).ConfigureAwait(false);
            }
            catch (LicenseException)
            {
                // A LicenseException keeps its own message.
                throw;
            }
            catch
            {
                // Any other failure becomes NetworkError, so callers only ever receive
                // LicenseException.
                throw LicenseException.NetworkError();
            }
            if (!resp.Valid)
                throw LicenseException.ActivationFailed(MagicCodeReason(resp.Reason));

            var label = resp.Label ?? trimmed;
            // Any stored key is not cleared. Because ValidateAsync, DeactivateAsync and the
            // offline check all test MagicCode first, the code takes precedence.
            _vault.Update(s =>
            {
                s.MagicCode = trimmed;
                s.MagicLabel = label;
                s.LastValidation = _now();
            });
            SetStatus(LicenseStatus.Valid);
            return label;
        }
        finally
        {
            _isChecking = false;
            Publish();
        }
    }

    /// <summary>Message d'erreur utilisateur pour une raison serveur code.</summary>
    private static string MagicCodeReason(string? reason) => reason switch
    {
        "unknown_code" => "Code inconnu.",
        "revoked" => "Ce code a été révoqué.",
        "expired" => "Ce code est expiré.",
        "max_activations_reached" => "Ce code a atteint son nombre maximal d'activations.",
        "machine_not_activated" => "Cette machine n'est plus activée pour ce code.",
        "missing_params" => "Paramètres manquants.",
        _ => "Activation refusée.",
    };

    /// <summary>Protège contre une réponse d'un autre produit.</summary>
    private static void VerifyMeta(LicenseResponse.MetaInfo? meta)
    {
        var store = meta?.StoreId;
        var product = meta?.ProductId;
        // Missing meta gives null ids, which never equal the constants, so an absent meta also
        // throws WrongProduct.
        if (store != LicenseConstants.StoreId || product != LicenseConstants.ProductId)
            throw LicenseException.WrongProduct();
    }

    // ---------- Validation périodique --------------------------------
    public async Task ValidateAsync()
    {
        // Order of precedence: a magic code first, then a key together with an instance id,
        // otherwise the trial.
        var s = _vault.State;
        // On valide d'abord le code magique, puis la clé de licence.
        if (!string.IsNullOrEmpty(s.MagicCode))
        {
            await ValidateMagicCodeAsync(s.MagicCode).ConfigureAwait(false);
            return;
        }
        if (string.IsNullOrEmpty(s.LicenseKey) || string.IsNullOrEmpty(s.InstanceId))
        {
            // Without a complete key, only the local trial check runs, with no network call.
            CheckTrialStatus();
            return;
        }

        _isChecking = true;
        Publish();
        var key = s.LicenseKey;
        var instanceId = s.InstanceId!;
        try
        {
            var response = await _api.ValidateAsync(key, instanceId).ConfigureAwait(false);
            VerifyMeta(response.Meta);
            // A null Valid is treated the same as false.
            if (response.Valid == true)
            {
                _licenseEmail = response.LicenseKey?.CustomerEmail;
                _vault.Update(state =>
                {
                    state.LastValidation = _now();
                    // Keeps the previously stored email when the server omits it.
                    state.LicenseEmail = response.LicenseKey?.CustomerEmail ?? state.LicenseEmail;
                });
                SetStatus(LicenseStatus.Valid);
                var trialToken = _vault.State.TrialServerToken;
                var machineId = MachineId.Hashed();
                if (machineId is not null)
                {
                    // The same background follow-up as in ActivateAsync: mark the trial converted,
                    // then fetch an offline token.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await _api.MarkConvertedAsync(machineId, trialToken);
                        }
                        catch
                        {
                            /* ignoré */
                        }
                        try
                        {
                            var offline = await _api.IssueLicenseTokenAsync(key, instanceId, machineId);
                            // Mise à jour atomique : on ne réécrit que le jeton offline
                            _vault.Update(st => st.OfflineToken = offline);
                        }
                        catch
                        {
                            /* échec silencieux */
                        }
                    });
                }
            }
            else
            {
                // The server's key status maps to Expired or Disabled, and anything else to
                // Invalid. The stored key stays in the vault.
                SetStatus(response.LicenseKey?.Status switch
                {
                    "expired" => LicenseStatus.Expired,
                    "disabled" => LicenseStatus.Disabled,
                    _ => LicenseStatus.Invalid,
                });
            }
        }
        catch (LicenseException ex) when (ex.IsServerRefusal)
        {
            // An explicit server refusal gives Invalid without trying the offline fallback. Every
            // other failure goes to ApplyOfflineFallback.
            SetStatus(LicenseStatus.Invalid);
        }
        catch
        {
            ApplyOfflineFallback();
        }
        finally
        {
            _isChecking = false;
            Publish();
        }
    }

    // ---------- Re-valide à distance un code magique mémorisé ----

    private async Task ValidateMagicCodeAsync(string code)
    {
        var machineId = MachineId.Hashed();
        if (machineId is null)
        {
            // Without a machine id, the stored code is judged only by the age of its last
            // validation.
            ApplyOfflineFallback();
            return;
        }
        try
        {
            var resp = await _api.VerifyMagicCodeAsync(code, machineId).ConfigureAwait(false);
            if (resp.Valid)
            {
                _vault.Update(s =>
                {
                    s.LastValidation = _now();
                    // Only a non-empty label replaces the stored one.
                    if (resp.Label is { Length: > 0 } l) s.MagicLabel = l;
                });
                SetStatus(LicenseStatus.Valid);
            }
            else
            {
                _vault.Update(s =>
                {
                    // A rejected code is erased, so the next ValidateAsync falls through to the
                    // key or trial path.
                    s.MagicCode = null;
                    s.MagicLabel = null;
                });
                SetStatus(LicenseStatus.Invalid);
            }
        }
        catch
        {
            ApplyOfflineFallback();
        }
    }

    // ---------- Désactivation ---------------------------------------------
    public async Task DeactivateAsync()
    {
        var s = _vault.State;
        // Un code magique ne passe PAS par Lemon Squeezy : on efface localement.
        if (!string.IsNullOrEmpty(s.MagicCode))
        {
            _isChecking = true;
            Publish();
            try
            {
                // Avant la purge locale : l'effacement, lui, est
                // inconditionnel.
                await NotifyDeactivationAsync(s.MagicCode).ConfigureAwait(false);
                // NotifyDeactivationAsync swallows its errors, so the local purge runs whether or
                // not the server was reached.
                _vault.Update(st => st.ClearCredentials());
                _licenseEmail = null;
                SetStatus(LicenseStatus.NoLicense);
            }
            finally
            {
                _isChecking = false;
                Publish();
            }
            return;
        }
        // With nothing to deactivate, the method returns without publishing.
        if (string.IsNullOrEmpty(s.LicenseKey) || string.IsNullOrEmpty(s.InstanceId))
            return;

        _isChecking = true;
        Publish();
        try
        {
            var key = s.LicenseKey;
            var instanceId = s.InstanceId!;
            var response = await _api.DeactivateAsync(key, instanceId).ConfigureAwait(false);
            if (response.Deactivated != true)
                throw LicenseException.DeactivationFailed(response.Error ?? "Désactivation refusée.");

            // Purge essai serveur : un échec côté serveur ne bloque pas.
            await NotifyDeactivationAsync(null).ConfigureAwait(false);

            // The purge happens only after the server confirmed the deactivation.
            _vault.Update(st => st.ClearCredentials());
            _licenseEmail = null;
            SetStatus(LicenseStatus.NoLicense);
        }
        finally
        {
            _isChecking = false;
            Publish();
        }
    }

    /// <summary>Efface à distance les traces de cet appareil. Silencieux.</summary>
    private async Task NotifyDeactivationAsync(string? magicCode)
    {
        var machineId = MachineId.Hashed();
        // Without a machine id there is nothing to send; the caller still purges locally.
        if (machineId is null) return;
        try
        {
            await _api.MarkDeactivatedAsync(machineId, magicCode).ConfigureAwait(false);
        }
        catch
        {
            // ignoré, l'effacement local suffit
        }
    }

    private void ApplyOfflineFallback()
    {
        var valid = IsStoredCredentialValidOffline();
        // Failing the offline check gives Offline, never Invalid.
        SetStatus(valid ? LicenseStatus.Valid : LicenseStatus.Offline);
    }

    // Repli hors-ligne

    private bool IsStoredCredentialValidOffline()
    {
        var s = _vault.State;
        var now = _now();

        // Code magique : validité hors-ligne bornée depuis la dernière validation
        if (!string.IsNullOrEmpty(s.MagicCode))
        {
            // Valid only when the last validation is less than 7 days old: 6.9 days passes,
            // exactly 7 fails. With no recorded validation the result is false.
            return s.LastValidation is { } last && (now - last) < TimeSpan.FromDays(LicenseConstants.MagicRevalidationDays);
        }

        // Reached only when no magic code is stored. LicenseToken decides using the offline token,
        // the machine id, the last validation, a 90-day window and LegacyOfflineSunset.
        return LicenseToken.IsLemonSqueezyValidOffline(
            s.OfflineToken,
            MachineId.Hashed(),
            s.LastValidation,
            TimeSpan.FromDays(LicenseConstants.LicenseRevalidationDays),
            LicenseConstants.LegacyOfflineSunset,
            now);
    }

    // ---------- Bootstrap -------------------------------------------------
    private void LoadCachedStatus()
    {
        var s = _vault.State;
        // Either credential routes here, and no instance id is needed for this offline decision.
        if (!string.IsNullOrEmpty(s.LicenseKey) || !string.IsNullOrEmpty(s.MagicCode))
        {
            var valid = IsStoredCredentialValidOffline();
            // The high-water mark also advances on the credential path, so a later trial check
            // compares against the latest time seen.
            _vault.Update(state => ClockGuard.UpdateHighWaterMark(state, _now()));
            SetStatus(valid ? LicenseStatus.Valid : LicenseStatus.Offline);
        }
        else
        {
            CheckTrialStatus();
        }
    }

    /// <summary>
    /// Trial auto-contenu : 7 jours depuis la première ouverture + double
    /// vérification serveur. Anti-triche horloge : high-water mark.
    /// </summary>
    private void CheckTrialStatus()
    {
        var now = _now();

        // On tampering, the flag is persisted and the method returns early, which also skips the
        // high-water mark update at the end.
        if (ClockGuard.CheckIntegrity(_vault.State, now) == ClockGuard.ClockStatus.Tampered)
        {
            _vault.Update(s => s.ClockTamperFlag = true);
            SetStatus(LicenseStatus.ClockTampered);
            return;
        }
        if (_vault.State.ClockTamperFlag)
        {
            // The flag is cleared only once a check reports Ok; any other result keeps
            // ClockTampered.
            if (ClockGuard.CheckIntegrity(_vault.State, now) == ClockGuard.ClockStatus.Ok)
                _vault.Update(s => s.ClockTamperFlag = false);
            else {
                SetStatus(LicenseStatus.ClockTampered);
                return;
            }
        }

        var firstTime = _vault.State.TrialStart is null;
        if (firstTime)
        {
            // The first check stamps the trial start.
            _vault.Update(s => s.TrialStart = now);
        }

        var trialStart = _vault.State.TrialStart ?? now;
        var elapsed = now - trialStart;
        // Counts whole 24-hour periods, truncated. For example, 1.9 days gives 1, so 7 − 1 = 6
        // days remain.
        var daysElapsed = (int)(elapsed.TotalSeconds / 86400.0);
        var daysRemaining = LicenseConstants.TrialDays - daysElapsed;

        // Essai jamais confirmé par le serveur : tolérance bornée à
        // UnconfirmedTrialGraceDays jours avant de le traiter comme écoulé.
        var serverToken = _vault.State.TrialServerToken;
        // A null or empty token means the server never confirmed this trial.
        var unconfirmed = serverToken is not { Length: > 0 };
        // An unconfirmed trial expires at 2 elapsed days: days 0 and 1 show Trial with 7 and 6
        // days, and day 2 is TrialExpired. A confirmed trial expires when the remaining days reach
        // 0, at day 7.
        if (unconfirmed && daysElapsed >= LicenseConstants.UnconfirmedTrialGraceDays)
            SetStatus(LicenseStatus.TrialExpired);
        else if (daysRemaining > 0)
            SetStatus(LicenseStatus.Trial, daysRemaining);
        else
            SetStatus(LicenseStatus.TrialExpired);

        // ====== Double vérification serveur ======
        if (firstTime || string.IsNullOrEmpty(_vault.State.TrialServerToken))
        {
            // Registration is needed on the first run and whenever no token is stored.
            _needsServerRegistration = true;
        }
        else
        {
            // Verification is due when the last check is at least 3 days old or was never
            // recorded.
            if (_vault.State.TrialLastVerification is { } lastVerif)
            {
                elapsed = now - lastVerif;
                if (elapsed.TotalDays >= LicenseConstants.TrialVerifyIntervalDays)
                    _needsServerVerification = true;
            }
            else
            {
                _needsServerVerification = true;
            }
        }

        _vault.Update(s => ClockGuard.UpdateHighWaterMark(s, now));
    }

    // ---------- Synchronisation serveur du trial --------------------------

    public async Task SyncTrialWithServerAsync()
    {
        // A trial that is already TrialExpired locally does not contact the server from here.
        if (_status != LicenseStatus.Trial) return;
        if (MachineId.Hashed() is not { } machineId) return;

        // The token is checked again because the vault may have changed since the flags were set.
        // Registration takes priority over verification.
        if (_needsServerRegistration || string.IsNullOrEmpty(_vault.State.TrialServerToken))
        {
            await RegisterWithServerAsync(machineId).ConfigureAwait(false);
        }
        else if (_needsServerVerification)
        {
            await VerifyWithServerAsync(machineId).ConfigureAwait(false);
        }
    }

    private async Task RegisterWithServerAsync(string machineId)
    {
        try
        {
            // Sends the locally stamped start, which the server may replace in its response.
            var response = await _api.RegisterTrialAsync(machineId, _vault.State.TrialStart).ConfigureAwait(false);
            ApplyServerResponse(response);
            _needsServerRegistration = false;
        }
        catch
        {
            // Silencieux (ignoré)
        }
    }

    private async Task VerifyWithServerAsync(string machineId)
    {
        if (string.IsNullOrEmpty(_vault.State.TrialServerToken))
        {
            await RegisterWithServerAsync(machineId).ConfigureAwait(false);
            return;
        }
        try
        {
            var response = await _api.VerifyTrialAsync(machineId, _vault.State.TrialServerToken!).ConfigureAwait(false);
            ApplyServerResponse(response);
            _needsServerVerification = false;
        }
        catch
        {
            // If the last successful verification is more than 7 days old, the trial becomes
            // TrialExpired; otherwise the status is unchanged. The verification flag stays set.
            if (_vault.State.TrialLastVerification is { } last && (_now() - last).TotalDays > 7.0)
                SetStatus(LicenseStatus.TrialExpired);
        }
    }

    private void ApplyServerResponse(TrialResponse response)
    {
        // A parseable server start replaces the local one, and RoundtripKind keeps its offset. The
        // token is overwritten even with a null, which sends the next sync back to registration.
        _vault.Update(s =>
        {
            // Le serveur fait foi pour la date de début de l'essai.
            if (DateTimeOffset.TryParse(
                    response.StartedAt,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out var serverStart))
            {
                s.TrialStart = serverStart;
            }
            s.TrialServerToken = response.Token;
            s.TrialLastVerification = _now();
        });

        // The server's day count overrides the local grace rule until CheckTrialStatus recomputes
        // the status.
        if (response.DaysRemaining > 0)
        {
            SetStatus(LicenseStatus.Trial, response.DaysRemaining);
        }
        else
        {
            SetStatus(LicenseStatus.TrialExpired);
        }
    }
}
