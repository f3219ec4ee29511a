// Part of the replacement of fo-dicom (stand-in, see README): DICOM Part 10 files (PS3.10 7.1):
// preamble, "DICM", the file meta group in explicit VR little endian, then the dataset.
using System.IO.Compression;
using FellowOakDicom.IO;

namespace FellowOakDicom
{
    public enum FileReadOption
    {
        /// <summary>Large values (64 KiB and more) stay in the file and are read when first used.</summary>
        Default,
        ReadAll,
        ReadLargeOnDemand,
        /// <summary>As <see cref="Default"/>: large values remain reachable, read on demand.</summary>
        SkipLargeTags,
    }

    public class DicomFile
    {
        private const int LargeValueSize = 64 * 1024;

        public DicomFile(DicomDataset dataset)
        {
            Dataset = dataset;
            FileMetaInfo = new DicomFileMetaInformation(dataset);
        }

        internal DicomFile(DicomFileMetaInformation meta, DicomDataset dataset)
        {
            Dataset = dataset;
            FileMetaInfo = meta;
        }

        public DicomDataset Dataset { get; }
        public DicomFileMetaInformation FileMetaInfo { get; }

        public static DicomFile Open(string fileName) => Open(fileName, FileReadOption.Default, 0);

        public static DicomFile Open(string fileName, FileReadOption option) => Open(fileName, option, 0);

        /// <summary>Opens a file shared for reading and writing; <paramref name="largeObjectSize"/> 0 means 64 KiB.</summary>
        public static DicomFile Open(string fileName, FileReadOption option, int largeObjectSize)
        {
            using var fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024);
            return Read(fs, option == FileReadOption.ReadAll ? null : fileName, largeObjectSize > 0 ? largeObjectSize : LargeValueSize);
        }

        public static Task<DicomFile> OpenAsync(Stream stream, FileReadOption option = FileReadOption.Default)
        {
            if (stream is MemoryStream)
            {
                try { return Task.FromResult(Read(stream, null, LargeValueSize)); }
                catch (Exception ex) { return Task.FromException<DicomFile>(ex); }
            }
            return Task.Run(() => Read(stream, null, LargeValueSize));
        }

        public void Save(string fileName)
        {
            using var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.Read);
            Save(fs);
        }

        public Task SaveAsync(string fileName) => Task.Run(() => Save(fileName));

        public Task SaveAsync(Stream stream)
        {
            try
            {
                Save(stream);
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }

        /// <summary>Writes preamble, meta group (with its group length) and the dataset in its syntax.</summary>
        internal void Save(Stream stream)
        {
            var syntax = Dataset.InternalTransferSyntax ?? DicomTransferSyntax.ExplicitVRLittleEndian;
            if (!syntax.IsEncapsulated && FileMetaInfo.TransferSyntax is { IsEncapsulated: false } metaSyntax) syntax = metaSyntax;
            FileMetaInfo.TransferSyntax = syntax;
            if (!FileMetaInfo.Contains(DicomTag.FileMetaInformationVersion))
                FileMetaInfo.AddOrUpdate(new DicomOtherByte(DicomTag.FileMetaInformationVersion, 0, 1));
            FileMetaInfo.AddOrUpdate(DicomTag.ImplementationClassUID, DicomUID.ImplementationClassUID.UID);
            FileMetaInfo.AddOrUpdate(DicomTag.ImplementationVersionName, DicomUID.ImplementationVersionName);
            FileMetaInfo.Remove(DicomTag.FileMetaInformationGroupLength);

            var meta = new MemoryStream();
            DicomDatasetWriter.Write(meta, FileMetaInfo, DicomTransferSyntax.ExplicitVRLittleEndian, includeMeta: true);
            var head = new MemoryStream();
            head.Write(new byte[128]);
            head.Write("DICM"u8);
            DicomDatasetWriter.Write(head, new DicomDataset(DicomElement.Create(DicomTag.FileMetaInformationGroupLength, DicomVR.UL, new[] { (uint)meta.Length })),
                DicomTransferSyntax.ExplicitVRLittleEndian, includeMeta: true);
            meta.WriteTo(head);
            head.WriteTo(stream);
            var body = new BufferedStream(stream, 256 * 1024);
            DicomDatasetWriter.Write(body, Dataset, syntax);
            body.Flush();
        }

        private static DicomFile Read(Stream stream, string largeValuesFile, int largeValueSize)
        {
            var reader = new DicomDatasetReader(stream, largeValuesFile, largeValueSize);
            var head = reader.Peek(132);
            DicomFileMetaInformation meta = null;
            bool hasMeta = head.Length >= 132 && head.Slice(128, 4).SequenceEqual("DICM"u8);
            if (hasMeta) reader.Skip(132);
            else if (head.Length >= 4 && head.Slice(0, 4).SequenceEqual("DICM"u8))
            {
                reader.Skip(4);
                hasMeta = true;
            }
            else if (head.Length >= 8 && head[0] == 2 && head[1] == 0)
            {
                hasMeta = true;
            }
            if (hasMeta)
            {
                meta = new DicomFileMetaInformation();
                meta.AddOrUpdate(reader.Read(DicomTransferSyntax.ExplicitVRLittleEndian, tag => tag.Group != 0x0002).ToArray());
            }

            var syntax = meta?.TransferSyntax ?? Detect(reader.Peek(8));
            DicomDataset dataset;
            if (syntax.IsDeflate)
            {
                using var inflated = new DeflateStream(new MemoryStream(reader.ReadToEnd()), CompressionMode.Decompress);
                dataset = new DicomDatasetReader(inflated).Read(syntax);
            }
            else
            {
                dataset = reader.Read(syntax);
            }
            if (meta == null) return new DicomFile(dataset);
            return new DicomFile(meta, dataset);
        }

        /// <summary>The syntax of a dataset that has no meta group, guessed from its first element;
        /// data that does not start like a dataset is refused.</summary>
        private static DicomTransferSyntax Detect(ReadOnlySpan<byte> first)
        {
            if (first.Length < 8) throw new InvalidDataException("Not a DICOM file");
            int group = first[0] | (first[1] << 8);
            bool vrLetters = first[4] >= 'A' && first[4] <= 'Z' && first[5] >= 'A' && first[5] <= 'Z'
                && DicomVR.TryParse(((char)first[4]).ToString() + (char)first[5], out _);
            if (group == 0x0800 && vrLetters) return DicomTransferSyntax.ExplicitVRBigEndian;
            if (group is 0x0002 or 0x0004 or 0x0008 || (group > 0 && group <= 0x0028 && (group & 1) == 0 && vrLetters))
                return vrLetters ? DicomTransferSyntax.ExplicitVRLittleEndian : DicomTransferSyntax.ImplicitVRLittleEndian;
            // Data that is not DICOM gives an InvalidDataException from this stub, where
            // fo-dicom's Open reports an unreadable file as a DicomFileException.
            throw new InvalidDataException("Not a DICOM file");
        }
    }

    /// <summary>The file meta information group (0002,xxxx).</summary>
    public sealed class DicomFileMetaInformation : DicomDataset
    {
        public DicomFileMetaInformation()
        {
        }

        /// <summary>Meta information for a dataset: its SOP class and instance and its syntax.</summary>
        public DicomFileMetaInformation(DicomDataset dataset)
        {
            AddOrUpdate(new DicomOtherByte(DicomTag.FileMetaInformationVersion, 0, 1));
            if (dataset.TryGetSingleValue(DicomTag.SOPClassUID, out string sopClass)) AddOrUpdate(DicomTag.MediaStorageSOPClassUID, sopClass);
            if (dataset.TryGetSingleValue(DicomTag.SOPInstanceUID, out string sopInstance)) AddOrUpdate(DicomTag.MediaStorageSOPInstanceUID, sopInstance);
            TransferSyntax = dataset.InternalTransferSyntax ?? DicomTransferSyntax.ExplicitVRLittleEndian;
            AddOrUpdate(DicomTag.ImplementationClassUID, DicomUID.ImplementationClassUID.UID);
            AddOrUpdate(DicomTag.ImplementationVersionName, DicomUID.ImplementationVersionName);
        }

        /// <summary>The syntax named by (0002,0010), or null when there is none.</summary>
        public DicomTransferSyntax TransferSyntax
        {
            get => TryGetSingleValue(DicomTag.TransferSyntaxUID, out string uid) && uid.Length > 0 ? DicomTransferSyntax.Parse(uid) : null;
            set => AddOrUpdate(DicomTag.TransferSyntaxUID, value.UID.UID);
        }

        public DicomUID MediaStorageSOPClassUID
        {
            get => TryGetSingleValue(DicomTag.MediaStorageSOPClassUID, out DicomUID uid) ? uid : null;
            set => AddOrUpdate(DicomTag.MediaStorageSOPClassUID, value?.UID);
        }

        /// <summary>(0002,0016): the AE title of the sender of a received object.</summary>
        public string SourceApplicationEntityTitle
        {
            get => GetSingleValueOrDefault(DicomTag.SourceApplicationEntityTitle, (string)null);
            set => AddOrUpdate(DicomTag.SourceApplicationEntityTitle, value);
        }

        public DicomUID MediaStorageSOPInstanceUID
        {
            get => TryGetSingleValue(DicomTag.MediaStorageSOPInstanceUID, out DicomUID uid) ? uid : null;
            set => AddOrUpdate(DicomTag.MediaStorageSOPInstanceUID, value?.UID);
        }
    }
}
