// Part of the replacement of fo-dicom (stand-in, see README): options of one side of an association and
// the stream a service runs on.
using System.Net.Sockets;

namespace FellowOakDicom.Network
{
    public sealed class DicomServiceOptions
    {
        /// <summary>Largest P-DATA-TF this side receives, sent in the Maximum Length sub-item (PS3.8 D.1).</summary>
        public uint MaxPDULength { get; set; } = 262144;

        /// <summary>Socket buffer sizes; null keeps the system's default.</summary>
        public int? TcpReceiveBufferSize { get; set; }
        public int? TcpSendBufferSize { get; set; }

        internal void Apply(TcpClient tcp)
        {
            tcp.NoDelay = true;
            if (TcpReceiveBufferSize is int receive) tcp.ReceiveBufferSize = receive;
            if (TcpSendBufferSize is int send) tcp.SendBufferSize = send;
        }
    }

    /// <summary>The transport connection a <see cref="DicomService"/> runs on.</summary>
    public interface INetworkStream : IDisposable
    {
        Stream AsStream();
    }

    /// <summary>Services a <see cref="DicomService"/> may use; nothing is needed beyond its stream.</summary>
    public sealed class DicomServiceDependencies
    {
    }

    internal sealed class DicomTcpStream : INetworkStream
    {
        private readonly TcpClient tcp;
        private readonly Stream stream;

        public DicomTcpStream(TcpClient tcp, Stream stream)
        {
            this.tcp = tcp;
            this.stream = stream;
        }

        public Stream AsStream() => stream;

        public void Dispose()
        {
            try { stream.Dispose(); } catch { }
            tcp.Dispose();
        }
    }
}
