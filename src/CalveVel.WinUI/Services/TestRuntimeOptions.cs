namespace CalveVel.WinUI.Services;

/// <summary>Switches for automated UI runs, read once from the environment.</summary>
public static class TestRuntimeOptions
{
    /// <summary>CALVEVEL_TEST_RUNTIME=1: an automated run owns the input.</summary>
    public static bool IsActive { get; } = Environment.GetEnvironmentVariable("CALVEVEL_TEST_RUNTIME") == "1";

    /// <summary>CALVEVEL_TEST_ALLOW_KEYBOARD=1: the hook still reads the physical keyboard during such a run.</summary>
    public static bool AllowPhysicalKeyboard { get; } = Environment.GetEnvironmentVariable("CALVEVEL_TEST_ALLOW_KEYBOARD") == "1";
}
