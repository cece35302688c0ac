/*
 * Decodes PNG bytes into a Bgra8 premultiplied SoftwareBitmap and runs a WinRT OcrEngine built for
 * the user profile languages. It returns the trimmed text, or logs and returns null when no engine
 * exists, no text is found or any step throws.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace CalveVel.WinUI.Services;

/// OCR using Windows.Media.Ocr.OcrEngine (local WinRT, no network).
public static class ScreenshotOcrService
{
    public static async Task<string?> TryExtractTextAsync(byte[] pngBytes)
    {
        try
        {
            var engine = OcrEngine.TryCreateFromUserProfileLanguages();
            if (engine is null)
            {
                DebugLog.Write("OCR", "engine unavailable");
                return null;
            }

            // A null array makes the MemoryStream constructor throw ArgumentNullException, which
            // the catch below turns into a null result.
            using var ms = new MemoryStream(pngBytes);
            using var stream = ms.AsRandomAccessStream();
            var decoder = await BitmapDecoder.CreateAsync(stream);
            using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            var result = await engine.RecognizeAsync(bitmap);
            // Text made only of whitespace trims to empty and is treated as no text.
            var text = result?.Text?.Trim();
            if (string.IsNullOrEmpty(text))
            {
                DebugLog.Write("OCR", "no text recognized");
                return null;
            }

            DebugLog.Write("OCR", $"recognized len={text.Length}");
            return text;
        }
        catch (Exception ex)
        {
            DebugLog.Write("OCR", $"failed {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }
}
