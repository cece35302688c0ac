namespace CalveVel.WinUI.Models;

/// <summary>One chat entry: "user", "assistant", or "local" (a notice shown here and never sent).</summary>
public sealed class ChatMessage
{
    private ChatMessage(string role, string content, IReadOnlyList<byte[]> imagePngs, string? apiContent, string? callContextLabel)
    {
        Role = role;
        Content = content;
        ImagePngs = imagePngs;
        ApiContent = apiContent;
        CallContextLabel = callContextLabel;
    }

    public string Role { get; }
    public string Content { get; }
    public IReadOnlyList<byte[]> ImagePngs { get; }
    /// <summary>The text sent to the service when it differs from what is shown (OCR, call transcript).</summary>
    public string? ApiContent { get; }
    public string? CallContextLabel { get; }
    public bool IsLocal => Role == "local";
    /// <summary>Null while a user message is on its way; then whether the reply arrived.</summary>
    public bool? Delivered { get; private set; }

    public static ChatMessage Create(string role, string content, IReadOnlyList<byte[]>? imagePngs = null, string? apiContent = null, string? callContextLabel = null) =>
        new(role, content, imagePngs ?? [], apiContent, callContextLabel);

    public void SetDeliveryState(bool delivered) => Delivered = delivered;
}
