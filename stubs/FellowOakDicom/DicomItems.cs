// Part of the replacement of fo-dicom (stand-in, see README): dataset items (elements, sequences,
// encapsulated fragments) and their value conversions (PS3.5 6.2, 7.5, A.4).
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using FellowOakDicom.IO.Buffer;

namespace FellowOakDicom
{
    public abstract class DicomItem
    {
        protected DicomItem(DicomTag tag)
        {
            Tag = tag;
        }

        public DicomTag Tag { get; }
        public override string ToString() => Tag.ToString();
    }

    /// <summary>An element with its value bytes as stored (little endian for binary VRs).</summary>
    public class DicomElement : DicomItem
    {
        internal DicomElement(DicomTag tag, DicomVR vr, IByteBuffer buffer, Encoding encoding) : base(tag)
        {
            ValueRepresentation = vr;
            Buffer = buffer;
            Encoding = encoding ?? DicomEncoding.Default;
        }

        public DicomVR ValueRepresentation { get; }
        public IByteBuffer Buffer { get; }

        /// <summary>The character set the text bytes of this element are in.</summary>
        internal Encoding Encoding { get; }

        /// <summary>Number of values: text values, binary values, or bytes for OB/UN.</summary>
        public int Count
        {
            get
            {
                var vr = ValueRepresentation;
                if (vr.IsString) return Text.Length == 0 ? 0 : vr.IsSingleText ? 1 : Text.Split('\\').Length;
                return (int)(Buffer.Size / vr.UnitSize);
            }
        }

        /// <summary>The whole text value without its trailing padding (text VRs and UN).</summary>
        internal string Text
        {
            get
            {
                var enc = ValueRepresentation.UsesCharacterSet ? Encoding : DicomEncoding.Default;
                return enc.GetString(Buffer.Data).TrimEnd(' ', '\0');
            }
        }

        public T Get<T>(int index = 0)
        {
            var vr = ValueRepresentation;
            if (typeof(T) == typeof(byte) && vr.UnitSize == 1) return (T)(object)Buffer.Data[index];
            if (vr.IsString || vr == DicomVR.UN)
            {
                string text = Text;
                string value = vr.IsSingleText ? text : text.Split('\\')[index];
                return ConvertString<T>(vr.IsSingleText ? value : value.Trim(' ', '\0'));
            }
            return ConvertValue<T>(ReadBinary(index));
        }

        internal T[] GetValues<T>()
        {
            if (typeof(T) == typeof(byte) && ValueRepresentation.UnitSize == 1) return (T[])(object)Buffer.Data;
            int n = ValueRepresentation == DicomVR.UN ? (Text.Length == 0 ? 0 : Text.Split('\\').Length) : Count;
            var result = new T[n];
            for (int i = 0; i < n; i++) result[i] = Get<T>(i);
            return result;
        }

        private object ReadBinary(int i)
        {
            var vr = ValueRepresentation;
            var b = new ReadOnlySpan<byte>(Buffer.Data, i * vr.UnitSize, vr.UnitSize);
            return vr.Code switch
            {
                "US" or "OW" => BinaryPrimitives.ReadUInt16LittleEndian(b),
                "SS" => BinaryPrimitives.ReadInt16LittleEndian(b),
                "UL" or "OL" => BinaryPrimitives.ReadUInt32LittleEndian(b),
                "SL" => BinaryPrimitives.ReadInt32LittleEndian(b),
                "FL" or "OF" => BinaryPrimitives.ReadSingleLittleEndian(b),
                "FD" or "OD" => BinaryPrimitives.ReadDoubleLittleEndian(b),
                "SV" => BinaryPrimitives.ReadInt64LittleEndian(b),
                "UV" or "OV" => BinaryPrimitives.ReadUInt64LittleEndian(b),
                "AT" => (object)new DicomTag(BinaryPrimitives.ReadUInt16LittleEndian(b), BinaryPrimitives.ReadUInt16LittleEndian(b.Slice(2))),
                _ => b[0],
            };
        }

        internal static T ConvertString<T>(string s)
        {
            if (typeof(T) == typeof(string) || typeof(T) == typeof(object)) return (T)(object)s;
            if (typeof(T) == typeof(DicomUID)) return (T)(object)new DicomUID(s);
            if (typeof(T) == typeof(DicomTransferSyntax)) return (T)(object)DicomTransferSyntax.Parse(s);
            double d = double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
            return (T)Convert.ChangeType(d, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
        }

        private static T ConvertValue<T>(object v)
        {
            if (v is T t) return t;
            if (typeof(T) == typeof(string)) return (T)(object)Convert.ToString(v, CultureInfo.InvariantCulture);
            return (T)Convert.ChangeType(v, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>Builds an element of the given VR from .NET values (text VRs get invariant text).</summary>
        internal static DicomElement Create<T>(DicomTag tag, DicomVR vr, T[] values)
        {
            values ??= Array.Empty<T>();
            if (vr.IsString)
            {
                string text = string.Join("\\", values.Select(v => FormatText(v, vr)));
                // Text is always stored as UTF-8 here. fo-dicom encodes text by the dataset's
                // Specific Character Set.
                return new DicomElement(tag, vr, new MemoryByteBuffer(Encoding.UTF8.GetBytes(text)), Encoding.UTF8);
            }
            if (values is byte[] bytes && vr.UnitSize == 1) return new DicomElement(tag, vr, new MemoryByteBuffer(bytes), null);
            var data = new byte[values.Length * vr.UnitSize];
            for (int i = 0; i < values.Length; i++)
            {
                var span = data.AsSpan(i * vr.UnitSize);
                object v = values[i];
                if (v is string s) v = double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
                var inv = CultureInfo.InvariantCulture;
                switch (vr.Code)
                {
                    case "US": case "OW": BinaryPrimitives.WriteUInt16LittleEndian(span, Convert.ToUInt16(v, inv)); break;
                    case "SS": BinaryPrimitives.WriteInt16LittleEndian(span, Convert.ToInt16(v, inv)); break;
                    case "UL": case "OL": BinaryPrimitives.WriteUInt32LittleEndian(span, Convert.ToUInt32(v, inv)); break;
                    case "SL": BinaryPrimitives.WriteInt32LittleEndian(span, Convert.ToInt32(v, inv)); break;
                    case "FL": case "OF": BinaryPrimitives.WriteSingleLittleEndian(span, Convert.ToSingle(v, inv)); break;
                    case "FD": case "OD": BinaryPrimitives.WriteDoubleLittleEndian(span, Convert.ToDouble(v, inv)); break;
                    case "SV": BinaryPrimitives.WriteInt64LittleEndian(span, Convert.ToInt64(v, inv)); break;
                    case "UV": case "OV": BinaryPrimitives.WriteUInt64LittleEndian(span, Convert.ToUInt64(v, inv)); break;
                    case "AT":
                        var at = (DicomTag)v;
                        BinaryPrimitives.WriteUInt16LittleEndian(span, at.Group);
                        BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(2), at.Element);
                        break;
                    default: span[0] = Convert.ToByte(v, inv); break;
                }
            }
            return new DicomElement(tag, vr, new MemoryByteBuffer(data), null);
        }

        private static string FormatText(object v, DicomVR vr)
        {
            switch (v)
            {
                case null: return "";
                case string s: return s;
                case DicomUID uid: return uid.UID;
                case double or float or decimal when vr == DicomVR.DS:
                    // DS holds at most 16 characters (PS3.5 6.2).
                    double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                    for (int digits = 15; ; digits--)
                    {
                        string t = d.ToString("G" + digits, CultureInfo.InvariantCulture);
                        if (t.Length <= 16 || digits == 1) return t;
                    }
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return v.ToString();
            }
        }
    }

    /// <summary>An OB element (other byte string).</summary>
    public sealed class DicomOtherByte : DicomElement
    {
        public DicomOtherByte(DicomTag tag, params byte[] data) : base(tag, DicomVR.OB, new MemoryByteBuffer(data ?? Array.Empty<byte>()), null)
        {
        }
    }

    /// <summary>A UT element (unlimited text).</summary>
    public sealed class DicomUnlimitedText : DicomElement
    {
        public DicomUnlimitedText(DicomTag tag, string value)
            : base(tag, DicomVR.UT, new MemoryByteBuffer(Encoding.UTF8.GetBytes(value ?? "")), Encoding.UTF8)
        {
        }
    }

    public sealed class DicomSequence : DicomItem
    {
        public DicomSequence(DicomTag tag, params DicomDataset[] items) : base(tag)
        {
            Items = new List<DicomDataset>(items ?? Array.Empty<DicomDataset>());
        }

        public IList<DicomDataset> Items { get; }
    }

    /// <summary>Encapsulated pixel data (PS3.5 A.4): the Basic Offset Table and the fragments.</summary>
    public sealed class DicomFragmentSequence : DicomItem
    {
        public DicomFragmentSequence(DicomTag tag, IEnumerable<uint> offsetTable, IEnumerable<IByteBuffer> fragments) : base(tag)
        {
            OffsetTable = new List<uint>(offsetTable ?? Array.Empty<uint>());
            Fragments = new List<IByteBuffer>(fragments ?? Array.Empty<IByteBuffer>());
        }

        public IList<uint> OffsetTable { get; }
        public IList<IByteBuffer> Fragments { get; }
    }
}

namespace FellowOakDicom.IO.Buffer
{
    /// <summary>A block of value bytes.</summary>
    public interface IByteBuffer
    {
        byte[] Data { get; }
        long Size { get; }
        void GetByteRange(long offset, int count, byte[] output);
    }

    public sealed class MemoryByteBuffer : IByteBuffer
    {
        public MemoryByteBuffer(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }
        public long Size => Data.Length;
        public void GetByteRange(long offset, int count, byte[] output) => Array.Copy(Data, offset, output, 0, count);
    }

    /// <summary>A large value left in its file and read when first asked for (the file is opened
    /// shared, like the first read).</summary>
    internal sealed class FileByteBuffer : IByteBuffer
    {
        private readonly Lazy<byte[]> data;

        public FileByteBuffer(string path, long offset, long size)
        {
            Size = size;
            data = new Lazy<byte[]>(() =>
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                fs.Position = offset;
                var bytes = new byte[size];
                fs.ReadExactly(bytes);
                return bytes;
            });
        }

        public byte[] Data => data.Value;
        public long Size { get; }
        public void GetByteRange(long offset, int count, byte[] output) => Array.Copy(Data, offset, output, 0, count);
    }
}
