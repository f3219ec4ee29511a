using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using Dialogs;
using FellowOakDicom;
using FellowOakDicom.Network;
using Imaging;
using Resources;
using Xunit;

namespace SyneRen.Tests;

/// <summary>
/// dcmtk on free 127.0.0.1 ports in a temp folder: dcmqrscp (query/retrieve, loaded with two
/// studies by storescu) and storescp (storage). Killed when the class is done.
/// </summary>
public sealed class PacsFixture : IDisposable
{
    /// <summary>
    /// These AE titles must match the HostTable and AETable written below. LocalAe at ListenPort is
    /// the only move destination dcmqrscp knows.
    /// </summary>
    public const string QrAe = "QRSCP", StoreAe = "STORESCP", LocalAe = "SYNEREN";
    public readonly string Root = Directory.CreateTempSubdirectory("pacs").FullName;
    /// <summary>
    /// Ports are chosen once per fixture. The tool command lines, the config and every Settings
    /// call read these fields.
    /// </summary>
    public readonly int QrPort = FreePort(), StorePort = FreePort(), ListenPort = FreePort();
    public string StoreDir => Path.Combine(Root, "storescp");
    public readonly Dictionary<string, List<string>> Studies = new();
    public readonly Dictionary<string, string> StudyPatient = new();
    private readonly List<Process> processes = new();

    public PacsFixture()
    {
        // A constructor that throws yields no instance, so nothing else would call Dispose.
        // Disposing here kills tools that already started and deletes the temp folder.
        try { Setup(); }
        catch { Dispose(); throw; }
    }

    private void Setup()
    {
        // GetFolderPath gives "" for a per-user folder that does not exist yet.
        Directory.CreateDirectory(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!);
        Directory.CreateDirectory(StoreDir);
        Directory.CreateDirectory(Path.Combine(Root, "db"));
        Directory.CreateDirectory(Path.Combine(Root, "src"));
        var config = Path.Combine(Root, "dcmqrscp.cfg");
        // The HostTable lets dcmqrscp send C-MOVE results to SYNEREN at ListenPort. The AETable
        // gives QRSCP a read-write store in db that accepts any calling AE.
        File.WriteAllText(config, $"""
            NetworkTCPPort = {QrPort}
            MaxPDUSize = 16384
            MaxAssociations = 16
            HostTable BEGIN
            syneren = ({LocalAe}, 127.0.0.1, {ListenPort})
            HostTable END
            VendorTable BEGIN
            VendorTable END
            AETable BEGIN
            {QrAe} {Path.Combine(Root, "db")} RW (200, 1024mb) ANY
            AETable END
            """);
        // Start returns only once the port accepts a connection, so the storescu load below does
        // not race the server.
        Start("dcmqrscp", QrPort, "-c", config);
        // storescp takes its port as the last argument. For dcmqrscp, Start appends the port
        // itself.
        Start("storescp", StorePort, "-aet", StoreAe, "-od", StoreDir, StorePort.ToString());

        // Study 1: two series (2 + 1 images), study 2: one series of 2 images.
        var files = new List<string>();
        foreach (var (patient, date, counts) in new[] { ("PID1", "20240115", new[] { 2, 1 }), ("PID2", "20240220", new[] { 2 }) })
        {
            // Odd length: the NUL that pads the UID on the wire must not reach the results.
            var study = DicomUID.Generate().UID;
            if (study.Length % 2 == 0) study += "1";
            Studies[study] = new List<string>();
            StudyPatient[study] = patient;
            for (int s = 0; s < counts.Length; s++)
            {
                var series = DicomUID.Generate().UID;
                for (int n = 1; n <= counts[s]; n++)
                {
                    // A 4 x 4 image of zeros. Series numbers start at 1, and instance numbers
                    // start at 1 within each series.
                    var ds = TestDicom.Image(patient, study, series, s + 1, n, new ushort[16], 4);
                    ds.AddOrUpdate(DicomTag.StudyDate, date);
                    Studies[study].Add(ds.GetString(DicomTag.SOPInstanceUID));
                    // The file is named after its SOP Instance UID. The C-STORE test finds its
                    // source file by that name.
                    files.Add(TestDicom.Save(ds, Path.Combine(Root, "src", Studies[study].Last())));
                }
            }
        }
        // LOADER is absent from the HostTable. Storing still works because the AETable allows any
        // peer. All files go in one run, before any test starts.
        TestDicom.Run("storescu", new[] { "-aet", "LOADER", "-aec", QrAe, "127.0.0.1", QrPort.ToString() }.Concat(files).ToArray());
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free loopback port. Stop releases it so a tool can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private void Start(string tool, int port, params string[] args)
    {
        var start = new ProcessStartInfo(tool) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Root };
        foreach (var a in args) start.ArgumentList.Add(a);
        // dcmqrscp takes its port as a trailing argument after the options.
        if (tool == "dcmqrscp") start.ArgumentList.Add(port.ToString());
        var process = Process.Start(start)!;
        // Redirected output is drained and discarded so a full pipe cannot stall the tool.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // The process is recorded before waiting, so Dispose kills it even if it never listens.
        processes.Add(process);
        // Polls every 100 ms for up to 10 s. After the deadline the SocketException escapes and
        // setup fails.
        var until = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            try { using var probe = new TcpClient("127.0.0.1", port); return; }
            catch (SocketException) when (DateTime.UtcNow < until) { Thread.Sleep(100); }
        }
    }

    /// <summary>Settings pointing at this machine; saved where ClientSettings.Load reads them (plain JSON,
    /// as DPAPI does not exist here).</summary>
    internal ClientSettings Settings(string remoteAe, int port, string method = null)
    {
        var settings = new ClientSettings
        {
            RemoteHost = "127.0.0.1", RemotePort = port, RemoteAeTitle = remoteAe,
            LocalAeTitle = LocalAe, LocalListenPort = ListenPort, SettingsVersion = ClientSettings.SettingsVersionCurrent,
            RetrieveMethod = method ?? StringTable.DefaultRetrieveMethod()
        };
        // FilePath is a non-public static property. If it is renamed, GetProperty returns null and
        // the "!" turns that into a NullReferenceException.
        var path = (string)typeof(ClientSettings).GetProperty("FilePath", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Each call overwrites the saved file, so the last Settings call before a job decides
        // which peer that job uses.
        File.WriteAllText(path, JsonSerializer.Serialize(settings));
        return settings;
    }

    public void Dispose()
    {
        foreach (var p in processes)
        {
            // Failures are ignored so every process is still disposed and the folder still
            // removed.
            try { p.Kill(entireProcessTree: true); p.WaitForExit(5000); } catch { }
            p.Dispose();
        }
        try { Directory.Delete(Root, true); } catch { }
    }
}

/// <summary>
/// The PACS jobs through DicomRetriever, CStoreService, PresentationStateBuilder and ReportDicom
/// against dcmtk: echo, study search, download by C-MOVE and C-GET, storing measurements and the
/// report, receiving, and how a refused or aborted association surfaces.
/// </summary>
public class PacsTests : IClassFixture<PacsFixture>
{
    /// <summary>
    /// Every network await is bounded by 60 s, so a hung association fails the test instead of
    /// stalling the run.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(60);
    private readonly PacsFixture pacs;

    public PacsTests(PacsFixture pacs) => this.pacs = pacs;

    [Fact]
    public async Task EchoSucceedsAgainstStorescpAndFailsWithTheProgramsMessageWhenNothingListens()
    {
        var (ok, message) = await new DicomRetriever(pacs.Settings(PacsFixture.StoreAe, pacs.StorePort)).VerifyConnectionAsync().WaitAsync(Limit);
        Assert.True(ok, message);
        Assert.Contains(PacsFixture.StoreAe, message);

        // A freshly released port with nothing bound to it, so the connection is refused.
        var closed = PacsFixture.FreePort();
        (ok, message) = await new DicomRetriever(pacs.Settings(PacsFixture.StoreAe, closed)).VerifyConnectionAsync().WaitAsync(Limit);
        Assert.False(ok);
        // The connection-refused text, not the generic one.
        Assert.Equal(StringTable.EchoErrorText3() + "127.0.0.1" + StringTable.GetString324() + closed + StringTable.EchoErrorText4() + StringTable.EchoErrorText6(), message);
    }

    [Fact]
    public async Task FindStudiesReturnsBothStudiesWithNameAndDateAndThePatientIdFilterOne()
    {
        var retriever = new DicomRetriever(pacs.Settings(PacsFixture.QrAe, pacs.QrPort));
        // Empty filters match every study in QRSCP.
        var all = await retriever.FindStudiesAsync("", "", "", "", "").WaitAsync(Limit);

        Assert.False(retriever.LastFindFailed);
        // Compared after sorting, because the order of the find results is not asserted.
        Assert.Equal(pacs.Studies.Keys.OrderBy(k => k), all.Select(s => s.StudyInstanceUid).OrderBy(k => k));
        var first = all.Single(s => s.PatientId == "PID1");
        Assert.Equal("PATIENT PID1", first.PatientName);
        // StudyDate is shown as yyyy-MM-dd, while StudyDateRaw keeps the DICOM form.
        Assert.Equal("2024-01-15", first.StudyDate);
        Assert.Equal("20240115", first.StudyDateRaw);

        var one = await retriever.FindStudiesAsync("", "PID2", "", "", "").WaitAsync(Limit);
        Assert.Equal("PID2", Assert.Single(one).PatientId);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task RetrieveFillsTheStudyFolderByCMoveAndByCGet(bool move)
    {
        // C-MOVE and C-GET each retrieve a different study.
        var study = pacs.Studies.Keys.ElementAt(move ? 0 : 1);
        var settings = pacs.Settings(PacsFixture.QrAe, pacs.QrPort, move ? StringTable.MoveMethodName() : StringTable.GetMethodName());
        var (success, folder, message) = await new DicomRetriever(settings)
            .RetrieveStudyAsync(study, null, default, pacs.StudyPatient[study], "CT").WaitAsync(Limit);
        try
        {
            Assert.True(success, message);
            var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).ToList();
            // Each file is named by its SOP Instance UID plus the suffix from StringTable.osi().
            Assert.Equal(pacs.Studies[study].Select(s => s + StringTable.osi()).OrderBy(s => s), files.Select(Path.GetFileName).OrderBy(s => s));
            Assert.All(files, f => Assert.Equal(study, DicomFile.Open(f).Dataset.GetString(DicomTag.StudyInstanceUID)));
            Assert.False(DicomRetriever.IsRetrieving);
            // Once the task completes, no retrieval is in progress and the study counts as
            // retrieved.
            Assert.True(DicomRetriever.HasRetrievedFiles(study));
        }
        finally
        {
            // folder can be null, so the delete runs only when a folder was returned.
            if (folder != null) Directory.Delete(folder, true);
        }
    }

    /// <summary>The first study as the viewer loads it from a folder, with the loader's series UIDs.</summary>
    private StudyViewModel LoadedStudy()
    {
        var src = Path.Combine(pacs.Root, "src");
        // Loaded from the same files that were sent to QRSCP, so the study and series UIDs match
        // those in the PACS.
        var studies = new SeriesLoader().LoadStudiesAsync(src, null, CancellationToken.None, LoadingProfile.Create(src, new ViewerSettings())).GetAwaiter().GetResult();
        return studies.Single(s => s.StudyInstanceUid == pacs.Studies.Keys.First());
    }

    /// <summary>An ellipse measured on the series' first image, keyed the way the viewer keys its overlays.</summary>
    private static Shot Measured(DicomSeries series) => new()
    {
        SeriesUid = series.SeriesInstanceUid,
        ShotKey = new KeyImage2 { Series = series, ImageIndex = 0 }.AnnotationKey,
        Items = { new Annotation { Elements = { new Annotation2 { Type = StringTable.GetString203(), HasPixel = true, Px1 = 2, Py1 = 2, Px2 = 6, Py2 = 5 } } } },
    };

    /// <summary>
    /// Matched by file-name ending. Single fails if the instance arrived twice or not at all.
    /// </summary>
    private string Stored(string sopUid) => Directory.EnumerateFiles(pacs.StoreDir).Single(f => f.EndsWith(sopUid));

    [Fact]
    public async Task PresentationStateAndDeletedReportStoresReachStorescp()
    {
        // Called only for its side effect: StoreAsync reads the saved settings, which now point at
        // storescp.
        pacs.Settings(PacsFixture.StoreAe, pacs.StorePort);
        var study = LoadedStudy();
        var image = study.Series[0].Instances[0].FilePath;
        var report = new Report();
        report.Shots.Add(Measured(study.Series[0]));
        // Window centre 35 and width 350 must reappear as (0028,1050) and (0028,1051) in the dump.
        report.Views.Add(new DisplayState { SeriesUid = study.Series[0].SeriesInstanceUid, Wl = 35, Ww = 350, WwwlUser = true });

        var (status, detail) = await PresentationStateBuilder.StoreAsync(study, report).WaitAsync(Limit);
        Assert.Equal(StringTable.SentSecondary(), status);
        // The SOP UID is derived from the prefix and the study UID, so the test can predict it and
        // find the stored file.
        var sop = ExportFileValidator.CreateUid(StringTable.PresentationUidPrefix(), study.StudyInstanceUid);
        Assert.StartsWith(sop, detail);
        // -q keeps the dump quiet, and -Un prints UIDs as numbers, so Contains can match raw UID
        // strings.
        var dump = TestDicom.Run("dcmdump", "-q", "-Un", Stored(sop));
        Assert.Contains(DicomUID.GrayscaleSoftcopyPresentationStateStorage.UID, dump);
        Assert.Contains(DicomFile.Open(image).Dataset.GetString(DicomTag.SOPInstanceUID), dump);
        // (0070,0001) is the Graphic Annotation Sequence that carries the ellipse.
        Assert.Contains("(0070,0001)", dump);
        Assert.Contains(StringTable.EllipseGraphicType(), dump);
        Assert.Contains("(0028,1050) DS [35]", dump);
        Assert.Contains("(0028,1051) DS [350]", dump);

        // A deleted report is the SR variant whose text needs no document conversion.
        var (ok, message, saved) = await ReportDicom.StoreReportAsync(study, new ReportInstance { Author = "VET", Deleted = true, Version = 2 }, null, null).WaitAsync(Limit);
        Assert.True(ok, message);
        var file = Stored(saved.SopInstanceUid);
        Assert.Contains(DicomUID.BasicTextSRStorage.UID, TestDicom.Run("dcmdump", "-q", "-Un", file));
        var back = ReportDicom.ReadReportMetadata(file);
        Assert.Equal((2, "VET", true, study.StudyInstanceUid), (back.Version, back.Author, back.Deleted, back.StudyInstanceUid));
    }

    [Fact]
    public async Task MeasurementsStoredToThePacsComeBackThroughTheSnapshotInbox()
    {
        // This time the store, the find and the move all go to QRSCP.
        var settings = pacs.Settings(PacsFixture.QrAe, pacs.QrPort);
        var study = LoadedStudy();
        var report = new Report();
        report.Shots.Add(Measured(study.Series[0]));
        report.KeyImages.Add(new KeyImage { SeriesUid = study.Series[0].SeriesInstanceUid, ImageIndex = 0 });
        var (status, detail) = await PresentationStateBuilder.StoreAsync(study, report).WaitAsync(Limit);
        // Passing detail as the message shows the store's reason if it fails.
        Assert.True(status == StringTable.SentSecondary(), detail);

        // The listener routes the measurements series into the snapshot inbox, where the move waits for it.
        var found = await SnapshotPackager.FindSeriesAsync(settings, study.StudyInstanceUid, study.PatientId).WaitAsync(Limit);
        Assert.NotNull(found);
        var (document, error) = await SnapshotPackager.RetrieveInstanceAsync(found, study.StudyInstanceUid, study.PatientId).WaitAsync(Limit);
        Assert.True(document != null, error);
        Assert.Equal(study.Series[0].SeriesInstanceUid, Assert.Single(document.KeyImages).SeriesUid);
        // The measurement binds back to the image it was drawn on.
        var shot = Assert.Single(SnapshotPackager.ResolveManifest(document, study).items);
        Assert.True(SnapshotPackager.TryResolveShot(study, shot, out var series, out var index, out _));
        Assert.Equal((study.Series[0], 0), (series, index));
        Assert.Single(shot.Items);
    }

    [Fact]
    public async Task CStoreServiceWritesWhatStorescuSendsIntoItsOutputFolder()
    {
        var port = PacsFixture.FreePort();
        var output = Path.Combine(pacs.Root, "received");
        // These are static settings, so they stay set for any later test in the process.
        CStoreService.OutputDirectory = output;
        // storescu calls from its default AE, which nothing has configured, so the calling-AE
        // check is switched off.
        CStoreService.EnforceCallingAe = false;
        CStoreService.ResetStatistics();
        var study = pacs.Studies.Keys.Last();
        var source = Path.Combine(pacs.Root, "src", pacs.Studies[study][0]);
        // Disposing stops the server only after the backpressure wait, so every received file is
        // written first.
        using (DicomServerFactory.Create<CStoreService>(port))
        {
            // storescu runs synchronously, so it is pushed to the pool where WaitAsync can bound
            // it.
            await Task.Run(() => TestDicom.Run("storescu", "-aec", "ANY", "127.0.0.1", port.ToString(), source)).WaitAsync(Limit);
            await CStoreService.WaitForBackpressureAsync().WaitAsync(Limit);
        }
        var series = DicomFile.Open(source).Dataset.GetString(DicomTag.SeriesInstanceUID);
        // Received files land in output/<series UID>/<SOP UID + suffix>.
        var stored = Path.Combine(output, series, pacs.Studies[study][0] + StringTable.osi());
        Assert.Equal(pacs.Studies[study][0], DicomFile.Open(stored).Dataset.GetString(DicomTag.SOPInstanceUID));
    }

    [Fact]
    public async Task RefusedAndAbortedAssociationsAreTheErrorsDicomRetrieverTreatsAsRetryable()
    {
        var study = pacs.Studies.Keys.First();
        var rejected = await Assert.ThrowsAsync<DicomAssociationRejectedException>(
            () => ReportDicom.FindLatestReportAsync(pacs.Settings("NOSUCHAE", pacs.QrPort), study, "PID1", null).WaitAsync(Limit));
        Assert.True(DicomRetriever.IsRetryableNetworkError(rejected));

        // A peer that answers the association request with A-ABORT.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var peer = Task.Run(async () =>
        {
            using var socket = await listener.AcceptTcpClientAsync();
            var stream = socket.GetStream();
            // Reads the association request once before replying.
            await stream.ReadAsync(new byte[65536]);
            await stream.WriteAsync(new byte[] { 0x07, 0, 0, 0, 0, 4, 0, 0, 2, 0 });
            // Keeping the socket open lets the client read the abort before the connection closes.
            await Task.Delay(500);
        });
        var aborted = await Assert.ThrowsAsync<DicomAssociationAbortedException>(
            () => ReportDicom.FindLatestReportAsync(pacs.Settings(PacsFixture.QrAe, ((IPEndPoint)listener.LocalEndpoint).Port), study, "PID1", null).WaitAsync(Limit));
        Assert.True(DicomRetriever.IsRetryableNetworkError(aborted));
        // Awaiting the peer surfaces any exception from the fake server.
        await peer;
        listener.Stop();
    }
}
