using CalveVel.WinUI.Models;
using CalveVel.WinUI.Services;

namespace CalveVel.WinUI.Tests;

public class SettingsStoreTests
{
    private static readonly string SettingsPath = Path.Combine(TestEnvironment.SettingsFolder, "settings.json");
    /// <summary>
    /// Settings found here are loaded when SettingsFolder has no file, and are written into
    /// SettingsFolder.
    /// </summary>
    private static readonly string LegacyPath = Path.Combine(TestEnvironment.ConfigRoot, "HirePanel.WinUI3", "settings.json");

    private static AppSettingsData Load(string path, string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, json);
        // Load rereads the file into the shared instance, replacing Current.
        SettingsStore.Instance.Load();
        return SettingsStore.Instance.Current;
    }

    [Fact]
    public void StartLogsAndLoadsTheSavedOverlaySettings()
    {
        DebugLog.StartSession();
        DebugLog.Write("App", "Log: " + DebugLog.FilePath);
        SettingsStore.Instance.Save(new AppSettingsData { SizePreset = "compact", WindowOpacity = 0.6 });
        SettingsStore.Instance.Load();

        Assert.Equal(("compact", 0.6), (SettingsStore.Instance.Current.SizePreset, SettingsStore.Instance.Current.WindowOpacity));
        Assert.Equal(TestEnvironment.SettingsFolder, Path.GetDirectoryName(DebugLog.FilePath));
        Assert.Contains("[App] Log: ", File.ReadAllText(DebugLog.FilePath));
    }

    [Fact]
    public void LoadNormalizesAndMigratesOldValues()
    {
        var current = Load(SettingsPath, """
            {"WindowOpacity": 0.1, "SizePreset": "huge", "Audio": {"Source": "", "Language": "es-ES"},
             "Hotkeys": {"Modifiers": {"Control": true, "Alt": true}, "Toggle": null,
                         "Screenshot": {"VirtualKey": 0}, "Focus": {"CharacterKey": ";", "VirtualKey": 186}}}
            """);
        // Opacity below the range is raised to the 0.35 minimum, and an unknown size becomes
        // default.
        Assert.Equal(0.35, current.WindowOpacity);
        Assert.Equal("default", current.SizePreset);
        // An empty source becomes system, and a regional language tag is cut to its base language.
        Assert.Equal(("system", "es"), (current.Audio.Source, current.Audio.Language));
        // A null binding or a zero key gets its default key back.
        Assert.Equal((0x42, 0x53), (current.Hotkeys.Toggle.VirtualKey, current.Hotkeys.Screenshot.VirtualKey));
        // A binding to ';' is replaced by I. Shift is forced on even though the file leaves it
        // out.
        Assert.Equal(("I", 0x49), (current.Hotkeys.Focus.CharacterKey, current.Hotkeys.Focus.VirtualKey));
        Assert.True(current.Hotkeys.Modifiers.Shift);

        // Loading the same unchanged file again gives the same migrated value.
        SettingsStore.Instance.Load();
        Assert.Equal("I", SettingsStore.Instance.Current.Hotkeys.Focus.CharacterKey);
        Assert.Equal("auto", Load(SettingsPath, """{"Audio": {"Language": "xx"}}""").Audio.Language);
    }

    [Fact]
    public void UnreadableSettingsFallBackToDefaults()
    {
        var current = Load(SettingsPath, "{ not json");
        Assert.Equal(("default", 1.0, ""), (current.SizePreset, current.WindowOpacity, current.ApiKey));
        Assert.Equal(0x42, current.Hotkeys.Toggle.VirtualKey);
    }

    [Fact]
    public void LegacySettingsMoveToTheNewFolder()
    {
        // Without the current file, the legacy file is the only source.
        File.Delete(SettingsPath);
        try
        {
            Assert.Equal("large", Load(LegacyPath, """{"SizePreset": "large", "ApiKey": "op_abcdefghijklmnopqrstuvwx"}""").SizePreset);
            Assert.Contains("op_abcdefghijklmnopqrstuvwx", File.ReadAllText(SettingsPath));
        }
        finally
        {
            // Removed so later loads don't migrate it again.
            File.Delete(LegacyPath);
        }
    }
}
