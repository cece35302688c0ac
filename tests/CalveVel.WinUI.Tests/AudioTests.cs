using CalveVel.WinUI.Audio;

namespace CalveVel.WinUI.Tests;

public class CallAudioTests
{
    public CallAudioTests() => TestEnvironment.UseStandIn();

    private static IEnumerable<byte> Tone(double seconds, double amplitude) =>
        Enumerable.Range(0, (int)(seconds * TranscriptionClient.SampleRate))
            .SelectMany(i => BitConverter.GetBytes((short)(amplitude * short.MaxValue * Math.Sin(2 * Math.PI * 440 * i / TranscriptionClient.SampleRate))));

    [Fact]
    public async Task TheFinalTextOfAStretchOfSoundArrivesWithItsStart()
    {
        var final = new TaskCompletionSource<(string Text, TimeSpan? Start)>();
        var partials = 0;
        using var client = new TranscriptionClient("demo-user@example.com", "en",
            (text, isFinal, start) => { if (isFinal) final.TrySetResult((text, start)); else Interlocked.Increment(ref partials); },
            message => final.TrySetException(new InvalidOperationException(message)));
        await client.ConnectAsync();
        foreach (var chunk in Tone(0.5, 0).Concat(Tone(1.0, 0.5)).Concat(Tone(1.0, 0)).Chunk(3200))
            client.Send(chunk);

        var (text, start) = await final.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(0.5, start!.Value.TotalSeconds, 2);
        Assert.StartsWith("[en] Sound at 00:00.5, 1.0 s long", text);
        Assert.True(partials > 0);
    }

    [Fact]
    public async Task ARefusedKeyFailsTheConnection()
    {
        using var client = new TranscriptionClient("op_abcdefghijklmnopqrstuvwx", "auto", (_, _, _) => { }, _ => { });
        var error = await Assert.ThrowsAsync<InvalidOperationException>(client.ConnectAsync);
        Assert.Contains("access key was refused", error.Message);
    }

    [Fact]
    public async Task WithNoCaptureDeviceTheSessionEndsPausedWithTheError()
    {
        using var session = new CallAudioSession();
        await session.StartAsync(new AudioPreferences { Microphone = "off" });
        var view = session.Read();
        Assert.Equal("Paused", view.State);
        Assert.StartsWith("Call audio could not start", view.Error);
        Assert.Null(session.Snapshot());
    }
}
