// Part of the replacement of fo-dicom (stand-in, see README): writes a dataset in a given transfer
// syntax (PS3.5 7.1-7.5, A.4): even lengths with the VR's padding, sequences and items of undefined
// length, encapsulated pixel data as offset table plus fragments, text in the dataset's character set.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using FellowOakDicom.IO.Buffer;

namespace FellowOakDicom.IO
{
    /// <summary>Writes dataset elements to a stream. Also usable for DIMSE command and data sets.</summary>
    public static class DicomDatasetWriter
    {
        private const uint Undefined = 0xFFFFFFFF;

        /// <summary>Writes the elements of <paramref name="dataset"/> (file meta group 0002 left out
        /// unless <paramref name="includeMeta"/>) in <paramref name="syntax"/>.</summary>
        public static void Write(Stream stream, DicomDataset dataset, DicomTransferSyntax syntax, bool includeMeta = false)
        {
            if (syntax.IsDeflate)
            {
                using var deflate = new DeflateStream(stream, CompressionLevel.Optimal, leaveOpen: true);
                WriteItems(deflate, dataset, true, false, null, includeMeta);
                return;
            }
            WriteItems(stream, dataset, syntax.IsExplicitVR, syntax.IsBigEndian, null, includeMeta);
        }

        /// <summary>The dataset encoded in <paramref name="syntax"/>.</summary>
        public static byte[] ToBytes(DicomDataset dataset, DicomTransferSyntax syntax)
        {
            using var ms = new MemoryStream();
            Write(ms, dataset, syntax, false);
            return ms.ToArray();
        }

        private static void WriteItems(Stream s, DicomDataset dataset, bool explicitVr, bool bigEndian, Encoding parentEncoding, bool includeMeta)
        {
            var encoding = DicomEncoding.Of(dataset, parentEncoding);
            foreach (var item in dataset)
            {
                if (item.Tag.Group == 0x0002 && !includeMeta) continue;
                switch (item)
                {
                    case DicomSequence sequence:
                        WriteHeader(s, item.Tag, DicomVR.SQ, Undefined, explicitVr, bigEndian);
                        foreach (var child in sequence.Items)
                        {
                            WriteTag(s, 0xFFFE, 0xE000, Undefined, bigEndian);
                            WriteItems(s, child, explicitVr, bigEndian, encoding, false);
                            WriteTag(s, 0xFFFE, 0xE00D, 0, bigEndian);
                        }
                        WriteTag(s, 0xFFFE, 0xE0DD, 0, bigEndian);
                        break;
                    case DicomFragmentSequence fragments:
                        WriteHeader(s, item.Tag, DicomVR.OB, Undefined, explicitVr, bigEndian);
                        var table = new byte[fragments.OffsetTable.Count * 4];
                        for (int i = 0; i < fragments.OffsetTable.Count; i++)
                            BinaryPrimitives.WriteUInt32LittleEndian(table.AsSpan(i * 4), fragments.OffsetTable[i]);
                        WriteTag(s, 0xFFFE, 0xE000, (uint)table.Length, bigEndian);
                        s.Write(table);
                        foreach (var fragment in fragments.Fragments)
                        {
                            var data = fragment.Data;
                            WriteTag(s, 0xFFFE, 0xE000, (uint)(data.Length + (data.Length & 1)), bigEndian);
                            s.Write(data);
                            if ((data.Length & 1) == 1) s.WriteByte(0);
                        }
                        WriteTag(s, 0xFFFE, 0xE0DD, 0, bigEndian);
                        break;
                    case DicomElement element:
                        var vr = element.ValueRepresentation;
                        var bytes = element.Buffer.Data;
                        if (vr.UsesCharacterSet && !element.Encoding.Equals(encoding))
                            bytes = encoding.GetBytes(element.Encoding.GetString(bytes));
                        else if (bigEndian && vr.UnitSize > 1)
                            bytes = DicomDatasetReader.Swap((byte[])bytes.Clone(), vr.UnitSize);
                        bool pad = (bytes.Length & 1) == 1;
                        WriteHeader(s, item.Tag, vr, (uint)(bytes.Length + (pad ? 1 : 0)), explicitVr, bigEndian);
                        s.Write(bytes);
                        if (pad) s.WriteByte(vr.PaddingByte);
                        break;
                }
            }
        }

        private static void WriteHeader(Stream s, DicomTag tag, DicomVR vr, uint length, bool explicitVr, bool bigEndian)
        {
            Span<byte> h = stackalloc byte[12];
            Put16(h, tag.Group, bigEndian);
            Put16(h.Slice(2), tag.Element, bigEndian);
            if (!explicitVr)
            {
                Put32(h.Slice(4), length, bigEndian);
                s.Write(h.Slice(0, 8));
                return;
            }
            h[4] = (byte)vr.Code[0];
            h[5] = (byte)vr.Code[1];
            if (vr.HasLongLength)
            {
                h[6] = h[7] = 0;
                Put32(h.Slice(8), length, bigEndian);
                s.Write(h);
            }
            else
            {
                if (length > 0xFFFF) throw new InvalidDataException($"{tag} value too long for {vr}");
                Put16(h.Slice(6), (ushort)length, bigEndian);
                s.Write(h.Slice(0, 8));
            }
        }

        private static void WriteTag(Stream s, ushort group, ushort element, uint length, bool bigEndian)
        {
            Span<byte> h = stackalloc byte[8];
            Put16(h, group, bigEndian);
            Put16(h.Slice(2), element, bigEndian);
            Put32(h.Slice(4), length, bigEndian);
            s.Write(h);
        }

        private static void Put16(Span<byte> b, ushort v, bool bigEndian)
        {
            if (bigEndian) BinaryPrimitives.WriteUInt16BigEndian(b, v);
            else BinaryPrimitives.WriteUInt16LittleEndian(b, v);
        }

        private static void Put32(Span<byte> b, uint v, bool bigEndian)
        {
            if (bigEndian) BinaryPrimitives.WriteUInt32BigEndian(b, v);
            else BinaryPrimitives.WriteUInt32LittleEndian(b, v);
        }
    }
}
