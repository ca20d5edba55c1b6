using System;

namespace Dallenex.Windows.Services;

/// <summary>
/// Bus d'événements: les services produisent un message sans savoir s'il sera affiché,
/// ni où. Le MainWindow s'y abonne et lui fournit la vraie surface de rendu.
/// C'est la seule façon propre de déclencher un toast depuis un service statique.
/// </summary>
public static class ToastCenter
{
    // Écho des notifications sur la console d'erreur, activé par DALLENEX_TRACE_TOASTS=1 :
    // utile pour relire les notifications émises depuis un fil de tâche de fond.
    private static readonly bool Trace = string.Equals(Banc.Variable("DALLENEX_TRACE_TOASTS"), "1");

    /// <summary>Les abonnés sont responsables de thread-marshalling (Dispatcher.UIThread.Post).</summary>
    public static event Action<ToastLevel, string>? Published;

    private static void Publish(ToastLevel level, string message)
    {
        // Trace is read once when the type is initialised; changing the variable later has no
        // effect until restart.
        if (Trace)
        {
            try
            {
                // The echo runs on the publisher's thread, before any marshalling, so it shows
                // which thread emitted the notification.
                Console.Error.WriteLine($"[toast] {level.ToString().ToUpperInvariant()} · {message}");
                Console.Error.Flush();
            }
            catch
            {
                // Sous WinExe la console peut être indisponible : l'écho ne doit jamais casser un toast.
            }
        }
        // With no subscriber, for example before MainWindow subscribes, the message is silently
        // dropped.
        Published?.Invoke(level, message);
    }

    public static void Info(string message)    => Publish(ToastLevel.Info, message);
    public static void Success(string message) => Publish(ToastLevel.Success, message);
    public static void Warning(string message) => Publish(ToastLevel.Warning, message);
    public static void Error(string message)   => Publish(ToastLevel.Error, message);
}
