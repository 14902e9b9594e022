using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media.Imaging;

namespace SelmeBex.Pages;

/// <summary>
/// Product photo address to image. The parameter "preview" asks for the larger picture shown in
/// a tooltip; without it the image is decoded at thumbnail size. An empty or invalid address
/// gives no image.
/// </summary>
public sealed class ProductPhotoImageSourceConverter : IValueConverter
{
    private const int ThumbnailHeight = 64;
    private const int PreviewHeight = 320;

    public object? Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is not string url || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return null;

        return new BitmapImage(uri)
        {
            DecodePixelHeight = string.Equals(parameter as string, "preview", StringComparison.Ordinal) ? PreviewHeight : ThumbnailHeight,
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}
