using System.Text.Json.Serialization;

namespace CalveVel.WinUI.Models;

public sealed class HotkeySettings
{
    public ModifierSettings Modifiers { get; set; } = ModifierSettings.DefaultOverlay();
    public HotkeyKeyBinding Toggle { get; set; } = new() { VirtualKey = 0x42 };
    public HotkeyKeyBinding Focus { get; set; } = new() { VirtualKey = 0x49, CharacterKey = "I" };
    public HotkeyKeyBinding Send { get; set; } = new() { VirtualKey = 0x0D };
    public HotkeyKeyBinding Screenshot { get; set; } = new() { VirtualKey = 0x53, CharacterKey = "S" };
    public HotkeyKeyBinding DeleteScreenshot { get; set; } = new() { VirtualKey = 0x44, CharacterKey = "D" };
    public HotkeyKeyBinding Quit { get; set; } = new() { VirtualKey = 0x51, CharacterKey = "Q" };
    public HotkeyKeyBinding OpenSettings { get; set; } = new() { VirtualKey = 0xBC, CharacterKey = "," };
    public HotkeyKeyBinding ScrollUp { get; set; } = new() { VirtualKey = 0xDB, CharacterKey = "[" };
    public HotkeyKeyBinding ScrollDown { get; set; } = new() { VirtualKey = 0xDD, CharacterKey = "]" };

    public static HotkeySettings CreateDefaults() => new();
}

public sealed class HotkeyKeyBinding
{
    public int VirtualKey { get; set; }
    public string? CharacterKey { get; set; }
}
