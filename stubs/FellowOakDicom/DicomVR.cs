// Part of the replacement of fo-dicom (stand-in, see README): value representations (PS3.5 6.2).
namespace FellowOakDicom
{
    /// <summary>A value representation; one shared instance per code, so == compares codes.</summary>
    public sealed class DicomVR
    {
        private static readonly Dictionary<string, DicomVR> ByCode = new Dictionary<string, DicomVR>();

        public static readonly DicomVR AE = V("AE", 0), AS = V("AS", 0), AT = V("AT", 2), CS = V("CS", 0), DA = V("DA", 0),
            DS = V("DS", 0), DT = V("DT", 0), FD = V("FD", 8), FL = V("FL", 4), IS = V("IS", 0), LO = V("LO", 0), LT = V("LT", 0),
            OB = V("OB", 1), OD = V("OD", 8), OF = V("OF", 4), OL = V("OL", 4), OV = V("OV", 8), OW = V("OW", 2), PN = V("PN", 0),
            SH = V("SH", 0), SL = V("SL", 4), SQ = V("SQ", 0), SS = V("SS", 2), ST = V("ST", 0), SV = V("SV", 8), TM = V("TM", 0),
            UC = V("UC", 0), UI = V("UI", 0), UL = V("UL", 4), UN = V("UN", 1), UR = V("UR", 0), US = V("US", 2), UT = V("UT", 0),
            UV = V("UV", 8);

        private DicomVR(string code, int unitSize)
        {
            Code = code;
            UnitSize = unitSize;
        }

        public string Code { get; }

        /// <summary>Size of one binary value in bytes (0 for text VRs and SQ, 1 for OB/UN).</summary>
        internal int UnitSize { get; }

        /// <summary>Text VRs: values are characters, several values are separated by a backslash.</summary>
        internal bool IsString => UnitSize == 0 && Code != "SQ";

        /// <summary>Text VRs whose characters follow Specific Character Set (PS3.5 6.1.2.3).</summary>
        internal bool UsesCharacterSet => Code is "LO" or "LT" or "PN" or "SH" or "ST" or "UC" or "UT";

        /// <summary>Text VRs that hold a single value even when it contains a backslash.</summary>
        internal bool IsSingleText => Code is "LT" or "ST" or "UT" or "UR";

        /// <summary>VRs with a 2-byte reserved field and a 32-bit length in explicit VR (PS3.5 7.1.2).</summary>
        internal bool HasLongLength => Code is "OB" or "OD" or "OF" or "OL" or "OV" or "OW" or "SQ" or "UC" or "UN" or "UR" or "UT" or "SV" or "UV";

        internal byte PaddingByte => Code == "UI" || UnitSize > 0 ? (byte)0 : (byte)' ';

        /// <summary>The VR for a two-letter code; unknown codes read as UN.</summary>
        public static DicomVR Parse(string code) => code != null && ByCode.TryGetValue(code, out var vr) ? vr : UN;

        internal static bool TryParse(string code, out DicomVR vr) => ByCode.TryGetValue(code, out vr);

        public override string ToString() => Code;

        private static DicomVR V(string code, int unitSize)
        {
            var vr = new DicomVR(code, unitSize);
            ByCode[code] = vr;
            return vr;
        }
    }
}
