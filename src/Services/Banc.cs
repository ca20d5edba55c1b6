namespace Dallenex.Windows.Services;

/// <summary>Barrières du banc d'essai, en code : inertes partout ailleurs.</summary>
internal static class Banc
{
    /// <summary>
    /// Fixed at false, so every bench variable reads as null.
    /// </summary>
    public static bool Actif => false;

    /// <summary>Variable d'environnement du banc ; hors banc, toujours null.</summary>
    public static string? Variable(string nom) => Actif ? Environment.GetEnvironmentVariable(nom) : null;
}
