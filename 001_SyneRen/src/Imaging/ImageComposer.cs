using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Imaging;

/// <summary>
/// Fuses two images of a registration: the moving image is shifted onto the fixed one and the two
/// are blended.
/// </summary>
internal static class ImageComposer
{
    /// <summary>
    /// Returns an image the size of <paramref name="fixedImage"/> in which each pixel is
    /// (1 - weight) × fixed + weight × moving. The shift is given as a fraction of the image size
    /// (the match point of the fixed image minus that of the moving image), and both images are
    /// sampled in those fractions, so images of different sizes line up. Moving pixels shifted in
    /// from outside count as black. A missing image leaves the other one unchanged.
    /// </summary>
    public static BitmapSource Compose(BitmapSource fixedImage, BitmapSource movingImage, double weight, double shiftX, double shiftY)
    {
        if (fixedImage == null || movingImage == null)
            return fixedImage ?? movingImage;
        byte[] fixedPixels = ReadBgra(fixedImage, out int width, out int height);
        byte[] movingPixels = ReadBgra(movingImage, out int movingWidth, out int movingHeight);
        weight = System.Math.Clamp(weight, 0d, 1d);
        var result = new byte[fixedPixels.Length];
        for (int y = 0; y < height; y++)
        {
            int my = (int)System.Math.Floor(((y + 0.5) / height - shiftY) * movingHeight);
            for (int x = 0; x < width; x++)
            {
                int mx = (int)System.Math.Floor(((x + 0.5) / width - shiftX) * movingWidth);
                bool inside = mx >= 0 && mx < movingWidth && my >= 0 && my < movingHeight;
                int fixedOffset = (y * width + x) * 4;
                int movingOffset = (my * movingWidth + mx) * 4;
                for (int c = 0; c < 3; c++)
                {
                    double moving = inside ? movingPixels[movingOffset + c] : 0d;
                    result[fixedOffset + c] = (byte)System.Math.Round((1d - weight) * fixedPixels[fixedOffset + c] + weight * moving);
                }
                result[fixedOffset + 3] = 255;
            }
        }
        BitmapSource composed = BitmapSource.Create(width, height, 96d, 96d, PixelFormats.Bgra32, null, result, width * 4);
        composed.Freeze();
        return composed;
    }

    private static byte[] ReadBgra(BitmapSource image, out int width, out int height)
    {
        BitmapSource source = image.Format == PixelFormats.Bgra32 ? image : new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0d);
        width = source.PixelWidth;
        height = source.PixelHeight;
        var pixels = new byte[width * height * 4];
        source.CopyPixels(pixels, width * 4, 0);
        return pixels;
    }
}
