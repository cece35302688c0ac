/*
 * Holds the configurable keyboard shortcuts as plain get/set objects. Property initializers fill
 * in the defaults, so a fresh instance is already a complete set of bindings. Each action pairs
 * the shared modifier setting with one key binding.
 */
using System.Text.Json.Serialization;

namespace CalveVel.WinUI.Models;

public sealed class HotkeySettings
{
    public ModifierSettings Modifiers { get; set; } = ModifierSettings.DefaultOverlay();
    /// <summary>
    /// Toggle and Send leave CharacterKey null and are identified only by their virtual-key code.
    /// </summary>
    public HotkeyKeyBinding Toggle { get; set; } = new() { VirtualKey = (int)VirtualKeyCode.B };
    public HotkeyKeyBinding Focus { get; set; } = new() { VirtualKey = (int)VirtualKeyCode.I, CharacterKey = "I" };
    public HotkeyKeyBinding Send { get; set; } = new() { VirtualKey = (int)VirtualKeyCode.Enter };
    public HotkeyKeyBinding Screenshot { get; set; } = new() { VirtualKey = (int)VirtualKeyCode.S, CharacterKey = "S" };
    public HotkeyKeyBinding DeleteScreenshot { get; set; } = new() { VirtualKey = (int)VirtualKeyCode.D, CharacterKey = "D" };
    public HotkeyKeyBinding Quit { get; set; } = new() { VirtualKey = (int)VirtualKeyCode.Q, CharacterKey = "Q" };
    public HotkeyKeyBinding OpenSettings { get; set; } = new() { VirtualKey = (int)VirtualKeyCode.Comma, CharacterKey = "," };
    public HotkeyKeyBinding ScrollUp { get; set; } = new() { VirtualKey = (int)VirtualKeyCode.BracketLeft, CharacterKey = "[" };
    public HotkeyKeyBinding ScrollDown { get; set; } = new() { VirtualKey = (int)VirtualKeyCode.BracketRight, CharacterKey = "]" };

    /// <summary>
    /// Returns a new instance on each call, so callers can edit the defaults without affecting each
    /// other.
    /// </summary>
    public static HotkeySettings CreateDefaults() => new();
}

public sealed class HotkeyKeyBinding
{
    /// <summary>
    /// Stored as a plain int cast from VirtualKeyCode rather than as the enum itself.
    /// </summary>
    public int VirtualKey { get; set; }
    /// <summary>
    /// Optional printable form of the key. It stays null for bindings given only by code, such as
    /// Enter.
    /// </summary>
    public string? CharacterKey { get; set; }
}
