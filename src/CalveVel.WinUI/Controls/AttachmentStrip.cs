/*
 * Shows a compact preview strip for image attachments. Whenever the Images or Pending property
 * changes, the whole panel is rebuilt from the byte arrays as a count caption above a three-column
 * grid of thumbnails. Each thumbnail is decoded asynchronously after the layout is built, so the
 * tiles appear first and fill in as decoding finishes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using CalveVel.WinUI.Services;
using Windows.Storage.Streams;

namespace CalveVel.WinUI.Controls;

public sealed class AttachmentStrip : StackPanel
{
    /// <summary>
    /// Typed as object so any value can be bound. Render only uses it when it is an IEnumerable of
    /// byte arrays and treats anything else, including null, as no images.
    /// </summary>
    public static readonly DependencyProperty ImagesProperty =
        DependencyProperty.Register(nameof(Images), typeof(object), typeof(AttachmentStrip), new PropertyMetadata(null, Changed));

    /// <summary>
    /// When true, the caption reads ready to send and only the last three images are shown.
    /// Changing it re-renders just as Images does.
    /// </summary>
    public static readonly DependencyProperty PendingProperty =
        DependencyProperty.Register(nameof(Pending), typeof(bool), typeof(AttachmentStrip), new PropertyMetadata(false, Changed));

    public object? Images
    {
        get => GetValue(ImagesProperty);
        set => SetValue(ImagesProperty, value);
    }

    public bool Pending
    {
        get => (bool)GetValue(PendingProperty);
        set => SetValue(PendingProperty, value);
    }

    /// <summary>
    /// Both properties share this callback, so every change discards and rebuilds all children
    /// instead of updating them in place.
    /// </summary>
    private static void Changed(DependencyObject sender, DependencyPropertyChangedEventArgs args) => ((AttachmentStrip)sender).Render();

    public AttachmentStrip()
    {
        Spacing = 6;
        // Starts hidden because no images are set yet. Render makes it visible once at least one
        // image arrives.
        Visibility = Visibility.Collapsed;
    }

    private static SolidColorBrush Brush(byte r, byte g, byte b) => new(Windows.UI.Color.FromArgb(255, r, g, b));

    private void Render()
    {
        Children.Clear();
        var images = (Images as IEnumerable<byte[]> ?? []).ToArray();
        Visibility = images.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (images.Length == 0) return;

        Children.Add(new TextBlock
        {
            Text = $"{images.Length} {(images.Length == 1 ? "image" : "images")} · {(Pending ? "ready to send" : "attached")}",
            Foreground = Brush(155, 213, 250),
            FontSize = 11
        });

        var grid = new Grid { ColumnSpacing = 6, RowSpacing = 6 };
        for (var col = 0; col < 3; col++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Pending mode keeps only the newest three: five images give start 2 and show indices 2 to
        // 4, while three or fewer give start 0.
        var start = Pending ? Math.Max(0, images.Length - 3) : 0;
        for (var index = start; index < images.Length; index++)
        {
            var visibleIndex = index - start;
            // A new auto-height row is opened at every third visible tile, so visibleIndex 0, 3
            // and 6 each start a row.
            if (visibleIndex % 3 == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var image = new Microsoft.UI.Xaml.Controls.Image { Height = 48, Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill, HorizontalAlignment = HorizontalAlignment.Stretch };
            var panel = new StackPanel { Spacing = 4 };
            panel.Children.Add(image);
            // The label uses the original index, so the pending example of five images shows
            // image_3 to image_5 rather than restarting at 1.
            panel.Children.Add(new TextBlock
            {
                Text = $"image_{index + 1}",
                FontSize = 11,
                Foreground = Brush(214, 231, 251),
                Margin = new Thickness(6, 0, 6, 5)
            });
            var border = new Border
            {
                Child = panel,
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                BorderBrush = Brush(76, 103, 137),
                Background = Brush(35, 48, 67)
            };
            Grid.SetRow(border, visibleIndex / 3);
            Grid.SetColumn(border, visibleIndex % 3);
            grid.Children.Add(border);
            // The task is discarded: decoding runs in the background and LoadAsync handles its own
            // errors, so Render returns without waiting.
            _ = LoadAsync(image, images[index]);
        }
        Children.Add(grid);
    }

    private static async Task LoadAsync(Microsoft.UI.Xaml.Controls.Image image, byte[] png)
    {
        try
        {
            using var stream = new InMemoryRandomAccessStream();
            // The inner using closes the writer right after StoreAsync, so the bytes are committed
            // before the stream is rewound and read.
            using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
            {
                writer.WriteBytes(png);
                await writer.StoreAsync();
            }
            stream.Seek(0);
            // Decoding at 240 pixels wide bounds memory for large images while staying sharper
            // than the 48-pixel-high tile.
            var bitmap = new BitmapImage { DecodePixelWidth = 240 };
            await bitmap.SetSourceAsync(stream);
            image.Source = bitmap;
        }
        catch (Exception ex)
        {
            // Any decode failure leaves that tile's image empty, and only the exception type name
            // is logged.
            DebugLog.Write("Attachment", $"Preview unavailable: {ex.GetType().Name}");
        }
    }
}
