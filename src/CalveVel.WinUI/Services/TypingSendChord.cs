namespace CalveVel.WinUI.Services;

/// <summary>The fixed send chord, Ctrl+Alt+Shift+Enter, like the audio and transcript shortcuts.</summary>
public static class TypingSendChord
{
    public const string Label = "Ctrl+Alt+Shift+Enter";

    public static bool IsActive(Func<int, bool> keyDown) => AltTabTypingGuard.IsOverlayChord(keyDown);
}
