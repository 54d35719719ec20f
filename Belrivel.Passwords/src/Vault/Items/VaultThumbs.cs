using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace Belrivel.Passwords.Vault.Items;

/// <summary>The small JPEG that a photo's tile shows, made by Windows' own decoders.</summary>
internal static class VaultThumbs
{
    /// <summary>Long side of a thumbnail: about twice the tile, for sharp tiles on high-DPI screens.</summary>
    public const int Size = 320;

    /// <summary>The thumbnail of the image in <paramref name="image"/>, or null when it cannot be decoded.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static byte[]? Make(Stream image)
    {
        try
        {
            var frame = BitmapDecoder.Create(image, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];
            double scale = Math.Min(1.0, (double)Size / Math.Max(frame.PixelWidth, frame.PixelHeight));
            BitmapSource small = scale < 1.0
                ? new TransformedBitmap(frame, new System.Windows.Media.ScaleTransform(scale, scale))
                : frame;
            // Turned as the camera's orientation tag says, like the viewer shows the photo; a format
            // that refuses the query is left as it is.
            ushort orientation = 1;
            try
            {
                if (frame.Metadata is BitmapMetadata meta && meta.GetQuery("System.Photo.Orientation") is ushort v) orientation = v;
            }
            catch (Exception e) when (e is NotSupportedException or InvalidOperationException or ArgumentException) { }
            int angle = orientation switch { 6 => 90, 3 => 180, 8 => 270, _ => 0 };
            if (angle != 0) small = new TransformedBitmap(small, new System.Windows.Media.RotateTransform(angle));
            var encoder = new JpegBitmapEncoder { QualityLevel = 80 };
            // JPEG has no alpha: the pixels go in as plain 24-bit colour.
            encoder.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(small, System.Windows.Media.PixelFormats.Bgr24, null, 0)));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            return ms.ToArray();
        }
        catch (Exception e) when (e is NotSupportedException or IOException or InvalidOperationException
                                   or ArgumentException or OverflowException or COMException)
        {
            return null;
        }
    }
}
