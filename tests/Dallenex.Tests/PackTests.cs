/*
 * Round-trips packs. A study and some PGN games become drafts, CoreClient.PackBuildAsync builds
 * them into JSON, and the JSON is written to a temp file. The file is then planned, chosen on
 * PackInstallViewModel and installed by PackInstaller. The tests check that installing twice adds
 * nothing the second time, that a study edited since install is skipped unless ConflictTakeTheirs
 * is set, and that a file of another format is refused.
 */
using Avalonia.Headless.XUnit;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Views.Packs;

namespace Dallenex.Tests;

/// <summary>Packs: written as CreerPaquetAsync writes them, installed as OpenPackAsync then ApplyPackAsync install them.</summary>
public class PackTests
{
    /// <summary>
    /// All games share Black, the result and the moves; only White changes, so each test tells its
    /// games apart by the White name.
    /// </summary>
    private static string Partie(string blanc) => $"[White \"{blanc}\"]\n[Black \"Noirs\"]\n[Result \"*\"]\n\n1. e4 e5 *\n";

    /// <summary>Composes a pack of a study and the given games, and writes it to a file.</summary>
    private static async Task<string> Ecrire(StudyEntry etude, params string[] parties)
    {
        // Construire builds drafts from the study, the games (made into records by RecordFromPgn)
        // and the library's folders. It receives File.ReadAllText as a function and an empty list
        // from the last lambda. Each draft is then copied field by field into the PackDraft that
        // PackBuildAsync takes.
        var brouillons = BrouillonsDePaquet.Construire([etude], LibraryService.Studies, [], LibraryService.Exercises,
                parties.Select(p => LibraryService.RecordFromPgn(p)).ToList(), await LibraryService.Store.GetFoldersAsync(),
                new OptionsDeRangement(true, false), File.ReadAllText, _ => [])
            .Select(b => new PackDraft(b.Nature, b.Titre, b.Pgn, b.CheminDeDossier, b.Etiquettes, b.CouleurEtude, b.Rang))
            .ToList();
        var paquet = await CoreClient.PackBuildAsync("Paquet", "Auteur", null, "", "♞", brouillons);
        // The pack gets a random name in the temp folder, so packs from different tests never
        // collide.
        var chemin = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dallenex");
        await File.WriteAllTextAsync(chemin, paquet.Json);
        return chemin;
    }

    /// <summary>The install sheet's choice, then the items and the installer; null when the sheet has nothing to install.</summary>
    private static async Task<PackInstallResult?> Installer(string chemin, Action<PackInstallViewModel>? choisir = null)
    {
        var feuille = new PackInstallViewModel();
        // Load receives the plan CoreClient reads from the file. choisir may then change the
        // sheet, for instance by setting ConflictTakeTheirs, before the install runs.
        feuille.Load(await CoreClient.PackPlanAsync(chemin));
        choisir?.Invoke(feuille);
        PackInstallChoice? choix = null;
        // The handler is attached before InstallCommand runs because the command reports the
        // choice through InstallRequested. If that never fires, the method returns null.
        feuille.InstallRequested += c => choix = c;
        feuille.InstallCommand.Execute(null);
        if (choix is null) return null;
        // Only the chosen item ids are read back from the pack, under the chosen conflict policy,
        // and then handed to PackInstaller.
        return await PackInstaller.InstallAsync(await CoreClient.PackItemsAsync(chemin, choix.ItemIds, choix.ConflictPolicy));
    }

    private static StudyEntry Etude(string pgn)
    {
        // Save returns the path it wrote, and the entry is looked up by that path. The GUID in the
        // title keeps it unique in the shared library.
        var chemin = LibraryService.Studies.Save(pgn, "Étude " + Guid.NewGuid());
        return LibraryService.Studies.Entries.Single(e => e.FilePath == chemin);
    }

    [AvaloniaFact]
    public async Task A_pack_of_two_games_and_a_study_installs_them_once()
    {
        await LibraryService.EnsureLoadedAsync();
        var id = Guid.NewGuid().ToString();
        var etude = Etude("[Event \"Paquet\"]\n\n1. d4 d5 *\n");
        var chemin = await Ecrire(etude, Partie("A " + id), Partie("B " + id));
        // Deleting the study after the pack is written means the first install has to bring it
        // back.
        LibraryService.Studies.Delete(etude);
        // Counts this test's games by the id at the end of White, and its study by title.
        async Task<(int, int)> Compter() => ((await LibraryService.Store.GetGamesAsync()).Count(g => g.White.EndsWith(id)),
            LibraryService.Studies.Entries.Count(e => e.Title == etude.Title));

        Assert.Equal((0, 0), await Compter());
        await Installer(chemin);
        Assert.Equal((2, 1), await Compter());
        // The second install of the same file must add neither the games nor the study again.
        await Installer(chemin);
        Assert.Equal((2, 1), await Compter());
    }

    [AvaloniaFact]
    public async Task A_study_edited_since_its_install_is_kept_unless_the_pack_is_preferred()
    {
        var etude = Etude("[Event \"Paquet\"]\n\n1. c4 e5 *\n");
        var chemin = await Ecrire(etude);
        // The study file is edited after the pack was written, so it now differs from the pack's
        // copy.
        File.WriteAllText(etude.FilePath, "[Event \"Paquet\"]\n\n1. c4 c5 *\n");

        // With the default choice the edited file is kept, and this is reported as one skipped
        // item.
        var garde = await Installer(chemin);
        Assert.Contains("c5", File.ReadAllText(etude.FilePath));
        // With ConflictTakeTheirs, the pack's version replaces the edited one.
        var remplace = await Installer(chemin, f => f.ConflictTakeTheirs = true);

        Assert.Equal((1, 0), (garde!.Skipped, garde.Updated));
        Assert.Equal(1, remplace!.Updated);
        Assert.Contains("e5", File.ReadAllText(etude.FilePath));
    }

    [Fact]
    public async Task A_file_that_is_not_a_pack_is_refused_with_its_message()
    {
        var chemin = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dallenex");
        // Valid JSON whose format field names another format.
        File.WriteAllText(chemin, "{\"format\":\"autre\"}");

        var refus = await Assert.ThrowsAsync<InvalidOperationException>(() => CoreClient.PackPlanAsync(chemin));

        Assert.Equal("Ce fichier n'est pas un paquet Dallenex lisible : " + Path.GetFileName(chemin), refus.Message);
    }
}
