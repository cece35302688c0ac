// STAND-IN, not the real service: a small local replacement for CalveVel's outside servers, so that the
// app and its tests run on this machine. It serves, on the address given with --urls (127.0.0.1):
// - the chat service: POST /chat/completions in DeepSeek's form; the reply is built from the conversation it is sent;
// - live transcription: WebSocket /audio/transcriptions/stream, 16-bit mono PCM in; partial lines while a stretch
//   of sound lasts, then one final line for it, with its start and length;
// - the update server: GET /releases/windows-x64/latest.json, the release manifest (--release-version, default 1.1.0).
// It accepts only the demonstration identity and refuses every personal key, since no key can be checked here.
using System.Net.WebSockets;
using System.Text.Json;

namespace CalveVel.StandIn;

public static class StandInService
{
    public const string DemonstrationIdentity = "demo-user@example.com";

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.UseWebSockets();
        var release = app.Configuration["release-version"] ?? "1.1.0";
        app.MapPost("/chat/completions", ChatAsync);
        app.Map("/audio/transcriptions/stream", TranscribeAsync);
        app.MapGet("/releases/windows-x64/latest.json", () => Results.Json(new
        {
            version = release,
            downloadUrl = $"https://updates.example/releases/windows-x64/CalveVel-{release}-Setup.msi"
        }));
        return app;
    }

    private static bool Authorized(HttpRequest request) =>
        request.Headers.Authorization.ToString() == "Bearer " + DemonstrationIdentity;

    private static IResult Error(int status, string type, string message) =>
        Results.Json(new { error = new { message, type, param = (string?)null, code = "invalid_request_error" } }, statusCode: status);

    private static IResult Refused(HttpRequest request)
    {
        var key = request.Headers.Authorization.ToString().Replace("Bearer ", "");
        return Error(401, "authentication_error", $"Authentication Fails, Your api key: ****{key[Math.Max(0, key.Length - 4)..]} is invalid");
    }

    private static async Task<IResult> ChatAsync(HttpRequest request)
    {
        if (!Authorized(request)) return Refused(request);
        using var body = await JsonDocument.ParseAsync(request.Body);
        var messages = body.RootElement.GetProperty("messages").EnumerateArray()
            .Select(message => (Role: message.GetProperty("role").GetString(), Content: message.GetProperty("content").GetString() ?? ""))
            .ToList();
        var users = messages.Where(message => message.Role == "user").ToList();
        if (users.Count == 0) return Error(400, "invalid_request_error", "The conversation has no user message.");

        var lines = users[^1].Content.Split('\n');
        var words = users[^1].Content.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        var reply = $"**Stand-in reply** to your message {users.Count} of this conversation ({messages.Count} messages received).\n\n" +
            string.Join("\n", lines.Take(12).Select(line => "> " + line)) +
            (lines.Length > 12 ? $"\n> … {lines.Length - 12} more lines" : "") +
            $"\n\nYour message has {words} words in {lines.Length} lines.";
        return Results.Json(new
        {
            id = Guid.NewGuid().ToString("N"),
            @object = "chat.completion",
            created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            model = body.RootElement.TryGetProperty("model", out var model) ? model.GetString() : "deepseek-chat",
            choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" } }
        });
    }

    private static async Task TranscribeAsync(HttpContext context)
    {
        if (!Authorized(context.Request))
        {
            await Refused(context.Request).ExecuteAsync(context);
            return;
        }
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = 400;
            return;
        }

        var rate = int.TryParse(context.Request.Query["sample_rate"], out var sampleRate) ? sampleRate : 16000;
        var stretches = new SoundStretches(rate, context.Request.Query["language"].ToString() is { Length: > 0 } language ? language : "auto");
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var buffer = new byte[64 * 1024];
        try
        {
            while (true)
            {
                var received = await socket.ReceiveAsync(buffer.AsMemory(), context.RequestAborted);
                if (received.MessageType == WebSocketMessageType.Close) break;
                if (received.MessageType != WebSocketMessageType.Binary) continue;
                foreach (var line in stretches.Feed(buffer.AsSpan(0, received.Count)))
                    await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(line), WebSocketMessageType.Text, true, context.RequestAborted);
            }

            foreach (var line in stretches.Flush())
                await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(line), WebSocketMessageType.Text, true, context.RequestAborted);
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", context.RequestAborted);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
    }
}

/// <summary>Finds stretches of sound in 16-bit mono PCM by the loudness of 20 ms frames.</summary>
public sealed class SoundStretches(int sampleRate, string language)
{
    private const double Threshold = 0.02;
    private readonly List<short> _frame = [];
    private byte? _oddByte;
    private long _position, _start, _lastSound, _partialAt;
    private bool _inStretch;
    private double _peak;

    public sealed record Line(string type, string text, double start, double duration);

    public IEnumerable<Line> Feed(ReadOnlySpan<byte> pcm)
    {
        var lines = new List<Line>();
        var index = 0;
        if (_oddByte is { } low && pcm.Length > 0)
        {
            AddSample((short)(low | pcm[0] << 8), lines);
            index = 1;
            _oddByte = null;
        }
        for (; index + 1 < pcm.Length; index += 2) AddSample((short)(pcm[index] | pcm[index + 1] << 8), lines);
        if (index < pcm.Length) _oddByte = pcm[index];
        return lines;
    }

    public IEnumerable<Line> Flush() => _inStretch ? [Final()] : [];

    private void AddSample(short sample, List<Line> lines)
    {
        _frame.Add(sample);
        if (_frame.Count < sampleRate / 50) return;
        var rms = Math.Sqrt(_frame.Average(x => (double)x * x)) / 32768.0;
        var peak = _frame.Max(x => Math.Abs((double)x)) / 32768.0;
        var frameStart = _position;
        _position += _frame.Count;
        _frame.Clear();

        if (rms >= Threshold)
        {
            if (!_inStretch)
            {
                _inStretch = true;
                _start = _partialAt = frameStart;
                _peak = 0;
            }
            _lastSound = _position;
            _peak = Math.Max(_peak, peak);
        }

        if (!_inStretch) return;
        if (_position - _lastSound >= sampleRate * 2 / 5)
            lines.Add(Final());
        else if (_position - _partialAt >= sampleRate / 2)
        {
            _partialAt = _position;
            lines.Add(new("partial", $"Sound for {Seconds(_position - _start):0.0} s…", Seconds(_start), Seconds(_position - _start)));
        }
    }

    private Line Final()
    {
        _inStretch = false;
        var length = Seconds(_lastSound - _start);
        return new("final",
            $"[{language}] Sound at {TimeSpan.FromSeconds(Seconds(_start)):mm\\:ss\\.f}, {length:0.0} s long, peak {20 * Math.Log10(Math.Max(_peak, 1e-6)):0} dBFS",
            Seconds(_start), length);
    }

    private double Seconds(long samples) => (double)samples / sampleRate;
}
