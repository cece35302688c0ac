#nullable enable
namespace CalveVel.WinUI.Audio;

public sealed record class TranscriptSegment(long Id, string Source, TimeSpan Start, string Text);
