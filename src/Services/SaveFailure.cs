using Avalonia.Threading;
using Dallenex.Windows.Localization;

namespace Dallenex.Windows.Services;

/// <summary>
/// Une sauvegarde disque a échoué (<c>IOException</c> : disque plein,
/// permissions, OneDrive verrouillé…) : l'ignorer silencieusement ferait
/// perdre à l'élève son travail au moment où il croit qu'il est bien
/// enregistré. Tout échec de sauvegarde passe ici : un avis visible,
/// pas plus d'un par <see cref="Repetition"/> pour un même message
/// (une sauvegarde par coup serait sinon un déluge).
/// </summary>
public static class SaveFailure
{
    /// <summary>Intervalle minimal entre deux avis identiques.</summary>
    public static readonly TimeSpan Repetition = TimeSpan.FromSeconds(20);

    static readonly object Gate = new();
    static string? _last;
    static DateTime _lastAt;

    /// <summary>
    /// Avis d'échec : <paramref name="message"/> (déjà localisé
    /// par l'appelant, qui sait de quoi il s'agissait), transmis à
    /// <see cref="ToastCenter"/> après le filtre de répétition.
    /// </summary>
    public static void Report(string message)
    {
        // Blank messages are dropped before touching the repetition state, so they never reset the
        // throttle.
        if (string.IsNullOrWhiteSpace(message)) return;
        lock (Gate)
        {
            var now = DateTime.UtcNow;
            // Only an identical message within 20 seconds is suppressed; a different message
            // always shows and becomes the new reference. Example: A at 0 s, A at 5 s suppressed,
            // B at 6 s shown, A at 7 s shown.
            if (_last == message && now - _lastAt < Repetition)
                return;
            _last = message;
            _lastAt = now;
        }
        // The toast is raised outside the lock so UI work never runs while other savers wait on
        // Gate.
        ToastCenter.Error(message);
    }

    /// <summary>
    /// Efface la mémoire de répétition (tests ; aussi utile quand
    /// l'appelant sait avoir rétabli un disque sain, sans
    /// attendre la fenêtre).
    /// </summary>
    public static void Forget()
    {
        lock (Gate)
        {
            _last = null;
            _lastAt = default;
        }
    }
}
