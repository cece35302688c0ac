/*
 * Treats chat-box text that starts with a slash as a local settings command and returns a
 * LocalCommandResult instead of passing the text on. Execute splits the text on whitespace and
 * answers any slash word other than /help with usage text. It then dispatches on the second word
 * to the key, shortcuts, opacity, size or audio handling. A handler that changes a setting edits a
 * JSON deep copy, so the caller's settings object stays untouched and only the returned copy
 * carries the change. Replies that only show text carry null settings.
 */
using System.Globalization;
using System.Text.Json;
using CalveVel.WinUI.Audio;
using CalveVel.WinUI.Models;

namespace CalveVel.WinUI.Services;

public static class LocalSettingsCommands
{
    /// <summary>
    /// Percent floor for opacity. The reply strings write 35 literally, so they must be edited
    /// along with this value.
    /// </summary>
    public const int MinimumOpacityPercent = 35;

    public static LocalCommandResult Execute(string text, AppSettingsData current)
    {
        // A null separator array splits on any whitespace, and RemoveEmptyEntries drops runs of
        // it, so "/help   opacity  80" yields three parts.
        string[] parts = text.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // Empty input, or a first word without a leading slash, returns false with no text or
        // settings, marking it as not a local command.
        if (parts.Length == 0 || !parts[0].StartsWith('/')) return new LocalCommandResult(false, null, null);
        // Other slash words such as "/opacity" still count as handled but get only this usage
        // hint.
        if (!parts[0].Equals("/help", StringComparison.OrdinalIgnoreCase))
            return Reply("Use /help followed by a setting, for example /help opacity 80.");
        if (parts.Length == 1) return Reply(Help(current));

        switch (parts[1].ToLowerInvariant())
        {
            case "key":
                if (parts.Length == 2)
                    return Reply($"Access: {(current.EffectiveApiKey == "demo-user@example.com" ? "unlimited demonstration" : "personal key")}. Use /help key YOUR_KEY or /help key reset.");
                // Needs exactly one argument: either reset, the demonstration value, or a key that
                // starts with op_, is 24 to 256 characters long and uses only ASCII letters,
                // digits, underscore or hyphen.
                if (parts.Length != 3 || parts[2]is not ("reset" or "demo-user@example.com")
                    && (!parts[2].StartsWith("op_", StringComparison.Ordinal) || parts[2].Length is < 24 or > 256
                        || parts[2].Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('_' or '-'))))
                    return Reply("Use /help key YOUR_KEY from your payment email, or /help key reset.");
                // Reset stores an empty ApiKey rather than the demonstration value.
                var keyed = Copy(current); keyed.ApiKey = parts[2] == "reset" ? "" : parts[2];
                return new LocalCommandResult(true, "Access key saved. Restart audio if it is running.", keyed);
            // The guard sends "/help shortcuts extra" past the switch to the unknown-command
            // reply.
            case "shortcuts" when parts.Length == 2:
                return Reply(Shortcuts(current.Hotkeys));
            case "opacity":
                if (parts.Length == 2)
                    return Reply($"Current opacity: {current.WindowOpacity * 100:0.#}%. Use /help opacity 80 (35 to 100).");
                // A trailing % is stripped and a comma becomes a dot, so "80%" and "72,5" both
                // parse. AllowDecimalPoint permits no sign or grouping, so "-50" fails, and
                // "1,000" becomes 1.0 and is rejected as below the floor.
                if (parts.Length != 3 || !double.TryParse(parts[2].TrimEnd('%').Replace(',', '.'),
                        NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value)
                    || !double.IsFinite(value) || value is < MinimumOpacityPercent or > 100)
                    return Reply("Use /help opacity 80, with a value between 35 and 100.");
                // The value is stored as a fraction, so 72.5 becomes 0.725.
                var opacity = Copy(current); opacity.WindowOpacity = value / 100;
                return new LocalCommandResult(true, $"Opacity saved: {value:0.#}%.", opacity);
            case "size":
                if (parts.Length == 2) return Reply($"Current size: {SizeLabel(current.SizePreset)}. Use /help size compact, default or large.");
                // Only the three known names map to canonical lowercase. Any other word, or the
                // wrong argument count, gives null.
                string? size = parts.Length == 3 ? parts[2].ToLowerInvariant() switch
                {
                    "compact" => "compact",
                    "default" => "default",
                    "large" => "large",
                    _ => null
                } : null;
                if (size is null) return Reply("Use /help size compact, default or large.");
                var sized = Copy(current); sized.SizePreset = size;
                return new LocalCommandResult(true, $"Size saved: {SizeLabel(size)}.", sized);
            case "audio":
                return Audio(parts, current);
        }
        return Reply("Unknown command. Type /help to see available commands.");
    }

    private static LocalCommandResult Reply(string text) => new(true, text, null);

    private static LocalCommandResult Audio(string[] parts, AppSettingsData current)
    {
        var audio = current.Audio;
        // With no further words, this shows the current choices and the numbered options instead
        // of changing anything.
        if (parts.Length == 2)
        {
            IReadOnlyList<AudioChoice> sources = AudioDevices.Sources(), microphones = AudioDevices.Microphones(), languages = AudioDevices.Languages();
            return Reply("Call audio\n\n" +
                $"Source: {ChoiceName(sources, audio.Source)}\nMicrophone: {ChoiceName(microphones, audio.Microphone)}\nLanguage: {ChoiceName(languages, audio.Language)}\n\n" +
                $"/help audio source N  — {Numbered(sources)}\n/help audio mic N  — {Numbered(microphones)}\n" +
                $"/help audio language en  — {string.Join(" · ", languages.Select(x => $"{x.Id} {x.Name}"))}");
        }

        var kind = parts[2].ToLowerInvariant();
        var choices = kind switch
        {
            "source" => AudioDevices.Sources(),
            "mic" => AudioDevices.Microphones(),
            "language" => AudioDevices.Languages(),
            _ => null
        };
        // An unknown kind, or a kind without exactly one value, gets usage text.
        if (choices is null || parts.Length != 4)
            return Reply("Use /help audio source N, /help audio mic N or /help audio language en.");
        // The value is first tried as a 1-based index, so "2" picks choices[1]. NumberStyles.None
        // rejects signs and spaces. A non-numeric or out-of-range value falls back to a
        // case-insensitive Id match such as "en".
        var picked = int.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out var number) && number >= 1 && number <= choices.Count
            ? choices[number - 1]
            : choices.FirstOrDefault(x => x.Id.Equals(parts[3], StringComparison.OrdinalIgnoreCase));
        if (picked is null) return Reply($"No such {kind}. Type /help audio to see the choices.");
        // The stored value is the picked Id, not the typed text, so its casing matches the list.
        var updated = Copy(current);
        if (kind == "source") updated.Audio.Source = picked.Id;
        else if (kind == "mic") updated.Audio.Microphone = picked.Id;
        else updated.Audio.Language = picked.Id;
        return new LocalCommandResult(true, $"Audio {kind} saved: {picked.Name}. Restart audio if it is running.", updated);
    }

    /// <summary>
    /// This match is case-sensitive, and an Id not in the list is shown as is.
    /// </summary>
    private static string ChoiceName(IReadOnlyList<AudioChoice> choices, string id) =>
        choices.FirstOrDefault(x => x.Id == id)?.Name ?? id;

    private static string Numbered(IReadOnlyList<AudioChoice> choices) =>
        string.Join(" · ", choices.Select((x, index) => $"{index + 1} {x.Name}"));

    /// <summary>
    /// Deep copy by a JSON round trip, so any member System.Text.Json does not serialize comes back
    /// at its default value.
    /// </summary>
    private static AppSettingsData Copy(AppSettingsData current) =>
        JsonSerializer.Deserialize<AppSettingsData>(JsonSerializer.Serialize(current))!;

    private static string Help(AppSettingsData settings) =>
        "Commands\n\n" +
        "/help key  — set your access key or reset to demonstration access\n" +
        "/help opacity 100  — window opacity, 35–100%\n" +
        "/help size compact  — compact, default, large\n" +
        "/help shortcuts  — list all action keys\n" +
        "/help update  — check your version and download an update\n\n" +
        "/help audio  — call audio and live transcription\n\n" +
        $"Current: {settings.WindowOpacity * 100:0.#}% · {settings.SizePreset}\n\n" +
        "Press Enter to run a complete /help command.";

    /// <summary>
    /// Any unrecognized id is labelled as the default size.
    /// </summary>
    private static string SizeLabel(string id) => id switch
    {
        "compact" => "compact (360×440)",
        "large" => "large (480×640)",
        _ => "default (420×520)"
    };

    /// <summary>
    /// Pairs display names with HotkeySettings members. This order is the order of the printed
    /// list.
    /// </summary>
    private static IEnumerable<(string Name, HotkeyKeyBinding Key)> Bindings(HotkeySettings h) =>
        [("type", h.Focus), ("toggle", h.Toggle), ("capture", h.Screenshot), ("discard", h.DeleteScreenshot),
         ("quit", h.Quit), ("help", h.OpenSettings), ("scroll-up", h.ScrollUp), ("scroll-down", h.ScrollDown)];

    /// <summary>
    /// Only send and move are built from settings after the listed bindings; the other trailing
    /// chords are fixed text.
    /// </summary>
    private static string Shortcuts(HotkeySettings h) =>
        "Shortcuts\n\n" + string.Join("\n", Bindings(h).Select(item =>
            $"{item.Name}: {HotkeyDisplay.FormatBinding(h.Modifiers, item.Key)}")) +
        $"\n\naudio: Ctrl+Alt+Shift+A\ntranscript / chat: Ctrl+Alt+Shift+T\nsend: {TypingSendChord.Label}\n" +
        $"move: {HotkeyDisplay.FormatModifiers(h.Modifiers)}+arrows\nstop typing: Esc";
}
