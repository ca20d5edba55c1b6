using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Dallenex.Windows.Services;

/// <summary>Une seule instance par session d'utilisateur : un fichier verrou tenu ouvert en
/// exclusivité, et un tuyau nommé par lequel un second lancement réveille la première instance
/// (en lui passant le paquet .dallenex à ouvrir, s'il y en a un).</summary>
public sealed class InstanceUnique : IDisposable
{
    public enum ReponseAuReveil { Reveillee, PersonneNeRepond }

    const int DelaiDeReveilMs = 5000;

    /// <summary>La revendication de ce processus, tant qu'elle tient.</summary>
    public static InstanceUnique? Courante { get; private set; }

    // La session Windows (ouverture de session) ; ailleurs le SessionId est celui du terminal : l'utilisateur suffit.
    static string Nom => $"Dallenex-{Environment.UserName}" +
        (OperatingSystem.IsWindows() ? $"-{System.Diagnostics.Process.GetCurrentProcess().SessionId}" : "");

    readonly FileStream _verrou;
    readonly CancellationTokenSource _arret = new();

    InstanceUnique(FileStream verrou) => _verrou = verrou;

    /// <summary>Prend la place de l'instance de la session ; null si une autre la tient.</summary>
    public static InstanceUnique? Reclamer()
    {
        try
        {
            var chemin = Path.Combine(Path.GetTempPath(), Nom + ".lock");
            var flux = new FileStream(chemin, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            return Courante = new InstanceUnique(flux);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>Réveille l'instance qui tient la place et lui passe <paramref name="paquet"/>.</summary>
    public static ReponseAuReveil ReveillerLExistante(string? paquet)
    {
        try
        {
            using var tuyau = new NamedPipeClientStream(".", Nom, PipeDirection.InOut);
            tuyau.Connect(DelaiDeReveilMs);
            using var lecteur = new StreamReader(tuyau);
            using var ecrivain = new StreamWriter(tuyau) { AutoFlush = true };
            ecrivain.WriteLine(paquet ?? string.Empty);
            var lire = lecteur.ReadLineAsync();
            return lire.Wait(DelaiDeReveilMs) && lire.Result == "ok"
                ? ReponseAuReveil.Reveillee : ReponseAuReveil.PersonneNeRepond;
        }
        catch (Exception ex)
        {
            Journal.Ecrire("instance", "réveil sans réponse : " + ex.Message);
            return ReponseAuReveil.PersonneNeRepond;
        }
    }

    /// <summary>Une instance tient la place mais ne répond pas : on le dit (journal, et sous
    /// Windows une boîte de message, l'interface n'étant pas encore démarrée).</summary>
    public static void AvertirQuePersonneNeRepond()
    {
        const string texte = "Dallenex est déjà ouvert dans cette session mais ne répond pas. " +
                             "Fermez-le (ou terminez le processus) puis relancez.";
        Journal.Ecrire("instance", "une instance tient la place mais ne répond pas.");
        Console.Error.WriteLine(texte);
        if (OperatingSystem.IsWindows())
            try { MessageBoxW(IntPtr.Zero, texte, "Dallenex", 0x30); } catch { }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    /// <summary>Écoute les réveils des lancements suivants ; <paramref name="paquetRecu"/> reçoit
    /// le paquet transmis (null s'il n'y en a pas), hors du thread d'affichage.</summary>
    public void EcouterLesReveils(Action<string?> paquetRecu)
    {
        var arret = _arret.Token;
        _ = Task.Run(async () =>
        {
            while (!arret.IsCancellationRequested)
            {
                try
                {
                    await using var tuyau = new NamedPipeServerStream(Nom, PipeDirection.InOut, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await tuyau.WaitForConnectionAsync(arret).ConfigureAwait(false);
                    using var lecteur = new StreamReader(tuyau);
                    await using var ecrivain = new StreamWriter(tuyau) { AutoFlush = true };
                    var ligne = await lecteur.ReadLineAsync(arret).ConfigureAwait(false);
                    await ecrivain.WriteLineAsync("ok").ConfigureAwait(false);
                    Journal.Ecrire("instance", "réveillée par un second lancement.");
                    paquetRecu(string.IsNullOrEmpty(ligne) ? null : ligne);
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    Journal.Incident("instance : écoute des réveils", ex);
                    try { await Task.Delay(500, arret).ConfigureAwait(false); } catch { return; }
                }
            }
        });
    }

    public void Dispose()
    {
        _arret.Cancel();
        _verrou.Dispose();
        if (ReferenceEquals(Courante, this)) Courante = null;
    }
}
