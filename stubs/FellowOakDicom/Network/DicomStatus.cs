// Part of the replacement of fo-dicom (stand-in, see README): DIMSE status codes and their classes
// (PS3.7 annex C), priorities and query/retrieve levels.
namespace FellowOakDicom.Network
{
    public enum DicomState
    {
        Success,
        Cancel,
        Pending,
        Warning,
        Failure
    }

    /// <summary>Priority (0000,0700): LOW = 0002H, MEDIUM = 0000H, HIGH = 0001H (PS3.7 E.1).</summary>
    public enum DicomPriority : ushort
    {
        Low = 0x0002,
        Medium = 0x0000,
        High = 0x0001
    }

    /// <summary>Query/Retrieve Level (0008,0052) of a C-FIND identifier (PS3.4 C.2.2.1).</summary>
    public enum DicomQueryRetrieveLevel
    {
        /// <summary>
        /// fo-dicom's enum also has a Patient level; here the levels start at Study.
        /// </summary>
        Study,
        Series,
        Image
    }

    public sealed class DicomStatus
    {
        public static readonly DicomStatus Success = new DicomStatus(0x0000, DicomState.Success, "Success");
        public static readonly DicomStatus Pending = new DicomStatus(0xFF00, DicomState.Pending, "Pending");
        public static readonly DicomStatus ProcessingFailure = new DicomStatus(0x0110, DicomState.Failure, "Processing failure");

        private static readonly Dictionary<ushort, string> Descriptions = new Dictionary<ushort, string>
        {
            [0xFF01] = "Pending, optional keys not supported",
            [0xFE00] = "Sub-operations terminated due to Cancel indication",
            [0x0001] = "Requested optional attributes are not supported",
            [0x0107] = "Attribute list error",
            [0x0112] = "No such SOP instance",
            [0x0117] = "Invalid SOP instance",
            [0x0122] = "SOP class not supported",
            [0x0124] = "Refused: not authorized",
            [0x0210] = "Duplicate invocation",
            [0x0211] = "Unrecognized operation",
            [0x0212] = "Mistyped argument",
            [0x0213] = "Resource limitation",
            [0xA700] = "Refused: out of resources",
            [0xA701] = "Refused: out of resources, unable to calculate number of matches",
            [0xA702] = "Refused: out of resources, unable to perform sub-operations",
            [0xA801] = "Refused: move destination unknown",
            [0xA900] = "Identifier does not match SOP class",
            [0xB000] = "Sub-operations complete, one or more failures or warnings",
            [0xB006] = "Elements discarded",
            [0xB007] = "Data set does not match SOP class",
            [0xC000] = "Unable to process"
        };

        private DicomStatus(ushort code, DicomState state, string description)
        {
            Code = code;
            State = state;
            Description = description;
        }

        public ushort Code { get; }
        public DicomState State { get; }
        public string Description { get; }

        /// <summary>The status for a code, classed by the ranges of PS3.7 C.1.</summary>
        internal static DicomStatus Lookup(ushort code)
        {
            foreach (var known in new[] { Success, Pending, ProcessingFailure })
                if (known.Code == code) return known;
            var state = code switch
            {
                0xFF00 or 0xFF01 => DicomState.Pending,
                0xFE00 => DicomState.Cancel,
                0x0001 or 0x0107 or 0x0116 or (>= 0xB000 and <= 0xBFFF) => DicomState.Warning,
                _ => DicomState.Failure
            };
            return new DicomStatus(code, state, Descriptions.TryGetValue(code, out var d) ? d : state.ToString());
        }

        public override string ToString() => $"{Description} [0x{Code:X4}]";

        public override bool Equals(object obj) => obj is DicomStatus other && other.Code == Code;
        public override int GetHashCode() => Code;
        public static bool operator ==(DicomStatus a, DicomStatus b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(DicomStatus a, DicomStatus b) => !(a == b);
    }
}
