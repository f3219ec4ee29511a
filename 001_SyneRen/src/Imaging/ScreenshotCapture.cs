using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dialogs;
using Resources;

namespace Imaging
{
    /// <summary>
    /// Captures screenshots by rendering any visual into a PNG and saving it to the user's
    /// configured screenshot folder.
    /// </summary>
    internal static class ScreenshotCapture
    {
        /// <summary>The user's configured screenshots folder; falls back to a folder on the
        /// desktop if the setting is empty.</summary>
        public static string GetScreenshotFolder()
        {
            string folder;
            // A settings load failure falls back to a table value, and an empty result from either
            // path still reaches the desktop default below.
            try { folder = ViewerSettings.Load().ScreenshotFolder; }
            catch { folder = StringTable.GetString15(); }

            if (string.IsNullOrWhiteSpace(folder))
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), StringTable.MyScreenshotsFolderName());

            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Renders the visual element at its current layout size, accounting for the host's
        /// DPI scale so the capture is crisp on High-DPI monitors. Returns null if the element had
        /// not been laid out yet.</summary>
        public static BitmapSource CaptureElement(FrameworkElement element)
        {
            try
            {
                // Forces a layout pass so ActualWidth and ActualHeight reflect the current size
                // rather than stale values.
                element.UpdateLayout();
                if (element.ActualWidth < 1 || element.ActualHeight < 1) return null;

                double dpiX = 1.0, dpiY = 1.0;
                try
                {
                    var src = System.Windows.PresentationSource.FromVisual(element);
                    if (src?.CompositionTarget != null)
                    {
                        // TransformToDevice holds the monitor scale on its diagonal. At 150% M11
                        // is 1.5, so a 200-unit-wide element becomes 300 pixels.
                        var m = src.CompositionTarget.TransformToDevice;
                        dpiX = m.M11; dpiY = m.M22;
                    }
                    else
                    {
                        var dpi = VisualTreeHelper.GetDpi(element);
                        dpiX = dpi.DpiScaleX; dpiY = dpi.DpiScaleY;
                    }
                }
                catch
                {
                    try
                    {
                        var dpi = VisualTreeHelper.GetDpi(element);
                        dpiX = dpi.DpiScaleX; dpiY = dpi.DpiScaleY;
                    }
                    catch { }
                }
                // A scale below 0.5 is treated as a bad reading, and the capture falls back to 96
                // DPI.
                if (dpiX < 0.5) dpiX = 1.0;
                if (dpiY < 0.5) dpiY = 1.0;

                double w = Math.Max(1, element.ActualWidth);
                double h = Math.Max(1, element.ActualHeight);
                int pixelW = Math.Max(1, (int)Math.Round(w * dpiX));
                int pixelH = Math.Max(1, (int)Math.Round(h * dpiY));

                // Setting the bitmap DPI to 96 times the scale keeps its logical size equal to the
                // element's, so nothing is stretched when it is displayed.
                var rtb = new RenderTargetBitmap(pixelW, pixelH, 96.0 * dpiX, 96.0 * dpiY, PixelFormats.Pbgra32);
                rtb.Render(element);
                rtb.Freeze();
                return rtb;
            }
            catch { return null; }
        }

        /// <summary>Stitches multiple captures side-by-side into one wide image. Returns null if no
        /// valid bitmaps were supplied.</summary>
        public static BitmapSource StitchImages(IEnumerable<BitmapSource> parts)
        {
            var list = parts.Where(p => p != null && p.PixelWidth > 0 && p.PixelHeight > 0).ToList();
            if (list.Count == 0) return null;
            // A single capture is returned as is, with no re-rendering.
            if (list.Count == 1) return list[0];

            int maxH = list.Max(p => p.PixelHeight);
            int sumW = list.Sum(p => p.PixelWidth);

            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                double x = 0;
                foreach (var p in list)
                {
                    // A shorter image is padded with black up to the tallest height, so the unused
                    // strip is not transparent.
                    dc.DrawRectangle(Brushes.Black, null, new Rect(x, 0, p.PixelWidth, maxH));
                    // The draw size is pixel counts at 96 DPI, one unit per pixel, so captures
                    // taken at other DPIs are placed without resampling gaps.
                    dc.DrawImage(p, new Rect(x, 0, p.PixelWidth, p.PixelHeight));
                    x += p.PixelWidth;
                }
            }
            var rtb = new RenderTargetBitmap(sumW, maxH, 96.0, 96.0, PixelFormats.Pbgra32);
            rtb.Render(dv);
            rtb.Freeze();
            return rtb;
        }

        /// <summary>Saves the bitmap as a timestamped PNG in the screenshot folder and returns its
        /// full path.</summary>
        public static string SaveScreenshot(BitmapSource bmp, string prefix)
        {
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            // The name uses local time to the format in the table; two saves inside the same
            // timestamp overwrite each other because File.Create truncates.
            string fileName = string.Concat(StringTable.ScreenshotNameStart(), prefix, StringTable.ScreenshotNameSeparator(), DateTime.Now.ToString(StringTable.ScreenshotTimestampFormat()), StringTable.ScreenshotNameExtension());
            string full = Path.Combine(GetScreenshotFolder(), fileName);
            using var fs = File.Create(full);
            enc.Save(fs);
            return full;
        }
    }
}
