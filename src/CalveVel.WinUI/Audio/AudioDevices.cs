/*
 * Builds the option lists for audio settings and maps a chosen source back to a process. The
 * sources are a "system" entry followed by running windowed processes whose names match a known
 * call-app label. The microphones are active capture endpoints from NAudio, and the languages are
 * a fixed list. The defaults in AudioPreferences are ids that appear in these lists.
 */
using NAudio.CoreAudioApi;
using System.ComponentModel;
using System.Diagnostics;
namespace CalveVel.WinUI.Audio;

public sealed class AudioPreferences
{
    public string Source { get; set; } = "system";
    public string Microphone { get; set; } = "default";
    public string Language { get; set; } = "auto";
}

public sealed record AudioChoice(string Id, string Name);

internal static class AudioDevices
{
    public static IReadOnlyList<AudioChoice> Sources()
    {
        var choices = new List<AudioChoice> { new("system", "Automatic — computer audio") };
        foreach (var process in Process.GetProcesses())
        {
            // Disposes each process handle. A process that exits or denies access while being
            // inspected is skipped instead of aborting the scan.
            using (process)
            try
            {
                var label = CallAppLabel(process.ProcessName);
                if (label != null && process.MainWindowHandle != IntPtr.Zero)
                    choices.Add(new(process.ProcessName, label));
            }
            catch (Win32Exception) { }
            catch (InvalidOperationException) { }
        }
        // Several windowed processes with the same name would give duplicate ids; DistinctBy keeps
        // the first of each, so "system" stays in front.
        return choices.DistinctBy(x => x.Id).ToArray();
    }
    /// <summary>
    /// Matching is case-insensitive because the name is lowercased first; a null result means the
    /// process is not offered as a source.
    /// </summary>
    internal static string? CallAppLabel(string name) => name.ToLowerInvariant() switch
    {
        "ms-teams" or "teams" => "Microsoft Teams",
        "chrome" => "Chrome — includes Google Meet and other tabs",
        "msedge" => "Edge — includes Google Meet and other tabs",
        "firefox" => "Firefox — all tabs",
        _ => null
    };

    public static IReadOnlyList<AudioChoice> Microphones()
    {
        using var enumerator = new MMDeviceEnumerator();
        // "default" and "off" are pseudo-ids placed ahead of the real endpoint ids.
        var choices = new List<AudioChoice> { new("default", "Default communications microphone"), new("off", "Microphone off") };
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            using (device) choices.Add(new(device.ID, device.FriendlyName));
        return choices;
    }

    public static IReadOnlyList<AudioChoice> Languages() =>
        [new("en", "English"), new("zh", "Mandarin Chinese"), new("hi", "Hindi"), new("es", "Spanish"), new("ar", "Arabic"), new("fr", "French"),
         new("bn", "Bengali"), new("pt", "Portuguese"), new("id", "Indonesian"), new("ur", "Urdu"), new("auto", "Automatic language detection")];

    /// <summary>
    /// Picks the first process of that name that has a main window and returns its id. If none has
    /// one, it throws a message meant for the user. The finally block disposes every returned
    /// process after the id has been read.
    /// </summary>
    public static int ResolveProcess(string name)
    {
        var processes = Process.GetProcessesByName(name);
        try { return (processes.FirstOrDefault(p => p.MainWindowHandle != IntPtr.Zero) ?? throw new InvalidOperationException($"Open {name}, then start audio again.")).Id; }
        finally { foreach (var process in processes) process.Dispose(); }
    }
}
