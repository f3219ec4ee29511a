/*
 * Resamples a second volume onto the voxel grid of a first one and writes one short value per
 * voxel over the first volume's crop range. HasConsistentSlope and ComputeSubtraction both get
 * their samples from SamplePairs, which uses the same GetSampleRange and GetAxisMapping as the
 * full pass, so sampled and computed voxels line up. ComputeSubtraction first derives its scales
 * from a sparse sample. It then fills the output slice by slice in parallel, and can afterwards
 * zero voxels flagged by threshold markers once the markers have been dilated. Voxels that map
 * outside the second volume keep OutsideValue.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dialogs;
using Resources;

namespace Imaging;

/// <summary>
/// Projects a second volume onto the grid of a first one and builds either a
/// subtraction image or a masked copy of the first volume.
/// </summary>
internal static class VolumeProjection
{
    /// <summary>Value marking a voxel outside the second volume.</summary>
    public const short OutsideValue = -1024;

    /// <summary>Target peak value of a scaled subtraction image.</summary>
    public const double ThousandScale = 1000.0;

    /// <summary>True when the volume's modality matches the expected one.</summary>
    public static bool IsModalityMatch(Volume volume)
    {
        // A null modality falls back to the default string before trimming, so the comparison
        // never throws on null.
        return (volume.Modality ?? StringTable.GetString15()).Trim()
            .Equals(StringTable.mqr(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Checks on sampled voxel pairs whether the second volume is not darker
    /// than the first (or, in ratio mode, whether the intensity ratios are skewed upward).</summary>
    public static bool HasConsistentSlope(Volume first, Volume second, SliceTransform transform, bool ratioTest)
    {
        // The sample lists are index-aligned: entry i of each list comes from the same voxel
        // position.
        var (firstValues, secondValues) = SamplePairs(first, second, transform, 400000);
        // With no overlap there is nothing to judge, so the volumes are treated as consistent.
        if (firstValues.Count == 0)
            return true;

        // Plain mode averages second minus first over pairs whose two values both lie in [-100,
        // 400]; a mean of zero or more passes, as does having no such pair.
        if (!ratioTest)
        {
            double sum = 0.0;
            long count = 0;
            for (int i = 0; i < firstValues.Count; i++)
            {
                if (!(firstValues[i] < -100.0) && !(firstValues[i] > 400.0)
                    && !(secondValues[i] < -100.0) && !(secondValues[i] > 400.0))
                {
                    sum += secondValues[i] - firstValues[i];
                    count++;
                }
            }
            return count == 0 || sum / count >= 0.0;
        }

        // Ratio mode keeps only pairs above 10% of each volume's 99th percentile, which drops
        // near-zero background from the ratios.
        double firstThreshold = Percentile(firstValues, 0.99) * 0.1;
        double secondThreshold = Percentile(secondValues, 0.99) * 0.1;
        var ratios = new List<double>();
        for (int i = 0; i < firstValues.Count; i++)
        {
            if (firstValues[i] > firstThreshold && secondValues[i] > secondThreshold)
                ratios.Add(secondValues[i] / firstValues[i]);
        }
        // Fewer than 50 usable ratios gives too little evidence, so the check passes.
        if (ratios.Count < 50)
            return true;

        double median = Percentile(ratios, 0.5);
        // Compares how far the ratios stretch above and below the median. Example: median 1.0,
        // 95th 1.5, 5th 0.8 gives 1.5 against 1.25, so this returns true. The 5th percentile is
        // floored at 1e-9 to avoid dividing by zero.
        double upperSpread = Percentile(ratios, 0.95) / median;
        double lowerSpread = median / Math.Max(1e-9, Percentile(ratios, 0.05));
        return upperSpread >= lowerSpread;
    }

    /// <summary>Builds the projected volume over the first volume's sample range.</summary>
    public static Volume ComputeSubtraction(
        Volume first, Volume second, SliceTransform transform, ProjectionOptions options,
        IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        GetSampleRange(first, out int minX, out int minY, out int minZ, out int sizeX, out int sizeY, out int sizeZ);
        GetAxisMapping(first, second, transform, out double[] origin, out double[] xAxis, out double[] yAxis, out double[] zAxis);
        long total = (long)sizeX * sizeY * sizeZ;
        int sliceLength = sizeX * sizeY;
        // When useFirstAsBase is true, the first volume is the one scaled and subtracted;
        // otherwise the resampled second volume is.
        bool swapInputs = options.useFirstAsBase;
        bool subtraction = options.isSubtractionMode;
        double subtractionScale = 1.0;
        double minimumThreshold = double.NegativeInfinity;
        double outputScale = 1.0;

        // The scale factors stay at 1 outside subtraction mode, so each voxel value is then simply
        // the other volume minus the base volume.
        if (subtraction)
        {
            progress?.Report(Localizer.Choose(StringTable.pik(), StringTable.pil()));
            var (firstSamples, secondSamples) = SamplePairs(first, second, transform, 600000);
            List<double> baseSamples = swapInputs ? firstSamples : secondSamples;
            List<double> otherSamples = swapInputs ? secondSamples : firstSamples;
            double baseHigh = Percentile(baseSamples, 0.99);
            double otherHigh = Percentile(otherSamples, 0.99);
            // Example: a base 99th percentile of 800 with the default fraction of 0.06 gives a
            // floor of 48. The fraction is clamped to [0, 0.5]. While the floor is disabled it
            // stays at negative infinity, so every sample counts.
            if (options.minimumFractionEnabled)
                minimumThreshold = baseHigh * Math.Clamp(options.minimumFraction, 0.0, 0.5);

            if (options.autoScaleEnabled)
            {
                var ratios = new List<double>();
                for (int i = 0; i < baseSamples.Count; i++)
                {
                    if (baseSamples[i] > baseHigh * 0.1 && otherSamples[i] > otherHigh * 0.1)
                        ratios.Add(otherSamples[i] / baseSamples[i]);
                }
                // The median ratio becomes the base multiplier only with at least 50 ratios,
                // clamped to [0.05, 20].
                if (ratios.Count >= 50)
                    subtractionScale = Math.Clamp(Percentile(ratios, 0.5), 0.05, 20.0);
            }

            var differences = new List<double>();
            for (int i = 0; i < baseSamples.Count; i++)
            {
                if (baseSamples[i] > minimumThreshold)
                    differences.Add(otherSamples[i] - subtractionScale * baseSamples[i]);
            }
            double peak = differences.Count > 0 ? Percentile(differences, 0.995) : 0.0;
            // Scales the 99.5th percentile of the differences to 1000. Example: a peak of 250
            // gives a factor of 4. A peak at or below 1e-6 leaves the factor at 1.
            outputScale = peak > 1e-6 ? ThousandScale / peak : 1.0;

            progress?.Report(Localizer.Choose(
                StringTable.pim() + subtractionScale.ToString(StringTable.GetString175()),
                StringTable.pin() + subtractionScale.ToString(StringTable.GetString175())));
        }

        short[] outputValues = new short[total];
        bool markHigh = !subtraction && options.highThresholdEnabled;
        bool markLow = !subtraction && options.lowThresholdEnabled;
        bool markMinimum = subtraction && options.minimumFractionEnabled;
        // Markers exist only when some criterion is active: the high and low thresholds outside
        // subtraction mode, the minimum floor inside it.
        byte[]? markers = markHigh || markLow || markMinimum ? new byte[total] : null;
        int completedSlices = 0;

        var parallelOptions = new ParallelOptions
        {
            CancellationToken = cancellationToken,
            MaxDegreeOfParallelism = Environment.ProcessorCount
        };

        // Each iteration writes only the index range of its own slice, in both outputValues and
        // markers, so the parallel loop needs no locking.
        Parallel.For(0, sizeZ, parallelOptions, slice =>
        {
            int z = minZ + slice;
            for (int row = 0; row < sizeY; row++)
            {
                int y = minY + row;
                // The source position is computed once per row and then advanced by xAxis for each
                // column. This relies on the mapping built by GetAxisMapping being linear.
                double sx = origin[0] + xAxis[0] * minX + yAxis[0] * y + zAxis[0] * z;
                double sy = origin[1] + xAxis[1] * minX + yAxis[1] * y + zAxis[1] * z;
                double sz = origin[2] + xAxis[2] * minX + yAxis[2] * y + zAxis[2] * z;
                int rowStart = slice * sliceLength + row * sizeX;
                for (int column = 0; column < sizeX; column++)
                {
                    int index = rowStart + column;
                    if (!IsInside(second, sx, sy, sz))
                    {
                        outputValues[index] = OutsideValue;
                    }
                    else
                    {
                        double firstValue = first.GetVoxel(minX + column, y, z);
                        double secondValue = second.SampleTrilinear(sx, sy, sz);
                        double baseValue = swapInputs ? firstValue : secondValue;
                        double value = ((swapInputs ? secondValue : firstValue) - subtractionScale * baseValue) * outputScale;
                        // && binds tighter than ||, so each enable flag guards only its own
                        // threshold test, and every test is on the base value.
                        if (markers != null)
                        {
                            if (markHigh && baseValue >= options.highThreshold
                                || (markLow && baseValue <= options.lowThreshold
                                    || markMinimum && baseValue < minimumThreshold))
                            {
                                markers[index] = 1;
                            }
                        }
                        // The clamp starts at -1023, so OutsideValue (-1024) can only come from
                        // voxels outside the second volume.
                        outputValues[index] = (short)Math.Clamp(Math.Round(value), -1023.0, 3071.0);
                    }
                    sx += xAxis[0];
                    sy += xAxis[1];
                    sz += xAxis[2];
                }
            }

            // Slices finish out of order, so the counter is incremented atomically. Progress is
            // reported every 16 slices. Example: 32 of 200 slices done gives 16%.
            int done = Interlocked.Increment(ref completedSlices);
            if (done % 16 == 0)
            {
                int percent = 100 * done / sizeZ;
                progress?.Report(Localizer.Choose(
                    StringTable.rpd() + percent + StringTable.mkj(),
                    StringTable.rpe() + percent + StringTable.mkj()));
            }
        });

        if (markers != null)
        {
            progress?.Report(subtraction
                ? Localizer.Choose(StringTable.piq(), StringTable.pir())
                : Localizer.Choose(StringTable.pio(), StringTable.pip()));
            // The number of dilation passes is clamped to [0, 4]; zero passes masks only the
            // directly flagged voxels.
            for (int pass = 0; pass < Math.Clamp(options.dilationPasses, 0, 4); pass++)
                DilateMask(markers, sizeX, sizeY, sizeZ);

            Parallel.For(0, sizeZ, parallelOptions, slice =>
            {
                int start = slice * sliceLength;
                for (int index = start; index < start + sliceLength; index++)
                {
                    // Dilation can spread marks onto outside voxels, so those are skipped to keep
                    // their OutsideValue.
                    if (markers[index] != 0 && outputValues[index] != OutsideValue)
                        outputValues[index] = 0;
                }
            });
        }

        // The label names the non-base volume first and the base volume second.
        string label = StringTable.pis() + (swapInputs ? second.Label : first.Label)
            + StringTable.pit() + (swapInputs ? first.Label : second.Label);
        double windowWidth = subtraction ? 1000 : 300;
        double windowCenter = subtraction ? 450 : 120;
        return first.CreateFromData(minX, minY, minZ, sizeX, sizeY, sizeZ, outputValues, label, windowWidth, windowCenter, true);
    }

    /// <summary>Samples voxel pairs of both volumes on a sparse grid over the first volume's range.</summary>
    private static (List<double>, List<double>) SamplePairs(Volume first, Volume second, SliceTransform transform, int targetCount)
    {
        GetSampleRange(first, out int minX, out int minY, out int minZ, out int sizeX, out int sizeY, out int sizeZ);
        GetAxisMapping(first, second, transform, out double[] origin, out double[] xAxis, out double[] yAxis, out double[] zAxis);
        var firstValues = new List<double>();
        var secondValues = new List<double>();
        // The step is the cube root of voxels per wanted sample, at least 2. Example: 512×512×300
        // voxels with a target of 400000 gives cbrt(196.6) ≈ 5.8, so every fifth voxel on each
        // axis. Only points inside the second volume are kept, so the count can fall below the
        // target.
        int step = Math.Max(2, (int)Math.Cbrt((double)sizeX * sizeY * sizeZ / Math.Max(1000, targetCount)));
        for (int z = 0; z < sizeZ; z += step)
        {
            for (int y = 0; y < sizeY; y += step)
            {
                for (int x = 0; x < sizeX; x += step)
                {
                    int vx = minX + x;
                    int vy = minY + y;
                    int vz = minZ + z;
                    double sx = origin[0] + xAxis[0] * vx + yAxis[0] * vy + zAxis[0] * vz;
                    double sy = origin[1] + xAxis[1] * vx + yAxis[1] * vy + zAxis[1] * vz;
                    double sz = origin[2] + xAxis[2] * vx + yAxis[2] * vy + zAxis[2] * vz;
                    if (IsInside(second, sx, sy, sz))
                    {
                        firstValues.Add(first.GetVoxel(vx, vy, vz));
                        secondValues.Add(second.SampleTrilinear(sx, sy, sz));
                    }
                }
            }
        }
        return (firstValues, secondValues);
    }

    /// <summary>
    /// Returns the value at the nearest rank of a sorted copy, so the caller's list keeps its
    /// order. Example: 101 values at 0.99 gives index 99. An empty list yields 0.
    /// </summary>
    private static double Percentile(List<double> values, double fraction)
    {
        if (values.Count == 0)
            return 0.0;
        double[] sorted = values.ToArray();
        Array.Sort(sorted);
        int index = (int)Math.Clamp(Math.Round(fraction * (sorted.Length - 1)), 0.0, sorted.Length - 1);
        return sorted[index];
    }

    /// <summary>Start of the sample range of the volume.</summary>
    public static (int, int, int) GetSampleDimensions(Volume volume)
    {
        // Only the start offsets are returned; the sizes are discarded.
        GetSampleRange(volume, out int minX, out int minY, out int minZ, out _, out _, out _);
        return (minX, minY, minZ);
    }

    private static void GetSampleRange(Volume volume, out int minX, out int minY, out int minZ,
        out int sizeX, out int sizeY, out int sizeZ)
    {
        minX = 0;
        minY = 0;
        minZ = 0;
        int maxX = volume.VoxelCountX - 1;
        int maxY = volume.VoxelCountY - 1;
        int maxZ = volume.VoxelCountZ - 1;
        // Crop bounds are widened outward by floor and ceiling and kept within the grid, and each
        // maximum is kept at or above its minimum. Example: crop X from 10.4 to 20.2 gives minX
        // 10, maxX 21 and size 12.
        if (volume.CropEnabled)
        {
            minX = Math.Clamp((int)Math.Floor(volume.CropMinX), 0, volume.VoxelCountX - 1);
            minY = Math.Clamp((int)Math.Floor(volume.CropMinY), 0, volume.VoxelCountY - 1);
            minZ = Math.Clamp((int)Math.Floor(volume.CropMinZ), 0, volume.VoxelCountZ - 1);
            maxX = Math.Clamp((int)Math.Ceiling(volume.CropMaxX), minX, volume.VoxelCountX - 1);
            maxY = Math.Clamp((int)Math.Ceiling(volume.CropMaxY), minY, volume.VoxelCountY - 1);
            maxZ = Math.Clamp((int)Math.Ceiling(volume.CropMaxZ), minZ, volume.VoxelCountZ - 1);
        }
        // Each size is raised to at least 2 and then cut to the voxels left past the start. A
        // start on the last index, or an axis of one voxel, therefore still ends with size 1.
        sizeX = Math.Max(2, maxX - minX + 1);
        sizeY = Math.Max(2, maxY - minY + 1);
        sizeZ = Math.Max(2, maxZ - minZ + 1);
        sizeX = Math.Min(sizeX, volume.VoxelCountX - minX);
        sizeY = Math.Min(sizeY, volume.VoxelCountY - minY);
        sizeZ = Math.Min(sizeZ, volume.VoxelCountZ - minZ);
    }

    /// <summary>Maps the first volume's voxel axes into the second volume's voxel space.</summary>
    private static void GetAxisMapping(Volume first, Volume second, SliceTransform transform,
        out double[] origin, out double[] xAxis, out double[] yAxis, out double[] zAxis)
    {
        // Mapping the origin and the three unit steps gives per-voxel step vectors. First-volume
        // voxel (i, j, k) then maps to origin + i·xAxis + j·yAxis + k·zAxis, which is exact only
        // if ConvertPoint is affine.
        transform.ConvertPoint(first, second, 0.0, 0.0, 0.0, out double ox, out double oy, out double oz);
        transform.ConvertPoint(first, second, 1.0, 0.0, 0.0, out double xx, out double xy, out double xz);
        transform.ConvertPoint(first, second, 0.0, 1.0, 0.0, out double yx, out double yy, out double yz);
        transform.ConvertPoint(first, second, 0.0, 0.0, 1.0, out double zx, out double zy, out double zz);
        origin = new[] { ox, oy, oz };
        xAxis = new[] { xx - ox, xy - oy, xz - oz };
        yAxis = new[] { yx - ox, yy - oy, yz - oz };
        zAxis = new[] { zx - ox, zy - oy, zz - oz };
    }

    private static bool IsInside(Volume volume, double x, double y, double z)
    {
        // The upper bounds are the last voxel indices, inclusive, so accepted positions lie within
        // the grid that trilinear sampling reads.
        return x >= 0.0 && y >= 0.0 && z >= 0.0
            && x <= volume.VoxelCountX - 1 && y <= volume.VoxelCountY - 1 && z <= volume.VoxelCountZ - 1;
    }

    /// <summary>Grows the marked region by one voxel along each axis.</summary>
    private static void DilateMask(byte[] mask, int width, int height, int depth)
    {
        int sliceSize = width * height;
        // The x, y and z passes run in sequence, each on the result of the previous one, so a
        // single marked voxel grows into a 3×3×3 block.
        Dilate(1, width, index => index % width);
        Dilate(width, height, index => index / width % height);
        Dilate(sliceSize, depth, index => index / sliceSize);

        void Dilate(int stride, int limit, Func<int, int> coordinate)
        {
            // Neighbours are read from a copy, so marks added in this pass do not spread further
            // within the same pass.
            byte[] source = (byte[])mask.Clone();
            Parallel.For(0, depth, slice =>
            {
                int start = slice * sliceSize;
                for (int index = start; index < start + sliceSize; index++)
                {
                    if (source[index] == 0)
                    {
                        // The axis coordinate stops a neighbour test from wrapping across a row or
                        // slice edge; for example, column 0 never looks at the previous row's last
                        // column.
                        int position = coordinate(index);
                        if (position > 0 && source[index - stride] != 0
                            || position < limit - 1 && source[index + stride] != 0)
                        {
                            mask[index] = 1;
                        }
                    }
                }
            });
        }
    }

    /// <summary>
    /// Thresholds are compared with the base value. dilationPasses and minimumFraction are clamped
    /// where ComputeSubtraction uses them.
    /// </summary>
    public sealed class ProjectionOptions
    {
        public bool useFirstAsBase = true;
        public bool isSubtractionMode;
        public bool highThresholdEnabled = true;
        public int highThreshold = 250;
        public bool lowThresholdEnabled = true;
        public int lowThreshold = -200;
        public bool autoScaleEnabled = true;
        public bool minimumFractionEnabled = true;
        public double minimumFraction = 0.06;
        public int dilationPasses = 1;
    }
}
