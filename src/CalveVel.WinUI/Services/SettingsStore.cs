/*
 * Process-wide singleton that owns the app settings. Load reads JSON from settings.json in the
 * ApplicationData folder CalveVel.WinUI3, or from the HirePanel.WinUI3 folder when only that file
 * exists. It then clamps values, fills missing bindings and runs migrations, saving whenever one
 * changes something. Until Load runs, Current is a default AppSettingsData.
 */
using System.Text.Json;
using CalveVel.WinUI.Models;

namespace CalveVel.WinUI.Services;

public sealed class SettingsStore
{
    public static SettingsStore Instance { get; } = new();

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public AppSettingsData Current { get; private set; } = new();

    private static string DataRoot => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    private string SettingsPath => Path.Combine(DataRoot, "CalveVel.WinUI3", "settings.json");

    public void Load()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        var readPath = SettingsPath;
        var legacyPath = Path.Combine(DataRoot, "HirePanel.WinUI3", "settings.json");
        var continueMigratingLegacy = false;
        // The legacy file is read only when the new file is missing. After it is copied at the end
        // of Load, the new file exists and the legacy file is no longer read.
        if (!File.Exists(readPath) && File.Exists(legacyPath))
            readPath = legacyPath;
        if (File.Exists(readPath))
        {
            try
            {
                var json = File.ReadAllText(readPath);
                Current = JsonSerializer.Deserialize<AppSettingsData>(json, JsonOptions) ?? new AppSettingsData();
                // Set only after a successful parse, so an unreadable legacy file is not copied to
                // the new path.
                continueMigratingLegacy = readPath == legacyPath;
            }
            catch
            {
                // Corrupt JSON falls back to defaults without rewriting the file, unless a later
                // step saves.
                Current = new AppSettingsData();
            }
        }

        // For example, 0.1 becomes 0.35 and 1.5 becomes 1.0. The clamped value is written only if
        // a later step saves.
        Current.WindowOpacity = Math.Clamp(Current.WindowOpacity, 0.35, 1.0);
        Current.Hotkeys ??= HotkeySettings.CreateDefaults();
        Current.Audio ??= new Audio.AudioPreferences();
        if (string.IsNullOrWhiteSpace(Current.Audio.Source)) Current.Audio.Source = "system";
        // "en-US" becomes "en". Any result not in AudioDevices.Languages, including a null
        // language, becomes "auto".
        var language = Current.Audio.Language?.Split('-')[0].ToLowerInvariant();
        Current.Audio.Language = Audio.AudioDevices.Languages().Any(x => x.Id == language) ? language! : "auto";
        // Must run before the migrations, which read each binding's VirtualKey and would throw on
        // a null binding.
        NormalizeHotkeyBindings(Current.Hotkeys);
        MigrateScreenshotHotkey();
        MigrateDeleteScreenshotHotkey();
        MigrateQuitHotkey();
        MigrateOpenSettingsHotkey();

        var changed = false;
        // A focus binding on ";" or on any of its three key codes is rewritten to I.
        if (Current.Hotkeys.Focus.CharacterKey == ";" ||
            Current.Hotkeys.Focus.VirtualKey is (int)VirtualKeyCode.Semicolon or (int)VirtualKeyCode.Period or (int)VirtualKeyCode.Backtick)
        {
            Current.Hotkeys.Focus.CharacterKey = "I";
            Current.Hotkeys.Focus.VirtualKey = (int)VirtualKeyCode.I;
            changed = true;
            DebugLog.Write("App", "Focus hotkey migrated to I (same modifiers as other shortcuts).");
        }

        if (changed)
        {
            Save(Current);
        }

        // Default chord includes Shift; one-time migration for existing local settings
        // (skipped when a throwaway test store sets CALVEVEL_TEST_SETTINGS).
        if (!Current.Hotkeys.Modifiers.Shift &&
            string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("CALVEVEL_TEST_SETTINGS")))
        {
            Current.Hotkeys.Modifiers.Shift = true;
            DebugLog.Write("App", "Modifiers migrated: Shift enabled (Ctrl+Alt+Shift chord).");
            Save(Current);
        }

        // Any other value, including null, is reset to "default".
        var allowedPresets = new[] { "compact", "default", "large" };
        if (!allowedPresets.Contains(Current.SizePreset))
        {
            Current.SizePreset = "default";
        }

        // Copies legacy settings to the new path even when no migration saved.
        if (continueMigratingLegacy)
            Save(Current);
    }

    /// <summary>
    /// Replaces only null bindings with defaults and leaves existing ones untouched.
    /// </summary>
    private static void NormalizeHotkeyBindings(HotkeySettings hotkeys)
    {
        hotkeys.Modifiers ??= ModifierSettings.DefaultOverlay();
        hotkeys.Toggle ??= new HotkeyKeyBinding { VirtualKey = (int)VirtualKeyCode.B };
        hotkeys.Focus ??= new HotkeyKeyBinding { CharacterKey = "I", VirtualKey = (int)VirtualKeyCode.I };
        hotkeys.Send ??= new HotkeyKeyBinding { VirtualKey = (int)VirtualKeyCode.Enter };
        hotkeys.Screenshot ??= new HotkeyKeyBinding { VirtualKey = (int)VirtualKeyCode.S, CharacterKey = "S" };
        hotkeys.DeleteScreenshot ??= new HotkeyKeyBinding { VirtualKey = (int)VirtualKeyCode.D, CharacterKey = "D" };
        hotkeys.Quit ??= new HotkeyKeyBinding { VirtualKey = (int)VirtualKeyCode.Q, CharacterKey = "Q" };
        hotkeys.OpenSettings ??= new HotkeyKeyBinding { VirtualKey = (int)VirtualKeyCode.Comma, CharacterKey = "," };
        hotkeys.ScrollUp ??= new HotkeyKeyBinding { VirtualKey = (int)VirtualKeyCode.BracketLeft, CharacterKey = "[" };
        hotkeys.ScrollDown ??= new HotkeyKeyBinding { VirtualKey = (int)VirtualKeyCode.BracketRight, CharacterKey = "]" };
    }

    /// <summary>
    /// A VirtualKey of 0 means the action is unbound. It is replaced with the default key and saved
    /// at once, and the three migrations after this one follow the same pattern.
    /// </summary>
    private void MigrateScreenshotHotkey()
    {
        if (Current.Hotkeys.Screenshot.VirtualKey != 0)
            return;
        Current.Hotkeys.Screenshot = new HotkeyKeyBinding { VirtualKey = (int)VirtualKeyCode.S, CharacterKey = "S" };
        DebugLog.Write("App", "Screenshot hotkey migrated to S (same modifiers as other shortcuts).");
        Save(Current);
    }

    private void MigrateDeleteScreenshotHotkey()
    {
        if (Current.Hotkeys.DeleteScreenshot.VirtualKey != 0)
            return;
        Current.Hotkeys.DeleteScreenshot = new HotkeyKeyBinding { VirtualKey = (int)VirtualKeyCode.D, CharacterKey = "D" };
        DebugLog.Write("App", "Delete screenshot hotkey migrated to D (same modifiers as other shortcuts).");
        Save(Current);
    }

    private void MigrateQuitHotkey()
    {
        if (Current.Hotkeys.Quit.VirtualKey != 0)
            return;
        Current.Hotkeys.Quit = new HotkeyKeyBinding { VirtualKey = (int)VirtualKeyCode.Q, CharacterKey = "Q" };
        DebugLog.Write("App", "Quit hotkey migrated to Q (same modifiers as other shortcuts).");
        Save(Current);
    }

    private void MigrateOpenSettingsHotkey()
    {
        if (Current.Hotkeys.OpenSettings.VirtualKey != 0)
            return;
        Current.Hotkeys.OpenSettings = new HotkeyKeyBinding { VirtualKey = (int)VirtualKeyCode.Comma, CharacterKey = "," };
        DebugLog.Write("App", "Open settings hotkey migrated to , (same modifiers as other shortcuts).");
        Save(Current);
    }

    /// <summary>
    /// Creates the folder, writes indented JSON and replaces Current with the given object. Write
    /// errors are not caught here.
    /// </summary>
    public void Save(AppSettingsData settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, JsonOptions));
        Current = settings;
    }
}
