// Part of the replacement of fo-dicom (stand-in, see README): DIMSE command sets (PS3.7 section 9.3 and
// annex E), encoded and decoded directly as a group-0000 data set in Implicit VR Little Endian.
using System.Buffers.Binary;
using System.Text;

namespace FellowOakDicom.Network
{
    /// <summary>Command Field values (PS3.7 E.1).</summary>
    internal enum DicomCommandField : ushort
    {
        CStoreRequest = 0x0001,
        CStoreResponse = 0x8001,
        CGetRequest = 0x0010,
        CGetResponse = 0x8010,
        CFindRequest = 0x0020,
        CFindResponse = 0x8020,
        CMoveRequest = 0x0021,
        CMoveResponse = 0x8021,
        CEchoRequest = 0x0030,
        CEchoResponse = 0x8030,
        CCancelRequest = 0x0FFF
    }

    /// <summary>The elements of one command set, keyed by element number (the group is always 0000).</summary>
    internal sealed class DicomCommandSet
    {
        internal const ushort AffectedSopClass = 0x0002, RequestedSopClass = 0x0003, CommandField = 0x0100, MessageId = 0x0110,
            RespondedToId = 0x0120, MoveDestination = 0x0600, Priority = 0x0700, DataSetType = 0x0800, Status = 0x0900,
            ErrorComment = 0x0902, AffectedSopInstance = 0x1000, RequestedSopInstance = 0x1001, Remaining = 0x1020,
            Completed = 0x1021, Failed = 0x1022, Warning = 0x1023, MoveOriginatorAe = 0x1030, MoveOriginatorId = 0x1031;

        /// <summary>Command Data Set Type value meaning "no data set" (PS3.7 E.1).</summary>
        internal const ushort NoDataSet = 0x0101;

        private readonly SortedDictionary<ushort, byte[]> values = new SortedDictionary<ushort, byte[]>();

        public bool Contains(ushort element) => values.ContainsKey(element);

        public ushort GetUShort(ushort element, ushort fallback = 0)
            => values.TryGetValue(element, out var v) && v.Length >= 2 ? BinaryPrimitives.ReadUInt16LittleEndian(v) : fallback;

        public string GetString(ushort element)
            => values.TryGetValue(element, out var v) ? Encoding.ASCII.GetString(v).TrimEnd('\0', ' ') : null;

        public DicomCommandField Field => (DicomCommandField)GetUShort(CommandField);

        public bool HasDataSet => GetUShort(DataSetType, NoDataSet) != NoDataSet;

        public DicomCommandSet Set(ushort element, ushort value)
        {
            var v = new byte[2];
            BinaryPrimitives.WriteUInt16LittleEndian(v, value);
            values[element] = v;
            return this;
        }

        /// <summary>Text value; UI values are padded with NUL, the others (AE, LO) with a space.</summary>
        public DicomCommandSet Set(ushort element, string value)
        {
            if (value == null) return this;
            var text = Encoding.ASCII.GetBytes(value);
            if (text.Length % 2 == 1)
            {
                bool uid = element is AffectedSopClass or RequestedSopClass or AffectedSopInstance or RequestedSopInstance;
                text = text.Concat(new[] { uid ? (byte)0 : (byte)' ' }).ToArray();
            }
            values[element] = text;
            return this;
        }

        /// <summary>Implicit VR Little Endian, with Command Group Length (0000,0000) first.</summary>
        public byte[] Encode()
        {
            var body = new MemoryStream();
            foreach (var (element, value) in values)
            {
                if (element == 0) continue;
                WriteElement(body, element, value);
            }
            var result = new MemoryStream();
            var length = new byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(length, (uint)body.Length);
            WriteElement(result, 0x0000, length);
            body.Position = 0;
            body.CopyTo(result);
            return result.ToArray();
        }

        private static void WriteElement(Stream s, ushort element, byte[] value)
        {
            var header = new byte[8];
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(2), element);
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), (uint)value.Length);
            s.Write(header);
            s.Write(value);
        }

        public static DicomCommandSet Decode(byte[] bytes)
        {
            var set = new DicomCommandSet();
            int pos = 0;
            while (pos + 8 <= bytes.Length)
            {
                ushort group = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(pos));
                ushort element = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(pos + 2));
                uint length = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(pos + 4));
                pos += 8;
                if (length > bytes.Length - pos) throw new DicomNetworkException("Malformed DIMSE command set");
                if (group == 0x0000) set.values[element] = bytes.AsSpan(pos, (int)length).ToArray();
                pos += (int)length;
            }
            return set;
        }
    }
}
