using Dallenex.Windows.Services.Library;

namespace Dallenex.Windows.Services;

/// <summary>
/// Écrit via un fichier temporaire suivi d'un remplacement.
/// </summary>
public static class EcritureAtomique
{
    /// <summary>
    /// Temporary names are the target path plus this suffix and 8 lower-case hex characters, the
    /// exact pattern that EstUnFichierDePassage accepts.
    /// </summary>
    private const string Suffixe = ".tmp-";
    private const int LongueurIdentifiant = 8;

    private static readonly System.Text.UTF8Encoding SansBom = new(false);

    public static void Ecrire(string chemin, byte[] contenu) =>
        Poser(chemin, tmp => File.WriteAllBytes(tmp, contenu));

    public static void Ecrire(string chemin, string contenu) =>
        Poser(chemin, tmp => File.WriteAllText(tmp, contenu, SansBom));

    private static void Poser(string chemin, Action<string> ecrireDans)
    {
        var dossier = Path.GetDirectoryName(chemin);
        // « document.pgn » suffit : répertoire courant.
        if (!string.IsNullOrEmpty(dossier)) Directory.CreateDirectory(dossier);
        // Même dossier, donc même volume : le remplacement final reste atomique.
        var tmp = chemin + Suffixe + Guid.NewGuid().ToString("N")[..LongueurIdentifiant];
        try
        {
            ecrireDans(tmp);
            LibraryJson.Remplacer(source: tmp, cible: chemin);
        }
        catch
        {
            try { File.Delete(tmp); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Balaie les temporaires abandonnés dans <paramref name="dossier"/>.
    ///
    /// Ne s'attaque qu'aux fichiers au motif <c>*.tmp-&lt;8 hex&gt;</c> que cette classe
    /// elle-même produit : un nom quelconque contenant « .tmp » n'est pas touché.
    /// Une borne d'âge protège une écriture concurrente, dont le temporaire serait récent.
    /// </summary>
    public static int PurgerTemporaires(string dossier, TimeSpan? plusVieuxQue = null)
    {
        // By default only temporaries older than one minute are deleted.
        var seuil = DateTime.UtcNow - (plusVieuxQue ?? TimeSpan.FromMinutes(1));
        var purges = 0;
        try
        {
            if (!Directory.Exists(dossier)) return 0;
            // The wildcard matches widely, so each name is checked strictly before anything is
            // deleted.
            foreach (var chemin in Directory.EnumerateFiles(dossier, "*" + Suffixe + "*"))
            {
                if (!EstUnFichierDePassage(chemin)) continue;
                try
                {
                    // Plus récent que le seuil : une écriture peut encore être en cours.
                    if (File.GetLastWriteTimeUtc(chemin) > seuil) continue;
                    File.Delete(chemin);
                    purges++;
                }
                catch
                {
                    // Verrou, lecture impossible : le fichier est laissé en place.
                }
            }
        }
        catch
        {
            // Dossier illisible : le balayage n'échoue jamais.
        }
        return purges;
    }

    /// <summary>Motif strict <c>.tmp-xxxxxxxx</c>, pour ne pas toucher à un nom tiers.</summary>
    private static bool EstUnFichierDePassage(string chemin)
    {
        var nom = Path.GetFileName(chemin);
        var position = nom.LastIndexOf(Suffixe, StringComparison.Ordinal);
        if (position < 0) return false;
        var id = nom.AsSpan(position + Suffixe.Length);
        if (id.Length != LongueurIdentifiant) return false;
        foreach (var c in id)
            if (!char.IsAsciiHexDigitLower(c)) return false;
        return true;
    }
}
