using CalveVel.WinUI.Models;

namespace CalveVel.WinUI.Services;

/// <summary>
/// Blocks stray characters and repeats after Alt+Tab while the user types into another app.
/// </summary>
internal static class AltTabTypingGuard
{
    /// <summary>
    /// Only Tab itself passes while plain Alt is held, so the window switcher can keep cycling.
    /// </summary>
    const int VkTab = 0x09;
    const int SuppressMs = 750;

    static bool _altTabActive;
    static long _altTabUntilTicks;

    public static void Reset()
    {
        _altTabActive = false;
        _altTabUntilTicks = 0;
    }

    public static void MarkAltTab()
    {
        _altTabActive = true;
        // Opens a 750 ms window in which every stray key is suppressed, whether or not Alt is
        // still down.
        _altTabUntilTicks = DateTime.UtcNow.Ticks + TimeSpan.FromMilliseconds(SuppressMs).Ticks;
    }

    /// <summary>Call on every global key event so we always notice when Alt goes up.</summary>
    public static void SyncAltReleased(Func<int, bool> keyDown)
    {
        if (IsMenuAlt(keyDown))
        {
            return;
        }

        // Until the deadline passes, releasing Alt does not clear the flag. Afterwards only a
        // released Alt clears it.
        if (_altTabActive && DateTime.UtcNow.Ticks <= _altTabUntilTicks)
        {
            return;
        }

        _altTabActive = false;
    }

    public static bool ShouldSuppressStray(int vk, Func<int, bool> keyDown, string? translatedText = null)
    {
        SyncAltReleased(keyDown);

        if (_altTabActive && DateTime.UtcNow.Ticks <= _altTabUntilTicks)
        {
            return true;
        }

        if (_altTabActive)
        {
            _altTabActive = false;
        }

        // Overlay hotkeys use Ctrl+Alt+Shift+letter — never suppress those.
        if (IsMenuAlt(keyDown) && !IsAltGr(keyDown))
        {
            // Plain Alt held (not AltGr, not the overlay chord) suppresses everything except Tab.
            return vk != VkTab;
        }

        // Space character with Alt still down (fast Alt+Tab).
        return translatedText == " " && IsMenuAlt(keyDown);
    }

    /// <summary>Any Alt key held, except as part of the Ctrl+Alt+Shift overlay chord.</summary>
    public static bool IsMenuAlt(Func<int, bool> keyDown)
    {
        var anyAlt = keyDown((int)VirtualKeyCode.Menu) || keyDown((int)VirtualKeyCode.LeftMenu) || keyDown((int)VirtualKeyCode.RightMenu);
        return anyAlt && !IsOverlayChord(keyDown);
    }

    /// <summary>
    /// Ctrl with right or generic Alt counts as AltGr, so characters typed with AltGr are not
    /// suppressed.
    /// </summary>
    public static bool IsAltGr(Func<int, bool> keyDown) =>
        (keyDown((int)VirtualKeyCode.Control) || keyDown((int)VirtualKeyCode.LeftControl) || keyDown((int)VirtualKeyCode.RightControl))
        && (keyDown((int)VirtualKeyCode.RightMenu) || keyDown((int)VirtualKeyCode.Menu));

    internal static bool IsOverlayChord(Func<int, bool> keyDown) =>
        (keyDown((int)VirtualKeyCode.Control) || keyDown((int)VirtualKeyCode.LeftControl) || keyDown((int)VirtualKeyCode.RightControl))
        && (keyDown((int)VirtualKeyCode.Menu) || keyDown((int)VirtualKeyCode.LeftMenu) || keyDown((int)VirtualKeyCode.RightMenu))
        && (keyDown((int)VirtualKeyCode.Shift) || keyDown((int)VirtualKeyCode.LeftShift) || keyDown((int)VirtualKeyCode.RightShift));
}
