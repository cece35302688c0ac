using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace CalveVel.WinUI.Services;

public sealed record DeepSeekResult(string? Content, string? Error, string? Notice, string? FinishReason);

/// <summary>Chat completions, in the form DeepSeek serves them, from the chat service.</summary>
public sealed class DeepSeekClient : IDisposable
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(90) };

    /// <summary>The chat and transcription service; CALVEVEL_SERVICE_URL points the app elsewhere (the local stand-in).</summary>
    public static Uri ServiceUrl =>
        new((Environment.GetEnvironmentVariable("CALVEVEL_SERVICE_URL") is { Length: > 0 } url ? url : "https://api.example/").TrimEnd('/') + "/");

    /// <summary>A time-out surfaces as TaskCanceledException.</summary>
    public async Task<DeepSeekResult> CompleteAsync(IReadOnlyList<object> messages)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(ServiceUrl, "chat/completions"))
        {
            Content = JsonContent.Create(new { model = "deepseek-chat", messages, stream = false })
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", SettingsStore.Instance.Current.EffectiveApiKey);
        using var response = await _http.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            return new(null, ErrorText(response.StatusCode, body), null, null);

        using var json = JsonDocument.Parse(body);
        var choice = json.RootElement.GetProperty("choices")[0];
        var content = choice.GetProperty("message").GetProperty("content").GetString() ?? "";
        var finish = choice.TryGetProperty("finish_reason", out var reason) && reason.ValueKind == JsonValueKind.String ? reason.GetString() : null;
        var notice = finish switch
        {
            "length" => "The reply was cut short: it reached the length limit.",
            "content_filter" => "Part of the reply was withheld by the service's content filter.",
            _ => null
        };
        return new(content, null, notice, finish);
    }

    private static string ErrorText(HttpStatusCode status, string body)
    {
        if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            return "Your access key was refused. Use /help key YOUR_KEY from your payment email, or /help key reset.";
        string? message = null;
        try
        {
            using var json = JsonDocument.Parse(body);
            if (json.RootElement.TryGetProperty("error", out var error) && error.TryGetProperty("message", out var text))
                message = text.GetString();
        }
        catch (JsonException) { }
        return $"DeepSeek error {(int)status}: {message ?? status.ToString()}";
    }

    public void Dispose() => _http.Dispose();
}
