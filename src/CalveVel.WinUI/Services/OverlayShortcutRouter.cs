/*
 * Turns raw virtual-key presses into ShortcutDispatch actions for the overlay, and keeps its own
 * state between calls. A set of held keys is kept by UpdateKey or rebuilt by SyncKeysFromState.
 * One timestamp per action limits how often it fires, and the T and A keys each have a latch that
 * turns keyboard auto-repeat into Suppress until the key is released. DispatchKeyDown checks in a
 * fixed order: transcript, audio, the two Enter send paths, scroll, arrow moves, then the shared
 * modifier gate before the bound actions. The static ScrollingDirection and MovementDirection
 * methods poll the live key state for continuous scrolling and moving.
 */
using CalveVel.WinUI.Models;

namespace CalveVel.WinUI.Services;

public sealed class OverlayShortcutRouter
{
    private const int VkControl = 0x11;
    private const int VkMenu = 0x12;
    private const int VkShift = 0x10;
    private const int VkLWin = 0x5B;
    private const int VkRWin = 0x5C;
    private const int VkLeft = 0x25;
    private const int VkUp = 0x26;
    private const int VkRight = 0x27;
    private const int VkDown = 0x28;

    /// <summary>
    /// Minimum gap between two accepted presses of the same action. Debounce compares it as 250 ms
    /// = 2,500,000 ticks, and a gap of exactly that length is still rejected.
    /// </summary>
    private const int DebounceMs = 250;

    private readonly HashSet<int> _keysDown = new();
    /// <summary>
    /// Each action has its own timestamp, so pressing one shortcut never blocks another. All three
    /// send paths share _lastSendTicks.
    /// </summary>
    private long _lastToggleTicks;
    private long _lastFocusTicks;
    private long _lastSendTicks;
    private long _lastScreenshotTicks;
    private long _lastDeleteScreenshotTicks;
    private long _lastQuitTicks;
    private long _lastOpenSettingsTicks;
    /// <summary>
    /// Set on the first T or A chord press and cleared only when UpdateKey sees that key go up. If
    /// no key-up arrives, every later press returns Suppress until Reset.
    /// </summary>
    private bool _audioPressed;
    private bool _transcriptPressed;

    public IReadOnlyCollection<int> TrackedKeys => _keysDown;

    public void Reset()
    {
        _keysDown.Clear();
        _audioPressed = _transcriptPressed = false;
        // A timestamp of 0 lies far in the past, so the next press of each action passes Debounce.
        _lastToggleTicks = _lastFocusTicks = _lastSendTicks = _lastScreenshotTicks = _lastDeleteScreenshotTicks = _lastQuitTicks = _lastOpenSettingsTicks = 0;
    }

    /// <summary>
    /// Probes every virtual-key code from 0 to 255 and rebuilds the held set from scratch. The T
    /// and A latches are left unchanged.
    /// </summary>
    public void SyncKeysFromState(Func<int, bool> isKeyDown)
    {
        _keysDown.Clear();
        for (var vk = 0; vk < 256; vk++)
        {
            if (isKeyDown(vk))
            {
                _keysDown.Add(vk);
            }
        }
    }

    public void UpdateKey(int vk, bool keyUp)
    {
        // The latches are released on key-up whatever modifiers are held, so the next chord press
        // toggles again.
        if (vk == (int)VirtualKeyCode.T && keyUp)
        {
            _transcriptPressed = false;
        }

        if (vk == (int)VirtualKeyCode.A && keyUp)
        {
            _audioPressed = false;
        }

        if (keyUp)
        {
            _keysDown.Remove(vk);
        }
        else
        {
            _keysDown.Add(vk);
        }
    }

    /// <summary>
    /// The order of checks decides which action wins. Debounce is always the last term of an
    /// &amp;&amp; chain, so its timestamp is stamped only when every other condition already holds.
    /// </summary>
    public ShortcutDispatch DispatchKeyDown(int vk, HotkeySettings settings, bool isTypingActive, Func<int, bool> isKeyDownAsync, bool canSendAudio = false)
    {
        // T is checked first, so the chord claims it even while typing is active.
        if (vk == (int)VirtualKeyCode.T && AreRequiredModifiersStrict(settings, isKeyDownAsync))
        {
            // Windows generates repeated WM_KEYDOWN for a held key. Do not toggle the
            // cards on every repeat, but always suppress the T/character so it never
            // reaches the textarea.
            if (_transcriptPressed)
                return new ShortcutDispatch { Kind = ShortcutDispatchKind.Suppress };
            _transcriptPressed = true;
            return new ShortcutDispatch { Kind = ShortcutDispatchKind.ToggleTranscript };
        }

        if (vk == (int)VirtualKeyCode.A && AreRequiredModifiersStrict(settings, isKeyDownAsync))
        {
            if (_audioPressed)
                return new ShortcutDispatch { Kind = ShortcutDispatchKind.Suppress };
            _audioPressed = true;
            return new ShortcutDispatch { Kind = ShortcutDispatchKind.ToggleAudio };
        }

        // Global send chords (not only after arming message with I).

        if (!isTypingActive && canSendAudio && vk == (int)VirtualKeyCode.Enter && TypingSendChord.IsActive(isKeyDownAsync) && Debounce(ref _lastSendTicks))
        {
            return new ShortcutDispatch { Kind = ShortcutDispatchKind.SendMessage };
        }

        // Typing already armed (chat focus).

        if (isTypingActive && vk == settings.Send.VirtualKey && vk == (int)VirtualKeyCode.Enter && TypingSendChord.IsActive(isKeyDownAsync) && Debounce(ref _lastSendTicks))
        {
            return new ShortcutDispatch { Kind = ShortcutDispatchKind.SendMessage };
        }

        // Scroll ([ ]) before other chord checks.

        if (IsScrollVirtualKey(vk, settings) && AreRequiredModifiersStrict(settings, isKeyDownAsync))
        {
            return ScrollForKey(vk, settings);
        }

        // The range covers the four arrows. With the chord they move the overlay; without it and
        // while typing they return None here instead of falling through to the later checks.
        if (IsMoveArrowKey(vk))
        {
            // Route arrows with the full modifier chord first; while typing, any other
            // arrow press does nothing here so it cannot move the overlay.
            if (AreRequiredModifiersStrict(settings, isKeyDownAsync))
            {
                return MoveForArrow(vk);
            }
            if (isTypingActive)
                return new ShortcutDispatch { Kind = ShortcutDispatchKind.None };
        }

        // Every binding below needs the full modifier chord. The key itself does not affect this
        // check.
        if (!ModifiersSatisfiedForKey(vk, settings, isKeyDownAsync))
        {
            return new ShortcutDispatch { Kind = ShortcutDispatchKind.None };
        }

        if (IsFocusVirtualKey(vk, settings) && Debounce(ref _lastFocusTicks))
        {
            return new ShortcutDispatch { Kind = ShortcutDispatchKind.OpenTyping };
        }

        // An Enter send was already handled above, so Enter returns None here. Only a non-Enter
        // Send key is handled on this path, and only while typing.
        if (vk == settings.Send.VirtualKey)
        {
            if (!isTypingActive)
                return new ShortcutDispatch { Kind = ShortcutDispatchKind.None };
            if (vk == (int)VirtualKeyCode.Enter) return new ShortcutDispatch { Kind = ShortcutDispatchKind.None };
            if (!AreRequiredModifiersStrict(settings, isKeyDownAsync))
                return new ShortcutDispatch { Kind = ShortcutDispatchKind.None };
            if (!Debounce(ref _lastSendTicks))
                return new ShortcutDispatch { Kind = ShortcutDispatchKind.None };
            return new ShortcutDispatch { Kind = ShortcutDispatchKind.SendMessage };
        }

        // Each binding is tried in turn, and the first one whose key matches and whose debounce
        // passes is returned.
        if (vk == settings.Toggle.VirtualKey && Debounce(ref _lastToggleTicks))
        {
            return new ShortcutDispatch { Kind = ShortcutDispatchKind.ToggleVisibility };
        }

        if (vk == settings.OpenSettings.VirtualKey && Debounce(ref _lastOpenSettingsTicks))
        {
            return new ShortcutDispatch { Kind = ShortcutDispatchKind.OpenSettings };
        }

        if (vk == settings.Screenshot.VirtualKey && Debounce(ref _lastScreenshotTicks))
        {
            return new ShortcutDispatch { Kind = ShortcutDispatchKind.CaptureScreenshot };
        }

        if (vk == settings.DeleteScreenshot.VirtualKey && Debounce(ref _lastDeleteScreenshotTicks))
        {
            return new ShortcutDispatch { Kind = ShortcutDispatchKind.DeleteScreenshot };
        }

        if (vk == settings.Quit.VirtualKey && Debounce(ref _lastQuitTicks))
        {
            return new ShortcutDispatch { Kind = ShortcutDispatchKind.QuitApplication };
        }

        return new ShortcutDispatch { Kind = ShortcutDispatchKind.None };
    }

    /// <summary>
    /// Returns -1 for up, +1 for down, and 0 when neither or both keys are held or the chord is
    /// missing. For example, only ScrollUp held gives 0 - 1 = -1.
    /// </summary>
    public static int ScrollingDirection(HotkeySettings settings, Func<int, bool> keyDown)
    {
        if (!AreRequiredModifiersStrict(settings, keyDown))
        {
            return 0;
        }

        var up = keyDown(settings.ScrollUp.VirtualKey) ? 1 : 0;
        var down = keyDown(settings.ScrollDown.VirtualKey) ? 1 : 0;
        return down - up;
    }

    /// <summary>
    /// x is right minus left and y is down minus up, so y grows downward. For example, Left and
    /// Down held give (-1, 1).
    /// </summary>
    public static (int x, int y) MovementDirection(HotkeySettings settings, Func<int, bool> keyDown)
    {
        if (!AreRequiredModifiersStrict(settings, keyDown))
        {
            return (0, 0);
        }

        var x = keyDown(VkRight) ? 1 : 0;
        x -= keyDown(VkLeft) ? 1 : 0;
        var y = keyDown(VkDown) ? 1 : 0;
        y -= keyDown(VkUp) ? 1 : 0;
        return (x, y);
    }

    /// <summary>
    /// Moves by a fixed 30 units per press, with negative y meaning up.
    /// </summary>
    private ShortcutDispatch MoveForArrow(int vk) => vk switch
    {
        VkLeft => ShortcutDispatch.Move(-30, 0),
        VkRight => ShortcutDispatch.Move(30, 0),
        VkUp => ShortcutDispatch.Move(0, -30),
        VkDown => ShortcutDispatch.Move(0, 30),
        _ => new ShortcutDispatch { Kind = ShortcutDispatchKind.None }
    };

    private static ShortcutDispatch ScrollForKey(int vk, HotkeySettings settings)
    {
        // ScrollUp is checked first, so if both scroll bindings use the same key, it scrolls up.
        if (vk == settings.ScrollUp.VirtualKey) return ShortcutDispatch.Scroll(-1);
        if (vk == settings.ScrollDown.VirtualKey) return ShortcutDispatch.Scroll(1);
        return new ShortcutDispatch { Kind = ShortcutDispatchKind.None };
    }

    private static bool ModifiersSatisfiedForKey(int vk, HotkeySettings settings, Func<int, bool> isKeyDownAsync)
    {
        return AreRequiredModifiersStrict(settings, isKeyDownAsync);
    }

    private static bool AreRequiredModifiersStrict(HotkeySettings settings, Func<int, bool> isKeyDownAsync)
    {
        return AreRequiredModifiersDownAsync(settings.Modifiers, isKeyDownAsync);
    }

    /// <summary>
    /// Each enabled modifier is satisfied by its generic code or by its left or right code.
    /// Modifiers that are not enabled may still be held. For example, with Control and Alt enabled,
    /// holding RightControl, LeftMenu and Shift passes.
    /// </summary>
    private static bool AreRequiredModifiersDownAsync(ModifierSettings modifiers, Func<int, bool> isKeyDownAsync)
    {
        if (modifiers.Control && !isKeyDownAsync(VkControl) && !isKeyDownAsync((int)VirtualKeyCode.LeftControl) && !isKeyDownAsync((int)VirtualKeyCode.RightControl))
        {
            return false;
        }

        if (modifiers.Alt && !isKeyDownAsync(VkMenu) && !isKeyDownAsync((int)VirtualKeyCode.LeftMenu) && !isKeyDownAsync((int)VirtualKeyCode.RightMenu))
        {
            return false;
        }

        if (modifiers.Shift && !isKeyDownAsync(VkShift) && !isKeyDownAsync((int)VirtualKeyCode.LeftShift) && !isKeyDownAsync((int)VirtualKeyCode.RightShift))
        {
            return false;
        }

        if (modifiers.Win && !isKeyDownAsync(VkLWin) && !isKeyDownAsync(VkRWin))
        {
            return false;
        }

        // If no modifier is enabled, the result is false, so every chord shortcut stays off.
        return modifiers.Control || modifiers.Alt || modifiers.Shift || modifiers.Win;
    }

    private static bool IsFocusVirtualKey(int vk, HotkeySettings settings)
    {
        var f = settings.Focus;
        // A VirtualKey of 0 counts as unset and falls through to the CharacterKey rules.
        if (f.VirtualKey != 0 && vk == f.VirtualKey)
        {
            return true;
        }

        if (string.Equals(f.CharacterKey, "I", StringComparison.OrdinalIgnoreCase))
        {
            return vk == (int)VirtualKeyCode.I;
        }

        if (f.CharacterKey == ";")
        {
            // A ";" focus binding accepts any of three key codes.
            return vk is (int)VirtualKeyCode.Semicolon or (int)VirtualKeyCode.Period or (int)VirtualKeyCode.Backtick;
        }

        return false;
    }

    /// <summary>
    /// Left, Up, Right and Down have consecutive codes from 0x25 to 0x28.
    /// </summary>
    private static bool IsMoveArrowKey(int vk) => vk is >= VkLeft and <= VkDown;

    private static bool IsScrollVirtualKey(int vk, HotkeySettings settings)
    {
        return vk == settings.ScrollUp.VirtualKey || vk == settings.ScrollDown.VirtualKey;
    }

    /// <summary>
    /// Takes the timestamp by ref so each caller's own field is stamped. It uses DateTime.UtcNow
    /// ticks.
    /// </summary>
    private static bool Debounce(ref long lastTicks)
    {
        var now = DateTime.UtcNow.Ticks;
        if (now - lastTicks <= TimeSpan.FromMilliseconds(DebounceMs).Ticks)
        {
            return false;
        }

        lastTicks = now;
        return true;
    }
}
