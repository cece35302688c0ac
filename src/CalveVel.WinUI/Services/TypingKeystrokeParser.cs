using System.Runtime.InteropServices;
using System.Text;
using CalveVel.WinUI.Models;

namespace CalveVel.WinUI.Services;

public enum TypingKeystrokeKind
{
    None,
    InsertText,
    Backspace,
    Send,
    ExitTyping,
    CompleteSuggestion,
    MoveCaretLeft,
    MoveCaretRight,
    MoveCaretUp,
    MoveCaretDown,
    MoveCaretWordLeft,
    MoveCaretWordRight,
    MoveCaretHome,
    MoveCaretEnd
}

public readonly record struct TypingKeystroke(TypingKeystrokeKind Kind, string InsertText = "");

/// <summary>Turns a key that the hook saw in typing mode into an edit of the overlay's input line.</summary>
public static class TypingKeystrokeParser
{
    /// <summary>Kind None means the key is not typing input, and the hook passes it on.</summary>
    public static TypingKeystroke Parse(int vk, int scanCode, Func<int, bool> keyDown)
    {
        var special = SpecialKey(vk, keyDown);
        var text = special.Kind == TypingKeystrokeKind.None ? Translate(vk, scanCode, keyDown) : null;
        if (AltTabTypingGuard.ShouldSuppressStray(vk, keyDown, text))
            return default;
        if (vk == (int)VirtualKeyCode.Tab && AltTabTypingGuard.IsMenuAlt(keyDown))
        {
            AltTabTypingGuard.MarkAltTab();
            return default;
        }

        if (special.Kind != TypingKeystrokeKind.None)
            return special;
        return string.IsNullOrEmpty(text) || text.Any(char.IsControl) ? default : new(TypingKeystrokeKind.InsertText, text);
    }

    private static TypingKeystroke SpecialKey(int vk, Func<int, bool> keyDown)
    {
        var control = keyDown((int)VirtualKeyCode.Control) || keyDown((int)VirtualKeyCode.LeftControl) || keyDown((int)VirtualKeyCode.RightControl);
        var shift = keyDown((int)VirtualKeyCode.Shift) || keyDown((int)VirtualKeyCode.LeftShift) || keyDown((int)VirtualKeyCode.RightShift);
        return (VirtualKeyCode)vk switch
        {
            VirtualKeyCode.Escape => new(TypingKeystrokeKind.ExitTyping),
            VirtualKeyCode.Enter => shift ? new(TypingKeystrokeKind.InsertText, "\n") : new(TypingKeystrokeKind.Send),
            VirtualKeyCode.Backspace => new(TypingKeystrokeKind.Backspace),
            VirtualKeyCode.Tab => new(TypingKeystrokeKind.CompleteSuggestion),
            VirtualKeyCode.Left => new(control ? TypingKeystrokeKind.MoveCaretWordLeft : TypingKeystrokeKind.MoveCaretLeft),
            VirtualKeyCode.Right => new(control ? TypingKeystrokeKind.MoveCaretWordRight : TypingKeystrokeKind.MoveCaretRight),
            VirtualKeyCode.Up => new(TypingKeystrokeKind.MoveCaretUp),
            VirtualKeyCode.Down => new(TypingKeystrokeKind.MoveCaretDown),
            VirtualKeyCode.Home => new(TypingKeystrokeKind.MoveCaretHome),
            VirtualKeyCode.End => new(TypingKeystrokeKind.MoveCaretEnd),
            _ => default
        };
    }

    /// <summary>The text the key types in the foreground window's keyboard layout, or null (dead or non-character key).</summary>
    private static string? Translate(int vk, int scanCode, Func<int, bool> keyDown)
    {
        var state = new byte[256];
        foreach (var key in new[] { VirtualKeyCode.Shift, VirtualKeyCode.Control, VirtualKeyCode.Menu, VirtualKeyCode.LeftShift, VirtualKeyCode.RightShift,
                     VirtualKeyCode.LeftControl, VirtualKeyCode.RightControl, VirtualKeyCode.LeftMenu, VirtualKeyCode.RightMenu })
            if (keyDown((int)key)) state[(int)key] = 0x80;
        if ((GetKeyState((int)VirtualKeyCode.CapsLock) & 1) != 0) state[(int)VirtualKeyCode.CapsLock] = 1;

        var layout = GetKeyboardLayout(GetWindowThreadProcessId(GetForegroundWindow(), out _));
        var buffer = new StringBuilder(8);
        // Flag 4: leave the keyboard state (and pending dead keys) of the foreground app untouched.
        var count = ToUnicodeEx((uint)vk, (uint)scanCode, state, buffer, buffer.Capacity, 4, layout);
        return count > 0 ? buffer.ToString(0, count) : null;
    }

    [DllImport("user32.dll")]
    private static extern short GetKeyState(int vKey);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    [DllImport("user32.dll")]
    private static extern nint GetKeyboardLayout(uint threadId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ToUnicodeEx(uint virtualKey, uint scanCode, byte[] keyState, StringBuilder buffer, int bufferSize, uint flags, nint layout);
}
