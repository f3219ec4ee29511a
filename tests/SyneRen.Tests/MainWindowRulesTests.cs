using FellowOakDicom;
using Imaging;
using Xunit;

namespace SyneRen.Tests;

/// <summary>
/// Rules under the main window's jobs that run without WPF: the slice lookup of a series that
/// synchronised scrolling and the 3-D cursor use (NormalIndex), and the report inbox a report sync
/// clears after storing a new version (ReportRetrieval.RemoveCached).
/// </summary>
public class MainWindowRulesTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("mainwindow").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Four sagittal slices (normal −X) written in the file order 2, 0, 3, 1 of their positions, so
    /// a series index is not a position rank.
    /// </summary>
    private DicomSeries SagittalSeries()
    {
        var series = new DicomSeries { SeriesInstanceUid = "1.2.826.0.1.3680043.2.9.1", Modality = "CT" };
        int[] order = { 2, 0, 3, 1 };
        for (int file = 0; file < order.Length; file++)
        {
            var ds = TestDicom.Image("MW", "1.2.826.0.1.3680043.2.9", series.SeriesInstanceUid, 1, file + 1, new ushort[16], 4);
            ds.AddOrUpdate(DicomTag.ImagePositionPatient, -5.0 * order[file], 0.0, 0.0);
            ds.AddOrUpdate(DicomTag.ImageOrientationPatient, 0.0, 1.0, 0.0, 0.0, 0.0, -1.0);
            ds.AddOrUpdate(DicomTag.PixelSpacing, 1.0, 1.0);
            series.Instances.Add(new DicomInstance { FilePath = TestDicom.Save(ds, Path.Combine(folder, "IM" + file)), InstanceNumber = file + 1 });
        }
        return series;
    }

    [Fact]
    public void NormalIndexMapsAPatientPointToTheNearestSliceAlongTheSeriesNormal()
    {
        NormalIndex index = NormalIndex.Build(SagittalSeries());

        Assert.Equal(new[] { -1.0, 0.0, 0.0 }, index.Normal);
        // Slice positions along −X: files hold 10, 0, 15, 5.
        Assert.Equal(2, index.GetIndex(new[] { -14.0, 40.0, -7.0 }));
        Assert.Equal(1, index.GetIndex(new[] { 2.0, 0.0, 0.0 }));
        // Halfway between 5 (file 3) and 10 (file 0): the lower index wins.
        Assert.Equal(0, index.GetIndex(new[] { -7.5, 0.0, 0.0 }));
        // The sample of a slice is its image centre; a point taken from it maps back to it.
        double[] sample = index.GetSample(3);
        Assert.Equal(-5.0, sample[0], 6);
        Assert.Equal(3, index.GetIndex(sample));
        Assert.Null(index.GetSample(4));
        Assert.Equal(0, NormalIndex.Build(new DicomSeries { SeriesInstanceUid = "1.2" }).GetIndex(sample));
    }

    [Fact]
    public void RemoveCachedDeletesOnlyTheRetrievedReportsOfThatStudy()
    {
        Directory.CreateDirectory(ReportDicom.InboxDir);
        string study = "1.2.826.0.1.3680043.2.9." + Random.Shared.Next(1, int.MaxValue);
        string own = TestDicom.Save(TestDicom.Image("MW", study, study + ".1", 1, 1, new ushort[4], 2), Path.Combine(ReportDicom.InboxDir, "mw-own-" + Guid.NewGuid().ToString("N")));
        string other = TestDicom.Save(TestDicom.Image("MW", study + ".9", study + ".2", 1, 1, new ushort[4], 2), Path.Combine(ReportDicom.InboxDir, "mw-other-" + Guid.NewGuid().ToString("N")));
        string junk = Path.Combine(ReportDicom.InboxDir, "mw-junk-" + Guid.NewGuid().ToString("N"));
        File.WriteAllText(junk, "not DICOM");
        try
        {
            ReportRetrieval.RemoveCached(study);

            Assert.False(File.Exists(own));
            Assert.True(File.Exists(other));
            Assert.True(File.Exists(junk));
        }
        finally
        {
            File.Delete(other);
            File.Delete(junk);
        }
    }
}
