using System.Text.RegularExpressions;
using Dialogs;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using Imaging;
using Resources;
using SyneRen.Services;
using Xunit;

namespace SyneRen.Tests;

/// <summary>
/// Exports: a DICOM folder with DICOMDIR and de-identification (Dialogs.DicomExporter). Sources are
/// written by the test; dcmtk (dcmdump, dcmcjpeg, dcmdjpeg) reads and codes what the export wrote.
/// </summary>
public class ExportTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temp folder, and
    /// Dispose deletes it.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("export").FullName;
    /// <summary>
    /// Gives 64 values, all below 4096, scattered by the factor 997; for example, i = 5 gives 4985
    /// % 4096 = 889.
    /// </summary>
    private static readonly ushort[] Pixels = Enumerable.Range(0, 64).Select(i => (ushort)(i * 997 % 4096)).ToArray();

    public void Dispose() => Directory.Delete(root, true);

    private string Source(string name, DicomDataset dataset)
    {
        Directory.CreateDirectory(Path.Combine(root, "src"));
        return TestDicom.Save(dataset, Path.Combine(root, "src", name));
    }

    private static StudyViewModel Study(string patientId, string studyUid, params string[][] seriesFiles)
    {
        var study = new StudyViewModel { StudyInstanceUid = studyUid, PatientId = patientId, PatientName = "PATIENT^" + patientId };
        for (int i = 0; i < seriesFiles.Length; i++)
        {
            var series = new DicomSeries { SeriesInstanceUid = studyUid + "." + (i + 1) };
            series.Instances.AddRange(seriesFiles[i].Select(f => new DicomInstance { FilePath = f }));
            study.Series.Add(series);
        }
        return study;
    }

    /// <summary>Every value of <paramref name="tag"/> in the file, as dcmdump reads it.</summary>
    private static List<string> Dump(string file, string tag) =>
        Regex.Matches(TestDicom.Run("dcmdump", "-q", "-Un", "+L", "+P", tag, file), @"^\s*\([0-9a-f,]+\) \w\w [\[=]?([^\]#]*?)\]?\s+#", RegexOptions.Multiline)
            .Select(m => m.Groups[1].Value.Trim()).ToList();

    private static byte[] Frame(string file) => DicomPixelData.Create(DicomFile.Open(file).Dataset).GetFrame(0).Data;

    [Fact]
    public async Task FolderExportWritesDicomDirThatListsEveryImage()
    {
        // patient[1] is the digit of "P1" or "P2", so these UIDs match the ones passed to Study
        // below; for example, P2 series 1 gives "1.2.826.0.1.3680043.2.9.2.1".
        string Image(string patient, int series, int n) => Source(patient + series + n,
            TestDicom.Image(patient, "1.2.826.0.1.3680043.2.9." + patient[1], "1.2.826.0.1.3680043.2.9." + patient[1] + "." + series, series, n, Pixels, 8));
        var a = Study("P1", "1.2.826.0.1.3680043.2.9.1", new[] { Image("P1", 1, 1), Image("P1", 1, 2) }, new[] { Image("P1", 2, 1) });
        // The second study lists one file of the first again and one that does not exist: each is
        // written once, the missing one not at all.
        var b = Study("P2", "1.2.826.0.1.3680043.2.9.2", new[] { Image("P2", 1, 1), a.Series[0].Instances[0].FilePath, Path.Combine(root, "gone") });
        var output = Path.Combine(root, "out");

        var result = await Dialogs.DicomExporter.ExportAsync(output, new[] { a, b }, DicomExportSyntax.Original, true);

        // Four distinct files exist: three of P1 and a new one of P2. The repeated path and the
        // missing one add nothing.
        Assert.Equal(new ExportResult(4, 0, 4, 0, 0, 0), result);
        var ids = Dump(Path.Combine(output, "DICOMDIR"), "0004,1500");
        Assert.Equal(4, ids.Count);
        foreach (var id in ids)
        {
            // A Referenced File ID (0004,1500) holds path components separated by backslashes,
            // relative to the export folder.
            var file = Path.Combine(new[] { output }.Concat(id.Split('\\')).ToArray());
            // The n-th referenced SOP Instance UID (0004,1511) must match the SOP Instance UID
            // (0008,0018) inside the file of the n-th ID. IndexOf is enough because the IDs are
            // unique.
            Assert.Equal(Dump(file, "0008,0018"), Dump(Path.Combine(output, "DICOMDIR"), "0004,1511").Skip(ids.IndexOf(id)).Take(1));
        }
        // One patient record per patient, in study order.
        Assert.Equal(new[] { "P1", "P2" }, Dump(Path.Combine(output, "DICOMDIR"), "0010,0020"));
    }

    [Fact]
    public async Task ExportWithNothingToWriteThrows()
    {
        var study = Study("P1", "1.2.3", new[] { Path.Combine(root, "missing") });
        // The only listed file is missing, so nothing can be written and the export must fail
        // rather than write an empty folder.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Dialogs.DicomExporter.ExportAsync(root, new[] { study }, DicomExportSyntax.Original, true));
    }

    [Fact]
    public async Task DeidentifiedExportReplacesIdentityKeepsUidsConsistentAndSkipsNonImageAndBurnedIn()
    {
        const string studyUid = "1.2.826.0.1.3680043.2.9.5";
        DicomDataset Named(int n)
        {
            var ds = TestDicom.Image("PID123", studyUid, studyUid + ".1", 1, n, Pixels, 8);
            ds.AddOrUpdate(DicomTag.PatientName, "Smith^Rex");
            ds.AddOrUpdate(DicomTag.SeriesDescription, "Rex thorax");
            ds.AddOrUpdate(DicomTag.StudyDescription, "Thorax");
            ds.AddOrUpdate(DicomTag.PatientSpeciesDescription, "Canine");
            return ds;
        }
        var burned = Named(3);
        // This value is lowercase and padded, yet the file must still be left out, because only
        // two files are written.
        burned.AddOrUpdate(DicomTag.BurnedInAnnotation, "yes ");
        var report = Named(4);
        // With no pixel data the file is not an image and must be skipped.
        report.Remove(DicomTag.PixelData);
        var files = new[] { Source("1", Named(1)), Source("2", Named(2)), Source("3", burned), Source("4", report) };
        var study = Study("PID123", studyUid, files);
        // The study also carries the name "Smith^Rex", so "Rex thorax" names the patient and must
        // go, while "Thorax" stays.
        study.PatientName = "Smith^Rex";
        var output = Path.Combine(root, "anon");

        var result = await Dialogs.DicomExporter.ExportAsync(output, new[] { study }, DicomExportSyntax.Original, true, new ExportContext(true));

        // Two images are written; the burned-in one and the non-image one are each counted as
        // skipped, not written.
        Assert.Equal(new ExportResult(2, 0, 2, 0, 1, 1), result);
        var dicomDir = Path.Combine(output, "DICOMDIR");
        var written = Dump(dicomDir, "0004,1500").Select(id => Path.Combine(new[] { output }.Concat(id.Split('\\')).ToArray())).ToList();
        Assert.Equal(2, written.Count);
        var token = Assert.Single(Dump(dicomDir, "0010,0020"));
        // Patient ID and name are both replaced by the same token.
        Assert.Equal(token, Assert.Single(Dump(dicomDir, "0010,0010")));
        Assert.DoesNotContain("PID123", token);
        // The study UID is replaced once. Every file below must carry that same new UID, so the
        // series still group under one study.
        var newStudyUid = Assert.Single(Dump(dicomDir, "0020,000d"));
        Assert.NotEqual(studyUid, newStudyUid);
        foreach (var file in written)
        {
            Assert.Equal(new[] { token }, Dump(file, "0010,0010"));
            Assert.Equal(new[] { token }, Dump(file, "0010,0020"));
            Assert.Equal(new[] { newStudyUid }, Dump(file, "0020,000d"));
            // The species does not identify the patient and is kept.
            Assert.Equal(new[] { "Canine" }, Dump(file, "0010,2201"));
            // A description naming the patient is dropped, another one kept.
            Assert.Empty(Dump(file, "0008,103e"));
            Assert.Equal(new[] { "Thorax" }, Dump(file, "0008,1030"));
            // (0012,0062) is Patient Identity Removed, set on each de-identified file.
            Assert.Equal(new[] { "YES" }, Dump(file, "0012,0062"));
        }
        // The records must reference the SOP Instance UIDs as they now are in the written files,
        // in the same order.
        Assert.Equal(written.SelectMany(f => Dump(f, "0008,0018")), Dump(dicomDir, "0004,1511"));
    }

    [Fact]
    public async Task UncompressedTurnsJpegLosslessSourceIntoExplicitLittleEndian()
    {
        var native = Source("native", TestDicom.Image("P1", "1.2.3.4", "1.2.3.4.1", 1, 1, Pixels, 8));
        var jpeg = Path.Combine(root, "src", "jpeg");
        // Runs an outside encoder, so the source is JPEG Lossless SV1 (1.2.840.10008.1.2.4.70)
        // independently of the code under test.
        TestDicom.Run("dcmcjpeg", "+e1", native, jpeg);
        Assert.Equal(new[] { "1.2.840.10008.1.2.4.70" }, Dump(jpeg, "0002,0010"));
        var output = Path.Combine(root, "plain");

        await Dialogs.DicomExporter.ExportAsync(output, new[] { Study("P1", "1.2.3.4", new[] { jpeg }) }, DicomExportSyntax.Uncompressed, false);

        var file = Path.Combine(output, "PACSCLNT", "_1", "ST1", "SE1", "IM1");
        // 1.2.840.10008.1.2.1 is Explicit VR Little Endian.
        Assert.Equal(new[] { "1.2.840.10008.1.2.1" }, Dump(file, "0002,0010"));
        // The lossless round trip must keep every pixel exactly.
        Assert.Equal(Frame(native), Frame(file));
    }

    [Fact]
    public async Task LosslessJpegWritesSv1ThatDcmdjpegDecodesToTheSamePixels()
    {
        var native = Source("native", TestDicom.Image("P1", "1.2.3.4", "1.2.3.4.1", 1, 1, Pixels, 8));
        var output = Path.Combine(root, "jpeg");

        var result = await Dialogs.DicomExporter.ExportAsync(output, new[] { Study("P1", "1.2.3.4", new[] { native }) }, DicomExportSyntax.LosslessJpeg, false);

        // The image was re-encoded, so nothing counts as kept in its source syntax.
        Assert.Equal(0, result.Kept);
        var file = Path.Combine(output, "PACSCLNT", "_1", "ST1", "SE1", "IM1");
        Assert.Equal(new[] { "1.2.840.10008.1.2.4.70" }, Dump(file, "0002,0010"));
        var decoded = Path.Combine(root, "decoded");
        TestDicom.Run("dcmdjpeg", file, decoded);
        // An independent decoder must get the original pixels back from what the export wrote.
        Assert.Equal(Frame(native), Frame(decoded));
    }
}

/// <summary>
/// AppContext data is shared by the whole process, so these tests must not run beside others.
/// </summary>
[CollectionDefinition(nameof(AppBaseDirectory), DisableParallelization = true)]
public class AppBaseDirectory { }

/// <summary>
/// CD/USB export (Dialogs.ViewerExporter) and CD mode (LicenseManager). Both find their files
/// beside the running program, so the test points AppContext.BaseDirectory at a folder of its own:
/// first the installed program with its viewer runtime, then the exported CD. Run alone, since the
/// base directory is shared by the whole process.
/// </summary>
[Collection(nameof(AppBaseDirectory))]
public class CdExportTests : IDisposable
{
    /// <summary>
    /// AppContext.BaseDirectory reads this key, so setting it moves where the code under test looks
    /// for its files.
    /// </summary>
    private const string BaseKey = "APP_CONTEXT_BASE_DIRECTORY";
    /// <summary>
    /// Saved so Dispose can restore it; otherwise later tests in the same process would look in a
    /// deleted folder.
    /// </summary>
    private readonly object originalBase = AppContext.GetData(BaseKey);
    private readonly string root = Directory.CreateTempSubdirectory("cd-export").FullName;

    public void Dispose()
    {
        AppContext.SetData(BaseKey, originalBase);
        Directory.Delete(root, true);
    }

    private string Write(string relative, string text = "x")
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>The viewer folder: the viewer, a runtime file and folder, and a DICOM folder of its
    /// own that must not reach the CD. With the launcher it is laid out as the README's Start says:
    /// CdViewer inside the program's folder; without, the program's folder itself.</summary>
    private string Install(bool withLauncher)
    {
        var install = Path.Combine(root, "install");
        var viewer = withLauncher ? Path.Combine("install", "CdViewer") : "install";
        Write(Path.Combine(viewer, StringTable.obq()));
        Write(Path.Combine(viewer, "runtime.dll"));
        Write(Path.Combine(viewer, "lib", "codec.dll"));
        Write(Path.Combine(viewer, StringTable.obr(), "old.dcm"));
        if (withLauncher) Write(Path.Combine(viewer, StringTable.rbu()));
        AppContext.SetData(BaseKey, install);
        return install;
    }

    /// <summary>One study whose two files share a name in different source folders.</summary>
    private StudyViewModel Study()
    {
        var study = new StudyViewModel { StudyInstanceUid = "1.2.3", PatientId = "PID7", PatientName = "Max", StudyDate = "20240102" };
        var series = new DicomSeries { SeriesInstanceUid = "1.2.3.1" };
        // Both files are named IM1, so the export must give them distinct names on the CD (checked
        // by reading both contents back).
        series.Instances.Add(new DicomInstance { FilePath = Write(Path.Combine("a", "IM1"), "first") });
        series.Instances.Add(new DicomInstance { FilePath = Write(Path.Combine("b", "IM1"), "second") });
        study.Series.Add(series);
        return study;
    }

    [Fact]
    public async Task CdExportWithLauncherHoldsStudyLauncherRuntimeAndSettingsThatTrimReadsIntoCdMode()
    {
        Install(withLauncher: true);
        var cd = Path.Combine(root, "cd");

        var start = await ViewerExporter.ExportSeriesAsync(cd, new[] { Study() });

        Assert.Equal(ViewerExporter.ViewerFolderName, start);
        Assert.True(File.Exists(Path.Combine(cd, start)));
        var program = Path.Combine(cd, StringTable.rbv());
        Assert.True(File.Exists(Path.Combine(program, StringTable.obq())));
        Assert.True(File.Exists(Path.Combine(program, "runtime.dll")));
        Assert.True(File.Exists(Path.Combine(program, "lib", "codec.dll")));
        // The viewer's own DICOM folder must not be copied along with the program.
        Assert.False(Directory.Exists(Path.Combine(program, StringTable.obr())));
        var images = Path.Combine(cd, StringTable.obr());
        Assert.Equal(new[] { "first", "second" }, Directory.GetFiles(images).Order().Select(File.ReadAllText));
        // This file must be absent when there is a launcher and present when there is none (see
        // the next test).
        Assert.False(File.Exists(Path.Combine(cd, Localizer.Choose(StringTable.rcr(), StringTable.rcs()))));

        // Runs the settings check as if the program had been started from the CD.
        AppContext.SetData(BaseKey, program);
        Assert.True(LicenseManager.Trim());
        Assert.True(LicenseManager.IsActive);
        Assert.Equal(("PID7", "Max", "20240102", false), (LicenseManager.Current!.PatientId, LicenseManager.Current.PatientName, LicenseManager.Current.StudyDate, LicenseManager.Current.AllowOpenOther));
        // The study folder is found outside the program folder, at the CD root.
        Assert.Equal(images, LicenseManager.gem());
    }

    [Fact]
    public async Task CdExportWithoutLauncherPutsViewerAtRootWithAutorunAndCdModeOpensTheStudyFolder()
    {
        Install(withLauncher: false);
        var cd = Path.Combine(root, "cd");

        var start = await ViewerExporter.ExportSeriesAsync(cd, new[] { Study() });

        Assert.Equal(StringTable.obq(), start);
        Assert.True(File.Exists(Path.Combine(cd, start)));
        Assert.True(File.Exists(Path.Combine(cd, Localizer.Choose(StringTable.rcr(), StringTable.rcs()))));
        AppContext.SetData(BaseKey, cd);
        Assert.True(LicenseManager.Trim());
        Assert.Equal(Path.Combine(cd, StringTable.obr()), LicenseManager.gem());
        // Both IM1 files reached the study folder.
        Assert.Equal(2, Directory.GetFiles(LicenseManager.gem()!).Length);
    }

    [Fact]
    public void TrimRefusesSettingsOfAnotherMode()
    {
        var folder = Path.Combine(root, "other");
        // Settings written for the mode "Full" must not switch on CD mode.
        Write(Path.Combine("other", StringTable.obv()), "{\"Mode\":\"Full\",\"DicomFolder\":\".\"}");
        AppContext.SetData(BaseKey, folder);
        Assert.False(LicenseManager.Trim());
    }
}
