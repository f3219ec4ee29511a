/*
 * Draws a resource-supplied or parsed fallback path as a white stroke with a black outline on a
 * 32x32 bitmap. It then wraps the pixels in a hand-built .cur image that WPF's Cursor constructor
 * loads from a stream. GetCursor builds once and reuses the result, falling back to the cross
 * cursor on any exception.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace App.Dialogs
{
    // Returns the viewer's two-tone cursor, or Cursors.Cross if building it fails. Cached in static state --
    // creating a cursor requires rendering and packing ~4KB of bitmap pixels and isn't suitable to redo on
    // every mouse event.
    internal static class CursorFactory
    {
        private static System.Windows.Input.Cursor cachedCursor;

        public static System.Windows.Input.Cursor GetCursor()
        {
            if (cachedCursor != null) return cachedCursor;
            try { cachedCursor = BuildCursor(); }
            catch { cachedCursor = System.Windows.Input.Cursors.Cross; }
            return cachedCursor;
        }

        private static System.Windows.Input.Cursor BuildCursor()
        {
            Geometry resource = Application.Current?.TryFindResource(Resources.Strings.oye()) as Geometry;

            // Clone gives a modifiable copy, so setting Transform below never alters the shared
            // resource.
            Geometry shape = resource?.Clone() ?? Geometry.Parse(Resources.Strings.oyf());
            // Scales by 1.5 and shifts up-left: a point at (2, 2) lands at (1, 0.8).
            shape.Transform = new MatrixTransform(1.5, 0, 0, 1.5, -2, -2.1999999999999993);

            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen())
            {
                // The 3.6-wide black pass is drawn first and the 1.8-wide white pass over it,
                // leaving 0.9 pixels of black on each side.
                Pen outline = new Pen(Brushes.Black, 3.6) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                Pen inner = new Pen(Brushes.White, 1.8) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                context.DrawGeometry(null, outline, shape);
                context.DrawGeometry(null, inner, shape);
            }

            RenderTargetBitmap bitmap = new RenderTargetBitmap(32, 32, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);

            // 32 x 32 pixels x 4 bytes = 4096; the stride of 128 is one row of 32 pixels.
            byte[] pixels = new byte[4096];
            bitmap.CopyPixels(pixels, 128, 0);

            int maskRowBytes = 4;
            // 4136 is the 40-byte header plus 4096 pixel bytes; adding the 128-byte AND mask gives
            // 4264.
            int resourceSize = 4136 + maskRowBytes * 32;
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, true))
                {
                    // Cursor file header and directory entry
                    writer.Write((short)0);
                    writer.Write((short)2);
                    writer.Write((short)1);
                    writer.Write((byte)32);
                    writer.Write((byte)32);
                    writer.Write((byte)0);
                    writer.Write((byte)0);
                    // Hotspot at x 16, y 18; the image data starts at offset 22, after the 6-byte
                    // header and the 16-byte directory entry.
                    writer.Write((short)16);
                    writer.Write((short)18);
                    writer.Write(resourceSize);
                    writer.Write(22);

                    // BITMAPINFOHEADER
                    writer.Write(40);
                    writer.Write(32);
                    // Height is doubled because cursor bitmaps count the color rows and mask rows
                    // together.
                    writer.Write(64);
                    writer.Write((short)1);
                    writer.Write((short)32);
                    writer.Write(0);
                    writer.Write(4096 + maskRowBytes * 32);
                    writer.Write(0);
                    writer.Write(0);
                    writer.Write(0);
                    writer.Write(0);

                    // DIBs store rows bottom-up, while CopyPixels returned them top-down.
                    for (int row = 31; row >= 0; row--)
                        writer.Write(pixels, row * 32 * 4, 128);

                    // An all-zero AND mask leaves transparency to the 32-bit alpha channel.
                    writer.Write(new byte[maskRowBytes * 32]);
                }

                // Rewinds so the Cursor constructor reads from the start; leaveOpen on the writer
                // kept the stream usable.
                stream.Position = 0;
                return new System.Windows.Input.Cursor(stream);
            }
        }
    }
}
