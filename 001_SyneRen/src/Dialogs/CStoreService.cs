/*
 * Receives DICOM C-STORE associations and stores incoming instances on disk through one background
 * writer. Each association request is checked against an expected calling AE title. Each
 * presentation context is then ranked against a preference list of transfer syntaxes, and only the
 * best-ranked contexts for each SOP class are kept. Series recognized by ReportDicom or
 * SnapshotPackager are saved straight to their inboxes. Other instances are serialized to memory,
 * deduplicated by target path and queued on a bounded channel that DrainWriteQueueAsync writes
 * out. Static counters shared by every instance drive backpressure and BuildStatisticsReport, and
 * ResetStatistics starts a new session.
 */
using FellowOakDicom;
using FellowOakDicom.IO.Writer;
using FellowOakDicom.Network;
using FellowOakDicom.Network.Client;
using Imaging;
using Resources;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;

namespace Dialogs;

internal sealed class CStoreService : DicomService, IDicomServiceProvider, IDicomCStoreProvider
{
    private static string outputDirectory = Path.GetTempPath();
    public static string OutputDirectory
    {
        get
        {
            return outputDirectory;
        }
        set
        {
            outputDirectory = (value);
        }
    }

    /// <summary>
    /// Add and remove use a lock-free CompareExchange loop. Each pass builds the combined delegate
    /// from the value it read and swaps it in only if the field still holds that value; otherwise
    /// it retries, so concurrent subscribers do not overwrite each other's handlers.
    /// </summary>
    public static event Action<string>? ReportReceived
    {
        add
        {
            Action<string>? current = reportReceived, original;
            do
            {
                original = current;
                Action<string> combined = original + value;
                current = Interlocked.CompareExchange(ref reportReceived, combined, original);
            }
            while (current != original);
        }
        remove
        {
            Action<string>? current = reportReceived, original;
            do
            {
                original = current;
                Action<string> combined = original - value;
                current = Interlocked.CompareExchange(ref reportReceived, combined, original);
            }
            while (current != original);
        }
    }

    /// <summary>
    /// Incremented by the writer only after a file has been moved into place, so it counts
    /// completed writes rather than accepted requests; ResetStatistics does not touch it.
    /// </summary>
    public static int FilesStored;

    /// <summary>
    /// When set, GetAcceptedTransferSyntaxes offers only the two uncompressed little-endian
    /// syntaxes; it is read at each association request.
    /// </summary>
    public static volatile bool RestrictToBasicSyntaxes;

    private static Action<string>? reportReceived;

    private static string expectedCallingAe = (StringTable.GetString15());

    public static string ExpectedCallingAe
    {
        get
        {
            return expectedCallingAe;
        }
        set
        {
            expectedCallingAe = (value);
        }
    }

    /// <summary>
    /// When false, a mismatched calling AE is only recorded in LastUnexpectedCallingAe and the
    /// association continues.
    /// </summary>
    private static bool enforceCallingAe = false;

    public static bool EnforceCallingAe
    {
        get
        {
            return enforceCallingAe;
        }
        set
        {
            enforceCallingAe = (value);
        }
    }

    private static string? lastUnexpectedCallingAe;

    public static string? LastUnexpectedCallingAe
    {
        get
        {
            return lastUnexpectedCallingAe;
        }
        set
        {
            lastUnexpectedCallingAe = (value);
        }
    }

    private static long bytesStored;

    /// <summary>
    /// UTC DateTime ticks; zero means the value has not been set since the last reset.
    /// </summary>
    private static long sessionStartTicks;

    private static long firstStoreTicks;

    private static long lastStoreTicks;

    public static int RequestCount;

    /// <summary>
    /// Used as a concurrent set of transfer syntax names proposed by callers since the last reset;
    /// the byte values carry no meaning.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> proposedSyntaxes = new ConcurrentDictionary<string, byte>();

    /// <summary>
    /// Names of transfer syntaxes of files actually written, filled by the writer after a
    /// successful move.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> storedSyntaxes = new ConcurrentDictionary<string, byte>();

    /// <summary>
    /// At most 12 PendingFile items wait in the channel; when it is full, WriteAsync awaits, which
    /// stalls the storing handler.
    /// </summary>
    private const int WriteQueueCapacity = 12;

    /// <summary>
    /// Unit of work for the writer: destination path, complete serialized DICOM file bytes, and the
    /// transfer syntax name used only for statistics.
    /// </summary>
    private sealed class PendingFile
    {
        private readonly string? transferSyntax;

        public string Path
        {
            get
            {
                return path;
            }
            init
            {
                path = value;
            }
        }

        public byte[] Bytes
        {
            get
            {
                return bytes;
            }
            init
            {
                bytes = value;
            }
        }

        public string? TransferSyntax
        {
            get
            {
                return transferSyntax;
            }
            init
            {
                transferSyntax = value;
            }
        }

        private readonly string path = StringTable.GetString15();

        private readonly byte[] bytes = [];
    }

    /// <summary>
    /// Directories already created this session, compared case-insensitively, so CreateDirectory
    /// runs once per path.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> createdDirectories = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// SingleReader matches the one drain loop started by EnsureWriterStarted; there are many
    /// writers because associations handle stores concurrently.
    /// </summary>
    private static readonly Channel<PendingFile> writeQueue = Channel.CreateBounded<PendingFile>(new BoundedChannelOptions(WriteQueueCapacity)
    {
        SingleReader = true,
        SingleWriter = false,
        FullMode = BoundedChannelFullMode.Wait
    });

    /// <summary>
    /// Destination paths accepted this session. A repeat store of the same instance returns Success
    /// without being rewritten. Entries are removed on a write or enqueue failure, or by
    /// ResetStatistics.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> queuedPaths = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 256 MiB limit on serialized bytes held in memory between queueing and writing.
    /// </summary>
    private const long MaxPendingBytes = 268435456L;

    /// <summary>
    /// pendingWrites and pendingBytes are reserved by HandleCStoreAsync before enqueueing. They are
    /// released by the writer's finally block after each item, or by the handler if the enqueue
    /// throws.
    /// </summary>
    private static int pendingWrites;

    private static long pendingBytes;

    /// <summary>
    /// 0/1 flag that lets exactly one drain loop start.
    /// </summary>
    private static int writerStarted;

    public CStoreService(INetworkStream stream, global::System.Text.Encoding fallbackEncoding, Microsoft.Extensions.Logging.ILogger logger, DicomServiceDependencies dependencies) : base(stream, fallbackEncoding, logger, dependencies)
    {
    }

    /// <summary>
    /// Begins a new session. Clearing queuedPaths lets previously stored instances be written
    /// again, and clearing createdDirectories makes the next store re-check its directory, for
    /// example after OutputDirectory changes.
    /// </summary>
    public static void ResetStatistics()
    {
        Interlocked.Exchange(ref bytesStored, 0L);
        Interlocked.Exchange(ref RequestCount, 0);
        Interlocked.Exchange(ref sessionStartTicks, DateTime.UtcNow.Ticks);
        Interlocked.Exchange(ref firstStoreTicks, 0L);
        Interlocked.Exchange(ref lastStoreTicks, 0L);
        proposedSyntaxes.Clear();
        storedSyntaxes.Clear();
        createdDirectories.Clear();
        queuedPaths.Clear();
    }

    /// <summary>
    /// Polls every 20 ms until every reserved write has been written or has failed; it returns at
    /// once when nothing is pending.
    /// </summary>
    public static async Task WaitForBackpressureAsync()
    {
        while (Volatile.Read(in pendingWrites) > 0)
        {
            await Task.Delay(20);
        }
    }

    /// <summary>
    /// TryAdd claims the path first, so concurrent callers skip CreateDirectory. If creation
    /// throws, the claim is removed so a later call retries, and the exception propagates to the
    /// caller.
    /// </summary>
    private static void EnsureDirectory(string directory)
    {
        if (createdDirectories.TryAdd(directory, 0))
        {
            try
            {
                Directory.CreateDirectory(directory);
            }
            catch
            {
                createdDirectories.TryRemove(directory, out _);
                throw;
            }
        }
    }

    private static void EnsureWriterStarted()
    {
        // CompareExchange from 0 to 1 succeeds for one caller only; every later call returns here.
        if (Interlocked.CompareExchange(ref writerStarted, 1, 0) != 0)
        {
            return;
        }

        // The task is discarded, so an exception escaping the loop is not observed by any caller.
        _ = Task.Run(DrainWriteQueueAsync);
    }

    /// <summary>
    /// Processes queued files one at a time, in enqueue order.
    /// </summary>
    private static async Task DrainWriteQueueAsync()
    {
        await foreach (var pending in writeQueue.Reader.ReadAllAsync())
        {
            // Writing to a sibling temp path and then moving it means the destination holds either
            // the old file or the complete new one. The move's overwrite replaces any existing
            // file.
            var tempPath = pending.Path + StringTable.qzz();
            try
            {
                var directory = Path.GetDirectoryName(pending.Path);
                if (!string.IsNullOrEmpty(directory))
                {
                    EnsureDirectory(directory);
                }

                await File.WriteAllBytesAsync(tempPath, pending.Bytes);
                File.Move(tempPath, pending.Path, overwrite: true);
                Interlocked.Increment(ref FilesStored);
                var now = DateTime.UtcNow;
                var ticks = now.Ticks;
                // Sets firstStoreTicks only while it is still 0, so it keeps the first write since
                // the reset; lastStoreTicks is overwritten on every write.
                Interlocked.CompareExchange(ref firstStoreTicks, ticks, 0);
                Interlocked.Exchange(ref lastStoreTicks, ticks);
                Interlocked.Add(ref bytesStored, pending.Bytes.Length);
                if (!string.IsNullOrEmpty(pending.TransferSyntax))
                {
                    storedSyntaxes.TryAdd(pending.TransferSyntax, 0);
                }
            }
            catch
            {
                // The sender already got Success at enqueue time. On failure, any partial temp
                // file is deleted, ignoring errors, and the path is released so a resend of the
                // same instance can be queued again.
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch { }
                queuedPaths.TryRemove(pending.Path, out _);
            }
            finally
            {
                // Runs for success and failure alike, so the backpressure loops and
                // WaitForBackpressureAsync always make progress.
                Interlocked.Add(ref pendingBytes, -pending.Bytes.Length);
                Interlocked.Decrement(ref pendingWrites);
            }
        }
    }

    /// <summary>
    /// Builds the report from StringTable fragments; Localizer.Choose picks one of two language
    /// variants. The elapsed time spans first to last write and is 0 when there are no writes or
    /// only one timestamp.
    /// </summary>
    public static string BuildStatisticsReport()
    {
        var firstTicks = Interlocked.Read(in firstStoreTicks);
        var lastTicks = Interlocked.Read(in lastStoreTicks);
        var seconds = firstTicks <= 0 || lastTicks <= firstTicks ? 0d : TimeSpan.FromTicks(lastTicks - firstTicks).TotalSeconds;
        var files = FilesStored;
        // Converts bytes to MiB, so 5,242,880 bytes gives 5.0.
        var megabytes = Interlocked.Read(in bytesStored) / 1048576.0;
        // Rates appear only when the span exceeds 0.5 s; very short spans would give inflated
        // numbers. For example, 120 files and 60 MiB over 30 s give 4 files/s and 2 MiB/s.
        var rateText = seconds > 0.5
            ? Localizer.Choose(
                $"{StringTable.GetString181()}{(files / seconds).ToString(StringTable.GetString173())}{StringTable.ozg()}{(megabytes / seconds).ToString(StringTable.GetString173())}{StringTable.ozh()}",
                $"{StringTable.GetString181()}{(files / seconds).ToString(StringTable.GetString173())}{StringTable.ozi()}{(megabytes / seconds).ToString(StringTable.GetString173())}{StringTable.ozj()}")
            : StringTable.GetString15();
        var rate = rateText;
        var sessionStart = Interlocked.Read(in sessionStartTicks);
        // Delay in seconds from ResetStatistics to the first write. It is left out when no session
        // start is recorded or no write came after it.
        var startDelay = sessionStart <= 0 || firstTicks <= sessionStart
            ? StringTable.GetString15()
            : Localizer.Choose(
                $"{StringTable.ozk()}{TimeSpan.FromTicks(firstTicks - sessionStart).TotalSeconds.ToString(StringTable.GetString173())}{StringTable.ozl()}",
                $"{StringTable.GetString181()}{TimeSpan.FromTicks(firstTicks - sessionStart).TotalSeconds.ToString(StringTable.GetString173())}{StringTable.ozm()}");
        // Counts, size, span, optional rate and delay are followed by the stored and then the
        // proposed syntax names, each joined with a separator.
        return Localizer.Choose(
                   $"{files}{StringTable.ozn()}{megabytes.ToString(StringTable.GetString171())}{StringTable.ozo()}{seconds.ToString(StringTable.GetString171())}{StringTable.ozl()}{rate}{startDelay}",
                   $"{files}{StringTable.lvs()}{megabytes.ToString(StringTable.GetString171())}{StringTable.ozp()}{seconds.ToString(StringTable.GetString171())}{StringTable.ozq()}{rate}{startDelay}")
               + Localizer.Choose($"{StringTable.ozr()}{string.Join(StringTable.lrh(), storedSyntaxes.Keys)}", $"{StringTable.ozs()}{string.Join(StringTable.lrh(), storedSyntaxes.Keys)}")
               + Localizer.Choose($"{StringTable.ozt()}{string.Join(StringTable.lrh(), proposedSyntaxes.Keys)}", $"{StringTable.ozu()}{string.Join(StringTable.lrh(), proposedSyntaxes.Keys)}");
    }

    public Task OnReceiveAssociationRequestAsync(DicomAssociation association)
    {
        // The check applies only when an expected AE is set to non-blank text and compares
        // case-insensitively. A mismatch is always recorded but is permanently rejected only when
        // EnforceCallingAe is on.
        if (!string.IsNullOrWhiteSpace(ExpectedCallingAe) && !string.Equals(association.CallingAE, ExpectedCallingAe, StringComparison.OrdinalIgnoreCase))
        {
            LastUnexpectedCallingAe = association.CallingAE;
            if (EnforceCallingAe)
            {
                return SendAssociationRejectAsync(DicomRejectResult.Permanent, DicomRejectSource.ServiceUser, DicomRejectReason.CallingAENotRecognized);
            }
        }

        var defaultSyntaxes = GetAcceptedTransferSyntaxes(false);
        var imageSyntaxes = GetAcceptedTransferSyntaxes(true);
        var contexts = new List<DicomPresentationContext>();

        // The proposed contexts are copied into a list because they are enumerated several times
        // below.
        foreach (var context in association.PresentationContexts)
        {
            contexts.Add(context);
        }

        var syntaxesByContext = new Dictionary<DicomPresentationContext, DicomTransferSyntax[]>();
        foreach (var context in contexts)
        {
            var proposed = Array.Empty<DicomTransferSyntax>();
            // If reading a context's syntaxes throws, the context counts as proposing none and
            // ranks int.MaxValue.
            try
            {
                proposed = context.GetTransferSyntaxes().ToArray();
                foreach (var syntax in proposed)
                {
                    proposedSyntaxes.TryAdd(syntax.UID.Name, 0);
                }
            }
            catch
            {
            }
            syntaxesByContext[context] = proposed;
        }

        // SOP classes accepted by IsImageStorageSopClass use the list that includes lossy JPEG;
        // all others use the list without it.
        Func<DicomPresentationContext, DicomTransferSyntax[]> syntaxesFor = presentationContext =>
        {
            var isImage = IsImageStorageSopClass(presentationContext.AbstractSyntax?.UID ?? StringTable.GetString15());
            return isImage ? imageSyntaxes : defaultSyntaxes;
        };
        // Rank is the index of the first entry in our preference list that the caller proposed, so
        // lower is better. For example, if a caller proposes only JPEG 2000 Lossless and Explicit
        // VR on the unrestricted list, the rank is 2; with no overlap, the rank is int.MaxValue.
        Func<DicomPresentationContext, int> getRank = presentationContext =>
        {
            var candidates = syntaxesFor(presentationContext);
            var proposed = syntaxesByContext[presentationContext];
            var index = 0;

            while (index < candidates.Length)
            {
                var candidate = candidates[index];
                if (proposed.Any(syntax => syntax.UID == candidate.UID))
                {
                    return index;
                }

                index++;
            }

            return int.MaxValue;
        };

        // Best rank among all contexts sharing an abstract syntax UID. Contexts with no abstract
        // syntax are grouped under the StringTable key.
        var minimumRanks = contexts.GroupBy(presentationContext => presentationContext.AbstractSyntax?.UID ?? StringTable.GetString15()).ToDictionary(group => group.Key, group => group.Min(getRank));

        foreach (var context in contexts)
        {
            var supported = syntaxesByContext[context];
            var rank = getRank(context);
            var minimumRank = minimumRanks[context.AbstractSyntax?.UID ?? StringTable.GetString15()];

            if (rank == int.MaxValue)
            {
                // If no context for this SOP class shares a syntax with our list, it is accepted
                // without calling AcceptTransferSyntaxes. If a sibling context does share one,
                // this context is rejected and the sibling carries the class.
                if (minimumRank == int.MaxValue)
                {
                    context.SetResult(DicomPresentationContextResult.Accept);
                }
                else
                {
                    context.SetResult(DicomPresentationContextResult.RejectTransferSyntaxesNotSupported);
                }
            }
            else if (rank > minimumRank)
            {
                // A sibling context for the same SOP class offers a more preferred syntax, so this
                // one is rejected. Contexts tied at the minimum rank are all accepted.
                context.SetResult(DicomPresentationContextResult.RejectTransferSyntaxesNotSupported);
            }
            else
            {
                // Proposed syntaxes kept in our preference order; passing true gives our order
                // priority over the caller's when the library picks the syntax.
                var accepted = syntaxesFor(context).Where(syntax => supported.Any(proposed => proposed.UID == syntax.UID)).ToArray();
                context.AcceptTransferSyntaxes(accepted, true);
            }
        }

        return SendAssociationAcceptAsync(association);
    }

    /// <summary>
    /// Only these four ultrasound and visible-light SOP classes get lossy JPEG syntaxes; any other
    /// class is limited to lossless and uncompressed syntaxes.
    /// </summary>
    internal static bool IsImageStorageSopClass(string sopClassUid)
    {
        return sopClassUid == DicomUID.UltrasoundImageStorage.UID
               || sopClassUid == DicomUID.UltrasoundMultiFrameImageStorage.UID
               || sopClassUid == DicomUID.VLPhotographicImageStorage.UID
               || sopClassUid == DicomUID.VLEndoscopicImageStorage.UID;
    }

    public Task OnReceiveAssociationReleaseRequestAsync() => SendAssociationReleaseResponseAsync();

    /// <summary>
    /// The result is ordered by preference: lossless compressed syntaxes first, then lossy JPEG
    /// when includeLossy is set, then uncompressed. Unrestricted, that gives 7 entries without
    /// lossy and 9 with it.
    /// </summary>
    internal static DicomTransferSyntax[] GetAcceptedTransferSyntaxes(bool includeLossy = false)
    {
        var syntaxes = new List<DicomTransferSyntax>();

        if (RestrictToBasicSyntaxes)
        {
            AddSyntax(DicomTransferSyntax.ExplicitVRLittleEndian, syntaxes);
            AddSyntax(DicomTransferSyntax.ImplicitVRLittleEndian, syntaxes);
            return [.. syntaxes];
        }

        AddSyntax(DicomTransferSyntax.JPEGProcess14SV1, syntaxes);
        AddSyntax(DicomTransferSyntax.JPEGLSLossless, syntaxes);
        AddSyntax(DicomTransferSyntax.JPEG2000Lossless, syntaxes);
        AddSyntax(DicomTransferSyntax.RLELossless, syntaxes);
        AddSyntax(DicomTransferSyntax.JPEGProcess14, syntaxes);

        if (includeLossy)
        {
            AddSyntax(DicomTransferSyntax.JPEGProcess1, syntaxes);
            AddSyntax(DicomTransferSyntax.JPEGProcess2_4, syntaxes);
        }

        AddSyntax(DicomTransferSyntax.ExplicitVRLittleEndian, syntaxes);
        AddSyntax(DicomTransferSyntax.ImplicitVRLittleEndian, syntaxes);
        return [.. syntaxes];
    }

    /// <summary>
    /// Skips null and duplicate syntaxes so the returned order keeps each syntax's first position.
    /// </summary>
    private static void AddSyntax(DicomTransferSyntax? syntax, List<DicomTransferSyntax> syntaxes)
    {
        if (syntax is not null && !syntaxes.Contains(syntax))
        {
            syntaxes.Add(syntax);
        }
    }

    public void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason)
    {
    }

    public void OnConnectionClosed(Exception? exception)
    {
    }

    /// <summary>
    /// Delegates to a static handler so storing does not depend on instance state.
    /// </summary>
    public Task<DicomCStoreResponse> OnCStoreRequestAsync(DicomCStoreRequest request)
    {
        return HandleCStoreAsync(request);
    }

    /// <summary>
    /// Report series are checked first, then snapshot series; everything else goes through the
    /// queued writer. Any exception becomes a ProcessingFailure response.
    /// </summary>
    internal static async Task<DicomCStoreResponse> HandleCStoreAsync(DicomCStoreRequest request)
    {
        try
        {
            var dataset = request.Dataset;

            if (ReportDicom.IsReportSeries(dataset))
            {
                Directory.CreateDirectory(ReportDicom.InboxDir);
                var reportPath = ReportDicom.BuildInboxPath(dataset);
                await request.File.SaveAsync(reportPath);
                try
                {
                    reportReceived?.Invoke(reportPath);
                }
                catch { }
                return new DicomCStoreResponse(request, DicomStatus.Success);
            }

            if (SnapshotPackager.IsMatchingSeries(dataset))
            {
                Directory.CreateDirectory(SnapshotPackager.InboxDir);
                await request.File.SaveAsync(SnapshotPackager.BuildInboxPath(dataset));
                return new DicomCStoreResponse(request, DicomStatus.Success);
            }

            // A missing SOP Instance UID becomes a new GUID, giving each such instance a distinct
            // file name. A missing series UID falls back to a fixed StringTable folder name.
            var sopInstanceUid = dataset.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, Guid.NewGuid().ToString(StringTable.mzy()));
            var seriesInstanceUid = dataset.GetSingleValueOrDefault(DicomTag.SeriesInstanceUID, StringTable.rmm());
            var seriesDirectory = Path.Combine(OutputDirectory, SanitizeFileName(seriesInstanceUid));
            EnsureDirectory(seriesDirectory);
            var filePath = Path.Combine(seriesDirectory, SanitizeFileName(sopInstanceUid) + StringTable.osi());

            // The path is already queued or written this session, so the request returns Success
            // without writing again.
            if (!queuedPaths.TryAdd(filePath, 0))
            {
                return new DicomCStoreResponse(request, DicomStatus.Success);
            }

            await using (var stream = new MemoryStream())
            {
                // The whole file is serialized into memory so the response can return before the
                // disk write happens.
                await request.File.SaveAsync(stream);
                var transferSyntax = request.File.FileMetaInfo?.TransferSyntax ?? dataset.InternalTransferSyntax;
                string? syntaxName = transferSyntax?.UID?.Name;
                byte[] bytes = stream.ToArray();
                EnsureWriterStarted();
                // Waits while pending bytes are at or above the limit, but only while some write
                // is outstanding, so a file larger than the limit still passes an empty queue.
                // Because the check comes before the add, 250 MiB pending plus a 20 MiB file
                // proceeds and reaches 270 MiB.
                while (Volatile.Read(in pendingBytes) >= MaxPendingBytes && Volatile.Read(in pendingWrites) > 0)
                {
                    await Task.Delay(20);
                }
                // The reservation is made before enqueueing so that it matches the writer's
                // release in its finally block.
                Interlocked.Add(ref pendingBytes, bytes.Length);
                Interlocked.Increment(ref pendingWrites);

                try
                {
                    await writeQueue.Writer.WriteAsync(new PendingFile { Path = filePath, Bytes = bytes, TransferSyntax = syntaxName });
                }
                catch
                {
                    // The enqueue failed, so the reservation and the path claim are undone and the
                    // failure is reported to the sender.
                    Interlocked.Add(ref pendingBytes, -bytes.Length);
                    Interlocked.Decrement(ref pendingWrites);
                    queuedPaths.TryRemove(filePath, out _);
                    return new DicomCStoreResponse(request, DicomStatus.ProcessingFailure);
                }

                return new DicomCStoreResponse(request, DicomStatus.Success);
            }
        }
        catch
        {
            return new DicomCStoreResponse(request, DicomStatus.ProcessingFailure);
        }
    }

    public Task OnCStoreRequestExceptionAsync(string tempFileName, Exception e) => Task.CompletedTask;

    /// <summary>
    /// Invalid file-name characters become underscores and the name is trimmed. An empty or all-dot
    /// result becomes a StringTable prefix plus one underscore per character, so ".." gives the
    /// prefix followed by "__". The result is cut to 80 characters.
    /// </summary>
    internal static string SanitizeFileName(string name)
    {
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(invalid, '_');
        }

        name = name.Trim();
        if (name.Length == 0 || name.Trim('.').Length == 0)
        {
            name = StringTable.ltv() + new string('_', name.Length);
        }

        return name.Length <= 80 ? name : name[..80];
    }
}
