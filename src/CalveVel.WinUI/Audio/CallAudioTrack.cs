using CalveVel.WinUI.Services;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace CalveVel.WinUI.Audio;

/// <summary>
/// One source of the call: "Call" (the chosen app, or the whole computer) or "You" (the microphone).
/// Captures it as 16 kHz mono PCM, reports its level, and transcribes it live.
/// </summary>
internal sealed class CallAudioTrack : IDisposable
{
    private readonly object _gate = new();
    private readonly string _source;
    private readonly TranscriptionClient _client;
    private readonly Action<double> _level;
    private readonly Action<string> _fail;
    private WasapiRecorder? _recorder;
    private bool _disposed;

    public CallAudioTrack(string source, AudioPreferences preferences, TimeSpan offset,
        Action<string, bool, TimeSpan?> accept, Action<double> level, Action<string> fail)
    {
        _source = source;
        _level = level;
        _fail = fail;
        _client = new TranscriptionClient(SettingsStore.Instance.Current.EffectiveApiKey, preferences.Language,
            (text, final, start) => { if (!_disposed) accept(text, final, offset + start); },
            message => { if (!_disposed) fail(message); });
        Ready = Task.Run(() => StartAsync(preferences));
    }

    /// <summary>Completes once capture runs and the transcription is connected; faults with the reason otherwise.</summary>
    public Task Ready { get; }

    private async Task StartAsync(AudioPreferences preferences)
    {
        WasapiRecorder recorder;
        try
        {
            recorder = await CreateRecorderAsync(preferences);
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            throw new InvalidOperationException($"{_source} audio could not start: {ex.Message}", ex);
        }

        lock (_gate)
        {
            if (_disposed) { recorder.Dispose(); return; }
            _recorder = recorder;
        }

        await _client.ConnectAsync();
        lock (_gate)
        {
            if (_disposed) return;
            recorder.DataAvailable += OnData;
            recorder.RecordingStopped += OnStopped;
            recorder.StartRecording();
        }
    }

    private Task<WasapiRecorder> CreateRecorderAsync(AudioPreferences preferences)
    {
        var builder = new WasapiRecorderBuilder().WithFormat(new WaveFormat(TranscriptionClient.SampleRate, 16, 1));
        if (_source == "Call")
        {
            return (preferences.Source == "system"
                ? builder.WithLoopbackCapture()
                : builder.WithProcessLoopback((uint)AudioDevices.ResolveProcess(preferences.Source), ProcessLoopbackMode.IncludeTargetProcessTree)).BuildAsync();
        }

        using var enumerator = new MMDeviceEnumerator();
        var microphone = preferences.Microphone == "default"
            ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications)
            : enumerator.GetDevice(preferences.Microphone);
        return builder.WithDevice(microphone).BuildAsync();
    }

    private void OnData(ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags, long devicePosition, long qpcPosition)
    {
        if (_disposed) return;
        var pcm = (flags & AudioClientBufferFlags.Silent) != 0 ? new byte[buffer.Length] : buffer.ToArray();
        var peak = 0;
        for (var i = 0; i + 1 < pcm.Length; i += 2)
            peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(pcm, i)));
        _level(peak / 32768.0);
        _client.Send(pcm);
    }

    private void OnStopped(object? sender, StoppedEventArgs args)
    {
        if (args.Exception is not null && !_disposed)
            _fail($"{_source} audio stopped: {args.Exception.Message}");
    }

    public void Dispose()
    {
        WasapiRecorder? recorder;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            recorder = _recorder;
        }

        _client.Dispose();
        recorder?.Dispose();
    }
}
