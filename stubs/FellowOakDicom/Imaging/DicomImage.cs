// Part of the replacement of fo-dicom (stand-in, see README): renders one frame to 32-bit BGRA:
// modality rescale, linear VOI window and MONOCHROME1 inversion for grey images (PS3.3 C.11.1, C.11.2);
// RGB, YBR_FULL and PALETTE COLOR for colour (PS3.3 C.7.6.3.1.2, C.7.6.3.1.5). System.Drawing is
// needed only for AsClonedBitmap (Windows).
using System.Buffers.Binary;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using FellowOakDicom.Imaging.Codec;

namespace FellowOakDicom.Imaging
{
    /// <summary>A rendered frame: BGRA bytes, four per pixel, rows top to bottom.</summary>
    public interface IImage
    {
        int Width { get; }
        int Height { get; }
        byte[] Pixels { get; }
    }

    public static class DicomImageExtensions
    {
        /// <summary>A new 32-bit ARGB bitmap the caller owns.</summary>
        public static Bitmap AsClonedBitmap(this IImage image)
        {
            var bitmap = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < image.Height; y++)
                Marshal.Copy(image.Pixels, y * image.Width * 4, data.Scan0 + y * data.Stride, image.Width * 4);
            bitmap.UnlockBits(data);
            return bitmap;
        }
    }

    public class DicomImage
    {
        private readonly DicomDataset dataset;

        /// <summary>
        /// The frame argument is ignored in this stub, whereas fo-dicom uses it to pick the frame
        /// the image starts on. Here only RenderImage chooses the frame.
        /// </summary>
        public DicomImage(DicomDataset dataset, int frame = 0)
        {
            if (dataset.InternalTransferSyntax?.IsEncapsulated == true)
                dataset = new DicomTranscoder(dataset.InternalTransferSyntax, DicomTransferSyntax.ExplicitVRLittleEndian).Transcode(dataset);
            this.dataset = dataset;
            NumberOfFrames = DicomPixelData.Create(dataset).NumberOfFrames;
            var centers = dataset.TryGetValues(DicomTag.WindowCenter, out double[] c) ? c : null;
            var widths = dataset.TryGetValues(DicomTag.WindowWidth, out double[] w) ? w : null;
            if (centers?.Length > 0 && widths?.Length > 0)
            {
                WindowCenter = centers[0];
                WindowWidth = widths[0];
            }
        }

        public int NumberOfFrames { get; }
        public double WindowWidth { get; set; }
        public double WindowCenter { get; set; }
        public bool UseVOILUT { get; set; } = true;

        public IImage RenderImage(int frame = 0)
        {
            var pixel = DicomPixelData.Create(dataset);
            var data = pixel.GetFrame(frame).Data;
            int w = pixel.Width, h = pixel.Height, n = w * h;
            var output = new byte[n * 4];
            string photometric = dataset.GetSingleValueOrDefault(DicomTag.PhotometricInterpretation, "MONOCHROME2").Trim();
            int bytes = (pixel.BitsAllocated + 7) / 8;

            if (pixel.SamplesPerPixel == 3)
            {
                bool planar = dataset.GetSingleValueOrDefault(DicomTag.PlanarConfiguration, 0) == 1;
                var rgb = new byte[n * 3];
                for (int i = 0; i < n; i++)
                    for (int c = 0; c < 3; c++)
                    {
                        int index = (planar ? c * n + i : i * 3 + c) * bytes;
                        rgb[i * 3 + c] = data[index + bytes - 1]; // most significant byte
                    }
                if (photometric.StartsWith("YBR", StringComparison.Ordinal)) PixelCodecs.YbrToRgb(rgb);
                for (int i = 0; i < n; i++) Put(output, i, rgb[i * 3], rgb[i * 3 + 1], rgb[i * 3 + 2]);
                return new RenderedImage(w, h, output);
            }

            int stored = dataset.GetSingleValueOrDefault(DicomTag.BitsStored, pixel.BitsAllocated);
            bool signed = dataset.GetSingleValueOrDefault(DicomTag.PixelRepresentation, 0) == 1;
            var values = new double[n];
            for (int i = 0; i < n; i++)
            {
                long raw = bytes switch
                {
                    1 => data[i],
                    2 => BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(i * 2)),
                    _ => BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(i * 4)),
                };
                raw &= (1L << stored) - 1;
                if (signed && (raw & (1L << (stored - 1))) != 0) raw -= 1L << stored;
                values[i] = raw;
            }

            if (photometric == "PALETTE COLOR")
            {
                var lut = new[] { Palette(DicomTag.RedPaletteColorLookupTableDescriptor, DicomTag.RedPaletteColorLookupTableData),
                    Palette(DicomTag.GreenPaletteColorLookupTableDescriptor, DicomTag.GreenPaletteColorLookupTableData),
                    Palette(DicomTag.BluePaletteColorLookupTableDescriptor, DicomTag.BluePaletteColorLookupTableData) };
                for (int i = 0; i < n; i++) Put(output, i, lut[0]((int)values[i]), lut[1]((int)values[i]), lut[2]((int)values[i]));
                return new RenderedImage(w, h, output);
            }

            double slope = dataset.GetSingleValueOrDefault(DicomTag.RescaleSlope, 1.0);
            double intercept = dataset.GetSingleValueOrDefault(DicomTag.RescaleIntercept, 0.0);
            if (slope == 0) slope = 1;
            for (int i = 0; i < n; i++) values[i] = values[i] * slope + intercept;
            double width = WindowWidth, center = WindowCenter;
            if (!UseVOILUT || width <= 1)
            {
                double min = n > 0 ? values.Min() : 0, max = n > 0 ? values.Max() : 1;
                width = Math.Max(2, max - min + 1);
                center = min + width / 2;
            }
            bool invert = photometric == "MONOCHROME1";
            for (int i = 0; i < n; i++)
            {
                double y = ((values[i] - (center - 0.5)) / (width - 1) + 0.5) * 255;
                byte g = (byte)Math.Clamp((int)Math.Round(y), 0, 255);
                if (invert) g = (byte)(255 - g);
                Put(output, i, g, g, g);
            }
            return new RenderedImage(w, h, output);
        }

        /// <summary>A palette lookup: descriptor (entries, first mapped value, bits) and its data.</summary>
        private Func<int, byte> Palette(DicomTag descriptorTag, DicomTag dataTag)
        {
            var descriptor = dataset.GetValues<int>(descriptorTag);
            int entries = descriptor[0] == 0 ? 65536 : descriptor[0], first = descriptor[1], bits = descriptor[2];
            var data = dataset.GetDicomItem<DicomElement>(dataTag).Buffer.Data;
            return value =>
            {
                int index = Math.Clamp(value - first, 0, entries - 1);
                return bits > 8 && data.Length >= entries * 2 ? data[index * 2 + 1] : data[Math.Min(index * (data.Length / entries), data.Length - 1)];
            };
        }

        private static void Put(byte[] output, int i, byte r, byte g, byte b)
        {
            output[i * 4] = b;
            output[i * 4 + 1] = g;
            output[i * 4 + 2] = r;
            output[i * 4 + 3] = 255;
        }

        private sealed class RenderedImage : IImage
        {
            public RenderedImage(int width, int height, byte[] pixels)
            {
                Width = width;
                Height = height;
                Pixels = pixels;
            }

            public int Width { get; }
            public int Height { get; }
            public byte[] Pixels { get; }
        }
    }

    /// <summary>Chosen at start-up by type; rendering always goes through <see cref="IImage"/>.</summary>
    public sealed class WinFormsImageManager
    {
    }
}

namespace FellowOakDicom.Imaging.NativeCodec
{
    /// <summary>Chosen at start-up by type; the codecs of <see cref="Codec.DicomTranscoder"/> are always on.</summary>
    public sealed class NativeTranscoderManager
    {
    }
}
