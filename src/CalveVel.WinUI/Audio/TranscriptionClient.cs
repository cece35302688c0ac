/*
 * Wraps a single WebSocket session that is used in the order construct, ConnectAsync, Send, and
 * Dispose. After the handshake succeeds, two background loops run. One drains a channel that Send
 * fills and writes each chunk to the socket. The other reassembles incoming messages and hands
 * them to Handle, which turns JSON events into calls to the text callback. Lost connections, a
 * server close and "error" events all go to the fail callback. Once Dispose has cancelled the
 * token, nothing more is reported.
 */
#nullable enable
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;
using CalveVel.WinUI.Services;

namespace CalveVel.WinUI.Audio;

public sealed record class TranscriptSegment(long Id, string Source, TimeSpan Start, string Text);

/// <summary>
/// Streams 16 kHz mono 16-bit PCM to the service's live transcription over a WebSocket, and reports
/// partial and final text with its start (from the beginning of the stream).
/// </summary>
public sealed class TranscriptionClient : IDisposable
{
    public const int SampleRate = 16000;

    private readonly ClientWebSocket _socket = new();
    /// <summary>
    /// The channel is unbounded, so Send never waits. It has one reader, SendLoopAsync. Chunks sent
    /// before the loops start stay queued until they do.
    /// </summary>
    private readonly Channel<byte[]> _audio = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
    private readonly CancellationTokenSource _cancel = new();
    private readonly string _language;
    /// <summary>
    /// The callback receives the text, whether the text is final, and its start time, or null when
    /// the event has none.
    /// </summary>
    private readonly Action<string, bool, TimeSpan?> _text;
    private readonly Action<string> _fail;

    public TranscriptionClient(string apiKey, string language, Action<string, bool, TimeSpan?> text, Action<string> fail)
    {
        _socket.Options.SetRequestHeader("Authorization", "Bearer " + apiKey);
        // This is needed so that HttpStatusCode is filled in after a failed handshake, because the
        // first catch filter reads it.
        _socket.Options.CollectHttpResponseDetails = true;
        _language = language;
        _text = text;
        _fail = fail;
    }

    public async Task ConnectAsync()
    {
        var service = DeepSeekClient.ServiceUrl;
        var address = new UriBuilder(new Uri(service, "audio/transcriptions/stream"))
        {
            Scheme = service.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
            Query = $"language={Uri.EscapeDataString(_language)}&sample_rate={SampleRate}&encoding=pcm_s16le"
        }.Uri;
        // A 401 or 403 response becomes a message about the key, and any other handshake failure
        // becomes a generic one; both are thrown as InvalidOperationException.
        try
        {
            await _socket.ConnectAsync(address, _cancel.Token);
        }
        catch (WebSocketException) when (_socket.HttpStatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            throw new InvalidOperationException("Your access key was refused for transcription. Use /help key YOUR_KEY, or /help key reset.");
        }
        catch (WebSocketException)
        {
            throw new InvalidOperationException("Transcription is unavailable right now. Please try again.");
        }

        // The loop tasks are not awaited, so their failures reach the caller only through Fail.
        _ = SendLoopAsync();
        _ = ReceiveLoopAsync();
    }

    /// <summary>
    /// After Dispose completes the writer, TryWrite returns false and the chunk is dropped.
    /// </summary>
    public void Send(byte[] pcm) => _audio.Writer.TryWrite(pcm);

    private async Task SendLoopAsync()
    {
        try
        {
            // Each chunk goes out as one complete binary message. The loop ends when the channel
            // is completed or the token is cancelled.
            await foreach (var chunk in _audio.Reader.ReadAllAsync(_cancel.Token))
                await _socket.SendAsync(chunk, WebSocketMessageType.Binary, true, _cancel.Token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException)
        {
            Fail("Transcription connection was lost.");
        }
    }

    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[16 * 1024];
        try
        {
            while (true)
            {
                // A new stream for each message collects frames until EndOfMessage, so a message
                // larger than the 16 KB buffer is still parsed whole.
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), _cancel.Token);
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                // The close frame is checked only after assembly. The server's close description
                // is shown when present.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    Fail(string.IsNullOrEmpty(result.CloseStatusDescription) ? "Transcription ended." : result.CloseStatusDescription);
                    return;
                }

                Handle(message.ToArray());
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException)
        {
            Fail("Transcription connection was lost.");
        }
    }

    /// <summary>
    /// Expects a JSON object with "type". "error" reports "message". "partial" and "final" pass on
    /// "text" and an optional numeric "start" in seconds, for example 2.5 becomes 00:00:02.5. Any
    /// other type is ignored.
    /// </summary>
    private void Handle(byte[] json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var type = root.GetProperty("type").GetString();
        if (type == "error")
        {
            Fail(root.GetProperty("message").GetString() ?? "Transcription failed.");
            return;
        }

        if (type is not ("partial" or "final")) return;
        TimeSpan? start = root.TryGetProperty("start", out var seconds) && seconds.ValueKind == JsonValueKind.Number
            ? TimeSpan.FromSeconds(seconds.GetDouble())
            : null;
        _text(root.GetProperty("text").GetString() ?? "", type == "final", start);
    }

    private void Fail(string message)
    {
        // This guard keeps the exceptions raised while Dispose tears down the socket from being
        // reported as lost connections.
        if (!_cancel.IsCancellationRequested) _fail(message);
    }

    public void Dispose()
    {
        // Cancelling first lets both loops exit quietly. Completing the writer stops queueing, and
        // aborting then disposing closes the socket without a close handshake.
        _cancel.Cancel();
        _audio.Writer.TryComplete();
        _socket.Abort();
        _socket.Dispose();
    }
}
