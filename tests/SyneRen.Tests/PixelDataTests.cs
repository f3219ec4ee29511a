using Dialogs;
using FellowOakDicom;
using Imaging;
using Xunit;

namespace SyneRen.Tests;

/// <summary>
/// Job "measure on an image": PixelSpacingReader gives the mm scale and RoiStatistics reads the
/// pixels (native, or decoded by the codecs the DicomStreamReader gate reports as supported).
/// </summary>
public class PixelDataTests : IDisposable
{
    // Large enough that the compressed frames are smaller than the native ones.
    private const int Size = 64;
    /// <summary>
    /// This polygon covers all of the 64 x 64 image, so every pixel counts: Count is 4096.
    /// </summary>
    private static readonly (double X, double Y)[] WholeImage = { (0, 0), (Size, 0), (Size, Size), (0, Size) };
    private readonly string folder = Directory.CreateTempSubdirectory("pixel-data").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Value = 1000 + 3 * column + row. For example, i = 65 (row 1, column 1) gives 1004. The range
    /// is 1000 to 1252.
    /// </summary>
    private static ushort[] Ramp() => Enumerable.Range(0, Size * Size).Select(i => (ushort)(1000 + i % Size * 3 + i / Size)).ToArray();

    private string SaveCt(string name, ushort[] pixels, Action<DicomDataset>? edit = null)
    {
        var ds = TestDicom.Image("P1", "1.2.3", "1.2.3.4", 1, 1, pixels, Size);
        // With slope 2 and intercept -1024, a stored 1000 reads as 976.
        ds.AddOrUpdate(DicomTag.RescaleSlope, "2");
        ds.AddOrUpdate(DicomTag.RescaleIntercept, "-1024");
        edit?.Invoke(ds);
        return TestDicom.Save(ds, Path.Combine(folder, name));
    }

    [Fact]
    public void CompressedCopiesGiveTheSameRoiStatisticsAsTheOriginalWhenTheGateAllowsThem()
    {
        var pixels = Ramp();
        var original = SaveCt("original.dcm", pixels);
        var jpeg = Path.Combine(folder, "jpeg.dcm");
        var rle = Path.Combine(folder, "rle.dcm");
        var jpegLs = Path.Combine(folder, "jpegls.dcm");
        // The JPEG output is lossless process 14 (asserted below), which is why exact equality
        // with the original holds.
        TestDicom.Run("dcmcjpeg", original, jpeg);
        TestDicom.Run("dcmcrle", original, rle);
        TestDicom.Run("dcmcjpls", original, jpegLs);

        var expected = RoiStatistics.MeasurePolygon(original, WholeImage)!.Value;
        Assert.Equal(Size * Size, expected.Count);
        Assert.Equal(pixels.Average(p => p * 2.0 - 1024), expected.Mean, 6);

        foreach (var (path, syntax) in new[] { (jpeg, DicomTransferSyntax.JPEGProcess14SV1), (rle, DicomTransferSyntax.RLELossless) })
        {
            var file = DicomFile.Open(path);
            Assert.Equal(syntax, file.FileMetaInfo.TransferSyntax);
            Assert.False(DicomStreamReader.IsUnsupportedTransferSyntax(file.FileMetaInfo.TransferSyntax));
            var roi = RoiStatistics.MeasurePolygon(path, WholeImage)!.Value;
            // Exact equality: both codecs are lossless, so no tolerance is needed.
            Assert.Equal((expected.Count, expected.Mean, expected.Min, expected.Max), (roi.Count, roi.Mean, roi.Min, roi.Max));
        }

        // JPEG-LS has no codec here: the gate says so, and the ROI reports no pixels instead of throwing.
        Assert.True(DicomStreamReader.IsUnsupportedTransferSyntax(DicomFile.Open(jpegLs).FileMetaInfo.TransferSyntax));
        // The result is a value with Count 0, not null and not an exception.
        Assert.Equal(0, RoiStatistics.MeasurePolygon(jpegLs, WholeImage)!.Value.Count);
        // Also when the compressed frame holds more bytes than the image has pixels.
        var random = new Random(7);
        var noisy = SaveCt("noisy.dcm", pixels.Select(_ => (ushort)random.Next(1024)).ToArray());
        var noisyJpegLs = Path.Combine(folder, "noisy-jpegls.dcm");
        TestDicom.Run("dcmcjpls", noisy, noisyJpegLs);
        // Between 4096 and 8192 bytes: more bytes than pixels, yet fewer than the native 16-bit
        // frame.
        Assert.InRange(new FileInfo(noisyJpegLs).Length, Size * Size, Size * Size * 2);
        Assert.Equal(0, RoiStatistics.MeasurePolygon(noisyJpegLs, WholeImage)!.Value.Count);
    }

    [Fact]
    public void PixelSpacingComesFromPixelSpacingThenImagerSpacingThenTheUltrasoundRegion()
    {
        var pixels = new ushort[Size * Size];
        var both = SaveCt("both.dcm", pixels, ds =>
        {
            // Both tags are present, and PixelSpacing wins.
            ds.AddOrUpdate(DicomTag.PixelSpacing, 0.5, 0.25);
            ds.AddOrUpdate(DicomTag.ImagerPixelSpacing, 0.3, 0.3);
        });
        // The string form is a backslash-separated multi-value.
        var imager = SaveCt("imager.dcm", pixels, ds => ds.AddOrUpdate(DicomTag.ImagerPixelSpacing, "0.3\\0.4"));
        // The region of data type 1 wins over the first one; its deltas are in cm and come back
        // in (row, column) order.
        var ultrasound = SaveCt("us.dcm", pixels, ds => ds.AddOrUpdate(DicomTag.SequenceOfUltrasoundRegions,
            new DicomDataset { { DicomTag.RegionDataType, (ushort)2 }, { DicomTag.PhysicalDeltaX, 0.5 }, { DicomTag.PhysicalDeltaY, 0.5 } },
            new DicomDataset { { DicomTag.RegionDataType, (ushort)1 }, { DicomTag.PhysicalDeltaX, 0.02 }, { DicomTag.PhysicalDeltaY, 0.03 } }));
        var none = SaveCt("none.dcm", pixels);

        Assert.Equal((0.5, 0.25, true), PixelSpacingReader.ReadPixelSpacing(both));
        Assert.Equal((0.3, 0.4, true), PixelSpacingReader.ReadPixelSpacing(imager));
        var (row, column, found) = PixelSpacingReader.ReadPixelSpacing(ultrasound);
        Assert.True(found);
        // 0.03 cm gives 0.3 mm for rows and 0.02 cm gives 0.2 mm for columns.
        Assert.Equal(0.3, row, 9);
        Assert.Equal(0.2, column, 9);
        // With no spacing, the result is 1.0 x 1.0 with found false, so measurements stay in
        // pixels.
        Assert.Equal((1.0, 1.0, false), PixelSpacingReader.ReadPixelSpacing(none));
        // A 10-pixel step along x at column spacing 0.5 gives 5 mm. The 0.3 row spacing does not
        // count because dy is 0.
        Assert.Equal(5.0, PixelSpacingReader.Distance(0, 0, 10, 0, 0.3, 0.5), 9);
    }

    [Fact]
    public void RoiStatisticsApplyRescaleToSignedStoredBitsAndReportAreaInMm2()
    {
        // 12 stored bits, signed: 0x0FFF is -1 and 0x0800 is -2048 before the rescale.
        var pixels = Enumerable.Repeat((ushort)0x0FFF, Size * Size).ToArray();
        // One pixel at -2048 supplies the minimum.
        pixels[0] = 0x0800;
        var path = SaveCt("signed.dcm", pixels, ds =>
        {
            ds.AddOrUpdate(DicomTag.BitsStored, (ushort)12);
            ds.AddOrUpdate(DicomTag.PixelRepresentation, (ushort)1);
            ds.AddOrUpdate(DicomTag.PixelSpacing, 0.5, 0.25);
        });

        var (row, column, found) = PixelSpacingReader.ReadPixelSpacing(path);
        var roi = RoiStatistics.MeasurePolygon(path, WholeImage, row, column, found)!.Value;

        Assert.Equal(Size * Size, roi.Count);
        // -2048 * 2 - 1024 = -5120, and -1 * 2 - 1024 = -1026 for the maximum.
        Assert.Equal(-2048 * 2 - 1024, roi.Min);
        Assert.Equal(-1 * 2 - 1024, roi.Max);
        Assert.True(roi.IsHu);
        Assert.True(roi.AreaIsMm2);
        // 4096 pixels * 0.5 * 0.25 = 512 mm².
        Assert.Equal(Size * Size * 0.5 * 0.25, roi.Area, 9);
    }

    [Fact]
    public void FilesWrittenByDicomFileSaveAreReadByDcmdump()
    {
        var path = SaveCt("saved.dcm", Ramp(), ds => ds.AddOrUpdate(DicomTag.SequenceOfUltrasoundRegions,
            new DicomDataset { { DicomTag.RegionDataType, (ushort)1 }, { DicomTag.PhysicalDeltaX, 0.02 } }));

        var dump = TestDicom.Run("dcmdump", "-q", "+L", path);

        // No "E:" error lines, meaning dcmdump parsed the whole file.
        Assert.DoesNotContain("E:", dump);
        Assert.Contains("(0018,6011) SQ", dump);
        Assert.Contains("(0018,602c) FD 0.02", dump);
        Assert.Contains("(7fe0,0010) OW", dump);
    }
}
