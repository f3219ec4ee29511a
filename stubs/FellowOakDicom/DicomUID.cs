// Part of the replacement of fo-dicom (stand-in, see README): UIDs and transfer syntaxes (PS3.6 Annex A).
using System.Numerics;

namespace FellowOakDicom
{
    /// <summary>A UID with a readable name; equal when the UID strings are equal.</summary>
    public sealed class DicomUID : IEquatable<DicomUID>
    {
        private static readonly Dictionary<string, DicomUID> Known = new Dictionary<string, DicomUID>();

        public DicomUID(string uid, string name = null)
        {
            UID = uid;
            Name = name ?? (Known.TryGetValue(uid, out var k) ? k.Name : uid);
        }

        public string UID { get; }
        public string Name { get; }

        public static readonly DicomUID BasicTextSRStorage = U("1.2.840.10008.5.1.4.1.1.88.11", "BasicTextSRStorage");
        public static readonly DicomUID EnhancedSRStorage = U("1.2.840.10008.5.1.4.1.1.88.22", "EnhancedSRStorage");
        public static readonly DicomUID ComprehensiveSRStorage = U("1.2.840.10008.5.1.4.1.1.88.33", "ComprehensiveSRStorage");
        public static readonly DicomUID KeyObjectSelectionDocumentStorage = U("1.2.840.10008.5.1.4.1.1.88.59", "KeyObjectSelectionDocumentStorage");
        public static readonly DicomUID EncapsulatedPDFStorage = U("1.2.840.10008.5.1.4.1.1.104.1", "EncapsulatedPDFStorage");
        public static readonly DicomUID GrayscaleSoftcopyPresentationStateStorage = U("1.2.840.10008.5.1.4.1.1.11.1", "GrayscaleSoftcopyPresentationStateStorage");
        public static readonly DicomUID ComputedRadiographyImageStorage = U("1.2.840.10008.5.1.4.1.1.1", "ComputedRadiographyImageStorage");
        public static readonly DicomUID DigitalXRayImageStorageForPresentation = U("1.2.840.10008.5.1.4.1.1.1.1", "DigitalXRayImageStorageForPresentation");
        public static readonly DicomUID DigitalXRayImageStorageForProcessing = U("1.2.840.10008.5.1.4.1.1.1.1.1", "DigitalXRayImageStorageForProcessing");
        public static readonly DicomUID DigitalMammographyXRayImageStorageForPresentation = U("1.2.840.10008.5.1.4.1.1.1.2", "DigitalMammographyXRayImageStorageForPresentation");
        public static readonly DicomUID CTImageStorage = U("1.2.840.10008.5.1.4.1.1.2", "CTImageStorage");
        public static readonly DicomUID EnhancedCTImageStorage = U("1.2.840.10008.5.1.4.1.1.2.1", "EnhancedCTImageStorage");
        public static readonly DicomUID UltrasoundMultiFrameImageStorage = U("1.2.840.10008.5.1.4.1.1.3.1", "UltrasoundMultiFrameImageStorage");
        public static readonly DicomUID MRImageStorage = U("1.2.840.10008.5.1.4.1.1.4", "MRImageStorage");
        public static readonly DicomUID EnhancedMRImageStorage = U("1.2.840.10008.5.1.4.1.1.4.1", "EnhancedMRImageStorage");
        public static readonly DicomUID UltrasoundImageStorage = U("1.2.840.10008.5.1.4.1.1.6.1", "UltrasoundImageStorage");
        public static readonly DicomUID SecondaryCaptureImageStorage = U("1.2.840.10008.5.1.4.1.1.7", "SecondaryCaptureImageStorage");
        public static readonly DicomUID MultiFrameSingleBitSecondaryCaptureImageStorage = U("1.2.840.10008.5.1.4.1.1.7.1", "MultiFrameSingleBitSecondaryCaptureImageStorage");
        public static readonly DicomUID MultiFrameGrayscaleByteSecondaryCaptureImageStorage = U("1.2.840.10008.5.1.4.1.1.7.2", "MultiFrameGrayscaleByteSecondaryCaptureImageStorage");
        public static readonly DicomUID MultiFrameGrayscaleWordSecondaryCaptureImageStorage = U("1.2.840.10008.5.1.4.1.1.7.3", "MultiFrameGrayscaleWordSecondaryCaptureImageStorage");
        public static readonly DicomUID MultiFrameTrueColorSecondaryCaptureImageStorage = U("1.2.840.10008.5.1.4.1.1.7.4", "MultiFrameTrueColorSecondaryCaptureImageStorage");
        public static readonly DicomUID XRayAngiographicImageStorage = U("1.2.840.10008.5.1.4.1.1.12.1", "XRayAngiographicImageStorage");
        public static readonly DicomUID XRayRadiofluoroscopicImageStorage = U("1.2.840.10008.5.1.4.1.1.12.2", "XRayRadiofluoroscopicImageStorage");
        public static readonly DicomUID NuclearMedicineImageStorage = U("1.2.840.10008.5.1.4.1.1.20", "NuclearMedicineImageStorage");
        public static readonly DicomUID VLEndoscopicImageStorage = U("1.2.840.10008.5.1.4.1.1.77.1.1", "VLEndoscopicImageStorage");
        public static readonly DicomUID VLPhotographicImageStorage = U("1.2.840.10008.5.1.4.1.1.77.1.4", "VLPhotographicImageStorage");
        public static readonly DicomUID PositronEmissionTomographyImageStorage = U("1.2.840.10008.5.1.4.1.1.128", "PositronEmissionTomographyImageStorage");
        public static readonly DicomUID PatientRootQueryRetrieveInformationModelMove = U("1.2.840.10008.5.1.4.1.2.1.2", "PatientRootQueryRetrieveInformationModelMove");
        public static readonly DicomUID Verification = U("1.2.840.10008.1.1", "Verification");
        public static readonly DicomUID StudyRootQueryRetrieveInformationModelFind = U("1.2.840.10008.5.1.4.1.2.2.1", "StudyRootQueryRetrieveInformationModelFind");
        public static readonly DicomUID StudyRootQueryRetrieveInformationModelMove = U("1.2.840.10008.5.1.4.1.2.2.2", "StudyRootQueryRetrieveInformationModelMove");
        public static readonly DicomUID StudyRootQueryRetrieveInformationModelGet = U("1.2.840.10008.5.1.4.1.2.2.3", "StudyRootQueryRetrieveInformationModelGet");
        public static readonly DicomUID MediaStorageDirectoryStorage = U("1.2.840.10008.1.3.10", "MediaStorageDirectoryStorage");
        public static readonly DicomUID DICOMApplicationContext = U("1.2.840.10008.3.1.1.1", "DICOMApplicationContext");

        /// <summary>This implementation's class UID, written into file meta information.</summary>
        internal static readonly DicomUID ImplementationClassUID = new DicomUID("2.25.305828208426514880391447017126153395601", "ImplementationClassUID");
        internal const string ImplementationVersionName = "SYNEREN_FODICOM";

        /// <summary>A new UID under the 2.25 root, made from a random UUID (PS3.5 B.2).</summary>
        public static DicomUID Generate()
        {
            var bytes = Guid.NewGuid().ToByteArray();
            return new DicomUID("2.25." + new BigInteger(bytes, isUnsigned: true, isBigEndian: true).ToString(), "Generated");
        }

        public bool Equals(DicomUID other) => other is not null && other.UID == UID;
        public override bool Equals(object obj) => Equals(obj as DicomUID);
        public override int GetHashCode() => UID.GetHashCode();
        public static bool operator ==(DicomUID a, DicomUID b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(DicomUID a, DicomUID b) => !(a == b);
        public override string ToString() => UID;

        private static DicomUID U(string uid, string name)
        {
            var u = new DicomUID(uid, name);
            Known[uid] = u;
            return u;
        }
    }

    /// <summary>A transfer syntax: VR mode, byte order, deflate and encapsulation of pixel data.</summary>
    public sealed class DicomTransferSyntax : IEquatable<DicomTransferSyntax>
    {
        private static readonly Dictionary<string, DicomTransferSyntax> Known = new Dictionary<string, DicomTransferSyntax>();

        public static readonly DicomTransferSyntax ImplicitVRLittleEndian = T("1.2.840.10008.1.2", "Implicit VR Little Endian", false, false);
        public static readonly DicomTransferSyntax ExplicitVRLittleEndian = T("1.2.840.10008.1.2.1", "Explicit VR Little Endian", true, false);
        public static readonly DicomTransferSyntax DeflatedExplicitVRLittleEndian = T("1.2.840.10008.1.2.1.99", "Deflated Explicit VR Little Endian", true, false, deflate: true);
        public static readonly DicomTransferSyntax ExplicitVRBigEndian = T("1.2.840.10008.1.2.2", "Explicit VR Big Endian", true, false, bigEndian: true);
        public static readonly DicomTransferSyntax JPEGProcess1 = T("1.2.840.10008.1.2.4.50", "JPEG Baseline (Process 1)", true, true);
        public static readonly DicomTransferSyntax JPEGProcess2_4 = T("1.2.840.10008.1.2.4.51", "JPEG Extended (Process 2 & 4)", true, true);
        public static readonly DicomTransferSyntax JPEGProcess14 = T("1.2.840.10008.1.2.4.57", "JPEG Lossless (Process 14)", true, true);
        public static readonly DicomTransferSyntax JPEGProcess14SV1 = T("1.2.840.10008.1.2.4.70", "JPEG Lossless (Process 14, SV1)", true, true);
        public static readonly DicomTransferSyntax JPEGLSLossless = T("1.2.840.10008.1.2.4.80", "JPEG-LS Lossless", true, true);
        public static readonly DicomTransferSyntax JPEGLSNearLossless = T("1.2.840.10008.1.2.4.81", "JPEG-LS Near-Lossless", true, true);
        public static readonly DicomTransferSyntax JPEG2000Lossless = T("1.2.840.10008.1.2.4.90", "JPEG 2000 Lossless", true, true);
        public static readonly DicomTransferSyntax JPEG2000Lossy = T("1.2.840.10008.1.2.4.91", "JPEG 2000", true, true);
        public static readonly DicomTransferSyntax RLELossless = T("1.2.840.10008.1.2.5", "RLE Lossless", true, true);

        private DicomTransferSyntax(DicomUID uid, bool explicitVr, bool encapsulated, bool bigEndian, bool deflate)
        {
            UID = uid;
            IsExplicitVR = explicitVr;
            IsEncapsulated = encapsulated;
            IsBigEndian = bigEndian;
            IsDeflate = deflate;
        }

        public DicomUID UID { get; }
        public bool IsEncapsulated { get; }
        public bool IsExplicitVR { get; }
        public bool IsBigEndian { get; }
        public bool IsDeflate { get; }

        /// <summary>The syntax for a UID string; an unknown UID is taken as explicit VR little endian
        /// with encapsulated pixel data.</summary>
        public static DicomTransferSyntax Parse(string uid)
        {
            uid = (uid ?? "").Trim().TrimEnd('\0').Trim();
            return Known.TryGetValue(uid, out var ts) ? ts : new DicomTransferSyntax(new DicomUID(uid), true, true, false, false);
        }

        public bool Equals(DicomTransferSyntax other) => other is not null && other.UID == UID;
        public override bool Equals(object obj) => Equals(obj as DicomTransferSyntax);
        public override int GetHashCode() => UID.GetHashCode();
        public static bool operator ==(DicomTransferSyntax a, DicomTransferSyntax b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(DicomTransferSyntax a, DicomTransferSyntax b) => !(a == b);
        public override string ToString() => UID.Name;

        private static DicomTransferSyntax T(string uid, string name, bool explicitVr, bool encapsulated, bool bigEndian = false, bool deflate = false)
        {
            var ts = new DicomTransferSyntax(new DicomUID(uid, name), explicitVr, encapsulated, bigEndian, deflate);
            Known[uid] = ts;
            return ts;
        }
    }
}
