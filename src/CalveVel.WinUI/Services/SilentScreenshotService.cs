/*
 * Captures the primary screen into a 32bpp ARGB bitmap and returns it as PNG bytes, or logs and
 * returns null on any exception. The copy starts at desktop origin (0, 0) and its size comes from
 * GetSystemMetrics.
 */
using System.Runtime.InteropServices;

namespace CalveVel.WinUI.Services;

public sealed class SilentScreenshotService
{
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int i);

    public byte[]? CapturePrimaryScreenPng()
    {
        try
        {
            // 0 and 1 are the Win32 SM_CXSCREEN and SM_CYSCREEN indices for the primary screen's
            // width and height.
            const int smCxScreen = 0;
            const int smCyScreen = 1;
            var width = GetSystemMetrics(smCxScreen);
            var height = GetSystemMetrics(smCyScreen);
            // A size of 0 makes the Bitmap constructor throw, which the catch below turns into
            // null.
            using var bitmap = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                graphics.CopyFromScreen(0, 0, 0, 0, bitmap.Size);
            }

            using var memory = new MemoryStream();
            bitmap.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
            return memory.ToArray();
        }
        catch (Exception ex)
        {
            DebugLog.Write("Screenshot", ex.Message);
            return null;
        }
    }
}
