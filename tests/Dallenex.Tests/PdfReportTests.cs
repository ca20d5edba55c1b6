/*
 * Builds and writes PDF reports through PdfReportService. BuildAsync turns a PGN into a report
 * input, Write renders one input to a file, and WriteBatch renders several inputs with a contents
 * page. One test first stores a game and runs the shared batch analysis on it, so the report has
 * annotations to print. Pages are counted by their /Type /Page objects in the raw file.
 */
using System.Collections;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Dallenex.Windows.Services;

namespace Dallenex.Tests;

/// <summary>PDF reports built and written as GameWindow and MainWindow.5 call PdfReportService (internal: reached by reflection).</summary>
public class PdfReportTests
{
    /// <summary>
    /// The type is looked up by full name in the app's assembly. If it is renamed or moved, the
    /// lookup gives null and every call fails there.
    /// </summary>
    private static readonly Type Service = typeof(CoreClient).Assembly.GetType("Dallenex.Windows.Services.PdfReport.PdfReportService")!;

    /// <summary>
    /// Only static methods are called, hence the null target. GetMethod by name alone requires the
    /// method to have no overloads.
    /// </summary>
    private static object? Call(string methode, params object?[] args) => Service.GetMethod(methode)!.Invoke(null, args);

    private static object? P(object o, string nom) => o.GetType().GetProperty(nom)!.GetValue(o);

    private static async Task<object> Build(string pgn)
    {
        // BuildAsync returns a Task of a type this project cannot name, so after awaiting, the
        // value is read through the Task's Result property.
        var tache = (Task)Call("BuildAsync", pgn, false, null, null, CancellationToken.None)!;
        await tache;
        return P(tache, "Result")!;
    }

    /// <summary>Pages of a PDF: its page objects, which the PDF writer leaves uncompressed.</summary>
    private static int Pages(string chemin) =>
        Regex.Matches(Encoding.Latin1.GetString(File.ReadAllBytes(chemin)), @"/Type\s*/Page\b").Count;

    /// <summary>
    /// The ECO and Opening headers give the report an opening name, which is read back as EcoName.
    /// </summary>
    private static string Partie(string blanc, string coups) =>
        $"[White \"{blanc}\"]\n[Black \"Noirs\"]\n[Result \"*\"]\n[ECO \"C20\"]\n[Opening \"Partie du pion roi\"]\n\n{coups} *\n";

    private static string Ecrire(object input)
    {
        var chemin = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");
        // Write takes the input and the destination path and writes the whole PDF there.
        Call("Write", input, chemin);
        return chemin;
    }

    [Fact]
    public async Task A_report_of_a_short_analysed_game_names_its_players_and_opening_over_its_pages()
    {
        await LibraryService.EnsureLoadedAsync();
        var blanc = "Blancs " + Guid.NewGuid();
        var pgn = Partie(blanc, "1. e4 e5 2. Qh5 Nc6 3. Bc4 Nf6 4. Qxf7#");
        var partie = (await LibraryService.Store.AddGameAsync(LibraryService.RecordFromPgn(pgn)))!;
        // The shared queue analyses the game. The loop polls CompletedOf every 100 ms and fails
        // the test once two minutes have passed.
        BatchAnalysisQueue.Shared.Enqueue([partie]);
        for (var fin = DateTime.Now.AddMinutes(2); BatchAnalysisQueue.Shared.CompletedOf(partie.Id) is null; await Task.Delay(100))
            Assert.True(DateTime.Now < fin, "analyse trop longue");
        Assert.True(BatchAnalysisQueue.Shared.CompletedOf(partie.Id)!.Success);

        // The game has seven plies (four White moves, three Black), matching the seven annotations
        // expected below.
        var input = await Build(pgn);

        Assert.Equal((blanc, "Noirs", "Partie du pion roi"), (P(input, "White"), P(input, "Black"), P(input, "EcoName")));
        Assert.Equal(7, ((ICollection)P(input, "Annotations")!).Count);
        var chemin = Ecrire(input);
        Assert.StartsWith("%PDF", File.ReadAllText(chemin));
        // Pages reads the file as Latin-1, so each byte maps to one character and the page markers
        // can be matched in binary data.
        Assert.True(Pages(chemin) >= 3, "fiche, ouverture avec son diagramme, coups critiques");
    }

    [Fact]
    public async Task A_batch_report_has_its_contents_page_and_both_games()
    {
        var a = await Build(Partie("A", "1. d4 d5 2. c4"));
        var b = await Build(Partie("B", "1. e4 c5"));
        // WriteBatch takes an array of the service's own input type, which only reflection can
        // create here.
        var parties = Array.CreateInstance(a.GetType(), 2);
        parties.SetValue(a, 0);
        parties.SetValue(b, 1);
        var chemin = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");

        Call("WriteBatch", parties, chemin);

        // The batch must have both single reports' pages plus one contents page; for example,
        // single reports of 3 and 3 pages give 7.
        Assert.Equal(1 + Pages(Ecrire(a)) + Pages(Ecrire(b)), Pages(chemin));
    }
}
