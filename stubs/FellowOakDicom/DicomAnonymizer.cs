// Part of the replacement of fo-dicom (stand-in, see README): de-identification by the Basic
// Application Level Confidentiality Profile of PS3.15 Annex E (Table E.1-1), with the Retain
// Patient Characteristics option; UIDs are replaced the same way for every file of one instance.
namespace FellowOakDicom
{
    public class DicomAnonymizer
    {
        // Tag (ggggeeee) and action: X remove, Z empty, U new UID; C and S are kept with
        // RetainPatientChars, else C is removed and S emptied.
        private const string BasicProfile =
            "00080014U 00080018U 00080020Z 00080021X 00080022X 00080023Z 00080024X 00080025X 0008002AX 00080030Z " +
            "00080031X 00080032X 00080033Z 00080050Z 00080080X 00080081X 00080082X 00080090Z 00080092X 00080094X " +
            "00080096X 00080201X 00081010X 00081030X 0008103EX 00081040X 00081048X 00081049X 00081050X 00081052X " +
            "00081060X 00081062X 00081070X 00081072X 00081080X 00081084X 00081110X 00081111X 00081120X 00081155U " +
            "00082111X 00083010U 00084000X 00100010Z 00100020Z 00100021X 00100030Z 00100032X 00100040S 00100050X " +
            "00100101X 00101000X 00101001X 00101002X 00101005X 00101010C 00101020C 00101030C 00101040X 00101050X " +
            "00101060X 00101080X 00101081X 00101090X 00102000C 00102110C 00102150X 00102152X 00102154X 00102160C " +
            "00102180X 001021A0C 001021B0X 001021C0C 001021D0X 001021F0X 00102203C 00102297X 00102299X 00104000X " +
            "00181000X 00181004X 00181030X 0018700AX 00189424X 0020000DU 0020000EU 00200010Z 00200052U 00200200U " +
            "00204000X 00209161U 00209164U 00281199U 00281214U 00321032X 00321060X 00324000X 00380010X 00380300X " +
            "00380400X 00380500C 00400006X 00400241X 00400242X 00400243X 00400244X 00400245X 00400253X 00400254X " +
            "00400275X 00401001X 0040A123Z 0040A124U 0040A730X 00700084Z 00880140U 30060024U 04000100X FFFAFFFAX";

        private static readonly Dictionary<DicomTag, char> Actions = BasicProfile.Split(' ').ToDictionary(
            a => new DicomTag(Convert.ToUInt16(a.Substring(0, 4), 16), Convert.ToUInt16(a.Substring(4, 4), 16)), a => a[8]);

        private readonly Dictionary<string, string> uidMap = new Dictionary<string, string>();

        public DicomAnonymizer(SecurityProfile profile)
        {
            Profile = profile;
        }

        public SecurityProfile Profile { get; }

        /// <summary>De-identifies the dataset and points the meta information at the new SOP instance UID.</summary>
        public void AnonymizeInPlace(DicomFile file)
        {
            AnonymizeInPlace(file.Dataset);
            if (file.FileMetaInfo != null && file.Dataset.TryGetSingleValue(DicomTag.SOPInstanceUID, out string sop))
                file.FileMetaInfo.AddOrUpdate(DicomTag.MediaStorageSOPInstanceUID, sop);
        }

        public void AnonymizeInPlace(DicomDataset dataset)
        {
            Apply(dataset);
            if (Profile.PatientName != null) dataset.AddOrUpdate(DicomTag.PatientName, Profile.PatientName);
            if (Profile.PatientID != null) dataset.AddOrUpdate(DicomTag.PatientID, Profile.PatientID);
        }

        private void Apply(DicomDataset dataset)
        {
            bool retainChars = (Profile.Options & SecurityProfileOptions.RetainPatientChars) != 0;
            foreach (var item in dataset.ToList())
            {
                // Private attributes are removed by the basic profile.
                if (item.Tag.IsPrivate)
                {
                    dataset.Remove(item.Tag);
                    continue;
                }
                if (!Actions.TryGetValue(item.Tag, out char action))
                {
                    if (item is DicomSequence nested) foreach (var child in nested.Items) Apply(child);
                    continue;
                }
                switch (action)
                {
                    case 'C' or 'S' when retainChars:
                        break;
                    case 'X':
                    case 'C':
                        dataset.Remove(item.Tag);
                        break;
                    case 'Z':
                    case 'S':
                        if (item is DicomSequence) dataset.AddOrUpdate(new DicomSequence(item.Tag));
                        else dataset.AddOrUpdate(DicomElement.Create(item.Tag, ((DicomElement)item).ValueRepresentation, Array.Empty<string>()));
                        break;
                    case 'U':
                        if (item is DicomElement element && element.ValueRepresentation == DicomVR.UI)
                            dataset.AddOrUpdate(item.Tag, element.GetValues<string>().Select(MapUid).ToArray());
                        break;
                }
            }
        }

        private string MapUid(string uid)
        {
            lock (uidMap)
            {
                if (!uidMap.TryGetValue(uid, out var mapped)) uidMap[uid] = mapped = DicomUID.Generate().UID;
                return mapped;
            }
        }

        public class SecurityProfile
        {
            private SecurityProfile(SecurityProfileOptions options)
            {
                Options = options;
            }

            public SecurityProfileOptions Options { get; }

            /// <summary>Replacement Patient's Name; null keeps the profile's empty value.</summary>
            public string PatientName { get; set; }

            /// <summary>Replacement Patient ID; null keeps the profile's empty value.</summary>
            public string PatientID { get; set; }

            /// <summary>The built-in PS3.15 table; a custom profile stream is not read.</summary>
            public static SecurityProfile LoadProfile(Stream stream, SecurityProfileOptions options) => new SecurityProfile(options);
        }

        [Flags]
        public enum SecurityProfileOptions
        {
            BasicProfile = 1,
            RetainPatientChars = 32,
        }
    }
}
