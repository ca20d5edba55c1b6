using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Dallenex.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dallenex.Tests;

public static class TestApp
{
    /// <summary>The test run writes its settings, library and studies under a folder of its own.</summary>
    [ModuleInitializer]
    internal static void IsolateUserData()
    {
        var home = Path.Combine(Path.GetTempPath(), "dallenex-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        // The core service stand-in reads its online games from this folder (one file per user, study, game).
        Environment.SetEnvironmentVariable("DALLENEX_STANDIN_ONLINE", Path.Combine(home, "online"));
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Dallenex.Windows.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
