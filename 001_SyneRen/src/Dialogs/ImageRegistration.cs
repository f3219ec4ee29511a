/*
 * Estimates a rigid pose (three translations and three Euler angles in degrees) that carries
 * points of a fixed CT volume onto a moving one, through two public entry points that share the
 * rotation, eigen-decomposition and search-box helpers. Register thresholds both volumes, seeds
 * candidate poses from the centroid shift and principal axes, runs point-to-point ICP from every
 * seed in parallel against a PointGrid nearest-neighbour index, keeps the candidate with the
 * lowest trimmed symmetric surface distance and refines it by coordinate descent. RegisterVolumes
 * block-averages both volumes into GradientVolume levels, scores poses rotated about the fixed box
 * centre with normalized mutual information over SamplePoints, and carries the best poses from 4
 * mm through 2 mm to 1 mm before rejecting results that moved too far from the initial pose. Both
 * return a RegistrationResult whose message text is assembled from StringTable pieces and picked
 * by Localizer.Choose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Resources;

namespace Dialogs
{
    // Rigid (translation + rotation) registration of two CT volumes. Two paths are offered:
    //   Register        - surface-based: extracts the boundary of a thresholded structure in
    //                     both volumes, seeds from centroid shift and principal axes, then
    //                     runs ICP and a trimmed symmetric surface-distance refinement.
    //   RegisterVolumes - intensity-based: normalized mutual information over a 4 mm → 2 mm
    //                     → 1 mm pyramid, with a gradient-alignment term at the finer levels.
    // Poses rotate as R = Rz * Ry * Rx with angles in degrees.
    internal static class ImageRegistration
    {
        /// <summary>
        /// Default lower intensity bound for Register; it is used only by TryComputeCentroid, so
        /// voxels below it never count toward the centroid seed.
        /// </summary>
        public const double DefaultMinRadius = 500.0;
        /// <summary>
        /// Default upper intensity bound for Register; it caps both the centroid voxels and the
        /// surface extraction, so changing it also changes which boundaries become ICP points.
        /// </summary>
        public const double DefaultMaxRadius = 3000.0;
        /// <summary>
        /// Cap on boundary points kept per volume after extraction; larger surfaces are thinned by
        /// a fixed stride, which bounds the PointGrid size and the cost of the principal-axis fits.
        /// </summary>
        private const int SurfacePointLimit = 12000;
        /// <summary>
        /// Cap on points used as ICP queries and as the reverse side of the symmetric distance;
        /// Decimate thins to at most this many, e.g. 12000 surface points become 4000 with stride
        /// 3.
        /// </summary>
        private const int IcpPointLimit = 5000;
        /// <summary>
        /// Edge length in mm of PointGrid hash cells; because PointGrid scans at most two cells in
        /// each direction, a lookup with 2 mm cells only reaches about 4 mm beyond the query's own
        /// cell.
        /// </summary>
        private const double GridCellMm = 2.0;
        /// <summary>
        /// Starting ICP match radius and the distance cap used when ranking candidates; a point
        /// with no neighbour found counts as this full distance.
        /// </summary>
        private const double IcpSearchRadiusMm = 30.0;
        /// <summary>
        /// Share of the largest nearest-neighbour distances dropped before averaging, so that a few
        /// unmatched or outlying surface points cannot dominate the score.
        /// </summary>
        private const double TrimFraction = 0.06;
        public const double CoarseSampleSpacing = 300.0;
        /// <summary>
        /// Bins per axis of the joint intensity histogram in ScorePose; the scale factor 31.999999
        /// in ComputeIntensityRange is tied to this value of 32 and must change with it.
        /// </summary>
        private const int HistogramBins = 32;
        /// <summary>
        /// Used twice: as the mm margin when widening the coarse search boxes, and as the largest
        /// accepted distance in mm between the initial and final centred translations in
        /// RegisterVolumes.
        /// </summary>
        internal const double MaxTranslationShift = 100.0;
        /// <summary>
        /// Largest accepted rotation in degrees between the initial and final poses of
        /// RegisterVolumes, measured as the angle of the relative rotation by RotationDifference.
        /// </summary>
        internal const double MaxRotationChange = 45.0;

        /// <summary>
        /// Mutable weight of the gradient-alignment term at the 2 mm and 1 mm levels; zero or a
        /// negative value switches that term off, because ScorePose requires a positive weight to
        /// use gradients.
        /// </summary>
        internal static double DefaultWeight = 1.0;

        /// <summary>
        /// Axis-aligned region in voxel index coordinates of one volume; bounds may be given in
        /// either order per axis, and fractional values are widened outward by GetVoxelBounds.
        /// </summary>
        public readonly struct SearchBox
        {
            public readonly double MinX;
            public readonly double MaxX;
            public readonly double MinY;
            public readonly double MaxY;
            public readonly double MinZ;
            public readonly double MaxZ;

            public SearchBox(
                double minX,
                double maxX,
                double minY,
                double maxY,
                double minZ,
                double maxZ)
            {
                MinX = minX;
                MaxX = maxX;
                MinY = minY;
                MaxY = maxY;
                MinZ = minZ;
                MaxZ = maxZ;
            }
        }

        /// <summary>
        /// Outcome of either registration path, with translation and rotation in the moving = R *
        /// fixed + t convention. Register fills the counts with thresholded voxel counts and Score2
        /// with a surface distance in mm, where lower is better; RegisterVolumes fills FirstCount
        /// with the 1 mm sample count, SecondCount with zero and Score2 with the similarity score,
        /// where higher is better.
        /// </summary>
        public readonly struct RegistrationResult
        {
            public readonly bool Success;
            public readonly string Message;
            public readonly double TranslationX;
            public readonly double TranslationY;
            public readonly double TranslationZ;
            public readonly double RotationX;
            public readonly double RotationY;
            public readonly double RotationZ;
            public readonly long FirstCount;
            public readonly long SecondCount;
            public readonly double Score2;

            /// <summary>
            /// Set only by RegisterVolumes, through an object initializer, when the result exceeds
            /// MaxTranslationShift or MaxRotationChange; such results also carry Success = false
            /// and zero pose values.
            /// </summary>
            public bool OutOfRange { get; init; }

            public RegistrationResult(
                bool success,
                string message,
                double tx = 0, double ty = 0, double tz = 0,
                double rx = 0, double ry = 0, double rz = 0,
                long firstCount = 0, long secondCount = 0,
                double score = 0)
            {
                // Assigned first because a struct constructor must assign every field and
                // auto-property before it returns.
                OutOfRange = false;
                Success = success;
                Message = message;
                TranslationX = tx;
                TranslationY = ty;
                TranslationZ = tz;
                RotationX = rx;
                RotationY = ry;
                RotationZ = rz;
                FirstCount = firstCount;
                SecondCount = secondCount;
                Score2 = score;
            }
        }

        /// <summary>
        /// Surface-based path. It returns Success = false only when a thresholded centroid cannot
        /// be found; with fewer than 50 surface points on either side it still succeeds but reports
        /// the bare centroid shift with zero rotation. The caller's initial pose is added as one
        /// more ICP start, so it competes with the automatic seeds rather than overriding them.
        /// </summary>
        public static RegistrationResult Register(
            Volume fixedVolume,
            Volume movingVolume,
            SearchBox? fixedBox,
            SearchBox? movingBox,
            double lowThreshold = DefaultMinRadius,
            double highThreshold = DefaultMaxRadius,
            double initialTx = 0, double initialTy = 0, double initialTz = 0,
            double initialRx = 0, double initialRy = 0, double initialRz = 0)
        {
            // A centroid needs at least 200 voxels within [lowThreshold, highThreshold] inside the
            // box; the fixed side is checked first, so a failure on both volumes reports the fixed
            // volume's message.
            if (!TryComputeCentroid(fixedVolume, lowThreshold, highThreshold, fixedBox,
                    out var fixedX, out var fixedY, out var fixedZ, out var fixedCount))
            {
                return new RegistrationResult(false, Localizer.Choose(StringTable.nvu(), StringTable.nvv()));
            }

            if (!TryComputeCentroid(movingVolume, lowThreshold, highThreshold, movingBox,
                    out var movingX, out var movingY, out var movingZ, out var movingCount))
            {
                return new RegistrationResult(false, Localizer.Choose(StringTable.nvw(), StringTable.nvx()));
            }

            // Translation seed: moving centroid minus fixed centroid, which is t in moving = fixed
            // + t with no rotation. E.g. centroids (10, 0, 5) and (14, -2, 5) give (4, -2, 0).
            var shiftX = movingX - fixedX;
            var shiftY = movingY - fixedY;
            var shiftZ = movingZ - fixedZ;
            // The label depends on both boxes being set; with only one box it reads the same as
            // with none, although that box is still applied to its own volume.
            var boxLabel = fixedBox.HasValue && movingBox.HasValue
                ? Localizer.Choose(StringTable.nwa(), StringTable.nwb())
                : Localizer.Choose(StringTable.nvy(), StringTable.nvz());

            // Both surfaces are extracted with the same parameters so their boundary definitions
            // match, and each is thinned to at most SurfacePointLimit points.
            var fixedSurface = ExtractSurfacePoints(fixedVolume, CoarseSampleSpacing, highThreshold, fixedBox, SurfacePointLimit);
            var movingSurface = ExtractSurfacePoints(movingVolume, CoarseSampleSpacing, highThreshold, movingBox, SurfacePointLimit);
            // Fewer than 50 boundary points on either side leaves too little for principal axes or
            // ICP, so the centroid shift is returned as a successful, translation-only result with
            // score 0.
            if (fixedSurface.Count < 50 || movingSurface.Count < 50)
            {
                return new RegistrationResult(
                    true,
                    Localizer.Choose(
                        StringTable.nwc() + boxLabel + StringTable.nwd(),
                        StringTable.nwe() + boxLabel + StringTable.nwf()),
                    shiftX, shiftY, shiftZ, 0, 0, 0, fixedCount, movingCount, 0);
            }

            // Moving points drive ICP and the moving-to-fixed half of the distance; the decimated
            // fixed points serve only the fixed-to-moving half. Both grids index the undecimated
            // surfaces, so nearest-neighbour targets stay dense.
            var movingPoints = Decimate(movingSurface, IcpPointLimit);
            var reverseFixedPoints = Decimate(fixedSurface, IcpPointLimit);
            var fixedGrid = new PointGrid(fixedSurface, GridCellMm);
            var movingGrid = new PointGrid(movingSurface, GridCellMm);

            // Both surfaces hold at least 50 points here, so principal axes exist and this yields
            // the pure shift plus four axis-aligned poses; with the caller's initial pose appended
            // there are six starts.
            var starts = BuildPrincipalAxisCandidates(
                fixedSurface,
                movingSurface,
                (fixedX, fixedY, fixedZ),
                (movingX, movingY, movingZ),
                shiftX, shiftY, shiftZ);
            starts.Add((initialTx, initialTy, initialTz, initialRx, initialRy, initialRz));

            var results = new List<(double, double, double, double, double, double, double)>();
            var syncRoot = new object();
            // Each start runs independently; the grids and point lists are only read inside the
            // loop, and the lock serialises additions to the shared results list. Result order
            // depends on thread timing, which is why the list is sorted afterwards.
            Parallel.For(0, starts.Count, index =>
            {
                var start = starts[index];
                var pose = IterativeClosestPoint(fixedGrid, fixedSurface, movingPoints,
                    start.Item1, start.Item2, start.Item3, start.Item4, start.Item5, start.Item6);
                var distance = SymmetricSurfaceDistance(fixedGrid, movingGrid, reverseFixedPoints, movingPoints,
                    pose.Item1, pose.Item2, pose.Item3, pose.Item4, pose.Item5, pose.Item6,
                    IcpSearchRadiusMm, TrimFraction);
                lock (syncRoot)
                {
                    results.Add((pose.Item1, pose.Item2, pose.Item3, pose.Item4, pose.Item5, pose.Item6, distance));
                }
            });

            // Ascending by symmetric distance, so results[0] is the closest fit; the list is never
            // empty because starts holds six poses.
            results.Sort((first, second) => first.Item7.CompareTo(second.Item7));
            var best = results[0];
            // ICP runs again from the winning pose, which restarts the match radius at
            // IcpSearchRadiusMm and allows up to 22 more iterations from it.
            var aligned = IterativeClosestPoint(fixedGrid, fixedSurface, movingPoints,
                best.Item1, best.Item2, best.Item3, best.Item4, best.Item5, best.Item6);
            // Final coordinate descent scores with a 20 mm distance cap instead of the 30 mm used
            // for ranking, so far-off points weigh less; its seventh value is the distance that
            // gets reported.
            var refined = RefinePoseByDistance(fixedGrid, movingGrid, reverseFixedPoints, movingPoints,
                aligned.Item1, aligned.Item2, aligned.Item3, aligned.Item4, aligned.Item5, aligned.Item6, 20.0);

            // The distance is formatted with a format string taken from StringTable; both message
            // variants embed the same box label and distance text, and Localizer.Choose returns
            // one of them.
            var distanceText = refined.Item7.ToString(StringTable.GetString173());
            var message = StringTable.nwc() + boxLabel + StringTable.nwg() + distanceText + StringTable.nwh();
            var messageAlt = StringTable.nwe() + boxLabel + StringTable.nwi() + distanceText + StringTable.lri();
            return new RegistrationResult(
                true,
                Localizer.Choose(message, messageAlt),
                refined.Item1, refined.Item2, refined.Item3,
                refined.Item4, refined.Item5, refined.Item6,
                fixedCount, movingCount, refined.Item7);
        }

        /// <summary>
        /// Mean voxel index of all voxels with a value in [lowThreshold, highThreshold] inside the
        /// box, converted to world coordinates. Thresholds are cast to short, so fractional bounds
        /// truncate toward zero, e.g. 500.9 becomes 500. Returns false for an empty or too short
        /// data array or fewer than 200 matching voxels, leaving every output at zero.
        /// </summary>
        public static bool TryComputeCentroid(
            Volume volume,
            double lowThreshold,
            double highThreshold,
            SearchBox? box,
            out double centerX,
            out double centerY,
            out double centerZ,
            out long count)
        {
            centerX = centerY = centerZ = 0;
            count = 0L;
            var voxels = volume.Data;
            var sizeX = volume.VoxelCountX;
            var sizeY = volume.VoxelCountY;
            var sizeZ = volume.VoxelCountZ;
            var totalVoxels = (long)sizeX * sizeY * sizeZ;
            // Data must hold at least the voxel count implied by the dimensions, otherwise the
            // indexing below could run past the end of the array.
            if (voxels.Length < totalVoxels || totalVoxels <= 0L) return false;

            GetVoxelBounds(box, sizeX, sizeY, sizeZ,
                out var minX, out var maxX, out var minY, out var maxY, out var minZ, out var maxZ);
            if (maxX < minX || maxY < minY || maxZ < minZ) return false;

            double sumX = 0, sumY = 0, sumZ = 0;
            long voxelCount = 0;
            var syncRoot = new object();
            var low = (short)lowThreshold;
            var high = (short)highThreshold;

            // Each worker sums its own z-slices into a thread-local tuple, and only the final
            // merge takes the lock, so the inner loops run without contention. The sums are
            // doubles, so large volumes do not overflow them.
            Parallel.For<(double X, double Y, double Z, long Count)>(
                minZ,
                maxZ + 1,
                () => (0.0, 0.0, 0.0, 0L),
                (z, _, local) =>
                {
                    var sliceOffset = z * sizeX * sizeY;
                    for (var y = minY; y <= maxY; ++y)
                    {
                        var rowOffset = sliceOffset + y * sizeX;
                        for (var x = minX; x <= maxX; ++x)
                        {
                            var value = voxels[rowOffset + x];
                            if (value < low || value > high) continue;
                            local.X += x;
                            local.Y += y;
                            local.Z += z;
                            local.Count++;
                        }
                    }
                    return local;
                },
                local =>
                {
                    lock (syncRoot)
                    {
                        sumX += local.X;
                        sumY += local.Y;
                        sumZ += local.Z;
                        voxelCount += local.Count;
                    }
                });

            if (voxelCount < 200L) return false;

            // The mean is taken in voxel indices and mapped to world coordinates with a single
            // conversion.
            volume.VoxelToWorld(sumX / voxelCount, sumY / voxelCount, sumZ / voxelCount,
                out centerX, out centerY, out centerZ);
            count = voxelCount;
            return true;
        }

        /// <summary>
        /// Turns an optional box into inclusive integer index ranges; without a box the whole
        /// volume is used. Each axis takes the floor of the smaller bound and the ceiling of the
        /// larger, then clamps to [0, size - 1]. E.g. MinX 10.4 and MaxX 3.2 on a 256-wide axis
        /// give minX 3 and maxX 11, while a MaxX of 300 clamps to 255.
        /// </summary>
        private static void GetVoxelBounds(
            SearchBox? box,
            int sizeX,
            int sizeY,
            int sizeZ,
            out int minX,
            out int maxX,
            out int minY,
            out int maxY,
            out int minZ,
            out int maxZ)
        {
            minX = 0;
            maxX = sizeX - 1;
            minY = 0;
            maxY = sizeY - 1;
            minZ = 0;
            maxZ = sizeZ - 1;
            if (!box.HasValue) return;

            var b = box.Value;
            minX = Math.Clamp((int)Math.Floor(Math.Min(b.MinX, b.MaxX)), 0, sizeX - 1);
            maxX = Math.Clamp((int)Math.Ceiling(Math.Max(b.MinX, b.MaxX)), 0, sizeX - 1);
            minY = Math.Clamp((int)Math.Floor(Math.Min(b.MinY, b.MaxY)), 0, sizeY - 1);
            maxY = Math.Clamp((int)Math.Ceiling(Math.Max(b.MinY, b.MaxY)), 0, sizeY - 1);
            minZ = Math.Clamp((int)Math.Floor(Math.Min(b.MinZ, b.MaxZ)), 0, sizeZ - 1);
            maxZ = Math.Clamp((int)Math.Ceiling(Math.Max(b.MinZ, b.MaxZ)), 0, sizeZ - 1);
        }

        // Boundary voxels of the thresholded region (inside, with at least one 6-neighbour outside), in world mm.
        private static List<(float, float, float)> ExtractSurfacePoints(
            Volume volume,
            double lowThreshold,
            double highThreshold,
            SearchBox? box,
            int maxPoints)
        {
            // Voxels outside the box count as outside the structure, so wherever the structure
            // crosses a box face that face also yields boundary points. Thresholds are cast to
            // short as in TryComputeCentroid.
            var voxels = volume.Data;
            var sizeX = volume.VoxelCountX;
            var sizeY = volume.VoxelCountY;
            var sizeZ = volume.VoxelCountZ;
            var surface = new List<(float, float, float)>();
            var totalVoxels = (long)sizeX * sizeY * sizeZ;
            if (voxels.Length < totalVoxels || totalVoxels <= 0L) return surface;

            GetVoxelBounds(box, sizeX, sizeY, sizeZ,
                out var minX, out var maxX, out var minY, out var maxY, out var minZ, out var maxZ);
            if (maxX < minX || maxY < minY || maxZ < minZ) return surface;

            var low = (short)lowThreshold;
            var high = (short)highThreshold;
            var syncRoot = new object();

            // Out-of-box neighbours return false before any indexing, which also keeps the
            // six-neighbour probes at the volume edges inside the array.
            bool IsInside(int x, int y, int z)
            {
                if (x < minX || x > maxX || y < minY || y > maxY || z < minZ || z > maxZ) return false;
                var value = voxels[(long)z * sizeX * sizeY + y * sizeX + x];
                return value >= low && value <= high;
            }

            // Voxel indices are gathered per worker and converted to world coordinates only inside
            // the locked merge, because the shared surface list is a plain List that is not
            // thread-safe.
            Parallel.For(
                minZ,
                maxZ + 1,
                () => new List<(int, int, int)>(),
                (z, _, local) =>
                {
                    for (var y = minY; y <= maxY; ++y)
                    {
                        for (var x = minX; x <= maxX; ++x)
                        {
                            if (!IsInside(x, y, z)) continue;
                            if (!IsInside(x - 1, y, z) || !IsInside(x + 1, y, z) ||
                                !IsInside(x, y - 1, z) || !IsInside(x, y + 1, z) ||
                                !IsInside(x, y, z - 1) || !IsInside(x, y, z + 1))
                            {
                                local.Add((x, y, z));
                            }
                        }
                    }
                    return local;
                },
                local =>
                {
                    lock (syncRoot)
                    {
                        foreach (var (x, y, z) in local)
                        {
                            volume.VoxelToWorld(x, y, z, out var wx, out var wy, out var wz);
                            surface.Add(((float)wx, (float)wy, (float)wz));
                        }
                    }
                });

            // The order in which worker lists are merged varies between runs, so which points
            // survive this stride thinning can vary too. E.g. 30000 points with maxPoints 12000
            // give step 3 and keep 10000.
            if (surface.Count > maxPoints)
            {
                var step = (int)Math.Ceiling(surface.Count / (double)maxPoints);
                var reduced = new List<(float, float, float)>(maxPoints + 4);
                for (var i = 0; i < surface.Count; i += step)
                {
                    reduced.Add(surface[i]);
                }
                return reduced;
            }

            return surface;
        }

        /// <summary>
        /// Keeps every stride-th point from index 0, where stride = ceil(count / maxCount), so the
        /// result never exceeds maxCount; a list already small enough is returned as the same
        /// instance, not a copy. E.g. 12000 points with maxCount 5000 give stride 3 and keep 4000.
        /// </summary>
        private static List<(float, float, float)> Decimate(List<(float, float, float)> pts, int maxCount)
        {
            if (pts.Count <= maxCount) return pts;
            var stride = (int)Math.Ceiling(pts.Count / (double)maxCount);
            var reduced = new List<(float, float, float)>(maxCount + 4);
            for (var i = 0; i < pts.Count; i += stride)
            {
                reduced.Add(pts[i]);
            }
            return reduced;
        }

        // R = Rz(rz) * Ry(ry) * Rx(rx), angles in degrees.
        private static void BuildRotationMatrix(
            double rx, double ry, double rz,
            out double r00, out double r01, out double r02,
            out double r10, out double r11, out double r12,
            out double r20, out double r21, out double r22)
        {
            // Degrees are converted to radians here, so every caller passes degrees. The matrix
            // applies rx first, then ry, then rz. E.g. rx = ry = 0 and rz = 90 give r00 = 0, r01 =
            // -1, r10 = 1, r11 = 0, which turns the x axis into the y axis.
            var ax = rx * Math.PI / 180.0;
            var ay = ry * Math.PI / 180.0;
            var az = rz * Math.PI / 180.0;
            var cx = Math.Cos(ax);
            var sx = Math.Sin(ax);
            var cy = Math.Cos(ay);
            var sy = Math.Sin(ay);
            var cz = Math.Cos(az);
            var sz = Math.Sin(az);

            r00 = cy * cz;
            r01 = sx * sy * cz - cx * sz;
            r02 = cx * sy * cz + sx * sz;
            r10 = cy * sz;
            r11 = sx * sy * sz + cx * cz;
            r12 = cx * sy * sz - sx * cz;
            r20 = -sy;
            r21 = sx * cy;
            r22 = cx * cy;
        }

        // Mean of the trimmed nearest distances in both directions: moving → fixed via the inverse
        // transform, fixed → moving via the forward transform (moving = R * fixed + t).
        private static double SymmetricSurfaceDistance(
            PointGrid fixedGrid,
            PointGrid movingGrid,
            List<(float, float, float)> fixedPts,
            List<(float, float, float)> movingPts,
            double tx, double ty, double tz,
            double rx, double ry, double rz,
            double maxDistance,
            double trimFraction)
        {
            // One matrix serves both directions: the first loop subtracts t and multiplies by the
            // transpose, which is the inverse of a rotation, and the second loop applies R and
            // adds t.
            BuildRotationMatrix(rx, ry, rz,
                out var r00, out var r01, out var r02,
                out var r10, out var r11, out var r12,
                out var r20, out var r21, out var r22);

            var movingDistances = new double[movingPts.Count];
            // Each moving point is pulled back into the fixed frame and its distance to the
            // nearest fixed surface point is taken, capped at maxDistance when nothing closer is
            // found in the grid cells scanned.
            for (var i = 0; i < movingPts.Count; ++i)
            {
                var point = movingPts[i];
                var dx = point.Item1 - tx;
                var dy = point.Item2 - ty;
                var dz = point.Item3 - tz;
                var fx = r00 * dx + r10 * dy + r20 * dz;
                var fy = r01 * dx + r11 * dy + r21 * dz;
                var fz = r02 * dx + r12 * dy + r22 * dz;
                movingDistances[i] = fixedGrid.NearestDistance(fx, fy, fz, maxDistance);
            }

            // Fixed points are pushed forward into the moving frame and matched against the moving
            // grid, so a surface that covers only part of the other still scores badly from the
            // uncovered side.
            var fixedDistances = new double[fixedPts.Count];
            for (var i = 0; i < fixedPts.Count; ++i)
            {
                var point = fixedPts[i];
                var mx = r00 * point.Item1 + r01 * point.Item2 + r02 * point.Item3 + tx;
                var my = r10 * point.Item1 + r11 * point.Item2 + r12 * point.Item3 + ty;
                var mz = r20 * point.Item1 + r21 * point.Item2 + r22 * point.Item3 + tz;
                fixedDistances[i] = movingGrid.NearestDistance(mx, my, mz, maxDistance);
            }

            // Both halves are trimmed separately and weighted equally, regardless of how many
            // points each side holds.
            var movingMean = TrimmedMean(movingDistances, trimFraction);
            var fixedMean = TrimmedMean(fixedDistances, trimFraction);
            return (movingMean + fixedMean) / 2.0;
        }

        // Sorts in place and averages the smallest (1 - trimFraction) share, at least 10 values.
        private static double TrimmedMean(double[] distances, double trimFraction)
        {
            // Sorting happens in place; both callers pass arrays built for that one call. E.g.
            // 4000 distances with trim 0.06 keep the 3760 smallest. With fewer than 10 values all
            // are kept, and an empty array yields 0.
            Array.Sort(distances);
            var length = distances.Length;
            var kept = Math.Max(10, (int)(length * (1.0 - trimFraction)));
            kept = Math.Min(kept, length);
            var sum = 0.0;
            for (var i = 0; i < kept; ++i)
            {
                sum += distances[i];
            }
            return sum / Math.Max(1, kept);
        }

        // Coordinate descent on the symmetric surface distance with shrinking step sizes.
        private static (double, double, double, double, double, double, double) RefinePoseByDistance(
            PointGrid fixedGrid,
            PointGrid movingGrid,
            List<(float, float, float)> fixedPts,
            List<(float, float, float)> movingPts,
            double tx, double ty, double tz,
            double rx, double ry, double rz,
            double maxDistance)
        {
            // Minimises the symmetric distance by trying plus and minus one step on each of the
            // six parameters. Every improving move is accepted at once, and later moves in the
            // same sweep start from it. Each level allows up to 8 sweeps and stops after a sweep
            // with no gain, so three levels cost at most 289 distance evaluations.
            var bestScore = SymmetricSurfaceDistance(fixedGrid, movingGrid, fixedPts, movingPts,
                tx, ty, tz, rx, ry, rz, maxDistance, TrimFraction);
            // Steps shrink from 4 mm and 2 degrees to 0.5 mm and 0.25 degrees; the two arrays are
            // paired by index, so they must have equal length.
            var translationSteps = new[] { 4.0, 1.5, 0.5 };
            var rotationSteps = new[] { 2.0, 0.8, 0.25 };

            for (var level = 0; level < translationSteps.Length; ++level)
            {
                var t = translationSteps[level];
                var r = rotationSteps[level];
                var improved = true;
                var iterations = 0;
                while (improved && iterations++ < 8)
                {
                    improved = false;
                    var moves = new (double, double, double, double, double, double)[]
                    {
                        (t, 0, 0, 0, 0, 0), (-t, 0, 0, 0, 0, 0),
                        (0, t, 0, 0, 0, 0), (0, -t, 0, 0, 0, 0),
                        (0, 0, t, 0, 0, 0), (0, 0, -t, 0, 0, 0),
                        (0, 0, 0, r, 0, 0), (0, 0, 0, -r, 0, 0),
                        (0, 0, 0, 0, r, 0), (0, 0, 0, 0, -r, 0),
                        (0, 0, 0, 0, 0, r), (0, 0, 0, 0, 0, -r),
                    };

                    foreach (var (dTx, dTy, dTz, dRx, dRy, dRz) in moves)
                    {
                        var newTx = tx + dTx;
                        var newTy = ty + dTy;
                        var newTz = tz + dTz;
                        var newRx = rx + dRx;
                        var newRy = ry + dRy;
                        var newRz = rz + dRz;
                        var score = SymmetricSurfaceDistance(fixedGrid, movingGrid, fixedPts, movingPts,
                            newTx, newTy, newTz, newRx, newRy, newRz, maxDistance, TrimFraction);
                        // Gains below 1e-6 are ignored, so floating-point noise cannot keep a
                        // level sweeping.
                        if (score < bestScore - 1e-6)
                        {
                            tx = newTx;
                            ty = newTy;
                            tz = newTz;
                            rx = newRx;
                            ry = newRy;
                            rz = newRz;
                            bestScore = score;
                            improved = true;
                        }
                    }
                }
            }

            return (tx, ty, tz, rx, ry, rz, bestScore);
        }

        // Start poses: the centroid shift plus the four sign-consistent principal-axis alignments.
        private static List<(double, double, double, double, double, double)> BuildPrincipalAxisCandidates(
            List<(float, float, float)> fixedPts,
            List<(float, float, float)> movingPts,
            (double, double, double) fixedCenter,
            (double, double, double) movingCenter,
            double tx,
            double ty,
            double tz)
        {
            // The pure centroid-shift pose always comes first; RegisterVolumes relies on this
            // order when it skips the first element.
            var candidates = new List<(double, double, double, double, double, double)>
            {
                (tx, ty, tz, 0, 0, 0)
            };

            var fixedAxes = ComputePrincipalAxes(fixedPts, fixedCenter);
            var movingAxes = ComputePrincipalAxes(movingPts, movingCenter);
            if (fixedAxes == null || movingAxes == null) return candidates;

            // Each sign triple flips an even number of axes, so the product of the signs is +1 and
            // M·S·Fᵀ stays a proper rotation; the four choices cover the sign ambiguity of
            // eigenvectors without producing reflections.
            foreach (var signs in new[] { new[] { 1, 1, 1 }, new[] { 1, -1, -1 }, new[] { -1, 1, -1 }, new[] { -1, -1, 1 } })
            {
                var rotation = new double[3, 3];
                for (var row = 0; row < 3; ++row)
                {
                    for (var col = 0; col < 3; ++col)
                    {
                        var sum = 0.0;
                        for (var k = 0; k < 3; ++k)
                        {
                            // rotation = M·S·Fᵀ with axes as columns: it carries the k-th fixed
                            // axis onto the k-th moving axis times signs[k], pairing axes by
                            // decreasing spread.
                            sum += movingAxes[row, k] * signs[k] * fixedAxes[col, k];
                        }
                        rotation[row, col] = sum;
                    }
                }

                // The translation makes the fixed centroid land exactly on the moving centroid: t
                // = movingCenter - R·fixedCenter.
                var rotatedX = rotation[0, 0] * fixedCenter.Item1 + rotation[0, 1] * fixedCenter.Item2 + rotation[0, 2] * fixedCenter.Item3;
                var rotatedY = rotation[1, 0] * fixedCenter.Item1 + rotation[1, 1] * fixedCenter.Item2 + rotation[1, 2] * fixedCenter.Item3;
                var rotatedZ = rotation[2, 0] * fixedCenter.Item1 + rotation[2, 1] * fixedCenter.Item2 + rotation[2, 2] * fixedCenter.Item3;
                MatrixToEuler(rotation, out var rx, out var ry, out var rz);
                candidates.Add((movingCenter.Item1 - rotatedX, movingCenter.Item2 - rotatedY, movingCenter.Item3 - rotatedZ, rx, ry, rz));
            }

            return candidates;
        }

        // Eigenvectors of the point covariance as columns, ordered by decreasing eigenvalue, right-handed.
        private static double[,] ComputePrincipalAxes(List<(float, float, float)> pts, (double, double, double) centroid)
        {
            // Returns null for fewer than three points. The covariance is left unnormalised, since
            // dividing by the count would scale the eigenvalues without changing the eigenvectors
            // or their order.
            if (pts.Count < 3) return null;

            double xx = 0, yy = 0, zz = 0, xy = 0, xz = 0, yz = 0;
            foreach (var point in pts)
            {
                var dx = point.Item1 - centroid.Item1;
                var dy = point.Item2 - centroid.Item2;
                var dz = point.Item3 - centroid.Item3;
                xx += dx * dx;
                yy += dy * dy;
                zz += dz * dz;
                xy += dx * dy;
                xz += dx * dz;
                yz += dy * dz;
            }

            JacobiEigen(new double[,] { { xx, xy, xz }, { xy, yy, yz }, { xz, yz, zz } }, out var vectors, out var values);
            var order = new[] { 0, 1, 2 };
            Array.Sort(order, (a, b) => values[b].CompareTo(values[a]));

            var axes = new double[3, 3];
            for (var col = 0; col < 3; ++col)
            {
                for (var row = 0; row < 3; ++row)
                {
                    axes[row, col] = vectors[row, order[col]];
                }
            }

            // Negating the third column flips the sign of the determinant, so both volumes' axes
            // form right-handed frames and their product in BuildPrincipalAxisCandidates is a
            // rotation.
            if (Determinant(axes) < 0)
            {
                for (var row = 0; row < 3; ++row)
                {
                    axes[row, 2] = -axes[row, 2];
                }
            }

            return axes;
        }

        /// <summary>
        /// Cofactor expansion along the first row; here it is used only to test handedness, where
        /// only its sign matters.
        /// </summary>
        private static double Determinant(double[,] m)
        {
            return m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1])
                 - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0])
                 + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
        }

        // Cyclic Jacobi eigen-decomposition of a symmetric 3x3 matrix; eigenvectors are columns.
        private static void JacobiEigen(double[,] matrix, out double[,] vectors, out double[] values)
        {
            // Works on a copy so the caller's matrix is untouched; v accumulates the applied
            // rotations from the identity, and its columns become eigenvectors in the same order
            // as the returned diagonal values.
            var a = (double[,])matrix.Clone();
            var v = new double[3, 3];
            v[0, 0] = v[1, 1] = v[2, 2] = 1.0;

            for (var iteration = 0; iteration < 60; ++iteration)
            {
                // Stops once the absolute off-diagonal sum falls below 1e-14, or after 60 sweeps
                // over the three pairs (0,1), (0,2) and (1,2).
                if (Math.Abs(a[0, 1]) + Math.Abs(a[0, 2]) + Math.Abs(a[1, 2]) < 1e-14) break;

                for (var p = 0; p < 2; ++p)
                {
                    for (var q = p + 1; q < 3; ++q)
                    {
                        // A pair that is already zero is skipped, which also keeps theta from
                        // dividing by zero.
                        if (Math.Abs(a[p, q]) < 1e-300) continue;

                        // t is the smaller-magnitude root of t² + 2θt - 1 = 0, with the sign of θ
                        // chosen so the denominator never cancels; c and s are the cosine and sine
                        // of the rotation that zeroes a[p, q].
                        var theta = (a[q, q] - a[p, p]) / (2.0 * a[p, q]);
                        var t = (theta >= 0 ? 1.0 : -1.0) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1.0));
                        var c = 1.0 / Math.Sqrt(t * t + 1.0);
                        var s = t * c;
                        var app = a[p, p];
                        var aqq = a[q, q];
                        var apq = a[p, q];
                        a[p, p] = app - t * apq;
                        a[q, q] = aqq + t * apq;
                        a[p, q] = 0.0;
                        a[q, p] = 0.0;

                        // In a 3x3 matrix only one index k differs from both p and q; its row and
                        // column entries are rotated and written symmetrically.
                        for (var k = 0; k < 3; ++k)
                        {
                            if (k == p || k == q) continue;
                            var akp = a[k, p];
                            var akq = a[k, q];
                            a[p, k] = a[k, p] = c * akp - s * akq;
                            a[q, k] = a[k, q] = s * akp + c * akq;
                        }

                        // The same rotation is accumulated into v, so v·diag·vᵀ keeps reproducing
                        // the input matrix as the off-diagonal entries shrink.
                        for (var k = 0; k < 3; ++k)
                        {
                            var vkp = v[k, p];
                            var vkq = v[k, q];
                            v[k, p] = c * vkp - s * vkq;
                            v[k, q] = s * vkp + c * vkq;
                        }
                    }
                }
            }

            vectors = v;
            values = new[] { a[0, 0], a[1, 1], a[2, 2] };
        }

        // Inverse of BuildRotationMatrix; at gimbal lock rz is fixed to 0.
        private static void MatrixToEuler(double[,] rotation, out double rx, out double ry, out double rz)
        {
            // Reads back the angles of R = Rz·Ry·Rx: r20 = -sin(ry), r21 and r22 give rx, and r10
            // and r00 give rz while cos(ry) is not near zero. ry comes from asin, so it lies in
            // [-90, 90] degrees, while rx and rz lie in (-180, 180]. The clamp keeps asin defined
            // when rounding pushes -r20 just outside [-1, 1].
            var r00 = rotation[0, 0];
            var r10 = rotation[1, 0];
            var r20 = rotation[2, 0];
            var r21 = rotation[2, 1];
            var r22 = rotation[2, 2];
            var angleY = Math.Asin(Math.Clamp(-r20, -1.0, 1.0));
            double angleX, angleZ;
            // When cos(ry) is about zero only a sum or difference of rx and rz is determined;
            // fixing rz to 0 makes r11 = cos(rx) and r12 = -sin(rx), so rx can be read from them.
            if (Math.Abs(Math.Cos(angleY)) > 1e-6)
            {
                angleX = Math.Atan2(r21, r22);
                angleZ = Math.Atan2(r10, r00);
            }
            else
            {
                angleZ = 0.0;
                angleX = Math.Atan2(-rotation[1, 2], rotation[1, 1]);
            }

            rx = angleX * 180.0 / Math.PI;
            ry = angleY * 180.0 / Math.PI;
            rz = angleZ * 180.0 / Math.PI;
        }

        /// <summary>
        /// Point-to-point ICP. Each iteration re-matches every moving point to its nearest fixed
        /// surface point under the current pose, then replaces the whole pose with a fresh
        /// least-squares fit of those pairs, so no increments accumulate. It stops after 22
        /// iterations, or earlier when fewer than 30 pairs are found or the fit fails, returning
        /// the last accepted pose unchanged.
        /// </summary>
        private static (double, double, double, double, double, double) IterativeClosestPoint(
            PointGrid fixedGrid,
            List<(float, float, float)> fixedPts,
            List<(float, float, float)> movingPts,
            double tx, double ty, double tz,
            double rx, double ry, double rz)
        {
            var searchRadius = IcpSearchRadiusMm;
            for (var iteration = 0; iteration < 22; ++iteration)
            {
                BuildRotationMatrix(rx, ry, rz,
                    out var r00, out var r01, out var r02,
                    out var r10, out var r11, out var r12,
                    out var r20, out var r21, out var r22);

                var fixedMatches = new List<double[]>(movingPts.Count);
                var movingMatches = new List<double[]>(movingPts.Count);
                foreach (var point in movingPts)
                {
                    var dx = point.Item1 - tx;
                    var dy = point.Item2 - ty;
                    var dz = point.Item3 - tz;
                    var fx = r00 * dx + r10 * dy + r20 * dz;
                    var fy = r01 * dx + r11 * dy + r21 * dz;
                    var fz = r02 * dx + r12 * dy + r22 * dz;
                    // Pairs at or beyond 95% of the current radius are dropped, so only matches
                    // clearly inside the radius shape the fit.
                    if (fixedGrid.TryFindNearest(fx, fy, fz, searchRadius, out var nearestIndex, out var distance) &&
                        !(distance >= searchRadius * 0.95))
                    {
                        // The pair stores the fixed point and the raw moving point, not its
                        // pulled-back position, so the solver fits the full moving = R·fixed + t
                        // transform directly.
                        var match = fixedGrid.GetPoint(nearestIndex);
                        fixedMatches.Add(new double[] { match.Item1, match.Item2, match.Item3 });
                        movingMatches.Add(new double[] { point.Item1, point.Item2, point.Item3 });
                    }
                }

                if (fixedMatches.Count < 30 ||
                    !SolveRigidTransform(fixedMatches, movingMatches,
                        out var newTx, out var newTy, out var newTz, out var newRx, out var newRy, out var newRz))
                {
                    break;
                }

                tx = newTx;
                ty = newTy;
                tz = newTz;
                rx = newRx;
                ry = newRy;
                rz = newRz;
                // The radius shrinks linearly from 30 mm and reaches its 10 mm floor at iteration
                // 10: after iteration 7 it is 30·(1 - 7/14) = 15 mm, after iteration 9 about 10.7
                // mm. It only shrinks after a successful fit.
                searchRadius = Math.Max(10.0, IcpSearchRadiusMm * (1.0 - iteration / 14.0));
            }

            return (tx, ty, tz, rx, ry, rz);
        }

        // Least-squares rigid fit moving = R * fixed + t from matched point pairs.
        private static bool SolveRigidTransform(
            List<double[]> fixedPoints,
            List<double[]> movingPoints,
            out double tx, out double ty, out double tz,
            out double rx, out double ry, out double rz)
        {
            // Kabsch-style fit: with centred pairs, C = Σ f·mᵀ, and its singular vectors come from
            // the eigen-decomposition of CᵀC rather than a library SVD. Returns false only for
            // fewer than three pairs; otherwise it returns true with a pose.
            tx = ty = tz = rx = ry = rz = 0.0;
            var count = fixedPoints.Count;
            if (count < 3) return false;

            var fixedCenter = new double[3];
            var movingCenter = new double[3];
            for (var i = 0; i < count; ++i)
            {
                fixedCenter[0] += fixedPoints[i][0];
                fixedCenter[1] += fixedPoints[i][1];
                fixedCenter[2] += fixedPoints[i][2];
                movingCenter[0] += movingPoints[i][0];
                movingCenter[1] += movingPoints[i][1];
                movingCenter[2] += movingPoints[i][2];
            }
            for (var k = 0; k < 3; ++k)
            {
                fixedCenter[k] /= count;
                movingCenter[k] /= count;
            }

            var covariance = new double[3, 3];
            for (var i = 0; i < count; ++i)
            {
                var fx = fixedPoints[i][0] - fixedCenter[0];
                var fy = fixedPoints[i][1] - fixedCenter[1];
                var fz = fixedPoints[i][2] - fixedCenter[2];
                var mx = movingPoints[i][0] - movingCenter[0];
                var my = movingPoints[i][1] - movingCenter[1];
                var mz = movingPoints[i][2] - movingCenter[2];
                covariance[0, 0] += fx * mx;
                covariance[0, 1] += fx * my;
                covariance[0, 2] += fx * mz;
                covariance[1, 0] += fy * mx;
                covariance[1, 1] += fy * my;
                covariance[1, 2] += fy * mz;
                covariance[2, 0] += fz * mx;
                covariance[2, 1] += fz * my;
                covariance[2, 2] += fz * mz;
            }

            // normal = CᵀC is symmetric, so JacobiEigen applies; its eigenvectors are the right
            // singular vectors V of C, and the square roots of its eigenvalues are the singular
            // values.
            var normal = new double[3, 3];
            for (var row = 0; row < 3; ++row)
            {
                for (var col = 0; col < 3; ++col)
                {
                    var sum = 0.0;
                    for (var k = 0; k < 3; ++k)
                    {
                        sum += covariance[k, row] * covariance[k, col];
                    }
                    normal[row, col] = sum;
                }
            }

            JacobiEigen(normal, out var eigenvectors, out var eigenvalues);

            // Each left singular vector is u = C·v / σ; columns whose σ is at or below 1e-9, as
            // happens for collinear or coincident points, are left as zero.
            var left = new double[3, 3];
            for (var col = 0; col < 3; ++col)
            {
                var sigma = Math.Sqrt(Math.Max(0.0, eigenvalues[col]));
                if (sigma <= 1e-9) continue;
                for (var row = 0; row < 3; ++row)
                {
                    var sum = 0.0;
                    for (var k = 0; k < 3; ++k)
                    {
                        sum += covariance[row, k] * eigenvectors[k, col];
                    }
                    left[row, col] = sum / sigma;
                }
            }

            var rotation = new double[3, 3];
            for (var row = 0; row < 3; ++row)
            {
                for (var col = 0; col < 3; ++col)
                {
                    var sum = 0.0;
                    for (var k = 0; k < 3; ++k)
                    {
                        // rotation = V·Uᵀ, which maps fixed onto moving for C = Σ f·mᵀ.
                        sum += eigenvectors[row, k] * left[col, k];
                    }
                    rotation[row, col] = sum;
                }
            }

            // A negative determinant means the product is a reflection; negating its third column
            // makes the determinant positive again.
            if (Determinant(rotation) < 0)
            {
                for (var row = 0; row < 3; ++row)
                {
                    rotation[row, 2] = -rotation[row, 2];
                }
            }

            // t = movingCentroid - R·fixedCentroid, so the fixed centroid of the matched pairs
            // maps exactly onto their moving centroid.
            tx = movingCenter[0] - (rotation[0, 0] * fixedCenter[0] + rotation[0, 1] * fixedCenter[1] + rotation[0, 2] * fixedCenter[2]);
            ty = movingCenter[1] - (rotation[1, 0] * fixedCenter[0] + rotation[1, 1] * fixedCenter[1] + rotation[1, 2] * fixedCenter[2]);
            tz = movingCenter[2] - (rotation[2, 0] * fixedCenter[0] + rotation[2, 1] * fixedCenter[1] + rotation[2, 2] * fixedCenter[2]);
            MatrixToEuler(rotation, out rx, out ry, out rz);
            return true;
        }

        // Box-averages the volume into blocks of roughly blockMm on each axis.
        private static GradientVolume Downsample(Volume volume, double blockMm)
        {
            // The block size per axis is the block length divided by the spacing, rounded and at
            // least 1: 0.7 mm spacing with 2 mm blocks gives round(2.86) = 3. Target sizes use
            // integer division, so trailing voxels that do not fill a block are dropped; 512
            // voxels become 170 cells covering voxels 0 to 509.
            var blockX = Math.Max(1, (int)Math.Round(blockMm / Math.Max(1e-6, volume.SpacingX)));
            var blockY = Math.Max(1, (int)Math.Round(blockMm / Math.Max(1e-6, volume.SpacingY)));
            var blockZ = Math.Max(1, (int)Math.Round(blockMm / Math.Max(1e-6, volume.SpacingZ)));
            var targetSizeX = Math.Max(1, volume.VoxelCountX / blockX);
            var targetSizeY = Math.Max(1, volume.VoxelCountY / blockY);
            var targetSizeZ = Math.Max(1, volume.VoxelCountZ / blockZ);
            var target = new float[(long)targetSizeX * targetSizeY * targetSizeZ];
            var source = volume.Data;
            var strideY = volume.VoxelCountX;
            var strideZ = volume.VoxelCountX * volume.VoxelCountY;

            // Each target z-slice is independent and writes only its own cells, so the loop needs
            // no lock.
            Parallel.For(0, targetSizeZ, z =>
            {
                for (var y = 0; y < targetSizeY; ++y)
                {
                    for (var x = 0; x < targetSizeX; ++x)
                    {
                        var sum = 0.0;
                        for (var dz = 0; dz < blockZ; ++dz)
                        {
                            var sliceOffset = (long)(z * blockZ + dz) * strideZ;
                            for (var dy = 0; dy < blockY; ++dy)
                            {
                                var rowOffset = sliceOffset + (long)(y * blockY + dy) * strideY + x * blockX;
                                for (var dx = 0; dx < blockX; ++dx)
                                {
                                    sum += source[rowOffset + dx];
                                }
                            }
                        }
                        target[((long)z * targetSizeY + y) * targetSizeX + x] = (float)(sum / (blockX * blockY * blockZ));
                    }
                }
            });

            // Source is kept so later coordinate conversions and gradient spacing go through the
            // original volume's geometry; gradients are not computed here.
            return new GradientVolume
            {
                Intensities = target,
                SizeX = targetSizeX,
                SizeY = targetSizeY,
                SizeZ = targetSizeZ,
                StepX = blockX,
                StepY = blockY,
                StepZ = blockZ,
                Source = volume
            };
        }

        /// <summary>
        /// Gives each fixed sample a normal from the downsampled fixed volume's gradients,
        /// computing and caching those first. Each gradient is divided by sqrt(|g|² + mean²), so
        /// weak gradients give short vectors: one equal to the mean magnitude gets length 1/√2,
        /// about 0.71. Samples where no gradient can be read keep a zero normal and add nothing to
        /// the alignment term.
        /// </summary>
        private static void ComputeSampleNormals(SamplePoints samples, GradientVolume volume)
        {
            volume.ComputeGradients();
            var floorSq = volume.MeanGradientScale * volume.MeanGradientScale;
            samples.NormalX = new float[samples.Count];
            samples.NormalY = new float[samples.Count];
            samples.NormalZ = new float[samples.Count];
            for (var i = 0; i < samples.Count; ++i)
            {
                volume.WorldToVoxel(samples.PositionX[i], samples.PositionY[i], samples.PositionZ[i],
                    out var vx, out var vy, out var vz);
                // TrySampleGradient fails outside this grid; such samples are skipped and keep the
                // zero the new arrays start with.
                if (!volume.TrySampleGradient(vx, vy, vz, out var gx, out var gy, out var gz)) continue;
                var length = Math.Sqrt(gx * gx + gy * gy + gz * gz + floorSq);
                samples.NormalX[i] = (float)(gx / length);
                samples.NormalY[i] = (float)(gy / length);
                samples.NormalZ[i] = (float)(gz / length);
            }
        }

        // Samples the downsampled volume on a regular world grid of spacingMm, thinned to about maxCount points.
        private static SamplePoints CollectSamples(GradientVolume volume, SearchBox? box, double spacingMm, int maxCount)
        {
            // Walks the source voxel grid, not the downsampled one, in steps of spacingMm
            // converted to source voxels and at least one voxel, so sample positions depend on the
            // original spacing; e.g. 4 mm at 0.8 mm spacing steps 5 voxels.
            var source = volume.Source;
            GetVoxelBounds(box, source.VoxelCountX, source.VoxelCountY, source.VoxelCountZ,
                out var minX, out var maxX, out var minY, out var maxY, out var minZ, out var maxZ);
            var stepX = Math.Max(1.0, spacingMm / Math.Max(1e-6, source.SpacingX));
            var stepY = Math.Max(1.0, spacingMm / Math.Max(1e-6, source.SpacingY));
            var stepZ = Math.Max(1.0, spacingMm / Math.Max(1e-6, source.SpacingZ));

            var xs = new List<double>();
            var ys = new List<double>();
            var zs = new List<double>();
            var values = new List<float>();
            for (double z = minZ; z <= maxZ; z += stepZ)
            {
                for (double y = minY; y <= maxY; y += stepY)
                {
                    for (double x = minX; x <= maxX; x += stepX)
                    {
                        source.VoxelToWorld(x, y, z, out var wx, out var wy, out var wz);
                        // Each world position is read back by trilinear interpolation in the
                        // downsampled grid; positions outside that grid are skipped, e.g. with
                        // step 3 source voxel 0 maps to cell -0.33 and voxel 511 to cell 170 of a
                        // 170-cell axis.
                        volume.WorldToVoxel(wx, wy, wz, out var gx, out var gy, out var gz);
                        if (volume.TrySampleIntensity(gx, gy, gz, out var value))
                        {
                            xs.Add(wx);
                            ys.Add(wy);
                            zs.Add(wz);
                            values.Add((float)value);
                        }
                    }
                }
            }

            // Thinning keeps every stride-th sample so the count stays at or below maxCount. E.g.
            // 50000 samples with maxCount 20000 give stride 3 and capacity 16667, exactly the
            // number of indices 0, 3, ..., 49998.
            var total = xs.Count;
            var stride = Math.Max(1, (int)Math.Ceiling(total / (double)Math.Max(1, maxCount)));
            var capacity = (total + stride - 1) / stride;
            var samples = new SamplePoints
            {
                PositionX = new double[capacity],
                PositionY = new double[capacity],
                PositionZ = new double[capacity],
                Intensities = new float[capacity]
            };

            var count = 0;
            for (var i = 0; i < total && count < capacity; ++count)
            {
                samples.PositionX[count] = xs[i];
                samples.PositionY[count] = ys[i];
                samples.PositionZ[count] = zs[i];
                samples.Intensities[count] = values[i];
                i += stride;
            }
            samples.Count = count;
            return samples;
        }

        // Robust 0.5 % / 99.5 % range; returns the lower bound and the scale to 32 histogram bins.
        private static (double Min, double Scale) ComputeIntensityRange(IEnumerable<float> values)
        {
            // Sorts a copy, takes the values at the 0.5% and 99.5% positions and maps that span
            // onto just under 32 bins, so the high bound lands in bin 31. E.g. for a span of -1000
            // to 1000, value 1000 gives 31.999999, bin 31, and value 0 gives 15.9999995, bin 15.
            // Values outside the span are clamped into the end bins by ScorePose.
            var sorted = values.ToArray();
            if (sorted.Length == 0) return (0.0, 1.0);

            Array.Sort(sorted);
            double low = sorted[(int)(sorted.Length * 0.005)];
            double high = sorted[Math.Min(sorted.Length - 1, (int)(sorted.Length * 0.995))];
            // A flat sample set would make the scale infinite, so its span is forced to 1.
            if (high - low < 1e-6)
            {
                high = low + 1.0;
            }
            return (low, 31.999999 / (high - low));
        }

        /// <summary>
        /// Estimates the moving volume's intensity range from a strided subset of about 200000
        /// cells. The stride is the cube root of cells / 200000, floored and at least 1: 128³ =
        /// 2097152 cells give a cube root of about 2.19, so every second cell per axis, 262144
        /// values.
        /// </summary>
        private static double ComputeVolumeIntensityRange(GradientVolume volume, out double min)
        {
            var step = Math.Max(1, (int)Math.Cbrt(volume.Intensities.Length / 200000.0));
            var values = new List<float>();
            for (var z = 0; z < volume.SizeZ; z += step)
            {
                for (var y = 0; y < volume.SizeY; y += step)
                {
                    for (var x = 0; x < volume.SizeX; x += step)
                    {
                        values.Add(volume.Intensities[((long)z * volume.SizeY + y) * volume.SizeX + x]);
                    }
                }
            }

            var (low, scale) = ComputeIntensityRange(values);
            min = low;
            return scale;
        }

        // Normalized mutual information of fixed samples vs. the transformed moving volume, scaled by
        // overlap, plus an optional gradient-alignment term.
        private static double ScorePose(
            SamplePoints samples,
            GradientVolume volume,
            (double X, double Y, double Z) centroid,
            double tx, double ty, double tz,
            double rx, double ry, double rz,
            double sampleMin,
            double sampleScale,
            double volumeMin,
            double volumeScale,
            double gradientWeight = 0)
        {
            // Gradients are used only with a positive weight and when both the fixed sample
            // normals and the moving volume's gradients exist, so both must be prepared before a
            // weighted call, or the term is dropped.
            var useGradients = gradientWeight > 0 && samples.NormalX != null && volume.GradientX != null;
            var gradientFloorSq = volume.MeanGradientScale * volume.MeanGradientScale;
            BuildRotationMatrix(rx, ry, rz,
                out var r00, out var r01, out var r02,
                out var r10, out var r11, out var r12,
                out var r20, out var r21, out var r22);

            // Between 1 and 16 tasks each take a contiguous range of samples and fill their own
            // histogram and counters; every task writes only its own array slots, so no lock is
            // needed, and the results are merged afterwards.
            var taskCount = Math.Clamp(Environment.ProcessorCount, 1, 16);
            var histograms = new int[taskCount][];
            var counts = new int[taskCount];
            var gradientSums = new double[taskCount];
            var totalSamples = samples.Count;

            Parallel.For(0, taskCount, task =>
            {
                var histogram = new int[HistogramBins * HistogramBins];
                var count = 0;
                var gradientSum = 0.0;
                var start = (int)((long)totalSamples * task / taskCount);
                var end = (int)((long)totalSamples * (task + 1) / taskCount);
                for (var i = start; i < end; ++i)
                {
                    // Fixed sample positions are rotated about the centroid and then shifted, w =
                    // R·(p - c) + c + t, so the translation here is the centred one, not the
                    // origin translation reported to callers.
                    var dx = samples.PositionX[i] - centroid.X;
                    var dy = samples.PositionY[i] - centroid.Y;
                    var dz = samples.PositionZ[i] - centroid.Z;
                    var wx = r00 * dx + r01 * dy + r02 * dz + centroid.X + tx;
                    var wy = r10 * dx + r11 * dy + r12 * dz + centroid.Y + ty;
                    var wz = r20 * dx + r21 * dy + r22 * dz + centroid.Z + tz;
                    volume.WorldToVoxel(wx, wy, wz, out var vx, out var vy, out var vz);
                    if (!volume.TrySampleIntensity(vx, vy, vz, out var value)) continue;

                    // Fixed intensities use the fixed sample range and moving intensities the
                    // moving volume range; values outside either range fall into bin 0 or bin 31.
                    var sampleBin = Math.Clamp((int)((samples.Intensities[i] - sampleMin) * sampleScale), 0, HistogramBins - 1);
                    var volumeBin = Math.Clamp((int)((value - volumeMin) * volumeScale), 0, HistogramBins - 1);
                    histogram[sampleBin * HistogramBins + volumeBin]++;
                    count++;

                    // The fixed normal is rotated into the moving frame and compared with the
                    // moving gradient divided by sqrt(|g|² + mean²); the alignment is squared, so
                    // a gradient pointing the opposite way counts as much as one pointing the same
                    // way.
                    if (useGradients && volume.TrySampleGradient(vx, vy, vz, out var gx, out var gy, out var gz))
                    {
                        double nx = samples.NormalX[i];
                        double ny = samples.NormalY[i];
                        double nz = samples.NormalZ[i];
                        var rnx = r00 * nx + r01 * ny + r02 * nz;
                        var rny = r10 * nx + r11 * ny + r12 * nz;
                        var rnz = r20 * nx + r21 * ny + r22 * nz;
                        var length = Math.Sqrt(gx * gx + gy * gy + gz * gz + gradientFloorSq);
                        var alignment = (rnx * gx + rny * gy + rnz * gz) / length;
                        gradientSum += alignment * alignment;
                    }
                }

                histograms[task] = histogram;
                counts[task] = count;
                gradientSums[task] = gradientSum;
            });

            var joint = new int[HistogramBins * HistogramBins];
            var total = 0;
            for (var task = 0; task < taskCount; ++task)
            {
                total += counts[task];
                var histogram = histograms[task];
                for (var bin = 0; bin < joint.Length; ++bin)
                {
                    joint[bin] += histogram[bin];
                }
            }

            // Poses that map fewer than half of the samples, or fewer than 200, into the moving
            // grid score 0, so they never beat a pose with real overlap, whose score is at least
            // 0.9.
            if (total < Math.Max(200, totalSamples / 2)) return 0.0;

            var sampleMarginal = new double[HistogramBins];
            var volumeMarginal = new double[HistogramBins];
            var jointEntropy = 0.0;
            // The marginals are summed from the normalised joint histogram, so all three entropies
            // share the same total.
            for (var a = 0; a < HistogramBins; ++a)
            {
                for (var b = 0; b < HistogramBins; ++b)
                {
                    var n = joint[a * HistogramBins + b];
                    if (n == 0) continue;
                    var p = (double)n / total;
                    sampleMarginal[a] += p;
                    volumeMarginal[b] += p;
                    jointEntropy -= p * Math.Log(p);
                }
            }

            var sampleEntropy = 0.0;
            var volumeEntropy = 0.0;
            for (var bin = 0; bin < HistogramBins; ++bin)
            {
                if (sampleMarginal[bin] > 0) sampleEntropy -= sampleMarginal[bin] * Math.Log(sampleMarginal[bin]);
                if (volumeMarginal[bin] > 0) volumeEntropy -= volumeMarginal[bin] * Math.Log(volumeMarginal[bin]);
            }

            // A joint entropy of about zero means every sample fell into one bin pair; the ratio
            // would be undefined, so the pose scores 0.
            if (jointEntropy <= 1e-12) return 0.0;

            var overlap = (double)total / totalSamples;
            // (H(fixed) + H(moving)) / H(joint) lies between 1 for independent intensities and 2
            // for fully dependent ones, and the overlap factor runs from 0.9 to 1. E.g. with
            // overlap 0.6 a ratio of 1.3 becomes 1.3 × 0.96 = 1.248.
            var score = (sampleEntropy + volumeEntropy) / jointEntropy * (0.9 + 0.1 * overlap);
            if (useGradients)
            {
                // The gradient sum is averaged over every mapped sample, including those with no
                // gradient read, then scaled by overlap and the weight.
                score += gradientWeight * gradientSums.Sum() / total * overlap;
            }
            return score;
        }

        // First-improvement coordinate ascent over the six pose parameters for each (translation, rotation) step.
        private static Pose OptimizePose(
            SamplePoints samples,
            GradientVolume volume,
            (double X, double Y, double Z) centroid,
            Pose start,
            (double Translation, double Rotation)[] steps,
            double sampleMin,
            double sampleScale,
            double volumeMin,
            double volumeScale,
            int maxIterations = 12,
            double gradientWeight = 0)
        {
            // Maximises ScorePose. The start's score is recomputed because a pose from another
            // level or sample set carries a score on a different scale. Within a sweep each axis
            // tries the positive step first and the negative step only if that failed; an accepted
            // move carries over to the later axes of the same sweep.
            var best = start with
            {
                Score = ScorePose(samples, volume, centroid,
                    start.TranslationX, start.TranslationY, start.TranslationZ,
                    start.RotationX, start.RotationY, start.RotationZ,
                    sampleMin, sampleScale, volumeMin, volumeScale, gradientWeight)
            };

            foreach (var (translationStep, rotationStep) in steps)
            {
                for (var iteration = 0; iteration < maxIterations; ++iteration)
                {
                    var improved = false;
                    for (var axis = 0; axis < 6; ++axis)
                    {
                        foreach (var sign in new[] { 1, -1 })
                        {
                            var delta = (axis < 3 ? translationStep : rotationStep) * sign;
                            var trial = axis switch
                            {
                                0 => best with { TranslationX = best.TranslationX + delta },
                                1 => best with { TranslationY = best.TranslationY + delta },
                                2 => best with { TranslationZ = best.TranslationZ + delta },
                                3 => best with { RotationX = best.RotationX + delta },
                                4 => best with { RotationY = best.RotationY + delta },
                                _ => best with { RotationZ = best.RotationZ + delta },
                            };
                            var score = ScorePose(samples, volume, centroid,
                                trial.TranslationX, trial.TranslationY, trial.TranslationZ,
                                trial.RotationX, trial.RotationY, trial.RotationZ,
                                sampleMin, sampleScale, volumeMin, volumeScale, gradientWeight);
                            // Gains must exceed 1e-7, so noise-level differences do not keep a
                            // level running until maxIterations.
                            if (score > best.Score + 1e-7)
                            {
                                best = trial with { Score = score };
                                improved = true;
                                break;
                            }
                        }
                    }
                    // A sweep with no accepted move ends this step size; the next pair in steps
                    // continues from the current best.
                    if (!improved) break;
                }
            }

            return best;
        }

        // Cells of the downsampled volume above the Otsu threshold, in world mm, and their centroid.
        private static List<(float, float, float)> ExtractForegroundPoints(
            GradientVolume volume,
            SearchBox? box,
            out (double, double, double) centroid)
        {
            // Maps the source-voxel box onto cells of the downsampled grid with the inverse of the
            // cell-centre offset. E.g. step 3 and source range 10 to 50 give cells floor(9/3) = 3
            // to ceil(49/3) = 17, then clamped to the grid.
            var source = volume.Source;
            GetVoxelBounds(box, source.VoxelCountX, source.VoxelCountY, source.VoxelCountZ,
                out var minX, out var maxX, out var minY, out var maxY, out var minZ, out var maxZ);
            var startX = Math.Max(0, (int)Math.Floor((minX - (volume.StepX - 1) / 2.0) / volume.StepX));
            var endX = Math.Min(volume.SizeX - 1, (int)Math.Ceiling((maxX - (volume.StepX - 1) / 2.0) / volume.StepX));
            var startY = Math.Max(0, (int)Math.Floor((minY - (volume.StepY - 1) / 2.0) / volume.StepY));
            var endY = Math.Min(volume.SizeY - 1, (int)Math.Ceiling((maxY - (volume.StepY - 1) / 2.0) / volume.StepY));
            var startZ = Math.Max(0, (int)Math.Floor((minZ - (volume.StepZ - 1) / 2.0) / volume.StepZ));
            var endZ = Math.Min(volume.SizeZ - 1, (int)Math.Ceiling((maxZ - (volume.StepZ - 1) / 2.0) / volume.StepZ));

            var values = new List<float>();
            for (var z = startZ; z <= endZ; ++z)
            {
                for (var y = startY; y <= endY; ++y)
                {
                    for (var x = startX; x <= endX; ++x)
                    {
                        values.Add(volume.Intensities[((long)z * volume.SizeY + y) * volume.SizeX + x]);
                    }
                }
            }

            // Only cells strictly above the Otsu threshold become foreground points, and their
            // world-space mean is the centroid; with no such cells the centroid is (0, 0, 0)
            // because the count is floored at 1.
            var threshold = OtsuThreshold(values);
            var points = new List<(float, float, float)>();
            double sumX = 0, sumY = 0, sumZ = 0;
            for (var z = startZ; z <= endZ; ++z)
            {
                for (var y = startY; y <= endY; ++y)
                {
                    for (var x = startX; x <= endX; ++x)
                    {
                        if (volume.Intensities[((long)z * volume.SizeY + y) * volume.SizeX + x] <= threshold) continue;
                        volume.VoxelToWorld(x, y, z, out var wx, out var wy, out var wz);
                        points.Add(((float)wx, (float)wy, (float)wz));
                        sumX += wx;
                        sumY += wy;
                        sumZ += wz;
                    }
                }
            }

            var count = Math.Max(1, points.Count);
            centroid = (sumX / count, sumY / count, sumZ / count);
            return points;
        }

        /// <summary>
        /// Two-class threshold over a 128-bin histogram, maximising background count × foreground
        /// count × squared mean difference. Returns 0 for no values and the minimum when all values
        /// are equal. The result is the centre of the best bin in value units: min 0, max 1280 and
        /// best bin 40 give 0 + 40.5 / 128 × 1280 = 405.
        /// </summary>
        private static double OtsuThreshold(List<float> values)
        {
            if (values.Count == 0) return 0.0;

            var min = float.MaxValue;
            var max = float.MinValue;
            foreach (var value in values)
            {
                if (value < min) min = value;
                if (value > max) max = value;
            }
            if (max - min < 1e-6) return min;

            var histogram = new double[128];
            foreach (var value in values)
            {
                // The maximum value maps to 128 and is clamped into bin 127.
                histogram[Math.Min(127, (int)((value - min) / (max - min) * 128f))]++;
            }

            var total = (double)values.Count;
            var weightedTotal = 0.0;
            for (var bin = 0; bin < 128; ++bin)
            {
                weightedTotal += bin * histogram[bin];
            }

            var background = 0.0;
            var backgroundSum = 0.0;
            var bestVariance = -1.0;
            var bestBin = 0;
            for (var bin = 0; bin < 128; ++bin)
            {
                background += histogram[bin];
                if (background == 0) continue;
                var foreground = total - background;
                // Once every value is in the background there are no longer two classes, so no
                // later bin can be a valid split.
                if (foreground == 0) break;
                backgroundSum += bin * histogram[bin];
                var backgroundMean = backgroundSum / background;
                var foregroundMean = (weightedTotal - backgroundSum) / foreground;
                var variance = background * foreground * (backgroundMean - foregroundMean) * (backgroundMean - foregroundMean);
                if (variance > bestVariance)
                {
                    bestVariance = variance;
                    bestBin = bin;
                }
            }

            return min + (bestBin + 0.5) / 128.0 * (max - min);
        }

        /// <summary>
        /// A missing box stays missing, which means the whole volume. Otherwise each axis is
        /// widened around its centre to at least minExtentMm, converted to voxels with that axis's
        /// spacing.
        /// </summary>
        private static SearchBox? ExpandSearchBox(Volume volume, SearchBox? box, double minExtentMm)
        {
            if (!box.HasValue) return null;

            var b = box.Value;
            var (minX, maxX) = ComputeHistogramRange(b.MinX, b.MaxX, volume.SpacingX, minExtentMm, volume.VoxelCountX);
            var (minY, maxY) = ComputeHistogramRange(b.MinY, b.MaxY, volume.SpacingY, minExtentMm, volume.VoxelCountY);
            var (minZ, maxZ) = ComputeHistogramRange(b.MinZ, b.MaxZ, volume.SpacingZ, minExtentMm, volume.VoxelCountZ);
            return new SearchBox(minX, maxX, minY, maxY, minZ, maxZ);
        }

        // Converts a pose about the origin into the equivalent pose rotating about the centroid.
        private static Pose ToCenteredPose(
            (double, double, double) centroid,
            double tx, double ty, double tz,
            double rx, double ry, double rz)
        {
            // A pose about the origin is p' = R·p + t; the same motion about centroid c is p' =
            // R·(p - c) + c + t', which requires t' = t + R·c - c. E.g. rz = 90, c = (10, 0, 0)
            // and t = 0 give R·c = (0, 10, 0), so t' = (-10, 10, 0).
            BuildRotationMatrix(rx, ry, rz,
                out var r00, out var r01, out var r02,
                out var r10, out var r11, out var r12,
                out var r20, out var r21, out var r22);
            var rotatedX = r00 * centroid.Item1 + r01 * centroid.Item2 + r02 * centroid.Item3;
            var rotatedY = r10 * centroid.Item1 + r11 * centroid.Item2 + r12 * centroid.Item3;
            var rotatedZ = r20 * centroid.Item1 + r21 * centroid.Item2 + r22 * centroid.Item3;
            return new Pose(tx + rotatedX - centroid.Item1, ty + rotatedY - centroid.Item2, tz + rotatedZ - centroid.Item3, rx, ry, rz, 0.0);
        }

        // Angle in degrees of the relative rotation between two poses.
        private static double RotationDifference(Pose first, Pose second)
        {
            // For rotations A and B, the sum of aᵢⱼ·bᵢⱼ is the trace of AᵀB, the relative
            // rotation, whose angle is acos((trace - 1) / 2). Equal poses give trace 3 and 0
            // degrees, while a 90-degree difference about one axis gives trace 1 and 90 degrees.
            // Translations are ignored.
            BuildRotationMatrix(first.RotationX, first.RotationY, first.RotationZ,
                out var a00, out var a01, out var a02,
                out var a10, out var a11, out var a12,
                out var a20, out var a21, out var a22);
            BuildRotationMatrix(second.RotationX, second.RotationY, second.RotationZ,
                out var b00, out var b01, out var b02,
                out var b10, out var b11, out var b12,
                out var b20, out var b21, out var b22);
            var trace = a00 * b00 + a01 * b01 + a02 * b02
                      + a10 * b10 + a11 * b11 + a12 * b12
                      + a20 * b20 + a21 * b21 + a22 * b22;
            return Math.Acos(Math.Clamp((trace - 1.0) / 2.0, -1.0, 1.0)) * 180.0 / Math.PI;
        }

        // Converts a pose rotating about the centroid back into a translation about the origin.
        private static (double, double, double) ToOriginTranslation((double, double, double) centroid, Pose pose)
        {
            // Inverse of ToCenteredPose: t = c + t' - R·c, so converting a pose to centred form
            // and back returns the original translation for the same angles.
            BuildRotationMatrix(pose.RotationX, pose.RotationY, pose.RotationZ,
                out var r00, out var r01, out var r02,
                out var r10, out var r11, out var r12,
                out var r20, out var r21, out var r22);
            var rotatedX = r00 * centroid.Item1 + r01 * centroid.Item2 + r02 * centroid.Item3;
            var rotatedY = r10 * centroid.Item1 + r11 * centroid.Item2 + r12 * centroid.Item3;
            var rotatedZ = r20 * centroid.Item1 + r21 * centroid.Item2 + r22 * centroid.Item3;
            return (centroid.Item1 + pose.TranslationX - rotatedX,
                    centroid.Item2 + pose.TranslationY - rotatedY,
                    centroid.Item3 + pose.TranslationZ - rotatedZ);
        }

        /// <summary>
        /// Intensity-based path. Every candidate pose is held in centred form about the fixed box
        /// centre, and only the final result is converted back to an origin translation. Returns
        /// Success = false when either volume has no data, when the coarse fixed samples number
        /// under 500, or when the final pose moves beyond MaxTranslationShift or MaxRotationChange
        /// from the initial pose; the last two cases also set OutOfRange.
        /// </summary>
        public static RegistrationResult RegisterVolumes(
            Volume fixedVolume,
            Volume movingVolume,
            SearchBox? fixedBox,
            SearchBox? movingBox,
            double initialTx = 0, double initialTy = 0, double initialTz = 0,
            double initialRx = 0, double initialRy = 0, double initialRz = 0)
        {
            if (fixedVolume.Data.Length == 0 || movingVolume.Data.Length == 0)
            {
                return new RegistrationResult(false, Localizer.Choose(StringTable.nwj(), StringTable.nwk()));
            }

            // The rotation centre is the world position of the fixed box's centre, or of the whole
            // fixed volume without a box; it stays the same at every level, so poses carried
            // between levels describe the same motion.
            GetVoxelBounds(fixedBox, fixedVolume.VoxelCountX, fixedVolume.VoxelCountY, fixedVolume.VoxelCountZ,
                out var minX, out var maxX, out var minY, out var maxY, out var minZ, out var maxZ);
            fixedVolume.VoxelToWorld((minX + maxX) / 2.0, (minY + maxY) / 2.0, (minZ + maxZ) / 2.0,
                out var centerX, out var centerY, out var centerZ);
            var centroid = (centerX, centerY, centerZ);

            // The 1 mm grids are built only later, after the coarse and medium levels have chosen
            // a pose.
            var fixedCoarse = Downsample(fixedVolume, 4.0);
            var movingCoarse = Downsample(movingVolume, 4.0);
            var fixedMedium = Downsample(fixedVolume, 2.0);
            var movingMedium = Downsample(movingVolume, 2.0);
            // Coarse sampling uses boxes widened to at least 100 mm per axis, so structure around
            // a small box still contributes to the alignment.
            var fixedSearchBox = ExpandSearchBox(fixedVolume, fixedBox, MaxTranslationShift);
            var movingSearchBox = ExpandSearchBox(movingVolume, movingBox, MaxTranslationShift);

            // At most 20000 samples on a 4 mm grid; with fewer than 500 the method gives up.
            var fixedSamples = CollectSamples(fixedCoarse, fixedSearchBox, 4.0, 20000);
            if (fixedSamples.Count < 500)
            {
                return new RegistrationResult(false, Localizer.Choose(StringTable.nwl(), StringTable.nwm()));
            }

            // Fixed bins come from the sampled values themselves, while moving bins come from the
            // whole coarse moving volume, since the moving positions read change with every pose.
            var (sampleMin, sampleScale) = ComputeIntensityRange(fixedSamples.Intensities);
            var movingScale = ComputeVolumeIntensityRange(movingCoarse, out var movingMin);

            // candidates[0] is the caller's pose and serves later as the grid-search origin and as
            // the reference for the shift and rotation limits, so it must stay first.
            var candidates = new List<Pose>
            {
                ToCenteredPose(centroid, initialTx, initialTy, initialTz, initialRx, initialRy, initialRz),
                new Pose(0, 0, 0, 0, 0, 0, 0)
            };

            // Seeds from foreground centroid shift and principal axes.
            var fixedForeground = ExtractForegroundPoints(fixedCoarse, fixedSearchBox, out var fixedCenter);
            // Foreground seeds are added only when each coarse volume has more than 50 Otsu
            // foreground cells.
            var movingForeground = ExtractForegroundPoints(movingCoarse, movingSearchBox, out var movingCenter);
            if (fixedForeground.Count > 50 && movingForeground.Count > 50)
            {
                var shiftX = movingCenter.Item1 - fixedCenter.Item1;
                var shiftY = movingCenter.Item2 - fixedCenter.Item2;
                var shiftZ = movingCenter.Item3 - fixedCenter.Item3;
                candidates.Add(ToCenteredPose(centroid, shiftX, shiftY, shiftZ, 0, 0, 0));
                // Skip(1) drops the pure shift that BuildPrincipalAxisCandidates puts first, since
                // it was just added; each remaining pose is converted to centred form like the
                // others.
                foreach (var (tx, ty, tz, rx, ry, rz) in BuildPrincipalAxisCandidates(
                             fixedForeground, movingForeground, fixedCenter, movingCenter, shiftX, shiftY, shiftZ).Skip(1))
                {
                    candidates.Add(ToCenteredPose(centroid, tx, ty, tz, rx, ry, rz));
                }
            }

            // Coarse translation grid search around the initial pose; keep the three best well-separated poses.
            var sparseSamples = CollectSamples(fixedCoarse, fixedSearchBox, 8.0, 3000);
            // The grid search uses a sparser 8 mm sample set of up to 3000 points and is skipped
            // entirely when fewer than 300 samples exist.
            if (sparseSamples.Count >= 300)
            {
                var (sparseMin, sparseScale) = ComputeIntensityRange(sparseSamples.Intensities);
                var origin = candidates[0];
                var grid = new List<Pose>();
                // 13 × 13 × 13 = 2197 translations spaced 16 mm apart, spanning ±96 mm around
                // candidates[0] with its rotation unchanged.
                for (var ix = -6; ix <= 6; ++ix)
                {
                    for (var iy = -6; iy <= 6; ++iy)
                    {
                        for (var iz = -6; iz <= 6; ++iz)
                        {
                            grid.Add(origin with
                            {
                                TranslationX = origin.TranslationX + 16 * ix,
                                TranslationY = origin.TranslationY + 16 * iy,
                                TranslationZ = origin.TranslationZ + 16 * iz
                            });
                        }
                    }
                }

                var scores = new double[grid.Count];
                // Each score is written to its own array slot, so no lock is needed; gradient
                // weight 0 keeps this to mutual information only.
                Parallel.For(0, grid.Count, index =>
                {
                    var pose = grid[index];
                    scores[index] = ScorePose(sparseSamples, movingCoarse, centroid,
                        pose.TranslationX, pose.TranslationY, pose.TranslationZ,
                        pose.RotationX, pose.RotationY, pose.RotationZ,
                        sparseMin, sparseScale, movingMin, movingScale, 0.0);
                });

                var picked = new List<Pose>();
                foreach (var index in Enumerable.Range(0, grid.Count).OrderByDescending(index => scores[index]))
                {
                    var pose = grid[index];
                    // Poses are taken in descending score and kept only if their L1 translation
                    // distance to every kept pose is at least 32 mm, two grid steps, until three
                    // are kept.
                    if (picked.All(other =>
                            Math.Abs(other.TranslationX - pose.TranslationX) +
                            Math.Abs(other.TranslationY - pose.TranslationY) +
                            Math.Abs(other.TranslationZ - pose.TranslationZ) >= 32.0))
                    {
                        picked.Add(pose);
                    }
                    if (picked.Count == 3) break;
                }
                candidates.AddRange(picked);
            }

            // Coarse level: optimize every candidate.
            var coarseSteps = new[] { (8.0, 6.0), (4.0, 3.0), (2.0, 1.5) };
            // Every candidate is optimised in parallel on the 4 mm samples with three step pairs
            // in mm and degrees, from (8, 6) down to (2, 1.5), each allowing up to 12 sweeps.
            var refined = new Pose[candidates.Count];
            Parallel.For(0, candidates.Count, index =>
            {
                refined[index] = OptimizePose(fixedSamples, movingCoarse, centroid, candidates[index], coarseSteps,
                    sampleMin, sampleScale, movingMin, movingScale, 12, 0.0);
            });

            var ranked = refined.ToList();
            // Descending by score, so ranked[0] is the best coarse pose.
            ranked.Sort((first, second) => second.Score.CompareTo(first.Score));

            // Rotation restarts of ±8 degrees around the two best poses.
            var perturbed = new List<Pose>();
            // Each of the two best poses yields six restarts, ±8 degrees about each axis; ranked
            // keeps the originals, so a restart only wins if it scores higher.
            foreach (var pose in ranked.Take(2))
            {
                for (var axis = 0; axis < 3; ++axis)
                {
                    foreach (var sign in new[] { 1, -1 })
                    {
                        double delta = 8 * sign;
                        perturbed.Add(axis switch
                        {
                            0 => pose with { RotationX = pose.RotationX + delta },
                            1 => pose with { RotationY = pose.RotationY + delta },
                            _ => pose with { RotationZ = pose.RotationZ + delta },
                        });
                    }
                }
            }

            var fineSteps = new[] { (4.0, 3.0), (2.0, 1.5) };
            var syncRoot = new object();
            // Restarts run in parallel and append to ranked under the lock; the sort afterwards
            // restores descending order.
            Parallel.ForEach(perturbed, start =>
            {
                var pose = OptimizePose(fixedSamples, movingCoarse, centroid, start, fineSteps,
                    sampleMin, sampleScale, movingMin, movingScale, 12, 0.0);
                lock (syncRoot)
                {
                    ranked.Add(pose);
                }
            });
            ranked.Sort((first, second) => second.Score.CompareTo(first.Score));

            // Medium level (2 mm) with gradient alignment, from up to three distinct seeds.
            var mediumSamples = CollectSamples(fixedMedium, ExpandSearchBox(fixedVolume, fixedBox, 60.0), 2.0, 60000);
            // Medium samples come from the box widened to at least 60 mm, on a 2 mm grid, up to
            // 60000; their intensity range is computed afresh from this level's data.
            var (mediumMin, mediumScale) = ComputeIntensityRange(mediumSamples.Intensities);
            var movingMediumScale = ComputeVolumeIntensityRange(movingMedium, out var movingMediumMin);
            // Normals on the fixed samples and gradients on the moving grid must both exist before
            // the weighted OptimizePose calls, or ScorePose leaves out the gradient term.
            ComputeSampleNormals(mediumSamples, fixedMedium);
            movingMedium.ComputeGradients();
            var weight = DefaultWeight;

            var seeds = new List<Pose>();
            // Seeds are taken in score order and kept when, against every kept seed, the L1
            // translation difference or the L1 angle difference exceeds 2 (mm or degrees); at most
            // three are kept.
            foreach (var pose in ranked)
            {
                if (seeds.All(seed =>
                        Math.Abs(seed.TranslationX - pose.TranslationX) +
                        Math.Abs(seed.TranslationY - pose.TranslationY) +
                        Math.Abs(seed.TranslationZ - pose.TranslationZ) > 2.0 ||
                        Math.Abs(seed.RotationX - pose.RotationX) +
                        Math.Abs(seed.RotationY - pose.RotationY) +
                        Math.Abs(seed.RotationZ - pose.RotationZ) > 2.0))
                {
                    seeds.Add(pose);
                }
                if (seeds.Count == 3) break;
            }

            var bestPoses = new Pose[seeds.Count];
            // Each seed is refined in parallel from 2 mm and 1.5 degrees down to 0.5 mm and 0.4
            // degrees, and the highest score wins; these scores include the gradient term, so they
            // are not comparable with coarse-level scores.
            Parallel.For(0, seeds.Count, index =>
            {
                bestPoses[index] = OptimizePose(mediumSamples, movingMedium, centroid, seeds[index],
                    new[] { (2.0, 1.5), (1.0, 0.75), (0.5, 0.4) },
                    mediumMin, mediumScale, movingMediumMin, movingMediumScale, 12, weight);
            });
            var result = bestPoses.OrderByDescending(pose => pose.Score).First();

            // Fine level (1 mm).
            var fixedFine = Downsample(fixedVolume, 1.0);
            // The 1 mm level samples on a 1.5 mm grid, up to 120000 points, from the box widened
            // to at least 30 mm, and refines only the single best medium pose.
            var movingFine = Downsample(movingVolume, 1.0);
            var fineSamples = CollectSamples(fixedFine, ExpandSearchBox(fixedVolume, fixedBox, 30.0), 1.5, 120000);
            var (fineMin, fineScale) = ComputeIntensityRange(fineSamples.Intensities);
            var movingFineScale = ComputeVolumeIntensityRange(movingFine, out var movingFineMin);
            ComputeSampleNormals(fineSamples, fixedFine);
            movingFine.ComputeGradients();
            result = OptimizePose(fineSamples, movingFine, centroid, result,
                new[] { (0.5, 0.4), (0.25, 0.2), (0.1, 0.1) },
                fineMin, fineScale, movingFineMin, movingFineScale, 12, weight);

            // Limits are checked against the caller's pose in centred form; both poses share the
            // same centre, so their translation difference is the change in centred translation.
            var initial = candidates[0];
            var shift = Math.Sqrt(
                Math.Pow(result.TranslationX - initial.TranslationX, 2.0) +
                Math.Pow(result.TranslationY - initial.TranslationY, 2.0) +
                Math.Pow(result.TranslationZ - initial.TranslationZ, 2.0));
            // E.g. a result 80 mm along x and 70 mm along y from the initial pose gives a shift of
            // √(80² + 70²), about 106.3 mm, above the 100 mm limit, so it is rejected with
            // OutOfRange set and no pose returned.
            if (shift > MaxTranslationShift)
            {
                var shiftText = shift.ToString(StringTable.GetString171());
                var limitText = MaxTranslationShift.ToString(StringTable.GetString171());
                var message = StringTable.nwn() + shiftText + StringTable.nwo() + limitText + StringTable.nwp();
                var messageAlt = StringTable.nwq() + shiftText + StringTable.nwr() + limitText + StringTable.nwp();
                return new RegistrationResult(
                    false,
                    Localizer.Choose(message, messageAlt) + Localizer.Choose(StringTable.nws(), StringTable.nwt()))
                {
                    OutOfRange = true
                };
            }

            // Rotation is checked only after the translation limit has passed.
            var rotationChange = RotationDifference(initial, result);
            if (rotationChange > MaxRotationChange)
            {
                var rotationText = rotationChange.ToString(StringTable.GetString171());
                var limitText = MaxRotationChange.ToString(StringTable.GetString171());
                var message = StringTable.nwn() + rotationText + StringTable.nwu() + limitText + StringTable.nwv();
                var messageAlt = StringTable.nww() + rotationText + StringTable.nwx() + limitText + StringTable.nwv();
                return new RegistrationResult(
                    false,
                    Localizer.Choose(message, messageAlt) + Localizer.Choose(StringTable.nws(), StringTable.nwt()))
                {
                    OutOfRange = true
                };
            }

            // Converted back to an origin translation, so callers receive moving = R·fixed + t in
            // the same form as Register's result.
            var (translationX, translationY, translationZ) = ToOriginTranslation(centroid, result);
            var scoreText = result.Score.ToString(StringTable.nwz());
            return new RegistrationResult(
                true,
                Localizer.Choose(StringTable.nwy() + scoreText, StringTable.nxa() + scoreText),
                translationX, translationY, translationZ,
                result.RotationX, result.RotationY, result.RotationZ,
                fineSamples.Count, 0L, result.Score);
        }

        // Range centred on [first, second], widened to at least minExtentMm, clamped to [0, size - 1].
        internal static (double, double) ComputeHistogramRange(double first, double second, double spacing, double minExtentMm, int size)
        {
            // Works in voxel index units, with minExtentMm divided by the spacing. E.g. bounds 100
            // and 120, spacing 0.5 mm and minExtentMm 100 give halfWidth max(10, 100) = 100 voxels
            // around centre 110, so (10, 210) before clamping to [0, size - 1].
            var low = Math.Min(first, second);
            var high = Math.Max(first, second);
            var halfWidth = Math.Max((high - low) / 2.0, minExtentMm / 2.0 / Math.Max(1e-6, spacing));
            var center = (low + high) / 2.0;
            return (Math.Max(0.0, center - halfWidth), Math.Min(size - 1, center + halfWidth));
        }

        // Hash grid over world points for nearest-neighbour lookups within a small radius.
        private sealed class PointGrid
        {
            /// <summary>
            /// Holds the list passed in by reference, and the cells store indices into it, so that
            /// list must not change while the grid is in use.
            /// </summary>
            private readonly List<(float, float, float)> trimmedPoints;
            private readonly double cellMm;
            /// <summary>
            /// Maps a packed cell key to the indices of the points lying in that cell.
            /// </summary>
            private readonly Dictionary<long, List<int>> cells = new();

            public PointGrid(List<(float, float, float)> points, double mm)
            {
                trimmedPoints = points;
                cellMm = mm;

                for (var i = 0; i < points.Count; ++i)
                {
                    var key = CellKey(points[i].Item1, points[i].Item2, points[i].Item3);
                    if (!cells.TryGetValue(key, out var list))
                    {
                        list = new List<int>();
                        cells[key] = list;
                    }
                    list.Add(i);
                }
            }

            /// <summary>
            /// Packs the three floored cell indices, each biased by 2²⁰, into 21-bit fields at bit
            /// offsets 42, 21 and 0; keys stay distinct while every index lies in [-2²⁰, 2²⁰),
            /// about ±2 km with 2 mm cells.
            /// </summary>
            private long CellKey(double x, double y, double z)
            {
                var ix = (int)Math.Floor(x / cellMm);
                var iy = (int)Math.Floor(y / cellMm);
                var iz = (int)Math.Floor(z / cellMm);

                const int biased = 1 << 20;
                var ux = (ulong)(uint)(ix + biased);
                var uy = (ulong)(uint)(iy + biased);
                var uz = (ulong)(uint)(iz + biased);

                return (long)((ux << 42) | (uy << 21) | uz);
            }

            public double NearestDistance(double x, double y, double z, double maxDistMm)
            {
                var cx = (int)Math.Floor(x / cellMm);
                var cy = (int)Math.Floor(y / cellMm);
                var cz = (int)Math.Floor(z / cellMm);
                // The scan radius in cells is between 1 and 2; with 2 mm cells and a 30 mm limit
                // it is 2, so only the 5×5×5 block of cells around the query cell is scanned, and
                // points beyond it are not seen whatever maxDistMm says.
                var radius = Math.Max(1, (int)Math.Ceiling(maxDistMm / Math.Max(1e-6, cellMm)));
                radius = Math.Min(radius, 2);

                // Starting at maxDistMm means the result is never above it and equals it when no
                // scanned point is closer.
                var best = maxDistMm;
                for (var dz = -radius; dz <= radius; ++dz)
                {
                    for (var dy = -radius; dy <= radius; ++dy)
                    {
                        for (var dx = -radius; dx <= radius; ++dx)
                        {
                            // Rebuilds the key from the neighbour cell's corner coordinate; with 2
                            // mm cells this floors back exactly to that cell's index.
                            var key = CellKey((cx + dx) * cellMm, (cy + dy) * cellMm, (cz + dz) * cellMm);
                            if (!cells.TryGetValue(key, out var list)) continue;
                            foreach (var idx in list)
                            {
                                (float px, float py, float pz) = trimmedPoints[idx];
                                var ddx = px - x;
                                var ddy = py - y;
                                var ddz = pz - z;
                                var dist = Math.Sqrt(ddx * ddx + ddy * ddy + ddz * ddz);
                                if (dist < best) best = dist;
                            }
                        }
                    }
                }

                return best;
            }

            /// <summary>
            /// Same scan as NearestDistance, also returning the point index; returns false when no
            /// scanned point is strictly closer than maxDistMm.
            /// </summary>
            public bool TryFindNearest(double x, double y, double z, double maxDistMm, out int nearestIdx, out double nearestDist)
            {
                var cx = (int)Math.Floor(x / cellMm);
                var cy = (int)Math.Floor(y / cellMm);
                var cz = (int)Math.Floor(z / cellMm);
                var radius = Math.Max(1, (int)Math.Ceiling(maxDistMm / Math.Max(1e-6, cellMm)));
                radius = Math.Min(radius, 2);

                nearestDist = maxDistMm;
                nearestIdx = -1;
                for (var dz = -radius; dz <= radius; ++dz)
                {
                    for (var dy = -radius; dy <= radius; ++dy)
                    {
                        for (var dx = -radius; dx <= radius; ++dx)
                        {
                            var key = CellKey((cx + dx) * cellMm, (cy + dy) * cellMm, (cz + dz) * cellMm);
                            if (!cells.TryGetValue(key, out var list)) continue;
                            foreach (var idx in list)
                            {
                                (float px, float py, float pz) = trimmedPoints[idx];
                                var ddx = px - x;
                                var ddy = py - y;
                                var ddz = pz - z;
                                var dist = Math.Sqrt(ddx * ddx + ddy * ddy + ddz * ddz);
                                if (dist < nearestDist)
                                {
                                    nearestDist = dist;
                                    nearestIdx = idx;
                                }
                            }
                        }
                    }
                }

                return nearestIdx >= 0;
            }

            /// <summary>
            /// Indices from TryFindNearest refer to the list passed to the constructor.
            /// </summary>
            public (float X, float Y, float Z) GetPoint(int index)
            {
                return trimmedPoints[index];
            }
        }

        // Block-averaged copy of a volume with lazily computed world-space intensity gradients.
        private sealed class GradientVolume
        {
            /// <summary>
            /// Cells are stored x-fastest at index (z·SizeY + y)·SizeX + x; the Step fields are
            /// block sizes in source voxels, and a cell's centre lies at source index cell·Step +
            /// (Step - 1)/2.
            /// </summary>
            public float[] Intensities = Array.Empty<float>();
            public int SizeX;
            public int SizeY;
            public int SizeZ;
            public int StepX;
            public int StepY;
            public int StepZ;
            public Volume Source;
            /// <summary>
            /// The gradient arrays stay null until ComputeGradients runs and then hold world-axis
            /// gradients per mm; callers test for null to tell whether gradients exist.
            /// </summary>
            public float[] GradientX;
            public float[] GradientY;
            public float[] GradientZ;
            /// <summary>
            /// Mean magnitude of the non-zero gradients, or 1 if there are none, used as the
            /// softening term when normalising gradients; it is 0 before ComputeGradients runs.
            /// </summary>
            public double MeanGradientScale;

            public void ComputeGradients()
            {
                // Computed at most once per instance; later calls return at once and reuse the
                // arrays.
                if (GradientX != null) return;

                var length = (long)SizeX * SizeY * SizeZ;
                var gradientXs = new float[length];
                var gradientYs = new float[length];
                var gradientZs = new float[length];
                var spacingX = Source.SpacingX * StepX;
                var spacingY = Source.SpacingY * StepY;
                var spacingZ = Source.SpacingZ * StepZ;
                var gradientSum = 0.0;
                var gradientCount = 0L;
                var syncRoot = new object();

                Parallel.For<(double Sum, long Count)>(
                    0,
                    SizeZ,
                    () => (0.0, 0L),
                    (z, _, local) =>
                    {
                        // Central differences inside and one-sided at the edges: the divisor is
                        // the index distance, 2 inside and 1 at a border, at least 1 so a
                        // single-cell axis yields 0, times the cell spacing in mm, which is source
                        // spacing × step.
                        var prevZ = Math.Max(0, z - 1);
                        var nextZ = Math.Min(SizeZ - 1, z + 1);
                        for (var y = 0; y < SizeY; ++y)
                        {
                            var prevY = Math.Max(0, y - 1);
                            var nextY = Math.Min(SizeY - 1, y + 1);
                            for (var x = 0; x < SizeX; ++x)
                            {
                                var prevX = Math.Max(0, x - 1);
                                var nextX = Math.Min(SizeX - 1, x + 1);
                                var gx = (Intensities[((long)z * SizeY + y) * SizeX + nextX] - Intensities[((long)z * SizeY + y) * SizeX + prevX])
                                         / (Math.Max(1, nextX - prevX) * spacingX);
                                var gy = (Intensities[((long)z * SizeY + nextY) * SizeX + x] - Intensities[((long)z * SizeY + prevY) * SizeX + x])
                                         / (Math.Max(1, nextY - prevY) * spacingY);
                                var gz = (Intensities[((long)nextZ * SizeY + y) * SizeX + x] - Intensities[((long)prevZ * SizeY + y) * SizeX + x])
                                         / (Math.Max(1, nextZ - prevZ) * spacingZ);

                                // Converts the per-axis gradient into world axes with the source
                                // volume's axis directions, so gradients of volumes with different
                                // orientations can be compared.
                                var worldX = Source.XDirX * gx + Source.YDirX * gy + Source.ZDirX * gz;
                                var worldY = Source.XDirY * gx + Source.YDirY * gy + Source.ZDirY * gz;
                                var worldZ = Source.XDirZ * gx + Source.YDirZ * gy + Source.ZDirZ * gz;

                                var index = ((long)z * SizeY + y) * SizeX + x;
                                gradientXs[index] = (float)worldX;
                                gradientYs[index] = (float)worldY;
                                gradientZs[index] = (float)worldZ;

                                var magnitude = Math.Sqrt(worldX * worldX + worldY * worldY + worldZ * worldZ);
                                if (magnitude > 0)
                                {
                                    local.Sum += magnitude;
                                    local.Count++;
                                }
                            }
                        }
                        return local;
                    },
                    local =>
                    {
                        lock (syncRoot)
                        {
                            gradientSum += local.Sum;
                            gradientCount += local.Count;
                        }
                    });

                GradientX = gradientXs;
                GradientY = gradientYs;
                GradientZ = gradientZs;
                MeanGradientScale = gradientCount > 0L ? gradientSum / gradientCount : 1.0;
            }

            /// <summary>
            /// Nearest-cell lookup by rounding, without interpolation; a position outside [0, Size
            /// - 1] on any axis, or missing gradients, returns false with zeros.
            /// </summary>
            public bool TrySampleGradient(double x, double y, double z, out double gx, out double gy, out double gz)
            {
                gx = gy = gz = 0.0;
                if (GradientX == null || x < 0 || y < 0 || z < 0 || x > SizeX - 1 || y > SizeY - 1 || z > SizeZ - 1)
                {
                    return false;
                }

                var index = ((long)(int)Math.Round(z) * SizeY + (int)Math.Round(y)) * SizeX + (int)Math.Round(x);
                gx = GradientX[index];
                gy = GradientY[index];
                gz = GradientZ[index];
                return true;
            }

            /// <summary>
            /// Inverse of VoxelToWorld: a source index v maps to cell (v - (Step - 1)/2) / Step, so
            /// with Step 3 source voxel 1 is cell 0 and source voxel 4 is cell 1.
            /// </summary>
            public void WorldToVoxel(double wx, double wy, double wz, out double x, out double y, out double z)
            {
                Source.WorldToVoxel(wx, wy, wz, out var vx, out var vy, out var vz);
                x = (vx - (StepX - 1) / 2.0) / StepX;
                y = (vy - (StepY - 1) / 2.0) / StepY;
                z = (vz - (StepZ - 1) / 2.0) / StepZ;
            }

            /// <summary>
            /// A cell's centre sits in the middle of its block: cell 2 with Step 3 is source index
            /// 2·3 + 1 = 7, the middle of voxels 6 to 8.
            /// </summary>
            public void VoxelToWorld(double x, double y, double z, out double wx, out double wy, out double wz)
            {
                Source.VoxelToWorld(
                    x * StepX + (StepX - 1) / 2.0,
                    y * StepY + (StepY - 1) / 2.0,
                    z * StepZ + (StepZ - 1) / 2.0,
                    out wx, out wy, out wz);
            }

            // Trilinear interpolation in voxel coordinates of this grid.
            public bool TrySampleIntensity(double x, double y, double z, out double value)
            {
                value = 0.0;
                if (x < 0 || y < 0 || z < 0 || x > SizeX - 1 || y > SizeY - 1 || z > SizeZ - 1)
                {
                    return false;
                }

                // The lower corner is clamped to Size - 2, so a position of exactly Size - 1 still
                // has an upper neighbour and uses a fraction of 1; on a one-cell axis both corners
                // are 0.
                var x0 = Math.Min((int)x, Math.Max(0, SizeX - 2));
                var y0 = Math.Min((int)y, Math.Max(0, SizeY - 2));
                var z0 = Math.Min((int)z, Math.Max(0, SizeZ - 2));
                var x1 = Math.Min(x0 + 1, SizeX - 1);
                var y1 = Math.Min(y0 + 1, SizeY - 1);
                var z1 = Math.Min(z0 + 1, SizeZ - 1);
                var fx = x - x0;
                var fy = y - y0;
                var fz = z - z0;
                var slice = SizeX * SizeY;

                var c000 = Intensities[z0 * slice + y0 * SizeX + x0];
                var c100 = Intensities[z0 * slice + y0 * SizeX + x1];
                var c010 = Intensities[z0 * slice + y1 * SizeX + x0];
                var c110 = Intensities[z0 * slice + y1 * SizeX + x1];
                var c001 = Intensities[z1 * slice + y0 * SizeX + x0];
                var c101 = Intensities[z1 * slice + y0 * SizeX + x1];
                var c011 = Intensities[z1 * slice + y1 * SizeX + x0];
                var c111 = Intensities[z1 * slice + y1 * SizeX + x1];

                // Interpolates along x, then y, then z; e.g. at fx = 0.25 between 100 and 200 the
                // x step gives 125.
                var c00 = c000 + (c100 - c000) * fx;
                var c10 = c010 + (c110 - c010) * fx;
                var c01 = c001 + (c101 - c001) * fx;
                var c11 = c011 + (c111 - c011) * fx;
                var c0 = c00 + (c10 - c00) * fy;
                var c1 = c01 + (c11 - c01) * fy;
                value = c0 + (c1 - c0) * fz;
                return true;
            }
        }

        /// <summary>
        /// Parallel arrays of fixed sample positions in world mm and their downsampled intensities;
        /// only the first Count entries are used, and the normal arrays stay null until
        /// ComputeSampleNormals fills them.
        /// </summary>
        private sealed class SamplePoints
        {
            public int Count;
            public float[] NormalX;
            public float[] NormalY;
            public float[] NormalZ;
            public double[] PositionX = Array.Empty<double>();
            public double[] PositionY = Array.Empty<double>();
            public double[] PositionZ = Array.Empty<double>();
            public float[] Intensities = Array.Empty<float>();
        }

        /// <summary>
        /// Six pose parameters plus the score ScorePose gave them; in RegisterVolumes the
        /// translation is centred on the fixed box centre. A with-expression copies a pose,
        /// including its old score, until the score is reassigned.
        /// </summary>
        private readonly record struct Pose(
            double TranslationX,
            double TranslationY,
            double TranslationZ,
            double RotationX,
            double RotationY,
            double RotationZ,
            double Score);
    }
}
