using System.Text.Json;

namespace Dallenex.Windows.Services;

/// <summary>Identité annoncée par le service dans son pong d'ouverture
/// (<c>{"event":"pong","service","version","protocol","pid","engine","cache"}</c>) ; un champ
/// absent reste null.</summary>
public sealed record IdentiteDuService(string? Service, string? Version, int? Protocole, int? Pid,
    string? Moteur, string? Cache)
{
    public static IdentiteDuService Lire(JsonElement pong)
    {
        string? Texte(string nom) => pong.TryGetProperty(nom, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        int? Entier(string nom) => pong.TryGetProperty(nom, out var v) && v.ValueKind == JsonValueKind.Number ? v.IntValeur(0) : null;
        return new(Texte("service"), Texte("version"), Entier("protocol"), Entier("pid"), Texte("engine"), Texte("cache"));
    }

    public override string ToString() =>
        $"{Service ?? "?"} {Version ?? "?"} (protocole {Protocole?.ToString() ?? "?"}, PID {Pid?.ToString() ?? "?"}, moteur {Moteur ?? "aucun"}, cache {Cache ?? "?"})";
}

/// <summary>Veille sur les services identifiés : un protocole autre que celui de l'appli, ou deux
/// versions différentes d'un canal à l'autre, est une divergence — l'analyse est alors désactivée
/// et le service congédié ; un cache tenu en mémoire seulement est signalé.</summary>
public static class VeilleDuService
{
    public const int ProtocoleAttendu = 1;

    static readonly object Verrou = new();
    static string? _version;

    /// <summary>Description de la divergence constatée, ou null.</summary>
    public static string? Divergence { get; private set; }

    public static bool CacheEnMemoire { get; private set; }

    public static bool AnalyseDesactivee => Divergence is not null;

    /// <summary>L'état (divergence, cache) a changé ; levé hors du thread d'affichage.</summary>
    public static event Action? Change;

    /// <summary>Prend connaissance de l'identité du canal ; true = ce service diverge et doit être arrêté.</summary>
    public static bool Recevoir(string canal, IdentiteDuService identite)
    {
        Journal.Ecrire("service", $"canal « {canal} » : {identite}");
        string? divergence = null;
        bool change;
        lock (Verrou)
        {
            if (identite.Protocole is { } p && p != ProtocoleAttendu)
                divergence = $"canal « {canal} » : protocole {p}, attendu {ProtocoleAttendu}";
            else if (identite.Version is { } v)
            {
                if (_version is null) _version = v;
                else if (v != _version) divergence = $"canal « {canal} » : version {v}, autre canal en {_version}";
            }
            var memoire = CacheEnMemoire || identite.Cache == "memory";
            change = (divergence is not null && Divergence is null) || memoire != CacheEnMemoire;
            if (divergence is not null) Divergence ??= divergence;
            CacheEnMemoire = memoire;
        }
        if (divergence is not null) Journal.Ecrire("service", "divergence : " + divergence + " — analyse désactivée.");
        if (change) Change?.Invoke();
        return divergence is not null;
    }
}
