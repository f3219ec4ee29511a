// Part of the replacement of fo-dicom (stand-in, see README): access to the frames of Pixel Data,
// native (PS3.5 8.1) or encapsulated (PS3.5 A.4: frames split by the offset table or by fragment).
using FellowOakDicom.IO.Buffer;

namespace FellowOakDicom.Imaging
{
    public abstract class DicomPixelData
    {
        private protected DicomPixelData(DicomDataset dataset)
        {
            Dataset = dataset;
            Width = dataset.GetSingleValueOrDefault(DicomTag.Columns, 0);
            Height = dataset.GetSingleValueOrDefault(DicomTag.Rows, 0);
            BitsAllocated = dataset.GetSingleValueOrDefault(DicomTag.BitsAllocated, 8);
            SamplesPerPixel = dataset.GetSingleValueOrDefault(DicomTag.SamplesPerPixel, 1);
        }

        public DicomDataset Dataset { get; }
        public int Width { get; }
        public int Height { get; }
        public int BitsAllocated { get; }
        public int SamplesPerPixel { get; }

        /// <summary>Bytes of one uncompressed frame.</summary>
        public int UncompressedFrameSize => BitsAllocated == 1
            ? (Width * Height * SamplesPerPixel + 7) / 8
            : Width * Height * SamplesPerPixel * ((BitsAllocated + 7) / 8);

        public abstract int NumberOfFrames { get; }

        /// <summary>Frame <paramref name="frame"/>: its bytes as stored, or its compressed bitstream.</summary>
        public abstract IByteBuffer GetFrame(int frame);

        /// <param name="newPixelData">Kept for the callers' signature; the pixel data is always the dataset's.</param>
        public static DicomPixelData Create(DicomDataset dataset, bool newPixelData = false)
        {
            // newPixelData is ignored here. In fo-dicom, true creates new, empty Pixel Data to add
            // frames to. This stub always reads the existing element and throws if the dataset has
            // none.
            var item = dataset.GetDicomItem<DicomItem>(DicomTag.PixelData) ?? throw new DicomDataException("Dataset has no Pixel Data");
            return item is DicomFragmentSequence fragments ? new Encapsulated(dataset, fragments) : new Native(dataset, ((DicomElement)item).Buffer);
        }

        private sealed class Native : DicomPixelData
        {
            private readonly IByteBuffer buffer;

            public Native(DicomDataset dataset, IByteBuffer buffer) : base(dataset)
            {
                this.buffer = buffer;
            }

            public override int NumberOfFrames
            {
                get
                {
                    int tagged = Dataset.GetSingleValueOrDefault(DicomTag.NumberOfFrames, 0);
                    if (tagged > 0) return tagged;
                    return UncompressedFrameSize > 0 ? Math.Max(1, (int)(buffer.Size / UncompressedFrameSize)) : 1;
                }
            }

            public override IByteBuffer GetFrame(int frame)
            {
                long size = UncompressedFrameSize;
                long offset = frame * size;
                if (offset == 0 && size >= buffer.Size) return new MemoryByteBuffer(buffer.Data);
                if (offset >= buffer.Size) throw new ArgumentOutOfRangeException(nameof(frame));
                var bytes = new byte[Math.Min(size, buffer.Size - offset)];
                Array.Copy(buffer.Data, offset, bytes, 0, bytes.Length);
                return new MemoryByteBuffer(bytes);
            }
        }

        private sealed class Encapsulated : DicomPixelData
        {
            private readonly DicomFragmentSequence fragments;

            public Encapsulated(DicomDataset dataset, DicomFragmentSequence fragments) : base(dataset)
            {
                this.fragments = fragments;
            }

            public override int NumberOfFrames => Math.Max(1, Dataset.GetSingleValueOrDefault(DicomTag.NumberOfFrames, 1));

            public override IByteBuffer GetFrame(int frame)
            {
                int frames = NumberOfFrames;
                var all = fragments.Fragments;
                if (frame < 0 || frame >= frames) throw new ArgumentOutOfRangeException(nameof(frame));
                List<IByteBuffer> parts;
                if (frames == 1)
                {
                    parts = all.ToList();
                }
                else if (fragments.OffsetTable.Count >= frames)
                {
                    // Offsets count from the first byte of the first fragment's item tag.
                    parts = new List<IByteBuffer>();
                    long position = 0;
                    long start = fragments.OffsetTable[frame];
                    long end = frame + 1 < frames ? fragments.OffsetTable[frame + 1] : long.MaxValue;
                    foreach (var f in all)
                    {
                        if (position >= start && position < end) parts.Add(f);
                        position += 8 + f.Size;
                    }
                }
                else if (all.Count == frames)
                {
                    parts = new List<IByteBuffer> { all[frame] };
                }
                else
                {
                    // No table and more fragments than frames: a frame starts with a JPEG SOI marker.
                    var groups = new List<List<IByteBuffer>>();
                    foreach (var f in all)
                    {
                        var d = f.Data;
                        if (groups.Count == 0 || (d.Length > 1 && d[0] == 0xFF && d[1] == 0xD8)) groups.Add(new List<IByteBuffer>());
                        groups[^1].Add(f);
                    }
                    parts = frame < groups.Count ? groups[frame] : throw new ArgumentOutOfRangeException(nameof(frame));
                }
                if (parts.Count == 1) return parts[0];
                var joined = new MemoryStream();
                foreach (var p in parts) joined.Write(p.Data);
                return new MemoryByteBuffer(joined.ToArray());
            }
        }
    }
}
