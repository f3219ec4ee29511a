// Part of the replacement of fo-dicom (stand-in, see README): the upper-layer PDUs of PS3.8 section 9.3
// (A-ASSOCIATE-RQ/AC/RJ, P-DATA-TF, A-RELEASE-RQ/RP, A-ABORT) and their reading and writing on a stream.
using System.Buffers.Binary;
using System.Text;

namespace FellowOakDicom.Network
{
    /// <summary>PDU types (PS3.8 9.3.1).</summary>
    internal enum DicomPduType : byte
    {
        AssociateRequest = 0x01,
        AssociateAccept = 0x02,
        AssociateReject = 0x03,
        Data = 0x04,
        ReleaseRequest = 0x05,
        ReleaseResponse = 0x06,
        Abort = 0x07
    }

    /// <summary>One PDU read off the wire: its type and its variable field.</summary>
    internal sealed class DicomPdu
    {
        internal const string ApplicationContextName = "1.2.840.10008.3.1.1.1";
        internal static readonly string ImplementationClassUid = DicomUID.ImplementationClassUID.UID;
        internal const string ImplementationVersion = "SYNEREN_NET_1";

        public DicomPduType Type;
        public byte[] Body;

        /// <summary>Reads one PDU; returns null when the peer closed the connection between PDUs.</summary>
        public static async Task<DicomPdu> ReadAsync(Stream stream, CancellationToken ct)
        {
            var header = new byte[6];
            if (!await ReadFullyAsync(stream, header, ct, allowEof: true)) return null;
            uint length = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(2));
            if (header[0] < 1 || header[0] > 7 || length > 64 * 1024 * 1024)
                throw new DicomNetworkException($"Unrecognized PDU (type 0x{header[0]:X2}, length {length})");
            var body = new byte[length];
            await ReadFullyAsync(stream, body, ct, allowEof: false);
            return new DicomPdu { Type = (DicomPduType)header[0], Body = body };
        }

        private static async Task<bool> ReadFullyAsync(Stream stream, byte[] buffer, CancellationToken ct, bool allowEof)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = await stream.ReadAsync(buffer.AsMemory(read), ct).ConfigureAwait(false);
                if (n == 0)
                {
                    if (allowEof && read == 0) return false;
                    throw new EndOfStreamException("The peer closed the connection in the middle of a PDU.");
                }
                read += n;
            }
            return true;
        }

        public static byte[] Frame(DicomPduType type, byte[] body)
        {
            var pdu = new byte[6 + body.Length];
            pdu[0] = (byte)type;
            BinaryPrimitives.WriteUInt32BigEndian(pdu.AsSpan(2), (uint)body.Length);
            body.CopyTo(pdu, 6);
            return pdu;
        }

        /// <summary>A-ASSOCIATE-RJ (9.3.4) or A-ABORT (9.3.8): two reserved bytes then three one-byte fields.</summary>
        public static byte[] Short(DicomPduType type, byte a, byte b, byte c) => Frame(type, new byte[] { 0, a, b, c });

        public static byte[] Empty(DicomPduType type) => Frame(type, new byte[4]);

        /// <summary>A-ASSOCIATE-RQ or -AC from the negotiation state of <paramref name="association"/>.</summary>
        public static byte[] EncodeAssociate(DicomAssociation association, bool accept)
        {
            var w = new MemoryStream();
            w.WriteByte(0); w.WriteByte(1); // protocol version 1
            w.WriteByte(0); w.WriteByte(0);
            w.Write(AeBytes(association.CalledAE));
            w.Write(AeBytes(association.CallingAE));
            w.Write(new byte[32]);
            Item(w, 0x10, Encoding.ASCII.GetBytes(ApplicationContextName));
            foreach (var pc in association.Contexts)
            {
                var p = new MemoryStream();
                p.WriteByte(pc.ID);
                p.WriteByte(0);
                p.WriteByte(accept ? (byte)pc.Result : (byte)0);
                p.WriteByte(0);
                if (accept)
                {
                    // An acceptor returns exactly one transfer syntax sub-item; it is not
                    // significant when the context is rejected (9.3.3.2).
                    Item(p, 0x40, Encoding.ASCII.GetBytes(pc.AcceptedSyntaxUid ?? pc.ProposedSyntaxUids.FirstOrDefault() ?? "1.2.840.10008.1.2"));
                }
                else
                {
                    Item(p, 0x30, Encoding.ASCII.GetBytes(pc.AbstractSyntaxUid));
                    foreach (var ts in pc.ProposedSyntaxUids) Item(p, 0x40, Encoding.ASCII.GetBytes(ts));
                }
                Item(w, accept ? (byte)0x21 : (byte)0x20, p.ToArray());
            }

            var u = new MemoryStream();
            var max = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(max, association.MaximumPduLength);
            Item(u, 0x51, max);
            Item(u, 0x52, Encoding.ASCII.GetBytes(ImplementationClassUid));
            if (association.MaxAsyncOpsInvoked != 1 || association.MaxAsyncOpsPerformed != 1)
            {
                var ops = new byte[4];
                BinaryPrimitives.WriteUInt16BigEndian(ops, (ushort)association.MaxAsyncOpsInvoked);
                BinaryPrimitives.WriteUInt16BigEndian(ops.AsSpan(2), (ushort)association.MaxAsyncOpsPerformed);
                Item(u, 0x53, ops);
            }
            // SCP/SCU role selection (PS3.7 D.3.3.4), one sub-item per abstract syntax.
            foreach (var pc in association.Contexts.Where(c => c.ScpRole.HasValue || c.ScuRole.HasValue)
                         .GroupBy(c => c.AbstractSyntaxUid).Select(g => g.First()))
            {
                if (accept && pc.Result != DicomPresentationContextResult.Accept) continue;
                var uid = Encoding.ASCII.GetBytes(pc.AbstractSyntaxUid);
                var r = new byte[4 + uid.Length];
                BinaryPrimitives.WriteUInt16BigEndian(r, (ushort)uid.Length);
                uid.CopyTo(r, 2);
                r[2 + uid.Length] = pc.ScuRole == true ? (byte)1 : (byte)0;
                r[3 + uid.Length] = pc.ScpRole == true ? (byte)1 : (byte)0;
                Item(u, 0x54, r);
            }
            Item(u, 0x55, Encoding.ASCII.GetBytes(ImplementationVersion));
            Item(w, 0x50, u.ToArray());
            return Frame(accept ? DicomPduType.AssociateAccept : DicomPduType.AssociateRequest, w.ToArray());
        }

        /// <summary>Reads an A-ASSOCIATE-RQ into a new association, or applies an A-ASSOCIATE-AC to
        /// the association that proposed it.</summary>
        public static DicomAssociation DecodeAssociate(byte[] body, DicomAssociation proposed)
        {
            bool accept = proposed != null;
            var a = proposed ?? new DicomAssociation();
            if (body.Length < 68) throw new DicomNetworkException("A-ASSOCIATE PDU too short");
            if (!accept)
            {
                a.CalledAE = Encoding.ASCII.GetString(body, 4, 16).Trim();
                a.CallingAE = Encoding.ASCII.GetString(body, 20, 16).Trim();
            }
            int pos = 68;
            bool sawAsyncOps = false;
            while (pos + 4 <= body.Length)
            {
                byte type = body[pos];
                int len = BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(pos + 2));
                int start = pos + 4, end = Math.Min(body.Length, start + len);
                pos = start + len;
                if (type == 0x20 && !accept)
                {
                    var pc = new DicomPresentationContext { ID = body[start] };
                    ForEachSubItem(body, start + 4, end, (t, s, l) =>
                    {
                        string uid = Uid(body, s, l);
                        if (t == 0x30) pc.AbstractSyntaxUid = uid;
                        else if (t == 0x40) pc.ProposedSyntaxUids.Add(uid);
                    });
                    a.Contexts.Add(pc);
                }
                else if (type == 0x21 && accept)
                {
                    var pc = a.Contexts.FirstOrDefault(c => c.ID == body[start]);
                    if (pc == null) continue;
                    pc.Result = (DicomPresentationContextResult)body[start + 2];
                    ForEachSubItem(body, start + 4, end, (t, s, l) =>
                    {
                        if (t == 0x40) pc.AcceptedSyntaxUid = Uid(body, s, l);
                    });
                }
                else if (type == 0x50)
                {
                    ForEachSubItem(body, start, end, (t, s, l) =>
                    {
                        if (t == 0x51 && l >= 4) a.PeerMaximumPduLength = BinaryPrimitives.ReadUInt32BigEndian(body.AsSpan(s));
                        else if (t == 0x53 && l >= 4)
                        {
                            sawAsyncOps = true;
                            a.MaxAsyncOpsInvoked = BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(s));
                            a.MaxAsyncOpsPerformed = BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(s + 2));
                        }
                        else if (t == 0x54 && l >= 2)
                        {
                            int ul = BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(s));
                            if (l < 4 + ul) return;
                            string uid = Uid(body, s + 2, ul);
                            foreach (var pc in a.Contexts.Where(c => c.AbstractSyntaxUid == uid))
                            {
                                pc.ScuRole = body[s + 2 + ul] == 1;
                                pc.ScpRole = body[s + 3 + ul] == 1;
                            }
                        }
                        else if (t == 0x52) a.RemoteImplementationClassUid = Uid(body, s, l);
                    });
                }
            }
            // Without the asynchronous operations sub-item both sides work synchronously (PS3.7 D.3.3.3).
            if (!sawAsyncOps)
            {
                a.MaxAsyncOpsInvoked = 1;
                a.MaxAsyncOpsPerformed = 1;
            }
            return a;
        }

        private static void ForEachSubItem(byte[] body, int pos, int end, Action<byte, int, int> visit)
        {
            while (pos + 4 <= end)
            {
                byte type = body[pos];
                int len = BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(pos + 2));
                if (pos + 4 + len > end) break;
                visit(type, pos + 4, len);
                pos += 4 + len;
            }
        }

        private static string Uid(byte[] body, int start, int length) => Encoding.ASCII.GetString(body, start, length).TrimEnd('\0', ' ');

        private static void Item(Stream w, byte type, byte[] value)
        {
            w.WriteByte(type);
            w.WriteByte(0);
            w.WriteByte((byte)(value.Length >> 8));
            w.WriteByte((byte)value.Length);
            w.Write(value);
        }

        private static byte[] AeBytes(string ae)
        {
            var bytes = Enumerable.Repeat((byte)' ', 16).ToArray();
            var text = Encoding.ASCII.GetBytes((ae ?? "").Trim());
            Array.Copy(text, bytes, Math.Min(16, text.Length));
            return bytes;
        }
    }
}
