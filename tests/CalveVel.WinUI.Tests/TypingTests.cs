using CalveVel.WinUI.Services;

namespace CalveVel.WinUI.Tests;

public class TypingKeystrokeParserTests
{
    private static Func<int, bool> Keys(params int[] down) => down.Contains;

    /// <summary>
    /// The parser consults the static guard, so its state is cleared first.
    /// </summary>
    public TypingKeystrokeParserTests() => AltTabTypingGuard.Reset();

    [Theory]
    [InlineData(0x1B, new int[0], TypingKeystrokeKind.ExitTyping)]
    [InlineData(0x0D, new int[0], TypingKeystrokeKind.Send)]
    [InlineData(0x08, new int[0], TypingKeystrokeKind.Backspace)]
    [InlineData(0x09, new int[0], TypingKeystrokeKind.CompleteSuggestion)]
    [InlineData(0x25, new int[0], TypingKeystrokeKind.MoveCaretLeft)]
    [InlineData(0x25, new[] { 0xA2 }, TypingKeystrokeKind.MoveCaretWordLeft)]
    [InlineData(0x27, new[] { 0x11 }, TypingKeystrokeKind.MoveCaretWordRight)]
    [InlineData(0x26, new int[0], TypingKeystrokeKind.MoveCaretUp)]
    [InlineData(0x28, new int[0], TypingKeystrokeKind.MoveCaretDown)]
    [InlineData(0x24, new int[0], TypingKeystrokeKind.MoveCaretHome)]
    [InlineData(0x23, new int[0], TypingKeystrokeKind.MoveCaretEnd)]
    public void EditingKeysBecomeTheirKeystroke(int vk, int[] down, TypingKeystrokeKind expected) =>
        Assert.Equal(expected, TypingKeystrokeParser.Parse(vk, 0, Keys(down)).Kind);

    [Fact]
    public void ShiftEnterInsertsANewLine() =>
        Assert.Equal(new TypingKeystroke(TypingKeystrokeKind.InsertText, "\n"), TypingKeystrokeParser.Parse(0x0D, 0, Keys(0xA0)));

    [Fact]
    public void AltTabPassesThroughAndTheKeysRightAfterItAreNotTyped()
    {
        // Alt+Tab is passed through as None and marks the guard, so the plain Enter after it is
        // not typed either.
        Assert.Equal(TypingKeystrokeKind.None, TypingKeystrokeParser.Parse(0x09, 0, Keys(0xA4)).Kind);
        Assert.Equal(TypingKeystrokeKind.None, TypingKeystrokeParser.Parse(0x0D, 0, Keys()).Kind);
        // After Reset, the same Enter sends again.
        AltTabTypingGuard.Reset();
        Assert.Equal(TypingKeystrokeKind.Send, TypingKeystrokeParser.Parse(0x0D, 0, Keys()).Kind);
    }
}
