/*
 * Exports screenshots of WPF elements as PNG files. CaptureElement renders an element at its
 * device pixel size, CombineBitmaps joins several captures side by side into one bitmap, and
 * SaveToPng encodes the result and writes it to a file. SaveToPng calls GetSaveFolder, which takes
 * the folder from settings or falls back to a desktop folder and creates it before any file is
 * written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Localization;

namespace Features
{
    /// <summary>
    /// Bitmap helpers for screenshot export.
    /// </summary>
    internal static class ScreenshotCapture
    {
        /// <summary>
        /// Resolves the screenshot folder from settings, falling back to
        /// a folder on the desktop, and ensures it exists.
        /// </summary>
        public static string GetSaveFolder()
        {
            string folder;
            // If loading settings throws, a folder from the string table is used instead. A blank
            // result from either source falls through to the desktop path below.
            try { folder = SettingsService.Load().ScreenshotFolder; }
            catch { folder = StringTable.GetString19(); }

            if (string.IsNullOrWhiteSpace(folder))
                folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    StringTable.GetString263());

            // CreateDirectory does nothing when the folder already exists, so callers can write
            // into the returned path straight away.
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Captures the element as a bitmap at its current rendered pixel size.
        /// </summary>
        public static BitmapSource? CaptureElement(FrameworkElement element)
        {
            try
            {
                // UpdateLayout refreshes ActualWidth and ActualHeight first. An element smaller
                // than one unit in either direction gives null rather than an empty bitmap.
                element.UpdateLayout();
                if (element.ActualWidth < 1 || element.ActualHeight < 1) return null;

                // These are scale factors, where 1.0 means 96 DPI. The composition target's device
                // transform is preferred. GetDpi is used when there is no presentation source, or
                // when that lookup throws.
                double dpiX = 1.0;
                double dpiY = 1.0;
                try
                {
                    var source = PresentationSource.FromVisual(element);
                    if (source?.CompositionTarget != null)
                    {
                        var matrix = source.CompositionTarget.TransformToDevice;
                        dpiX = matrix.M11;
                        dpiY = matrix.M22;
                    }
                    else
                    {
                        var dpi = VisualTreeHelper.GetDpi(element);
                        dpiX = dpi.DpiScaleX;
                        dpiY = dpi.DpiScaleY;
                    }
                }
                catch
                {
                    try
                    {
                        var dpi = VisualTreeHelper.GetDpi(element);
                        dpiX = dpi.DpiScaleX;
                        dpiY = dpi.DpiScaleY;
                    }
                    catch { }
                }

                // Scales below 0.5 are treated as unusable and reset to 1.0.
                if (dpiX < 0.5) dpiX = 1.0;
                if (dpiY < 0.5) dpiY = 1.0;

                double width = Math.Max(1, element.ActualWidth);
                double height = Math.Max(1, element.ActualHeight);
                // For example, a 400x300 element at a scale of 1.5 gives a 600x450 pixel bitmap.
                int pixelWidth = Math.Max(1, (int)Math.Round(width * dpiX));
                int pixelHeight = Math.Max(1, (int)Math.Round(height * dpiY));

                // A non-zero offset shifts the element inside the rendered bitmap. The target is
                // enlarged by the offset, and the element's own region is then cut out of it.
                // Negative offsets are clamped to 0. For example, an offset of (10,20) at a scale
                // of 1.5 gives a 615x480 render, cropped from (15,30).
                var offset = VisualTreeHelper.GetOffset(element);
                if (Math.Abs(offset.X) >= 0.5 || Math.Abs(offset.Y) >= 0.5)
                {
                    int cropX = (int)Math.Round(Math.Max(0, offset.X) * dpiX);
                    int cropY = (int)Math.Round(Math.Max(0, offset.Y) * dpiY);
                    var cropped = new RenderTargetBitmap(
                        cropX + pixelWidth,
                        cropY + pixelHeight,
                        96 * dpiX,
                        96 * dpiY,
                        PixelFormats.Pbgra32);
                    cropped.Render(element);

                    var croppedBitmap = new CroppedBitmap(
                        cropped,
                        new Int32Rect(cropX, cropY, pixelWidth, pixelHeight));
                    // Freezing makes the bitmap read-only, so it can be passed to other threads.
                    croppedBitmap.Freeze();
                    return croppedBitmap;
                }

                var rtb = new RenderTargetBitmap(
                    pixelWidth,
                    pixelHeight,
                    96 * dpiX,
                    96 * dpiY,
                    PixelFormats.Pbgra32);
                rtb.Render(element);
                rtb.Freeze();
                return rtb;
            }
            catch
            {
                // Any failure during layout, rendering or cropping yields null, so callers must
                // handle a null result.
                return null;
            }
        }

        /// <summary>
        /// Stitches the supplied bitmaps together side-by-side.
        /// </summary>
        public static BitmapSource? CombineBitmaps(IEnumerable<BitmapSource> bitmaps)
        {
            // Null and zero-sized bitmaps are dropped. A single remaining bitmap is returned as it
            // is, without being redrawn.
            var list = bitmaps.Where(b => b != null && b.PixelWidth > 0 && b.PixelHeight > 0).ToList();
            if (list.Count == 0) return null;
            if (list.Count == 1) return list[0];

            // The canvas is as tall as the tallest bitmap and as wide as all of them together. For
            // example, 600x450 and 400x500 give 1000x500, and black fills the space below the
            // shorter image.
            int height = list.Max(b => b.PixelHeight);
            int totalWidth = list.Sum(b => b.PixelWidth);

            var drawing = new DrawingVisual();
            using (var dc = drawing.RenderOpen())
            {
                double x = 0;
                foreach (var bmp in list)
                {
                    dc.DrawRectangle(Brushes.Black, null, new Rect(x, 0, bmp.PixelWidth, height));
                    dc.DrawImage(bmp, new Rect(x, 0, bmp.PixelWidth, bmp.PixelHeight));
                    x += bmp.PixelWidth;
                }
            }

            // At 96 DPI one drawing unit equals one pixel, so the pixel-based rectangles above map
            // exactly onto the output.
            var rtb = new RenderTargetBitmap(totalWidth, height, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(drawing);
            rtb.Freeze();
            return rtb;
        }

        /// <summary>
        /// Encodes a bitmap to PNG and saves it to the screenshot folder
        /// using a timestamped filename containing <paramref name="prefix"/>.
        /// Returns the full path on success.
        /// </summary>
        public static string SaveToPng(BitmapSource bitmap, string prefix)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // The name joins string-table pieces around the prefix and the current local time,
            // formatted with a pattern from the string table.
            string fileName = $"{StringTable.GetString266()}{prefix}{StringTable.GetString267()}{DateTime.Now.ToString(StringTable.GetString268())}{StringTable.GetString202()}";
            string folder = GetSaveFolder();
            string fullPath = Path.Combine(folder, fileName);

            // File.Create overwrites an existing file with the same name. Unlike CaptureElement,
            // errors here propagate to the caller.
            using var stream = File.Create(fullPath);
            encoder.Save(stream);
            return fullPath;
        }
    }
}
