using Dialogs;
using FellowOakDicom;
using Imaging;
using Xunit;

namespace SyneRen.Tests;

/// <summary>
/// The volume behind the MPR and volume rendering windows: series written as DICOM files and read
/// through Volume.LoadAsync, as the MPR openers do; the sampling, crop, resampling and geometry the
/// panes rest on; the registration's slice transform; the crop masks of the volume window.
/// </summary>
public class VolumeTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("volume").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    private const int Size = 8;

    /// <summary>Stored value of pixel (column c, row r) of the k-th slice along the normal; unique per voxel.</summary>
    private static int Stored(int c, int r, int k) => 1000 + 64 * k + 8 * r + c;

    private static double[] Cross(double[] a, double[] b) =>
        new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };

    /// <summary>World position of pixel (c, r) of slice k: origin + k·slice·normal + c·colSpacing·row + r·rowSpacing·column.</summary>
    private static double[] World(double[] row, double[] column, double[] origin, double slice, double rowSpacing, double colSpacing, int c, int r, int k)
    {
        double[] normal = Cross(row, column);
        return Enumerable.Range(0, 3).Select(i => origin[i] + k * slice * normal[i] + c * colSpacing * row[i] + r * rowSpacing * column[i]).ToArray();
    }

    /// <summary>
    /// Writes Size×Size slices of one series, slice k at position k·slice along row × column, as
    /// files in <paramref name="fileOrder"/> (the instance number follows the file, not the
    /// position), and loads them as the MPR does.
    /// </summary>
    private async Task<Volume> LoadAsync(string name, double[] row, double[] column, double[] origin, double slice, int[] fileOrder,
        double rowSpacing = 0.7, double colSpacing = 0.5, double slope = 1, double intercept = 0)
    {
        var dir = Directory.CreateDirectory(Path.Combine(folder, name)).FullName;
        var series = new DicomSeries { SeriesInstanceUid = "1.2.826.0.1.3680043.2.8." + name.Length, Modality = "CT", Description = name };
        for (int file = 0; file < fileOrder.Length; file++)
        {
            int k = fileOrder[file];
            var pixels = new ushort[Size * Size];
            for (int r = 0; r < Size; r++)
                for (int c = 0; c < Size; c++)
                    pixels[r * Size + c] = (ushort)Stored(c, r, k);
            var ds = TestDicom.Image("VOL", "1.2.826.0.1.3680043.2.8", series.SeriesInstanceUid, 1, file + 1, pixels, Size);
            double[] position = World(row, column, origin, slice, rowSpacing, colSpacing, 0, 0, k);
            ds.AddOrUpdate(DicomTag.ImagePositionPatient, position[0], position[1], position[2]);
            ds.AddOrUpdate(DicomTag.ImageOrientationPatient, row[0], row[1], row[2], column[0], column[1], column[2]);
            ds.AddOrUpdate(DicomTag.PixelSpacing, rowSpacing, colSpacing);
            ds.AddOrUpdate(DicomTag.RescaleSlope, slope);
            ds.AddOrUpdate(DicomTag.RescaleIntercept, intercept);
            series.Instances.Add(new DicomInstance { FilePath = TestDicom.Save(ds, Path.Combine(dir, "IM" + file)), InstanceNumber = file + 1 });
        }
        var volume = await Volume.LoadAsync(series);
        Assert.NotNull(volume);
        return volume;
    }

    private static readonly double[] AxialRow = { 1, 0, 0 }, AxialColumn = { 0, 1, 0 }, AxialOrigin = { -10, -20, 30 };

    private Task<Volume> LoadAxialAsync(string name = "axial", double slope = 1, double intercept = 0) =>
        LoadAsync(name, AxialRow, AxialColumn, AxialOrigin, 2.5, new[] { 2, 0, 3, 1 }, slope: slope, intercept: intercept);

    [Fact]
    public async Task LoadAsyncStacksSlicesByPositionWithTheirSpacingAndRescale()
    {
        var volume = await LoadAxialAsync(slope: 2, intercept: -1024);

        Assert.Equal((Size, Size, 4), (volume.VoxelCountX, volume.VoxelCountY, volume.VoxelCountZ));
        Assert.Equal((0.5, 0.7, 2.5), (volume.SpacingX, volume.SpacingY, volume.SpacingZ));
        for (int k = 0; k < 4; k++)
            for (int r = 0; r < Size; r++)
                for (int c = 0; c < Size; c++)
                    Assert.Equal(2 * Stored(c, r, k) - 1024, (int)volume.GetVoxel(c, r, k));
    }

    [Fact]
    public async Task ASagittalSeriesIsReorderedAndEveryVoxelSitsAtItsPixelsWorldPosition()
    {
        // Rows run posterior (+y), columns caudal (−z), the normal toward the patient's right (−x):
        // the volume's x comes from the slices and y from the rows, x and z flipped toward +world.
        double[] row = { 0, 1, 0 }, column = { 0, 0, -1 }, origin = { 40, -15, 60 };
        var volume = await LoadAsync("sagittal", row, column, origin, 3.0, new[] { 3, 1, 0, 2 });

        Assert.Equal((4, Size, Size), (volume.VoxelCountX, volume.VoxelCountY, volume.VoxelCountZ));
        Assert.Equal((3.0, 0.5, 0.7), (volume.SpacingX, volume.SpacingY, volume.SpacingZ));
        for (int k = 0; k < 4; k++)
            for (int r = 0; r < Size; r++)
                for (int c = 0; c < Size; c++)
                {
                    double[] w = World(row, column, origin, 3.0, 0.7, 0.5, c, r, k);
                    volume.WorldToVoxel(w[0], w[1], w[2], out double x, out double y, out double z);
                    int ix = (int)Math.Round(x), iy = (int)Math.Round(y), iz = (int)Math.Round(z);
                    Assert.Equal((0.0, 0.0, 0.0), (Math.Round(x - ix, 9), Math.Round(y - iy, 9), Math.Round(z - iz, 9)));
                    Assert.Equal(Stored(c, r, k), (int)volume.GetVoxel(ix, iy, iz));
                    volume.VoxelToWorld(x, y, z, out double wx, out double wy, out double wz);
                    Assert.Equal(w, new[] { wx, wy, wz }, (a, b) => Math.Abs(a - b) < 1e-9);
                }
    }

    [Fact]
    public async Task TrilinearSamplingHitsVoxelCentresAveragesBetweenThemAndIsZeroOutside()
    {
        var volume = await LoadAxialAsync();

        Assert.Equal(Stored(3, 2, 1), volume.SampleTrilinear(3, 2, 1), 9);
        Assert.Equal((Stored(3, 2, 1) + Stored(4, 2, 1)) / 2.0, volume.SampleTrilinear(3.5, 2, 1), 9);
        double cube = 0;
        foreach (var (c, r, k) in new[] { (3, 2, 1), (4, 2, 1), (3, 3, 1), (4, 3, 1), (3, 2, 2), (4, 2, 2), (3, 3, 2), (4, 3, 2) })
            cube += Stored(c, r, k);
        Assert.Equal(cube / 8, volume.SampleTrilinear(3.5, 2.5, 1.5), 9);
        // The last voxel is still inside; a step past it or below zero is outside.
        Assert.Equal(Stored(Size - 1, 0, 0), volume.SampleTrilinear(Size - 1, 0, 0), 1);
        Assert.Equal(0, volume.SampleTrilinear(Size - 0.9, 0, 0));
        Assert.Equal(0, volume.SampleTrilinear(0, -0.1, 0));
        Assert.Equal(0, volume.SampleTrilinear(0, 0, 3.5));
    }

    [Fact]
    public async Task CroppingKeepsWorldPositionsAndIgnoresThinOrFullCrops()
    {
        var volume = await LoadAxialAsync();

        // Fractional bounds widen to whole voxels: x 2..6, y 1..4, z 1..2.
        volume.SetCrop(5.6, 2.4, 1, 4, 2, 1);
        var cropped = volume.CreateCropped();
        Assert.Equal((5, 4, 2), (cropped.VoxelCountX, cropped.VoxelCountY, cropped.VoxelCountZ));
        Assert.Equal((2, 1, 1), (cropped.CropOffsetX, cropped.CropOffsetY, cropped.CropOffsetZ));
        volume.VoxelToWorld(2 + 3, 1 + 2, 1 + 1, out double ox, out double oy, out double oz);
        (ox, oy, oz) = (Math.Round(ox, 9), Math.Round(oy, 9), Math.Round(oz, 9));
        cropped.VoxelToWorld(3, 2, 1, out double cx, out double cy, out double cz);
        Assert.Equal((ox, oy, oz), (Math.Round(cx, 9), Math.Round(cy, 9), Math.Round(cz, 9)));
        Assert.Equal((int)volume.GetVoxel(5, 3, 2), (int)cropped.GetVoxel(3, 2, 1));

        volume.SetCrop(2, 5, 1, 4, 2, 2);
        Assert.Same(volume, volume.CreateCropped());
        volume.SetCrop(0, Size - 1, 0, Size - 1, 0, 3);
        Assert.Same(volume, volume.CreateCropped());
    }

    [Fact]
    public async Task ToIsotropicResamplesToTheFinestSpacingAndReadsTheNearestSourceVoxel()
    {
        var volume = await LoadAxialAsync();

        var iso = volume.ToIsotropic();
        // Extents kept at 0.5 mm: y 7·0.7/0.5 = 9.8 → 10 voxels, z 3·2.5/0.5 = 15 → 16 voxels.
        Assert.Equal((Size, 10, 16), (iso.VoxelCountX, iso.VoxelCountY, iso.VoxelCountZ));
        Assert.Equal((0.5, 0.5, 0.5), (iso.SpacingX, iso.SpacingY, iso.SpacingZ));
        // Voxel (3, 6, 6) is 3 mm along y and z: source row 3/0.7 = 4.29 → 4, slice 3/2.5 = 1.2 → 1.
        Assert.Equal(Stored(3, 4, 1), (int)iso.GetVoxel(3, 6, 6));
        Assert.Equal(Stored(3, 0, 1), iso.SampleTrilinear(3, 0, 5), 9);
        Assert.Same(iso, iso.ToIsotropic());

        var nearlyIsotropic = await LoadAsync("iso", AxialRow, AxialColumn, AxialOrigin, 0.504, new[] { 0, 1, 2, 3 }, 0.5, 0.5);
        Assert.Same(nearlyIsotropic, nearlyIsotropic.ToIsotropic());
    }

    [Fact]
    public async Task SliceTransformRotatesAboutTheWorldOriginAndMapsDirectionsWithoutTranslation()
    {
        var volume = await LoadAxialAsync();
        var transform = new SliceTransform { rotateZ = 90, translateX = 4, translateY = -2, translateZ = 1 };

        transform.RotatePoint(1, 0, 0, out double rx, out double ry, out double rz);
        Assert.Equal((0.0, 1.0, 0.0), (Math.Round(rx, 12), Math.Round(ry, 12), Math.Round(rz, 12)));

        // moving = R·fixed + t: world (x, y, z) goes to (−y + 4, x − 2, z + 1).
        transform.ConvertPoint(volume, volume, 2, 3, 1, out double tx, out double ty, out double tz);
        volume.VoxelToWorld(2, 3, 1, out double wx, out double wy, out double wz);
        volume.VoxelToWorld(tx, ty, tz, out double mx, out double my, out double mz);
        Assert.Equal((-wy + 4, wx - 2, wz + 1), (Math.Round(mx, 9), Math.Round(my, 9), Math.Round(mz, 9)));

        // The voxel direction (1, 1, 0) is (0.5, 0.7, 0) mm, turned to (−0.7, 0.5, 0) mm, which is
        // (−1.4, 0.714…, 0) voxels before normalising; the shift plays no part.
        transform.ComputeDirection(volume, volume, 1, 1, 0, out double dx, out double dy, out double dz);
        double length = Math.Sqrt(1.4 * 1.4 + (0.5 / 0.7) * (0.5 / 0.7));
        Assert.Equal(-1.4 / length, dx, 9);
        Assert.Equal(0.5 / 0.7 / length, dy, 9);
        Assert.Equal(0, dz, 9);
        transform.ComputeDirection(volume, volume, 0, 0, 0, out dx, out dy, out dz);
        Assert.Equal((0.0, 0.0, 0.0), (dx, dy, dz));
    }

    [Fact]
    public void ACropOutlineOnTheViewRemovesThePrismBehindIt()
    {
        // A square over the middle half of a 16×16 view, as the volume window rasterises the
        // outline drawn over its image; the view plane spans ±8 mm (u, along x) by ±4 mm (v, along z).
        var outline = new[] { new VolumeRenderer.Point2(0.25, 0.25), new(0.75, 0.25), new(0.75, 0.75), new(0.25, 0.75) };
        var crop = new VolumeRenderer.CropMask
        {
            OriginX = 10, OriginY = 20, OriginZ = 30,
            AxisUX = 1, AxisVZ = 1,
            SpacingU = 8, SpacingV = 4,
            Width = 16, Height = 16,
            Mask = VolumeRenderer.RasterizePolygon(outline, 16, 16),
        };

        foreach (double depth in new[] { -500.0, 20, 500 })
            Assert.True(crop.Contains(10, depth, 30));
        Assert.True(crop.Contains(10 + 3.9, 20, 30 - 1.9));
        Assert.False(crop.Contains(10 + 5, 20, 30));
        Assert.False(crop.Contains(10, 20, 30 + 2.5));
        Assert.False(crop.Contains(10 + 20, 20, 30));

        // A panned view moves the mask with it.
        crop.OffsetU = 6;
        Assert.False(crop.Contains(10, 20, 30));
        Assert.True(crop.Contains(16, 20, 30));
    }
}
