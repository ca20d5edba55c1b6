namespace Dallenex.Windows.Services;

/// <summary>Profil de l'analyse de partie (lot et analyse complète) ; l'empreinte entre dans la
/// clé du cache d'analyses, qu'un changement de profil invalide.</summary>
public static class AnalysisProfile
{
    public const int BatchDepth = 18;

    public static string Fingerprint => $"batch-d{BatchDepth}";
}
