namespace Dallenex.Windows.Services;

/// <summary>Journal des lectures et notifications du réglage partagé ou des arrêts de CE processus.</summary>
internal static class BancReglages
{
    public static void Ecrire(string ligne)
    {
        var chemin = Banc.Variable("DALLENEX_REGLAGES_LOG");
        // Without a configured path nothing is logged. Write errors are swallowed so that logging
        // never interrupts the caller.
        if (string.IsNullOrEmpty(chemin)) return;
        try { File.AppendAllText(chemin, ligne + "\n"); }
        catch { }
    }
}
