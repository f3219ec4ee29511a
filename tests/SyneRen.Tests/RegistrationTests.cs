using Dialogs;
using FellowOakDicom;
using Imaging;
using Resources;
using Xunit;

namespace SyneRen.Tests;

/// <summary>
/// Jobs "automatic alignment" and "subtraction compare" of the registration window: two series are
/// written as DICOM files, read back through Volume.LoadAsync (as RegisterVolumesAsync does) and
/// handed to ImageRegistration and VolumeProjection.
/// </summary>
public class RegistrationTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("registration").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    // The known pose: moving = R·fixed + t, R = Rz·Ry·Rx in degrees (ImageRegistration's convention).
    private const double Tx = 5.3, Ty = -3.7, Tz = 7.4, Rx = 4, Ry = -3, Rz = 10;

    /// <summary>A bone-like ellipsoid with a knob (1000) inside a soft-tissue ellipsoid (100), on 0.</summary>
    private static double Phantom(double x, double y, double z)
    {
        static double Sq(double v) => v * v;
        if (Sq(x / 20) + Sq(y / 13) + Sq(z / 9) <= 1 || Sq(x - 12) + Sq(y - 8) + Sq(z - 5) <= 36) return 1000;
        return Sq(x / 28) + Sq(y / 24) + Sq(z / 20) <= 1 ? 100 : 0;
    }

    /// <summary>The phantom seen through the known pose: the value at q is the phantom's at Rᵀ(q − t).</summary>
    private static double Moved(double x, double y, double z)
    {
        double ax = Rx * Math.PI / 180, ay = Ry * Math.PI / 180, az = Rz * Math.PI / 180;
        double cx = Math.Cos(ax), sx = Math.Sin(ax), cy = Math.Cos(ay), sy = Math.Sin(ay), cz = Math.Cos(az), sz = Math.Sin(az);
        double[,] r =
        {
            { cy * cz, sx * sy * cz - cx * sz, cx * sy * cz + sx * sz },
            { cy * sz, sx * sy * sz + cx * cz, cx * sy * sz - sx * cz },
            { -sy, sx * cy, cx * cy },
        };
        double px = x - Tx, py = y - Ty, pz = z - Tz;
        return Phantom(r[0, 0] * px + r[1, 0] * py + r[2, 0] * pz,
            r[0, 1] * px + r[1, 1] * py + r[2, 1] * pz,
            r[0, 2] * px + r[1, 2] * py + r[2, 2] * pz);
    }

    /// <summary>Writes an axial series of n×n×n voxels of the given size centred on the world origin
    /// (each voxel the mean of 8 sub-samples) and loads it as the program does.</summary>
    private async Task<Volume> LoadAsync(string name, Func<double, double, double, double> values, int n = 40, string modality = "CT", double size = 2)
    {
        var dir = Directory.CreateDirectory(Path.Combine(folder, name)).FullName;
        var series = new DicomSeries { SeriesInstanceUid = "1.2.826.0.1.3680043.2.9." + name.Length, Modality = modality, Description = name };
        double start = -(n - 1) * size / 2;
        for (int k = 0; k < n; k++)
        {
            var pixels = new ushort[n * n];
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    double sum = 0;
                    foreach (var dx in new[] { -size / 4, size / 4 })
                        foreach (var dy in new[] { -size / 4, size / 4 })
                            foreach (var dz in new[] { -size / 4, size / 4 })
                                sum += values(start + size * i + dx, start + size * j + dy, start + size * k + dz);
                    pixels[j * n + i] = (ushort)Math.Round(sum / 8);
                }
            var ds = TestDicom.Image("REG", "1.2.826.0.1.3680043.2.9", series.SeriesInstanceUid, 1, k + 1, pixels, n);
            ds.AddOrUpdate(DicomTag.ImagePositionPatient, start, start, start + size * k);
            ds.AddOrUpdate(DicomTag.ImageOrientationPatient, 1.0, 0.0, 0.0, 0.0, 1.0, 0.0);
            ds.AddOrUpdate(DicomTag.PixelSpacing, size, size);
            var path = TestDicom.Save(ds, Path.Combine(dir, "IM" + k));
            series.Instances.Add(new DicomInstance { FilePath = path, InstanceNumber = k + 1 });
        }
        var volume = await Volume.LoadAsync(series);
        Assert.NotNull(volume);
        return volume;
    }

    private static void AssertPose(ImageRegistration.RegistrationResult result)
    {
        Assert.True(result.Success, result.Message);
        Assert.InRange(result.TranslationX, Tx - 1, Tx + 1);
        Assert.InRange(result.TranslationY, Ty - 1, Ty + 1);
        Assert.InRange(result.TranslationZ, Tz - 1, Tz + 1);
        Assert.InRange(result.RotationX, Rx - 1, Rx + 1);
        Assert.InRange(result.RotationY, Ry - 1, Ry + 1);
        Assert.InRange(result.RotationZ, Rz - 1, Rz + 1);
    }

    [Fact]
    public async Task RegisterVolumesRecoversTheShiftAndRotationOfAMovedCopy()
    {
        var fixedVolume = await LoadAsync("fixed", Phantom);
        var movingVolume = await LoadAsync("moving", Moved);

        AssertPose(ImageRegistration.RegisterVolumes(fixedVolume, movingVolume, null, null));
    }

    [Fact]
    public async Task SurfaceRegisterRecoversTheShiftAndRotationOfAMovedCopy()
    {
        // Surface points are voxel centres, so the surface method needs finer voxels than 2 mm.
        var fixedVolume = await LoadAsync("fixed", Phantom, 72, size: 1);
        var movingVolume = await LoadAsync("moving", Moved, 72, size: 1);

        AssertPose(ImageRegistration.Register(fixedVolume, movingVolume, null, null));
    }

    [Fact]
    public async Task TooLittleStructureOrTooSmallAVolumeFails()
    {
        var phantom = await LoadAsync("fixed", Phantom);
        // No voxel in the 500..3000 window: no centroid for the surface method.
        var soft = await LoadAsync("soft", (x, y, z) => Phantom(x, y, z) > 500 ? 100 : Phantom(x, y, z));
        var result = ImageRegistration.Register(phantom, soft, null, null);
        Assert.False(result.Success);

        // 10×10×6 voxels give fewer than 500 samples on the 4 mm level.
        var small = await LoadAsync("small", Phantom, 10);
        result = ImageRegistration.RegisterVolumes(small, small, null, null);
        Assert.False(result.Success);
        Assert.False(result.OutOfRange);
    }

    [Fact]
    public async Task SubtractionOfAVolumeFromItselfIsZeroAndOutsideVoxelsAreMarked()
    {
        var volume = await LoadAsync("fixed", Phantom, 24);

        var same = VolumeProjection.ComputeSubtraction(volume, volume, new SliceTransform(), new VolumeProjection.ProjectionOptions { isSubtractionMode = true });
        Assert.True(same.IsSubtraction);
        Assert.Equal(volume.Data.Length, same.Data.Length);
        Assert.All(same.Data, value => Assert.Equal(0, value));

        // Shifted 10 mm along x, the last 5 columns map past the second volume.
        var shifted = VolumeProjection.ComputeSubtraction(volume, volume, new SliceTransform { translateX = 10 }, new VolumeProjection.ProjectionOptions());
        Assert.Equal(VolumeProjection.OutsideValue, shifted.Data[23]);
        Assert.NotEqual(VolumeProjection.OutsideValue, shifted.Data[0]);
    }

    [Fact]
    public async Task ModalityAndSlopeChecksRefuseMismatchedSeries()
    {
        var native = await LoadAsync("native", (x, y, z) => Phantom(x, y, z) == 100 ? 50 : Phantom(x, y, z), 16, StringTable.mqr());
        var contrast = await LoadAsync("contrast", Phantom, 16, StringTable.mqq());

        Assert.True(VolumeProjection.IsModalityMatch(native));
        Assert.False(VolumeProjection.IsModalityMatch(contrast));
        // Soft tissue brighter in the second series passes; darker (the series swapped) is refused.
        Assert.True(VolumeProjection.HasConsistentSlope(native, contrast, new SliceTransform(), false));
        Assert.False(VolumeProjection.HasConsistentSlope(contrast, native, new SliceTransform(), false));
    }
}
