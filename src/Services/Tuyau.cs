using System.IO;

namespace Dallenex.Windows.Services;

/// <summary>
/// Un fil tenu avec un processus lancé — la classe ABSTRAITE que les
/// implémentations respectent, sans que l'appelant sache laquelle il tient.
/// </summary>
internal abstract class Tuyau : IDisposable
{
    /// <summary>L'entrée standard du processus.</summary>
    public abstract TextWriter Entree { get; }

    /// <summary>
    /// La sortie standard du processus — celle où s'écrivent, ligne par ligne, les
    /// réponses du processus.
    /// </summary>
    public abstract TextReader Sortie { get; }

    /// <summary>Le processus est-il encore vivant ?</summary>
    public abstract bool EstVivant { get; }

    /// <summary>
    /// Le code de sortie, quand il est connu — <c>null</c> sinon.
    /// </summary>
    public abstract int? CodeDeSortie { get; }

    /// <summary>
    /// Ce qui s'est réellement lancé (fichier et arguments).
    /// </summary>
    public abstract string Designation { get; }

    /// <summary>Met fin au processus.</summary>
    public abstract void Tuer();

    /// <summary>
    /// Attend la fin du processus ; <c>true</c> s'il s'est terminé dans
    /// <paramref name="delaiMs"/>.
    /// </summary>
    public abstract bool AttendreLaFin(int delaiMs);

    /// <summary>Met fin au processus.</summary>
    /// <remarks>
    /// La garde éventuelle est confiée à l'implémentation de <see cref="Tuer"/>,
    /// qui sait si elle peut tuer.
    /// </remarks>
    public void Dispose()
    {
        // Dispose always ends the process; releasing the pipe never leaves the engine running, and
        // each implementation must make repeated kills harmless.
        Tuer();
    }
}
