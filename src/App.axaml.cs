using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Threading;
using Dallenex.Windows.Services;
using Dallenex.Windows.Services.Library;
using Dallenex.Windows.Services.Updates;
using Dallenex.Windows.Views;
using Dallenex.Windows.Views.Settings;
using Dallenex.Windows.Views.Updates;

namespace Dallenex.Windows;

public class App : Application
{
    public override void Initialize()
    {
        ChronoDemarrage.Etape("plateforme Avalonia prête");
        AvaloniaXamlLoader.Load(this);
        ChronoDemarrage.Etape("styles chargés");
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Toute exception UI non gérée est consignée dans le journal.
        Dispatcher.UIThread.UnhandledException += (_, e) => Services.Journal.Incident("exception fatale (interface)", e.Exception);
        PieceSets.BindToSettings();
        Notation.BindToSettings();
        AppearanceTheme.BindToSettings();
        Tooltips.BindToSettings();
        EngineRegime.BindToSettings();
        EchelleDeTexte.BindToSettings();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The app only ends on an explicit Shutdown call, so closing the main window alone
            // does not end the process; the bench modes and any secondary windows rely on that.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            ChronoDemarrage.Etape("réglages appliqués");
            var main = new MainWindow();
            ChronoDemarrage.Etape("accueil construit");
            desktop.MainWindow = main;

            // Lancé sur un fichier .dallenex (double‑clic) : on l'ouvre tout de
            // suite en Vitrine, dans la même fenêtre — pas de message « l'appli
            // est déjà ouverte ».
            string? paquet = desktop.Args?.FirstOrDefault(a => a.EndsWith(".dallenex", StringComparison.OrdinalIgnoreCase) && File.Exists(a));
            if (paquet is not null)
                main.Opened += (_, _) => _ = main.OpenPackAsync(paquet);

            // Persistance de la bibliothèque au plus tard : toute écriture
            // faite pendant la vie de l'appli est synchronisée avant la
            // coupure du processus par le système.
            desktop.ShutdownRequested += (_, _) =>
            {
                // Flushes synchronously because the process may be cut right after this handler;
                // the shared channels and updater are stopped only once library writes are down.
                LibraryService.FlushAllBlocking();
                CoreClient.ShutdownSharedChannels();
                Updater.Stop();
            };
            // Flushing again on Exit and ProcessExit covers shutdown paths that skip
            // ShutdownRequested; repeated flushes are expected here.
            desktop.Exit += (_, _) => LibraryService.FlushAllBlocking();
            AppDomain.CurrentDomain.ProcessExit += (_, _) => LibraryService.FlushAllBlocking();
            // Le démarrage lourd ne doit pas précéder l'affichage : il attend
            // l'ouverture de la fenêtre.
            main.Opened += (_, _) =>
            {
                ChronoDemarrage.Etape("fenêtre ouverte");
                Updater.Start();
                ChronoDemarrage.Etape("mises à jour initialisées");
                // Un cycle de rendu derrière l'ouverture : la première peinture
                // du contenu a bien eu lieu, ce point marque l'interface utilisable.
                Dispatcher.UIThread.Post(() => ChronoDemarrage.Etape("interface disponible", decisif: true), DispatcherPriority.Background);
                if (BookPresence.Avertissement is { } annonce)
                    ToastCenter.Warning(annonce);
            };
            // Losing focus triggers a background flush without awaiting it, so a crash while the
            // app sits in the background loses less.
            main.Deactivated += (_, _) => _ = LibraryService.FlushAllAsync();

            // Une seconde instance réveille celle‑ci : fenêtre restaurée et
            // paquet éventuel ouvert en Vitrine.
            InstanceUnique.Courante?.EcouterLesReveils(
                paquetRecu =>
                {
                    // Wake-ups arrive off the UI thread, so every window change is marshalled
                    // through the dispatcher.
                    Dispatcher.UIThread.Post(() =>
                    {
                        // Show and Activate alone leave a minimized window minimized, so the state
                        // is restored first.
                        if (main.WindowState == WindowState.Minimized)
                            main.WindowState = WindowState.Normal;
                        main.Show();
                        main.Activate();
                        if (paquetRecu is not null) _ = main.OpenPackAsync(paquetRecu);
                    });
                });

            // Re‑démarrage en mode banc : applique des apparences en boucle
            // et sort.
            string? script = Banc.Variable("DALLENEX_AUTO_APPARENCE");
            // An empty variable counts as no script, which keeps the bench mode off.
            if (script is { Length: > 0 })
                main.Opened += (_, _) => _ = BancApparence(script, desktop);

            // tests de persistance de la bibliothèque (mode banc).
            string? aImporter = Banc.Variable("DALLENEX_AUTO_IMPORT");
            string? aCompter = Banc.Variable("DALLENEX_AUTO_COMPTER");
            // Either variable alone is enough to start the library bench; the other stays null or
            // empty and its step is skipped.
            if (!string.IsNullOrEmpty(aImporter) || !string.IsNullOrEmpty(aCompter))
                main.Opened += (_, _) => _ = BancBibliotheque(aImporter, aCompter, desktop);
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Re‑démarrage en mode banc : applique des apparences en boucle et sort.
    /// </summary>
    static async Task BancApparence(string script, IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Unknown appearance names are skipped silently, and the match ignores case; for example
        // "Dark, x ,light" applies two appearances, 600 ms apart.
        foreach (var etape in script.Split(',', StringSplitOptions.RemoveEmptyEntries))
            if (Enum.TryParse<AppearancePreference>(etape.Trim(), true, out var preference))
            {
                AppSettings.Current.Appearance = preference;
                // The pause lets each appearance repaint before the next one is applied.
                await Task.Delay(600);
            }
        // Désactivation puis réactivation des info‑bulles à l'exécution,
        // vérifiées sur la fenêtre déjà ouverte.
        foreach (var etat in new[] { false, true })
        {
            AppSettings.Current.TooltipsEnabled = etat;
            AppSettings.Current.QuietAnalysis = etat;
            await Task.Delay(500);
            BancReglages.Ecrire("  vérification après repeinte : info-bulles actives sur la fenêtre = "
                + (desktop.MainWindow is { } fenetre ? ToolTip.GetServiceEnabled(fenetre).ToString() : "?"));
        }

        desktop.Shutdown();
    }

    /// <summary>
    /// Vérifications du banc sur la persistance de la bibliothèque (mode
    /// banc) : compte les parties, importe un PGN, puis sort. </summary>
    static async Task BancBibliotheque(string? aImporter, string? aCompter,
        IClassicDesktopStyleApplicationLifetime desktop)
    {
        await LibraryService.EnsureLoadedAsync();
        if (!string.IsNullOrEmpty(aCompter))
        {
            var parties = await LibraryService.Store.GetGamesAsync();
            var sb = new System.Text.StringBuilder();
            sb.Append(parties.Count).Append(" partie(s)\n");
            foreach (var p in parties)
                sb.Append("  ").Append(p.White).Append(" c. ").Append(p.Black)
                  .Append(" (").Append(p.Result).Append(")\n");
            // A failed report write must not keep the bench from shutting down.
            try { File.WriteAllText(aCompter, sb.ToString()); } catch { /* ignoré */ }
        }
        // The import runs after the count, so the report shows the library as it was before the
        // import.
        if (!string.IsNullOrEmpty(aImporter) && File.Exists(aImporter))
            await LibraryService.Store.ImportPgnFileAsync(aImporter);
        desktop.Shutdown();
    }
}
