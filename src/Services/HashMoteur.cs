namespace Dallenex.Windows.Services;

/// <summary>Taille de la table de hachage du moteur UCI, par canal, passée au service dans
/// DALLENEX_ENGINE_HASH (Mo) : les canaux d'analyse reçoivent une part de la mémoire de la
/// machine, les canaux de règles le minimum.</summary>
public static class HashMoteur
{
    public const string Variable = "DALLENEX_ENGINE_HASH";

    public static IEnumerable<KeyValuePair<string, string>> Variables(string canal)
    {
        long memoireMo = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024);
        long mo = canal is "eval" or "travail"
            ? Math.Clamp(memoireMo / 32, 64, 1024)
            : 16;
        yield return new(Variable, mo.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}
