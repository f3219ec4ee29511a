// Part of the replacement of fo-dicom (stand-in, see README): the association acceptor. A DicomService
// runs one association on an accepted connection: it hands the A-ASSOCIATE-RQ to its provider, sends
// the provider's accept or reject, answers C-STORE (and C-ECHO) requests, and handles release, abort and
// loss of the connection (PS3.8 7.1-7.3, PS3.7 9.1.1 and 9.1.5).
using System.Text;

namespace FellowOakDicom.Network
{
    /// <summary>What a service tells about its association.</summary>
    public interface IDicomServiceProvider
    {
        Task OnReceiveAssociationRequestAsync(DicomAssociation association);
        Task OnReceiveAssociationReleaseRequestAsync();
        void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason);
        void OnConnectionClosed(Exception exception);
    }

    /// <summary>A service that stores what C-STORE requests bring.</summary>
    public interface IDicomCStoreProvider
    {
        Task<DicomCStoreResponse> OnCStoreRequestAsync(DicomCStoreRequest request);

        /// <summary>Called when a data set spooled to <paramref name="tempFileName"/> could not be handled.</summary>
        Task OnCStoreRequestExceptionAsync(string tempFileName, Exception e);
    }

    public abstract class DicomService
    {
        private readonly INetworkStream network;
        private readonly DicomLink link;
        private DicomAssociation association;
        private bool answered, rejected;

        /// <summary>
        /// This stub ignores the encoding, logger and dependencies. fo-dicom uses the encoding for
        /// data sets that name no character set, and logs through the logger.
        /// </summary>
        protected DicomService(INetworkStream stream, Encoding fallbackEncoding, Microsoft.Extensions.Logging.ILogger logger,
            DicomServiceDependencies dependencies)
        {
            network = stream;
            link = new DicomLink(stream.AsStream());
        }

        /// <summary>Options of the server that accepted the connection, read when the association starts.</summary>
        internal DicomServiceOptions Options { get; set; } = new DicomServiceOptions();

        /// <summary>Sends A-ASSOCIATE-AC; contexts the provider left undecided are refused.</summary>
        protected Task SendAssociationAcceptAsync(DicomAssociation association)
        {
            foreach (var pc in association.Contexts.Where(c => c.Result == DicomPresentationContextResult.Proposed))
                pc.Result = DicomPresentationContextResult.RejectAbstractSyntaxNotSupported;
            association.MaximumPduLength = Options.MaxPDULength;
            answered = true;
            return link.SendAsync(DicomPdu.EncodeAssociate(association, accept: true));
        }

        protected Task SendAssociationRejectAsync(DicomRejectResult result, DicomRejectSource source, DicomRejectReason reason)
        {
            answered = rejected = true;
            return link.SendAsync(DicomPdu.Short(DicomPduType.AssociateReject, (byte)result, (byte)source, (byte)reason));
        }

        protected Task SendAssociationReleaseResponseAsync()
            => link.SendAsync(DicomPdu.Empty(DicomPduType.ReleaseResponse));

        /// <summary>Runs the association to its end, then closes the connection.</summary>
        internal async Task RunAsync(CancellationToken ct)
        {
            var provider = (IDicomServiceProvider)this;
            Exception failure = null;
            try
            {
                // The A-ASSOCIATE-RQ must come first, and within the ARTIM time (PS3.8 9.1.5).
                using (var artim = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    artim.CancelAfter(TimeSpan.FromSeconds(30));
                    var (_, first) = await link.ReceiveAsync(artim.Token).ConfigureAwait(false);
                    if (first == null) return;
                    if (first.Type != DicomPduType.AssociateRequest)
                    {
                        await link.SendAsync(DicomPdu.Short(DicomPduType.Abort, 0, (byte)DicomAbortSource.ServiceProvider,
                            (byte)DicomAbortReason.UnexpectedPDU), ct).ConfigureAwait(false);
                        return;
                    }
                    association = DicomPdu.DecodeAssociate(first.Body, null);
                }
                await provider.OnReceiveAssociationRequestAsync(association).ConfigureAwait(false);
                if (!answered) await SendAssociationAcceptAsync(association).ConfigureAwait(false);
                if (rejected) return;

                while (true)
                {
                    var (message, pdu) = await link.ReceiveAsync(ct).ConfigureAwait(false);
                    if (message != null)
                    {
                        await HandleAsync(message).ConfigureAwait(false);
                        continue;
                    }
                    if (pdu == null) return;
                    switch (pdu.Type)
                    {
                        case DicomPduType.ReleaseRequest:
                            await provider.OnReceiveAssociationReleaseRequestAsync().ConfigureAwait(false);
                            return;
                        case DicomPduType.Abort:
                            provider.OnReceiveAbort((DicomAbortSource)pdu.Body[2], (DicomAbortReason)pdu.Body[3]);
                            return;
                        default:
                            await link.SendAsync(DicomPdu.Short(DicomPduType.Abort, 0, (byte)DicomAbortSource.ServiceProvider,
                                (byte)DicomAbortReason.UnexpectedPDU), ct).ConfigureAwait(false);
                            return;
                    }
                }
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            finally
            {
                network.Dispose();
                try { provider.OnConnectionClosed(failure); } catch { }
            }
        }

        private async Task HandleAsync(DicomLinkMessage message)
        {
            var command = message.Command;
            var pc = association.Contexts.FirstOrDefault(c => c.ID == message.PresentationContextId && c.Result == DicomPresentationContextResult.Accept);
            DicomCommandSet reply;
            if (command.Field == DicomCommandField.CStoreRequest && pc != null && this is IDicomCStoreProvider store)
            {
                var syntax = pc.AcceptedTransferSyntax;
                DicomCStoreRequest request = null;
                DicomCStoreResponse response;
                try
                {
                    request = new DicomCStoreRequest(command, DicomDataSetCodec.Decode(message.DataSet ?? Array.Empty<byte>(), syntax), syntax, association.CallingAE);
                    response = await store.OnCStoreRequestAsync(request).ConfigureAwait(false);
                }
                catch
                {
                    response = null;
                }
                reply = response?.Command ?? Reply(command, 0x0110);
            }
            else if (command.Field == DicomCommandField.CEchoRequest && pc != null)
            {
                reply = Reply(command, 0x0000);
            }
            else
            {
                // No context for it, or an operation this service does not offer (PS3.7 C.5.4, C.5.6).
                reply = Reply(command, pc == null ? (ushort)0x0122 : (ushort)0x0211);
            }
            await link.SendMessageAsync(message.PresentationContextId, reply, null, association.PeerMaximumPduLength).ConfigureAwait(false);
        }

        private static DicomCommandSet Reply(DicomCommandSet request, ushort status) => new DicomCommandSet()
            .Set(DicomCommandSet.AffectedSopClass, request.GetString(DicomCommandSet.AffectedSopClass))
            .Set(DicomCommandSet.CommandField, (ushort)((ushort)request.Field | 0x8000))
            .Set(DicomCommandSet.RespondedToId, request.GetUShort(DicomCommandSet.MessageId))
            .Set(DicomCommandSet.DataSetType, DicomCommandSet.NoDataSet)
            .Set(DicomCommandSet.Status, status)
            .Set(DicomCommandSet.AffectedSopInstance, request.GetString(DicomCommandSet.AffectedSopInstance));
    }
}
