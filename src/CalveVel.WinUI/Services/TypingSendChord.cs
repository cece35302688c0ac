namespace CalveVel.WinUI.Services;

/// <summary>The fixed send chord, Ctrl+Alt+Shift+Enter, like the audio and transcript shortcuts.</summary>
public static class TypingSendChord
{
    public const string Label = "Ctrl+Alt+Shift+Enter";

    public static bool IsActive(Func<int, bool> keyDown) =>
        (keyDown(0x11) || keyDown(0xA2) || keyDown(0xA3))
        && (keyDown(0x12) || keyDown(0xA4) || keyDown(0xA5))
        && (keyDown(0x10) || keyDown(0xA0) || keyDown(0xA1));
}
