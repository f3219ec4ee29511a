using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using FellowOakDicom;

namespace Imaging
{
    /// <summary>
    /// The codec gate and the in-memory read used when DICOM headers are scanned.
    /// </summary>
    internal static class DicomStreamReader
    {
        /// <summary>Files up to this size are read into memory in one pass; larger ones are parsed from the stream.</summary>
        private const long MaxInMemoryBytes = 64L * 1024 * 1024;

        /// <summary>Encapsulated syntaxes that the codecs in the build decode (JPEG baseline, extended and lossless, RLE).</summary>
        private static readonly DicomTransferSyntax[] DecodableEncapsulated =
        {
            DicomTransferSyntax.JPEGProcess1, DicomTransferSyntax.JPEGProcess2_4, DicomTransferSyntax.JPEGProcess14,
            DicomTransferSyntax.JPEGProcess14SV1, DicomTransferSyntax.RLELossless
        };

        /// <summary>
        /// True for pixel data no codec here can decode (JPEG-LS, JPEG 2000 and any other
        /// encapsulated syntax). Native syntaxes and a missing syntax are supported.
        /// </summary>
        public static bool IsUnsupportedTransferSyntax(DicomTransferSyntax? syntax)
        {
            return syntax != null && syntax.IsEncapsulated && Array.IndexOf(DecodableEncapsulated, syntax) < 0;
        }

        /// <summary>Writes each known encapsulated transfer syntax and whether it is decoded to the trace log.</summary>
        public static void WriteCodecStatus()
        {
            foreach (var syntax in new[] { DicomTransferSyntax.JPEGProcess1, DicomTransferSyntax.JPEGProcess2_4, DicomTransferSyntax.JPEGProcess14,
                         DicomTransferSyntax.JPEGProcess14SV1, DicomTransferSyntax.RLELossless, DicomTransferSyntax.JPEGLSLossless,
                         DicomTransferSyntax.JPEGLSNearLossless, DicomTransferSyntax.JPEG2000Lossless, DicomTransferSyntax.JPEG2000Lossy })
                Trace.WriteLine($"{syntax.UID.UID} {syntax.UID.Name}: {!IsUnsupportedTransferSyntax(syntax)}");
        }

        /// <summary>
        /// Reads the rest of a seekable stream into memory; null when the stream cannot be
        /// measured or is larger than <see cref="MaxInMemoryBytes"/>, so the caller parses the
        /// stream itself.
        /// </summary>
        public static async Task<byte[]?> TryReadToMemoryAsync(Stream stream, CancellationToken cancellationToken)
        {
            if (!stream.CanSeek) return null;
            long remaining = stream.Length - stream.Position;
            if (remaining < 0 || remaining > MaxInMemoryBytes) return null;
            var buffer = new byte[remaining];
            int read = 0;
            while (read < buffer.Length)
            {
                int n = await stream.ReadAsync(buffer.AsMemory(read), cancellationToken);
                if (n <= 0) break;
                read += n;
            }
            return read == buffer.Length ? buffer : buffer.AsSpan(0, read).ToArray();
        }
    }
}
