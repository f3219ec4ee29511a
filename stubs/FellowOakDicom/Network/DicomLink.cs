// Part of the replacement of fo-dicom (stand-in, see README): one transport connection of the DICOM upper
// layer. It sends PDUs, splits DIMSE messages into P-DATA-TF fragments no larger than the peer's maximum
// PDU (PS3.8 9.3.5, annex E) and joins received fragments back into command and data set.
namespace FellowOakDicom.Network
{
    /// <summary>A complete DIMSE message: the command set and the data set bytes (null when absent).</summary>
    internal sealed class DicomLinkMessage
    {
        public byte PresentationContextId;
        public DicomCommandSet Command;
        public byte[] DataSet;
    }

    internal sealed class DicomLink : IDisposable
    {
        private readonly Stream stream;
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        private readonly Queue<DicomLinkMessage> ready = new Queue<DicomLinkMessage>();
        private MemoryStream command = new MemoryStream(), data = new MemoryStream();
        private DicomCommandSet current;

        public DicomLink(Stream stream)
        {
            this.stream = stream;
        }

        public async Task SendAsync(byte[] pdu, CancellationToken ct = default)
        {
            await sendLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await stream.WriteAsync(pdu, ct).ConfigureAwait(false);
                await stream.FlushAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                sendLock.Release();
            }
        }

        /// <summary>Sends one message; fragments of other messages never come in between.</summary>
        public async Task SendMessageAsync(byte contextId, DicomCommandSet commandSet, byte[] dataSet, uint peerMaxPdu, CancellationToken ct = default)
        {
            // A PDV item adds 6 bytes (length, context ID, control header) to its fragment.
            int maxFragment = peerMaxPdu == 0 ? 1 << 20 : (int)Math.Max(peerMaxPdu, 16) - 6;
            await sendLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await WriteFragmentsAsync(contextId, commandSet.Encode(), true, maxFragment, ct).ConfigureAwait(false);
                if (dataSet != null) await WriteFragmentsAsync(contextId, dataSet, false, maxFragment, ct).ConfigureAwait(false);
                await stream.FlushAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                sendLock.Release();
            }
        }

        private async Task WriteFragmentsAsync(byte contextId, byte[] bytes, bool isCommand, int maxFragment, CancellationToken ct)
        {
            int offset = 0;
            do
            {
                int size = Math.Min(maxFragment, bytes.Length - offset);
                bool last = offset + size == bytes.Length;
                var pdu = new byte[12 + size];
                pdu[0] = (byte)DicomPduType.Data;
                WriteUInt32BigEndian(pdu, 2, (uint)(6 + size));
                WriteUInt32BigEndian(pdu, 6, (uint)(2 + size));
                pdu[10] = contextId;
                pdu[11] = (byte)((isCommand ? 1 : 0) | (last ? 2 : 0));
                Array.Copy(bytes, offset, pdu, 12, size);
                await stream.WriteAsync(pdu, ct).ConfigureAwait(false);
                offset += size;
            }
            while (offset < bytes.Length);
        }

        private static void WriteUInt32BigEndian(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }

        /// <summary>Returns the next complete message, or the next PDU that is not P-DATA-TF, or null when
        /// the connection was closed.</summary>
        public async Task<(DicomLinkMessage Message, DicomPdu Pdu)> ReceiveAsync(CancellationToken ct)
        {
            while (true)
            {
                if (ready.Count > 0) return (ready.Dequeue(), null);
                var pdu = await DicomPdu.ReadAsync(stream, ct).ConfigureAwait(false);
                if (pdu == null) return (null, null);
                if (pdu.Type != DicomPduType.Data) return (null, pdu);
                ReadPdvs(pdu.Body);
            }
        }

        private void ReadPdvs(byte[] body)
        {
            int pos = 0;
            while (pos + 6 <= body.Length)
            {
                int length = (body[pos] << 24) | (body[pos + 1] << 16) | (body[pos + 2] << 8) | body[pos + 3];
                if (length < 2 || pos + 4 + length > body.Length) throw new DicomNetworkException("Malformed PDV item");
                byte contextId = body[pos + 4];
                byte control = body[pos + 5];
                bool isCommand = (control & 1) != 0, last = (control & 2) != 0;
                (isCommand ? command : data).Write(body, pos + 6, length - 2);
                pos += 4 + length;
                if (!last) continue;

                if (isCommand)
                {
                    current = DicomCommandSet.Decode(command.ToArray());
                    command = new MemoryStream();
                    if (current.HasDataSet) continue;
                    ready.Enqueue(new DicomLinkMessage { PresentationContextId = contextId, Command = current });
                }
                else
                {
                    if (current == null) throw new DicomNetworkException("Data set received before its command");
                    ready.Enqueue(new DicomLinkMessage { PresentationContextId = contextId, Command = current, DataSet = data.ToArray() });
                    data = new MemoryStream();
                }
                current = null;
            }
        }

        public void Dispose()
        {
            try { stream.Dispose(); } catch { }
        }
    }
}
