// Part of the replacement of fo-dicom (stand-in, see README): changes the transfer syntax of a
// dataset. Native syntaxes differ only in encoding (done when writing); encapsulated pixel data is
// decoded (JPEG through JpegLibrary, RLE here) or encoded (JPEG lossless SV1 here).
using FellowOakDicom.Imaging;
using FellowOakDicom.IO.Buffer;

namespace FellowOakDicom.Imaging.Codec
{
    /// <summary>Codec parameters; none are used.</summary>
    public class DicomCodecParams
    {
    }

    public class DicomTranscoder
    {
        /// <summary>
        /// Both codec parameter arguments are discarded and no property exposes them, unlike
        /// fo-dicom, whose transcoder keeps them as InputCodecParams and OutputCodecParams and
        /// hands them to the codecs.
        /// </summary>
        public DicomTranscoder(DicomTransferSyntax inputSyntax, DicomTransferSyntax outputSyntax,
            DicomCodecParams inputCodecParams = null, DicomCodecParams outputCodecParams = null)
        {
            InputSyntax = inputSyntax;
            OutputSyntax = outputSyntax;
        }

        public DicomTransferSyntax InputSyntax { get; }
        public DicomTransferSyntax OutputSyntax { get; }

        /// <summary>A new file holding a transcoded copy of the dataset; throws when no codec fits.</summary>
        public DicomFile Transcode(DicomFile file)
        {
            var dataset = Transcode(file.Dataset);
            var meta = new DicomFileMetaInformation();
            meta.AddOrUpdate(file.FileMetaInfo?.ToArray() ?? Array.Empty<DicomItem>());
            meta.TransferSyntax = OutputSyntax;
            return new DicomFile(meta, dataset);
        }

        /// <summary>A transcoded copy of <paramref name="dataset"/> (the source is left as it is).</summary>
        public DicomDataset Transcode(DicomDataset dataset)
        {
            var input = dataset.InternalTransferSyntax ?? InputSyntax;
            var result = dataset.Clone();
            result.InternalTransferSyntax = OutputSyntax;
            var pixels = dataset.GetDicomItem<DicomItem>(DicomTag.PixelData);
            if (pixels == null || input == OutputSyntax) return result;

            if (pixels is DicomFragmentSequence)
            {
                var decode = PixelCodecs.GetDecoder(input) ?? throw new NotSupportedException($"No decoder for {input.UID.Name}");
                var source = DicomPixelData.Create(dataset);
                int frameSize = source.UncompressedFrameSize;
                var native = new byte[(long)frameSize * source.NumberOfFrames];
                var photometric = dataset.GetSingleValueOrDefault(DicomTag.PhotometricInterpretation, "").Trim();
                for (int i = 0; i < source.NumberOfFrames; i++)
                {
                    var frame = decode(source.GetFrame(i).Data, source);
                    if (source.SamplesPerPixel == 3 && PixelCodecs.NeedsYbrToRgb(input, photometric)) PixelCodecs.YbrToRgb(frame);
                    Array.Copy(frame, 0, native, (long)i * frameSize, Math.Min(frame.Length, frameSize));
                }
                var vr = source.BitsAllocated > 8 ? DicomVR.OW : DicomVR.OB;
                result.AddOrUpdate(new DicomElement(DicomTag.PixelData, vr, new MemoryByteBuffer(native), null));
                if (source.SamplesPerPixel == 3)
                {
                    result.AddOrUpdate(DicomTag.PhotometricInterpretation, "RGB");
                    result.AddOrUpdate(DicomTag.PlanarConfiguration, (ushort)0);
                }
            }

            if (OutputSyntax.IsEncapsulated)
            {
                if (OutputSyntax != DicomTransferSyntax.JPEGProcess14SV1) throw new NotSupportedException($"No encoder for {OutputSyntax.UID.Name}");
                var source = DicomPixelData.Create(result);
                var offsets = new List<uint>();
                var fragments = new List<IByteBuffer>();
                uint position = 0;
                for (int i = 0; i < source.NumberOfFrames; i++)
                {
                    var encoded = JpegLosslessEncoder.Encode(source.GetFrame(i).Data, source,
                        result.GetSingleValueOrDefault(DicomTag.PlanarConfiguration, 0) == 1);
                    offsets.Add(position);
                    fragments.Add(new MemoryByteBuffer(encoded));
                    position += 8 + (uint)(encoded.Length + (encoded.Length & 1));
                }
                result.AddOrUpdate(new DicomFragmentSequence(DicomTag.PixelData, offsets, fragments));
                if (source.SamplesPerPixel == 3) result.AddOrUpdate(DicomTag.PlanarConfiguration, (ushort)0);
            }
            return result;
        }
    }

    public static class DicomCodecExtensions
    {
        /// <summary>A new file in <paramref name="syntax"/>; throws when it cannot be made.</summary>
        public static DicomFile Clone(this DicomFile file, DicomTransferSyntax syntax) =>
            new DicomTranscoder(file.Dataset.InternalTransferSyntax, syntax).Transcode(file);
    }
}
