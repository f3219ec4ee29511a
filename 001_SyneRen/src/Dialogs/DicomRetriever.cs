/*
 * Talks to one remote DICOM node described by ClientSettings: it checks the node with C-ECHO,
 * searches studies and series with C-FIND, and downloads a study into a per-study temp folder by
 * C-GET or by C-MOVE to a local C-STORE server. RetrieveStudyAsync wraps RetrieveStudyCoreAsync,
 * which lists the series, plans batches with BuildSeriesBatchesAsync and hands them to
 * RetrieveSeriesBatchesAsync. CStoreService is configured through static members, writes the
 * received instances and keeps the counters that progress reports, stall detection and success
 * checks read. A static flag lets only one retrieval run at a time in the process;
 * FinishServerAsync releases it and raises RetrieveCompleted. What is learned about a server,
 * whether C-GET works and whether only uncompressed transfer succeeds, is cached per host/port/AE
 * key in static dictionaries and partly saved into the stored settings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using FellowOakDicom;
using FellowOakDicom.Network;
using FellowOakDicom.Network.Client;
using Imaging;
using Resources;

namespace Dialogs
{
    /// <summary>
    /// Cliente DICOM contra la SCP remota configurada: C-ECHO, C-FIND de estudios/series
    /// y descarga por C-GET o C-MOVE.
    /// </summary>
    internal sealed partial class DicomRetriever
    {
        /// <summary>
        /// Seconds allowed for each C-ECHO and C-FIND exchange, through a token source linked to
        /// the caller's token. The SOP instance listing uses its own 90 s limit instead. The value
        /// also appears in the timeout error text.
        /// </summary>
        private const int RequestTimeoutSeconds = 8;
        /// <summary>
        /// PDU length for retrieval associations and the local C-STORE server (262144 bytes, 256
        /// KiB). CreateClient enlarges the TCP buffers only when it is asked for exactly this
        /// value.
        /// </summary>
        private const uint DicomMaxPduLen = 262144u;
        /// <summary>
        /// Socket send and receive buffer size paired with the large PDU, used on retrieval clients
        /// and on the local server.
        /// </summary>
        private const int DicomTcpBufferBytes = 262144;

        /// <summary>
        /// Connection settings for the remote node. They are also the source of the per-server key,
        /// and the persisted flags are written into this same object by the Persist methods.
        /// </summary>
        private readonly ClientSettings _settings;
        /// <summary>
        /// Process-wide 0/1 flag for a running retrieval, changed only through Interlocked or
        /// Volatile. RetrieveStudyCoreAsync sets it with CompareExchange and FinishServerAsync
        /// clears it.
        /// </summary>
        private static int _retrieving;
        /// <summary>
        /// Set by RetrieveStudyCoreAsync to the download folder of the running retrieval and
        /// cleared to null by FinishServerAsync. IsActiveStudy compares against it, and volatile
        /// lets readers on other threads see the latest value.
        /// </summary>
        private static volatile string? _activeRetrieveUid;
        /// <summary>
        /// Set by RetrieveStudyCoreAsync when series were listed but nothing was stored with full
        /// transfer syntaxes. RetrieveStudyAsync reads it right afterwards to decide on the
        /// uncompressed retry. It belongs to the instance, unlike the static caches.
        /// </summary>
        private bool _compressedTransferRejected;

        /// <summary>
        /// Message returned by RetrieveStudyCoreAsync, with a null folder, when another retrieval
        /// already holds the global flag.
        /// </summary>
        public static readonly string FallbackLabel = Localizer.Choose(StringTable.FallbackLabelText(), StringTable.FallbackLabelTextAlt());
        /// <summary>
        /// How long FilesStored may stay unchanged before WatchForStallAsync cancels the retrieval.
        /// </summary>
        public static readonly TimeSpan StallTimeout = TimeSpan.FromMinutes(3);

        /// <summary>
        /// Download folders of retrievals that ended with the stop token cancelled, by a stall or
        /// by the caller. FinishServerAsync writes the entries, and this class never removes them.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _abortedRetrievals = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Learned C-GET support per server key. It becomes true after a probe stored files and
        /// false once MarkCGetUnsupported runs. GetCGetSupport consults it only after the explicit
        /// method setting.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _cgetSupport = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// SOP classes offered with an SCP-role presentation context on C-GET associations, so the
        /// remote side can send instances back over the same association.
        /// </summary>
        private static readonly DicomUID[] PreferredStorageClasses =
        {
            DicomUID.CTImageStorage,
            DicomUID.EnhancedCTImageStorage,
            DicomUID.MRImageStorage,
            DicomUID.EnhancedMRImageStorage,
            DicomUID.ComputedRadiographyImageStorage,
            DicomUID.DigitalXRayImageStorageForPresentation,
            DicomUID.DigitalXRayImageStorageForProcessing,
            DicomUID.DigitalMammographyXRayImageStorageForPresentation,
            DicomUID.UltrasoundImageStorage,
            DicomUID.UltrasoundMultiFrameImageStorage,
            DicomUID.SecondaryCaptureImageStorage,
            DicomUID.MultiFrameGrayscaleByteSecondaryCaptureImageStorage,
            DicomUID.MultiFrameGrayscaleWordSecondaryCaptureImageStorage,
            DicomUID.MultiFrameTrueColorSecondaryCaptureImageStorage,
            DicomUID.MultiFrameSingleBitSecondaryCaptureImageStorage,
            DicomUID.XRayAngiographicImageStorage,
            DicomUID.XRayRadiofluoroscopicImageStorage,
            DicomUID.NuclearMedicineImageStorage,
            DicomUID.PositronEmissionTomographyImageStorage,
            DicomUID.VLPhotographicImageStorage,
            DicomUID.VLEndoscopicImageStorage
        };

        /// <summary>
        /// Non-image classes offered the same way, but restricted to Explicit and Implicit VR
        /// Little Endian.
        /// </summary>
        private static readonly DicomUID[] PreferredNonImageStorageClasses =
        {
            DicomUID.GrayscaleSoftcopyPresentationStateStorage,
            DicomUID.KeyObjectSelectionDocumentStorage,
            DicomUID.BasicTextSRStorage,
            DicomUID.EnhancedSRStorage,
            DicomUID.ComprehensiveSRStorage,
            DicomUID.EncapsulatedPDFStorage
        };

        /// <summary>
        /// Server keys for which only uncompressed syntaxes are used. RetrieveStudyAsync adds a key
        /// for its retry and removes it again when that retry fails. The persisted counterpart is
        /// ClientSettings.UncompressedOnlyFor.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _uncompressedOnly = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Último directorio de descarga por estudio.</summary>
        private static readonly ConcurrentDictionary<string, string> _lastDownloadDir
            = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Evento que se dispara cuando termina una descarga C-GET o C-MOVE.
        /// </summary>
        public static event Action<string>? RetrieveCompleted;

        /// <summary>
        /// Evento de progreso durante una descarga C-GET/C-MOVE con el número
        /// de instancias almacenadas hasta el momento.
        /// </summary>
        public static event Action<string, int>? RetrieveProgress;

        /// <summary>
        /// True si hay una descarga C-GET/C-MOVE en curso.
        /// </summary>
        public static bool IsRetrieving => Volatile.Read(ref _retrieving) != 0;

        /// <summary>
        /// True only while a retrieval runs and the given value equals _activeRetrieveUid, ignoring
        /// case. The field is read once into a local so a concurrent clear cannot turn it null
        /// between the check and the comparison.
        /// </summary>
        public static bool IsActiveStudy(string studyInstanceUid)
        {
            var active = _activeRetrieveUid;
            return active != null && string.Equals(active, studyInstanceUid, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Looks up the keys FinishServerAsync writes for stopped retrievals, which are download
        /// folder paths. Matching ignores case.
        /// </summary>
        public static bool IsAbortedRetrieval(string key)
            => _abortedRetrievals.ContainsKey(key);

        /// <summary>
        /// Uses the folder remembered for the study by a retrieval that finished without being
        /// stopped. It returns false if nothing was recorded, the folder is gone, or the folder
        /// holds no file matching the StringTable pattern at any depth.
        /// </summary>
        public static bool HasRetrievedFiles(string studyInstanceUid)
        {
            if (!_lastDownloadDir.TryGetValue(studyInstanceUid, out var dir)) return false;
            return Directory.Exists(dir)
                && Enumerable.Any(
                    Directory.EnumerateFiles(dir, StringTable.GetString251(), SearchOption.AllDirectories));
        }

        /// <summary>
        /// Keeps a reference to the caller's settings object; PersistCGetUnsupported and
        /// PersistUncompressedOnly modify that same object.
        /// </summary>
        public DicomRetriever(ClientSettings settings)
        {
            _settings = settings;
        }

        /// <summary>
        /// Set by FindStudiesAsync. It is reset at the start and becomes true when the send threw,
        /// no response arrived, or the final status was a failure. An empty result with a success
        /// status leaves it false.
        /// </summary>
        public bool LastFindFailed { get; private set; }

        /// <summary>
        /// Convierte excepciones de red/asociación DICOM en mensajes amigables y accionables.
        /// </summary>
        private static string TraducirErrorEcho(Exception ex, string host, int port,
                                                string localAet, string remoteAet)
        {
            // Socket errors are searched for anywhere in the exception tree first. A socket
            // failure wrapped by the DICOM client therefore still gets the network-specific text
            // rather than the timeout or association text below.
            var socketEx = FindInnerException<SocketException>(ex);
            if (socketEx != null)
            {
                var code = socketEx.SocketErrorCode;
                // A refused connection, then timed-out or unreachable hosts, then any other socket
                // error each get their own text. The last case includes the socket message and the
                // error code.
                if (code == SocketError.ConnectionRefused)
                {
                    return Localizer.Choose(
                               StringTable.EchoErrorText1() + host + StringTable.GetString324() + port + StringTable.EchoErrorText2(),
                               StringTable.EchoErrorText3() + host + StringTable.GetString324() + port + StringTable.EchoErrorText4())
                         + Localizer.Choose(StringTable.EchoErrorText5(), StringTable.EchoErrorText6());
                }

                if (code == SocketError.TimedOut
                 || code == SocketError.HostUnreachable
                 || code == SocketError.NetworkUnreachable)
                {
                    return Localizer.Choose(
                               StringTable.EchoErrorText1() + host + StringTable.GetString324() + port + StringTable.EchoErrorText7(),
                               StringTable.EchoErrorText8() + host + StringTable.GetString324() + port + StringTable.EchoErrorText9())
                         + Localizer.Choose(StringTable.EchoErrorText10(), StringTable.EchoErrorText11())
                         + Localizer.Choose(StringTable.EchoErrorText12(), StringTable.EchoErrorText13())
                         + Localizer.Choose(StringTable.EchoErrorText14(), StringTable.EchoErrorText15());
                }

                return Localizer.Choose(
                           StringTable.EchoErrorText16() + socketEx.Message + StringTable.EchoErrorText17() + code + StringTable.EchoErrorText18(),
                           StringTable.EchoErrorText19() + socketEx.Message + StringTable.EchoErrorText17() + code + StringTable.EchoErrorText18())
                     + Localizer.Choose(StringTable.EchoErrorText20(), StringTable.EchoErrorText21());
            }

            // Only the outer exception is tested here, not the inner ones. The message names the
            // RequestTimeoutSeconds limit that cancelled the send.
            if (ex is OperationCanceledException || ex is TimeoutException)
            {
                return Localizer.Choose(
                           StringTable.EchoErrorText22() + host + StringTable.GetString324() + port + StringTable.EchoErrorText23() + RequestTimeoutSeconds + StringTable.EchoErrorText24(),
                           StringTable.EchoErrorText25() + host + StringTable.GetString324() + port + StringTable.EchoErrorText26() + RequestTimeoutSeconds + StringTable.EchoErrorText27())
                     + Localizer.Choose(StringTable.EchoErrorText28(), StringTable.EchoErrorText29())
                     + Localizer.Choose(StringTable.EchoErrorText30(), StringTable.EchoErrorText31());
            }

            // Anything else, such as association failures, gets the exception message followed by
            // hints that mention the local and remote AE titles.
            return Localizer.Choose(StringTable.EchoErrorText32() + ex.Message + StringTable.GetString130(), StringTable.EchoErrorText33() + ex.Message + StringTable.GetString130())
                 + Localizer.Choose(StringTable.EchoErrorText34() + localAet + StringTable.EchoErrorText35(), StringTable.EchoErrorText36() + localAet + StringTable.EchoErrorText37())
                 + Localizer.Choose(StringTable.EchoErrorText38(), StringTable.EchoErrorText39())
                 + Localizer.Choose(StringTable.EchoErrorText40() + localAet + StringTable.EchoErrorText41(), StringTable.EchoErrorText42() + localAet + StringTable.EchoErrorText43())
                 + Localizer.Choose(StringTable.EchoErrorText44() + remoteAet + StringTable.EchoErrorText45(), StringTable.EchoErrorText46() + remoteAet + StringTable.EchoErrorText47());
        }

        /// <summary>
        /// Busca una excepción de un tipo específico recorriendo InnerException y
        /// AggregateException.InnerExceptions hasta encontrar la primera coincidencia.
        /// </summary>
        private static T? FindInnerException<T>(Exception ex) where T : Exception
        {
            // Depth-first search: it tests the exception itself, then recursively each inner
            // exception of an AggregateException, then follows the InnerException chain. It
            // returns null when nothing matches.
            var current = ex;
            while (current != null)
            {
                if (current is T found) return found;

                if (current is AggregateException agg)
                {
                    foreach (var inner in agg.InnerExceptions)
                    {
                        var hit = FindInnerException<T>(inner);
                        if (hit != null) return hit;
                    }
                }

                current = current.InnerException;
            }
            return null;
        }

        /// <summary>
        /// True si la excepción proviene de un rechazo/aborto de la asociación o de un
        /// corte de red (conexión abortada, reiniciada o rechazada).
        /// </summary>
        internal static bool IsRetryableNetworkError(Exception ex)
        {
            // Walks the tree the same way as FindInnerException. Association reject or abort, and
            // socket aborted, reset or refused, count as retryable. Timeouts and other socket
            // codes do not, unless one of the listed kinds also appears in the tree.
            var current = ex;
            while (current != null)
            {
                if (current is DicomAssociationRejectedException
                 || current is DicomAssociationAbortedException)
                {
                    return true;
                }

                if (current is SocketException se
                    && (se.SocketErrorCode == SocketError.ConnectionAborted
                     || se.SocketErrorCode == SocketError.ConnectionReset
                     || se.SocketErrorCode == SocketError.ConnectionRefused))
                {
                    return true;
                }

                if (current is AggregateException agg)
                {
                    foreach (var inner in agg.InnerExceptions)
                    {
                        if (IsRetryableNetworkError(inner))
                        {
                            return true;
                        }
                    }
                }

                current = current.InnerException;
            }
            return false;
        }

        public async Task<(bool success, string message)> VerifyConnectionAsync(CancellationToken ct = default)
        {
            try
            {
                // A default 16 KB PDU client is used, since a C-ECHO needs no large buffers.
                var client = CreateClient();

                var echo = new DicomCEchoRequest();
                ApplyDicomRequestOptions(echo);
                string? echoFailure = null;
                // The handler only records a non-success status. If SendAsync finishes without an
                // exception and no failure was recorded, the check counts as passed.
                echo.OnResponseReceived += (_, response) =>
                {
                    if (response.Status.State != DicomState.Success)
                        echoFailure = response.Status.ToString();
                };

                await client.AddRequestAsync(echo);

                // The linked source ends the exchange on either the caller's token or the
                // RequestTimeoutSeconds timer. The resulting cancellation exception goes to
                // TraducirErrorEcho through the catch below.
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(RequestTimeoutSeconds));

                await client.SendAsync(timeoutCts.Token);

                // A reply whose status is not success means the association worked but the echo
                // was answered with a non-success status. It is reported with the raw status text.
                if (echoFailure != null)
                    return (false, Localizer.Choose(StringTable.EchoErrorText32(), StringTable.EchoErrorText33()) + echoFailure);

                return (true, Localizer.Choose(
                    StringTable.EchoOkText() + _settings.RemoteAeTitle + StringTable.EchoOkAt() + _settings.RemoteHost + StringTable.GetString324() + _settings.RemotePort,
                    StringTable.EchoOkTextAlt() + _settings.RemoteAeTitle + StringTable.EchoOkAt() + _settings.RemoteHost + StringTable.GetString324() + _settings.RemotePort));
            }
            catch (Exception ex)
            {
                // Every exception, including cancellation by the caller, becomes a failure tuple
                // with a translated message instead of propagating.
                return (false, TraducirErrorEcho(ex, _settings.RemoteHost, _settings.RemotePort,
                    _settings.LocalAeTitle, _settings.RemoteAeTitle));
            }
        }

        /// <summary>
        /// Key of the current settings, used for the per-server caches.
        /// </summary>
        private string ServerKey => BuildServerKey(_settings);

        /// <summary>
        /// Joins host, port, remote AE and local AE. Changing any of the four gives a new key, so
        /// C-GET and uncompressed-only knowledge learned under the old key no longer applies.
        /// </summary>
        private static string BuildServerKey(ClientSettings settings)
        {
            return settings.RemoteHost + StringTable.GetString324() + settings.RemotePort
                 + StringTable.ServerKeySeparator() + settings.RemoteAeTitle
                 + StringTable.ServerKeySeparator() + settings.LocalAeTitle;
        }

        internal static bool? GetCGetSupport(ClientSettings settings)
        {
            // An explicit method in the settings wins: the move name forces false and the get name
            // forces true, compared trimmed and ignoring case. Any other value, or null, falls
            // through to what was learned.
            var method = (settings.RetrieveMethod ?? StringTable.GetString15()).Trim();
            if (method.Equals(StringTable.MoveMethodName(), StringComparison.OrdinalIgnoreCase))
                return false;
            if (method.Equals(StringTable.GetMethodName(), StringComparison.OrdinalIgnoreCase))
                return true;

            // Next come the in-memory cache and then the single persisted key in
            // CGetUnsupportedFor. A null result means unknown and makes RetrieveStudyCoreAsync
            // probe with C-GET.
            var key = BuildServerKey(settings);
            if (_cgetSupport.TryGetValue(key, out var supported))
                return supported;
            if (string.Equals(settings.CGetUnsupportedFor, key, StringComparison.OrdinalIgnoreCase))
                return false;
            return null;
        }

        internal static void MarkCGetUnsupported(ClientSettings settings, string reason)
        {
            // Nothing is marked when the user forced C-GET, because GetCGetSupport returns true
            // for that setting before it reads the cache. Nothing is logged again when the key is
            // already false.
            if (string.Equals((settings.RetrieveMethod ?? StringTable.GetString15()).Trim(), StringTable.GetMethodName(), StringComparison.OrdinalIgnoreCase))
                return;

            var key = BuildServerKey(settings);
            if (_cgetSupport.TryGetValue(key, out var supported) && !supported)
                return;

            // The mark is stored before logging, and any logging exception is swallowed without
            // affecting it.
            _cgetSupport[key] = false;
            try
            {
                DiagnosticLog.WriteLog(StringTable.CGetLogCategory(),
                    Localizer.Choose(StringTable.CGetUnsupportedNote(), StringTable.CGetUnsupportedNoteAlt()) + reason);
            }
            catch { }
        }

        private static void PersistCGetUnsupported(ClientSettings settings)
        {
            // CGetUnsupportedFor holds one key, so marking a second server replaces the persisted
            // flag of the first. The in-memory settings are updated first; the stored copy is
            // loaded, changed and saved separately, and failures there are swallowed.
            var key = BuildServerKey(settings);
            if (string.Equals(settings.CGetUnsupportedFor, key, StringComparison.OrdinalIgnoreCase))
                return;

            settings.CGetUnsupportedFor = key;
            try
            {
                var stored = ClientSettings.Load();
                stored.CGetUnsupportedFor = key;
                stored.Save();
            }
            catch { }
        }

        private IDicomClient CreateRetrieveClient(bool useGet)
        {
            // Retrieval associations use the 256 KiB PDU. For C-MOVE nothing else is added,
            // because instances arrive through the local C-STORE server and not through this
            // association.
            var client = CreateClient(DicomMaxPduLen);
            if (!useGet) return client;

            // For C-GET the remote sends C-STORE sub-operations back over this association, so
            // storage contexts with the SCP role are proposed here. Image classes get
            // CStoreService's image syntax list; the rest of the preferred list gets its default
            // list.
            var defaultSyntaxes = CStoreService.GetAcceptedTransferSyntaxes(false);
            var nonImageSyntaxes = new[]
            {
                DicomTransferSyntax.ExplicitVRLittleEndian,
                DicomTransferSyntax.ImplicitVRLittleEndian
            };
            var imageSyntaxes = CStoreService.GetAcceptedTransferSyntaxes(true);

            foreach (var sopClass in PreferredStorageClasses)
            {
                client.AdditionalPresentationContexts.Add(
                    DicomPresentationContext.GetScpRolePresentationContext(
                        sopClass,
                        CStoreService.IsImageStorageSopClass(sopClass.UID) ? imageSyntaxes : defaultSyntaxes));
            }

            foreach (var sopClass in PreferredNonImageStorageClasses)
            {
                client.AdditionalPresentationContexts.Add(
                    DicomPresentationContext.GetScpRolePresentationContext(
                        sopClass,
                        nonImageSyntaxes));
            }

            // Incoming C-STOREs on this association are handled by
            // CStoreService.HandleCStoreAsync.
            client.OnCStoreRequest = CStoreService.HandleCStoreAsync;
            return client;
        }

        private DicomRequest CreateRetrieveRequest(bool useGet, string studyUid, string? seriesUid, string? sopUid, string? patientId,
                                                   Action<DicomStatus, int, int, int> onProgress)
        {
            DicomRequest request;
            if (useGet)
            {
                // The most specific UID given selects the level: a SOP UID gives an instance-level
                // request, otherwise a series UID gives a series-level one, otherwise the whole
                // study. seriesUid is passed as it is next to a SOP UID.
                var get = sopUid != null
                    ? new DicomCGetRequest(studyUid, seriesUid, sopUid, DicomPriority.Medium)
                    : seriesUid != null
                        ? new DicomCGetRequest(studyUid, seriesUid, DicomPriority.Medium)
                        : new DicomCGetRequest(studyUid, DicomPriority.Medium);
                // Each response forwards its status and its sub-operation counts (completed,
                // remaining, failed) to onProgress.
                get.OnResponseReceived += (_, response) =>
                    onProgress(response.Status, response.Completed, response.Remaining, response.Failures);
                request = get;
            }
            else
            {
                // C-MOVE names the local AE title as destination, so the remote node has to know
                // that AE with this machine's address and LocalListenPort.
                var move = sopUid != null
                    ? new DicomCMoveRequest(_settings.LocalAeTitle, studyUid, seriesUid, sopUid, DicomPriority.Medium)
                    : seriesUid != null
                        ? new DicomCMoveRequest(_settings.LocalAeTitle, studyUid, seriesUid, DicomPriority.Medium)
                        : new DicomCMoveRequest(_settings.LocalAeTitle, studyUid, DicomPriority.Medium);
                move.OnResponseReceived += (_, response) =>
                    onProgress(response.Status, response.Completed, response.Remaining, response.Failures);
                request = move;
            }

            // PatientID is added to the identifier only when it is not blank, for both C-GET and
            // C-MOVE.
            if (!string.IsNullOrWhiteSpace(patientId))
            {
                request.Dataset.AddOrUpdate(DicomTag.PatientID, patientId);
            }

            return request;
        }

        private async Task RetryMoveWithLocalServerAsync(string studyUid, string? patientId, IProgress<string>? progress, CancellationToken ct)
        {
            // The report shows FilesStored so far; the only caller reaches this after a C-GET pass
            // that already stored at least one file.
            progress?.Report(Localizer.Choose(
                StringTable.MoveRetryText() + CStoreService.FilesStored + StringTable.ProgressClose(),
                StringTable.MoveRetryTextAlt() + CStoreService.FilesStored + StringTable.ProgressCloseAlt()));

            IDicomServer? server = null;
            try
            {
                try
                {
                    // The local C-STORE server listens on LocalListenPort before the C-MOVE is
                    // sent, because the remote node pushes instances there. If option tuning
                    // fails, the server keeps its default options.
                    server = DicomServerFactory.Create<CStoreService>(_settings.LocalListenPort);
                    try
                    {
                        ApplyHighPerformanceServerOptions(server.Options);
                    }
                    catch { }

                    var client = CreateClient(DicomMaxPduLen);
                    // Whole-study C-MOVE on a large-PDU client, without ApplyDicomRequestOptions
                    // and with the default SOP class of the request.
                    await client.AddRequestAsync(CreateCMoveIdentifier(_settings.LocalAeTitle, studyUid, patientId, false, false));
                    await client.SendAsync(ct);
                    await CStoreService.WaitForBackpressureAsync();
                }
                catch (OperationCanceledException)
                {
                    // Cancellation propagates to the caller. Any other failure is only logged, so
                    // the result already gathered by C-GET stands.
                    throw;
                }
                catch (Exception ex)
                {
                    try
                    {
                        DiagnosticLog.WriteLog(StringTable.MoveRetryLogCategory(),
                            Localizer.Choose(StringTable.MoveRetryFailedNote(), StringTable.MoveRetryFailedNoteAlt()) + ex.Message);
                    }
                    catch { }
                }
            }
            finally
            {
                try
                {
                    // The server is disposed even on cancellation, which releases the listen port
                    // for the next retrieval.
                    server?.Dispose();
                }
                catch { }
            }
        }

        public async Task<IReadOnlyList<StudyRecord>> FindStudiesAsync(string patientName, string patientId, string modality,
                                                                       string dateFrom, string dateTo,
                                                                       IProgress<string>? progress = null,
                                                                       CancellationToken ct = default,
                                                                       bool exactPatientId = false)
        {
            // Records are added from the response callback. The list is returned even when the
            // send fails, possibly partly filled.
            var results = new List<StudyRecord>();
            LastFindFailed = false;
            progress?.Report(Localizer.Choose(StringTable.FindStartText(), StringTable.FindStartTextAlt()));

            var client = CreateClient();
            // Study-level C-FIND. The identifier lists every attribute that is read back into
            // StudyRecord below; ModalitiesInStudy is only added when a modality was given.
            var request = new DicomCFindRequest(DicomQueryRetrieveLevel.Study, DicomPriority.Medium);
            ApplyDicomRequestOptions(request);

            // Names go through ToPatientNameQuery. IDs are wrapped by ToWildcardValue unless
            // exactPatientId is set, in which case they are only trimmed. A null result falls back
            // to StringTable.GetString15().
            request.Dataset.AddOrUpdate(DicomTag.PatientName, ToPatientNameQuery(patientName) ?? StringTable.GetString15());
            request.Dataset.AddOrUpdate(DicomTag.PatientID,
                (exactPatientId ? patientId?.Trim() : ToWildcardValue(patientId)) ?? StringTable.GetString15());
            request.Dataset.AddOrUpdate(DicomTag.PatientBirthDate, StringTable.GetString15());
            request.Dataset.AddOrUpdate(DicomTag.PatientSex, StringTable.GetString15());
            // BuildDateRange gives a range, a single date or the fallback value, depending on
            // which inputs have at least eight characters.
            var dateRange = BuildDateRange(dateFrom, dateTo);
            request.Dataset.AddOrUpdate(DicomTag.StudyDate, dateRange);
            request.Dataset.AddOrUpdate(DicomTag.StudyTime, StringTable.GetString15());
            request.Dataset.AddOrUpdate(DicomTag.StudyInstanceUID, StringTable.GetString15());
            request.Dataset.AddOrUpdate(DicomTag.StudyDescription, StringTable.GetString15());
            request.Dataset.AddOrUpdate(DicomTag.AccessionNumber, StringTable.GetString15());
            if (!string.IsNullOrWhiteSpace(modality))
            {
                request.Dataset.AddOrUpdate(DicomTag.ModalitiesInStudy, modality.Trim());
            }
            request.Dataset.AddOrUpdate(DicomTag.NumberOfStudyRelatedInstances, StringTable.GetString15());
            request.Dataset.AddOrUpdate(DicomTag.NumberOfStudyRelatedSeries, StringTable.GetString15());
            request.Dataset.AddOrUpdate(DicomTag.ReferringPhysicianName, StringTable.GetString15());
            request.Dataset.AddOrUpdate(DicomTag.OperatorsName, StringTable.GetString15());
            request.Dataset.AddOrUpdate(DicomTag.InstitutionName, StringTable.GetString15());
            request.Dataset.AddOrUpdate(DicomTag.QueryRetrieveLevel, StringTable.QueryLevelStudy());

            // A configured character set other than the default is sent as it is. Otherwise a set
            // is declared only when the typed name or ID has characters above 127, so ASCII-only
            // input with the default setting adds no SpecificCharacterSet.
            if (!string.IsNullOrWhiteSpace(_settings.CharacterSet)
                && !string.Equals(_settings.CharacterSet, StringTable.DefaultCharacterSet(), StringComparison.OrdinalIgnoreCase))
            {
                request.Dataset.AddOrUpdate(DicomTag.SpecificCharacterSet, _settings.CharacterSet);
            }
            else if (HasNonAscii(patientName) || HasNonAscii(patientId))
            {
                request.Dataset.AddOrUpdate(DicomTag.SpecificCharacterSet, StringTable.NonAsciiCharacterSet());
            }

            var sawResponse = false;
            var responseCount = 0;
            DicomStatus? finalStatus = null;
            // Pending responses carry the matches, and the first non-pending response holds the
            // final status. responseCount counts pending responses even when they have no dataset,
            // so it can exceed results.Count.
            request.OnResponseReceived += (_, response) =>
            {
                sawResponse = true;
                if (response.Status == DicomStatus.Pending || response.Status.State == DicomState.Pending)
                {
                    responseCount++;
                    var ds = response.Dataset;
                    if (ds == null) return;

                    // SafeTag protects each field from unreadable values. Caret separators in
                    // person names become spaces for display, while StudyDateRaw and StudyTimeRaw
                    // keep the unformatted values.
                    results.Add(new StudyRecord
                    {
                        StudyInstanceUid = SafeTag(ds, DicomTag.StudyInstanceUID),
                        PatientName = SafeTag(ds, DicomTag.PatientName).Replace('^', ' ').Trim(),
                        PatientId = SafeTag(ds, DicomTag.PatientID),
                        PatientBirthDate = FormatDicomDate(SafeTag(ds, DicomTag.PatientBirthDate)),
                        StudyDateRaw = (SafeTag(ds, DicomTag.StudyDate) ?? StringTable.GetString15()).Trim(),
                        StudyDate = FormatDicomDate(SafeTag(ds, DicomTag.StudyDate)),
                        StudyTimeRaw = (SafeTag(ds, DicomTag.StudyTime) ?? StringTable.GetString15()).Trim(),
                        StudyDescription = SafeTag(ds, DicomTag.StudyDescription),
                        AccessionNumber = SafeTag(ds, DicomTag.AccessionNumber),
                        Modalities = SafeTag(ds, DicomTag.ModalitiesInStudy),
                        NumberOfStudyRelatedInstances = SafeTag(ds, DicomTag.NumberOfStudyRelatedInstances),
                        ReferringPhysician = SafeTag(ds, DicomTag.ReferringPhysicianName).Replace('^', ' ').Trim(),
                        InstitutionName = SafeTag(ds, DicomTag.InstitutionName),
                        PatientSex = SafeTag(ds, DicomTag.PatientSex),
                        NumberOfStudyRelatedSeries = SafeTag(ds, DicomTag.NumberOfStudyRelatedSeries),
                        Status = StringTable.InitialStudyStatus(),
                        ReportCreator = StringTable.GetString15()
                    });
                    return;
                }

                finalStatus = response.Status;
                if (response.Status.State == DicomState.Failure)
                {
                    // Failure statuses are shown through progress here; LastFindFailed is set only
                    // after the send completes.
                    progress?.Report(Localizer.Choose(StringTable.FindFailedText(), StringTable.FindFailedTextAlt()) + response.Status?.ToString());
                }
            };

            await client.AddRequestAsync(request);

            try
            {
                // One RequestTimeoutSeconds limit covers the whole exchange and is linked to the
                // caller's token. An exception here, including cancellation, is reported through
                // TraducirErrorEcho and ends the search with what was collected.
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(RequestTimeoutSeconds));
                await client.SendAsync(timeoutCts.Token);
            }
            catch (Exception ex)
            {
                progress?.Report(TraducirErrorEcho(ex, _settings.RemoteHost, _settings.RemotePort,
                    _settings.LocalAeTitle, _settings.RemoteAeTitle));
                LastFindFailed = true;
                return results;
            }

            // Getting no response at all counts as a failure, even though the send completed
            // without an exception.
            if (!sawResponse || finalStatus?.State == DicomState.Failure)
            {
                LastFindFailed = true;
            }

            // Three outcomes are reported: no response, a final status with no matches (the status
            // is shown), or the number of studies found.
            if (!sawResponse)
            {
                progress?.Report(
                    Localizer.Choose(StringTable.NoResponseText1(), StringTable.NoResponseText2())
                    + Localizer.Choose(StringTable.NoResponseText3(), StringTable.NoResponseText4())
                    + Localizer.Choose(StringTable.NoResponseText5(), StringTable.NoResponseText6()));
            }
            else if (responseCount == 0)
            {
                progress?.Report(Localizer.Choose(
                    StringTable.EmptyResultText() + finalStatus + StringTable.GetString153(),
                    StringTable.EmptyResultTextAlt() + finalStatus + StringTable.GetString153()));
            }
            else
            {
                progress?.Report(Localizer.Choose(
                    StringTable.ResultCountText1() + results.Count + StringTable.ResultCountText2(),
                    StringTable.ResultCountText3() + results.Count + StringTable.ResultCountText4()));
            }

            return results;
        }

        /// <summary>
        /// True when the in-memory set holds the server key or the persisted UncompressedOnlyFor
        /// equals it. RetrieveStudyCoreAsync copies the result into
        /// CStoreService.RestrictToBasicSyntaxes.
        /// </summary>
        private static bool IsUncompressedOnly(ClientSettings settings)
        {
            var key = BuildServerKey(settings);
            return _uncompressedOnly.ContainsKey(key)
                || string.Equals(settings.UncompressedOnlyFor, key, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the same single-key persistence as PersistCGetUnsupported: another server's key is
        /// replaced, and file errors are swallowed after the in-memory settings have already been
        /// updated.
        /// </summary>
        private static void PersistUncompressedOnly(ClientSettings settings)
        {
            var key = BuildServerKey(settings);
            if (string.Equals(settings.UncompressedOnlyFor, key, StringComparison.OrdinalIgnoreCase))
                return;

            settings.UncompressedOnlyFor = key;
            try
            {
                var stored = ClientSettings.Load();
                stored.UncompressedOnlyFor = key;
                stored.Save();
            }
            catch { }
        }

        public async Task<(bool Success, string Folder, string Message)> RetrieveStudyAsync(string studyInstanceUid,
                                                                                             IProgress<string>? progress = null,
                                                                                             CancellationToken ct = default,
                                                                                             string? patientId = null,
                                                                                             string? modalities = null)
        {
            // A second attempt happens only if the first one failed, the core flagged a
            // compressed-transfer rejection, the server is not already uncompressed-only, and the
            // caller has not cancelled.
            var result = await RetrieveStudyCoreAsync(studyInstanceUid, progress, ct, patientId, modalities);
            if (result.Item1 || !_compressedTransferRejected || IsUncompressedOnly(_settings) || ct.IsCancellationRequested)
                return result;

            // Marking the key in memory is what restricts the retry to basic syntaxes, because the
            // core reads IsUncompressedOnly when it configures CStoreService.
            var key = ServerKey;
            _uncompressedOnly[key] = true;
            try
            {
                DiagnosticLog.WriteLog(StringTable.UncompressedLogCategory(),
                    Localizer.Choose(StringTable.UncompressedRetryNote(), StringTable.UncompressedRetryNoteAlt()));
            }
            catch { }

            progress?.Report(Localizer.Choose(StringTable.UncompressedRetryText(), StringTable.UncompressedRetryTextAlt()));

            try
            {
                // Pauses 1.5 s before the second association. Cancellation during the pause
                // returns the first result.
                await Task.Delay(1500, ct);
            }
            catch (OperationCanceledException)
            {
                return result;
            }

            // The retry has to claim the global flag again; it can, because FinishServerAsync
            // released the flag when the first attempt finished.
            var retry = await RetrieveStudyCoreAsync(studyInstanceUid, progress, ct, patientId, modalities);
            if (retry.Item1)
            {
                // On success the key is persisted, so later sessions start uncompressed-only. On
                // failure the in-memory mark is removed, so the next retrieval tries full syntaxes
                // again.
                PersistUncompressedOnly(_settings);
                try
                {
                    DiagnosticLog.WriteLog(StringTable.UncompressedLogCategory(),
                        Localizer.Choose(StringTable.UncompressedSuccessNote(), StringTable.UncompressedSuccessNoteAlt()));
                }
                catch { }
            }
            else
            {
                _uncompressedOnly.TryRemove(key, out _);
            }

            return retry;
        }

        /// <summary>
        /// One retrieval of a study into its own folder under the temp root: it claims the global
        /// retrieving state (a second caller gets FallbackLabel), points CStoreService at the
        /// folder, lists the series, splits them into batches (CtMrParallelMoves at once for CT/MR
        /// studies, one otherwise) and runs them by C-GET or, through a local C-STORE server, by
        /// C-MOVE, under the stall watcher. When C-GET support is unknown it is probed: a C-GET
        /// that stores nothing marks the server as C-MOVE only and the study is moved instead.
        /// </summary>
        private async Task<(bool Success, string Folder, string Message)> RetrieveStudyCoreAsync(string studyUid, IProgress<string>? progress,
                                                                                                CancellationToken ct, string? patientId, string? modalities)
        {
            // Claims the process-wide flag atomically. A caller that loses returns before the try
            // block, so its finally never runs and it cannot clear the flag held by the running
            // retrieval.
            if (Interlocked.CompareExchange(ref _retrieving, 1, 0) != 0)
                return (false, null, FallbackLabel);

            // One folder per study under the temp root, with the UID sanitized for the file
            // system. Retrieving the same study again reuses the folder.
            var folder = Path.Combine(TempFolders.TempRoot, StringTable.GetString231(), CStoreService.SanitizeFileName(studyUid));
            _activeRetrieveUid = folder;
            _compressedTransferRejected = false;
            IDicomServer? server = null;
            // Unknown support (null) starts with C-GET, which turns this retrieval into a probe.
            var support = GetCGetSupport(_settings);
            var useGet = support ?? true;
            // stopSource follows the caller's token and is also cancelled by the stall watcher.
            // forceStopSource only ends the watcher, and FinishServerAsync cancels it.
            using var stopSource = CancellationTokenSource.CreateLinkedTokenSource(ct);
            using var forceStopSource = new CancellationTokenSource();
            try
            {
                Directory.CreateDirectory(folder);
                // CStoreService is configured through static members, so these values apply to
                // every association in the process until the next retrieval sets them again. The
                // counters are zeroed before any transfer starts.
                CStoreService.OutputDirectory = folder;
                CStoreService.ExpectedCallingAe = _settings.RemoteAeTitle;
                CStoreService.EnforceCallingAe = _settings.EnforceCallingAeCheck;
                CStoreService.RestrictToBasicSyntaxes = IsUncompressedOnly(_settings);
                CStoreService.ResetStatistics();
                Interlocked.Exchange(ref CStoreService.FilesStored, 0);

                // A folder that already holds every series the server lists is not fetched again.
                if (Directory.EnumerateFiles(folder, StringTable.StoredFilePattern(), SearchOption.AllDirectories).Any()
                    && !await HasMissingSeriesAsync(studyUid, patientId, folder, ct))
                    return (true, folder, CStoreService.BuildStatisticsReport());

                var seriesList = await GetSeriesListAsync(studyUid, patientId, ct);
                // Expected total for the progress text: the sum of the per-series instance counts,
                // where counts the server did not give parse as 0. Example: series of 120 and 30
                // instances give 150.
                Interlocked.Exchange(ref CStoreService.RequestCount, seriesList.Sum(s => s.Item2));
                // Batches run in parallel only when the study's modalities contain one of the two
                // query tokens; otherwise they run one after another.
                var concurrency = HasQueryRootToken(modalities) ? _settings.CtMrParallelMoves : 1;
                var batches = await BuildSeriesBatchesAsync(seriesList, studyUid, patientId, concurrency, progress, ct);
                // Without a series list the whole study is asked for at once.
                if (batches.Count == 0)
                    batches.Add(new SeriesInfo { SeriesUid = null });

                // Not awaited. It runs until FinishServerAsync cancels forceStopSource, or until
                // it cancels stopSource itself.
                _ = WatchForStallAsync(stopSource, forceStopSource.Token);
                if (useGet)
                {
                    await RetrieveSeriesBatchesAsync(batches, studyUid, patientId, concurrency, folder, progress, stopSource.Token, true);
                    // A C-GET that stored nothing while support was unknown, and that nobody
                    // stopped, falls through to C-MOVE for the same batches within this call.
                    if (support == null && CStoreService.FilesStored == 0 && !stopSource.IsCancellationRequested)
                    {
                        // Only a server that listed series and then sent nothing is marked.
                        if (seriesList.Count > 0)
                        {
                            MarkCGetUnsupported(_settings, StringTable.GetMethodName());
                            PersistCGetUnsupported(_settings);
                        }
                        useGet = false;
                    }
                    else if (support == null && CStoreService.FilesStored > 0)
                    {
                        // A probe that stored files caches true in memory only; this is not
                        // persisted.
                        _cgetSupport[ServerKey] = true;
                    }
                }

                if (!useGet)
                {
                    // Created only for C-MOVE, before the batches run, because the remote node
                    // pushes to this port. Unlike in RetryMoveWithLocalServerAsync, a failure
                    // while tuning the options here is not swallowed and reaches the catch below.
                    server = DicomServerFactory.Create<CStoreService>(_settings.LocalListenPort);
                    ApplyHighPerformanceServerOptions(server.Options);
                    await RetrieveSeriesBatchesAsync(batches, studyUid, patientId, concurrency, folder, progress, stopSource.Token);
                }

                await CStoreService.WaitForBackpressureAsync();
                // Success needs at least one stored file and no stop. A stall or caller cancel
                // after a partial transfer reports failure together with the folder.
                if (CStoreService.FilesStored > 0 && !stopSource.IsCancellationRequested)
                    return (true, folder, CStoreService.BuildStatisticsReport());

                // Series were listed but nothing arrived in full-syntax mode: the caller retries
                // once with uncompressed syntaxes only.
                _compressedTransferRejected = seriesList.Count > 0 && !CStoreService.RestrictToBasicSyntaxes && !stopSource.IsCancellationRequested;
                return (false, folder, BuildMoveErrorMessage(CStoreService.BuildStatisticsReport(), _settings.LocalAeTitle, _settings.LocalListenPort));
            }
            catch (Exception ex)
            {
                // Any exception, including a cancelled throttle wait, returns a failure whose text
                // is built by BuildMoveErrorMessage, and the folder is still returned.
                return (false, folder, BuildMoveErrorMessage(ex.Message, _settings.LocalAeTitle, _settings.LocalListenPort));
            }
            finally
            {
                // The label uses useGet as it ended, so a probe that fell back to C-MOVE is logged
                // under the move method.
                await FinishServerAsync(server, folder, studyUid, useGet ? StringTable.GetMethodName() : StringTable.MoveMethodName(),
                    stopSource, forceStopSource);
            }
        }

        /// <summary>
        /// retrieveKey receives the download folder and folderKey the study UID from
        /// RetrieveStudyCoreAsync. server is null for C-GET and for the early return of an already
        /// complete folder.
        /// </summary>
        private static async Task FinishServerAsync(IDicomServer server, string retrieveKey, string folderKey, string label,
                                                    CancellationTokenSource stopSource, CancellationTokenSource forceStopSource)
        {
            try
            {
                await CStoreService.WaitForBackpressureAsync();
            }
            catch { }

            // Read once, before the server is disposed. A caller cancel and a stall both count as
            // stopped.
            var stopped = stopSource.IsCancellationRequested;
            try
            {
                try
                {
                    try
                    {
                        DiagnosticLog.WriteLog(StringTable.ServerLogCategory(),
                            label + CStoreService.BuildStatisticsReport()
                            + (stopped ? Localizer.Choose(StringTable.ServerStoppedNote(), StringTable.ServerStoppedNoteAlt()) : StringTable.GetString15()));
                    }
                    catch { }

                    try
                    {
                        server?.Dispose();
                    }
                    catch { }

                    // A stopped retrieval is recorded as aborted under its folder. Otherwise the
                    // folder becomes the study's last download directory, which HasRetrievedFiles
                    // uses.
                    if (stopped)
                        _abortedRetrievals[retrieveKey] = true;
                    else
                        _lastDownloadDir[folderKey] = retrieveKey;
                }
                catch { }
            }
            finally
            {
                // The finally makes sure the watcher stops and the global flag is released even if
                // something above throws.
                try
                {
                    forceStopSource.Cancel();
                }
                catch { }
                _activeRetrieveUid = null;
                Volatile.Write(ref _retrieving, 0);
            }

            try
            {
                // Raised after the flag is released, so a handler can start another retrieval.
                // Handler exceptions are swallowed.
                RetrieveCompleted?.Invoke(retrieveKey);
            }
            catch { }
        }

        private static async Task WatchForStallAsync(CancellationTokenSource source, CancellationToken ct)
        {
            // lastCount starts at -1, so the first poll always counts as a change and starts the
            // timer. With polls every 5 s, a stall is noticed at the first poll at least
            // StallTimeout after the last change. Example: stuck at 40 files since the poll at 10
            // s, the retrieval is cancelled at the poll at 190 s.
            var lastCount = -1;
            var lastChange = DateTime.UtcNow;
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), ct);
                    var count = Volatile.Read(ref CStoreService.FilesStored);
                    if (count != lastCount)
                    {
                        lastCount = count;
                        lastChange = DateTime.UtcNow;
                    }
                    else if (DateTime.UtcNow - lastChange >= StallTimeout)
                    {
                        try
                        {
                            var minutes = StallTimeout.TotalMinutes.ToString(StringTable.DefaultCountText());
                            DiagnosticLog.WriteLog(StringTable.StallLogCategory(), Localizer.Choose(
                                count + StringTable.StallText1() + minutes + StringTable.StallText2(),
                                count + StringTable.StallText3() + minutes + StringTable.StallText4()));
                        }
                        catch { }

                        try
                        {
                            // Cancels the retrieval's stopSource, which RetrieveSeriesBatchesAsync
                            // receives as its token, and then the watcher ends.
                            source.Cancel();
                        }
                        catch { }
                        return;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Tokens are split on backslash, comma, space and slash, so multi-valued DICOM strings and
        /// display lists both work, and matching ignores case. Example: a value with two
        /// backslash-separated parts matches if either part equals one of the two tokens.
        /// </summary>
        private static bool HasQueryRootToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            return value.Split(new[] { '\\', ',', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Any(token => token.Equals(StringTable.QueryRootToken1(), StringComparison.OrdinalIgnoreCase)
                           || token.Equals(StringTable.QueryRootToken2(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Collects distinct, uppercased modalities from a series-level C-FIND. A blank UID or any
        /// error, timeouts included, returns StringTable.GetString15().
        /// </summary>
        public async Task<string> GetModalitiesAsync(string studyInstanceUid, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(studyInstanceUid))
                return StringTable.GetString15();

            var modalities = new List<string>();
            try
            {
                var client = CreateClient();
                var request = new DicomCFindRequest(DicomQueryRetrieveLevel.Series, DicomPriority.Medium);
                ApplyDicomRequestOptions(request);
                request.Dataset.AddOrUpdate(DicomTag.QueryRetrieveLevel, StringTable.QueryLevelSeries());
                request.Dataset.AddOrUpdate(DicomTag.StudyInstanceUID, studyInstanceUid);
                request.Dataset.AddOrUpdate(DicomTag.SeriesInstanceUID, StringTable.GetString15());
                request.Dataset.AddOrUpdate(DicomTag.Modality, StringTable.GetString15());
                request.OnResponseReceived += (_, response) =>
                {
                    if (response.Status.State != DicomState.Pending || response.Dataset == null) return;
                    var modality = response.Dataset.GetSingleValueOrDefault(DicomTag.Modality, StringTable.GetString15()).Trim().ToUpperInvariant();
                    if (modality.Length == 0) return;
                    lock (modalities)
                    {
                        if (!modalities.Contains(modality))
                            modalities.Add(modality);
                    }
                };

                await client.AddRequestAsync(request);

                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(RequestTimeoutSeconds));
                await client.SendAsync(timeoutCts.Token);
            }
            catch
            {
                return StringTable.GetString15();
            }

            // The three special modalities are dropped unless the study has nothing else. Example:
            // a study with modality A and special S1 returns A, while a study with only S1 returns
            // S1. Values are joined with ModalitySeparator in the order first seen.
            var imaging = modalities
                .Where(m => m != StringTable.SpecialModality2() && m != StringTable.SpecialModality1() && m != StringTable.SpecialModality3())
                .ToList();
            return string.Join(StringTable.ModalitySeparator(), imaging.Count > 0 ? imaging : modalities);
        }

        /// <summary>
        /// Counts only series whose modality matches one of two special combinations together with
        /// their description or series number. It returns null for a blank UID or a failed query.
        /// The instance total becomes null if any matching series has no parseable
        /// NumberOfSeriesRelatedInstances, while the series count stays exact.
        /// </summary>
        public async Task<(int seriesCount, int? instanceCount)?> GetSeriesAndInstanceCountAsync(string studyInstanceUid, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(studyInstanceUid))
                return null;

            var seriesCount = 0;
            var instanceTotal = 0;
            var countsKnown = true;
            try
            {
                var client = CreateClient();
                var request = new DicomCFindRequest(DicomQueryRetrieveLevel.Series, DicomPriority.Medium);
                ApplyDicomRequestOptions(request);
                request.Dataset.AddOrUpdate(DicomTag.QueryRetrieveLevel, StringTable.QueryLevelSeries());
                request.Dataset.AddOrUpdate(DicomTag.StudyInstanceUID, studyInstanceUid);
                request.Dataset.AddOrUpdate(DicomTag.SeriesInstanceUID, StringTable.GetString15());
                request.Dataset.AddOrUpdate(DicomTag.Modality, StringTable.GetString15());
                request.Dataset.AddOrUpdate(DicomTag.SeriesDescription, StringTable.GetString15());
                request.Dataset.AddOrUpdate(DicomTag.SeriesNumber, StringTable.GetString15());
                request.Dataset.AddOrUpdate(DicomTag.NumberOfSeriesRelatedInstances, StringTable.GetString15());
                request.OnResponseReceived += (_, response) =>
                {
                    if (response.Status.State != DicomState.Pending || response.Dataset == null) return;
                    var ds = response.Dataset;
                    var modality = ds.GetSingleValueOrDefault(DicomTag.Modality, StringTable.GetString15()).Trim().ToUpperInvariant();
                    var description = ds.GetSingleValueOrDefault(DicomTag.SeriesDescription, StringTable.GetString15()).Trim();
                    var number = ds.GetSingleValueOrDefault(DicomTag.SeriesNumber, StringTable.GetString15()).Trim();
                    var matches =
                        (modality == StringTable.SpecialModality1()
                            && (description == StringTable.SpecialSeriesDescription1() || number == StringTable.SpecialSeriesNumber1()))
                        || (modality == StringTable.SpecialModality2()
                            && (description == StringTable.SpecialSeriesDescription2() || number == StringTable.SpecialSeriesNumber2()));
                    if (!matches) return;

                    seriesCount++;
                    if (int.TryParse(ds.GetSingleValueOrDefault(DicomTag.NumberOfSeriesRelatedInstances, StringTable.GetString15()).Trim(), out var instances))
                    {
                        instanceTotal += instances;
                        return;
                    }
                    countsKnown = false;
                };

                await client.AddRequestAsync(request);

                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(RequestTimeoutSeconds));
                await client.SendAsync(timeoutCts.Token);
            }
            catch
            {
                return null;
            }

            return (seriesCount, countsKnown ? instanceTotal : (int?)null);
        }

        /// <summary>
        /// Decides whether an existing folder has to be fetched again. A failed query or an empty
        /// series list returns false, which RetrieveStudyCoreAsync treats as complete, returning
        /// the folder as it is.
        /// </summary>
        private async Task<bool> HasMissingSeriesAsync(string studyUid, string? patientId, string localFolder, CancellationToken ct)
        {
            var series = new List<(string, int)>();
            try
            {
                var client = CreateClient();
                var request = new DicomCFindRequest(DicomQueryRetrieveLevel.Series, DicomPriority.Medium);
                ApplyDicomRequestOptions(request);
                request.Dataset.AddOrUpdate(DicomTag.QueryRetrieveLevel, StringTable.QueryLevelSeries());
                if (!string.IsNullOrWhiteSpace(patientId))
                {
                    request.Dataset.AddOrUpdate(DicomTag.PatientID, patientId);
                }
                request.Dataset.AddOrUpdate(DicomTag.StudyInstanceUID, studyUid);
                request.Dataset.AddOrUpdate(DicomTag.SeriesInstanceUID, StringTable.GetString15());
                request.Dataset.AddOrUpdate(DicomTag.Modality, StringTable.GetString15());
                request.Dataset.AddOrUpdate(DicomTag.NumberOfSeriesRelatedInstances, StringTable.GetString15());
                request.OnResponseReceived += (_, response) =>
                {
                    if (response.Status.State != DicomState.Pending || response.Dataset == null) return;
                    var seriesUid = response.Dataset.GetSingleValueOrDefault(DicomTag.SeriesInstanceUID, StringTable.GetString15());
                    var modality = response.Dataset.GetSingleValueOrDefault(DicomTag.Modality, StringTable.GetString15()).Trim().ToUpperInvariant();
                    // Series with blank UIDs and series of the three special modalities are not
                    // checked, so their absence on disk never triggers a new download.
                    if (string.IsNullOrWhiteSpace(seriesUid)
                        || modality == StringTable.SpecialModality1()
                        || modality == StringTable.SpecialModality2()
                        || modality == StringTable.SpecialModality3())
                        return;

                    // An unparseable count stays 0, and for that series only the folder's
                    // existence is checked.
                    int.TryParse(response.Dataset.GetSingleValueOrDefault(DicomTag.NumberOfSeriesRelatedInstances, StringTable.DefaultCountText()).Trim(), out var count);
                    lock (series)
                    {
                        series.Add((seriesUid, count));
                    }
                };

                await client.AddRequestAsync(request);

                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(RequestTimeoutSeconds));
                await client.SendAsync(timeoutCts.Token);
            }
            catch
            {
                return false;
            }

            if (series.Count == 0)
                return false;

            // One missing series folder, or fewer files than the server's count, is enough.
            // Example: 120 expected and 118 files found gives true. Only files directly in the
            // folder are counted, with no file pattern.
            foreach (var (seriesUid, expected) in series)
            {
                var dir = Path.Combine(localFolder, CStoreService.SanitizeFileName(seriesUid));
                if (!Directory.Exists(dir))
                    return true;

                if (expected > 0)
                {
                    var found = 0;
                    try
                    {
                        found = Directory.EnumerateFiles(dir).Count();
                    }
                    catch { }
                    if (found < expected)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lists series UIDs with their instance counts for the batch planner. Any error, timeouts
        /// included, returns an empty list, which leads to a single whole-study request.
        /// </summary>
        private async Task<List<(string, int)>> GetSeriesListAsync(string studyUid, string? patientId, CancellationToken ct)
        {
            var series = new List<(string, int)>();
            try
            {
                var client = CreateClient();
                var request = new DicomCFindRequest(DicomQueryRetrieveLevel.Series, DicomPriority.Medium);
                ApplyDicomRequestOptions(request);
                request.Dataset.AddOrUpdate(DicomTag.QueryRetrieveLevel, StringTable.QueryLevelSeries());
                request.Dataset.AddOrUpdate(DicomTag.StudyInstanceUID, studyUid);
                request.Dataset.AddOrUpdate(DicomTag.SeriesInstanceUID, StringTable.GetString15());
                request.Dataset.AddOrUpdate(DicomTag.Modality, StringTable.GetString15());
                request.Dataset.AddOrUpdate(DicomTag.NumberOfSeriesRelatedInstances, StringTable.GetString15());
                request.OnResponseReceived += (_, response) =>
                {
                    if (response.Status.State != DicomState.Pending || response.Dataset == null) return;
                    var seriesUid = response.Dataset.GetSingleValueOrDefault(DicomTag.SeriesInstanceUID, StringTable.GetString15());
                    if (string.IsNullOrWhiteSpace(seriesUid)) return;

                    int.TryParse(response.Dataset.GetSingleValueOrDefault(DicomTag.NumberOfSeriesRelatedInstances, StringTable.DefaultCountText()), out var count);
                    // For a duplicate series UID, the first count seen is kept.
                    if (!series.Any(x => x.Item1 == seriesUid))
                        series.Add((seriesUid, count));
                };

                await client.AddRequestAsync(request);

                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(RequestTimeoutSeconds));
                await client.SendAsync(timeoutCts.Token);
            }
            catch
            {
                return new List<(string, int)>();
            }

            // Largest series first, because BuildSeriesBatchesAsync gives extra shares only to
            // index 0.
            return series.OrderByDescending(x => x.Item2).ToList();
        }

        /// <summary>
        /// Turns series into work items for up to batchLimit concurrent requests. With at least
        /// batchLimit series there is one item per series; with fewer, the spare slots go to the
        /// first (largest) series, which is split by SOP UIDs. Example: limit 4 with series of 300
        /// and 20 instances gives shares 3 and 1, so the first is fetched as three instance chunks
        /// and the second whole.
        /// </summary>
        private async Task<List<SeriesInfo>> BuildSeriesBatchesAsync(List<(string, int)> seriesList, string studyUid, string? patientId,
                                                                     int batchLimit, IProgress<string>? progress, CancellationToken ct)
        {
            var batches = new List<SeriesInfo>();
            // An empty series list yields no items on either path, and RetrieveStudyCoreAsync then
            // adds a whole-study item.
            if (seriesList.Count >= batchLimit)
            {
                foreach (var series in seriesList)
                    batches.Add(new SeriesInfo { SeriesUid = series.Item1 });
                return batches;
            }

            var shares = new int[seriesList.Count];
            for (var i = 0; i < shares.Length; i++)
                shares[i] = 1;
            // A largest series that reports exactly one instance is not split. A count of 0, which
            // means unknown, still gets the extra shares.
            if (seriesList.Count > 0 && seriesList[0].Item2 != 1)
                shares[0] += batchLimit - seriesList.Count;

            for (var i = 0; i < seriesList.Count; i++)
            {
                var series = seriesList[i];
                if (shares[i] <= 1)
                {
                    batches.Add(new SeriesInfo { SeriesUid = series.Item1 });
                    continue;
                }

                progress?.Report(Localizer.Choose(
                    StringTable.SeriesSplitText1() + shares[i] + StringTable.SeriesSplitText2(),
                    StringTable.SeriesSplitText3() + shares[i] + StringTable.SeriesSplitText4()));

                // Instances are listed only for series that get more than one share. Fewer than
                // two UIDs, including a failed listing, keeps the series whole.
                var sopUids = await GetSopInstanceUidsAsync(studyUid, series.Item1, patientId, ct);
                if (sopUids.Count < 2)
                {
                    batches.Add(new SeriesInfo { SeriesUid = series.Item1 });
                }
                else
                {
                    // There are never more chunks than UIDs; for example, 3 shares over 2 UIDs
                    // gives 2 chunks.
                    foreach (var chunk in SplitIntoChunks(sopUids, Math.Min(shares[i], sopUids.Count)))
                        batches.Add(new SeriesInfo { SeriesUid = series.Item1, SopUids = chunk });
                }
            }

            return batches;
        }

        private async Task<List<string>> GetSopInstanceUidsAsync(string studyUid, string seriesUid, string? patientId, CancellationToken ct)
        {
            // Removes duplicate SOP UIDs with ordinal comparison and keeps the order of the
            // responses.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var sopUids = new List<string>();
            try
            {
                var client = CreateClient();
                var request = new DicomCFindRequest(DicomQueryRetrieveLevel.Image, DicomPriority.Medium);
                ApplyDicomRequestOptions(request);
                request.Dataset.AddOrUpdate(DicomTag.QueryRetrieveLevel, StringTable.QueryLevelImage());
                request.Dataset.AddOrUpdate(DicomTag.StudyInstanceUID, studyUid);
                request.Dataset.AddOrUpdate(DicomTag.SeriesInstanceUID, seriesUid);
                request.Dataset.AddOrUpdate(DicomTag.SOPInstanceUID, StringTable.GetString15());
                if (!string.IsNullOrWhiteSpace(patientId))
                {
                    request.Dataset.AddOrUpdate(DicomTag.PatientID, patientId);
                }
                request.OnResponseReceived += (_, response) =>
                {
                    if (response.Status.State != DicomState.Pending || response.Dataset == null) return;
                    var sopUid = response.Dataset.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, StringTable.GetString15());
                    if (string.IsNullOrWhiteSpace(sopUid)) return;
                    lock (seen)
                    {
                        if (seen.Add(sopUid))
                            sopUids.Add(sopUid);
                    }
                };

                await client.AddRequestAsync(request);

                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Uses 90 s instead of RequestTimeoutSeconds, because an image-level query returns
                // one response per instance.
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(90));
                await client.SendAsync(timeoutCts.Token);
            }
            catch
            {
                return new List<string>();
            }

            return sopUids;
        }

        /// <summary>
        /// Splits the list into chunkCount contiguous ranges whose sizes differ by at most one,
        /// with the larger ones first. Example: 10 items in 3 chunks gives sizes 4, 3 and 3.
        /// chunkCount is clamped between 1 and items.Count, and an empty list gives one empty
        /// chunk.
        /// </summary>
        private static List<List<string>> SplitIntoChunks(List<string> items, int chunkCount)
        {
            chunkCount = Math.Max(1, Math.Min(chunkCount, items.Count));
            var chunks = new List<List<string>>(chunkCount);
            var baseSize = items.Count / chunkCount;
            var remainder = items.Count % chunkCount;
            var offset = 0;
            for (var i = 0; i < chunkCount; i++)
            {
                var size = baseSize + (i < remainder ? 1 : 0);
                chunks.Add(items.GetRange(offset, size));
                offset += size;
            }
            return chunks;
        }

        /// <summary>
        /// Runs the work items with at most concurrency of them in flight, then repairs what
        /// failed. The repairs are whole-series retries, failed-instance retries, a whole refetch
        /// of split series that left nothing on disk, and, in C-GET mode after failures, a
        /// whole-study C-MOVE. Each work item opens its own client.
        /// </summary>
        private async Task RetrieveSeriesBatchesAsync(List<SeriesInfo> seriesList, string studyUid, string? patientId, int concurrency,
                                                      string localFolder, IProgress<string>? progress, CancellationToken ct,
                                                      bool useGet = false)
        {
            var completedCount = 0;
            var totalCount = seriesList.Count;
            var failedSeries = new ConcurrentBag<string>();
            var failedInstances = new ConcurrentBag<(string, string)>();
            // instanceFailures and cancelledFlag drive the abandon rule for split series.
            // getFailures records any C-GET response that reports failed sub-operations.
            var instanceFailures = 0;
            var cancelledFlag = 0;
            var getFailures = 0;
            var statusPrefix = useGet ? StringTable.GetMethodName() : StringTable.MoveMethodName();

            // The instance-failure rule can cancel linkedSource without cancelling ct, so
            // whole-series requests, which use ct, keep running.
            using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(ct);
            using var throttle = new SemaphoreSlim(concurrency);

            // Builds the status line from the CStoreService counters. With an expected total,
            // remaining is expected minus stored, floored at 0; for example, 500 expected and 120
            // stored shows 120 and 380. RetrieveProgress is raised with the download folder and
            // the stored count.
            void ReportProgress(string detail)
            {
                var stored = CStoreService.FilesStored;
                var expected = CStoreService.RequestCount;
                string counts;
                if (expected <= 0)
                {
                    counts = Localizer.Choose(
                        StringTable.StoredLabel() + stored,
                        StringTable.StoredLabelAlt() + stored);
                }
                else
                {
                    counts = Localizer.Choose(
                        StringTable.StoredLabel() + stored + StringTable.ProgressRemaining() + Math.Max(0, expected - stored),
                        StringTable.StoredLabelAlt() + stored + StringTable.ProgressRemainingAlt() + Math.Max(0, expected - stored));
                }

                progress?.Report(Localizer.Choose(
                    StringTable.BatchStatusText1() + statusPrefix + StringTable.GetString181() + counts
                        + StringTable.BatchStatusText2() + Volatile.Read(ref completedCount) + StringTable.GetString252() + totalCount
                        + StringTable.BatchStatusText3() + concurrency + StringTable.BatchStatusText4() + stored
                        + StringTable.ProgressClose() + detail,
                    StringTable.BatchStatusText5() + statusPrefix + StringTable.GetString181() + counts
                        + StringTable.BatchStatusText6() + Volatile.Read(ref completedCount) + StringTable.GetString252() + totalCount
                        + StringTable.GetString181() + concurrency + StringTable.BatchStatusText7() + stored
                        + StringTable.ProgressCloseAlt() + detail));

                try
                {
                    RetrieveProgress?.Invoke(localFolder, CStoreService.FilesStored);
                }
                catch { }
            }

            // Fetches one whole series on a new client; a null UID means the whole study. It
            // returns false if any response has a failure state or the send throws. It uses ct,
            // not linkedSource.
            async Task<bool> RetrieveSeriesUidAsync(string seriesUid)
            {
                var succeeded = true;
                try
                {
                    var client = CreateRetrieveClient(useGet);
                    var request = CreateRetrieveRequest(useGet, studyUid, seriesUid, null, patientId, (status, completed, remaining, failures) =>
                    {
                        if (status.State == DicomState.Failure)
                            succeeded = false;
                        // For C-GET, any response that counts failed sub-operations marks the run,
                        // and that mark later triggers the final C-MOVE fallback.
                        if (useGet && failures > 0)
                            Interlocked.Exchange(ref getFailures, 1);
                        ReportProgress(StringTable.GetString15());
                    });
                    // Only C-GET requests get their contexts recalculated to the two Little Endian
                    // syntaxes; C-MOVE requests keep their defaults.
                    if (useGet)
                        ApplyDicomRequestOptions(request);
                    await client.AddRequestAsync(request);
                    await client.SendAsync(ct);
                }
                catch
                {
                    succeeded = false;
                }
                return succeeded;
            }

            async Task<bool> RetrieveSeriesInfoAsync(SeriesInfo info)
            {
                var sopUids = info.SopUids;
                if (sopUids == null || sopUids.Count == 0)
                    return await RetrieveSeriesUidAsync(info.SeriesUid);

                // All instance requests of a chunk are queued on one client and sent together
                // under linkedSource.
                try
                {
                    var client = CreateRetrieveClient(useGet);
                    foreach (var sopUid in sopUids)
                    {
                        var request = CreateRetrieveRequest(useGet, studyUid, info.SeriesUid, sopUid, patientId, (status, completed, remaining, failures) =>
                        {
                            if (status.State == DicomState.Failure)
                            {
                                failedInstances.Add((info.SeriesUid, sopUid));
                                // While nothing has been stored, the third failed instance across
                                // all chunks cancels linkedSource and sets cancelledFlag, which
                                // abandons instance-level retrieval for the run.
                                if (CStoreService.FilesStored == 0 && Interlocked.Increment(ref instanceFailures) >= 3)
                                {
                                    Interlocked.Exchange(ref cancelledFlag, 1);
                                    try
                                    {
                                        linkedSource.Cancel();
                                    }
                                    catch { }
                                }
                            }
                            ReportProgress(Localizer.Choose(StringTable.InstanceFailedNote(), StringTable.InstanceFailedNoteAlt()));
                        });
                        if (useGet)
                            ApplyDicomRequestOptions(request);
                        await client.AddRequestAsync(request);
                    }

                    await client.SendAsync(linkedSource.Token);
                    // A chunk counts as failed if linkedSource was cancelled during it, even when
                    // its own requests succeeded. failedSeries is never updated for chunks.
                    return !linkedSource.IsCancellationRequested;
                }
                catch
                {
                    return false;
                }
            }

            async Task RetrieveSeriesInfoGroupAsync(SeriesInfo info)
            {
                // The wait uses ct, so cancellation while an item is queued throws and
                // Task.WhenAll rethrows it to RetrieveStudyCoreAsync. Release happens only after a
                // wait that succeeded.
                await throttle.WaitAsync(ct);
                try
                {
                    // Items with SopUids go through RetrieveSeriesInfoAsync, which itself sends
                    // the whole series when the list is empty.
                    var ok = info.SopUids == null
                        ? await RetrieveSeriesUidAsync(info.SeriesUid)
                        : await RetrieveSeriesInfoAsync(info);
                    if (!ok && info.SopUids == null)
                        failedSeries.Add(info.SeriesUid);
                    Interlocked.Increment(ref completedCount);
                }
                finally
                {
                    throttle.Release();
                }
            }

            await Task.WhenAll(seriesList.Select(RetrieveSeriesInfoGroupAsync).ToList());

            // Once the abandon rule has fired, every split series is fetched whole, one at a time,
            // and the usual retries are skipped.
            if (Volatile.Read(ref cancelledFlag) != 0)
            {
                progress?.Report(Localizer.Choose(StringTable.CancelledRetryText(), StringTable.CancelledRetryTextAlt()));
                foreach (var seriesUid in seriesList.Where(s => s.SopUids != null).Select(s => s.SeriesUid).Distinct())
                {
                    if (ct.IsCancellationRequested) break;
                    await RetrieveSeriesUidAsync(seriesUid);
                }
                return;
            }

            // With nothing stored at all there are no retries here, so RetrieveStudyCoreAsync can
            // switch to C-MOVE or flag the uncompressed retry.
            if (CStoreService.FilesStored == 0)
                return;

            // Each failed whole series is retried once, in sequence.
            foreach (var seriesUid in failedSeries.Distinct())
            {
                if (ct.IsCancellationRequested) break;
                progress?.Report(Localizer.Choose(
                    StringTable.FailedSeriesRetryText() + CStoreService.FilesStored + StringTable.ProgressClose(),
                    StringTable.FailedSeriesRetryTextAlt() + CStoreService.FilesStored + StringTable.ProgressCloseAlt()));
                await RetrieveSeriesUidAsync(seriesUid);
            }

            // Distinct failed instances are retried together on one client. Errors are ignored and
            // their responses are not tracked.
            var failed = failedInstances.Distinct().ToList();
            if (failed.Count > 0)
            {
                progress?.Report(Localizer.Choose(
                    StringTable.FailedInstancesRetryText() + failed.Count + StringTable.ProgressClose(),
                    StringTable.FailedInstancesRetryTextAlt() + failed.Count + StringTable.ProgressCloseAlt()));
                try
                {
                    var client = CreateRetrieveClient(useGet);
                    foreach (var (seriesUid, sopUid) in failed)
                    {
                        var request = CreateRetrieveRequest(useGet, studyUid, seriesUid, sopUid, patientId, (_, _, _, _) => { });
                        if (useGet)
                            ApplyDicomRequestOptions(request);
                        await client.AddRequestAsync(request);
                    }
                    await client.SendAsync(ct);
                }
                catch { }
            }

            // A split series whose folder holds no file matching StoredFilePattern is fetched
            // whole once more. Series with at least one file are not checked for completeness.
            foreach (var seriesUid in seriesList.Where(s => s.SopUids != null).Select(s => s.SeriesUid).Distinct())
            {
                var dir = Path.Combine(localFolder, CStoreService.SanitizeFileName(seriesUid));
                var count = 0;
                try
                {
                    if (Directory.Exists(dir))
                        count = Directory.EnumerateFiles(dir, StringTable.StoredFilePattern()).Count();
                }
                catch { }

                if (count > 0 || ct.IsCancellationRequested)
                    continue;

                progress?.Report(Localizer.Choose(StringTable.EmptySeriesRetryText(), StringTable.EmptySeriesRetryTextAlt()));
                await RetrieveSeriesUidAsync(seriesUid);
            }

            // The final fallback runs only in C-GET mode, without cancellation, and only after
            // some failure was seen: a whole-study C-MOVE through a temporary local server.
            if (!useGet || ct.IsCancellationRequested
                || (Volatile.Read(ref getFailures) == 0 && failedSeries.IsEmpty && failedInstances.IsEmpty))
                return;

            await CStoreService.WaitForBackpressureAsync();
            await RetryMoveWithLocalServerAsync(studyUid, patientId, progress, ct);
        }

        /// <summary>
        /// Builds a study-level C-MOVE and replaces its identifier entirely. withPatientRootSop
        /// sets the request's SOP class by reflection to the Patient Root move model, and if that
        /// property is not found nothing changes. includeStudyRootLevel leaves out PatientID.
        /// </summary>
        private static DicomCMoveRequest CreateCMoveIdentifier(string moveDestination, string studyUid, string? patientId = null, bool withPatientRootSop = false, bool includeStudyRootLevel = false)
        {
            var req = new DicomCMoveRequest(moveDestination, studyUid, DicomPriority.Medium);
            if (withPatientRootSop)
            {
                typeof(DicomRequest).GetProperty("SOPClassUID",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?
                    .SetValue(req, DicomUID.PatientRootQueryRetrieveInformationModelMove);
            }

            var identifier = new DicomDataset
            {
                { DicomTag.QueryRetrieveLevel, StringTable.QueryLevelStudy() }
            };

            if (!includeStudyRootLevel && !string.IsNullOrWhiteSpace(patientId))
            {
                identifier.Add(DicomTag.PatientID, patientId);
            }

            identifier.Add(DicomTag.StudyInstanceUID, studyUid);
            req.Dataset = identifier;
            return req;
        }

        /// <summary>
        /// Configura el servidor C-STORE local con PDUs grandes (256 KB) y
        /// buffers TCP del mismo tamaño.
        /// </summary>
        private static void ApplyHighPerformanceServerOptions(DicomServiceOptions opts)
        {
            opts.MaxPDULength = DicomMaxPduLen;
            opts.TcpReceiveBufferSize = DicomTcpBufferBytes;
            opts.TcpSendBufferSize = DicomTcpBufferBytes;
        }

        /// <summary>
        /// Client for the configured remote node. The PDU is 16 KB by default, and only the exact
        /// DicomMaxPduLen value also raises the TCP buffers.
        /// </summary>
        private IDicomClient CreateClient(uint maxPduLength = 16 * 1024)
        {
            var client = DicomClientFactory.Create(
                _settings.RemoteHost,
                _settings.RemotePort,
                _settings.UseDicomTls,
                _settings.LocalAeTitle,
                _settings.RemoteAeTitle);

            client.ServiceOptions.MaxPDULength = maxPduLength;

            // Buffers TCP de 256 KB cuando se usa el PDU grande.
            if (maxPduLength == DicomMaxPduLen)
            {
                client.ServiceOptions.TcpReceiveBufferSize = DicomTcpBufferBytes;
                client.ServiceOptions.TcpSendBufferSize = DicomTcpBufferBytes;
            }

            // Allows 15 s for the association to be accepted, apart from the timeout tokens passed
            // to SendAsync.
            client.ClientOptions.AssociationRequestTimeoutInMs = 15000;

            // Multiplexación: sólo se activa si el usuario configuró más de
            // una descarga simultánea.
            if (_settings.MaxActiveDownloads > 1)
            {
                client.NegotiateAsyncOps(_settings.MaxActiveDownloads, _settings.MaxActiveDownloads);
            }

            return client;
        }

        /// <summary>
        /// Recalcula vía reflection los contextos de presentación del request con
        /// Explicit VR Little Endian e Implicit VR Little Endian.
        /// </summary>
        private void ApplyDicomRequestOptions(DicomRequest req)
        {
            var syntaxes = new[]
            {
                DicomTransferSyntax.ExplicitVRLittleEndian,
                DicomTransferSyntax.ImplicitVRLittleEndian
            };

            // Looks for the property on the request's own type and then on its direct base type,
            // public or not. If it is missing or not enumerable, the request is left unchanged.
            // Elements without a Recalculate method are skipped.
            var prop = req.GetType().GetProperty("TransferSyntaxes",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                ?? req.GetType().BaseType?.GetProperty("TransferSyntaxes",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (prop?.GetValue(req) is not System.Collections.IEnumerable pcs)
                return;

            foreach (var pc in pcs)
            {
                pc.GetType().GetMethod("Recalculate")?.Invoke(pc, new object[] { syntaxes });
            }
        }

        private static string? NullIfWhiteSpace(string? value)
        {
            if (!string.IsNullOrWhiteSpace(value)) return value;
            return null;
        }

        /// <summary>
        /// Status text that contains either marker, ignoring case, gets a long explanation naming
        /// the local AE title and LocalListenPort. Any other status gets a short prefix followed by
        /// the status.
        /// </summary>
        private static string BuildMoveErrorMessage(string status, string localAet, int localPort)
        {
            if (status.Contains(StringTable.MoveErrorMarker1(), StringComparison.OrdinalIgnoreCase)
             || status.Contains(StringTable.MoveErrorMarker2(), StringComparison.OrdinalIgnoreCase))
            {
                return string.Concat(new[]
                {
                    Localizer.Choose(StringTable.MoveErrorText1() + status + StringTable.GetString131(), StringTable.MoveErrorText2() + status + StringTable.GetString131()),
                    Localizer.Choose(StringTable.MoveErrorText3() + localAet + StringTable.MoveErrorText4(), StringTable.MoveErrorText5() + localAet + StringTable.MoveErrorText6()),
                    Localizer.Choose(StringTable.MoveErrorText7(), StringTable.MoveErrorText8()),
                    Localizer.Choose(StringTable.MoveErrorText9(), StringTable.MoveErrorText10()),
                    Localizer.Choose(StringTable.MoveErrorText11(), StringTable.MoveErrorText12()),
                    StringTable.MoveErrorText13(),
                    localAet,
                    StringTable.GetString130(),
                    Localizer.Choose(StringTable.MoveErrorText14(), StringTable.MoveErrorText15()),
                    StringTable.MoveErrorText16() + localPort + StringTable.GetString130(),
                    Localizer.Choose(StringTable.MoveErrorText17(), StringTable.MoveErrorText18()),
                    Localizer.Choose(StringTable.MoveErrorText19(), StringTable.MoveErrorText20())
                });
            }

            return Localizer.Choose(StringTable.MoveErrorText1(), StringTable.MoveErrorText2()) + status;
        }

        /// <summary>
        /// A blank value gives null, and the caller then uses StringTable.GetString15().
        /// Surrounding whitespace and asterisks are removed. A value containing a caret, the DICOM
        /// person-name component separator, is sent as typed; any other value gets the
        /// StringTable.GetString251() suffix.
        /// </summary>
        private static string? ToPatientNameQuery(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            raw = raw.Trim().Trim('*');
            if (raw.Contains('^')) return raw;
            return raw + StringTable.GetString251();
        }

        /// <summary>
        /// Any UTF-16 code unit above 127 counts, so accented letters make FindStudiesAsync declare
        /// the non-ASCII character set.
        /// </summary>
        private static bool HasNonAscii(string? value)
        {
            if (!string.IsNullOrEmpty(value))
                return value.Any(c => c > 127);
            return false;
        }

        /// <summary>
        /// Envuelve el valor en comodines si el usuario no usó * ni ?.
        /// </summary>
        private static string? ToWildcardValue(string? raw)
        {
            // A blank value gives null, so the caller can put its own fallback in its place.
            if (string.IsNullOrWhiteSpace(raw)) return null;
            raw = raw.Trim();

            // Si ya trae comodines, lo respetamos tal cual.
            if (raw.Contains('*') || raw.Contains('?')) return raw;

            return StringTable.GetString251() + raw + StringTable.GetString251();
        }

        /// <summary>
        /// Only the first eight characters of each input are used. With both present the result is
        /// from, separator, to; with only one present it is that value alone. Inputs shorter than
        /// eight characters are ignored.
        /// </summary>
        private static string BuildDateRange(string? fromYmd, string? toYmd)
        {
            fromYmd = (fromYmd ?? StringTable.GetString15()).Trim();
            toYmd = (toYmd ?? StringTable.GetString15()).Trim();

            if (fromYmd.Length >= 8 && toYmd.Length >= 8)
                return fromYmd.Substring(0, 8) + StringTable.GetString287() + toYmd.Substring(0, 8);

            if (fromYmd.Length >= 8) return fromYmd.Substring(0, 8);
            if (toYmd.Length >= 8)   return toYmd.Substring(0, 8);

            return StringTable.GetString15();
        }

        /// <summary>
        /// Convierte una fecha YYYYMMDD recibida por DICOM a formato legible.
        /// Devuelve la cadena original si tiene menos de 8 caracteres.
        /// </summary>
        private static string? FormatDicomDate(string? yyyymmdd)
        {
            // A value in YYYYMMDD form becomes YYYY, separator, MM, separator, DD; any characters
            // after the eighth are dropped.
            if (string.IsNullOrEmpty(yyyymmdd) || yyyymmdd.Length < 8) return yyyymmdd;
            return yyyymmdd.Substring(0, 4) + StringTable.GetString287() + yyyymmdd.Substring(4, 2) + StringTable.GetString287() + yyyymmdd.Substring(6, 2);
        }

        /// <summary>
        /// Any exception while decoding becomes StringTable.GetString15(), so one bad tag does not
        /// lose the whole study record.
        /// </summary>
        private static string SafeTag(DicomDataset ds, DicomTag tag)
        {
            try
            {
                return DicomTextRecovery.ReadBestString(ds, tag);
            }
            catch
            {
                return StringTable.GetString15();
            }
        }

        /// <summary>
        /// Work item for RetrieveSeriesBatchesAsync. A null SeriesUid asks for the whole study;
        /// SopUids that are null or empty mean the whole series, and otherwise only those instances
        /// are fetched.
        /// </summary>
        private sealed class SeriesInfo
        {
            public string SeriesUid { get; init; } = StringTable.GetString15();

            public IReadOnlyList<string>? SopUids { get; init; }
        }
    }
}
