// Part of the replacement of fo-dicom (stand-in, see README): tags, the small data dictionary the
// code needs (tags it names, file meta, DICOMDIR and command group; PS3.6) and private creators.
using System.Globalization;

namespace FellowOakDicom
{
    /// <summary>A (group,element) pair; private tags may carry their creator.</summary>
    public sealed partial class DicomTag : IEquatable<DicomTag>, IComparable<DicomTag>
    {
        public DicomTag(ushort group, ushort element)
        {
            Group = group;
            Element = element;
        }

        /// <summary>A private tag; <paramref name="element"/> holds only the low byte until
        /// <see cref="DicomDataset.GetPrivateTag"/> assigns the creator's block.</summary>
        public DicomTag(ushort group, ushort element, DicomPrivateCreator privateCreator) : this(group, element)
        {
            PrivateCreator = privateCreator;
        }

        public ushort Group { get; }
        public ushort Element { get; }
        public DicomPrivateCreator PrivateCreator { get; }
        public bool IsPrivate => (Group & 1) == 1;

        public DicomDictionaryEntry DictionaryEntry => new DicomDictionaryEntry(DicomDictionary.GetVR(this));

        /// <summary>Accepts "(gggg,eeee)", "gggg,eeee" and "ggggeeee" (hexadecimal).</summary>
        public static DicomTag Parse(string s)
        {
            string t = (s ?? throw new ArgumentNullException(nameof(s))).Trim().TrimStart('(').TrimEnd(')').Replace(",", "").Trim();
            if (t.Length != 8) throw new FormatException("Not a DICOM tag: " + s);
            return new DicomTag(ushort.Parse(t.Substring(0, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                ushort.Parse(t.Substring(4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
        }

        public bool Equals(DicomTag other) => other is not null && other.Group == Group && other.Element == Element;
        public override bool Equals(object obj) => Equals(obj as DicomTag);
        public override int GetHashCode() => (Group << 16) | Element;
        public int CompareTo(DicomTag other) => ((uint)((Group << 16) | Element)).CompareTo((uint)((other.Group << 16) | other.Element));
        public static bool operator ==(DicomTag a, DicomTag b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(DicomTag a, DicomTag b) => !(a == b);
        public override string ToString() => $"({Group:X4},{Element:X4})";

        private static DicomTag D(ushort group, ushort element, string vr)
        {
            var tag = new DicomTag(group, element);
            DicomDictionary.Register(tag, DicomVR.Parse(vr));
            return tag;
        }

        public static readonly DicomTag CommandGroupLength = D(0x0000, 0x0000, "UL");
        public static readonly DicomTag AffectedSOPClassUID = D(0x0000, 0x0002, "UI");
        public static readonly DicomTag RequestedSOPClassUID = D(0x0000, 0x0003, "UI");
        public static readonly DicomTag CommandField = D(0x0000, 0x0100, "US");
        public static readonly DicomTag MessageID = D(0x0000, 0x0110, "US");
        public static readonly DicomTag MessageIDBeingRespondedTo = D(0x0000, 0x0120, "US");
        public static readonly DicomTag MoveDestination = D(0x0000, 0x0600, "AE");
        public static readonly DicomTag Priority = D(0x0000, 0x0700, "US");
        public static readonly DicomTag CommandDataSetType = D(0x0000, 0x0800, "US");
        public static readonly DicomTag Status = D(0x0000, 0x0900, "US");
        public static readonly DicomTag ErrorComment = D(0x0000, 0x0902, "LO");
        public static readonly DicomTag AffectedSOPInstanceUID = D(0x0000, 0x1000, "UI");
        public static readonly DicomTag RequestedSOPInstanceUID = D(0x0000, 0x1001, "UI");
        public static readonly DicomTag NumberOfRemainingSuboperations = D(0x0000, 0x1020, "US");
        public static readonly DicomTag NumberOfCompletedSuboperations = D(0x0000, 0x1021, "US");
        public static readonly DicomTag NumberOfFailedSuboperations = D(0x0000, 0x1022, "US");
        public static readonly DicomTag NumberOfWarningSuboperations = D(0x0000, 0x1023, "US");
        public static readonly DicomTag MoveOriginatorApplicationEntityTitle = D(0x0000, 0x1030, "AE");
        public static readonly DicomTag MoveOriginatorMessageID = D(0x0000, 0x1031, "US");
        public static readonly DicomTag FileMetaInformationGroupLength = D(0x0002, 0x0000, "UL");
        public static readonly DicomTag FileMetaInformationVersion = D(0x0002, 0x0001, "OB");
        public static readonly DicomTag MediaStorageSOPClassUID = D(0x0002, 0x0002, "UI");
        public static readonly DicomTag MediaStorageSOPInstanceUID = D(0x0002, 0x0003, "UI");
        public static readonly DicomTag TransferSyntaxUID = D(0x0002, 0x0010, "UI");
        public static readonly DicomTag ImplementationClassUID = D(0x0002, 0x0012, "UI");
        public static readonly DicomTag ImplementationVersionName = D(0x0002, 0x0013, "SH");
        public static readonly DicomTag SourceApplicationEntityTitle = D(0x0002, 0x0016, "AE");
        public static readonly DicomTag SendingApplicationEntityTitle = D(0x0002, 0x0017, "AE");
        public static readonly DicomTag ReceivingApplicationEntityTitle = D(0x0002, 0x0018, "AE");
        public static readonly DicomTag SourcePresentationAddress = D(0x0002, 0x0026, "UR");
        public static readonly DicomTag SendingPresentationAddress = D(0x0002, 0x0027, "UR");
        public static readonly DicomTag ReceivingPresentationAddress = D(0x0002, 0x0028, "UR");
        public static readonly DicomTag PrivateInformationCreatorUID = D(0x0002, 0x0100, "UI");
        public static readonly DicomTag PrivateInformation = D(0x0002, 0x0102, "OB");
        public static readonly DicomTag FileSetID = D(0x0004, 0x1130, "CS");
        public static readonly DicomTag OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity = D(0x0004, 0x1200, "UL");
        public static readonly DicomTag OffsetOfTheLastDirectoryRecordOfTheRootDirectoryEntity = D(0x0004, 0x1202, "UL");
        public static readonly DicomTag FileSetConsistencyFlag = D(0x0004, 0x1212, "US");
        public static readonly DicomTag DirectoryRecordSequence = D(0x0004, 0x1220, "SQ");
        public static readonly DicomTag OffsetOfTheNextDirectoryRecord = D(0x0004, 0x1400, "UL");
        public static readonly DicomTag RecordInUseFlag = D(0x0004, 0x1410, "US");
        public static readonly DicomTag OffsetOfReferencedLowerLevelDirectoryEntity = D(0x0004, 0x1420, "UL");
        public static readonly DicomTag DirectoryRecordType = D(0x0004, 0x1430, "CS");
        public static readonly DicomTag ReferencedFileID = D(0x0004, 0x1500, "CS");
        public static readonly DicomTag ReferencedSOPClassUIDInFile = D(0x0004, 0x1510, "UI");
        public static readonly DicomTag ReferencedSOPInstanceUIDInFile = D(0x0004, 0x1511, "UI");
        public static readonly DicomTag ReferencedTransferSyntaxUIDInFile = D(0x0004, 0x1512, "UI");
        public static readonly DicomTag SpecificCharacterSet = D(0x0008, 0x0005, "CS");
        public static readonly DicomTag ImageType = D(0x0008, 0x0008, "CS");
        public static readonly DicomTag InstanceCreationDate = D(0x0008, 0x0012, "DA");
        public static readonly DicomTag InstanceCreationTime = D(0x0008, 0x0013, "TM");
        public static readonly DicomTag SOPClassUID = D(0x0008, 0x0016, "UI");
        public static readonly DicomTag SOPInstanceUID = D(0x0008, 0x0018, "UI");
        public static readonly DicomTag StudyDate = D(0x0008, 0x0020, "DA");
        public static readonly DicomTag SeriesDate = D(0x0008, 0x0021, "DA");
        public static readonly DicomTag AcquisitionDate = D(0x0008, 0x0022, "DA");
        public static readonly DicomTag ContentDate = D(0x0008, 0x0023, "DA");
        public static readonly DicomTag StudyTime = D(0x0008, 0x0030, "TM");
        public static readonly DicomTag SeriesTime = D(0x0008, 0x0031, "TM");
        public static readonly DicomTag ContentTime = D(0x0008, 0x0033, "TM");
        public static readonly DicomTag AccessionNumber = D(0x0008, 0x0050, "SH");
        public static readonly DicomTag QueryRetrieveLevel = D(0x0008, 0x0052, "CS");
        public static readonly DicomTag Modality = D(0x0008, 0x0060, "CS");
        public static readonly DicomTag ModalitiesInStudy = D(0x0008, 0x0061, "CS");
        public static readonly DicomTag Manufacturer = D(0x0008, 0x0070, "LO");
        public static readonly DicomTag InstitutionName = D(0x0008, 0x0080, "LO");
        public static readonly DicomTag ReferringPhysicianName = D(0x0008, 0x0090, "PN");
        public static readonly DicomTag CodeValue = D(0x0008, 0x0100, "SH");
        public static readonly DicomTag CodingSchemeDesignator = D(0x0008, 0x0102, "SH");
        public static readonly DicomTag CodeMeaning = D(0x0008, 0x0104, "LO");
        public static readonly DicomTag StationName = D(0x0008, 0x1010, "SH");
        public static readonly DicomTag StudyDescription = D(0x0008, 0x1030, "LO");
        public static readonly DicomTag SeriesDescription = D(0x0008, 0x103E, "LO");
        public static readonly DicomTag OperatorsName = D(0x0008, 0x1070, "PN");
        public static readonly DicomTag ManufacturerModelName = D(0x0008, 0x1090, "LO");
        public static readonly DicomTag ReferencedPerformedProcedureStepSequence = D(0x0008, 0x1111, "SQ");
        public static readonly DicomTag ReferencedSeriesSequence = D(0x0008, 0x1115, "SQ");
        public static readonly DicomTag ReferencedImageSequence = D(0x0008, 0x1140, "SQ");
        public static readonly DicomTag ReferencedSOPClassUID = D(0x0008, 0x1150, "UI");
        public static readonly DicomTag ReferencedSOPInstanceUID = D(0x0008, 0x1155, "UI");
        public static readonly DicomTag PatientName = D(0x0010, 0x0010, "PN");
        public static readonly DicomTag PatientID = D(0x0010, 0x0020, "LO");
        public static readonly DicomTag PatientBirthDate = D(0x0010, 0x0030, "DA");
        public static readonly DicomTag PatientSex = D(0x0010, 0x0040, "CS");
        public static readonly DicomTag OtherPatientNames = D(0x0010, 0x1001, "PN");
        public static readonly DicomTag OtherPatientIDsSequence = D(0x0010, 0x1002, "SQ");
        public static readonly DicomTag PatientAge = D(0x0010, 0x1010, "AS");
        public static readonly DicomTag PatientAddress = D(0x0010, 0x1040, "LO");
        public static readonly DicomTag PatientMotherBirthName = D(0x0010, 0x1060, "PN");
        public static readonly DicomTag PatientTelephoneNumbers = D(0x0010, 0x2154, "SH");
        public static readonly DicomTag PatientSpeciesDescription = D(0x0010, 0x2201, "LO");
        public static readonly DicomTag PatientSpeciesCodeSequence = D(0x0010, 0x2202, "SQ");
        public static readonly DicomTag PatientSexNeutered = D(0x0010, 0x2203, "CS");
        public static readonly DicomTag PatientBreedDescription = D(0x0010, 0x2292, "LO");
        public static readonly DicomTag PatientBreedCodeSequence = D(0x0010, 0x2293, "SQ");
        public static readonly DicomTag BreedRegistrationSequence = D(0x0010, 0x2294, "SQ");
        public static readonly DicomTag ResponsiblePerson = D(0x0010, 0x2297, "PN");
        public static readonly DicomTag ResponsiblePersonRole = D(0x0010, 0x2298, "CS");
        public static readonly DicomTag ResponsibleOrganization = D(0x0010, 0x2299, "LO");
        public static readonly DicomTag PatientIdentityRemoved = D(0x0012, 0x0062, "CS");
        public static readonly DicomTag DeidentificationMethod = D(0x0012, 0x0063, "LO");
        public static readonly DicomTag DeidentificationMethodCodeSequence = D(0x0012, 0x0064, "SQ");
        public static readonly DicomTag SliceThickness = D(0x0018, 0x0050, "DS");
        public static readonly DicomTag DeviceSerialNumber = D(0x0018, 0x1000, "LO");
        public static readonly DicomTag ProtocolName = D(0x0018, 0x1030, "LO");
        public static readonly DicomTag ImagerPixelSpacing = D(0x0018, 0x1164, "DS");
        public static readonly DicomTag SequenceOfUltrasoundRegions = D(0x0018, 0x6011, "SQ");
        public static readonly DicomTag RegionDataType = D(0x0018, 0x6014, "US");
        public static readonly DicomTag PhysicalUnitsXDirection = D(0x0018, 0x6024, "US");
        public static readonly DicomTag PhysicalUnitsYDirection = D(0x0018, 0x6026, "US");
        public static readonly DicomTag PhysicalDeltaX = D(0x0018, 0x602C, "FD");
        public static readonly DicomTag PhysicalDeltaY = D(0x0018, 0x602E, "FD");
        public static readonly DicomTag DiffusionBValue = D(0x0018, 0x9087, "FD");
        public static readonly DicomTag StudyInstanceUID = D(0x0020, 0x000D, "UI");
        public static readonly DicomTag SeriesInstanceUID = D(0x0020, 0x000E, "UI");
        public static readonly DicomTag StudyID = D(0x0020, 0x0010, "SH");
        public static readonly DicomTag SeriesNumber = D(0x0020, 0x0011, "IS");
        public static readonly DicomTag InstanceNumber = D(0x0020, 0x0013, "IS");
        public static readonly DicomTag PatientOrientation = D(0x0020, 0x0020, "CS");
        public static readonly DicomTag ImagePositionPatient = D(0x0020, 0x0032, "DS");
        public static readonly DicomTag ImageOrientationPatient = D(0x0020, 0x0037, "DS");
        public static readonly DicomTag FrameOfReferenceUID = D(0x0020, 0x0052, "UI");
        public static readonly DicomTag SliceLocation = D(0x0020, 0x1041, "DS");
        public static readonly DicomTag NumberOfStudyRelatedSeries = D(0x0020, 0x1206, "IS");
        public static readonly DicomTag NumberOfStudyRelatedInstances = D(0x0020, 0x1208, "IS");
        public static readonly DicomTag NumberOfSeriesRelatedInstances = D(0x0020, 0x1209, "IS");
        public static readonly DicomTag PlanePositionSequence = D(0x0020, 0x9113, "SQ");
        public static readonly DicomTag PlaneOrientationSequence = D(0x0020, 0x9116, "SQ");
        public static readonly DicomTag SamplesPerPixel = D(0x0028, 0x0002, "US");
        public static readonly DicomTag PhotometricInterpretation = D(0x0028, 0x0004, "CS");
        public static readonly DicomTag PlanarConfiguration = D(0x0028, 0x0006, "US");
        public static readonly DicomTag NumberOfFrames = D(0x0028, 0x0008, "IS");
        public static readonly DicomTag Rows = D(0x0028, 0x0010, "US");
        public static readonly DicomTag Columns = D(0x0028, 0x0011, "US");
        public static readonly DicomTag PixelSpacing = D(0x0028, 0x0030, "DS");
        public static readonly DicomTag BitsAllocated = D(0x0028, 0x0100, "US");
        public static readonly DicomTag BitsStored = D(0x0028, 0x0101, "US");
        public static readonly DicomTag PixelRepresentation = D(0x0028, 0x0103, "US");
        public static readonly DicomTag BurnedInAnnotation = D(0x0028, 0x0301, "CS");
        public static readonly DicomTag WindowCenter = D(0x0028, 0x1050, "DS");
        public static readonly DicomTag WindowWidth = D(0x0028, 0x1051, "DS");
        public static readonly DicomTag RescaleIntercept = D(0x0028, 0x1052, "DS");
        public static readonly DicomTag RescaleSlope = D(0x0028, 0x1053, "DS");
        public static readonly DicomTag RescaleType = D(0x0028, 0x1054, "LO");
        public static readonly DicomTag RedPaletteColorLookupTableDescriptor = D(0x0028, 0x1101, "US");
        public static readonly DicomTag GreenPaletteColorLookupTableDescriptor = D(0x0028, 0x1102, "US");
        public static readonly DicomTag BluePaletteColorLookupTableDescriptor = D(0x0028, 0x1103, "US");
        public static readonly DicomTag RedPaletteColorLookupTableData = D(0x0028, 0x1201, "OW");
        public static readonly DicomTag GreenPaletteColorLookupTableData = D(0x0028, 0x1202, "OW");
        public static readonly DicomTag BluePaletteColorLookupTableData = D(0x0028, 0x1203, "OW");
        public static readonly DicomTag LossyImageCompression = D(0x0028, 0x2110, "CS");
        public static readonly DicomTag SoftcopyVOILUTSequence = D(0x0028, 0x3110, "SQ");
        public static readonly DicomTag PixelMeasuresSequence = D(0x0028, 0x9110, "SQ");
        public static readonly DicomTag RelationshipType = D(0x0040, 0xA010, "CS");
        public static readonly DicomTag ValueType = D(0x0040, 0xA040, "CS");
        public static readonly DicomTag ConceptNameCodeSequence = D(0x0040, 0xA043, "SQ");
        public static readonly DicomTag ContinuityOfContent = D(0x0040, 0xA050, "CS");
        public static readonly DicomTag PersonName = D(0x0040, 0xA123, "PN");
        public static readonly DicomTag TextValue = D(0x0040, 0xA160, "UT");
        public static readonly DicomTag PerformedProcedureCodeSequence = D(0x0040, 0xA372, "SQ");
        public static readonly DicomTag CompletionFlag = D(0x0040, 0xA491, "CS");
        public static readonly DicomTag VerificationFlag = D(0x0040, 0xA493, "CS");
        public static readonly DicomTag ContentSequence = D(0x0040, 0xA730, "SQ");
        public static readonly DicomTag GraphicAnnotationSequence = D(0x0070, 0x0001, "SQ");
        public static readonly DicomTag GraphicLayer = D(0x0070, 0x0002, "CS");
        public static readonly DicomTag BoundingBoxAnnotationUnits = D(0x0070, 0x0003, "CS");
        public static readonly DicomTag AnchorPointAnnotationUnits = D(0x0070, 0x0004, "CS");
        public static readonly DicomTag GraphicAnnotationUnits = D(0x0070, 0x0005, "CS");
        public static readonly DicomTag UnformattedTextValue = D(0x0070, 0x0006, "ST");
        public static readonly DicomTag TextObjectSequence = D(0x0070, 0x0008, "SQ");
        public static readonly DicomTag GraphicObjectSequence = D(0x0070, 0x0009, "SQ");
        public static readonly DicomTag BoundingBoxTopLeftHandCorner = D(0x0070, 0x0010, "FL");
        public static readonly DicomTag BoundingBoxBottomRightHandCorner = D(0x0070, 0x0011, "FL");
        public static readonly DicomTag BoundingBoxTextHorizontalJustification = D(0x0070, 0x0012, "CS");
        public static readonly DicomTag AnchorPoint = D(0x0070, 0x0014, "FL");
        public static readonly DicomTag AnchorPointVisibility = D(0x0070, 0x0015, "CS");
        public static readonly DicomTag GraphicDimensions = D(0x0070, 0x0020, "US");
        public static readonly DicomTag NumberOfGraphicPoints = D(0x0070, 0x0021, "US");
        public static readonly DicomTag GraphicData = D(0x0070, 0x0022, "FL");
        public static readonly DicomTag GraphicType = D(0x0070, 0x0023, "CS");
        public static readonly DicomTag GraphicFilled = D(0x0070, 0x0024, "CS");
        public static readonly DicomTag DisplayedAreaTopLeftHandCorner = D(0x0070, 0x0052, "SL");
        public static readonly DicomTag DisplayedAreaBottomRightHandCorner = D(0x0070, 0x0053, "SL");
        public static readonly DicomTag DisplayedAreaSelectionSequence = D(0x0070, 0x005A, "SQ");
        public static readonly DicomTag GraphicLayerSequence = D(0x0070, 0x0060, "SQ");
        public static readonly DicomTag GraphicLayerOrder = D(0x0070, 0x0062, "IS");
        public static readonly DicomTag GraphicLayerRecommendedDisplayGrayscaleValue = D(0x0070, 0x0066, "US");
        public static readonly DicomTag ContentLabel = D(0x0070, 0x0080, "CS");
        public static readonly DicomTag ContentDescription = D(0x0070, 0x0081, "LO");
        public static readonly DicomTag PresentationCreationDate = D(0x0070, 0x0082, "DA");
        public static readonly DicomTag PresentationCreationTime = D(0x0070, 0x0083, "TM");
        public static readonly DicomTag ContentCreatorName = D(0x0070, 0x0084, "PN");
        public static readonly DicomTag PresentationSizeMode = D(0x0070, 0x0100, "CS");
        public static readonly DicomTag PresentationPixelSpacing = D(0x0070, 0x0101, "DS");
        public static readonly DicomTag PresentationPixelAspectRatio = D(0x0070, 0x0102, "IS");
        public static readonly DicomTag PresentationLUTShape = D(0x2050, 0x0020, "CS");
        public static readonly DicomTag SharedFunctionalGroupsSequence = D(0x5200, 0x9229, "SQ");
        public static readonly DicomTag PerFrameFunctionalGroupsSequence = D(0x5200, 0x9230, "SQ");
        public static readonly DicomTag FloatPixelData = D(0x7FE0, 0x0008, "OF");
        public static readonly DicomTag DoubleFloatPixelData = D(0x7FE0, 0x0009, "OD");
        public static readonly DicomTag PixelData = D(0x7FE0, 0x0010, "OW");
        public static readonly DicomTag Item = D(0xFFFE, 0xE000, "UN");
        public static readonly DicomTag ItemDelimitationItem = D(0xFFFE, 0xE00D, "UN");
        public static readonly DicomTag SequenceDelimitationItem = D(0xFFFE, 0xE0DD, "UN");
    }

    public sealed class DicomDictionaryEntry
    {
        internal DicomDictionaryEntry(DicomVR vr)
        {
            // This stub always gives exactly one VR. fo-dicom lists every VR a tag allows, such as
            // OB and OW for Pixel Data, which this stub registers as OW only.
            ValueRepresentations = new[] { vr };
        }

        public DicomVR[] ValueRepresentations { get; }
    }

    /// <summary>The creator string that owns a block of private elements.</summary>
    public sealed class DicomPrivateCreator
    {
        internal DicomPrivateCreator(string creator)
        {
            Creator = creator;
        }

        public string Creator { get; }
        public override string ToString() => Creator;
    }

    public sealed class DicomDictionary
    {
        private static readonly Dictionary<uint, DicomVR> Vrs = new Dictionary<uint, DicomVR>();
        private readonly Dictionary<string, DicomPrivateCreator> creators = new Dictionary<string, DicomPrivateCreator>();

        public static DicomDictionary Default { get; } = new DicomDictionary();

        public DicomPrivateCreator GetPrivateCreator(string creator)
        {
            lock (creators)
            {
                if (!creators.TryGetValue(creator, out var pc)) creators[creator] = pc = new DicomPrivateCreator(creator);
                return pc;
            }
        }

        internal static void Register(DicomTag tag, DicomVR vr) => Vrs[(uint)tag.GetHashCode()] = vr;

        /// <summary>The dictionary VR; group lengths are UL, private creators LO, anything unknown UN.</summary>
        internal static DicomVR GetVR(DicomTag tag)
        {
            _ = DicomTag.PixelData; // makes sure the tag table is registered
            if (Vrs.TryGetValue((uint)tag.GetHashCode(), out var vr)) return vr;
            if (tag.Element == 0) return DicomVR.UL;
            if (tag.IsPrivate && tag.Element >= 0x10 && tag.Element <= 0xFF) return DicomVR.LO;
            return DicomVR.UN;
        }
    }
}
