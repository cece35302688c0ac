using CalveVel.WinUI.Models;

namespace CalveVel.WinUI.Services;

/// <summary>What a typed /command did: whether it was one, the reply to show, and settings to save (if changed).</summary>
public sealed record LocalCommandResult(bool Handled, string? Reply, AppSettingsData? UpdatedSettings);
