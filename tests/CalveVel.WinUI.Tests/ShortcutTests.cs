using CalveVel.WinUI.Models;
using CalveVel.WinUI.Services;

namespace CalveVel.WinUI.Tests;

public class OverlayShortcutRouterTests
{
    private const int Enter = 0x0D, Left = 0x25, Up = 0x26, Right = 0x27, Down = 0x28;
    private readonly HotkeySettings _settings = HotkeySettings.CreateDefaults();
    /// <summary>
    /// A new router per test, because debounce and held-key state live in the router.
    /// </summary>
    private readonly OverlayShortcutRouter _router = new();

    private static Func<int, bool> Keys(params int[] down) => down.Contains;
    /// <summary>
    /// Chord holds the full modifier set plus the given keys. Keys holds only the given ones.
    /// </summary>
    private static Func<int, bool> Chord(params int[] down) => Keys([0x11, 0x12, 0x10, .. down]);

    private ShortcutDispatchKind Dispatch(int vk, Func<int, bool> keys, bool typing = false, bool canSendAudio = false) =>
        _router.DispatchKeyDown(vk, _settings, typing, keys, canSendAudio).Kind;

    [Fact]
    public void EachBindingRunsOnlyWithTheWholeChord()
    {
        // Two of the three modifiers are not enough.
        Assert.Equal(ShortcutDispatchKind.None, Dispatch(0x42, Keys(0x11, 0x12)));
        Assert.Equal(ShortcutDispatchKind.ToggleVisibility, Dispatch(0x42, Chord()));
        Assert.Equal(ShortcutDispatchKind.OpenTyping, Dispatch(0x49, Chord()));
        Assert.Equal(ShortcutDispatchKind.OpenSettings, Dispatch(0xBC, Chord()));
        Assert.Equal(ShortcutDispatchKind.CaptureScreenshot, Dispatch(0x53, Chord()));
        Assert.Equal(ShortcutDispatchKind.DeleteScreenshot, Dispatch(0x44, Chord()));
        Assert.Equal(ShortcutDispatchKind.QuitApplication, Dispatch(0x51, Chord()));
        // A key with no binding does nothing, even with the whole chord.
        Assert.Equal(ShortcutDispatchKind.None, Dispatch(0x58, Chord()));
    }

    [Fact]
    public void RepeatedPressesWithinTheDebounceAreDropped()
    {
        Assert.Equal(ShortcutDispatchKind.ToggleVisibility, Dispatch(0x42, Chord()));
        // The same press straight after is dropped by the debounce.
        Assert.Equal(ShortcutDispatchKind.None, Dispatch(0x42, Chord()));
    }

    [Fact]
    public void HeldTranscriptAndAudioKeysToggleOnceUntilReleased()
    {
        Assert.Equal(ShortcutDispatchKind.ToggleTranscript, Dispatch(0x54, Chord()));
        // While the key stays down, repeats give Suppress rather than None, so they are still
        // swallowed. Only a key-up through UpdateKey re-arms the toggle.
        Assert.Equal(ShortcutDispatchKind.Suppress, Dispatch(0x54, Chord()));
        Assert.Equal(ShortcutDispatchKind.ToggleAudio, Dispatch(0x41, Chord()));
        Assert.Equal(ShortcutDispatchKind.Suppress, Dispatch(0x41, Chord()));
        _router.UpdateKey(0x54, keyUp: true);
        _router.UpdateKey(0x41, keyUp: true);
        Assert.Equal(ShortcutDispatchKind.ToggleTranscript, Dispatch(0x54, Chord()));
        Assert.Equal(ShortcutDispatchKind.ToggleAudio, Dispatch(0x41, Chord()));
    }

    [Fact]
    public void ScrollKeysComeBeforeTheArrows()
    {
        var scroll = _router.DispatchKeyDown(0xDD, _settings, false, Chord());
        Assert.Equal((ShortcutDispatchKind.ScrollMessages, 1), (scroll.Kind, scroll.ScrollDelta));
        // Rebinding scroll-up onto the Up arrow shows that scroll bindings are checked before
        // arrow moves.
        _settings.ScrollUp.VirtualKey = Up;
        scroll = _router.DispatchKeyDown(Up, _settings, false, Chord());
        Assert.Equal((ShortcutDispatchKind.ScrollMessages, -1), (scroll.Kind, scroll.ScrollDelta));
    }

    [Fact]
    public void ArrowsMoveWithTheChordAndAreSwallowedWhileTyping()
    {
        var move = _router.DispatchKeyDown(Left, _settings, true, Chord());
        // Each arrow press moves 30 along one axis, and this works while typing too.
        Assert.Equal((ShortcutDispatchKind.MoveWindow, -30, 0), (move.Kind, move.MoveDx, move.MoveDy));
        Assert.Equal(ShortcutDispatchKind.None, Dispatch(Left, Keys(), typing: true));
    }

    [Fact]
    public void TheSendChordSendsWhileTypingOrWithPendingCallAudio()
    {
        Assert.Equal(ShortcutDispatchKind.None, Dispatch(Enter, Chord()));
        Assert.Equal(ShortcutDispatchKind.SendMessage, Dispatch(Enter, Chord(), canSendAudio: true));
        // This Enter is dropped by the debounce left by the previous send. Reset clears it.
        Assert.Equal(ShortcutDispatchKind.None, Dispatch(Enter, Chord(), typing: true));
        _router.Reset();
        Assert.Equal(ShortcutDispatchKind.SendMessage, Dispatch(Enter, Chord(), typing: true));
        // Without the chord, Enter while typing is not a send here.
        Assert.Equal(ShortcutDispatchKind.None, Dispatch(Enter, Keys(), typing: true));
    }

    [Fact]
    public void HeldKeysGiveTheDirectionOnlyWithTheChord()
    {
        Assert.Equal((1, 1), OverlayShortcutRouter.MovementDirection(_settings, Chord(Right, Down)));
        Assert.Equal((0, 0), OverlayShortcutRouter.MovementDirection(_settings, Keys(Right, Down)));
        Assert.Equal(-1, OverlayShortcutRouter.ScrollingDirection(_settings, Chord(0xDB)));
        // Both scroll keys held cancel out to 0.
        Assert.Equal(0, OverlayShortcutRouter.ScrollingDirection(_settings, Chord(0xDB, 0xDD)));
    }
}

public class AltTabTypingGuardTests
{
    private static Func<int, bool> Keys(params int[] down) => down.Contains;

    /// <summary>
    /// The guard is static, so each test clears its state first.
    /// </summary>
    public AltTabTypingGuardTests() => AltTabTypingGuard.Reset();

    [Fact]
    public void AltHeldSuppressesStrayKeysButNotTab()
    {
        Assert.True(AltTabTypingGuard.ShouldSuppressStray(0x41, Keys(0xA4)));
        Assert.False(AltTabTypingGuard.ShouldSuppressStray(0x09, Keys(0xA4)));
        Assert.False(AltTabTypingGuard.ShouldSuppressStray(0x41, Keys()));
    }

    [Fact]
    public void TheOverlayChordAndAltGrAreNeverSuppressed()
    {
        Assert.False(AltTabTypingGuard.ShouldSuppressStray(0x41, Keys(0xA2, 0xA4, 0xA0)));
        // A key that produces a character under these modifiers is AltGr input, not an Alt chord.
        Assert.False(AltTabTypingGuard.ShouldSuppressStray(0x51, Keys(0xA2, 0xA5), "@"));
    }

    [Fact]
    public void KeysRightAfterAltTabAreSuppressedUntilReset()
    {
        // After MarkAltTab, keys are suppressed even with no modifier held, until Reset.
        AltTabTypingGuard.MarkAltTab();
        Assert.True(AltTabTypingGuard.ShouldSuppressStray(0x41, Keys(), "a"));
        AltTabTypingGuard.Reset();
        Assert.False(AltTabTypingGuard.ShouldSuppressStray(0x41, Keys(), "a"));
    }
}
