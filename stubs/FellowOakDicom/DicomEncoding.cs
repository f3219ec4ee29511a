// Part of the replacement of fo-dicom (stand-in, see README): Specific Character Set (0008,0005)
// to .NET encodings (PS3.3 C.12.1.1.2, PS3.5 6.1), including Korean through ISO 2022 escapes.
using System.Text;

namespace FellowOakDicom
{
    internal static class DicomEncoding
    {
        static DicomEncoding()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        /// <summary>Text without a character set: the default repertoire, read byte for byte (Latin-1)
        /// so that nothing is lost.</summary>
        public static readonly Encoding Default = Encoding.Latin1;

        /// <summary>The encoding for the values of Specific Character Set; unknown terms fall back to
        /// <paramref name="fallback"/>.</summary>
        public static Encoding Get(string[] charsets, Encoding fallback)
        {
            Encoding result = null;
            foreach (var raw in charsets ?? Array.Empty<string>())
            {
                string term = raw.Trim().ToUpperInvariant();
                if (term.Length == 0 || term.EndsWith(" IR 6") || term.EndsWith("_IR 6")) continue;
                if (term.Contains("192")) return Encoding.UTF8;
                if (term.Contains("IR 149")) return KoreanIso2022.Instance;
                result ??= Lookup(term);
            }
            return result ?? (charsets != null && charsets.Length > 0 && charsets.All(c => c.Trim().Length == 0 || c.Contains("IR 6")) ? Default : fallback ?? Default);
        }

        private static Encoding Lookup(string term)
        {
            int codePage = term.Replace("ISO 2022 ", "ISO_").Replace("ISO_IR ", "") switch
            {
                "100" => 28591, "101" => 28592, "109" => 28593, "110" => 28594, "144" => 28595, "127" => 28596,
                "126" => 28597, "138" => 28598, "148" => 28599, "203" => 28605, "166" => 874, "13" => 932,
                "GB18030" => 54936, "GBK" => 936, _ => 0,
            };
            try { return codePage == 0 ? null : Encoding.GetEncoding(codePage); }
            catch { return null; }
        }

        /// <summary>The encoding of a dataset: its own Specific Character Set, else the parent's.</summary>
        public static Encoding Of(DicomDataset dataset, Encoding parent)
        {
            var element = dataset.GetDicomItem<DicomElement>(DicomTag.SpecificCharacterSet);
            return element == null ? parent ?? Default : Get(element.Text.Split('\\'), parent);
        }
    }

    /// <summary>"ISO 2022 IR 149": ASCII in G0, KS X 1001 designated into G1 by ESC $ ) C.
    /// Decoding drops the escape sequences and reads the rest as EUC-KR; encoding designates G1 once
    /// in every value part that holds Korean (designations reset at delimiters, PS3.5 6.1.2.5.3).</summary>
    internal sealed class KoreanIso2022 : Encoding
    {
        public static readonly KoreanIso2022 Instance = new KoreanIso2022();
        private static readonly byte[] Designate = { 0x1B, 0x24, 0x29, 0x43 };
        private readonly Encoding euc;

        private KoreanIso2022()
        {
            _ = DicomEncoding.Default;
            euc = GetEncoding(949);
        }

        public override string WebName => "iso-2022-kr";

        public override int GetByteCount(char[] chars, int index, int count) => Encode(new string(chars, index, count)).Length;

        public override int GetBytes(char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex)
        {
            var encoded = Encode(new string(chars, charIndex, charCount));
            encoded.CopyTo(bytes, byteIndex);
            return encoded.Length;
        }

        public override int GetCharCount(byte[] bytes, int index, int count) => euc.GetCharCount(Strip(bytes, index, count));

        public override int GetChars(byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
        {
            var stripped = Strip(bytes, byteIndex, byteCount);
            return euc.GetChars(stripped, 0, stripped.Length, chars, charIndex);
        }

        public override int GetMaxByteCount(int charCount) => charCount * 2 + 4 * (charCount + 1);
        public override int GetMaxCharCount(int byteCount) => byteCount;

        private static byte[] Strip(byte[] bytes, int index, int count)
        {
            var output = new List<byte>(count);
            for (int i = index; i < index + count; i++)
            {
                if (bytes[i] == 0x1B)
                {
                    // ESC, intermediate bytes 0x20-0x2F, then one final byte.
                    i++;
                    while (i < index + count && bytes[i] >= 0x20 && bytes[i] <= 0x2F) i++;
                    continue;
                }
                output.Add(bytes[i]);
            }
            return output.ToArray();
        }

        private byte[] Encode(string s)
        {
            var output = new List<byte>(s.Length * 2);
            bool designated = false;
            foreach (char c in s)
            {
                if (c < 0x80)
                {
                    if (c is '\\' or '^' or '=' or '\r' or '\n' or '\t' or '\f') designated = false;
                    output.Add((byte)c);
                    continue;
                }
                if (!designated) output.AddRange(Designate);
                designated = true;
                output.AddRange(euc.GetBytes(c.ToString()));
            }
            return output.ToArray();
        }
    }
}
