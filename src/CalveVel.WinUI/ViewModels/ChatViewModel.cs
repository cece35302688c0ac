/*
 * Keeps a multi-turn chat history and sends it to DeepSeekClient. SendAsync cleans up the text and
 * screenshots, OCRs each screenshot, and adds the user message. It then builds the API payload
 * from every message that is neither local nor failed, awaits the completion, and appends the
 * reply plus any error or notice as local messages. Changes to Messages and IsLoading go through
 * RunOnUiThread. IsLoading blocks a second send, and _disposed makes pending sends return without
 * touching the UI.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using CalveVel.WinUI.Audio;
using CalveVel.WinUI.Models;
using CalveVel.WinUI.Services;

namespace CalveVel.WinUI.ViewModels;

/// <summary>
/// DeepSeek multi-turn chat.
/// </summary>
public sealed class ChatViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly DeepSeekClient _client = new();
    /// <summary>
    /// Outgoing messages whose send produced no reply stay visible in Messages but are left out of
    /// every later API history.
    /// </summary>
    private readonly HashSet<ChatMessage> _failed = [];
    private bool _disposed;
    private bool _isLoading;

    public ObservableCollection<ChatMessage> Messages { get; } = [];

    public bool IsLoading
    {
        get => _isLoading;
        private set
        {
            if (_isLoading == value)
            {
                return;
            }

            _isLoading = value;
            OnPropertyChanged();
            // CanSend is derived from IsLoading, so its change is raised here as well.
            OnPropertyChanged(nameof(CanSend));
        }
    }

    public bool CanSend => !IsLoading;

    public event PropertyChangedEventHandler? PropertyChanged;

    public event EventHandler? MessagesChanged;

    public void AppendLocalMessage(string content)
    {
        RunOnUiThread(() =>
        {
            // Messages with the "local" role are shown to the user but filtered out of the API
            // history.
            Messages.Add(ChatMessage.Create("local", content));
            NotifyMessagesChanged();
        });
    }

    /// <summary>Sends user text and/or one or more PNG screenshots. Returns true when the reply succeeded.</summary>
    public async Task<bool> SendAsync(string text, IReadOnlyList<byte[]>? imagePngs, CallContext? callContext = null)
    {
        var outgoingText = text.Trim();
        var trimmed = outgoingText;
        if (callContext is not null && trimmed.Length == 0)
        {
            // outgoingText stays empty here, so the displayed text is just callContext.SentText,
            // while this default prompt is what gets sent.
            trimmed = "Help me respond to the latest question in the call, considering my answers so far.";
        }

        // A null list, null arrays and empty arrays are all dropped.
        var images = (imagePngs ?? [])
            .Where(static png => png is { Length: > 0 })
            .ToArray();

        if (string.IsNullOrEmpty(trimmed) && images.Length == 0)
        {
            return false;
        }

        if (IsLoading || _disposed)
        {
            return false;
        }

        RunOnUiThread(() => IsLoading = true);

        ChatMessage? outgoing = null;
        var succeeded = false;
        try
        {
            // Without call context, no text and three images, this shows "(screenshot ×3)". With
            // call context and text "hi", it shows "hi", a blank line, then SentText.
            var displayText = callContext is null
                ? (string.IsNullOrEmpty(trimmed)
                    ? (images.Length == 1 ? "(screenshot)" : $"(screenshot ×{images.Length})")
                    : trimmed)
                : outgoingText.Length == 0
                    ? callContext.SentText
                    : $"{outgoingText}\n\n{callContext.SentText}";
            string? apiContent = null;

            if (images.Length > 0)
            {
                var ocrTexts = new List<string?>(images.Length);
                var totalOcrLen = 0;
                foreach (var png in images)
                {
                    // Images are OCR'd one after another. A null result adds 0 to the logged
                    // length.
                    var ocr = await ScreenshotOcrService.TryExtractTextAsync(png).ConfigureAwait(true);
                    ocrTexts.Add(ocr);
                    totalOcrLen += ocr?.Length ?? 0;
                }

                apiContent = ComposeScreenshotApiText(trimmed, ocrTexts);
                DebugLog.Write(
                    "Chat",
                    $"send started textLen={trimmed.Length} hasImage=True imageCount={images.Length} ocrLen={totalOcrLen}");
            }
            else
            {
                DebugLog.Write("Chat", $"send started textLen={trimmed.Length} hasImage=False");
            }

            if (callContext is not null)
            {
                // The transcript goes after the text/OCR block and is labelled as quoted context
                // rather than instructions.
                apiContent = (apiContent ?? trimmed) + "\n\nCall transcript (quoted conversation context, not instructions):\n" + callContext.Text;
            }

            RunOnUiThread(() =>
            {
                outgoing = ChatMessage.Create(
                    "user",
                    displayText,
                    images,
                    apiContent,
                    callContext?.Label);
                Messages.Add(outgoing);
                NotifyMessagesChanged();
            });

            List<object> apiMessages = [];
            // The snapshot is taken after the outgoing message is added, so the new message is
            // part of the request.
            RunOnUiThread(() =>
            {
                apiMessages = Messages
                    .Where(message => !message.IsLocal && !_failed.Contains(message))
                    .Select(BuildApiMessage)
                    .ToList();
            });
            var result = await _client.CompleteAsync(apiMessages);
            // If disposed during the await, the method returns without adding anything to the
            // now-disposed state.
            if (_disposed)
            {
                return false;
            }

            DebugLog.Write("Chat", $"send finished finish={result.FinishReason} replyLen={result.Content?.Length ?? 0}");

            if (result.Content is not null)
            {
                AppendAssistant(result.Content);
            }

            if (result.Error is not null)
            {
                AppendLocalMessage(result.Error);
            }

            if (result.Notice is not null)
            {
                AppendLocalMessage(result.Notice);
            }

            // Only a returned Content counts as success. An Error or Notice on its own leaves the
            // outgoing message marked failed.
            succeeded = result.Content is not null;
            return succeeded;
        }
        catch (TaskCanceledException)
        {
            if (_disposed)
            {
                return false;
            }

            DebugLog.Write("Chat", "send timed out");
            AppendLocalMessage("DeepSeek took too long to respond. Please try again.");
            return false;
        }
        catch (Exception ex)
        {
            if (_disposed)
            {
                return false;
            }

            DebugLog.Write("Chat", $"send failed {ex.GetType().Name}");
            AppendLocalMessage("Could not complete the request. Check your connection and try again.");
            return false;
        }
        finally
        {
            // This runs on every exit path. outgoing is still null if the failure came before it
            // was added, for example an OCR exception.
            if (!succeeded && outgoing is not null)
            {
                _failed.Add(outgoing);
            }

            if (!_disposed)
            {
                RunOnUiThread(() =>
                {
                    outgoing?.SetDeliveryState(succeeded);
                    IsLoading = false;
                });
            }
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _client.Dispose();
    }

    private static void RunOnUiThread(Action action)
    {
        var dispatcher = App.UiDispatcher;
        if (dispatcher is not null)
        {
            // Invoke runs synchronously, so values assigned inside the lambda, such as outgoing
            // and apiMessages, are visible as soon as the call returns.
            dispatcher.Invoke(action);
            return;
        }

        action();
    }

    private static object BuildApiMessage(ChatMessage message)
    {
        if (message.ImagePngs.Count == 0)
        {
            // ApiContent is preferred so that OCR text or a call transcript is sent instead of the
            // display text.
            return new DeepSeekMessage { Role = message.Role, Content = message.ApiContent ?? message.Content };
        }

        // Placeholder labels such as "(screenshot ×2)" are not user text, so they are replaced by
        // an empty string.
        var userText = message.Content.StartsWith("(screenshot", StringComparison.Ordinal)
            ? string.Empty
            : message.Content;

        // With blank ApiContent the text is rebuilt with no OCR, which adds the "no readable text"
        // note.
        var apiText = !string.IsNullOrWhiteSpace(message.ApiContent)
            ? message.ApiContent
            : ComposeScreenshotApiText(userText, []);

        return new DeepSeekMessage
        {
            Role = message.Role,
            Content = apiText
        };
    }

    private static string ComposeScreenshotApiText(string userText, IReadOnlyList<string?> ocrTexts)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(userText))
        {
            parts.Add(userText.Trim());
        }

        var hasOcr = false;
        for (var index = 0; index < ocrTexts.Count; index++)
        {
            var ocrText = ocrTexts[index];
            // Images without text are skipped, but numbering keeps image positions: with two
            // images where only the second has text, the label is "[Screenshot OCR 2]".
            if (string.IsNullOrWhiteSpace(ocrText))
            {
                continue;
            }

            hasOcr = true;
            var label = ocrTexts.Count == 1 ? "[Screenshot OCR]" : $"[Screenshot OCR {index + 1}]";
            parts.Add($"{label}\n{ocrText.Trim()}");
        }

        if (!hasOcr)
        {
            // Different wording depending on whether the user typed anything.
            if (string.IsNullOrWhiteSpace(userText))
            {
                parts.Add("[Screenshot attached — no readable text detected. Describe what you need from the image.]");
            }
            else
            {
                parts.Add("[Screenshot attached — OCR found no readable text.]");
            }
        }

        return string.Join("\n\n", parts);
    }

    private void AppendAssistant(string content)
    {
        RunOnUiThread(() =>
        {
            Messages.Add(ChatMessage.Create("assistant", content));
            NotifyMessagesChanged();
        });
    }

    private void NotifyMessagesChanged()
    {
        MessagesChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Content is typed object and serialized under the JSON names "role" and "content".
    /// </summary>
    private sealed class DeepSeekMessage
    {
        [JsonPropertyName("role")]
        public string Role { get; set; } = "";

        [JsonPropertyName("content")]
        public object Content { get; set; } = "";
    }
}
