/*
 * Holds a 3D grid of 16-bit voxel values and the geometry that places it in world space. LoadAsync
 * builds a volume from a DICOM series: it reads each file's position in parallel, sorts the slices
 * along the slice normal, may shrink the in-plane size to fit a voxel budget, reorders and flips
 * axes to line up with world axes, and fills Data with rescaled pixels from ReadSlicePixels.
 * VoxelToWorld and WorldToVoxel convert through the origin, spacing and direction vectors. A crop
 * box in voxel-index units limits rendering, and CreateCropped copies it out. ToIsotropic returns
 * a view that shares the source's data and forwards reads through per-axis scale factors, and
 * WithSourceCrop runs view operations against the source. RenderSliceCore samples an arbitrary
 * plane trilinearly, row by row in parallel, into a windowed Gray8 bitmap whose pixel step
 * ComputeSliceSpacingCore chooses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.Imaging.Codec;
using Imaging;
using Resources;

namespace Dialogs
{
    /// <summary>
    /// Each instance is either a base volume that owns Data or, when sourceVolume is set, a
    /// resampled view that reads through that source. Most members branch on which of the two this
    /// instance is.
    /// </summary>
    internal sealed class Volume
    {
        /// <summary>
        /// Number of samples along volume X, the fastest-varying index in Data. Together with
        /// VoxelCountY and VoxelCountZ it fixes the flat index z*(X*Y)+y*X+x used by GetVoxel.
        /// </summary>
        public int VoxelCountX
        {
            get;
            private set;
        }

        public int VoxelCountY
        {
            get;
            private set;
        }

        public int VoxelCountZ
        {
            get;
            private set;
        }

        /// <summary>
        /// World distance between neighbouring sample centres along volume X. VoxelToWorld uses it
        /// directly, so its unit is the unit of the origin. Several methods replace values of 1e-9
        /// or below with 1.
        /// </summary>
        public double SpacingX
        {
            get;
            private set;
        } = 1.0;

        public double SpacingY
        {
            get;
            private set;
        } = 1.0;

        public double SpacingZ
        {
            get;
            private set;
        } = 1.0;

        /// <summary>
        /// Flat voxel array in x-fastest order. On a resampled view this is the source's array,
        /// laid out by the source's counts and not by this view's counts, which is why GetVoxel and
        /// SampleTrilinear forward to the source instead of indexing it.
        /// </summary>
        public short[] Data
        {
            get;
            private set;
        } = System.Array.Empty<short>();

        /// <summary>
        /// Window width used when no other width is given. LoadAsync replaces it with the first
        /// slice's WindowWidth tag when that tag can be read. DefaultWl is the matching window
        /// centre.
        /// </summary>
        public double DefaultWw
        {
            get;
            private set;
        } = 400.0;

        public double DefaultWl
        {
            get;
            private set;
        } = 40.0;

        public string Label
        {
            get;
            private set;
        } = StringTable.GetString15();

        public string Modality
        {
            get;
            private set;
        } = StringTable.GetString15();

        public bool IsSubtraction
        {
            get;
            private set;
        }

        /// <summary>
        /// World position of voxel (0,0,0). When LoadAsync flips an axis, this is moved to the far
        /// end of the source data along that axis.
        /// </summary>
        public double OriginX
        {
            get;
            private set;
        }

        public double OriginY
        {
            get;
            private set;
        }

        public double OriginZ
        {
            get;
            private set;
        }

        /// <summary>
        /// XDir, YDir and ZDir are the world directions of the volume's X, Y and Z index axes. They
        /// default to the identity, and LoadAsync sets them to unit vectors from the slice
        /// orientation.
        /// </summary>
        public double XDirX
        {
            get;
            private set;
        } = 1.0;

        public double XDirY
        {
            get;
            private set;
        }

        public double XDirZ
        {
            get;
            private set;
        }

        public double YDirX
        {
            get;
            private set;
        }

        public double YDirY
        {
            get;
            private set;
        } = 1.0;

        public double YDirZ
        {
            get;
            private set;
        }

        public double ZDirX
        {
            get;
            private set;
        }

        public double ZDirY
        {
            get;
            private set;
        }

        public double ZDirZ
        {
            get;
            private set;
        } = 1.0;

        /// <summary>
        /// LoadAsync sets this only when the first slice has a usable orientation. The derived
        /// volumes copy it.
        /// </summary>
        public bool HasWorldGeometry
        {
            get;
            private set;
        }

        /// <summary>
        /// Maps a fractional voxel index to world space as origin + x*SpacingX*XDir +
        /// y*SpacingY*YDir + z*SpacingZ*ZDir. For example, with origin (100,0,0), SpacingX 0.5 and
        /// XDir (1,0,0), voxel x=10 maps to world x=105.
        /// </summary>
        public void VoxelToWorld(double x, double y, double z, out double worldX, out double worldY, out double worldZ)
        {
            worldX = this.OriginX + x * this.SpacingX * this.XDirX + y * this.SpacingY * this.YDirX + z * this.SpacingZ * this.ZDirX;
            worldY = this.OriginY + x * this.SpacingX * this.XDirY + y * this.SpacingY * this.YDirY + z * this.SpacingZ * this.ZDirY;
            worldZ = this.OriginZ + x * this.SpacingX * this.XDirZ + y * this.SpacingY * this.YDirZ + z * this.SpacingZ * this.ZDirZ;
        }

        /// <summary>
        /// Projects the offset from the origin onto each direction vector and divides by that
        /// axis's spacing. This inverts VoxelToWorld when the three directions are mutually
        /// orthogonal unit vectors. Continuing the example, world x=105 gives (105-100)*1/0.5 = 10.
        /// </summary>
        public void WorldToVoxel(double worldX, double worldY, double worldZ, out double x, out double y, out double z)
        {
            double dx = worldX - this.OriginX;
            double dy = worldY - this.OriginY;
            double dz = worldZ - this.OriginZ;
            // The 1e-9 floor keeps a zero spacing from producing a division by zero.
            x = (dx * this.XDirX + dy * this.XDirY + dz * this.XDirZ) / Math.Max(1E-09, this.SpacingX);
            y = (dx * this.YDirX + dy * this.YDirY + dz * this.YDirZ) / Math.Max(1E-09, this.SpacingY);
            z = (dx * this.ZDirX + dy * this.ZDirY + dz * this.ZDirZ) / Math.Max(1E-09, this.SpacingZ);
        }

        /// <summary>
        /// When true, RenderSliceCore paints samples outside the crop box black,
        /// ComputeSliceSpacingCore fits the view to the box instead of the whole volume, and
        /// CreateCropped copies the box out.
        /// </summary>
        public bool CropEnabled
        {
            get;
            private set;
        }

        /// <summary>
        /// Crop bounds are fractional voxel indices and include both ends. After SetCrop each
        /// minimum is at most its maximum, and after ResetCrop they span 0 to count-1.
        /// </summary>
        public double CropMinX
        {
            get;
            private set;
        }

        public double CropMaxX
        {
            get;
            private set;
        }

        public double CropMinY
        {
            get;
            private set;
        }

        public double CropMaxY
        {
            get;
            private set;
        }

        public double CropMinZ
        {
            get;
            private set;
        }

        public double CropMaxZ
        {
            get;
            private set;
        }

        /// <summary>
        /// Orders each pair so that callers may pass the corners in either order. Values are not
        /// clamped here; CreateCropped clamps them to the grid when it copies.
        /// </summary>
        public void SetCrop(double x0, double x1, double y0, double y1, double z0, double z1)
        {
            this.CropEnabled = true;
            this.CropMinX = Math.Min(x0, x1);
            this.CropMaxX = Math.Max(x0, x1);
            this.CropMinY = Math.Min(y0, y1);
            this.CropMaxY = Math.Max(y0, y1);
            this.CropMinZ = Math.Min(z0, z1);
            this.CropMaxZ = Math.Max(z0, z1);
        }

        /// <summary>
        /// Disables cropping and sets the box to the full index range. On an empty axis, Math.Max
        /// keeps the maximum at 0 instead of -1.
        /// </summary>
        public void ResetCrop()
        {
            this.CropEnabled = false;
            this.CropMinX = 0.0;
            this.CropMaxX = Math.Max(0, this.VoxelCountX - 1);
            this.CropMinY = 0.0;
            this.CropMaxY = Math.Max(0, this.VoxelCountY - 1);
            this.CropMinZ = 0.0;
            this.CropMaxZ = Math.Max(0, this.VoxelCountZ - 1);
        }

        /// <summary>
        /// Copies the voxels inside the crop box into a new volume whose origin is the world
        /// position of the box's first corner. It returns this instance unchanged when there is
        /// nothing to cut.
        /// </summary>
        public Volume CreateCropped()
        {
            // A view has no data of its own. The crop is applied to the source and the source is
            // cropped, so the result has source resolution. If the view has no crop, the source's
            // crop is reset and the source instance itself comes back.
            if (this.sourceVolume != null)
            {
                return this.WithSourceCrop((Volume volume) => volume.CreateCropped());
            }

            // Nothing to cut: cropping is off or the grid holds no voxels.
            if (!this.CropEnabled || this.Data == null || this.Data.Length == 0)
            {
                return this;
            }

            // Floor of the minimum and ceiling of the maximum widen a fractional box outward to
            // whole voxels. For example, 10.4 to 20.6 becomes 10 to 21, which is 12 voxels.
            int minX = (int)Math.Floor(this.CropMinX);
            int minY = (int)Math.Floor(this.CropMinY);
            int minZ = (int)Math.Floor(this.CropMinZ);
            int maxX = (int)Math.Ceiling(this.CropMaxX);
            int maxY = (int)Math.Ceiling(this.CropMaxY);
            int maxZ = (int)Math.Ceiling(this.CropMaxZ);
            minX = Math.Clamp(minX, 0, this.VoxelCountX - 1);
            minY = Math.Clamp(minY, 0, this.VoxelCountY - 1);
            minZ = Math.Clamp(minZ, 0, this.VoxelCountZ - 1);
            // Each maximum is clamped up to its minimum, so the size on every axis is at least 1
            // even if the box lies outside the grid.
            maxX = Math.Clamp(maxX, minX, this.VoxelCountX - 1);
            maxY = Math.Clamp(maxY, minY, this.VoxelCountY - 1);
            maxZ = Math.Clamp(maxZ, minZ, this.VoxelCountZ - 1);
            int sizeX = maxX - minX + 1;
            int sizeY = maxY - minY + 1;
            int sizeZ = maxZ - minZ + 1;
            // A box thinner than two voxels on any axis leaves the volume as it is instead of
            // producing a degenerate slab.
            if (sizeX < 2 || sizeY < 2 || sizeZ < 2)
            {
                return this;
            }

            // The box covers the whole grid, so a copy would equal the source.
            if (sizeX >= this.VoxelCountX && sizeY >= this.VoxelCountY && sizeZ >= this.VoxelCountZ)
            {
                return this;
            }

            // The long multiplication keeps the element count from overflowing int before the
            // array is allocated.
            short[] cropped = new short[(long)sizeX * (long)sizeY * sizeZ];
            int sliceSize = this.VoxelCountX * this.VoxelCountY;
            int croppedSliceSize = sizeX * sizeY;
            for (int z = 0; z < sizeZ; z++)
            {
                int sourceSlice = (minZ + z) * sliceSize;
                int targetSlice = z * croppedSliceSize;
                for (int y = 0; y < sizeY; y++)
                {
                    // Each source row is contiguous in x, so a single Array.Copy of sizeX values
                    // moves one cropped row.
                    int sourceIndex = sourceSlice + (minY + y) * this.VoxelCountX + minX;
                    int destinationIndex = targetSlice + y * sizeX;
                    Array.Copy(this.Data, sourceIndex, cropped, destinationIndex, sizeX);
                }
            }

            // The directions and spacing are unchanged, so moving the origin to the world position
            // of (minX, minY, minZ) keeps every kept voxel at the same world point.
            this.VoxelToWorld(minX, minY, minZ, out var originX, out var originY, out var originZ);
            return new Volume
            {
                VoxelCountX = sizeX,
                VoxelCountY = sizeY,
                VoxelCountZ = sizeZ,
                SpacingX = this.SpacingX,
                SpacingY = this.SpacingY,
                SpacingZ = this.SpacingZ,
                Data = cropped,
                DefaultWw = this.DefaultWw,
                DefaultWl = this.DefaultWl,
                Label = this.Label,
                Modality = this.Modality,
                IsSubtraction = this.IsSubtraction,
                OriginX = originX,
                OriginY = originY,
                OriginZ = originZ,
                XDirX = this.XDirX,
                XDirY = this.XDirY,
                XDirZ = this.XDirZ,
                YDirX = this.YDirX,
                YDirY = this.YDirY,
                YDirZ = this.YDirZ,
                ZDirX = this.ZDirX,
                ZDirY = this.ZDirY,
                ZDirZ = this.ZDirZ,
                HasWorldGeometry = this.HasWorldGeometry,
                CropOffsetX = minX,
                CropOffsetY = minY,
                CropOffsetZ = minZ
            };
        }

        /// <summary>
        /// Returns the cropped copy when a crop applies. Otherwise it returns a new volume with the
        /// same geometry and the same Data array reference, so writes to one volume's array show in
        /// the other.
        /// </summary>
        public Volume Clone()
        {
            // Cloning a resampled view yields a source-resolution volume, not another view.
            if (this.sourceVolume != null)
            {
                return this.WithSourceCrop((Volume volume) => volume.Clone());
            }

            // CreateCropped returns this instance when no crop applies. A different instance
            // already is a fresh volume.
            Volume cropped = this.CreateCropped();
            if (cropped != this)
            {
                return cropped;
            }

            return new Volume
            {
                VoxelCountX = this.VoxelCountX,
                VoxelCountY = this.VoxelCountY,
                VoxelCountZ = this.VoxelCountZ,
                SpacingX = this.SpacingX,
                SpacingY = this.SpacingY,
                SpacingZ = this.SpacingZ,
                Data = this.Data,
                DefaultWw = this.DefaultWw,
                DefaultWl = this.DefaultWl,
                Label = this.Label,
                Modality = this.Modality,
                IsSubtraction = this.IsSubtraction,
                OriginX = this.OriginX,
                OriginY = this.OriginY,
                OriginZ = this.OriginZ,
                XDirX = this.XDirX,
                XDirY = this.XDirY,
                XDirZ = this.XDirZ,
                YDirX = this.YDirX,
                YDirY = this.YDirY,
                YDirZ = this.YDirZ,
                ZDirX = this.ZDirX,
                ZDirY = this.ZDirY,
                ZDirZ = this.ZDirZ,
                HasWorldGeometry = this.HasWorldGeometry,
                CropOffsetX = this.CropOffsetX,
                CropOffsetY = this.CropOffsetY,
                CropOffsetZ = this.CropOffsetZ
            };
        }

        /// <summary>
        /// Runs an operation on the source volume with this view's crop box converted to source
        /// indices, then restores the source's own crop in finally, even if the operation throws.
        /// The source's crop properties hold the view's box only while the operation runs.
        /// </summary>
        private Volume WithSourceCrop(Func<Volume, Volume> operation)
        {
            Volume baseVolume = this.sourceVolume!;
            bool cropEnabled = baseVolume.CropEnabled;
            // Snapshot of the source's crop, so that the finally block can restore it exactly.
            var (cropMinX, cropMaxX, cropMinY, cropMaxY, cropMinZ, cropMaxZ) = (baseVolume.CropMinX, baseVolume.CropMaxX, baseVolume.CropMinY, baseVolume.CropMaxY, baseVolume.CropMinZ, baseVolume.CropMaxZ);
            try
            {
                if (this.CropEnabled)
                {
                    // Multiplying by the scale converts view indices to source indices. For
                    // example, a view crop of z 0..396 with scaleZ 0.25 becomes source z 0..99.
                    baseVolume.SetCrop(this.CropMinX * this.scaleX, this.CropMaxX * this.scaleX, this.CropMinY * this.scaleY, this.CropMaxY * this.scaleY, this.CropMinZ * this.scaleZ, this.CropMaxZ * this.scaleZ);
                }
                else
                {
                    baseVolume.ResetCrop();
                }

                // The operation sees the source with the view's crop in place, for example
                // CreateCropped or Clone.
                return operation(baseVolume);
            }
            finally
            {
                if (cropEnabled)
                {
                    baseVolume.SetCrop(cropMinX, cropMaxX, cropMinY, cropMaxY, cropMinZ, cropMaxZ);
                }
                else
                {
                    baseVolume.ResetCrop();
                }
            }
        }

        /// <summary>
        /// Integer corner of a cropped volume within the grid it was cut from, set by
        /// CreateCropped. Clone and ToIsotropic carry it over. CreateFromData leaves it at zero.
        /// </summary>
        public int CropOffsetX
        {
            get;
            init;
        }

        public int CropOffsetY
        {
            get;
            init;
        }

        public int CropOffsetZ
        {
            get;
            init;
        }

        /// <summary>
        /// Wraps caller-supplied voxels as a new volume that has this volume's spacing, directions
        /// and modality, with its origin at the world point of (offsetX, offsetY, offsetZ).
        /// GetVoxel will index data as sizeX*sizeY*sizeZ values in x-fastest order.
        /// </summary>
        public Volume CreateFromData(int offsetX, int offsetY, int offsetZ, int sizeX, int sizeY, int sizeZ, short[] data, string label, double windowWidth, double windowLevel, bool isSubtraction)
        {
            // Views are refused because their spacing and voxel-to-world mapping describe the
            // resampled grid.
            if (this.sourceVolume != null)
            {
                throw new InvalidOperationException(StringTable.ovm());
            }

            this.VoxelToWorld(offsetX, offsetY, offsetZ, out var originX, out var originY, out var originZ);
            return new Volume
            {
                VoxelCountX = sizeX,
                VoxelCountY = sizeY,
                VoxelCountZ = sizeZ,
                SpacingX = this.SpacingX,
                SpacingY = this.SpacingY,
                SpacingZ = this.SpacingZ,
                Data = data,
                DefaultWw = windowWidth,
                DefaultWl = windowLevel,
                Label = label,
                Modality = this.Modality,
                IsSubtraction = isSubtraction,
                OriginX = originX,
                OriginY = originY,
                OriginZ = originZ,
                XDirX = this.XDirX,
                XDirY = this.XDirY,
                XDirZ = this.XDirZ,
                YDirX = this.YDirX,
                YDirY = this.YDirY,
                YDirZ = this.YDirZ,
                ZDirX = this.ZDirX,
                ZDirY = this.ZDirY,
                ZDirZ = this.ZDirZ,
                HasWorldGeometry = this.HasWorldGeometry
            };
        }

        /// <summary>
        /// Returns a view with equal spacing on all axes, set to the finest input spacing. The view
        /// shares the source's data and resamples it lazily on each read.
        /// </summary>
        public Volume ToIsotropic()
        {
            // A view is not resampled again.
            if (this.sourceVolume != null)
            {
                return this;
            }

            double minSpacing = Math.Min(this.SpacingX, Math.Min(this.SpacingY, this.SpacingZ));
            // A zero or near-zero spacing would make the scale factors meaningless, so the volume
            // is returned as it is.
            if (minSpacing <= 1E-09)
            {
                return this;
            }

            // Spacings within 1% of each other count as already isotropic.
            if (Math.Max(this.SpacingX, Math.Max(this.SpacingY, this.SpacingZ)) / minSpacing < 1.01)
            {
                return this;
            }

            // For example, spacing (0.5, 0.5, 2.0) with counts (512, 512, 100) gives a minimum
            // spacing of 0.5, so X and Y keep 512 samples and Z gets floor(99*2/0.5)+1 = 397.
            int countX = ResampledCount(this.VoxelCountX, this.SpacingX);
            int countY = ResampledCount(this.VoxelCountY, this.SpacingY);
            int countZ = ResampledCount(this.VoxelCountZ, this.SpacingZ);
            // The view keeps the origin and directions, while scaleX..scaleZ map view indices back
            // to source indices. In the example, scaleZ = 0.5/2.0 = 0.25, so view z 396 reads
            // source z 99.
            Volume result = new Volume
            {
                VoxelCountX = countX,
                VoxelCountY = countY,
                VoxelCountZ = countZ,
                SpacingX = minSpacing,
                SpacingY = minSpacing,
                SpacingZ = minSpacing,
                Data = this.Data,
                DefaultWw = this.DefaultWw,
                DefaultWl = this.DefaultWl,
                Label = this.Label,
                Modality = this.Modality,
                IsSubtraction = this.IsSubtraction,
                OriginX = this.OriginX,
                OriginY = this.OriginY,
                OriginZ = this.OriginZ,
                XDirX = this.XDirX,
                XDirY = this.XDirY,
                XDirZ = this.XDirZ,
                YDirX = this.YDirX,
                YDirY = this.YDirY,
                YDirZ = this.YDirZ,
                ZDirX = this.ZDirX,
                ZDirY = this.ZDirY,
                ZDirZ = this.ZDirZ,
                HasWorldGeometry = this.HasWorldGeometry,
                CropOffsetX = this.CropOffsetX,
                CropOffsetY = this.CropOffsetY,
                CropOffsetZ = this.CropOffsetZ,
                sourceVolume = this,
                scaleX = minSpacing / this.SpacingX,
                scaleY = minSpacing / this.SpacingY,
                scaleZ = minSpacing / this.SpacingZ
            };
            // A new view has no crop active and a crop box that spans its own resampled counts.
            result.ResetCrop();
            return result;

            // Keeps the physical span (count-1)*spacing and divides it by the new spacing. The
            // 1e-6 term stops floating error such as 395.9999 from losing a sample to Math.Floor,
            // and the result is never below 1.
            int ResampledCount(int count, double spacing)
            {
                return Math.Max(1, (int)Math.Floor((double)(count - 1) * spacing / minSpacing + 1E-06) + 1);
            }
        }

        /// <summary>
        /// The source of a view, or the instance itself for a base volume.
        /// </summary>
        public Volume BaseVolume => this.sourceVolume ?? this;

        /// <summary>
        /// Converts view indices to source indices. On a base volume the scales are 1.0 and the
        /// values pass through unchanged.
        /// </summary>
        public void ToResampledCoordinates(double x, double y, double z, out double resampledX, out double resampledY, out double resampledZ)
        {
            resampledX = x * this.scaleX;
            resampledY = y * this.scaleY;
            resampledZ = z * this.scaleZ;
        }

        /// <summary>
        /// Divides by scaleZ, which is the reverse of the mapping in ToResampledCoordinates. For
        /// example, 99 with scaleZ 0.25 gives 396. A scale of 1e-12 or below leaves z unchanged.
        /// </summary>
        public double ScaleToSourceZ(double z)
        {
            return (!(this.scaleZ > 1E-12)) ? z : (z / this.scaleZ);
        }

        /// <summary>
        /// Returns 1/scale for axis 0 (X) or 1 (Y). Any other value is treated as Z.
        /// </summary>
        public double GetInverseScale(int axis)
        {
            return axis switch
            {
                0 => 1.0 / this.scaleX,
                1 => 1.0 / this.scaleY,
                _ => 1.0 / this.scaleZ,
            };
        }

        /// <summary>
        /// Reads one voxel. Indices outside the grid return 0 instead of throwing.
        /// </summary>
        public short GetVoxel(int x, int y, int z)
        {
            if (this.sourceVolume != null)
            {
                // Casting to uint turns a negative index into a very large value, so a single
                // comparison rejects both negative indices and indices past the end.
                if ((uint)x >= (uint)this.VoxelCountX || (uint)y >= (uint)this.VoxelCountY || (uint)z >= (uint)this.VoxelCountZ)
                {
                    return 0;
                }

                // Nearest-neighbour lookup in the source. Math.Round rounds halves to even, so 0.5
                // maps to 0 and 1.5 maps to 2.
                return this.sourceVolume.GetVoxel((int)Math.Round((double)x * this.scaleX), (int)Math.Round((double)y * this.scaleY), (int)Math.Round((double)z * this.scaleZ));
            }

            if ((uint)x >= (uint)this.VoxelCountX || (uint)y >= (uint)this.VoxelCountY || (uint)z >= (uint)this.VoxelCountZ)
            {
                return 0;
            }

            // x-fastest flat layout: each z slice holds X*Y values and each row within it holds X
            // values.
            return this.Data[z * (this.VoxelCountX * this.VoxelCountY) + y * this.VoxelCountX + x];
        }

        /// <summary>
        /// Interpolates between the eight voxels around a fractional index. Points outside the
        /// index range give 0.0.
        /// </summary>
        public double SampleTrilinear(double x, double y, double z)
        {
            if (x < 0.0 || y < 0.0 || z < 0.0 || x > (double)(this.VoxelCountX - 1) || y > (double)(this.VoxelCountY - 1) || z > (double)(this.VoxelCountZ - 1))
            {
                return 0.0;
            }

            // A view forwards the scaled coordinates, so interpolation happens on the source grid.
            if (this.sourceVolume != null)
            {
                return this.sourceVolume.SampleTrilinear(x * this.scaleX, y * this.scaleY, z * this.scaleZ);
            }

            // Clamping just below count-1 keeps x0 at most count-2, so the upper neighbour is a
            // real voxel. At the far face, fx comes out about 0.999 instead of 0.
            x = Math.Clamp(x, 0.0, (double)this.VoxelCountX - 1.001);
            y = Math.Clamp(y, 0.0, (double)this.VoxelCountY - 1.001);
            z = Math.Clamp(z, 0.0, (double)this.VoxelCountZ - 1.001);
            int x0 = (int)Math.Floor(x);
            int y0 = (int)Math.Floor(y);
            int z0 = (int)Math.Floor(z);
            int x1 = Math.Min(x0 + 1, this.VoxelCountX - 1);
            int y1 = Math.Min(y0 + 1, this.VoxelCountY - 1);
            int z1 = Math.Min(z0 + 1, this.VoxelCountZ - 1);
            // For example, x = 2.25 gives x0 = 2, x1 = 3 and fx = 0.25, so the first blend along x
            // is 0.75*c000 + 0.25*c100.
            double fx = x - (double)x0;
            double fy = y - (double)y0;
            double fz = z - (double)z0;
            double c000 = this.GetVoxel(x0, y0, z0);
            double c100 = this.GetVoxel(x1, y0, z0);
            double c010 = this.GetVoxel(x0, y1, z0);
            double c110 = this.GetVoxel(x1, y1, z0);
            double c001 = this.GetVoxel(x0, y0, z1);
            double c101 = this.GetVoxel(x1, y0, z1);
            double c011 = this.GetVoxel(x0, y1, z1);
            double c111 = this.GetVoxel(x1, y1, z1);
            // Blends along x first, then along y, then along z. The names give the y and z corner
            // bits after the x blend.
            double c00 = c000 * (1.0 - fx) + c100 * fx;
            double c01 = c001 * (1.0 - fx) + c101 * fx;
            double c10 = c010 * (1.0 - fx) + c110 * fx;
            double c11 = c011 * (1.0 - fx) + c111 * fx;
            double c0 = c00 * (1.0 - fy) + c10 * fy;
            double c1 = c01 * (1.0 - fy) + c11 * fy;
            return c0 * (1.0 - fz) + c1 * fz;
        }

        /// <summary>
        /// Clamps quality to the range 0.15 to 1.0 and passes the same value for both axes to
        /// ComputeSliceSpacingCore.
        /// </summary>
        public void ComputeSliceSpacing(double centerX, double centerY, double centerZ, double uX, double uY, double uZ, double vX, double vY, double vZ, int width, int height, out double stepU, out double stepV, double quality = 1.0)
        {
            quality = Math.Clamp(quality, 0.15, 1.0);
            this.ComputeSliceSpacingCore(centerX, centerY, centerZ, uX, uY, uZ, vX, vY, vZ, width, height, out stepU, out stepV, quality, quality);
        }

        /// <summary>
        /// Chooses how far, in voxel-index units, one output pixel moves along u and along v. Both
        /// steps give the same world distance per pixel, and the crop box, or else the whole grid,
        /// fits inside width by height pixels. When pixelSpacing is given, that world distance is
        /// used directly.
        /// </summary>
        public void ComputeSliceSpacingCore(double centerX, double centerY, double centerZ, double uX, double uY, double uZ, double vX, double vY, double vZ, int width, int height, out double stepU, out double stepV, double qualityU, double qualityV, double? pixelSpacing = null)
        {
            // A fixed pixel size divided by the world length of one unit of u gives voxel units
            // per pixel. For example, 0.5 mm over a u of length 0.5 mm gives a step of 1.
            if (pixelSpacing.HasValue && pixelSpacing.Value > 1E-09)
            {
                double lengthU = this.ScaledLength(uX, uY, uZ);
                double lengthV = this.ScaledLength(vX, vY, vZ);
                stepU = pixelSpacing.Value / ((lengthU < 1E-09) ? 1.0 : lengthU);
                stepV = pixelSpacing.Value / ((lengthV < 1E-09) ? 1.0 : lengthV);
                return;
            }

            // Non-positive spacings are treated as 1 here, the same rule ScaledLength uses.
            double spacingX = ((this.SpacingX > 1E-09) ? this.SpacingX : 1.0);
            double spacingY = ((this.SpacingY > 1E-09) ? this.SpacingY : 1.0);
            double spacingZ = ((this.SpacingZ > 1E-09) ? this.SpacingZ : 1.0);
            // World length covered by one voxel-unit step along u, so that steps can be compared
            // in world units.
            double physicalU = Math.Sqrt(uX * spacingX * (uX * spacingX) + uY * spacingY * (uY * spacingY) + uZ * spacingZ * (uZ * spacingZ));
            double physicalV = Math.Sqrt(vX * spacingX * (vX * spacingX) + vY * spacingY * (vY * spacingY) + vZ * spacingZ * (vZ * spacingZ));
            if (physicalU < 1E-09)
            {
                physicalU = 1.0;
            }

            if (physicalV < 1E-09)
            {
                physicalV = 1.0;
            }

            // At least two pixels per side keeps the half-size divisors positive.
            width = Math.Max(2, width);
            height = Math.Max(2, height);
            double halfWidth = (double)(width - 1) / 2.0;
            double halfHeight = (double)(height - 1) / 2.0;
            double minX = 0.0;
            double maxX = this.VoxelCountX - 1;
            double minY = 0.0;
            double maxY = this.VoxelCountY - 1;
            double minZ = 0.0;
            double maxZ = this.VoxelCountZ - 1;
            // The fit uses the crop box when cropping is on, so a cropped view fills the image.
            if (this.CropEnabled)
            {
                minX = this.CropMinX;
                maxX = this.CropMaxX;
                minY = this.CropMinY;
                maxY = this.CropMaxY;
                minZ = this.CropMinZ;
                maxZ = this.CropMaxZ;
            }

            // The fit is centred on the box's midpoint and not on the centre that was passed in.
            double midX = (minX + maxX) / 2.0;
            double midY = (minY + maxY) / 2.0;
            double midZ = (minZ + maxZ) / 2.0;
            double extentU = 0.0;
            double extentV = 0.0;
            double[] cornersX = new double[2] { minX, maxX };
            double[] cornersY = new double[2] { minY, maxY };
            double[] cornersZ = new double[2] { minZ, maxZ };
            // The half-extent along each direction is the largest projection of the box's eight
            // corners from its midpoint, measured in voxel-index units times u or v.
            foreach (double cornerX in cornersX)
            {
                foreach (double cornerY in cornersY)
                {
                    foreach (double cornerZ in cornersZ)
                    {
                        double dx = cornerX - midX;
                        double dy = cornerY - midY;
                        double dz = cornerZ - midZ;
                        double projectionU = dx * uX + dy * uY + dz * uZ;
                        double projectionV = dx * vX + dy * vY + dz * vZ;
                        if (Math.Abs(projectionU) > extentU)
                        {
                            extentU = Math.Abs(projectionU);
                        }

                        if (Math.Abs(projectionV) > extentV)
                        {
                            extentV = Math.Abs(projectionV);
                        }
                    }
                }
            }

            if (extentU < 1E-06)
            {
                extentU = 1.0;
            }

            if (extentV < 1E-06)
            {
                extentV = 1.0;
            }

            // The larger of the two needs decides one world step per pixel, so the box fits both
            // ways without distortion. For a 512x512 grid with 0.5 spacing, u=(1,0,0) and width
            // 512: extent 255.5, physicalU 0.5, halfWidth 255.5, so the step is 0.5 mm.
            double step = Math.Max(extentU * physicalU / halfWidth, extentV * physicalV / halfHeight);
            if (step < 1E-09)
            {
                step = 1.0;
            }

            // Dividing by the world length per unit turns the shared world step back into voxel
            // units along each direction. In the example, 0.5/0.5 gives 1 voxel per pixel.
            stepU = step / physicalU;
            stepV = step / physicalV;
            if (Math.Abs(stepU) < 1E-12)
            {
                stepU = 1.0;
            }

            if (Math.Abs(stepV) < 1E-12)
            {
                stepV = 1.0;
            }
        }

        /// <summary>
        /// Uses the same quality for both axes and no fixed pixel size.
        /// </summary>
        public System.Windows.Media.Imaging.WriteableBitmap RenderSlice(double centerX, double centerY, double centerZ, double uX, double uY, double uZ, double vX, double vY, double vZ, int width, int height, double windowWidth, double windowLevel, double quality = 1.0)
        {
            return this.RenderSliceCore(centerX, centerY, centerZ, uX, uY, uZ, vX, vY, vZ, width, height, windowWidth, windowLevel, quality, quality);
        }

        /// <summary>
        /// World length of a voxel-index vector, with each component scaled by its axis spacing and
        /// non-positive spacings treated as 1.
        /// </summary>
        public double ScaledLength(double x, double y, double z)
        {
            double spacingX = ((SpacingX > 1E-09) ? SpacingX : 1.0);
            double spacingY = ((SpacingY > 1E-09) ? SpacingY : 1.0);
            double spacingZ = ((SpacingZ > 1E-09) ? SpacingZ : 1.0);
            return Math.Sqrt(x * spacingX * (x * spacingX) + y * spacingY * (y * spacingY) + z * spacingZ * (z * spacingZ));
        }

        /// <summary>
        /// World size of one output pixel along u: the voxel step from ComputeSliceSpacingCore
        /// times the world length per unit of u. In the 512-voxel example above this is 1 * 0.5 =
        /// 0.5 mm.
        /// </summary>
        public double ComputeVoxelSize(double centerX, double centerY, double centerZ, double uX, double uY, double uZ, double vX, double vY, double vZ, int width, int height, double qualityU = 1.0, double qualityV = 1.0)
        {
            this.ComputeSliceSpacingCore(centerX, centerY, centerZ, uX, uY, uZ, vX, vY, vZ, width, height, out var stepU, out var _, qualityU, qualityV);
            double lengthU = this.ScaledLength(uX, uY, uZ);
            if (lengthU < 1E-09)
            {
                lengthU = 1.0;
            }

            return stepU * lengthU;
        }

        /// <summary>
        /// Renders a plane through (centerX, centerY, centerZ), spanned by u and v in voxel-index
        /// units, as an 8-bit grey image. Each pixel is a trilinear sample mapped linearly from the
        /// window range to 0..255.
        /// </summary>
        public System.Windows.Media.Imaging.WriteableBitmap RenderSliceCore(double centerX, double centerY, double centerZ, double uX, double uY, double uZ, double vX, double vY, double vZ, int width, int height, double windowWidth, double windowLevel, double qualityU, double qualityV, double? pixelSpacing = null)
        {
            // Output is at least 8x8 pixels, and the window width is at least 1.
            int outputWidth = Math.Max(8, width);
            int outputHeight = Math.Max(8, height);
            windowWidth = Math.Max(1.0, windowWidth);
            // For example, window level 40 and width 400 give a range of -160 to 240.
            double windowLow = windowLevel - windowWidth / 2.0;
            double windowHigh = windowLevel + windowWidth / 2.0;
            byte[] pixels = new byte[outputWidth * outputHeight];
            double centerColumn = (double)(outputWidth - 1) / 2.0;
            double centerRow = (double)(outputHeight - 1) / 2.0;
            // Steps are computed for the actual output size, after the 8-pixel minimum has been
            // applied.
            this.ComputeSliceSpacingCore(centerX, centerY, centerZ, uX, uY, uZ, vX, vY, vZ, outputWidth, outputHeight, out var stepU, out var stepV, qualityU, qualityV);
            // A fixed pixel size replaces the fitted steps. This repeats the conversion in
            // ComputeSliceSpacingCore because the call above does not pass pixelSpacing on.
            if (pixelSpacing.HasValue && pixelSpacing.Value > 1E-09)
            {
                double lengthU = this.ScaledLength(uX, uY, uZ);
                double lengthV = this.ScaledLength(vX, vY, vZ);
                if (lengthU < 1E-09)
                {
                    lengthU = 1.0;
                }

                if (lengthV < 1E-09)
                {
                    lengthV = 1.0;
                }

                stepU = pixelSpacing.Value / lengthU;
                stepV = pixelSpacing.Value / lengthV;
            }

            // The crop box and counts are copied into locals that the parallel bounds test reads,
            // so every row tests against the values read here.
            bool cropEnabled = this.CropEnabled;
            double cropMinX = this.CropMinX;
            double cropMaxX = this.CropMaxX;
            double cropMinY = this.CropMinY;
            double cropMaxY = this.CropMaxY;
            double cropMinZ = this.CropMinZ;
            double cropMaxZ = this.CropMaxZ;
            int countX = this.VoxelCountX;
            int countY = this.VoxelCountY;
            int countZ = this.VoxelCountZ;
            // Guards the division below, even though a width of at least 1 already keeps the range
            // positive.
            double windowRange = windowHigh - windowLow;
            if (Math.Abs(windowRange) < 1E-09)
            {
                windowRange = 1.0;
            }

            // Each row writes only its own span of pixels, so rows can be filled in parallel
            // without locking.
            Parallel.For(0, outputHeight, delegate(int row)
            {
                double offsetV = ((double)row - centerRow) * stepV;
                int rowStart = row * outputWidth;
                for (int column = 0; column < outputWidth; column++)
                {
                    double offsetU = ((double)column - centerColumn) * stepU;
                    // The pixel's voxel position is the centre plus its offsets from the image
                    // centre along u and v. Column (width-1)/2 and row (height-1)/2 land exactly
                    // on the centre.
                    double x = centerX + uX * offsetU + vX * offsetV;
                    double y = centerY + uY * offsetU + vY * offsetV;
                    double z = centerZ + uZ * offsetU + vZ * offsetV;
                    // Points outside the grid or outside an active crop box become black.
                    if (x < 0.0 || y < 0.0 || z < 0.0 || x > (double)(countX - 1) || y > (double)(countY - 1) || z > (double)(countZ - 1) || (cropEnabled && (x < cropMinX || x > cropMaxX || y < cropMinY || y > cropMaxY || z < cropMinZ || z > cropMaxZ)))
                    {
                        pixels[rowStart + column] = 0;
                        continue;
                    }

                    // For example, with the window -160 to 240, a sample of 40 normalises to 0.5
                    // and 127.5 rounds to even, giving 128. Samples outside the window clamp to 0
                    // or 255.
                    double normalized = (this.SampleTrilinear(x, y, z) - windowLow) / windowRange;
                    pixels[rowStart + column] = (byte)Math.Clamp((int)Math.Round(normalized * 255.0), 0, 255);
                }
            });
            // One byte per pixel, so the stride passed to WritePixels is the width.
            System.Windows.Media.Imaging.WriteableBitmap bitmap = new System.Windows.Media.Imaging.WriteableBitmap(outputWidth, outputHeight, 96.0, 96.0, System.Windows.Media.PixelFormats.Gray8, null);
            bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, outputWidth, outputHeight), pixels, outputWidth, 0);
            // A frozen WPF bitmap can be used on threads other than the one that built it, for
            // example to be shown on the UI thread.
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// World length of a voxel-index vector using the raw spacings. Unlike ScaledLength, it
        /// does not replace non-positive spacings.
        /// </summary>
        public double PhysicalLength(double x, double y, double z)
        {
            return Math.Sqrt(x * x * this.SpacingX * this.SpacingX + y * y * this.SpacingY * this.SpacingY + z * z * this.SpacingZ * this.SpacingZ);
        }

        /// <summary>
        /// Builds a base volume from a DICOM series on a worker task, or returns null when fewer
        /// than two usable files exist or the first image is smaller than 8x8. maxVoxels caps the
        /// in-plane size, and maxParallelism caps the parallel loops, where 0 or less means the
        /// processor count.
        /// </summary>
        public static async Task<Volume?> LoadAsync(DicomSeries series, IProgress<string>? progress = null, System.Threading.CancellationToken cancellationToken = default, long maxVoxels = 400000000L, int maxParallelism = 0)
        {
            if (series.Count < 2)
            {
                return null;
            }

            int maxDegreeOfParallelism = ((maxParallelism > 0) ? maxParallelism : Environment.ProcessorCount);
            System.Threading.Tasks.ParallelOptions po = new System.Threading.Tasks.ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, maxDegreeOfParallelism),
                CancellationToken = cancellationToken
            };
            // The cancellation token goes to both Task.Run and the ParallelOptions, so the
            // parallel loops stop when it is cancelled.
            return await Task.Run(delegate
            {
                progress?.Report(Localizer.Choose(StringTable.rfo(), StringTable.rfp()));
                // Instances whose files no longer exist are dropped before any reading.
                List<string> files = (from path in series.Instances.Select((DicomInstance instance) => instance.FilePath)
                    where File.Exists(path)
                    select path).ToList();
                if (files.Count < 2)
                {
                    return (Volume)null;
                }

                (string Path, double Origin, ImageGeometry Geom)[] entries = new (string, double, ImageGeometry)[files.Count];
                int doneGeom = 0;
                // First pass: read only geometry, in parallel. Each iteration writes its own
                // entries slot, and Interlocked keeps the shared progress counter exact.
                Parallel.For(0, files.Count, po, delegate(int fileIndex)
                {
                    ImageGeometry geometry = ImageGeometry.LoadFromFile(files[fileIndex]);
                    double position = 0.0;
                    if (geometry != null && geometry.Valid)
                    {
                        double[] normal = geometry.NormalVector();
                        // The slice position is the dot product of the image origin with the slice
                        // normal, its distance along the stacking direction. Files without valid
                        // geometry get position 0.
                        position = geometry.Origin[0] * normal[0] + geometry.Origin[1] * normal[1] + geometry.Origin[2] * normal[2];
                    }

                    entries[fileIndex] = (files[fileIndex], position, geometry);
                    int processed = Interlocked.Increment(ref doneGeom);
                    // Progress is reported only every 32 files to limit messages.
                    if (processed % 32 == 0)
                    {
                        progress?.Report(Localizer.Choose($"{StringTable.rfw()}{processed}{StringTable.GetString252()}{files.Count}", $"{StringTable.rfx()}{processed}{StringTable.GetString252()}{files.Count}"));
                    }
                });
                List<(string Path, double Origin, ImageGeometry Geom)> sorted = entries.ToList();
                // Sorting by position puts slices in stacking order. LINQ OrderBy is stable, so
                // slices with equal positions keep their file order.
                sorted = sorted.OrderBy(((string Path, double Origin, ImageGeometry Geom) s) => s.Origin).ToList();
                (string, double, ImageGeometry) first = sorted[0];
                // The first sorted file sets rows and columns for every slice, and ReadSlicePixels
                // reads each slice with these dimensions.
                DicomDataset dataset = DicomFile.Open(first.Item1, FileReadOption.SkipLargeTags).Dataset;
                int rows = dataset.GetSingleValueOrDefault(DicomTag.Rows, 0);
                int columns = dataset.GetSingleValueOrDefault(DicomTag.Columns, 0);
                if (rows < 8 || columns < 8)
                {
                    return (Volume)null;
                }

                ImageGeometry firstGeometry = first.Item3;
                // Pixel spacing comes from the first slice's geometry, with 1.0 used when the
                // geometry is missing, invalid or non-positive.
                double columnSpacing = ((firstGeometry != null && firstGeometry.Valid) ? firstGeometry.ColSpacing : 1.0);
                firstGeometry = first.Item3;
                double rowSpacing = ((firstGeometry != null && firstGeometry.Valid) ? firstGeometry.RowSpacing : 1.0);
                if (columnSpacing <= 0.0)
                {
                    columnSpacing = 1.0;
                }

                if (rowSpacing <= 0.0)
                {
                    rowSpacing = 1.0;
                }

                // The slice spacing is the median gap between consecutive sorted positions,
                // ignoring gaps of 0.01 or less from duplicate positions. For an even count it
                // takes the upper middle value: gaps [1.0, 1.0, 1.25, 5.0] give index 2, so 1.25.
                double sliceSpacing = 1.0;
                if (sorted.Count > 1)
                {
                    List<double> gaps = new List<double>();
                    for (int i = 1; i < sorted.Count; i++)
                    {
                        double gap = Math.Abs(sorted[i].Origin - sorted[i - 1].Origin);
                        if (gap > 0.01)
                        {
                            gaps.Add(gap);
                        }
                    }

                    if (gaps.Count > 0)
                    {
                        gaps.Sort();
                        sliceSpacing = gaps[gaps.Count / 2];
                    }
                }

                // When positions give no usable spacing, the first slice's SliceThickness is used
                // if it is above 0.05. A read failure is ignored and the value falls through to
                // 1.0.
                if (sliceSpacing < 0.1)
                {
                    try
                    {
                        double sliceThickness = DicomFile.Open(sorted[0].Path, FileReadOption.SkipLargeTags).Dataset.GetSingleValueOrDefault(DicomTag.SliceThickness, 0.0);
                        if (sliceThickness > 0.05)
                        {
                            sliceSpacing = sliceThickness;
                        }
                    }
                    catch
                    {
                    }
                }

                if (sliceSpacing < 0.1)
                {
                    sliceSpacing = 1.0;
                }

                int targetColumns = columns;
                int targetRows = rows;
                int sliceCount = sorted.Count;
                // Only the in-plane size shrinks to meet the voxel budget. The slice count is
                // always kept.
                if ((long)targetColumns * (long)targetRows * sliceCount > maxVoxels)
                {
                    // The square root splits the reduction evenly between columns and rows. For
                    // example, 512x512x2000 against 400,000,000 gives a factor of about 0.8735 and
                    // 447x447, which is 399,618,000 voxels and fits.
                    double factor = Math.Sqrt((double)maxVoxels / (double)((long)sliceCount * (long)targetColumns * targetRows));
                    factor = Math.Clamp(factor, 0.25, 1.0);
                    targetColumns = Math.Max(128, (int)Math.Round((double)columns * factor));
                    targetRows = Math.Max(128, (int)Math.Round((double)rows * factor));
                    // When rounding leaves the volume still over budget, the larger in-plane side
                    // shrinks by 8% at a time. Neither side goes below 128, so the loop can stop
                    // above the budget.
                    while ((long)targetColumns * (long)targetRows * sliceCount > maxVoxels && (targetColumns > 128 || targetRows > 128))
                    {
                        if (targetColumns >= targetRows)
                        {
                            targetColumns = Math.Max(128, (int)((double)targetColumns * 0.92));
                        }
                        else
                        {
                            targetRows = Math.Max(128, (int)((double)targetRows * 0.92));
                        }
                    }
                }

                // Source axis order is 0 = column (along a row), 1 = row, 2 = slice. The counts,
                // spacings and axes arrays all use this order until axisOrder remaps them.
                int[] sourceCounts = new int[3] { targetColumns, targetRows, sliceCount };
                // The physical span is kept over the resampled count. For example, 0.5 mm * 511 /
                // 446 is about 0.573 mm for 447 columns.
                double[] spacings = new double[3]
                {
                    columnSpacing * (double)(columns - 1) / (double)Math.Max(1, targetColumns - 1),
                    rowSpacing * (double)(rows - 1) / (double)Math.Max(1, targetRows - 1),
                    sliceSpacing * (double)(sorted.Count - 1) / (double)Math.Max(1, sliceCount - 1)
                };
                // These are the identity axes, used when the first slice has no usable
                // orientation.
                double[][] axes = new double[3][]
                {
                    new double[3] { 1.0, 0.0, 0.0 },
                    new double[3] { 0.0, 1.0, 0.0 },
                    new double[3] { 0.0, 0.0, 1.0 }
                };
                double[] origin = new double[3];
                bool hasOrientation = false;
                ImageGeometry geom = first.Item3;
                // The row cosine, column cosine and normal are normalised and become the source
                // axes only when all three have non-zero length. The first slice's origin becomes
                // the volume origin.
                if (geom != null && geom.Valid)
                {
                    double rowLength = VectorLength(geom.RowCos);
                    double columnLength = VectorLength(geom.ColCos);
                    double[] normal = geom.NormalVector();
                    double normalLength = VectorLength(normal);
                    if (rowLength > 1E-06 && columnLength > 1E-06 && normalLength > 1E-06)
                    {
                        origin = new double[3] { geom.Origin[0], geom.Origin[1], geom.Origin[2] };
                        axes[0] = new double[3]
                        {
                            geom.RowCos[0] / rowLength,
                            geom.RowCos[1] / rowLength,
                            geom.RowCos[2] / rowLength
                        };
                        axes[1] = new double[3]
                        {
                            geom.ColCos[0] / columnLength,
                            geom.ColCos[1] / columnLength,
                            geom.ColCos[2] / columnLength
                        };
                        axes[2] = new double[3]
                        {
                            normal[0] / normalLength,
                            normal[1] / normalLength,
                            normal[2] / normalLength
                        };
                        hasOrientation = true;
                    }
                }

                // axisOrder[i] names the source axis that becomes volume axis i. axisFlipped[i]
                // marks that the axis is reversed so that it points toward the positive world
                // axis.
                int[] axisOrder = new int[3] { 0, 1, 2 };
                bool[] axisFlipped = new bool[3];
                if (hasOrientation)
                {
                    // All six ways to assign the three source axes to volume X, Y and Z.
                    int[][] permutations = new int[6][]
                    {
                        new int[3] { 0, 1, 2 },
                        new int[3] { 0, 2, 1 },
                        new int[3] { 1, 0, 2 },
                        new int[3] { 1, 2, 0 },
                        new int[3] { 2, 0, 1 },
                        new int[3] { 2, 1, 0 }
                    };
                    double bestScore = -1.0;
                    foreach (int[] permutation in permutations)
                    {
                        // The score adds how strongly each assigned axis points along its world
                        // axis, so the best permutation puts the source axis most aligned with
                        // world x on volume X, and so on.
                        double score = Math.Abs(axes[permutation[0]][0]) + Math.Abs(axes[permutation[1]][1]) + Math.Abs(axes[permutation[2]][2]);
                        // The epsilon means a later permutation must be clearly better, so ties
                        // keep the earlier entry and the identity wins when equal.
                        if (score > bestScore + 1E-09)
                        {
                            bestScore = score;
                            axisOrder = permutation;
                        }
                    }

                    // For example, with row cosine (0,1,0), column cosine (0,0,-1) and a normal of
                    // (1,0,0), the order is {2,0,1}, and only volume Z is flipped because the
                    // column axis points along -z.
                    for (int axisIndex = 0; axisIndex < 3; axisIndex++)
                    {
                        axisFlipped[axisIndex] = axes[axisOrder[axisIndex]][axisIndex] < 0.0;
                    }
                }

                // Volume dimensions are the source counts taken in the chosen axis order.
                int[] dims = new int[3]
                {
                    sourceCounts[axisOrder[0]],
                    sourceCounts[axisOrder[1]],
                    sourceCounts[axisOrder[2]]
                };
                // The Data length equals the product of the source counts, which is the same as
                // the product of dims.
                Volume targetVolume = new Volume
                {
                    VoxelCountX = dims[0],
                    VoxelCountY = dims[1],
                    VoxelCountZ = dims[2],
                    SpacingX = spacings[axisOrder[0]],
                    SpacingY = spacings[axisOrder[1]],
                    SpacingZ = spacings[axisOrder[2]],
                    Data = new short[(long)targetColumns * (long)targetRows * sliceCount],
                    Label = series.Description,
                    Modality = series.Modality
                };
                // The volume directions are the source axes, negated where flipped, so each volume
                // axis points toward positive world values.
                if (hasOrientation)
                {
                    double[] directionX = GetAxisVector(0);
                    double[] directionY = GetAxisVector(1);
                    double[] directionZ = GetAxisVector(2);
                    targetVolume.XDirX = directionX[0];
                    targetVolume.XDirY = directionX[1];
                    targetVolume.XDirZ = directionX[2];
                    targetVolume.YDirX = directionY[0];
                    targetVolume.YDirY = directionY[1];
                    targetVolume.YDirZ = directionY[2];
                    targetVolume.ZDirX = directionZ[0];
                    targetVolume.ZDirY = directionZ[1];
                    targetVolume.ZDirZ = directionZ[2];
                    // A flipped axis starts at the far end of the source data, so the origin moves
                    // by (count-1)*spacing along the original source axis. The new index 0 on that
                    // axis then sits where the last source sample was.
                    double[] volumeOrigin = (double[])origin.Clone();
                    for (int axisIndex = 0; axisIndex < 3; axisIndex++)
                    {
                        if (axisFlipped[axisIndex])
                        {
                            int sourceAxis = axisOrder[axisIndex];
                            double extent = (double)(sourceCounts[sourceAxis] - 1) * spacings[sourceAxis];
                            for (int component = 0; component < 3; component++)
                            {
                                volumeOrigin[component] += axes[sourceAxis][component] * extent;
                            }
                        }
                    }

                    targetVolume.OriginX = volumeOrigin[0];
                    targetVolume.OriginY = volumeOrigin[1];
                    targetVolume.OriginZ = volumeOrigin[2];
                    targetVolume.HasWorldGeometry = true;
                }

                // Steps through Data for one index step along volume X, Y and Z.
                long[] targetStrides = new long[3]
                {
                    1L,
                    dims[0],
                    (long)dims[0] * (long)dims[1]
                };
                // dstStride is indexed by source axis and gives the Data offset for one step along
                // that source axis. It is negative when the axis is flipped.
                long[] dstStride = new long[3];
                long baseOffset = 0L;
                for (int axisIndex = 0; axisIndex < 3; axisIndex++)
                {
                    int sourceAxis = axisOrder[axisIndex];
                    dstStride[sourceAxis] = (axisFlipped[axisIndex] ? (-targetStrides[axisIndex]) : targetStrides[axisIndex]);
                    if (axisFlipped[axisIndex])
                    {
                        // For a flipped axis, source index 0 lands at the last position, so the
                        // base offset starts there and the negative stride walks back.
                        baseOffset += (sourceCounts[sourceAxis] - 1) * targetStrides[axisIndex];
                    }
                }

                try
                {
                    // The window defaults come from the first slice. A read failure keeps whatever
                    // was set before the failure, which may be the built-in 400 and 40.
                    targetVolume.DefaultWw = dataset.GetSingleValueOrDefault(DicomTag.WindowWidth, 400.0);
                    targetVolume.DefaultWl = dataset.GetSingleValueOrDefault(DicomTag.WindowCenter, 40.0);
                }
                catch
                {
                }

                // The size figure is voxels times two bytes per short divided by 1,048,576, in
                // whole mebibytes.
                progress?.Report(Localizer.Choose($"{StringTable.rfq()}{targetColumns}{StringTable.lne()}{targetRows}{StringTable.lne()}{sliceCount}{StringTable.rfr()}{(long)targetColumns * (long)targetRows * sliceCount * 2L / 1048576L}{StringTable.rfs()}", $"{StringTable.rft()}{targetColumns}{StringTable.lne()}{targetRows}{StringTable.lne()}{sliceCount}{StringTable.rfr()}{(long)targetColumns * (long)targetRows * sliceCount * 2L / 1048576L}{StringTable.rfs()}"));
                // Nearest-neighbour lookup tables from target column and row to source column and
                // row. For 447 target columns out of 512, target 1 reads source round(1.147) = 1
                // and target 446 reads source 511.
                int[] sampleColLut = new int[targetColumns];
                for (int columnIndex = 0; columnIndex < targetColumns; columnIndex++)
                {
                    sampleColLut[columnIndex] = Math.Clamp((int)Math.Round((double)columnIndex * (double)(columns - 1) / (double)Math.Max(1, targetColumns - 1)), 0, columns - 1);
                }

                int[] sampleRowLut = new int[targetRows];
                for (int rowIndex = 0; rowIndex < targetRows; rowIndex++)
                {
                    sampleRowLut[rowIndex] = Math.Clamp((int)Math.Round((double)rowIndex * (double)(rows - 1) / (double)Math.Max(1, targetRows - 1)), 0, rows - 1);
                }

                int done = 0;
                // Second pass: each slice is read and scattered in parallel. Different slices map
                // to disjoint regions of Data, so no locking is needed.
                Parallel.For(0, sliceCount, po, delegate(int slice)
                {
                    // The slice count equals the number of sorted files, so this maps each slice
                    // to the file at the same index.
                    int sourceIndex = (int)Math.Clamp(Math.Round((double)slice * (double)(sorted.Count - 1) / (double)Math.Max(1, sliceCount - 1)), 0.0, sorted.Count - 1);
                    short[] slicePixels = ReadSlicePixels(sorted[sourceIndex].Path, columns, rows);
                    // The counter goes up before the null check, so unreadable slices still count
                    // toward progress.
                    int processed = Interlocked.Increment(ref done);
                    if (processed % 8 == 0 || processed == sliceCount)
                    {
                        progress?.Report(Localizer.Choose($"{StringTable.rfy()}{processed}{StringTable.GetString252()}{sliceCount}", $"{StringTable.rfz()}{processed}{StringTable.GetString252()}{sliceCount}"));
                    }

                    // An unreadable slice leaves its part of Data at zero.
                    if (slicePixels == null)
                    {
                        return;
                    }

                    // The target index is baseOffset + column*dstStride[0] + row*dstStride[1] +
                    // slice*dstStride[2], which applies the axis reordering and flips while
                    // copying.
                    long sliceOffset = baseOffset + (long)slice * dstStride[2];
                    for (int row = 0; row < targetRows; row++)
                    {
                        int sourceRow = sampleRowLut[row] * columns;
                        long rowOffset = sliceOffset + (long)row * dstStride[1];
                        for (int column = 0; column < targetColumns; column++)
                        {
                            targetVolume.Data[rowOffset + (long)column * dstStride[0]] = slicePixels[sourceRow + sampleColLut[column]];
                        }
                    }
                });
                progress?.Report(Localizer.Choose($"{StringTable.rfu()}{targetColumns}{StringTable.lne()}{targetRows}{StringTable.lne()}{sliceCount}", $"{StringTable.rfv()}{targetColumns}{StringTable.lne()}{targetRows}{StringTable.lne()}{sliceCount}"));
                return targetVolume;

                // Returns the world direction of a volume axis: the assigned source axis, negated
                // when flipped.
                double[] GetAxisVector(int axis)
                {
                    int sourceAxis = axisOrder[axis];
                    return axes[sourceAxis].Select((double value) => axisFlipped[axis] ? (-value) : value).ToArray();
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Returns a slice's pixels as rescaled shorts in row-major order with columns*rows values,
        /// or null when the file cannot be read or decoded.
        /// </summary>
        private static short[] ReadSlicePixels(string path, int columns, int rows)
        {
            try
            {
                // ReadAll loads the pixel data as well, unlike the geometry pass, which skips
                // large tags.
                DicomFile dicomFile = DicomFile.Open(path, FileReadOption.ReadAll);
                DicomDataset dicomDataset = dicomFile.Dataset;
                // Compressed pixel data is transcoded to uncompressed little-endian so the raw
                // byte loop below can read it. If transcoding throws, the slice is treated as
                // unreadable.
                if (dicomDataset.InternalTransferSyntax?.IsEncapsulated ?? false)
                {
                    try
                    {
                        dicomFile = new DicomTranscoder(dicomDataset.InternalTransferSyntax, DicomTransferSyntax.ExplicitVRLittleEndian).Transcode(dicomFile);
                        dicomDataset = dicomFile.Dataset;
                    }
                    catch
                    {
                        return null;
                    }
                }

                // Slope and intercept are read in separate try blocks, so a bad value resets only
                // that one to its neutral default.
                double slope = 1.0;
                double intercept = 0.0;
                try
                {
                    slope = dicomDataset.GetSingleValueOrDefault(DicomTag.RescaleSlope, 1.0);
                }
                catch
                {
                }

                try
                {
                    intercept = dicomDataset.GetSingleValueOrDefault(DicomTag.RescaleIntercept, 0.0);
                }
                catch
                {
                }

                // Only the first frame is read.
                byte[] data = DicomPixelData.Create(dicomDataset).GetFrame(0).Data;
                if (data == null || data.Length == 0)
                {
                    return null;
                }

                int bitsAllocated = dicomDataset.GetSingleValueOrDefault(DicomTag.BitsAllocated, 16);
                int bitsStored = dicomDataset.GetSingleValueOrDefault(DicomTag.BitsStored, bitsAllocated);
                bool signed = dicomDataset.GetSingleValueOrDefault(DicomTag.PixelRepresentation, 0) == 1;
                // Bits above BitsStored are cleared. For example, 12 stored bits give a mask of
                // 4095.
                int mask = ((bitsStored >= 16) ? 65535 : ((1 << bitsStored) - 1));
                short[] pixels = new short[columns * rows];
                int count = columns * rows;
                // Every allocation above 8 bits is read as two little-endian bytes per pixel. The
                // loop stops at the end of the buffer, which leaves any remaining pixels at zero.
                if (bitsAllocated > 8)
                {
                    for (int i = 0; i < count && i * 2 + 1 < data.Length; i++)
                    {
                        // The low byte comes first, then the high byte shifted up by 8.
                        int raw = (data[i * 2] | (data[i * 2 + 1] << 8)) & mask;
                        int value;
                        if (signed)
                        {
                            int bits = Math.Clamp(bitsStored, 1, 16);
                            // Sign extension from BitsStored. With 12 bits, a raw value of 4095 is
                            // at least 2048, so it becomes 4095 - 4096 = -1.
                            value = ((raw >= 1 << bits - 1) ? (raw - (1 << bits)) : raw);
                        }
                        else
                        {
                            value = raw;
                        }

                        // Rescaled values are rounded and clamped to the short range. For example,
                        // raw 1000 with slope 1 and intercept -1024 gives -24.
                        pixels[i] = (short)Math.Clamp(Math.Round((double)value * slope + intercept), -32768.0, 32767.0);
                    }
                }
                else
                {
                    // One byte per pixel. A signed byte above 127 wraps to a negative value.
                    for (int i = 0; i < count && i < data.Length; i++)
                    {
                        int value = data[i];
                        if (signed && value > 127)
                        {
                            value -= 256;
                        }

                        pixels[i] = (short)Math.Clamp(Math.Round((double)value * slope + intercept), -32768.0, 32767.0);
                    }
                }

                return pixels;
            }
            catch
            {
                // Any failure while opening or decoding the file gives null, so the caller leaves
                // that slice empty.
                return null;
            }
        }

        /// <summary>
        /// Axial slices step along Z, sagittal slices along X, and every other plane along Y.
        /// </summary>
        public int GetPlaneCount(Plane plane)
        {
            return plane switch
            {
                Plane.Axial => this.VoxelCountZ,
                Plane.Sagittal => this.VoxelCountX,
                _ => this.VoxelCountY,
            };
        }

        /// <summary>
        /// Renders one axis-aligned slice by voxel index through RenderSlice, at one pixel per
        /// voxel for the in-plane counts. The 8-pixel minimum in RenderSliceCore still applies.
        /// </summary>
        public System.Windows.Media.Imaging.WriteableBitmap RenderPlane(Plane plane, int index, double windowWidth, double windowLevel, bool interpolate = true)
        {
            // An out-of-range index is clamped to the nearest slice instead of giving a blank
            // image.
            index = Math.Clamp(index, 0, Math.Max(0, this.GetPlaneCount(plane) - 1));
            // The sagittal and dorsal planes use v = (0,0,-1), so rows go down as Z decreases and
            // the highest Z is drawn at the top.
            return plane switch
            {
                Plane.Axial => this.RenderSlice(this.CenterX(), this.CenterY(), index, 1.0, 0.0, 0.0, 0.0, 1.0, 0.0, this.VoxelCountX, this.VoxelCountY, windowWidth, windowLevel),
                Plane.Sagittal => this.RenderSlice(index, this.CenterY(), this.CenterZ(), 0.0, 1.0, 0.0, 0.0, 0.0, -1.0, this.VoxelCountY, this.VoxelCountZ, windowWidth, windowLevel),
                _ => this.RenderSlice(this.CenterX(), index, this.CenterZ(), 1.0, 0.0, 0.0, 0.0, 0.0, -1.0, this.VoxelCountX, this.VoxelCountZ, windowWidth, windowLevel),
            };
        }

        /// <summary>
        /// Middle of the X index range. For example, 512 voxels give 255.5.
        /// </summary>
        private double CenterX()
        {
            return (double)(this.VoxelCountX - 1) / 2.0;
        }

        private double CenterY()
        {
            return (double)(this.VoxelCountY - 1) / 2.0;
        }

        private double CenterZ()
        {
            return (double)(this.VoxelCountZ - 1) / 2.0;
        }

        /// <summary>
        /// Euclidean length of the first three components.
        /// </summary>
        internal static double VectorLength(double[] vector)
        {
            return Math.Sqrt(vector[0] * vector[0] + vector[1] * vector[1] + vector[2] * vector[2]);
        }

        /// <summary>
        /// Ratios that map a view index to a source index along each axis. Base volumes keep 1.0,
        /// and ToIsotropic sets them to minimum spacing over axis spacing.
        /// </summary>
        private double scaleX = 1.0;
        private double scaleY = 1.0;
        private double scaleZ = 1.0;
        /// <summary>
        /// Same value as the maxVoxels default of LoadAsync.
        /// </summary>
        public const long DefaultMaxVoxels = 400000000L;
        /// <summary>
        /// Set only on views made by ToIsotropic. Its presence changes how GetVoxel,
        /// SampleTrilinear, CreateCropped, Clone and CreateFromData behave.
        /// </summary>
        private Volume? sourceVolume;

        /// <summary>
        /// Axis-aligned slice planes used by GetPlaneCount and RenderPlane.
        /// </summary>
        public enum Plane
        {
            Axial,
            Sagittal,
            Dorsal
        }
    }
}
