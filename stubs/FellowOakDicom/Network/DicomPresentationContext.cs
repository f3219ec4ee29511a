// Part of the replacement of fo-dicom (stand-in, see README): a presentation context (PS3.8 7.1.1.13,
// 9.3.2.2 and 9.3.3.2) with its proposed syntaxes, its result and the SCU/SCP role selection (PS3.7 D.3.3.4).
namespace FellowOakDicom.Network
{
    public sealed class DicomPresentationContext
    {
        internal byte ID { get; set; }
        internal string AbstractSyntaxUid { get; set; }
        internal List<string> ProposedSyntaxUids { get; } = new List<string>();
        internal DicomPresentationContextResult Result { get; set; } = DicomPresentationContextResult.Proposed;
        internal string AcceptedSyntaxUid { get; set; }

        /// <summary>Role selection proposed or agreed for this abstract syntax; null when not negotiated.</summary>
        internal bool? ScuRole { get; set; }
        internal bool? ScpRole { get; set; }

        public DicomUID AbstractSyntax => AbstractSyntaxUid == null ? null : new DicomUID(AbstractSyntaxUid);

        internal DicomTransferSyntax AcceptedTransferSyntax => AcceptedSyntaxUid == null ? null : DicomTransferSyntax.Parse(AcceptedSyntaxUid);

        /// <summary>The transfer syntaxes proposed for this context, in the requestor's order.</summary>
        public IEnumerable<DicomTransferSyntax> GetTransferSyntaxes() => ProposedSyntaxUids.Select(DicomTransferSyntax.Parse);

        public void SetResult(DicomPresentationContextResult result)
        {
            Result = result;
            if (result == DicomPresentationContextResult.Accept && AcceptedSyntaxUid == null)
                AcceptedSyntaxUid = ProposedSyntaxUids.FirstOrDefault();
        }

        /// <summary>Accepts the context with one of <paramref name="accepted"/> that was proposed: the first of
        /// <paramref name="accepted"/> when <paramref name="scpPriority"/>, else the requestor's first choice.</summary>
        public void AcceptTransferSyntaxes(DicomTransferSyntax[] accepted, bool scpPriority)
        {
            var acceptable = (accepted ?? Array.Empty<DicomTransferSyntax>()).Select(ts => ts.UID.UID).ToList();
            string choice = scpPriority
                ? acceptable.FirstOrDefault(ProposedSyntaxUids.Contains)
                : ProposedSyntaxUids.FirstOrDefault(acceptable.Contains);
            if (choice == null)
            {
                Result = DicomPresentationContextResult.RejectTransferSyntaxesNotSupported;
                return;
            }
            AcceptedSyntaxUid = choice;
            Result = DicomPresentationContextResult.Accept;
        }

        /// <summary>A context in which the requestor proposes to act as SCP of <paramref name="abstractSyntax"/>
        /// (storage sub-operations of C-GET, PS3.4 C.4.3).</summary>
        public static DicomPresentationContext GetScpRolePresentationContext(DicomUID abstractSyntax, params DicomTransferSyntax[] transferSyntaxes)
        {
            var pc = new DicomPresentationContext { AbstractSyntaxUid = abstractSyntax.UID, ScuRole = false, ScpRole = true };
            pc.ProposedSyntaxUids.AddRange(transferSyntaxes.Select(ts => ts.UID.UID).Distinct());
            return pc;
        }
    }
}
