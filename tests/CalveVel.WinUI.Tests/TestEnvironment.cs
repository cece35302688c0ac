using System.Runtime.CompilerServices;
using CalveVel.StandIn;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalveVel.WinUI.Tests;

/// <summary>A throwaway settings folder for the whole run, and the stand-in service on a free local port.</summary>
internal static class TestEnvironment
{
    /// <summary>
    /// A unique folder per run keeps runs from sharing or overwriting settings.
    /// </summary>
    public static readonly string ConfigRoot = Path.Combine(Path.GetTempPath(), "calvevel-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Port 0 lets the OS pick a free port, and Urls gives the bound address after start. Lazy
    /// starts the service only once for all tests.
    /// </summary>
    private static readonly Lazy<string> StandInUrl = new(() =>
    {
        var app = StandInService.Build(["--urls", "http://127.0.0.1:0"]);
        app.StartAsync().GetAwaiter().GetResult();
        return app.Urls.First();
    });

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(ConfigRoot);
        // Set before any test runs, so the app resolves its settings folder under ConfigRoot.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigRoot);
    }

    public static string SettingsFolder => Path.Combine(ConfigRoot, "CalveVel.WinUI3");

    /// <summary>Starts the stand-in once and points the app's service setting at it.</summary>
    public static string UseStandIn()
    {
        Environment.SetEnvironmentVariable("CALVEVEL_SERVICE_URL", StandInUrl.Value);
        return StandInUrl.Value;
    }
}
