using System.Text.Json.Serialization;
using CalveVel.WinUI.Audio;

namespace CalveVel.WinUI.Models;

public sealed class AppSettingsData
{
    public const string DemonstrationIdentity = "demo-user@example.com";

    public double WindowOpacity { get; set; } = 1.0;
    public string SizePreset { get; set; } = "default";
    public string ApiKey { get; set; } = "";
    public HotkeySettings Hotkeys { get; set; } = HotkeySettings.CreateDefaults();
    public AudioPreferences Audio { get; set; } = new();

    /// <summary>The personal access key, or the demonstration identity when none is set.</summary>
    [JsonIgnore]
    public string EffectiveApiKey => string.IsNullOrWhiteSpace(ApiKey) ? DemonstrationIdentity : ApiKey.Trim();
}
