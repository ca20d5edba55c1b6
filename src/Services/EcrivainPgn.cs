namespace Dallenex.Windows.Services;

/// <summary>
/// Écrit un PGN édité : la partie seule dans son conteneur, ou le fichier entier pour
/// un PGN ordinaire.
/// </summary>
public static class EcrivainPgn
{
    /// <summary>
    /// Écrit atomiquement. Si l'origine désigne une partie de ce fichier existant, seule
    /// cette partie est remplacée ; sinon le fichier entier est écrit.
    /// </summary>
    public static ResultatEcriturePgn Ecrire(
        string chemin, string pgn, PartieDeConteneur? origine)
    {
        // A write of the whole file also happens when the file no longer exists or the origin
        // refers to another path.
        if (origine is null || !origine.Concerne(chemin) || !File.Exists(chemin))
        {
            EcritureAtomique.Ecrire(chemin, pgn);
            return ResultatEcriturePgn.FichierEntier;
        }
        var remplace = PgnConteneur.Remplacer(
            PgnText.Read(chemin), origine.Rang, origine.Empreinte, pgn, out var nouveauRang);
        // When the game is not found by rank and fingerprint, nothing is written.
        if (remplace is null) return ResultatEcriturePgn.PartieIntrouvable;
        EcritureAtomique.Ecrire(chemin, remplace);
        // The origin is moved to the new rank and fingerprint only after the write succeeds, so
        // later saves find this version.
        origine.Suivre(nouveauRang, PgnConteneur.Empreinte(pgn));
        return ResultatEcriturePgn.PartieRemplacee;
    }

    public static Task<ResultatEcriturePgn> EcrireAsync(
        string chemin, string pgn, PartieDeConteneur? origine) =>
        Task.Run(() => Ecrire(chemin, pgn, origine));
}
