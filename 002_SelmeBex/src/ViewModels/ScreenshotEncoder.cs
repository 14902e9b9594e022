/*
 * Decodes an image stream with the Windows imaging API into a BGRA8 premultiplied software bitmap,
 * then writes it through the PNG encoder into an in-memory stream and returns the resulting bytes.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace SelmeBex.ViewModels;

/// <summary>
/// Re-encodes any image the system can decode (clipboard bitmap, jpg, bmp...) as PNG bytes.
/// </summary>
internal static class ScreenshotEncoder
{
    public static async Task<byte[]> EncodeAsync(IRandomAccessStream source)
    {
        // The decoder reads from the current position, so the stream is rewound first.
        source.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(source);
        using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        using var target = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, target);
        encoder.SetSoftwareBitmap(bitmap);
        await encoder.FlushAsync();
        var content = new byte[target.Size];
        // Reading starts at the current position, so it goes back to the start after the encoder
        // has written.
        target.Seek(0);
        await target.ReadAsync(content.AsBuffer(), (uint)content.Length, InputStreamOptions.None);
        return content;
    }
}
