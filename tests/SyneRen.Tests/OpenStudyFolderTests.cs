using Dialogs;
using FellowOakDicom;
using Imaging;
using Xunit;
using FileCache = App.Dicom.FileCache;
using ScanResult = Dialogs.DicomFileScanner.ScanResult;

namespace SyneRen.Tests;

/// <summary>
/// Job "open a study folder": ImageScanner walks the folder, DicomFileScanner reads each header
/// (DicomTextRecovery for the names) and SeriesLoader groups the headers into studies and series.
/// </summary>
public class OpenStudyFolderTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("open-folder").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>Two patients with one study each, two series per study, two files per series,
    /// spread over sub-folders with names that sort against the instance order.</summary>
    private void WriteTwoPatients()
    {
        var pixels = new ushort[16];
        foreach (var (patient, date) in new[] { ("P1", "20240101"), ("P2", "20240301") })
        {
            for (int series = 1; series <= 2; series++)
            {
                var sub = Directory.CreateDirectory(Path.Combine(folder, patient, "S" + (3 - series))).FullName;
                for (int instance = 1; instance <= 2; instance++)
                {
                    var ds = TestDicom.Image(patient, "1.2.826.0.1.3680043.2.1." + patient.Length + patient[1],
                        "1.2.826.0.1.3680043.2.1." + patient[1] + "." + series, series, instance, pixels, 4);
                    ds.AddOrUpdate(DicomTag.StudyDate, date);
                    TestDicom.Save(ds, Path.Combine(sub, "IM" + (10 - instance)));
                }
            }
        }
    }

    [Fact]
    public async Task ScanStudiesGroupsPatientsStudiesAndSeriesInOrderAndSkipsStrayFiles()
    {
        WriteTwoPatients();
        File.WriteAllText(Path.Combine(folder, "P1", "notes.txt"), "not a DICOM file");
        File.WriteAllBytes(Path.Combine(folder, "clip.mp4"), new byte[16]);

        var profile = LoadingProfile.Create(folder, new ViewerSettings());
        var studies = await new SeriesLoader().LoadStudiesAsync(folder, null, CancellationToken.None, profile);

        // The video file is offered as a study of its own, listed first; the text file is dropped.
        Assert.Equal(3, studies.Count);
        Assert.True(studies[0].IsVideoStudy);
        Assert.Equal(Path.Combine(folder, "clip.mp4"), Assert.Single(studies[0].Series).ExternalVideoPath);
        // Newest study first, series by number, instances by number whatever the file names.
        Assert.Equal(new[] { "P2", "P1" }, studies.Skip(1).Select(s => s.PatientId));
        foreach (var study in studies.Skip(1))
        {
            Assert.Equal(new[] { "1", "2" }, study.Series.Select(s => s.SeriesNumber));
            foreach (var series in study.Series)
            {
                Assert.Equal(new[] { 1, 2 }, series.Instances.Select(i => i.InstanceNumber));
                Assert.Equal(new[] { "IM9", "IM8" }, series.Instances.Select(i => i.FileName));
                Assert.All(series.Instances, i => Assert.Contains(Path.Combine(folder, study.PatientId), i.FilePath));
            }
        }
    }

    [Fact]
    public async Task RefreshWithHeaderCacheReadsOnlyNewFilesAndRegroupsAll()
    {
        WriteTwoPatients();
        var profile = LoadingProfile.Create(folder, new ViewerSettings());
        var cache = new Dictionary<string, ScanResult>();
        var loader = new SeriesLoader();

        Assert.Equal(2, (await loader.LoadStudiesWithCacheAsync(folder, cache, profile, CancellationToken.None)).Count);
        Assert.Equal(8, cache.Count);

        // A series arriving while the study is received: the next refresh adds it to its study.
        TestDicom.Save(TestDicom.Image("P1", "1.2.826.0.1.3680043.2.1.21", "1.2.826.0.1.3680043.2.1.1.3", 3, 1, new ushort[16], 4),
            Path.Combine(folder, "late.dcm"));
        var cached = cache[cache.Keys.First()];
        var studies = await loader.LoadStudiesWithCacheAsync(folder, cache, profile, CancellationToken.None);

        Assert.Equal(9, cache.Count);
        Assert.Same(cached, cache[cache.Keys.First()]);
        Assert.Equal(new[] { "1", "2", "3" }, studies.Single(s => s.PatientId == "P1").Series.Select(s => s.SeriesNumber));
    }

    [Fact]
    public async Task AStudyDateWrittenWithSeparatorsAndShortPartsStillOpens()
    {
        var ds = TestDicom.Image("P1", "1.2.3", "1.2.3.4", 1, 1, new ushort[16], 4);
        ds.AddOrUpdate(DicomTag.StudyDate, "2024.3.5");
        TestDicom.Save(ds, Path.Combine(folder, "dotted.dcm"));

        var studies = await new SeriesLoader().LoadStudiesAsync(folder, null, CancellationToken.None, LoadingProfile.Create(folder, new ViewerSettings()));

        Assert.Equal("P1", Assert.Single(studies).PatientId);
    }

    [Fact]
    public void LocalFilesAreReadInPlaceAndNeverCopiedToTheFileCache()
    {
        // Caching is for network folders: a local file is returned as it is even with caching on.
        var path = TestDicom.Save(TestDicom.Image("P1", "1.2.3", "1.2.3.4", 1, 1, new ushort[16], 4), Path.Combine(folder, "local.dcm"));
        FileCache.ClearCache();

        Assert.Equal(path, FileCache.ResolveLocalPath(path, true));
        Assert.Equal(0, FileCache.GetCacheSize());
    }

    /// <summary>Saves an image under a placeholder name of the same length, then puts the value
    /// bytes in its place as they stand in the file.</summary>
    private string WithNameBytes(string file, string characterSet, byte[] name)
    {
        var ds = TestDicom.Image(file, "1.2.3", "1.2.3." + file.Length, 1, 1, new ushort[16], 4);
        if (characterSet != null) ds.AddOrUpdate(DicomTag.SpecificCharacterSet, characterSet);
        ds.AddOrUpdate(DicomTag.PatientName, new string('Q', name.Length));
        var path = TestDicom.Save(ds, Path.Combine(folder, file));
        var bytes = File.ReadAllBytes(path);
        name.CopyTo(bytes, bytes.AsSpan().IndexOf(System.Text.Encoding.ASCII.GetBytes(new string('Q', name.Length))));
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public async Task PatientNamesAreRecoveredFromKoreanAndLatin1()
    {
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        var euckr = System.Text.Encoding.GetEncoding(949).GetBytes("홍길동");
        // ISO 2022 IR 149: ESC $ ) C designates KS X 1001, then the EUC-KR bytes.
        var iso2022 = WithNameBytes("k", "\\ISO 2022 IR 149", new byte[] { 0x1B, 0x24, 0x29, 0x43 }.Concat(euckr).ToArray());
        // EUC-KR bytes under no character set at all.
        var undeclared = WithNameBytes("kr", null, euckr);
        var latin1 = WithNameBytes("l1", "ISO_IR 100", System.Text.Encoding.Latin1.GetBytes("Müller^Rex"));

        var scanner = new DicomFileScanner();
        Assert.Equal("홍길동", (await scanner.LoadAsync(iso2022)).PatientName);
        Assert.Equal("홍길동", (await scanner.LoadAsync(undeclared)).PatientName);
        Assert.Equal("Müller^Rex", (await scanner.LoadAsync(latin1)).PatientName);
    }
}
