using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Dallenex.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dallenex.Tests;

public static class TestApp
{
    /// <summary>Every test writes its settings, library and studies under a folder of its own.</summary>
    [ModuleInitializer]
    internal static void IsolateUserData()
    {
        var home = Path.Combine(Path.GetTempPath(), "dallenex-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Dallenex.Windows.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
