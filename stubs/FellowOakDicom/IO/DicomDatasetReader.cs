// Part of the replacement of fo-dicom (stand-in, see README): reads a dataset in a given transfer
// syntax from a stream (PS3.5 7.1-7.5, A.4): explicit/implicit VR, either byte order, defined and
// undefined lengths, nested sequences and encapsulated pixel data kept as fragments.
using System.Buffers.Binary;
using System.Text;
using FellowOakDicom.IO.Buffer;

namespace FellowOakDicom.IO
{
    /// <summary>Reads dataset elements from a stream. Also usable for DIMSE command and data sets.</summary>
    public sealed class DicomDatasetReader
    {
        private const uint Undefined = 0xFFFFFFFF;
        private readonly Stream stream;
        private readonly byte[] buffer = new byte[64 * 1024];
        private int bufferPos, bufferLen;
        private long bufferStart;

        /// <param name="stream">The source, read from its current position.</param>
        /// <param name="largeValuesFile">When set (and the stream is that file, seekable), values of at
        /// least <paramref name="largeValueSize"/> bytes are left in the file and read on demand.</param>
        public DicomDatasetReader(Stream stream, string largeValuesFile = null, int largeValueSize = 64 * 1024)
        {
            this.stream = stream;
            bufferStart = stream.CanSeek ? stream.Position : 0;
            LargeValuesFile = largeValuesFile;
            LargeValueSize = largeValueSize;
        }

        private string LargeValuesFile { get; }
        private int LargeValueSize { get; }

        /// <summary>Absolute position in the stream.</summary>
        public long Position => bufferStart + bufferPos;

        /// <summary>Reads a whole dataset from a byte array.</summary>
        public static DicomDataset Read(byte[] data, DicomTransferSyntax syntax) => new DicomDatasetReader(new MemoryStream(data, false)).Read(syntax);

        /// <summary>Reads elements up to the end of the stream (or <paramref name="stopBefore"/>).</summary>
        public DicomDataset Read(DicomTransferSyntax syntax, Func<DicomTag, bool> stopBefore = null)
        {
            var dataset = new DicomDataset { InternalTransferSyntax = syntax };
            ReadItems(dataset, syntax.IsExplicitVR, syntax.IsBigEndian, long.MaxValue, DicomEncoding.Default, true, stopBefore);
            return dataset;
        }

        /// <summary>Bytes ahead without consuming them; fewer near the end of the stream.</summary>
        public ReadOnlySpan<byte> Peek(int count)
        {
            Fill(count);
            return new ReadOnlySpan<byte>(buffer, bufferPos, Math.Min(count, bufferLen - bufferPos));
        }

        public byte[] ReadBytes(int count)
        {
            var result = new byte[count];
            int done = Math.Min(count, bufferLen - bufferPos);
            Array.Copy(buffer, bufferPos, result, 0, done);
            bufferPos += done;
            while (done < count)
            {
                int n = stream.Read(result, done, count - done);
                if (n <= 0) throw new EndOfStreamException("DICOM data ends inside a value");
                done += n;
                bufferStart += n;
            }
            return result;
        }

        /// <summary>Everything left in the stream.</summary>
        public byte[] ReadToEnd()
        {
            using var rest = new MemoryStream();
            rest.Write(buffer, bufferPos, bufferLen - bufferPos);
            bufferPos = bufferLen;
            stream.CopyTo(rest);
            return rest.ToArray();
        }

        public void Skip(long count)
        {
            long inBuffer = Math.Min(count, bufferLen - bufferPos);
            bufferPos += (int)inBuffer;
            count -= inBuffer;
            if (count == 0) return;
            if (stream.CanSeek)
            {
                bufferStart = Position + count;
                bufferPos = bufferLen = 0;
                if (bufferStart > stream.Length) throw new EndOfStreamException("DICOM data ends inside a value");
                stream.Position = bufferStart;
                return;
            }
            while (count > 0)
            {
                int n = (int)Math.Min(count, buffer.Length);
                ReadBytes(n);
                count -= n;
            }
        }

        private bool Fill(int count)
        {
            if (bufferLen - bufferPos >= count) return true;
            Array.Copy(buffer, bufferPos, buffer, 0, bufferLen - bufferPos);
            bufferStart += bufferPos;
            bufferLen -= bufferPos;
            bufferPos = 0;
            while (bufferLen < count)
            {
                int n = stream.Read(buffer, bufferLen, buffer.Length - bufferLen);
                if (n <= 0) return false;
                bufferLen += n;
            }
            return true;
        }

        private ushort U16(bool bigEndian)
        {
            if (!Fill(2)) throw new EndOfStreamException();
            var v = bigEndian ? BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(bufferPos)) : BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(bufferPos));
            bufferPos += 2;
            return v;
        }

        private uint U32(bool bigEndian)
        {
            if (!Fill(4)) throw new EndOfStreamException();
            var v = bigEndian ? BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(bufferPos)) : BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(bufferPos));
            bufferPos += 4;
            return v;
        }

        /// <summary>Reads elements into <paramref name="dataset"/> until <paramref name="end"/>, an item
        /// delimiter, or (top level only) the end of the stream.</summary>
        private void ReadItems(DicomDataset dataset, bool explicitVr, bool bigEndian, long end, Encoding encoding, bool topLevel, Func<DicomTag, bool> stopBefore = null)
        {
            while (Position < end)
            {
                if (!Fill(4))
                {
                    if (topLevel && bufferLen == bufferPos) return;
                    throw new EndOfStreamException("DICOM data ends inside an item");
                }
                var tag = new DicomTag(U16(bigEndian), U16(bigEndian));
                if (tag.Group == 0xFFFE)
                {
                    U32(bigEndian);
                    if (tag.Element == 0xE00D) return; // item delimitation
                    continue; // stray delimiter
                }
                if (stopBefore != null && stopBefore(tag))
                {
                    bufferPos -= 4;
                    return;
                }

                DicomVR vr;
                uint length;
                if (explicitVr)
                {
                    if (!Fill(2)) throw new EndOfStreamException();
                    string code = Encoding.ASCII.GetString(buffer, bufferPos, 2);
                    if (DicomVR.TryParse(code, out vr))
                    {
                        bufferPos += 2;
                        if (vr.HasLongLength)
                        {
                            U16(bigEndian);
                            length = U32(bigEndian);
                        }
                        else
                        {
                            length = U16(bigEndian);
                        }
                    }
                    else
                    {
                        // Not a VR: this element is written with implicit VR.
                        vr = DicomDictionary.GetVR(tag);
                        length = U32(bigEndian);
                    }
                }
                else
                {
                    vr = DicomDictionary.GetVR(tag);
                    length = U32(bigEndian);
                }

                var item = ReadValue(tag, vr, length, explicitVr, bigEndian, encoding);
                if (item == null) continue;
                if (tag.Element == 0 && tag.Group > 0x0002) continue; // group lengths go stale once edited
                dataset.AddOrUpdate(item);
                if (tag == DicomTag.SpecificCharacterSet && item is DicomElement cs)
                    encoding = DicomEncoding.Get(cs.Text.Split('\\'), encoding);
            }
        }

        private DicomItem ReadValue(DicomTag tag, DicomVR vr, uint length, bool explicitVr, bool bigEndian, Encoding encoding)
        {
            if (length == Undefined)
            {
                if (tag == DicomTag.PixelData || (vr != DicomVR.SQ && vr != DicomVR.UN && tag.Group == 0x7FE0))
                    return ReadFragments(tag, bigEndian);
                // SQ, or UN of undefined length: a sequence (UN content is implicit VR little endian).
                bool nestedExplicit = vr == DicomVR.SQ && explicitVr;
                return ReadSequence(tag, long.MaxValue, nestedExplicit, vr == DicomVR.SQ && bigEndian, encoding);
            }
            if (vr == DicomVR.SQ) return ReadSequence(tag, Position + length, explicitVr, bigEndian, encoding);

            if (LargeValuesFile != null && length >= LargeValueSize && stream.CanSeek)
            {
                var lazy = new FileByteBuffer(LargeValuesFile, Position, length);
                Skip(length);
                return new DicomElement(tag, vr, bigEndian ? new MemoryByteBuffer(Swap(lazy.Data, vr.UnitSize)) : lazy, encoding);
            }

            var bytes = ReadBytes((int)length);
            // An implicit-VR element unknown to the dictionary that holds items is a sequence.
            if (vr == DicomVR.UN && !explicitVr && length >= 8 && BinaryPrimitives.ReadUInt32LittleEndian(bytes) == 0xE000FFFE)
            {
                try
                {
                    return new DicomDatasetReader(new MemoryStream(bytes)).ReadSequence(tag, length, false, false, encoding);
                }
                catch (Exception ex) when (ex is EndOfStreamException or InvalidDataException or ArgumentException)
                {
                }
            }
            if (bigEndian) Swap(bytes, vr.UnitSize);
            return new DicomElement(tag, vr, new MemoryByteBuffer(bytes), encoding);
        }

        private DicomSequence ReadSequence(DicomTag tag, long end, bool explicitVr, bool bigEndian, Encoding encoding)
        {
            var sequence = new DicomSequence(tag);
            while (Position < end)
            {
                var itemTag = new DicomTag(U16(bigEndian), U16(bigEndian));
                uint length = U32(bigEndian);
                if (itemTag.Group == 0xFFFE && itemTag.Element == 0xE0DD) break;
                if (itemTag.Group != 0xFFFE || itemTag.Element != 0xE000)
                    throw new InvalidDataException($"Expected an item in sequence {tag}, found {itemTag}");
                var item = new DicomDataset();
                ReadItems(item, explicitVr, bigEndian, length == Undefined ? long.MaxValue : Position + length, encoding, false);
                sequence.Items.Add(item);
            }
            return sequence;
        }

        private DicomFragmentSequence ReadFragments(DicomTag tag, bool bigEndian)
        {
            var offsets = new List<uint>();
            var fragments = new List<IByteBuffer>();
            bool first = true;
            while (true)
            {
                var itemTag = new DicomTag(U16(bigEndian), U16(bigEndian));
                uint length = U32(bigEndian);
                if (itemTag.Group == 0xFFFE && itemTag.Element == 0xE0DD) break;
                if (itemTag.Group != 0xFFFE || itemTag.Element != 0xE000)
                    throw new InvalidDataException($"Expected a fragment in {tag}, found {itemTag}");
                if (first)
                {
                    var table = ReadBytes((int)length);
                    for (int i = 0; i + 4 <= table.Length; i += 4)
                        offsets.Add(bigEndian ? BinaryPrimitives.ReadUInt32BigEndian(table.AsSpan(i)) : BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(i)));
                    first = false;
                    continue;
                }
                if (LargeValuesFile != null && length >= LargeValueSize && stream.CanSeek)
                {
                    fragments.Add(new FileByteBuffer(LargeValuesFile, Position, length));
                    Skip(length);
                }
                else
                {
                    fragments.Add(new MemoryByteBuffer(ReadBytes((int)length)));
                }
            }
            return new DicomFragmentSequence(tag, offsets, fragments);
        }

        /// <summary>Reverses the byte order of each value of <paramref name="unitSize"/> bytes in place.</summary>
        internal static byte[] Swap(byte[] bytes, int unitSize)
        {
            if (unitSize > 1)
                for (int i = 0; i + unitSize <= bytes.Length; i += unitSize) Array.Reverse(bytes, i, unitSize);
            return bytes;
        }
    }
}
