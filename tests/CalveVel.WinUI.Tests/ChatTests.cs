using CalveVel.WinUI.Audio;
using CalveVel.WinUI.Services;
using CalveVel.WinUI.ViewModels;

namespace CalveVel.WinUI.Tests;

public class ChatViewModelTests
{
    public ChatViewModelTests()
    {
        TestEnvironment.UseStandIn();
        // SettingsStore.Instance is shared across tests, so a key set by another test would
        // otherwise carry over. An empty key makes the effective key fall back to the
        // demonstration one.
        SettingsStore.Instance.Current.ApiKey = "";
    }

    [Fact]
    public async Task AMessageGetsTheServicesReplyAndTheNextOneCarriesTheConversation()
    {
        using var chat = new ChatViewModel();
        Assert.True(await chat.SendAsync("What is a mutex?", null));
        Assert.Equal(["user", "assistant"], chat.Messages.Select(message => message.Role));
        Assert.True(chat.Messages[0].Delivered);
        Assert.Contains("> What is a mutex?", chat.Messages[1].Content);
        Assert.False(chat.IsLoading);

        Assert.True(await chat.SendAsync("And a semaphore?", null));
        // The second request carried the first question, its reply and the new question, so 3
        // messages were received and this is user message 2.
        Assert.Contains("message 2 of this conversation (3 messages received)", chat.Messages[3].Content);
    }

    [Fact]
    public async Task ARefusedKeyLeavesALocalErrorAndTheMessageIsNotDelivered()
    {
        using var chat = new ChatViewModel();
        SettingsStore.Instance.Current.ApiKey = "op_abcdefghijklmnopqrstuvwx";
        Assert.False(await chat.SendAsync("Hello", null));
        Assert.False(chat.Messages[0].Delivered);
        Assert.True(chat.Messages[1].IsLocal);
        Assert.Contains("access key was refused", chat.Messages[1].Content);

        SettingsStore.Instance.Current.ApiKey = "";
        // Only 1 message is received here, so the undelivered message and the local error are left
        // out of the history sent.
        Assert.True(await chat.SendAsync("Again", null));
        Assert.Contains("(1 messages received)", chat.Messages[3].Content);
    }

    [Fact]
    public async Task AnUnreachableServiceLeavesAConnectionNotice()
    {
        // This overrides the URL set by the constructor. The next test's constructor sets it back.
        Environment.SetEnvironmentVariable("CALVEVEL_SERVICE_URL", "http://127.0.0.1:9/");
        using var chat = new ChatViewModel();
        Assert.False(await chat.SendAsync("Hello", null));
        Assert.Equal("Could not complete the request. Check your connection and try again.", chat.Messages[1].Content);
    }

    [Fact]
    public async Task EmptyInputIsNotSent()
    {
        using var chat = new ChatViewModel();
        // Whitespace-only text with an image list whose only entry is empty still counts as
        // nothing to send.
        Assert.False(await chat.SendAsync("   ", [[]]));
        Assert.Empty(chat.Messages);
    }

    [Fact]
    public async Task ACallContextAloneAsksForHelpWithTheCall()
    {
        var context = new CallContext(Guid.NewGuid(), 2, "Call context · 00:01–00:04 · Call",
            "[00:01] Call: How would you design a cache?", "[00:01] Call: How would you design a cache?");
        using var chat = new ChatViewModel();
        // With empty text, the context's SentText is sent together with a standard request for
        // help with the call.
        Assert.True(await chat.SendAsync("", null, context));
        Assert.Equal(context.SentText, chat.Messages[0].Content);
        Assert.Equal(context.Label, chat.Messages[0].CallContextLabel);
        Assert.Contains("> Help me respond to the latest question in the call", chat.Messages[1].Content);
        Assert.Contains("> [00:01] Call: How would you design a cache?", chat.Messages[1].Content);
    }

    [Fact]
    public async Task PendingScreenshotsAreSentWithoutOcrTextAndKeptOnTheMessage()
    {
        var pending = new PendingScreenshotAttachments();
        pending.Add([137, 80, 78, 71, 1]);
        pending.Add([137, 80, 78, 71, 2]);
        // RemoveLast drops the second image, so only the first is sent and kept.
        Assert.True(pending.RemoveLast());
        using var chat = new ChatViewModel();
        Assert.True(await chat.SendAsync("", pending.Snapshot()));
        Assert.Equal("(screenshot)", chat.Messages[0].Content);
        Assert.Equal([137, 80, 78, 71, 1], Assert.Single(chat.Messages[0].ImagePngs));
        Assert.Contains("> [Screenshot attached — no readable text detected.", chat.Messages[1].Content);
    }
}
