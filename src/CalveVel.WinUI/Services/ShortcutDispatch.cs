using CalveVel.WinUI.Models;

namespace CalveVel.WinUI.Services;

public readonly struct ShortcutDispatch
{
    public ShortcutDispatchKind Kind { get; init; }
    public int MoveDx { get; init; }
    public int MoveDy { get; init; }
    public int ScrollDelta { get; init; }

    public static ShortcutDispatch Move(int dx, int dy) => new()
    {
        Kind = ShortcutDispatchKind.MoveWindow,
        MoveDx = dx,
        MoveDy = dy
    };

    public static ShortcutDispatch Scroll(int delta) => new()
    {
        Kind = ShortcutDispatchKind.ScrollMessages,
        ScrollDelta = delta
    };
}

public enum ShortcutDispatchKind
{
    None,
    Suppress,
    PassThrough,
    ToggleTranscript,
    ToggleAudio,
    OpenTyping,
    ToggleVisibility,
    OpenSettings,
    QuitApplication,
    SendMessage,
    CaptureScreenshot,
    DeleteScreenshot,
    MoveWindow,
    ScrollMessages
}
