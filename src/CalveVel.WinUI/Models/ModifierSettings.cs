namespace CalveVel.WinUI.Models;

public sealed class ModifierSettings
{
    public bool Control { get; set; }
    public bool Alt { get; set; }
    public bool Shift { get; set; }
    public bool Win { get; set; }

    /// <summary>The overlay chord: Ctrl+Alt+Shift.</summary>
    public static ModifierSettings DefaultOverlay() => new() { Control = true, Alt = true, Shift = true };
}
