using System.Security.Cryptography;
using System.Text;
using Dallenex.Windows.Services.Library;

namespace Dallenex.Windows.Services;

/// <summary>Une partie d'un fichier PGN qui en contient plusieurs.</summary>
public sealed record SegmentPgn(string Texte);

/// <summary>
/// Origine d'une partie ouverte depuis un fichier à plusieurs parties : le fichier, son rang et
/// l'empreinte de son texte, pour n'y remplacer qu'elle à l'enregistrement.
/// </summary>
public sealed class PartieDeConteneur(string chemin, int rang, string empreinte)
{
    public string Chemin { get; } = chemin;
    public int Rang { get; private set; } = rang;
    public string Empreinte { get; private set; } = empreinte;

    /// <summary>Vrai si cette origine désigne ce fichier.</summary>
    public bool Concerne(string chemin)
        => string.Equals(Path.GetFullPath(chemin), Path.GetFullPath(Chemin), StringComparison.OrdinalIgnoreCase);

    /// <summary>Suit la partie après une écriture : nouveau rang, nouvelle empreinte.</summary>
    public void Suivre(int rang, string empreinte)
    {
        Rang = rang;
        Empreinte = empreinte;
    }
}

/// <summary>Opérations sur un fichier PGN à plusieurs parties.</summary>
public static class PgnConteneur
{
    public static IReadOnlyList<SegmentPgn> Decouper(string pgn)
        => PgnSplitter.Split(pgn).Select(t => new SegmentPgn(t)).ToList();

    /// <summary>Empreinte d'une partie, insensible aux fins de ligne et aux blancs autour.</summary>
    public static string Empreinte(string partie)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            (partie ?? "").Replace("\r\n", "\n").Trim()))).Substring(0, 16);

    /// <summary>
    /// Remplace la partie de rang <paramref name="rang"/> (ou, si elle a bougé, celle qui porte
    /// l'empreinte) par <paramref name="nouvelle"/> ; null si elle est introuvable.
    /// </summary>
    public static string? Remplacer(string conteneur, int rang, string empreinte, string nouvelle, out int nouveauRang)
    {
        var parties = PgnSplitter.Split(conteneur).ToList();
        nouveauRang = rang >= 0 && rang < parties.Count && Empreinte(parties[rang]) == empreinte
            ? rang
            : parties.FindIndex(p => Empreinte(p) == empreinte);
        if (nouveauRang < 0) return null;
        parties[nouveauRang] = nouvelle.Replace("\r\n", "\n").Trim();
        return string.Join("\n\n", parties) + "\n";
    }
}
