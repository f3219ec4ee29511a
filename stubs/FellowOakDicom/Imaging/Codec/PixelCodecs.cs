// Part of the replacement of fo-dicom (stand-in, see README): frame decoders (JPEG processes 1, 2/4
// and 14 through the JpegLibrary package; RLE Lossless per PS3.5 Annex G) and the JPEG lossless
// SV1 encoder (ITU-T T.81 Annex H, first-order prediction, one fixed Huffman table).
using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
using JpegLibrary;

namespace FellowOakDicom.Imaging.Codec
{
    internal static class PixelCodecs
    {
        /// <summary>The frame decoder for a syntax, or null when there is none here.</summary>
        public static Func<byte[], DicomPixelData, byte[]> GetDecoder(DicomTransferSyntax syntax)
        {
            if (syntax == DicomTransferSyntax.RLELossless) return DecodeRle;
            if (syntax == DicomTransferSyntax.JPEGProcess1 || syntax == DicomTransferSyntax.JPEGProcess2_4
                || syntax == DicomTransferSyntax.JPEGProcess14 || syntax == DicomTransferSyntax.JPEGProcess14SV1) return DecodeJpeg;
            return null;
        }

        /// <summary>Lossy JPEG colour is YCbCr unless the dataset says RGB; other data only when it says YBR_FULL.</summary>
        public static bool NeedsYbrToRgb(DicomTransferSyntax syntax, string photometric) =>
            syntax == DicomTransferSyntax.JPEGProcess1 || syntax == DicomTransferSyntax.JPEGProcess2_4
                ? photometric != "RGB"
                : photometric.StartsWith("YBR_FULL", StringComparison.Ordinal);

        /// <summary>Full-range YCbCr to RGB on interleaved 8-bit samples (PS3.3 C.7.6.3.1.2).</summary>
        public static void YbrToRgb(byte[] p)
        {
            for (int i = 0; i + 2 < p.Length; i += 3)
            {
                double y = p[i], cb = p[i + 1] - 128.0, cr = p[i + 2] - 128.0;
                p[i] = Clamp(y + 1.402 * cr);
                p[i + 1] = Clamp(y - 0.344136 * cb - 0.714136 * cr);
                p[i + 2] = Clamp(y + 1.772 * cb);
            }
        }

        private static byte Clamp(double v) => (byte)Math.Clamp((int)Math.Round(v), 0, 255);

        private static byte[] DecodeJpeg(byte[] data, DicomPixelData pixel)
        {
            var decoder = new JpegDecoder();
            decoder.SetInput(data);
            decoder.Identify();
            var writer = new BlockWriter(decoder.Width, decoder.Height, decoder.NumberOfComponents, pixel.BitsAllocated > 8 ? 2 : 1);
            decoder.SetOutputWriter(writer);
            decoder.Decode();
            return writer.Output;
        }

        /// <summary>Places the decoder's 8x8 blocks (image coordinates, every component at full size)
        /// into interleaved little-endian samples.</summary>
        private sealed class BlockWriter : JpegBlockOutputWriter
        {
            private readonly int width, height, components, bytes;

            public BlockWriter(int width, int height, int components, int bytes)
            {
                this.width = width;
                this.height = height;
                this.components = components;
                this.bytes = bytes;
                Output = new byte[width * height * components * bytes];
            }

            public byte[] Output { get; }

            public override void WriteBlock(ref short blockRef, int componentIndex, int x, int y)
            {
                for (int by = 0; by < 8 && y + by < height; by++)
                {
                    for (int bx = 0; bx < 8 && x + bx < width; bx++)
                    {
                        short v = Unsafe.Add(ref blockRef, by * 8 + bx);
                        int index = (((y + by) * width + x + bx) * components + componentIndex) * bytes;
                        if (bytes == 1) Output[index] = (byte)Math.Clamp((int)v, 0, 255);
                        else BinaryPrimitives.WriteUInt16LittleEndian(Output.AsSpan(index), (ushort)v);
                    }
                }
            }
        }

        /// <summary>RLE Lossless: a 64-byte header of segment offsets, one PackBits segment per byte
        /// plane, most significant byte first (PS3.5 G.3, G.5); output interleaved little endian.</summary>
        private static byte[] DecodeRle(byte[] data, DicomPixelData pixel)
        {
            int pixels = pixel.Width * pixel.Height;
            int bytesPerSample = (pixel.BitsAllocated + 7) / 8;
            int segments = (int)BinaryPrimitives.ReadUInt32LittleEndian(data);
            var output = new byte[pixels * pixel.SamplesPerPixel * bytesPerSample];
            for (int s = 0; s < segments; s++)
            {
                int start = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4 + 4 * s));
                int end = s + 1 < segments ? (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8 + 4 * s)) : data.Length;
                int sample = s / bytesPerSample, byteInSample = bytesPerSample - 1 - s % bytesPerSample;
                int stride = pixel.SamplesPerPixel * bytesPerSample, offset = sample * bytesPerSample + byteInSample;
                int n = 0;
                for (int i = start; i < end && n < pixels;)
                {
                    int header = (sbyte)data[i++];
                    if (header >= 0)
                    {
                        for (int k = 0; k <= header && i < end && n < pixels; k++) output[offset + stride * n++] = data[i++];
                    }
                    else if (header != -128)
                    {
                        byte value = data[i++];
                        for (int k = 0; k < 1 - header && n < pixels; k++) output[offset + stride * n++] = value;
                    }
                }
            }
            return output;
        }
    }

    /// <summary>JPEG lossless, selection value 1, point transform 0, precision = bits allocated (8 or 16),
    /// all components in one interleaved scan.</summary>
    internal static class JpegLosslessEncoder
    {
        // Code lengths per difference category 0..16 (a valid prefix code, never all ones).
        private static readonly byte[] Lengths = { 2, 3, 3, 3, 3, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14 };

        public static byte[] Encode(byte[] frame, DicomPixelData pixel, bool planar)
        {
            int w = pixel.Width, h = pixel.Height, nc = pixel.SamplesPerPixel;
            int precision = pixel.BitsAllocated > 8 ? 16 : 8;
            if (pixel.BitsAllocated != 8 && pixel.BitsAllocated != 16) throw new NotSupportedException("JPEG lossless needs 8 or 16 bits allocated");
            BuildCodes(out var codes, out var bits, out var values);

            var o = new MemoryStream();
            void Marker(int m, params byte[] body)
            {
                o.WriteByte(0xFF);
                o.WriteByte((byte)m);
                if (body.Length == 0) return;
                o.WriteByte((byte)((body.Length + 2) >> 8));
                o.WriteByte((byte)(body.Length + 2));
                o.Write(body);
            }
            Marker(0xD8);
            var sof = new List<byte> { (byte)precision, (byte)(h >> 8), (byte)h, (byte)(w >> 8), (byte)w, (byte)nc };
            for (int c = 0; c < nc; c++) sof.AddRange(new byte[] { (byte)(c + 1), 0x11, 0 });
            Marker(0xC3, sof.ToArray());
            Marker(0xC4, new byte[] { 0x00 }.Concat(bits).Concat(values).ToArray());
            var sos = new List<byte> { (byte)nc };
            for (int c = 0; c < nc; c++) sos.AddRange(new byte[] { (byte)(c + 1), 0x00 });
            sos.AddRange(new byte[] { 1, 0, 0 });
            Marker(0xDA, sos.ToArray());

            int bytes = precision / 8;
            int Sample(int c, int x, int y)
            {
                int index = planar ? (c * h + y) * w + x : (y * w + x) * nc + c;
                return bytes == 1 ? frame[index] : frame[index * 2] | (frame[index * 2 + 1] << 8);
            }
            var bw = new BitWriter(o);
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    for (int c = 0; c < nc; c++)
                    {
                        int prediction = x > 0 ? Sample(c, x - 1, y) : y > 0 ? Sample(c, x, y - 1) : 1 << (precision - 1);
                        int diff = (Sample(c, x, y) - prediction) & 0xFFFF;
                        if (diff >= 0x8000 && !(precision == 16 && diff == 0x8000)) diff -= 0x10000;
                        int category = diff == 0x8000 ? 16 : diff == 0 ? 0 : 32 - BitOperations.LeadingZeroCount((uint)Math.Abs(diff));
                        bw.Write(codes[category], Lengths[category]);
                        if (category is > 0 and < 16) bw.Write(diff > 0 ? diff : diff - 1, category);
                    }
                }
            }
            bw.Flush();
            Marker(0xD9);
            return o.ToArray();
        }

        /// <summary>Canonical Huffman codes from <see cref="Lengths"/> (T.81 Annex C) and the DHT lists.</summary>
        private static void BuildCodes(out int[] codes, out byte[] bits, out byte[] values)
        {
            bits = new byte[16];
            var order = Enumerable.Range(0, Lengths.Length).OrderBy(i => Lengths[i]).ThenBy(i => i).ToArray();
            values = order.Select(i => (byte)i).ToArray();
            codes = new int[Lengths.Length];
            int code = 0, length = Lengths[order[0]];
            foreach (int category in order)
            {
                code <<= Lengths[category] - length;
                length = Lengths[category];
                codes[category] = code++;
                bits[length - 1]++;
            }
        }

        private sealed class BitWriter
        {
            private readonly Stream output;
            private int buffer, count;

            public BitWriter(Stream output)
            {
                this.output = output;
            }

            public void Write(int value, int length)
            {
                for (int i = length - 1; i >= 0; i--)
                {
                    buffer = (buffer << 1) | ((value >> i) & 1);
                    if (++count == 8) Emit();
                }
            }

            public void Flush()
            {
                while (count != 0) Write(1, 1);
            }

            private void Emit()
            {
                output.WriteByte((byte)buffer);
                if (buffer == 0xFF) output.WriteByte(0);
                buffer = count = 0;
            }
        }
    }
}
