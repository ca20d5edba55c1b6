using Avalonia;
using Avalonia.Styling;
using Dallenex.Windows.Views.Settings;

namespace Dallenex.Windows.Services;

/// <summary>Applique <see cref="Settings.Appearance"/> (système, clair, sombre) au thème de
/// l'application et le suit quand le réglage change.</summary>
public static class AppearanceTheme
{
    private static bool _bound;

    public static void Apply()
    {
        if (Application.Current is not { } app) return;
        app.RequestedThemeVariant = AppSettings.Current.Appearance switch
        {
            AppearancePreference.Light => ThemeVariant.Light,
            AppearancePreference.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };
        BancReglages.Ecrire($"apparence : reglage={AppSettings.Current.Appearance} variante={app.ActualThemeVariant}");
    }

    public static void BindToSettings()
    {
        if (_bound) return;
        _bound = true;
        Apply();
        AppSettings.Current.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is null or nameof(Settings.Appearance)) Apply();
        };
    }
}
