using CalveVel.WinUI.Models;

namespace CalveVel.WinUI.Services;

public static class HotkeyDisplay
{
    public static string FormatModifiers(ModifierSettings modifiers) =>
        string.Join("+", new[]
        {
            modifiers.Control ? "Ctrl" : null,
            modifiers.Alt ? "Alt" : null,
            modifiers.Shift ? "Shift" : null,
            modifiers.Win ? "Win" : null
        }.OfType<string>());

    public static string FormatBinding(ModifierSettings modifiers, HotkeyKeyBinding key) =>
        $"{FormatModifiers(modifiers)}+{KeyName(key)}";

    private static string KeyName(HotkeyKeyBinding key) =>
        !string.IsNullOrEmpty(key.CharacterKey) ? key.CharacterKey.ToUpperInvariant() : key.VirtualKey switch
        {
            (int)VirtualKeyCode.Enter => "Enter",
            >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)key.VirtualKey).ToString(),
            _ => $"0x{key.VirtualKey:X2}"
        };
}
