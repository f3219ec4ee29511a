// Part of the replacement of fo-dicom (stand-in, see README): an association's negotiated state
// (PS3.8 7.1.1, PS3.7 D.3.3): AE titles, presentation contexts with results and roles, maximum PDU and
// the asynchronous operations window; plus the enums of A-ASSOCIATE-RJ and A-ABORT.
namespace FellowOakDicom.Network
{
    public sealed class DicomAssociation
    {
        public string CallingAE { get; internal set; }
        public string CalledAE { get; internal set; }

        public IEnumerable<DicomPresentationContext> PresentationContexts => Contexts;

        internal List<DicomPresentationContext> Contexts { get; } = new List<DicomPresentationContext>();

        /// <summary>Largest P-DATA-TF variable field this side accepts (sent as user information).</summary>
        internal uint MaximumPduLength { get; set; } = 16384;

        /// <summary>Largest P-DATA-TF variable field the peer accepts; 0 means no limit.</summary>
        internal uint PeerMaximumPduLength { get; set; }

        internal int MaxAsyncOpsInvoked { get; set; } = 1;
        internal int MaxAsyncOpsPerformed { get; set; } = 1;
        internal string RemoteImplementationClassUid { get; set; }
    }

    /// <summary>Result of a presentation context (PS3.8 9.3.3.2).</summary>
    public enum DicomPresentationContextResult : byte
    {
        Accept = 0,
        RejectUserReject = 1,
        RejectNoReason = 2,
        RejectAbstractSyntaxNotSupported = 3,
        RejectTransferSyntaxesNotSupported = 4,
        Proposed = 255
    }

    /// <summary>A-ASSOCIATE-RJ fields (PS3.8 9.3.4).</summary>
    public enum DicomRejectResult : byte
    {
        Permanent = 1,
        Transient = 2
    }

    public enum DicomRejectSource : byte
    {
        ServiceUser = 1,
        ServiceProviderACSE = 2,
        ServiceProviderPresentation = 3
    }

    /// <summary>Reason codes as sent on the wire; their meaning depends on the source (PS3.8 9.3.4).</summary>
    public enum DicomRejectReason : byte
    {
        NoReasonGiven = 1,
        ApplicationContextNotSupported = 2,
        CallingAENotRecognized = 3,
        CalledAENotRecognized = 7
    }

    /// <summary>A-ABORT fields (PS3.8 9.3.8).</summary>
    public enum DicomAbortSource : byte
    {
        ServiceUser = 0,
        Unknown = 1,
        ServiceProvider = 2
    }

    public enum DicomAbortReason : byte
    {
        NotSpecified = 0,
        UnrecognizedPDU = 1,
        UnexpectedPDU = 2,
        UnrecognizedPDUParameter = 4,
        UnexpectedPDUParameter = 5,
        InvalidPDUParameter = 6
    }

    /// <summary>The association was refused with A-ASSOCIATE-RJ.</summary>
    public class DicomAssociationRejectedException : Exception
    {
        public DicomAssociationRejectedException(DicomRejectResult result, DicomRejectSource source, DicomRejectReason reason)
            : base($"Association rejected [result: {result}; source: {source}; reason: {ReasonText(source, (byte)reason)}]")
        {
            RejectResult = result;
            RejectSource = source;
            RejectReason = reason;
        }

        public DicomRejectResult RejectResult { get; }
        public DicomRejectSource RejectSource { get; }
        public DicomRejectReason RejectReason { get; }

        private static string ReasonText(DicomRejectSource source, byte reason) => source switch
        {
            DicomRejectSource.ServiceUser => reason switch
            {
                2 => "application context name not supported",
                3 => "calling AE title not recognized",
                7 => "called AE title not recognized",
                _ => "no reason given"
            },
            DicomRejectSource.ServiceProviderACSE => reason == 2 ? "protocol version not supported" : "no reason given",
            _ => reason == 1 ? "temporary congestion" : reason == 2 ? "local limit exceeded" : "no reason given"
        };
    }

    /// <summary>The association ended with A-ABORT, or the connection was lost while it was open.</summary>
    public class DicomAssociationAbortedException : Exception
    {
        public DicomAssociationAbortedException(DicomAbortSource source, DicomAbortReason reason, Exception inner = null)
            : base($"Association aborted [source: {source}; reason: {reason}]", inner)
        {
            AbortSource = source;
            AbortReason = reason;
        }

        public DicomAbortSource AbortSource { get; }
        public DicomAbortReason AbortReason { get; }
    }

    /// <summary>A protocol error on the DICOM upper layer (malformed PDU or message).</summary>
    internal sealed class DicomNetworkException : Exception
    {
        public DicomNetworkException(string message) : base(message)
        {
        }
    }
}
