// Part of the replacement of fo-dicom (stand-in, see README): a TCP listener that runs one DicomService
// of the given type per accepted connection, several at once.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FellowOakDicom.Network
{
    /// <summary>
    /// Only Options is exposed in this stub; fo-dicom's IDicomServer also has members such as Port,
    /// IsListening and Exception.
    /// </summary>
    public interface IDicomServer : IDisposable
    {
        /// <summary>Options applied to each association accepted from now on.</summary>
        DicomServiceOptions Options { get; }
    }

    public static class DicomServerFactory
    {
        /// <summary>Starts listening on <paramref name="port"/> on every interface; throws when the port is taken.</summary>
        public static IDicomServer Create<T>(int port) where T : DicomService, IDicomServiceProvider
            => new DicomServer<T>(port);
    }

    internal sealed class DicomServer<T> : IDicomServer where T : DicomService, IDicomServiceProvider
    {
        private readonly TcpListener listener;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();

        public DicomServer(int port)
        {
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            _ = AcceptLoopAsync();
        }

        public DicomServiceOptions Options { get; } = new DicomServiceOptions();

        private async Task AcceptLoopAsync()
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient tcp;
                try
                {
                    tcp = await listener.AcceptTcpClientAsync(stop.Token).ConfigureAwait(false);
                }
                catch (Exception) when (stop.IsCancellationRequested)
                {
                    return;
                }
                catch (SocketException)
                {
                    continue;
                }
                _ = Task.Run(() => ServeAsync(tcp));
            }
        }

        private async Task ServeAsync(TcpClient tcp)
        {
            var stream = new DicomTcpStream(tcp, tcp.GetStream());
            try
            {
                Options.Apply(tcp);
                var service = (T)Activator.CreateInstance(typeof(T), stream, Encoding.Latin1,
                    Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance, new DicomServiceDependencies());
                service.Options = new DicomServiceOptions
                {
                    MaxPDULength = Options.MaxPDULength,
                    TcpReceiveBufferSize = Options.TcpReceiveBufferSize,
                    TcpSendBufferSize = Options.TcpSendBufferSize
                };
                await service.RunAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                stream.Dispose();
            }
        }

        public void Dispose()
        {
            stop.Cancel();
            listener.Stop();
        }
    }
}
