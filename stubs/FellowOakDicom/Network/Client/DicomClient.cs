// Part of the replacement of fo-dicom (stand-in, see README): the association requestor. It opens one
// association for the queued requests (PS3.8 7.1), sends them within the negotiated asynchronous
// operations window, raises each response, serves the C-STORE sub-operations of C-GET on the same
// association (PS3.4 C.4.3) and releases (PS3.8 7.2) or aborts (7.3) at the end.
using System.Net.Security;
using System.Net.Sockets;

namespace FellowOakDicom.Network.Client
{
    public enum DicomClientCancellationMode
    {
        /// <summary>Send A-ABORT and close at once.</summary>
        ImmediatelyAbortAssociation,

        /// <summary>Send A-RELEASE-RQ and wait briefly for the reply before closing.</summary>
        ImmediatelyReleaseAssociation
    }

    public sealed class DicomClientOptions
    {
        /// <summary>How long to wait for A-ASSOCIATE-AC or -RJ after the request (the ARTIM timer, PS3.8 9.1.5).</summary>
        public int AssociationRequestTimeoutInMs { get; set; } = 5000;
    }

    public interface IDicomClient
    {
        DicomServiceOptions ServiceOptions { get; }
        DicomClientOptions ClientOptions { get; }

        /// <summary>Contexts proposed besides those of the queued requests (SCP role for C-GET).</summary>
        IList<DicomPresentationContext> AdditionalPresentationContexts { get; }

        /// <summary>Handles C-STORE requests the peer sends on this association (C-GET sub-operations).</summary>
        Func<DicomCStoreRequest, Task<DicomCStoreResponse>> OnCStoreRequest { get; set; }

        void NegotiateAsyncOps(int invoked, int performed);

        Task AddRequestAsync(DicomRequest request);

        /// <summary>Sends every queued request on one association; completes after the last final response
        /// and the release. Throws <see cref="DicomAssociationRejectedException"/>,
        /// <see cref="DicomAssociationAbortedException"/>, <see cref="SocketException"/>,
        /// <see cref="TimeoutException"/> or <see cref="OperationCanceledException"/>.</summary>
        Task SendAsync(CancellationToken cancellationToken = default,
            DicomClientCancellationMode cancellationMode = DicomClientCancellationMode.ImmediatelyAbortAssociation);
    }

    public static class DicomClientFactory
    {
        public static IDicomClient Create(string host, int port, bool useTls, string callingAe, string calledAe)
            => new DicomClient(host, port, useTls, callingAe, calledAe);
    }

    internal sealed class DicomClient : IDicomClient
    {
        private static int lastMessageId;

        private readonly string host, callingAe, calledAe;
        private readonly int port;
        private readonly bool useTls;
        private readonly List<DicomRequest> queued = new List<DicomRequest>();
        private int asyncInvoked = 1, asyncPerformed = 1;

        public DicomClient(string host, int port, bool useTls, string callingAe, string calledAe)
        {
            this.host = host;
            this.port = port;
            this.useTls = useTls;
            this.callingAe = callingAe;
            this.calledAe = calledAe;
        }

        public DicomServiceOptions ServiceOptions { get; } = new DicomServiceOptions();
        public DicomClientOptions ClientOptions { get; } = new DicomClientOptions();
        public IList<DicomPresentationContext> AdditionalPresentationContexts { get; } = new List<DicomPresentationContext>();
        public Func<DicomCStoreRequest, Task<DicomCStoreResponse>> OnCStoreRequest { get; set; }

        public void NegotiateAsyncOps(int invoked, int performed)
        {
            asyncInvoked = invoked;
            asyncPerformed = performed;
        }

        public Task AddRequestAsync(DicomRequest request)
        {
            lock (queued) queued.Add(request);
            return Task.CompletedTask;
        }

        public async Task SendAsync(CancellationToken cancellationToken = default,
            DicomClientCancellationMode cancellationMode = DicomClientCancellationMode.ImmediatelyAbortAssociation)
        {
            List<DicomRequest> requests;
            lock (queued)
            {
                requests = queued.ToList();
                queued.Clear();
            }
            if (requests.Count == 0) return;

            using var tcp = new TcpClient();
            ServiceOptions.Apply(tcp);
            await tcp.ConnectAsync(host, port, cancellationToken).ConfigureAwait(false);
            Stream stream = tcp.GetStream();
            if (useTls)
            {
                var ssl = new SslStream(stream, false);
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, cancellationToken).ConfigureAwait(false);
                stream = ssl;
            }

            using var link = new DicomLink(stream);
            var association = Propose(requests);
            bool established = false;
            try
            {
                await NegotiateAsync(link, association, cancellationToken).ConfigureAwait(false);
                established = true;
                await ExchangeAsync(link, association, requests, cancellationToken).ConfigureAwait(false);
                // Every request has its final response; a peer that does not answer the release in time is
                // simply disconnected (ARTIM, PS3.8 9.1.5).
                using var artim = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The wait for the release reply reuses the association request timeout in this
                // stub. fo-dicom has a separate release timeout in its client options.
                artim.CancelAfter(Math.Max(1, ClientOptions.AssociationRequestTimeoutInMs));
                try { await ReleaseAsync(link, artim.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                if (established && cancellationMode == DicomClientCancellationMode.ImmediatelyReleaseAssociation)
                {
                    using var grace = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    try { await ReleaseAsync(link, grace.Token).ConfigureAwait(false); } catch { }
                }
                else
                {
                    await SendAbortAsync(link).ConfigureAwait(false);
                }
                throw;
            }
            catch (Exception ex) when (ex is not DicomAssociationAbortedException and not DicomAssociationRejectedException)
            {
                await SendAbortAsync(link).ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>One context per SOP class and syntax list of the queued requests, then the additional ones;
        /// context IDs are odd numbers (PS3.8 9.3.2.2).</summary>
        private DicomAssociation Propose(List<DicomRequest> requests)
        {
            var association = new DicomAssociation
            {
                CallingAE = callingAe,
                CalledAE = calledAe,
                MaximumPduLength = ServiceOptions.MaxPDULength,
                MaxAsyncOpsInvoked = asyncInvoked,
                MaxAsyncOpsPerformed = asyncPerformed
            };
            foreach (var request in requests)
            {
                var syntaxes = request.ProposedSyntaxUids.ToList();
                if (association.Contexts.Any(c => c.AbstractSyntaxUid == request.SOPClassUID.UID && c.ProposedSyntaxUids.SequenceEqual(syntaxes)))
                    continue;
                var pc = new DicomPresentationContext { AbstractSyntaxUid = request.SOPClassUID.UID };
                pc.ProposedSyntaxUids.AddRange(syntaxes);
                association.Contexts.Add(pc);
            }
            foreach (var extra in AdditionalPresentationContexts)
            {
                var pc = new DicomPresentationContext { AbstractSyntaxUid = extra.AbstractSyntaxUid, ScuRole = extra.ScuRole, ScpRole = extra.ScpRole };
                pc.ProposedSyntaxUids.AddRange(extra.ProposedSyntaxUids);
                association.Contexts.Add(pc);
            }
            if (association.Contexts.Count > 128) throw new DicomNetworkException("More than 128 presentation contexts proposed");
            for (int i = 0; i < association.Contexts.Count; i++) association.Contexts[i].ID = (byte)(2 * i + 1);
            return association;
        }

        private async Task NegotiateAsync(DicomLink link, DicomAssociation association, CancellationToken ct)
        {
            await link.SendAsync(DicomPdu.EncodeAssociate(association, accept: false), ct).ConfigureAwait(false);
            using var timer = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timer.CancelAfter(Math.Max(1, ClientOptions.AssociationRequestTimeoutInMs));
            DicomPdu pdu;
            try
            {
                (_, pdu) = await link.ReceiveAsync(timer.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new TimeoutException($"No answer to the association request within {ClientOptions.AssociationRequestTimeoutInMs} ms");
            }

            switch (pdu?.Type)
            {
                case DicomPduType.AssociateAccept:
                    DicomPdu.DecodeAssociate(pdu.Body, association);
                    return;
                case DicomPduType.AssociateReject:
                    throw new DicomAssociationRejectedException((DicomRejectResult)pdu.Body[1], (DicomRejectSource)pdu.Body[2], (DicomRejectReason)pdu.Body[3]);
                case DicomPduType.Abort:
                    throw Aborted(pdu);
                case null:
                    throw new DicomAssociationAbortedException(DicomAbortSource.ServiceProvider, DicomAbortReason.NotSpecified);
                default:
                    throw new DicomNetworkException($"Unexpected {pdu.Type} in answer to the association request");
            }
        }

        private async Task ExchangeAsync(DicomLink link, DicomAssociation association, List<DicomRequest> requests, CancellationToken ct)
        {
            var waiting = new Queue<DicomRequest>(requests);
            var outstanding = new Dictionary<ushort, DicomRequest>();
            // The negotiated window (1 when the acceptor left the sub-item out); 0 means no limit (PS3.7 D.3.3.3).
            int window = new[] { association.MaxAsyncOpsInvoked, association.MaxAsyncOpsPerformed }
                .Select(n => n <= 0 ? int.MaxValue : n).Min();

            while (waiting.Count > 0 || outstanding.Count > 0)
            {
                while (waiting.Count > 0 && outstanding.Count < window)
                {
                    var request = waiting.Dequeue();
                    var pc = FindContext(association, request);
                    if (pc == null)
                    {
                        // The acceptor refused every context for this SOP class, so the request cannot be sent.
                        Deliver(request, new DicomCommandSet().Set(DicomCommandSet.Status, (ushort)0x0122), null);
                        continue;
                    }
                    request.MessageID = (ushort)Interlocked.Increment(ref lastMessageId);
                    var command = request.BuildCommand();
                    byte[] data = request.Dataset == null ? null : DicomDataSetCodec.Encode(request.Dataset, pc.AcceptedTransferSyntax);
                    outstanding[request.MessageID] = request;
                    await link.SendMessageAsync(pc.ID, command, data, association.PeerMaximumPduLength, ct).ConfigureAwait(false);
                }
                if (outstanding.Count == 0) break;

                var (message, pdu) = await link.ReceiveAsync(ct).ConfigureAwait(false);
                if (message == null)
                {
                    if (pdu?.Type == DicomPduType.ReleaseRequest)
                    {
                        await link.SendAsync(DicomPdu.Empty(DicomPduType.ReleaseResponse), ct).ConfigureAwait(false);
                        throw new DicomAssociationAbortedException(DicomAbortSource.ServiceProvider, DicomAbortReason.UnexpectedPDU);
                    }
                    throw pdu == null
                        ? new DicomAssociationAbortedException(DicomAbortSource.ServiceProvider, DicomAbortReason.NotSpecified)
                        : pdu.Type == DicomPduType.Abort ? Aborted(pdu)
                        : new DicomNetworkException($"Unexpected {pdu.Type} during the association");
                }

                var context = association.Contexts.FirstOrDefault(c => c.ID == message.PresentationContextId);
                var syntax = context?.AcceptedTransferSyntax ?? DicomTransferSyntax.ImplicitVRLittleEndian;
                var dataset = message.DataSet == null ? null : DicomDataSetCodec.Decode(message.DataSet, syntax);
                var field = message.Command.Field;
                if (field == DicomCommandField.CStoreRequest)
                {
                    var store = new DicomCStoreRequest(message.Command, dataset, syntax, association.CalledAE);
                    DicomCStoreResponse response;
                    try
                    {
                        response = OnCStoreRequest == null
                            ? new DicomCStoreResponse(store, DicomStatus.Lookup(0x0124))
                            : await OnCStoreRequest(store).ConfigureAwait(false);
                    }
                    catch
                    {
                        response = new DicomCStoreResponse(store, DicomStatus.ProcessingFailure);
                    }
                    await link.SendMessageAsync(message.PresentationContextId, response.Command, null, association.PeerMaximumPduLength, ct).ConfigureAwait(false);
                }
                else if (((ushort)field & 0x8000) != 0)
                {
                    ushort id = message.Command.GetUShort(DicomCommandSet.RespondedToId);
                    if (!outstanding.TryGetValue(id, out var request)) continue;
                    var status = Deliver(request, message.Command, dataset);
                    if (status.State != DicomState.Pending) outstanding.Remove(id);
                }
                else
                {
                    // Any other request from the acceptor: "unrecognized operation" (PS3.7 C.5.6).
                    var reply = new DicomCommandSet()
                        .Set(DicomCommandSet.CommandField, (ushort)((ushort)field | 0x8000))
                        .Set(DicomCommandSet.RespondedToId, message.Command.GetUShort(DicomCommandSet.MessageId))
                        .Set(DicomCommandSet.DataSetType, DicomCommandSet.NoDataSet)
                        .Set(DicomCommandSet.Status, (ushort)0x0211);
                    await link.SendMessageAsync(message.PresentationContextId, reply, null, association.PeerMaximumPduLength, ct).ConfigureAwait(false);
                }
            }
        }

        /// <summary>Raises the request's response event; a failing handler does not end the association.</summary>
        private static DicomStatus Deliver(DicomRequest request, DicomCommandSet command, DicomDataset dataset)
        {
            var status = DicomStatus.Lookup(command.GetUShort(DicomCommandSet.Status));
            try { request.Respond(command, dataset); } catch { }
            return status;
        }

        /// <summary>An accepted context for the request's SOP class, preferring one this side proposed for it
        /// without a role selection.</summary>
        private static DicomPresentationContext FindContext(DicomAssociation association, DicomRequest request)
            => association.Contexts
                .Where(c => c.Result == DicomPresentationContextResult.Accept && c.AbstractSyntaxUid == request.SOPClassUID.UID)
                .OrderBy(c => c.ScpRole == true ? 1 : 0)
                .FirstOrDefault();

        private static async Task ReleaseAsync(DicomLink link, CancellationToken ct)
        {
            await link.SendAsync(DicomPdu.Empty(DicomPduType.ReleaseRequest), ct).ConfigureAwait(false);
            while (true)
            {
                var (message, pdu) = await link.ReceiveAsync(ct).ConfigureAwait(false);
                if (message != null) continue;
                if (pdu == null || pdu.Type == DicomPduType.ReleaseResponse) return;
                if (pdu.Type == DicomPduType.Abort) throw Aborted(pdu);
            }
        }

        private static async Task SendAbortAsync(DicomLink link)
        {
            using var grace = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            try { await link.SendAsync(DicomPdu.Short(DicomPduType.Abort, 0, (byte)DicomAbortSource.ServiceUser, 0), grace.Token).ConfigureAwait(false); }
            catch { }
        }

        private static DicomAssociationAbortedException Aborted(DicomPdu pdu)
            => new DicomAssociationAbortedException((DicomAbortSource)pdu.Body[2], (DicomAbortReason)pdu.Body[3]);
    }
}
