// Part of the replacement of fo-dicom (stand-in, see README): the DICOMDIR of a file-set
// (PS3.3 F.3, F.5; PS3.10 8): PATIENT/STUDY/SERIES/IMAGE records linked by byte offsets.
using FellowOakDicom.IO;

namespace FellowOakDicom.Media
{
    /// <summary>
    /// In fo-dicom, DicomDirectory derives from DicomFile and AddFile returns the entry it added.
    /// This stub is not a DicomFile, AddFile returns nothing, and a file exists only when Save
    /// builds one.
    /// </summary>
    public class DicomDirectory
    {
        private readonly List<Record> patients = new List<Record>();
        private readonly DicomTransferSyntax syntax;
        private readonly DicomUID instance = DicomUID.Generate();

        public DicomDirectory(bool explicitVr = true)
        {
            syntax = explicitVr ? DicomTransferSyntax.ExplicitVRLittleEndian : DicomTransferSyntax.ImplicitVRLittleEndian;
        }

        /// <summary>Adds the file under <paramref name="referencedFileId"/> (components separated by '\').</summary>
        public void AddFile(DicomFile file, string referencedFileId)
        {
            var ds = file.Dataset;
            string sopInstance = ds.GetSingleValue<string>(DicomTag.SOPInstanceUID);
            var patient = Find(patients, "PATIENT", ds.GetSingleValueOrDefault(DicomTag.PatientID, "") + "\0" + ds.GetSingleValueOrDefault(DicomTag.PatientName, ""),
                ds, DicomTag.PatientID, DicomTag.PatientName);
            var study = Find(patient.Children, "STUDY", ds.GetSingleValue<string>(DicomTag.StudyInstanceUID), ds,
                DicomTag.StudyInstanceUID, DicomTag.StudyDate, DicomTag.StudyTime, DicomTag.StudyDescription, DicomTag.AccessionNumber, DicomTag.StudyID);
            var series = Find(study.Children, "SERIES", ds.GetSingleValue<string>(DicomTag.SeriesInstanceUID), ds,
                DicomTag.SeriesInstanceUID, DicomTag.Modality, DicomTag.SeriesNumber);

            string modality = ds.GetSingleValueOrDefault(DicomTag.Modality, "");
            var image = Find(series.Children, modality == "SR" ? "SR" : modality == "PR" ? "PRESENTATION" : "IMAGE", sopInstance, ds, DicomTag.InstanceNumber);
            image.Keys.Add(DicomTag.ReferencedFileID, referencedFileId.Split('\\'));
            image.Keys.Add(DicomTag.ReferencedSOPClassUIDInFile,
                file.FileMetaInfo?.MediaStorageSOPClassUID?.UID ?? ds.GetSingleValue<string>(DicomTag.SOPClassUID));
            image.Keys.Add(DicomTag.ReferencedSOPInstanceUIDInFile, sopInstance);
            image.Keys.Add(DicomTag.ReferencedTransferSyntaxUIDInFile, ds.InternalTransferSyntax.UID.UID);
        }

        /// <summary>Writes the DICOMDIR; offsets are counted from the first byte of the file.</summary>
        public void Save(string path)
        {
            var records = new List<Record>();
            void Flatten(List<Record> level)
            {
                for (int i = 0; i < level.Count; i++)
                {
                    level[i].Next = i + 1 < level.Count ? level[i + 1] : null;
                    records.Add(level[i]);
                    Flatten(level[i].Children);
                }
            }
            Flatten(patients);

            // Offsets are fixed-size, so one layout pass with zeros gives every record's position.
            var file = Build(records);
            long sequenceBytes = 12 + 8 + records.Sum(r => 16 + (long)DicomDatasetWriter.ToBytes(r.Dataset, syntax).Length);
            using (var ms = new MemoryStream())
            {
                file.Save(ms);
                long position = ms.Length - sequenceBytes + 12;
                foreach (var r in records)
                {
                    r.Offset = (uint)position;
                    position += 16 + DicomDatasetWriter.ToBytes(r.Dataset, syntax).Length;
                }
            }
            Build(records).Save(path);
        }

        private DicomFile Build(List<Record> records)
        {
            foreach (var r in records)
            {
                r.Dataset.AddOrUpdate(DicomTag.OffsetOfTheNextDirectoryRecord, r.Next?.Offset ?? 0u);
                r.Dataset.AddOrUpdate(DicomTag.OffsetOfReferencedLowerLevelDirectoryEntity, r.Children.Count > 0 ? r.Children[0].Offset : 0u);
            }
            var root = new DicomDataset
            {
                { DicomTag.SOPClassUID, DicomUID.MediaStorageDirectoryStorage },
                { DicomTag.FileSetID, "" },
                { DicomTag.OffsetOfTheFirstDirectoryRecordOfTheRootDirectoryEntity, patients.Count > 0 ? patients[0].Offset : 0u },
                { DicomTag.OffsetOfTheLastDirectoryRecordOfTheRootDirectoryEntity, patients.Count > 0 ? patients[^1].Offset : 0u },
                { DicomTag.FileSetConsistencyFlag, (ushort)0 },
                new DicomSequence(DicomTag.DirectoryRecordSequence, records.Select(r => r.Dataset).ToArray()),
            };
            root.InternalTransferSyntax = syntax;
            var file = new DicomFile(root);
            file.FileMetaInfo.MediaStorageSOPInstanceUID = instance;
            root.Remove(DicomTag.SOPClassUID);
            return file;
        }

        private static Record Find(List<Record> level, string type, string key, DicomDataset source, params DicomTag[] keys)
        {
            var record = level.FirstOrDefault(r => r.Key == key);
            if (record != null) return record;
            record = new Record { Key = key };
            record.Keys.Add(DicomTag.OffsetOfTheNextDirectoryRecord, 0u);
            record.Keys.Add(DicomTag.RecordInUseFlag, (ushort)0xFFFF);
            record.Keys.Add(DicomTag.OffsetOfReferencedLowerLevelDirectoryEntity, 0u);
            record.Keys.Add(DicomTag.DirectoryRecordType, type);
            foreach (var tag in keys.Prepend(DicomTag.SpecificCharacterSet))
            {
                var item = source.GetDicomItem<DicomItem>(tag);
                if (item != null) record.Keys.Add(item);
                else if (tag != DicomTag.SpecificCharacterSet) record.Keys.Add(tag, "");
            }
            level.Add(record);
            return record;
        }

        private sealed class Record
        {
            public string Key;
            public readonly DicomDataset Keys = new DicomDataset();
            public readonly List<Record> Children = new List<Record>();
            public Record Next;
            public uint Offset;
            public DicomDataset Dataset => Keys;
        }
    }
}
