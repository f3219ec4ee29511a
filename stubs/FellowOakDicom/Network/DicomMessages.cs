// Part of the replacement of fo-dicom (stand-in, see README): DIMSE-C requests and responses (PS3.7
// section 9.1-9.3): C-ECHO, C-FIND, C-MOVE, C-GET and C-STORE, their command sets and identifiers.
using FellowOakDicom.IO;

namespace FellowOakDicom.Network
{
    public abstract class DicomRequest
    {
        private protected DicomRequest(DicomCommandField field, DicomUID sopClass, DicomPriority priority)
        {
            CommandField = field;
            SOPClassUID = sopClass;
            Priority = priority;
        }

        /// <summary>The identifier or the data set sent with the request; null when there is none.</summary>
        public DicomDataset Dataset { get; set; }

        /// <summary>Affected SOP Class UID; it also chooses the presentation context.</summary>
        internal DicomUID SOPClassUID { get; set; }

        internal DicomCommandField CommandField { get; }
        internal DicomPriority Priority { get; }
        internal ushort MessageID { get; set; }

        /// <summary>Transfer syntaxes proposed for this request's context: uncompressed little endian.</summary>
        internal virtual IEnumerable<string> ProposedSyntaxUids => new[]
        {
            DicomTransferSyntax.ExplicitVRLittleEndian.UID.UID, DicomTransferSyntax.ImplicitVRLittleEndian.UID.UID
        };

        internal virtual DicomCommandSet BuildCommand()
        {
            var command = new DicomCommandSet()
                .Set(DicomCommandSet.AffectedSopClass, SOPClassUID.UID)
                .Set(DicomCommandSet.CommandField, (ushort)CommandField)
                .Set(DicomCommandSet.MessageId, MessageID)
                .Set(DicomCommandSet.DataSetType, Dataset == null ? DicomCommandSet.NoDataSet : (ushort)0x0000);
            if (CommandField != DicomCommandField.CEchoRequest) command.Set(DicomCommandSet.Priority, (ushort)Priority);
            return command;
        }

        /// <summary>Builds the response from a received command and data set, and raises the request's event.</summary>
        internal abstract DicomResponse Respond(DicomCommandSet command, DicomDataset dataset);

        internal static DicomDataset Identifier(DicomQueryRetrieveLevel level, string study = null, string series = null, string instance = null)
        {
            var ds = new DicomDataset();
            ds.AddOrUpdate(DicomTag.QueryRetrieveLevel, level.ToString().ToUpperInvariant());
            if (study != null) ds.AddOrUpdate(DicomTag.StudyInstanceUID, study);
            if (series != null) ds.AddOrUpdate(DicomTag.SeriesInstanceUID, series);
            if (instance != null) ds.AddOrUpdate(DicomTag.SOPInstanceUID, instance);
            return ds;
        }

        internal static DicomQueryRetrieveLevel LevelOf(string series, string instance)
            => instance != null ? DicomQueryRetrieveLevel.Image : series != null ? DicomQueryRetrieveLevel.Series : DicomQueryRetrieveLevel.Study;
    }

    public abstract class DicomResponse
    {
        private protected DicomResponse(DicomCommandSet command, DicomDataset dataset)
        {
            Command = command;
            Dataset = dataset;
            Status = command == null ? null : DicomStatus.Lookup(command.GetUShort(DicomCommandSet.Status));
        }

        public DicomStatus Status { get; private protected set; }

        /// <summary>The data set returned with the response (a C-FIND match); null when there is none.</summary>
        public DicomDataset Dataset { get; }

        internal DicomCommandSet Command { get; }
    }

    public sealed class DicomCEchoRequest : DicomRequest
    {
        public delegate void ResponseDelegate(DicomCEchoRequest request, DicomCEchoResponse response);

        public ResponseDelegate OnResponseReceived;

        public DicomCEchoRequest() : base(DicomCommandField.CEchoRequest, DicomUID.Verification, DicomPriority.Medium)
        {
        }

        internal override DicomResponse Respond(DicomCommandSet command, DicomDataset dataset)
        {
            var response = new DicomCEchoResponse(command);
            OnResponseReceived?.Invoke(this, response);
            return response;
        }
    }

    public sealed class DicomCEchoResponse : DicomResponse
    {
        internal DicomCEchoResponse(DicomCommandSet command) : base(command, null)
        {
        }
    }

    public sealed class DicomCFindRequest : DicomRequest
    {
        public delegate void ResponseDelegate(DicomCFindRequest request, DicomCFindResponse response);

        public ResponseDelegate OnResponseReceived;

        public DicomCFindRequest(DicomQueryRetrieveLevel level) : this(level, DicomPriority.Medium)
        {
        }

        public DicomCFindRequest(DicomQueryRetrieveLevel level, DicomPriority priority)
            : base(DicomCommandField.CFindRequest, DicomUID.StudyRootQueryRetrieveInformationModelFind, priority)
        {
            Dataset = Identifier(level);
        }

        internal override DicomResponse Respond(DicomCommandSet command, DicomDataset dataset)
        {
            var response = new DicomCFindResponse(command, dataset);
            OnResponseReceived?.Invoke(this, response);
            return response;
        }
    }

    public sealed class DicomCFindResponse : DicomResponse
    {
        internal DicomCFindResponse(DicomCommandSet command, DicomDataset dataset) : base(command, dataset)
        {
        }
    }

    public sealed class DicomCMoveRequest : DicomRequest
    {
        public delegate void ResponseDelegate(DicomCMoveRequest request, DicomCMoveResponse response);

        public ResponseDelegate OnResponseReceived;

        public DicomCMoveRequest(string destinationAe, string studyInstanceUid, DicomPriority priority = DicomPriority.Medium)
            : this(destinationAe, studyInstanceUid, null, null, priority)
        {
        }

        public DicomCMoveRequest(string destinationAe, string studyInstanceUid, string seriesInstanceUid, DicomPriority priority = DicomPriority.Medium)
            : this(destinationAe, studyInstanceUid, seriesInstanceUid, null, priority)
        {
        }

        public DicomCMoveRequest(string destinationAe, string studyInstanceUid, string seriesInstanceUid, string sopInstanceUid, DicomPriority priority = DicomPriority.Medium)
            : base(DicomCommandField.CMoveRequest, DicomUID.StudyRootQueryRetrieveInformationModelMove, priority)
        {
            DestinationAE = destinationAe;
            Dataset = Identifier(LevelOf(seriesInstanceUid, sopInstanceUid), studyInstanceUid, seriesInstanceUid, sopInstanceUid);
        }

        internal string DestinationAE { get; }

        internal override DicomCommandSet BuildCommand() => base.BuildCommand().Set(DicomCommandSet.MoveDestination, DestinationAE);

        internal override DicomResponse Respond(DicomCommandSet command, DicomDataset dataset)
        {
            var response = new DicomCMoveResponse(command, dataset);
            OnResponseReceived?.Invoke(this, response);
            return response;
        }
    }

    public sealed class DicomCMoveResponse : DicomResponse
    {
        internal DicomCMoveResponse(DicomCommandSet command, DicomDataset dataset) : base(command, dataset)
        {
        }

        /// <summary>Sub-operation counts (0000,1020)-(0000,1022).</summary>
        public int Remaining => Command.GetUShort(DicomCommandSet.Remaining);
        public int Completed => Command.GetUShort(DicomCommandSet.Completed);
        /// <summary>
        /// This stub has no Warnings count for (0000,1023), which fo-dicom's DicomCMoveResponse
        /// exposes next to Remaining, Completed and Failures.
        /// </summary>
        public int Failures => Command.GetUShort(DicomCommandSet.Failed);
    }

    public sealed class DicomCGetRequest : DicomRequest
    {
        public delegate void ResponseDelegate(DicomCGetRequest request, DicomCGetResponse response);

        public ResponseDelegate OnResponseReceived;

        public DicomCGetRequest(string studyInstanceUid, DicomPriority priority = DicomPriority.Medium)
            : this(studyInstanceUid, null, null, priority)
        {
        }

        public DicomCGetRequest(string studyInstanceUid, string seriesInstanceUid, DicomPriority priority = DicomPriority.Medium)
            : this(studyInstanceUid, seriesInstanceUid, null, priority)
        {
        }

        public DicomCGetRequest(string studyInstanceUid, string seriesInstanceUid, string sopInstanceUid, DicomPriority priority = DicomPriority.Medium)
            : base(DicomCommandField.CGetRequest, DicomUID.StudyRootQueryRetrieveInformationModelGet, priority)
        {
            Dataset = Identifier(LevelOf(seriesInstanceUid, sopInstanceUid), studyInstanceUid, seriesInstanceUid, sopInstanceUid);
        }

        internal override DicomResponse Respond(DicomCommandSet command, DicomDataset dataset)
        {
            var response = new DicomCGetResponse(command, dataset);
            OnResponseReceived?.Invoke(this, response);
            return response;
        }
    }

    public sealed class DicomCGetResponse : DicomResponse
    {
        internal DicomCGetResponse(DicomCommandSet command, DicomDataset dataset) : base(command, dataset)
        {
        }

        /// <summary>Sub-operation counts (0000,1020)-(0000,1022).</summary>
        public int Remaining => Command.GetUShort(DicomCommandSet.Remaining);
        public int Completed => Command.GetUShort(DicomCommandSet.Completed);
        /// <summary>
        /// This stub has no Warnings count for (0000,1023), which fo-dicom's DicomCGetResponse
        /// exposes next to Remaining, Completed and Failures.
        /// </summary>
        public int Failures => Command.GetUShort(DicomCommandSet.Failed);
    }

    public sealed class DicomCStoreRequest : DicomRequest
    {
        public delegate void ResponseDelegate(DicomCStoreRequest request, DicomCStoreResponse response);

        public ResponseDelegate OnResponseReceived;

        /// <summary>A C-STORE of <paramref name="file"/>; the SOP class and instance come from its data set.</summary>
        public DicomCStoreRequest(DicomFile file, DicomPriority priority = DicomPriority.Medium)
            : base(DicomCommandField.CStoreRequest, file.Dataset.GetSingleValue<DicomUID>(DicomTag.SOPClassUID), priority)
        {
            File = file;
            Dataset = file.Dataset;
            SOPInstanceUID = file.Dataset.GetSingleValue<string>(DicomTag.SOPInstanceUID);
        }

        /// <summary>A C-STORE received on an association: the data set in the context's syntax, wrapped in a
        /// file whose meta information names that syntax, the SOP and the sending AE (PS3.10 7.1).</summary>
        internal DicomCStoreRequest(DicomCommandSet command, DicomDataset dataset, DicomTransferSyntax syntax, string callingAe)
            : base(DicomCommandField.CStoreRequest, new DicomUID(command.GetString(DicomCommandSet.AffectedSopClass)),
                (DicomPriority)command.GetUShort(DicomCommandSet.Priority))
        {
            MessageID = command.GetUShort(DicomCommandSet.MessageId);
            SOPInstanceUID = command.GetString(DicomCommandSet.AffectedSopInstance);
            Dataset = dataset;
            File = new DicomFile(dataset);
            File.FileMetaInfo.TransferSyntax = syntax;
            File.FileMetaInfo.MediaStorageSOPClassUID = SOPClassUID;
            File.FileMetaInfo.MediaStorageSOPInstanceUID = new DicomUID(SOPInstanceUID);
            File.FileMetaInfo.SourceApplicationEntityTitle = callingAe;
        }

        public DicomFile File { get; }

        internal string SOPInstanceUID { get; }

        /// <summary>The file's own transfer syntax; an uncompressed file may also go as uncompressed little endian.</summary>
        internal override IEnumerable<string> ProposedSyntaxUids
        {
            get
            {
                var own = File.FileMetaInfo?.TransferSyntax ?? Dataset.InternalTransferSyntax;
                if (own == null) return base.ProposedSyntaxUids;
                return own.IsEncapsulated ? new[] { own.UID.UID } : new[] { own.UID.UID }.Concat(base.ProposedSyntaxUids).Distinct();
            }
        }

        internal override DicomCommandSet BuildCommand() => base.BuildCommand().Set(DicomCommandSet.AffectedSopInstance, SOPInstanceUID);

        internal override DicomResponse Respond(DicomCommandSet command, DicomDataset dataset)
        {
            var response = new DicomCStoreResponse(command);
            OnResponseReceived?.Invoke(this, response);
            return response;
        }
    }

    public sealed class DicomCStoreResponse : DicomResponse
    {
        internal DicomCStoreResponse(DicomCommandSet command) : base(command, null)
        {
        }

        public DicomCStoreResponse(DicomCStoreRequest request, DicomStatus status)
            : base(new DicomCommandSet()
                .Set(DicomCommandSet.AffectedSopClass, request.SOPClassUID?.UID)
                .Set(DicomCommandSet.CommandField, (ushort)DicomCommandField.CStoreResponse)
                .Set(DicomCommandSet.RespondedToId, request.MessageID)
                .Set(DicomCommandSet.DataSetType, DicomCommandSet.NoDataSet)
                .Set(DicomCommandSet.Status, status.Code)
                .Set(DicomCommandSet.AffectedSopInstance, request.SOPInstanceUID), null)
        {
            Status = status;
        }
    }

    /// <summary>Encodes and decodes DIMSE data sets in a presentation context's transfer syntax.</summary>
    internal static class DicomDataSetCodec
    {
        public static byte[] Encode(DicomDataset dataset, DicomTransferSyntax syntax) => DicomDatasetWriter.ToBytes(dataset, syntax);

        public static DicomDataset Decode(byte[] bytes, DicomTransferSyntax syntax) => DicomDatasetReader.Read(bytes, syntax);
    }
}
