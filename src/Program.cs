using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Platform;
using Dallenex.Windows.Services;

namespace Dallenex.Windows;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // The startup timer begins before anything else, so every later step is measured from
        // process start.
        ChronoDemarrage.Commencer();
        // The journal is armed before the instance check, so even a launch that gives way to a
        // running instance is logged.
        Journal.Armer();
        // Une instance par session : une session qui porte déjà la sienne
        // rend la main au lieu d'en ouvrir une seconde.
        var instance = InstanceUnique.Reclamer();
        // Null means another instance in this session already holds the claim; this launch only
        // wakes it and exits without starting the UI.
        if (instance is null)
        {
            // Une instance qui tourne est ce qu'on attend d'elle : on la réveille
            // pour lui passer un éventuel paquet à ouvrir en Vitrine. Réveillée,
            // normal. Muette, on dit ce qui se passe.
            string? paquet = args.FirstOrDefault(a => a.EndsWith(".dallenex", StringComparison.OrdinalIgnoreCase) && File.Exists(a));
            var reponse = InstanceUnique.ReveillerLExistante(paquet: paquet);
            // Any answer other than silence is treated as a successful handover.
            if (reponse == InstanceUnique.ReponseAuReveil.PersonneNeRepond)
                InstanceUnique.AvertirQuePersonneNeRepond();
            else
                Journal.Ecrire("instance", "une Régence tourne déjà dans cette session : ce lancement se retire.");
            return;
        }
        try
        {
            Localization.Loc.SuivreLeSysteme();
            ChronoDemarrage.Etape("instance et langue prêtes");
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            Journal.Ecrire("arrêt", "fin normale.");
        }
        catch (Exception ex)
        {
            // Exception fatale avant/hors boucle d'événements : journalisée
            // puis relancée (la trace système reste inchangée).
            Journal.Incident("exception fatale (boucle principale)", ex);
            // Rethrowing keeps the original stack trace and the exit failure the system sees.
            throw;
        }
        finally
        {
            // Releasing the claim in finally lets a later launch become the single instance even
            // after a fatal exception.
            instance.Dispose();
        }
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
        // Banc de caractérisation : mode logiciel forcé côté Windows (la mesure
        // doit ignorer l'accélération ; sans effet hors Windows).
        if (Banc.Variable("DALLENEX_SOFTWARE_RENDER") == "1" && OperatingSystem.IsWindows())
        {
            builder = builder.With(new Avalonia.Win32PlatformOptions
            {
                RenderingMode = [Avalonia.Win32RenderingMode.Software]
            });
        }
        return builder;
    }
}
