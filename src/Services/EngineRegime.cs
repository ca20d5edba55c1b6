namespace Dallenex.Windows.Services;

/// <summary>
/// Le réglage Silencieux/Performance transmis au moteur.
/// </summary>
/// <remarks>
/// La valeur passe par une variable d'environnement du processus courant, héritée par tout
/// service lancé ensuite.
/// </remarks>
public static class EngineRegime
{
    /// <summary>Nom de la variable d'environnement.</summary>
    public const string Variable = "DALLENEX_QUIET_ANALYSIS";

    /// <summary>
    /// Prevents subscribing to PropertyChanged more than once.
    /// </summary>
    private static bool _bound;

    /// <summary>Positionne la variable et l'écrit. Vrai si la valeur a changé.</summary>
    public static bool Apply()
    {
        // The setting is encoded as "1" for quiet and "0" for performance.
        string value = AppSettings.Current.QuietAnalysis ? "1" : "0";
        // Comparing against the current value lets the caller recycle channels only when something
        // actually changed.
        bool changed = Environment.GetEnvironmentVariable(Variable) != value;
        if (changed)
        {
            Environment.SetEnvironmentVariable(Variable, value);
        }
        // The value is logged on every call, whether or not it changed.
        BancReglages.Ecrire($"regime moteur : reglage={(AppSettings.Current.QuietAnalysis ? "Silencieux" : "Performance")} {Variable}={Environment.GetEnvironmentVariable(Variable)} " +
            $"(hérité par tout service lancé ensuite)");
        return changed;
    }

    /// <summary>
    /// À appeler une fois au démarrage : applique le réglage, puis le réapplique à chaque
    /// changement. Si la valeur change, les canaux partagés inactifs sont recyclés pour la reprendre.
    /// </summary>
    public static void BindToSettings()
    {
        if (_bound)
        {
            return;
        }
        _bound = true;
        Apply();
        AppSettings.Current.PropertyChanged += (_, e) =>
        {
            // A null property name signals that every property may have changed, so it is handled
            // too.
            if (e.PropertyName is not (null or nameof(Settings.QuietAnalysis)))
            {
                return;
            }
            if (Apply())
            {
                // Only idle shared channels are recycled. Busy ones keep the old value until they
                // are restarted.
                CoreClient.RecycleIdleSharedChannels();
            }
        };
    }
}
