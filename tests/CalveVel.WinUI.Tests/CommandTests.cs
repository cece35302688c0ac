using CalveVel.WinUI.Models;
using CalveVel.WinUI.Services;

namespace CalveVel.WinUI.Tests;

public class LocalSettingsCommandsTests
{
    /// <summary>
    /// Each test gets fresh settings. Execute leaves them unchanged and returns any change as
    /// UpdatedSettings.
    /// </summary>
    private readonly AppSettingsData _settings = new();

    private LocalCommandResult Execute(string text) => LocalSettingsCommands.Execute(text, _settings);

    [Fact]
    public void TextThatIsNotACommandIsLeftForTheChat() =>
        Assert.Equal(new LocalCommandResult(false, null, null), Execute("hello /help"));

    [Fact]
    public void HelpListsEveryCommandAndTheCurrentSettings()
    {
        var reply = Execute("/HELP").Reply!;
        foreach (var command in new[] { "/help key", "/help opacity", "/help size", "/help shortcuts", "/help update", "/help audio" })
            Assert.Contains(command, reply);
        Assert.Contains("Current: 100% · default", reply);
    }

    [Fact]
    public void OpacityIsSavedOnlyWithinItsRange()
    {
        // A comma decimal and a percent sign are accepted, so 55,5% is saved as 0.555.
        Assert.Equal(0.555, Execute("/help opacity 55,5%").UpdatedSettings!.WindowOpacity, 3);
        // The passed-in settings stay at 100%. Only the returned copy changes.
        Assert.Equal(1.0, _settings.WindowOpacity);
        // The range is 35 to 100 inclusive. Values outside it, text, extra words and negatives all
        // get the same usage reply.
        foreach (var bad in new[] { "/help opacity 34", "/help opacity 101", "/help opacity abc", "/help opacity 80 90", "/help opacity -50" })
        {
            var result = Execute(bad);
            Assert.Null(result.UpdatedSettings);
            Assert.Equal("Use /help opacity 80, with a value between 35 and 100.", result.Reply);
        }
        Assert.StartsWith("Current opacity: 100%", Execute("/help opacity").Reply);
    }

    [Fact]
    public void SizeTakesOnlyItsThreePresets()
    {
        Assert.Equal("large", Execute("/help size LARGE").UpdatedSettings!.SizePreset);
        Assert.Null(Execute("/help size huge").UpdatedSettings);
        Assert.StartsWith("Current size: default (420×520)", Execute("/help size").Reply);
    }

    [Fact]
    public void TheKeyMustHaveItsFormOrBeReset()
    {
        Assert.Equal("op_abcdefghijklmnopq-_789", Execute("/help key op_abcdefghijklmnopq-_789").UpdatedSettings!.ApiKey);
        Assert.Equal("demo-user@example.com", Execute("/help key demo-user@example.com").UpdatedSettings!.ApiKey);
        // Refused: a body that is too short, another prefix, a symbol other than - or _, and a
        // value containing spaces.
        foreach (var bad in new[] { "/help key op_short", "/help key sk_abcdefghijklmnopqrstuvwxyz", "/help key op_abcdefghijklmnopqrstu!", "/help key a b" })
            Assert.Null(Execute(bad).UpdatedSettings);
        Assert.Contains("unlimited demonstration", Execute("/help key").Reply);

        _settings.ApiKey = "op_abcdefghijklmnopqrstuvwx";
        Assert.Contains("personal key", Execute("/help key").Reply);
        // "reset" stores an empty key, and EffectiveApiKey then falls back to the demonstration
        // key.
        var reset = Execute("/help key reset").UpdatedSettings!;
        Assert.Equal("", reset.ApiKey);
        Assert.Equal("demo-user@example.com", reset.EffectiveApiKey);
    }

    [Fact]
    public void ShortcutsListTheBindingsWithTheirChord()
    {
        var reply = Execute("/help shortcuts").Reply!;
        Assert.Contains("type: Ctrl+Alt+Shift+I", reply);
        Assert.Contains("toggle: Ctrl+Alt+Shift+B", reply);
        Assert.Contains("help: Ctrl+Alt+Shift+,", reply);
        Assert.Contains("send: Ctrl+Alt+Shift+Enter", reply);
        Assert.Contains("move: Ctrl+Alt+Shift+arrows", reply);
    }

    [Fact]
    public void AudioLanguageIsChosenByIdOrNumber()
    {
        Assert.Equal("es", Execute("/help audio language ES").UpdatedSettings!.Audio.Language);
        // A number picks a language by its position in the list, so 1 gives en.
        Assert.Equal("en", Execute("/help audio language 1").UpdatedSettings!.Audio.Language);
        Assert.Equal("auto", _settings.Audio.Language);
        Assert.StartsWith("No such language", Execute("/help audio language xx").Reply);
        // An unknown audio setting answers with the usage line of the audio commands.
        Assert.StartsWith("Use /help audio source N", Execute("/help audio volume 3").Reply);
    }

    [Fact]
    public void UnknownCommandsSayHowToGetHelp()
    {
        Assert.Equal("Unknown command. Type /help to see available commands.", Execute("/help colour").Reply);
        Assert.Equal("Use /help followed by a setting, for example /help opacity 80.", Execute("/opacity 80").Reply);
    }
}
