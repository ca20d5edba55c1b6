using Dallenex.Windows.Localization;

namespace Dallenex.Windows.Services.Licensing;

/// <summary>Erreur métier claire levée par <see cref="LicenseService"/>.</summary>
public sealed class LicenseException : Exception
{
    public enum ServerReasonKind
    {
        /// <summary>
        /// These four kinds are matched by substring in KindOfServerReason; adding one means adding
        /// a branch there and in ReadableReason.
        /// </summary>
        ActivationLimit,
        NotFound,
        Disabled,
        Expired,
        Other,
    }

    /// <summary>
    /// Vrai si le serveur a DÉLIBÉRÉMENT refusé la clé (4xx hors 408/429) : l'UI doit alors
    /// réinitialiser la page au lieu de laisser la clé sous les yeux. Faux = refus transitoire.
    /// </summary>
    public bool IsServerRefusal { get; private init; }

    /// <summary>Motif de refus brut renvoyé par Lemon (utilisé pour classifier le message).</summary>
    public string? RawReason { get; private init; }

    /// <summary>
    /// Private so every instance goes through a factory that picks the localised message.
    /// </summary>
    private LicenseException(string message) : base(message) { }

    /// <summary>Vrai pour une réponse Lemon de refus définitif (400/401/404/422) : motif collé + remise à zéro en UI.</summary>
    public static bool IsRefusalStatus(int statusCode) =>
        statusCode is >= 400 and < 500 and not 408 and not 429;

    /// <summary>
    /// Only this factory sets IsServerRefusal; ActivationFailed uses the same message but leaves it
    /// false, so the UI keeps the key on screen.
    /// </summary>
    public static LicenseException ServerRejected(string? reason) => new(
        string.Format(Loc.T("Licence.ActivationImpossible"), ReadableReason(reason)))
    { IsServerRefusal = true, RawReason = reason };

    public static LicenseException ActivationFailed(string? reason) => new(
        string.Format(Loc.T("Licence.ActivationImpossible"), ReadableReason(reason))) { RawReason = reason };

    public static LicenseException DeactivationFailed(string? reason) => new(
        string.Format(Loc.T("Licence.DesactivationImpossible"), ReadableReason(reason))) { RawReason = reason };

    public static LicenseException WrongProduct() => new(Loc.T("Licence.CleAutreProduit"));

    /// <summary>Classe l'un des 4 motifs distincts renvoyés par Lemon.</summary>
    public static ServerReasonKind KindOfServerReason(string? raw)
    {
        // Null is treated as empty, which matches nothing and falls through to Other.
        var lower = (raw ?? string.Empty).ToLowerInvariant();
        // Order matters: the first match wins, so a reason containing both "not found" and
        // "expired" is classed NotFound.
        if (lower.Contains("activation limit")) return ServerReasonKind.ActivationLimit;
        if (lower.Contains("not found")) return ServerReasonKind.NotFound;
        if (lower.Contains("disabled")) return ServerReasonKind.Disabled;
        if (lower.Contains("expired")) return ServerReasonKind.Expired;
        return ServerReasonKind.Other;
    }

    /// <summary>Traduit le motif serveur en message humain (texte brut pour « Autre »).</summary>
    public static string ReadableReason(string? raw) => KindOfServerReason(raw) switch
    {
        ServerReasonKind.ActivationLimit => Loc.T("Licence.RefusLimite"),
        ServerReasonKind.NotFound => Loc.T("Licence.RefusInconnue"),
        ServerReasonKind.Disabled => Loc.T("Licence.RefusDesactivee"),
        ServerReasonKind.Expired => Loc.T("Licence.RefusExpiree"),
        _ => raw ?? string.Empty,
    };

    /// <summary>Erreur réseau générique.</summary>
    public static LicenseException NetworkError() => new(Loc.T("Licence.ErreurReseau"));
}
