using System;
using System.IO;
using System.Text;
using Dallenex.Windows.Services.Library;

namespace Dallenex.Windows.Services;

/// <summary>Journal de l'application : un fichier texte en append (journal.log) sous
/// <see cref="Dossier"/>, une ligne horodatée par évènement. Une écriture ratée est oubliée :
/// le journal ne fait jamais tomber l'appli.</summary>
public static class Journal
{
    /// <summary>Au-delà, le fichier devient journal.1.log au prochain armement.</summary>
    const long TailleMax = 2 * 1024 * 1024;

    static readonly object Verrou = new();
    static StreamWriter? _fichier;

    /// <summary>Dossier des journaux et diagnostics, sous le dossier de données.</summary>
    public static string Dossier => Path.Combine(LibraryPaths.Root, "Journal");

    public static string Chemin => Path.Combine(Dossier, "journal.log");

    /// <summary>Ouvre le fichier (avec rotation s'il est trop gros) et note le lancement.</summary>
    public static void Armer()
    {
        lock (Verrou)
        {
            if (_fichier is not null) return;
            try
            {
                Directory.CreateDirectory(Dossier);
                var info = new FileInfo(Chemin);
                if (info.Exists && info.Length > TailleMax)
                    File.Move(Chemin, Path.Combine(Dossier, "journal.1.log"), overwrite: true);
                var flux = new FileStream(Chemin, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                _fichier = new StreamWriter(flux, new UTF8Encoding(false)) { AutoFlush = true };
            }
            catch { return; }
        }
        Ecrire("lancement", $"Dallenex {typeof(Journal).Assembly.GetName().Version} — PID {Environment.ProcessId}, {Environment.OSVersion}.");
    }

    public static void Ecrire(string categorie, string message)
    {
        var ligne = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{categorie}] {message}";
        lock (Verrou)
        {
            try
            {
                // Chaque ligne va au bout du fichier : une autre instance peut y avoir écrit depuis.
                if (_fichier is not null) { _fichier.BaseStream.Seek(0, SeekOrigin.End); _fichier.WriteLine(ligne); }
                else
                {
                    Directory.CreateDirectory(Dossier);
                    File.AppendAllText(Chemin, ligne + Environment.NewLine);
                }
            }
            catch { }
        }
    }

    public static void Incident(string contexte, Exception ex) =>
        Ecrire("incident", $"{contexte} — {ex}");
}
