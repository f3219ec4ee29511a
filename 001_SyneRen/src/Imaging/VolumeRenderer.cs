using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dialogs;

namespace Imaging;

internal static class VolumeRenderer
{
	public enum Mode
	{
		Mip,
		MinIp,
		Average,
		Iso,
		Composite
	}

	public enum Transfer
	{
		Gray,
		Bone,
		Soft,
		Lung,
		Angio
	}

	/// <summary>
	/// This is a user crop drawn on a plane. The origin plus the U and V axes place the plane in
	/// millimetre space, and Mask is a Width x Height image over it. Points are projected along the
	/// plane normal, so the crop removes a whole prism through the volume.
	/// </summary>
	public sealed class CropMask
	{
		public double OriginX;

		public double OriginY;

		public double OriginZ;

		public double AxisUX;

		public double AxisUY;

		public double AxisUZ;

		public double AxisVX;

		public double AxisVY;

		public double AxisVZ;

		public double Spacing;

		public double SpacingU;

		public double SpacingV;

		public double OffsetU;

		public double OffsetV;

		public byte[] Mask = Array.Empty<byte>();

		public int Width;

		public int Height;

		public bool Contains(double x, double y, double z)
		{
			// A per-axis half-extent wins when it is set, and Spacing is the shared fallback for
			// both axes.
			double halfU = ((this.SpacingU > 1E-09) ? this.SpacingU : this.Spacing);
			double halfV = ((this.SpacingV > 1E-09) ? this.SpacingV : this.Spacing);
			// A degenerate mask, meaning fewer than 2 pixels on a side, no usable spacing, or a
			// short buffer, crops nothing instead of throwing.
			if (this.Width < 2 || this.Height < 2 || halfU < 1E-09 || halfV < 1E-09 || this.Mask.Length < this.Width * this.Height)
			{
				return false;
			}
			double u = (x - this.OriginX) * this.AxisUX + (y - this.OriginY) * this.AxisUY + (z - this.OriginZ) * this.AxisUZ - this.OffsetU;
			double v = (x - this.OriginX) * this.AxisVX + (y - this.OriginY) * this.AxisVY + (z - this.OriginZ) * this.AxisVZ - this.OffsetV;
			// The plane coordinates span -halfU..+halfU, and that span maps to columns 0..Width.
			// For example u = 0 lands on column Width / 2.
			int column = (int)((u / (2.0 * halfU) + 0.5) * (double)this.Width);
			// v is flipped so that positive v lands in row 0, the top of the mask image.
			int row = (int)((0.5 - v / (2.0 * halfV)) * (double)this.Height);
			// The uint casts also reject negative columns and rows, so points outside the mask
			// rectangle are never cropped.
			if ((uint)column >= (uint)this.Width || (uint)row >= (uint)this.Height)
			{
				return false;
			}
			return this.Mask[row * this.Width + column] != 0;
		}
	}

	/// <summary>
	/// These are per-column table limits in millimetres along y, one cell per (x, z) column.
	/// Samples with y at or beyond either limit are treated as scanner table or space under it. The
	/// ±1e8 fill means "no surface found" and never clips.
	/// </summary>
	public sealed class DepthBoundsMap
	{
		public int Width;

		public int Depth;

		public float[] MinDepths = Array.Empty<float>();

		public float[] MaxDepths = Array.Empty<float>();

		public double ScaleX;

		public double ScaleZ;

		public bool IsValid;

		/// <summary>
		/// Columns outside the map and invalid maps never clip, so a failed build leaves the
		/// rendering unchanged.
		/// </summary>
		public bool IsOutsideSurface(double px, double py, double pz)
		{
			if (!this.IsValid || this.Width < 2 || this.Depth < 2)
			{
				return false;
			}
			int column = (int)(px * this.ScaleX + 0.5);
			int slice = (int)(pz * this.ScaleZ + 0.5);
			if (column < 0 || column >= this.Width || slice < 0 || slice >= this.Depth)
			{
				return false;
			}
			int index = slice * this.Width + column;
			return py <= (double)this.MinDepths[index] || py >= (double)this.MaxDepths[index];
		}

		public bool IsOutsideSurfaceWithMargin(double px, double py, double pz, double margin)
		{
			if (!this.IsValid || this.Width < 2 || this.Depth < 2)
			{
				return false;
			}
			int column = (int)(px * this.ScaleX + 0.5);
			int slice = (int)(pz * this.ScaleZ + 0.5);
			if (column < 0 || column >= this.Width || slice < 0 || slice >= this.Depth)
			{
				return false;
			}
			int index = slice * this.Width + column;
			// A positive margin widens the clipped band inward by that many millimetres on both
			// sides.
			return py <= (double)this.MinDepths[index] + margin || py >= (double)this.MaxDepths[index] - margin;
		}

		public static DepthBoundsMap Build(Volume volume)
		{
			int nx = volume.VoxelCountX;
			int ny = volume.VoxelCountY;
			int nz = volume.VoxelCountZ;
			double sx = ((volume.SpacingX > 1E-09) ? volume.SpacingX : 1.0);
			double sy = ((volume.SpacingY > 1E-09) ? volume.SpacingY : 1.0);
			double sz = ((volume.SpacingZ > 1E-09) ? volume.SpacingZ : 1.0);
			int cells = nx * nz;
			DepthBoundsMap map = new DepthBoundsMap
			{
				Width = nx,
				Depth = nz,
				ScaleX = 1.0 / sx,
				ScaleZ = 1.0 / sz,
				MinDepths = new float[cells],
				MaxDepths = new float[cells]
			};
			Array.Fill(map.MinDepths, -1E+08f);
			Array.Fill(map.MaxDepths, 1E+08f);
			// Volumes that are too small for the search keep the sentinel fill and stay invalid.
			if (nx < 8 || ny < 16 || nz < 2)
			{
				return map;
			}
			short[] data = volume.Data;
			int sliceSize = nx * ny;
			// The search depth is about 36 mm worth of rows from each face. The floor of 4 stays
			// valid for Clamp only because ny >= 16 guarantees ny / 3 >= 5.
			int searchRows = Math.Clamp((int)(36.0 / sy), 4, ny / 3);
			// Only strips at both lateral edges are probed, so body tissue in the middle of the
			// slice cannot pose as the table.
			int edgeColumns = Math.Max(6, nx / 10);
			for (int z = 0; z < nz; z++)
			{
				int offset = z * sliceSize;
				int targetOffset = z * nx;
				// Each slice is searched from the bottom face into MaxDepths and from the top face
				// into MinDepths. A table can be found on either side, independently.
				FindSurface(data, offset, nx, ny, sy, searchRows, edgeColumns, fromBottom: true, map.MaxDepths, targetOffset);
				FindSurface(data, offset, nx, ny, sy, searchRows, edgeColumns, fromBottom: false, map.MinDepths, targetOffset);
			}
			int found = 0;
			int total = nx * nz;
			for (int i = 0; i < total; i++)
			{
				// The limits are compared against half the sentinel so that any real surface
				// counts. FindSurface fills a whole slice at once, so this effectively counts
				// slices with a table.
				if (map.MaxDepths[i] < 50000000f || map.MinDepths[i] > -50000000f)
				{
					found++;
				}
			}
			// The map is trusted only when more than 1/40 of the columns found a surface. For
			// example 200 slices need more than 5 with a table.
			map.IsValid = found > total / 40;
			return map;
		}

		/// <summary>
		/// The table is accepted in a slice only if every test passes. It must be a dense run
		/// 1.2–48 mm thick followed by air, seen in at least 3 probe columns on each edge. The two
		/// edge medians must agree within 4 mm. The 3 rows just inside the median must be dense
		/// across at least 60% of the width. Otherwise the slice keeps the sentinel.
		/// </summary>
		private static void FindSurface(short[] data, int offset, int width, int height, double spacing, int searchRows, int edgeColumns, bool fromBottom, float[] target, int targetOffset)
		{
			int start = (fromBottom ? (height - 1) : 0);
			int step = (fromBottom ? (-1) : 1);
			int end = (fromBottom ? (height - 1 - searchRows) : searchRows);
			int sentinel = (fromBottom ? (-1) : height);
			List<int> hits = new List<int>(16);
			List<int> ends = new List<int>(16);
			void TraceSurface(int firstColumn, int lastColumn)
			{
				// Every second column is probed to halve the cost. That is enough for a median.
				for (int x = firstColumn; x < lastColumn; x += 2)
				{
					int row;
					for (row = start; row != end + step; row += step)
					{
						if (data[offset + row * width + x] > -250)
						{
							break;
						}
					}
					// No dense voxel was found within the search band, so this column gives no
					// evidence.
					if (row == end + step)
					{
						continue;
					}
					int top = row;
					for (; row != end + step; row += step)
					{
						if (data[offset + row * width + x] <= -250)
						{
							break;
						}
					}
					// A dense run that does not end in air within the band cannot be told apart
					// from body tissue, so it is ignored.
					if (row == end + step)
					{
						continue;
					}
					double thickness = Math.Abs(top - row) * spacing;
					if (thickness < 1.2 || thickness > 48.0)
					{
						continue;
					}
					// The first air row after the dense run is recorded. The gap is then followed
					// to where material resumes, usually the patient, and that row goes into ends.
					hits.Add(row);
					int gap = row;
					while (gap != sentinel && data[offset + gap * width + x] <= -250)
					{
						gap += step;
					}
					ends.Add(gap);
				}
			}
			TraceSurface(0, edgeColumns);
			int leftCount = hits.Count;
			if (leftCount < 3)
			{
				return;
			}
			int[] left = hits.ToArray();
			Array.Sort(left);
			TraceSurface(width - edgeColumns, width);
			if (hits.Count - leftCount < 3)
			{
				return;
			}
			int[] right = hits.Skip(leftCount).ToArray();
			Array.Sort(right);
			// Edges whose medians differ by more than 4 mm suggest a tilted or absent table, so
			// the whole slice is left unclipped.
			if (Math.Abs(left[left.Length / 2] - right[right.Length / 2]) * spacing > 4.0)
			{
				return;
			}
			hits.Sort();
			int median = hits[hits.Count / 2];
			// Rows 1–3 back toward the face sit inside the dense run, so a real table shows up
			// here as a slab across most of the width.
			int row1 = Math.Clamp(median - step, 0, height - 1);
			int row2 = Math.Clamp(median - 2 * step, 0, height - 1);
			int row3 = Math.Clamp(median - 3 * step, 0, height - 1);
			int sampled = 0;
			int solid = 0;
			for (int x = 0; x < width; x += 2)
			{
				sampled++;
				if (data[offset + row1 * width + x] > -250 || data[offset + row2 * width + x] > -250 || data[offset + row3 * width + x] > -250)
				{
					solid++;
				}
			}
			if ((double)solid < (double)sampled * 0.6)
			{
				return;
			}
			ends.Sort();
			// The nearest resumption of material over all probes bounds the cut. The surface is
			// pulled back so it stays at least 10 mm plus one voxel away from that material, which
			// keeps the patient from being clipped.
			int surfaceEnd = (fromBottom ? ends[ends.Count - 1] : ends[0]);
			double surface = (double)median * spacing;
			// When the gap ran off the volume edge, the sentinel value shows that nothing follows
			// and no pull-back is needed.
			if (surfaceEnd != sentinel)
			{
				double endDepth = (double)surfaceEnd * spacing;
				surface = (fromBottom ? Math.Max(surface, endDepth + 10.0 + spacing) : Math.Min(surface, endDepth - 10.0 - spacing));
			}
			for (int x = 0; x < width; x++)
			{
				target[targetOffset + x] = (float)surface;
			}
		}
	}

	public sealed class AirMask
	{
		public double InvSpacingX = 1.0;

		public double InvSpacingY = 1.0;

		public double InvSpacingZ = 1.0;

		public byte[] Mask = Array.Empty<byte>();

		public int DimX;

		public int DimY;

		public int DimZ;

		public bool IsValid;

		/// <summary>
		/// Points outside the voxel grid count as air, so rays are never composited beyond the
		/// data.
		/// </summary>
		public bool ContainsAir(double px, double py, double pz)
		{
			if (!this.IsValid || this.Mask.Length == 0)
			{
				return false;
			}
			int x = (int)(px * this.InvSpacingX + 0.5);
			int y = (int)(py * this.InvSpacingY + 0.5);
			int z = (int)(pz * this.InvSpacingZ + 0.5);
			if (x < 0 || x >= this.DimX || y < 0 || y >= this.DimY || z < 0 || z >= this.DimZ)
			{
				return true;
			}
			return this.Mask[(z * this.DimY + y) * this.DimX + x] != 0;
		}

		public static AirMask BuildFloodAirMask(Volume volume, short threshold = -320)
		{
			int nx = volume.VoxelCountX;
			int ny = volume.VoxelCountY;
			int nz = volume.VoxelCountZ;
			AirMask result = new AirMask
			{
				DimX = nx,
				DimY = ny,
				DimZ = nz,
				InvSpacingX = 1.0 / ((volume.SpacingX > 1E-09) ? volume.SpacingX : 1.0),
				InvSpacingY = 1.0 / ((volume.SpacingY > 1E-09) ? volume.SpacingY : 1.0),
				InvSpacingZ = 1.0 / ((volume.SpacingZ > 1E-09) ? volume.SpacingZ : 1.0)
			};
			if (nx < 4 || ny < 4 || nz < 2)
			{
				return result;
			}
			short[] data = volume.Data;
			long total = (long)nx * (long)ny * nz;
			if ((long)data.Length < total)
			{
				return result;
			}
			// One byte per voxel is set to 1 where the per-slice flood reached it from the slice
			// border.
			byte[] outside = new byte[total];
			// The store callback runs in parallel for different z. Each call writes only its own
			// slice's range of outside, so the writes never overlap.
			FloodSlices(data, nx, ny, nz, threshold, delegate(int z, byte[] visited)
			{
				int offset = z * nx * ny;
				for (int i = 0; i < visited.Length; i++)
				{
					if (visited[i] != 0)
					{
						outside[offset + i] = 1;
					}
				}
			});
			result.Mask = outside;
			result.IsValid = true;
			return result;
		}

		/// <summary>
		/// This is a 4-connected 2-D flood per slice. It starts from every border voxel below the
		/// threshold and spreads through neighbours below the threshold. Air enclosed in the body
		/// is never reached. The visited and queue buffers belong to one worker thread and are
		/// reused across its slices, which is why visited is cleared first.
		/// </summary>
		private static void FloodSlices(short[] data, int width, int height, int depth, short threshold, Action<int, byte[]> store)
		{
			int sliceSize = width * height;
			Parallel.For<(byte[], int[])>(0, depth, () => (new byte[sliceSize], new int[sliceSize]), delegate(int z, ParallelLoopState _, (byte[], int[]) buffers)
			{
				byte[] visited = buffers.Item1;
				int[] queue = buffers.Item2;
				Array.Clear(visited);
				int offset = z * sliceSize;
				int head = 0;
				int count = 0;
				void Visit(int index)
				{
					if (visited[index] == 0 && data[offset + index] < threshold)
					{
						visited[index] = 1;
						// Each voxel is queued at most once because visited is set first, so a
						// queue of sliceSize entries cannot overflow.
						queue[count++] = index;
					}
				}
				for (int y = 0; y < height; y++)
				{
					Visit(y * width);
					Visit(y * width + width - 1);
				}
				for (int x = 0; x < width; x++)
				{
					Visit(x);
					Visit((height - 1) * width + x);
				}
				while (head < count)
				{
					int index = queue[head++];
					int column = index % width;
					// Column and row checks stop the flood from wrapping from one edge of the
					// slice to the opposite edge.
					if (column > 0)
					{
						Visit(index - 1);
					}
					if (column + 1 < width)
					{
						Visit(index + 1);
					}
					if (index >= width)
					{
						Visit(index - width);
					}
					if (index + width < sliceSize)
					{
						Visit(index + width);
					}
				}
				// store must consume visited before returning, because the same buffer is
				// overwritten for the thread's next slice.
				store(z, visited);
				return buffers;
			}, _ => { });
		}

		public static AirMask BuildThresholdAirMask(Volume volume, short threshold = -250, short airMax = -700)
		{
			int nx = volume.VoxelCountX;
			int ny = volume.VoxelCountY;
			int nz = volume.VoxelCountZ;
			AirMask result = new AirMask
			{
				DimX = nx,
				DimY = ny,
				DimZ = nz,
				InvSpacingX = 1.0 / ((volume.SpacingX > 1E-09) ? volume.SpacingX : 1.0),
				InvSpacingY = 1.0 / ((volume.SpacingY > 1E-09) ? volume.SpacingY : 1.0),
				InvSpacingZ = 1.0 / ((volume.SpacingZ > 1E-09) ? volume.SpacingZ : 1.0)
			};
			if (nx < 4 || ny < 4 || nz < 2)
			{
				return result;
			}
			short[] data = volume.Data;
			long total = (long)nx * (long)ny * nz;
			if ((long)data.Length < total)
			{
				return result;
			}
			byte[] seed = new byte[total];
			// Every voxel starts as masked (1).
			Array.Fill(seed, (byte)1);
			int sliceSize = nx * ny;
			FloodSlices(data, nx, ny, nz, threshold, delegate(int z, byte[] visited)
			{
				int offset = z * sliceSize;
				for (int i = 0; i < sliceSize; i++)
				{
					// A voxel is cleared only when the border flood did not reach it and it is
					// below airMax. All other voxels stay masked.
					if (visited[i] == 0 && data[offset + i] < airMax)
					{
						seed[offset + i] = 0;
					}
				}
			});
			result.Mask = seed;
			result.IsValid = true;
			return result;
		}
	}

	public sealed class DownsampledVolume
	{
		public short[] Voxels = Array.Empty<short>();

		public int Width;

		public int Height;

		public int Depth;

		public double SpacingX = 1.0;

		public double SpacingY = 1.0;

		public double SpacingZ = 1.0;

		/// <summary>
		/// When the largest axis already fits, the volume's own data array is returned without a
		/// copy, so writes to Voxels reach the volume.
		/// </summary>
		public static DownsampledVolume Downsample(Volume volume, int maxDimension = 96)
		{
			int nx = volume.VoxelCountX;
			int ny = volume.VoxelCountY;
			int nz = volume.VoxelCountZ;
			double sx = ((volume.SpacingX > 1E-09) ? volume.SpacingX : 1.0);
			double sy = ((volume.SpacingY > 1E-09) ? volume.SpacingY : 1.0);
			double sz = ((volume.SpacingZ > 1E-09) ? volume.SpacingZ : 1.0);
			int largest = Math.Max(nx, Math.Max(ny, nz));
			if (largest <= maxDimension)
			{
				return new DownsampledVolume
				{
					Voxels = volume.Data,
					Width = nx,
					Height = ny,
					Depth = nz,
					SpacingX = sx,
					SpacingY = sy,
					SpacingZ = sz
				};
			}
			// Shrinking is uniform on all axes by maxDimension / largest, and each axis keeps at
			// least 2 voxels. Example: 512 x 512 x 300 with max 96 gives 96 x 96 x 56.
			double scale = (double)maxDimension / (double)largest;
			int dstWidth = Math.Max(2, (int)Math.Round((double)nx * scale));
			int dstHeight = Math.Max(2, (int)Math.Round((double)ny * scale));
			int dstDepth = Math.Max(2, (int)Math.Round((double)nz * scale));
			short[] voxels = new short[(long)dstWidth * (long)dstHeight * dstDepth];
			int srcSliceSize = nx * ny;
			int dstSliceSize = dstWidth * dstHeight;
			// The end voxels map onto each other, so the step is (n - 1) / (m - 1). The new
			// spacing is the old spacing times this step. Example: 511 / 95 ≈ 5.38 source voxels
			// per output voxel.
			double stepX = (double)(nx - 1) / (double)(dstWidth - 1);
			double stepY = (double)(ny - 1) / (double)(dstHeight - 1);
			double stepZ = (double)(nz - 1) / (double)(dstDepth - 1);
			short[] source = volume.Data;
			Parallel.For(0, dstDepth, delegate(int z)
			{
				// Nearest-neighbour pick. The clamp guards rounding at the last output index.
				int srcZ = (int)((double)z * stepZ + 0.5);
				if (srcZ >= nz)
				{
					srcZ = nz - 1;
				}
				int srcSlice = srcZ * srcSliceSize;
				int dstSlice = z * dstSliceSize;
				for (int y = 0; y < dstHeight; y++)
				{
					int srcY = (int)((double)y * stepY + 0.5);
					if (srcY >= ny)
					{
						srcY = ny - 1;
					}
					int srcRow = srcSlice + srcY * nx;
					int dstRow = dstSlice + y * dstWidth;
					for (int x = 0; x < dstWidth; x++)
					{
						int srcX = (int)((double)x * stepX + 0.5);
						if (srcX >= nx)
						{
							srcX = nx - 1;
						}
						voxels[dstRow + x] = source[srcRow + srcX];
					}
				}
			});
			return new DownsampledVolume
			{
				Voxels = voxels,
				Width = dstWidth,
				Height = dstHeight,
				Depth = dstDepth,
				SpacingX = sx * stepX,
				SpacingY = sy * stepY,
				SpacingZ = sz * stepZ
			};
		}
	}

	public sealed class RenderRequest
	{
		public double ForwardX { get; init; }

		public double ForwardY { get; init; }

		public double ForwardZ { get; init; } = 1.0;

		public double RightX { get; init; } = 1.0;

		public double RightY { get; init; }

		public double RightZ { get; init; }

		public double UpX { get; init; }

		public double UpY { get; init; } = 1.0;

		public double UpZ { get; init; }

		public double Zoom { get; init; } = 1.0;

		public double PanU { get; init; }

		public double PanV { get; init; }

		public double WindowWidth { get; init; } = 400.0;

		public double WindowLevel { get; init; } = 40.0;

		public VolumeRenderer.Mode Mode { get; init; }

		public VolumeRenderer.Transfer Transfer { get; init; }

		public bool Shade { get; init; }

		public double StepScale { get; init; } = 1.0;

		public int OutW { get; init; } = 320;

		public int OutH { get; init; } = 320;

		public bool Interactive { get; init; }

		public bool HighQuality { get; init; }

		public CropMask[] Crops { get; init; } = Array.Empty<CropMask>();

		public DepthBoundsMap? Table { get; init; }

		public AirMask? OutsideAir { get; init; }

		public bool FlipX { get; init; }

		public bool FlipY { get; init; }

		public bool FlipZ { get; init; }

		public EmptySpaceMap? Accel { get; init; }

		public bool Adaptive { get; init; } = true;
	}

	public sealed class RenderResult
	{
		public BitmapSource Image { get; init; }

		public float[]? HounsfieldMap { get; init; }

		public int HounsfieldWidth { get; init; }

		public int HounsfieldHeight { get; init; }
	}

	public readonly struct Point2
	{
		public readonly double X;

		public readonly double Y;

		public Point2(double px, double pz)
		{
			this.X = px;
			this.Y = pz;
		}
	}

	public sealed class EmptySpaceMap
	{
		public const int BlockShift = 3;

		public const int BlockSize = 8;

		public int BlocksX;

		public int BlocksY;

		public int BlocksZ;

		public short[] CellMin = Array.Empty<short>();

		public short[] CellMax = Array.Empty<short>();

		public int[]? SkipMin;

		public int[]? SkipMax;

		public byte[]? AirMask;

		public bool HasSkip;

		public int BoundsMinX;

		public int BoundsMinY;

		public int BoundsMinZ;

		public int BoundsMaxX;

		public int BoundsMaxY;

		public int BoundsMaxZ;

		/// <summary>
		/// Building the map involves several passes. Table limits are turned into voxel rows with a
		/// 10 mm inward margin. Min/max HU is then collected per 8³ block, ignoring air-mask voxels
		/// and voxels outside the table rows. Occupied blocks give a bounding box. Finally the
		/// blocks are merged into overlapping 2x2x2 cells for the renderer.
		/// </summary>
		public static EmptySpaceMap Build(Volume volume, DepthBoundsMap? table, VolumeRenderer.AirMask? air, short threshold = -400)
		{
			int nx = volume.VoxelCountX;
			int ny = volume.VoxelCountY;
			int nz = volume.VoxelCountZ;
			EmptySpaceMap map = new EmptySpaceMap();
			// An undersized or short volume returns an empty map with HasSkip false, which
			// StoreAcceleration refuses to cache.
			if (nx < 2 || ny < 2 || nz < 2 || (long)volume.Data.Length < (long)nx * (long)ny * nz)
			{
				return map;
			}
			short[] data = volume.Data;
			int sliceSize = nx * ny;
			double sy = ((volume.SpacingY > 1E-09) ? volume.SpacingY : 1.0);
			if (table != null && table.IsValid && table.Width == nx && table.Depth == nz)
			{
				int[] rowMin = new int[nx * nz];
				int[] rowMax = new int[nx * nz];
				for (int i = 0; i < rowMin.Length; i++)
				{
					// The 10 mm margin matches IsOutsideSurfaceWithMargin in the ray-cast path.
					// Rows are clamped to -1..ny so that comparisons with y <= min or y >= max
					// still work when no surface was found.
					double low = ((double)table.MinDepths[i] + 10.0) / sy;
					double high = ((double)table.MaxDepths[i] - 10.0) / sy;
					rowMin[i] = ((low < -1.0) ? (-1) : ((low > (double)ny) ? ny : ((int)Math.Floor(low))));
					rowMax[i] = ((high > (double)ny) ? ny : ((high < -1.0) ? (-1) : ((int)Math.Ceiling(high))));
				}
				map.SkipMin = rowMin;
				map.SkipMax = rowMax;
			}
			if (air != null && air.IsValid && (long)air.Mask.Length == (long)nx * (long)ny * nz)
			{
				map.AirMask = air.Mask;
			}
			int blocksX = nx + 8 - 1 >> 3;
			int blocksY = ny + 8 - 1 >> 3;
			int blocksZ = nz + 8 - 1 >> 3;
			short[] blockMin = new short[blocksX * blocksY * blocksZ];
			short[] blockMax = new short[blocksX * blocksY * blocksZ];
			int[]? skipMin = map.SkipMin;
			int[]? skipMax = map.SkipMax;
			byte[]? airMask = map.AirMask;
			Parallel.For(0, blocksZ, delegate(int gz)
			{
				int firstZ = gz << 3;
				int lastZ = Math.Min(nz, firstZ + 8);
				short[] slabMin = new short[blocksX * blocksY];
				short[] slabMax = new short[blocksX * blocksY];
				// The fill values mean "no voxel seen". A block that keeps them has min greater
				// than max, and later stages read that as empty.
				Array.Fill(slabMin, short.MaxValue);
				Array.Fill(slabMax, short.MinValue);
				for (int z = firstZ; z < lastZ; z++)
				{
					int sliceOffset = z * sliceSize;
					int tableRow = z * nx;
					for (int y = 0; y < ny; y++)
					{
						int rowOffset = sliceOffset + y * nx;
						int blockRow = (y >> 3) * blocksX;
						for (int x = 0; x < nx; x++)
						{
							int index = rowOffset + x;
							if (airMask != null && airMask[index] != 0)
							{
								continue;
							}
							if (skipMin != null)
							{
								int cell = tableRow + x;
								if (y <= skipMin[cell] || y >= skipMax![cell])
								{
									continue;
								}
							}
							short value = data[index];
							int block = blockRow + (x >> 3);
							if (value < slabMin[block])
							{
								slabMin[block] = value;
							}
							if (value > slabMax[block])
							{
								slabMax[block] = value;
							}
						}
					}
				}
				Array.Copy(slabMin, 0, blockMin, gz * blocksX * blocksY, blocksX * blocksY);
				Array.Copy(slabMax, 0, blockMax, gz * blocksX * blocksY, blocksX * blocksY);
			});
			int minBlockX = int.MaxValue;
			int minBlockY = int.MaxValue;
			int minBlockZ = int.MaxValue;
			int maxBlockX = -1;
			int maxBlockY = -1;
			int maxBlockZ = -1;
			for (int bz = 0; bz < blocksZ; bz++)
			{
				for (int by = 0; by < blocksY; by++)
				{
					for (int bx = 0; bx < blocksX; bx++)
					{
						int block = (bz * blocksY + by) * blocksX + bx;
						// A block counts toward the bounds only when it holds a voxel above the
						// threshold (-400 by default). Blocks of pure low-density voxels shrink
						// the box.
						if (blockMax[block] > threshold && blockMin[block] <= blockMax[block])
						{
							minBlockX = Math.Min(minBlockX, bx);
							minBlockY = Math.Min(minBlockY, by);
							minBlockZ = Math.Min(minBlockZ, bz);
							maxBlockX = Math.Max(maxBlockX, bx);
							maxBlockY = Math.Max(maxBlockY, by);
							maxBlockZ = Math.Max(maxBlockZ, bz);
						}
					}
				}
			}
			if (maxBlockX >= 0)
			{
				map.HasSkip = true;
				map.BoundsMinX = minBlockX << 3;
				map.BoundsMinY = minBlockY << 3;
				map.BoundsMinZ = minBlockZ << 3;
				// Bounds are whole 8-voxel blocks clipped to the last voxel. Example: maxBlockX =
				// 12 with nx = 100 gives min(99, 103) = 99.
				map.BoundsMaxX = Math.Min(nx - 1, (maxBlockX + 1 << 3) - 1);
				map.BoundsMaxY = Math.Min(ny - 1, (maxBlockY + 1 << 3) - 1);
				map.BoundsMaxZ = Math.Min(nz - 1, (maxBlockZ + 1 << 3) - 1);
			}
			// There is one reduced cell per block start up to ceil((n - 1) / 8), because the
			// renderer clamps sample indices to n - 2.
			int reducedX = Math.Max(1, nx - 1 + 8 - 1 >> 3);
			int reducedY = Math.Max(1, ny - 1 + 8 - 1 >> 3);
			int reducedZ = Math.Max(1, nz - 1 + 8 - 1 >> 3);
			short[] reducedMin = new short[reducedX * reducedY * reducedZ];
			short[] reducedMax = new short[reducedX * reducedY * reducedZ];
			// Each cell merges blocks b and b + 1 on every axis, so the trilinear neighbours at ix
			// + 1 are covered even when ix is the last voxel of block b.
			Parallel.For(0, reducedZ, delegate(int bz)
			{
				for (int by = 0; by < reducedY; by++)
				{
					for (int bx = 0; bx < reducedX; bx++)
					{
						short low = short.MaxValue;
						short high = short.MinValue;
						for (int dz = 0; dz < 2; dz++)
						{
							int sz = bz + dz;
							if (sz >= blocksZ)
							{
								continue;
							}
							for (int dy = 0; dy < 2; dy++)
							{
								int sy2 = by + dy;
								if (sy2 >= blocksY)
								{
									continue;
								}
								for (int dx = 0; dx < 2; dx++)
								{
									int sx = bx + dx;
									if (sx < blocksX)
									{
										int block = (sz * blocksY + sy2) * blocksX + sx;
										if (blockMin[block] < low)
										{
											low = blockMin[block];
										}
										if (blockMax[block] > high)
										{
											high = blockMax[block];
										}
									}
								}
							}
						}
						int cell = (bz * reducedY + by) * reducedX + bx;
						reducedMin[cell] = low;
						reducedMax[cell] = high;
					}
				}
			});
			map.BlocksX = reducedX;
			map.BlocksY = reducedY;
			map.BlocksZ = reducedZ;
			map.CellMin = reducedMin;
			map.CellMax = reducedMax;
			return map;
		}
	}

	private struct TransferSample
	{
		public float Red;

		public float Green;

		public float Blue;

		public float Extinction;

		public bool IsSet;
	}

	[StructLayout(LayoutKind.Auto)]
	private struct SampleContext
	{
		public short[] Voxels;

		public int Width;

		public int Height;

		public int Depth;

		public int SliceSize;
	}

	private sealed class TransferTable
	{
		public float[] Red = new float[LutSize];

		public float[] Green = new float[LutSize];

		public float[] Blue = new float[LutSize];

		public float[] Opacity = new float[LutSize];

		public int[] OpaqueCount = new int[LutSize + 1];
	}

	private sealed class RayCastJob
	{
		public Func<bool>? CancelCheck;

		public int OutHeight;

		public double ViewHalfHeight;

		public double PanV2;

		public int OutWidth;

		public double ViewHalfWidth;

		public double PanU2;

		public double CenterX;

		public double AxisUX;

		public double AxisVX;

		public double DirX;

		public double RayLength;

		public double CenterY;

		public double AxisUY;

		public double AxisVY;

		public double DirY;

		public double CenterZ;

		public double AxisUZ;

		public double AxisVZ;

		public double DirZ;

		public double MinX;

		public double MaxX;

		public double MinY;

		public double MaxY;

		public double MinZ;

		public double MaxZ;

		public int MaxSteps;

		public double StepSize;

		public RenderRequest Request;

		public bool HasCrops;

		public CropMask[] Crops2;

		public DepthBoundsMap? Table2;

		public AirMask? OutsideAir2;

		public double ScaleX;

		public double ScaleY;

		public double ScaleZ;

		public int VolumeWidth;

		public int VolumeHeight;

		public int VolumeDepth;

		public short[] Voxels;

		public int SliceSize;

		public Mode RenderMode;

		public TransferSample[] ColorLut;

		public bool UseTissueFilter;

		public double IsoThreshold;

		public bool Shade2;

		public double LightX;

		public double LightY;

		public double LightZ;

		public double ViewX;

		public double ViewY;

		public double ViewZ;

		public double Attenuation;

		public byte[] Pixels;

		public float[]? HuValues;

		public double WindowMin;

		public double WindowScale;

		public Transfer TransferKind;

		internal void RenderRow(int py)
		{
			if (this.CancelCheck != null && this.CancelCheck())
			{
				return;
			}
			double v = (0.5 - ((double)py + 0.5) / (double)this.OutHeight) * 2.0 * this.ViewHalfHeight + this.PanV2;
			int rowOffset = py * this.OutWidth * 4;
			for (int px = 0; px < this.OutWidth; px++)
			{
				double u = ((double)px + 0.5) / (double)this.OutWidth - 0.5;
				u = u * 2.0 * this.ViewHalfWidth + this.PanU2;
				double startX = this.CenterX + this.AxisUX * u + this.AxisVX * v - this.DirX * this.RayLength;
				double startY = this.CenterY + this.AxisUY * u + this.AxisVY * v - this.DirY * this.RayLength;
				double startZ = this.CenterZ + this.AxisUZ * u + this.AxisVZ * v - this.DirZ * this.RayLength;
				if (!IntersectBox(startX, startY, startZ, this.DirX, this.DirY, this.DirZ, this.MinX, this.MaxX, this.MinY, this.MaxY, this.MinZ, this.MaxZ, out var tNear, out var tFar))
				{
					continue;
				}
				// A ray origin inside the box starts sampling at the origin, not behind it.
				tNear = Math.Max(tNear, 0.0);
				if (tFar <= tNear)
				{
					continue;
				}
				// At least 6 samples are taken, even across thin slivers of the box.
				int steps = Math.Min(this.MaxSteps, Math.Max(6, (int)((tFar - tNear) / this.StepSize) + 1));
				double t = tNear;
				if (this.Request.HighQuality)
				{
					// This is a hash of the pixel position. Its fractional part minus 0.5 moves
					// the start by up to half a step either way, which hides step banding in
					// high-quality renders.
					double noise = Math.Sin(((double)px * 12.9898 + (double)py * 78.233) * 43758.5453);
					t += this.StepSize * (noise - Math.Floor(noise) - 0.5);
				}
				double red = 0.0;
				double green = 0.0;
				double blue = 0.0;
				double alpha = 0.0;
				double maxValue = double.NegativeInfinity;
				double minValue = double.PositiveInfinity;
				double sum = 0.0;
				int sampleCount = 0;
				bool hit = false;
				bool done = false;
				for (int i = 0; i < steps && !done; i++, t += this.StepSize)
				{
					double x = startX + this.DirX * t;
					double y = startY + this.DirY * t;
					double z = startZ + this.DirZ * t;
					if (this.HasCrops && IsCropped(this.Crops2, x, y, z))
					{
						continue;
					}
					if (this.Table2 != null && this.Table2.IsOutsideSurfaceWithMargin(x, y, z, 10.0))
					{
						continue;
					}
					if (this.OutsideAir2 != null && this.OutsideAir2.ContainsAir(x, y, z))
					{
						continue;
					}
					double vx = x * this.ScaleX;
					double vy = y * this.ScaleY;
					double vz = z * this.ScaleZ;
					// Samples outside the voxel grid are skipped here, which keeps SampleTrilinear
					// and the indexing below inside the array.
					if (vx < 0.0 || vy < 0.0 || vz < 0.0 || vx > (double)(this.VolumeWidth - 1) || vy > (double)(this.VolumeHeight - 1) || vz > (double)(this.VolumeDepth - 1))
					{
						continue;
					}
					int ix = (int)(vx + 0.5);
					int iy = (int)(vy + 0.5);
					int iz = (int)(vz + 0.5);
					if ((uint)ix >= (uint)this.VolumeWidth || (uint)iy >= (uint)this.VolumeHeight || (uint)iz >= (uint)this.VolumeDepth)
					{
						continue;
					}
					// The ray-cast path samples the nearest voxel. Iso and Composite replace that
					// value with a trilinear one below when not interactive.
					double value = this.Voxels[iz * this.SliceSize + iy * this.VolumeWidth + ix];
					if (this.RenderMode == Mode.Composite)
					{
						// The empty-sample test uses the nearest value before smoothing, so a
						// trilinear value can still fall into a hidden LUT entry and be dropped
						// further down.
						if (!LookupSample(this.ColorLut, value).IsSet)
						{
							if (this.Request.HighQuality)
							{
								continue;
							}
							// In interactive and normal quality, a sample the transfer function
							// hides advances one extra step, so empty runs are crossed at double
							// stride. High quality keeps unit steps.
							t += this.StepSize;
							continue;
						}
						if (this.UseTissueFilter)
						{
							double smooth = SampleTrilinear(this.Voxels, this.VolumeWidth, this.VolumeHeight, this.VolumeDepth, this.SliceSize, vx, vy, vz);
							if (!double.IsNaN(smooth))
							{
								value = smooth;
							}
						}
					}
					else if (this.UseTissueFilter)
					{
						double smooth = SampleTrilinear(this.Voxels, this.VolumeWidth, this.VolumeHeight, this.VolumeDepth, this.SliceSize, vx, vy, vz);
						if (!double.IsNaN(smooth))
						{
							value = smooth;
						}
					}
					hit = true;
					if (this.RenderMode == Mode.Mip)
					{
						if (value > maxValue)
						{
							maxValue = value;
						}
					}
					else if (this.RenderMode == Mode.MinIp)
					{
						if (value < minValue)
						{
							minValue = value;
						}
					}
					else if (this.RenderMode == Mode.Average)
					{
						sum += value;
						sampleCount++;
					}
					else if (this.RenderMode == Mode.Iso)
					{
						// The first sample at or above the window level ends the ray as an opaque
						// surface. Values the LUT does not cover fall back to a fixed light tone.
						if (!(value < this.IsoThreshold))
						{
							ref TransferSample sample = ref LookupSample(this.ColorLut, value);
							double baseRed = (sample.IsSet ? sample.Red : 0.92);
							double baseGreen = (sample.IsSet ? sample.Green : 0.9);
							double baseBlue = (sample.IsSet ? sample.Blue : 0.86);
							if (this.Shade2)
							{
								Shade(this.Voxels, this.VolumeWidth, this.VolumeHeight, this.VolumeDepth, this.SliceSize, vx, vy, vz, this.ScaleX, this.ScaleY, this.ScaleZ, baseRed, baseGreen, baseBlue, this.LightX, this.LightY, this.LightZ, this.ViewX, this.ViewY, this.ViewZ, out red, out green, out blue);
							}
							else
							{
								red = baseRed;
								green = baseGreen;
								blue = baseBlue;
							}
							alpha = 1.0;
							done = true;
						}
					}
					else
					{
						ref TransferSample sample = ref LookupSample(this.ColorLut, value);
						if (!sample.IsSet)
						{
							continue;
						}
						double extinction = sample.Extinction;
						// Front-to-back compositing. Per-sample opacity is capped at 0.94, faint
						// samples below 0.006 are skipped, and the ray stops once accumulated
						// alpha passes 0.96.
						double opacity = 1.0 - Math.Exp(0.0 - extinction * this.Attenuation);
						if (opacity < 0.006)
						{
							continue;
						}
						if (opacity > 0.94)
						{
							opacity = 0.94;
						}
						double sampleRed = sample.Red;
						double sampleGreen = sample.Green;
						double sampleBlue = sample.Blue;
						if (this.Shade2 && extinction > 0.1)
						{
							Shade(this.Voxels, this.VolumeWidth, this.VolumeHeight, this.VolumeDepth, this.SliceSize, vx, vy, vz, this.ScaleX, this.ScaleY, this.ScaleZ, sampleRed, sampleGreen, sampleBlue, this.LightX, this.LightY, this.LightZ, this.ViewX, this.ViewY, this.ViewZ, out sampleRed, out sampleGreen, out sampleBlue);
						}
						double remaining = 1.0 - alpha;
						red += remaining * opacity * sampleRed;
						green += remaining * opacity * sampleGreen;
						blue += remaining * opacity * sampleBlue;
						alpha += remaining * opacity;
						if (alpha > 0.96)
						{
							done = true;
						}
					}
				}
				int pixel = rowOffset + px * 4;
				// Every pixel is opaque. Misses stay black because Pixels starts zeroed.
				this.Pixels[pixel + 3] = byte.MaxValue;
				if (this.RenderMode == Mode.Mip)
				{
					if (hit && !double.IsNegativeInfinity(maxValue))
					{
						if (this.HuValues != null)
						{
							this.HuValues[py * this.OutWidth + px] = (float)maxValue;
						}
						MapWindowed(maxValue, this.WindowMin, this.WindowScale, this.TransferKind, out this.Pixels[pixel], out this.Pixels[pixel + 1], out this.Pixels[pixel + 2]);
					}
				}
				else if (this.RenderMode == Mode.MinIp)
				{
					if (hit && !double.IsPositiveInfinity(minValue))
					{
						if (this.HuValues != null)
						{
							this.HuValues[py * this.OutWidth + px] = (float)minValue;
						}
						MapWindowed(minValue, this.WindowMin, this.WindowScale, this.TransferKind, out this.Pixels[pixel], out this.Pixels[pixel + 1], out this.Pixels[pixel + 2]);
					}
				}
				else if (this.RenderMode == Mode.Average)
				{
					if (sampleCount > 0)
					{
						double mean = sum / (double)sampleCount;
						if (this.HuValues != null)
						{
							this.HuValues[py * this.OutWidth + px] = (float)mean;
						}
						MapWindowed(mean, this.WindowMin, this.WindowScale, this.TransferKind, out this.Pixels[pixel], out this.Pixels[pixel + 1], out this.Pixels[pixel + 2]);
					}
				}
				else if (hit && alpha > 0.0)
				{
					// The byte order is B, G, R to match Bgr32.
					this.Pixels[pixel] = ToByte(blue);
					this.Pixels[pixel + 1] = ToByte(green);
					this.Pixels[pixel + 2] = ToByte(red);
				}
			}
		}
	}

	private sealed class ShadedRenderJob
	{
		public int StopFlag;

		public Func<bool>? CancelCheck;

		public short[] Voxels;

		public int OutHeight;

		public double ViewHalfHeight;

		public RenderRequest Request;

		public int OutWidth;

		public double ViewHalfWidth;

		public double CenterX;

		public double AxisUX;

		public double AxisVX;

		public double DirX;

		public double RayLength;

		public double CenterY;

		public double AxisUY;

		public double AxisVY;

		public double DirY;

		public double CenterZ;

		public double AxisUZ;

		public double AxisVZ;

		public double DirZ;

		public double MinX;

		public double MaxX;

		public double MinY;

		public double MaxY;

		public double MinZ;

		public double MaxZ;

		public double StepLength;

		public double SpacingX;

		public double SpacingY;

		public double SpacingZ;

		public bool Adaptive2;

		public int Width;

		public int Height;

		public int Depth;

		public int SkipSliceStride;

		public int SkipRowStride;

		public byte[] EmptyBlocks;

		public float StepX;

		public float InvStepX;

		public float StepY;

		public float InvStepY;

		public float StepZ;

		public float InvStepZ;

		public int VoxelsPerSlice;

		public TransferTable TransferTable;

		public int[]? ClipMinDepths;

		public int[]? ClipMaxDepths;

		public byte[]? ExcludeMask;

		public bool HasCrops;

		public CropMask[] Crops3;

		public bool ShadeEnabled;

		public float GradScaleX;

		public float GradScaleY;

		public float GradScaleZ;

		public float ViewX;

		public float ViewY;

		public float ViewZ;

		public float LightX;

		public float LightY;

		public float LightZ;

		public float HalfX;

		public float HalfY;

		public float HalfZ;

		public byte[] Pixels;

		internal void RenderRow(int py, ParallelLoopState state)
		{
			// Once any row has seen cancellation, the others return at once. StopFlag is read
			// without a lock, so a row may still run one extra pass.
			if (this.StopFlag != 0)
			{
				return;
			}
			if (this.CancelCheck != null && this.CancelCheck())
			{
				this.StopFlag = 1;
				state.Stop();
				return;
			}
			ref short voxels = ref MemoryMarshal.GetArrayDataReference(this.Voxels);
			double v = (0.5 - ((double)py + 0.5) / (double)this.OutHeight) * 2.0 * this.ViewHalfHeight + this.Request.PanV;
			int rowOffset = py * this.OutWidth * 4;
			for (int px = 0; px < this.OutWidth; px++)
			{
				double u = ((double)px + 0.5) / (double)this.OutWidth - 0.5;
				u = u * 2.0 * this.ViewHalfWidth + this.Request.PanU;
				double startX = this.CenterX + this.AxisUX * u + this.AxisVX * v - this.DirX * this.RayLength;
				double startY = this.CenterY + this.AxisUY * u + this.AxisVY * v - this.DirY * this.RayLength;
				double startZ = this.CenterZ + this.AxisUZ * u + this.AxisVZ * v - this.DirZ * this.RayLength;
				if (!IntersectBox(startX, startY, startZ, this.DirX, this.DirY, this.DirZ, this.MinX, this.MaxX, this.MinY, this.MaxY, this.MinZ, this.MaxZ, out var tNear, out var tFar))
				{
					continue;
				}
				if (tNear < 0.0)
				{
					tNear = 0.0;
				}
				if (tFar <= tNear)
				{
					continue;
				}
				// This gives each pixel a start offset in [0, 1) of a step that differs from its
				// neighbours. It trades the ring-shaped banding of fixed sampling planes for fine
				// noise. px and py are never negative, so the remainders stay non-negative.
				double jitter = 52.9829189 * ((0.06711056 * (double)px + 0.00583715 * (double)py) % 1.0) % 1.0;
				double t = tNear + jitter * this.StepLength;
				// The step count is measured from the jittered start.
				int steps = (int)((tFar - t) / this.StepLength) + 1;
				float x = (float)((startX + this.DirX * t) / this.SpacingX);
				float y = (float)((startY + this.DirY * t) / this.SpacingY);
				float z = (float)((startZ + this.DirZ * t) / this.SpacingZ);
				float red = 0f;
				float green = 0f;
				float blue = 0f;
				float alpha = 0f;
				int stride = 1;
				for (int i = 0; i < steps; i += stride, x += this.StepX * (float)stride, y += this.StepY * (float)stride, z += this.StepZ * (float)stride)
				{
					// The stride is reset at the top of every step because the empty-block jump
					// and the opacity test below both overwrite it.
					stride = ((!this.Adaptive2) ? 1 : 2);
					int ix = (int)x;
					int iy = (int)y;
					int iz = (int)z;
					if (ix > this.Width - 2)
					{
						ix = this.Width - 2;
					}
					if (iy > this.Height - 2)
					{
						iy = this.Height - 2;
					}
					if (iz > this.Depth - 2)
					{
						iz = this.Depth - 2;
					}
					if (ix < 0)
					{
						ix = 0;
					}
					if (iy < 0)
					{
						iy = 0;
					}
					if (iz < 0)
					{
						iz = 0;
					}
					// EmptyBlocks is indexed with the reduced-grid strides of EmptySpaceMap. Each
					// reduced cell spans 2x2x2 original blocks starting at block (ix>>3), so it
					// covers voxels ix..ix+1 for every ix it is reached by. A zero entry means no
					// voxel in that footprint maps to a nonzero opacity, and the sample is
					// skipped.
					int block = (iz >> 3) * this.SkipSliceStride + (iy >> 3) * this.SkipRowStride + (ix >> 3);
					if (this.EmptyBlocks[block] == 0)
					{
						float distance = float.MaxValue;
						int blockX = ix >> 3 << 3;
						int blockY = iy >> 3 << 3;
						int blockZ = iz >> 3 << 3;
						if (this.StepX > 0f)
						{
							distance = Math.Min(distance, ((float)(blockX + 8) - x) * this.InvStepX);
						}
						else if (this.StepX < 0f)
						{
							distance = Math.Min(distance, ((float)blockX - x) * this.InvStepX);
						}
						if (this.StepY > 0f)
						{
							distance = Math.Min(distance, ((float)(blockY + 8) - y) * this.InvStepY);
						}
						else if (this.StepY < 0f)
						{
							distance = Math.Min(distance, ((float)blockY - y) * this.InvStepY);
						}
						if (this.StepZ > 0f)
						{
							distance = Math.Min(distance, ((float)(blockZ + 8) - z) * this.InvStepZ);
						}
						else if (this.StepZ < 0f)
						{
							distance = Math.Min(distance, ((float)blockZ - z) * this.InvStepZ);
						}
						// The block under this sample holds nothing the transfer table can show,
						// so the ray jumps to the block's far face. The distance is in steps: the
						// gap to the next 8-voxel boundary along each axis, divided by the
						// per-step move on that axis, with the smallest axis winning. The +1
						// guarantees progress even when the sample already sits on the boundary.
						// Capping at steps means the jump can end the ray but never overflow.
						// Example: x = 13.2, StepX = 0.5, positive direction gives (16 - 13.2) /
						// 0.5 = 5.6, so the stride is 6.
						stride = ((distance >= (float)steps) ? steps : ((int)distance)) + 1;
						continue;
					}
					float fx = x - (float)ix;
					float fy = y - (float)iy;
					float fz = z - (float)iz;
					int index = iz * this.VoxelsPerSlice + iy * this.Width + ix;
					// The LUT index is the rounded trilinear HU minus -1024, clamped to the table
					// ends.
					int lutIndex = (int)(Trilinear(ref voxels, index, this.Width, this.VoxelsPerSlice, fx, fy, fz) + 0.5f) - MinHu;
					if ((uint)lutIndex >= (uint)LutSize)
					{
						lutIndex = ((lutIndex < 0) ? 0 : (LutSize - 1));
					}
					float opacity = this.TransferTable.Opacity[lutIndex];
					if (opacity <= 0f)
					{
						continue;
					}
					// Clearly visible material drops back to unit steps, so surfaces are not
					// undersampled after the stride was doubled.
					if (opacity >= FullStepOpacity)
					{
						stride = 1;
					}
					int rx = (int)(x + 0.5f);
					int ry = (int)(y + 0.5f);
					int rz = (int)(z + 0.5f);
					if (rx >= this.Width)
					{
						rx = this.Width - 1;
					}
					if (ry >= this.Height)
					{
						ry = this.Height - 1;
					}
					if (rz >= this.Depth)
					{
						rz = this.Depth - 1;
					}
					// Table and air-mask clipping use the nearest voxel. The table rows include
					// the 10 mm margin from EmptySpaceMap.Build.
					if (this.ClipMinDepths != null)
					{
						int column = rz * this.Width + rx;
						if (ry <= this.ClipMinDepths[column] || ry >= this.ClipMaxDepths![column])
						{
							continue;
						}
					}
					if (this.ExcludeMask != null && this.ExcludeMask[rz * this.VoxelsPerSlice + ry * this.Width + rx] != 0)
					{
						continue;
					}
					if (this.HasCrops && IsCropped(this.Crops3, (double)x * this.SpacingX, (double)y * this.SpacingY, (double)z * this.SpacingZ))
					{
						continue;
					}
					if (stride == 2)
					{
						// With a double stride one sample stands for two steps, so the opacity is
						// composited twice: 1 - (1 - a)^2 = a(2 - a). Example: 0.3 becomes 0.51.
						opacity *= 2f - opacity;
					}
					// Contributions this small no longer change the pixel visibly, so shading is
					// skipped for them.
					if ((1f - alpha) * opacity < 0.0015f)
					{
						continue;
					}
					float sampleRed = this.TransferTable.Red[lutIndex];
					float sampleGreen = this.TransferTable.Green[lutIndex];
					float sampleBlue = this.TransferTable.Blue[lutIndex];
					if (this.ShadeEnabled)
					{
						// Central differences two voxels apart, times 0.5 / spacing, give the
						// gradient in HU per millimetre.
						float gx = (SampleClamped(ref voxels, this.Width, this.Height, this.Depth, this.VoxelsPerSlice, x + 1f, y, z) - SampleClamped(ref voxels, this.Width, this.Height, this.Depth, this.VoxelsPerSlice, x - 1f, y, z)) * this.GradScaleX;
						float gy = (SampleClamped(ref voxels, this.Width, this.Height, this.Depth, this.VoxelsPerSlice, x, y + 1f, z) - SampleClamped(ref voxels, this.Width, this.Height, this.Depth, this.VoxelsPerSlice, x, y - 1f, z)) * this.GradScaleY;
						float gz = (SampleClamped(ref voxels, this.Width, this.Height, this.Depth, this.VoxelsPerSlice, x, y, z + 1f) - SampleClamped(ref voxels, this.Width, this.Height, this.Depth, this.VoxelsPerSlice, x, y, z - 1f)) * this.GradScaleZ;
						float gradient = MathF.Sqrt(gx * gx + gy * gy + gz * gz);
						if (gradient > 0.001f)
						{
							// The normal points down the gradient. It is flipped toward the viewer
							// so back faces are lit too.
							float inverse = -1f / gradient;
							float normalX = gx * inverse;
							float normalY = gy * inverse;
							float normalZ = gz * inverse;
							if (normalX * this.ViewX + normalY * this.ViewY + normalZ * this.ViewZ < 0f)
							{
								normalX = -normalX;
								normalY = -normalY;
								normalZ = -normalZ;
							}
							float diffuse = normalX * this.LightX + normalY * this.LightY + normalZ * this.LightZ;
							if (diffuse < 0f)
							{
								diffuse = 0f;
							}
							float highlight = normalX * this.HalfX + normalY * this.HalfY + normalZ * this.HalfZ;
							if (highlight < 0f)
							{
								highlight = 0f;
							}
							// The specular term is the highlight to the 16th power.
							float specular = highlight * highlight;
							specular *= specular;
							specular *= specular;
							specular *= specular;
							// Edge strength saturates at 60 HU/mm. Flat interiors keep only 55% of
							// their opacity, which makes boundaries stand out.
							float edge = gradient * 0.016666668f;
							if (edge > 1f)
							{
								edge = 1f;
							}
							float lit = 0.3f + 0.78f * diffuse;
							float gloss = 0.2f * edge;
							sampleRed = sampleRed * lit + specular * gloss;
							sampleGreen = sampleGreen * lit + specular * gloss;
							sampleBlue = sampleBlue * lit + specular * gloss;
							opacity *= 0.55f + 0.45f * edge;
						}
						else
						{
							sampleRed *= 0.3f;
							sampleGreen *= 0.3f;
							sampleBlue *= 0.3f;
							opacity *= 0.55f;
						}
					}
					float weight = (1f - alpha) * opacity;
					red += weight * sampleRed;
					green += weight * sampleGreen;
					blue += weight * sampleBlue;
					alpha += weight;
					// The ray ends once alpha passes 0.985. The rest could not change the byte
					// value much.
					if (alpha > 0.985f)
					{
						break;
					}
				}
				// Pixels that gathered no alpha are left at zero, which is black in Bgr32.
				if (!(alpha <= 0f))
				{
					int pixel = rowOffset + px * 4;
					this.Pixels[pixel] = ToByte(blue);
					this.Pixels[pixel + 1] = ToByte(green);
					this.Pixels[pixel + 2] = ToByte(red);
					this.Pixels[pixel + 3] = byte.MaxValue;
				}
			}
		}
	}

	private const int MinHu = -1024;

	/// <summary>
	/// The LUT covers -1024..4095 HU, one entry per HU.
	/// </summary>
	private const int LutSize = 5120;

	private const float MinOpacity = 0.004f;

	private const float FullStepOpacity = 0.05f;

	private static readonly double[][] BoneRamp = new double[4][]
	{
		new double[5] { 0.0, 0.72, 0.56, 0.4, 0.0 },
		new double[5] { 0.12, 0.8, 0.66, 0.5, 0.25 },
		new double[5] { 0.4, 0.92, 0.86, 0.74, 0.7 },
		new double[5] { 1.0, 0.98, 0.96, 0.92, 1.2 }
	};

	private static readonly double[][] AngioRamp = new double[6][]
	{
		new double[5] { 0.0, 0.62, 0.08, 0.06, 0.0 },
		new double[5] { 0.08, 0.8, 0.12, 0.09, 0.3 },
		new double[5] { 0.45, 0.94, 0.22, 0.15, 0.42 },
		new double[5] { 0.7, 0.94, 0.7, 0.56, 0.36 },
		new double[5] { 0.95, 0.92, 0.88, 0.78, 0.4 },
		new double[5] { 3.0, 0.97, 0.95, 0.9, 0.55 }
	};

	private static readonly double[][] DefaultRamp = new double[8][]
	{
		new double[5] { 0.0, 0.88, 0.78, 0.6, 0.0 },
		new double[5] { 0.12, 0.9, 0.8, 0.62, 0.015 },
		new double[5] { 0.3, 0.86, 0.62, 0.52, 0.04 },
		new double[5] { 0.45, 0.8, 0.44, 0.38, 0.1 },
		new double[5] { 0.6, 0.8, 0.4, 0.34, 0.16 },
		new double[5] { 0.85, 0.88, 0.5, 0.4, 0.32 },
		new double[5] { 1.0, 0.92, 0.84, 0.72, 0.6 },
		new double[5] { 1.6, 0.97, 0.95, 0.9, 1.0 }
	};

	private static readonly ConditionalWeakTable<Volume, EmptySpaceMap> AccelerationCache = new ConditionalWeakTable<Volume, EmptySpaceMap>();

	public static void GetVolumeBounds(Volume volume, out double minX, out double minY, out double minZ, out double maxX, out double maxY, out double maxZ, out double centerX, out double centerY, out double centerZ, out double radius)
	{
		int nx = volume.VoxelCountX;
		int ny = volume.VoxelCountY;
		int nz = volume.VoxelCountZ;
		double sx = ((volume.SpacingX > 1E-09) ? volume.SpacingX : 1.0);
		double sy = ((volume.SpacingY > 1E-09) ? volume.SpacingY : 1.0);
		double sz = ((volume.SpacingZ > 1E-09) ? volume.SpacingZ : 1.0);
		minX = 0.0;
		minY = 0.0;
		minZ = 0.0;
		maxX = (double)(nx - 1) * sx;
		maxY = (double)(ny - 1) * sy;
		maxZ = (double)(nz - 1) * sz;
		if (volume.CropEnabled)
		{
			minX = Math.Max(0.0, volume.CropMinX) * sx;
			minY = Math.Max(0.0, volume.CropMinY) * sy;
			minZ = Math.Max(0.0, volume.CropMinZ) * sz;
			maxX = Math.Min((double)(nx - 1), volume.CropMaxX) * sx;
			maxY = Math.Min((double)(ny - 1), volume.CropMaxY) * sy;
			maxZ = Math.Min((double)(nz - 1), volume.CropMaxZ) * sz;
			// A crop with max at or below min is widened to one voxel, so the box never has zero
			// or negative extent.
			if (maxX <= minX)
			{
				maxX = minX + sx;
			}
			if (maxY <= minY)
			{
				maxY = minY + sy;
			}
			if (maxZ <= minZ)
			{
				maxZ = minZ + sz;
			}
		}
		// A cached acceleration map shrinks the bounds to the occupied blocks. This narrows the
		// ray range and the view radius.
		if (TryGetAcceleration(volume, out var accel) && accel != null)
		{
			minX = Math.Max(minX, (double)accel.BoundsMinX * sx);
			maxX = Math.Min(maxX, (double)accel.BoundsMaxX * sx);
			minY = Math.Max(minY, (double)accel.BoundsMinY * sy);
			maxY = Math.Min(maxY, (double)accel.BoundsMaxY * sy);
			minZ = Math.Max(minZ, (double)accel.BoundsMinZ * sz);
			maxZ = Math.Min(maxZ, (double)accel.BoundsMaxZ * sz);
			if (maxX <= minX)
			{
				maxX = minX + sx;
			}
			if (maxY <= minY)
			{
				maxY = minY + sy;
			}
			if (maxZ <= minZ)
			{
				maxZ = minZ + sz;
			}
		}
		centerX = 0.5 * (minX + maxX);
		centerY = 0.5 * (minY + maxY);
		centerZ = 0.5 * (minZ + maxZ);
		double extentX = maxX - minX;
		double extentY = maxY - minY;
		double extentZ = maxZ - minZ;
		// The radius is half the box diagonal. Example: a 200 x 100 x 200 mm box gives 150. The
		// floor of 1 keeps view scaling finite.
		radius = 0.5 * Math.Sqrt(extentX * extentX + extentY * extentY + extentZ * extentZ);
		if (radius < 1E-06)
		{
			radius = 1.0;
		}
	}

	public static void GetViewExtents(Volume volume, double rightX, double rightY, double rightZ, double upX, double upY, double upZ, double zoom, double width, double height, out double halfWidth, out double halfHeight)
	{
		GetVolumeBounds(volume, out _, out _, out _, out _, out _, out _, out _, out _, out _, out var radius);
		zoom = Math.Clamp(zoom, 0.25, 8.0);
		width = Math.Max(16.0, width);
		height = Math.Max(16.0, height);
		// The shorter output side spans 2.16 radii divided by zoom, with at least 1 mm in view.
		// Example: radius 100, zoom 1, 320 x 480 gives 216 / 320 = 0.675 mm per pixel, so
		// halfWidth = 108 and halfHeight = 162.
		double unitsPerPixel = Math.Max(1.0, radius * 2.16 / zoom) / Math.Min(width, height);
		halfWidth = unitsPerPixel * width * 0.5;
		halfHeight = unitsPerPixel * height * 0.5;
	}

	private static void GetClipBox(Volume volume, out double minX, out double minY, out double minZ, out double maxX, out double maxY, out double maxZ)
	{
		int nx = volume.VoxelCountX;
		int ny = volume.VoxelCountY;
		int nz = volume.VoxelCountZ;
		double sx = ((volume.SpacingX > 1E-09) ? volume.SpacingX : 1.0);
		double sy = ((volume.SpacingY > 1E-09) ? volume.SpacingY : 1.0);
		double sz = ((volume.SpacingZ > 1E-09) ? volume.SpacingZ : 1.0);
		minX = 0.0;
		minY = 0.0;
		minZ = 0.0;
		// The box stops 0.001 voxel short of the last index so that the +1 trilinear neighbour
		// always exists.
		maxX = ((double)(nx - 1) - 0.001) * sx;
		maxY = ((double)(ny - 1) - 0.001) * sy;
		maxZ = ((double)(nz - 1) - 0.001) * sz;
		if (volume.CropEnabled)
		{
			minX = Math.Max(minX, volume.CropMinX * sx);
			maxX = Math.Min(maxX, volume.CropMaxX * sx);
			minY = Math.Max(minY, volume.CropMinY * sy);
			maxY = Math.Min(maxY, volume.CropMaxY * sy);
			minZ = Math.Max(minZ, volume.CropMinZ * sz);
			maxZ = Math.Min(maxZ, volume.CropMaxZ * sz);
		}
	}

	/// <summary>
	/// This function has no bounds checks. index + sliceStride + rowStride + 1 must lie inside the
	/// array, which callers ensure by keeping each integer coordinate at most n - 2.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static float Trilinear(ref short voxels, int index, int rowStride, int sliceStride, float fx, float fy, float fz)
	{
		float v000 = Unsafe.Add(ref voxels, index);
		float v100 = Unsafe.Add(ref voxels, index + 1);
		float v010 = Unsafe.Add(ref voxels, index + rowStride);
		float v110 = Unsafe.Add(ref voxels, index + rowStride + 1);
		int next = index + sliceStride;
		float v001 = Unsafe.Add(ref voxels, next);
		float v101 = Unsafe.Add(ref voxels, next + 1);
		float v011 = Unsafe.Add(ref voxels, next + rowStride);
		float v111 = Unsafe.Add(ref voxels, next + rowStride + 1);
		float a = v000 + (v100 - v000) * fx;
		float b = v010 + (v110 - v010) * fx;
		float c = v001 + (v101 - v001) * fx;
		float d = v011 + (v111 - v011) * fx;
		float near = a + (b - a) * fy;
		float far = c + (d - c) * fy;
		return near + (far - near) * fz;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static float SampleClamped(ref short voxels, int width, int height, int depth, int sliceSize, float x, float y, float z)
	{
		// The 1.001 margin keeps the integer part at most n - 2 for Trilinear.
		float limitX = (float)width - 1.001f;
		float limitY = (float)height - 1.001f;
		float limitZ = (float)depth - 1.001f;
		if (x < 0f)
		{
			x = 0f;
		}
		else if (x > limitX)
		{
			x = limitX;
		}
		if (y < 0f)
		{
			y = 0f;
		}
		else if (y > limitY)
		{
			y = limitY;
		}
		if (z < 0f)
		{
			z = 0f;
		}
		else if (z > limitZ)
		{
			z = limitZ;
		}
		int ix = (int)x;
		int iy = (int)y;
		int iz = (int)z;
		return Trilinear(ref voxels, iz * sliceSize + iy * width + ix, width, sliceSize, x - (float)ix, y - (float)iy, z - (float)iz);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private static byte ToByte(float value)
	{
		if (value <= 0f)
		{
			return 0;
		}
		if (value >= 1f)
		{
			return byte.MaxValue;
		}
		return (byte)(value * 255f + 0.5f);
	}

	private static double SampleAt(double x, double y, double z, ref SampleContext context)
	{
		double value = SampleTrilinear(context.Voxels, context.Width, context.Height, context.Depth, context.SliceSize, x, y, z);
		if (!double.IsNaN(value))
		{
			return value;
		}
		return SampleNearest(context.Voxels, context.Width, context.Height, context.Depth, context.SliceSize, x, y, z);
	}

	/// <summary>
	/// Non-finite pixels stay black. Finite ones are windowed to 0..1, then square-rooted, which
	/// brightens the dark end. Example: a quarter of the window shows at 50% grey.
	/// </summary>
	public static BitmapSource MapSliceToImage(float[] image, int width, int height, double windowWidth, double windowLevel, Transfer transfer = Transfer.Gray)
	{
		width = Math.Max(1, width);
		height = Math.Max(1, height);
		byte[] pixels = new byte[width * height * 4];
		// The window is at least 1 HU wide.
		double low = windowLevel - Math.Max(1.0, windowWidth) * 0.5;
		double scale = 1.0 / Math.Max(1E-06, Math.Max(1.0, windowWidth));
		for (int i = 0; i < width * height; i++)
		{
			float value = image[i];
			int pixel = i * 4;
			pixels[pixel + 3] = byte.MaxValue;
			if (!float.IsInfinity(value) && !float.IsNaN(value))
			{
				double gray = ((double)value - low) * scale;
				if (gray < 0.0)
				{
					gray = 0.0;
				}
				if (gray > 1.0)
				{
					gray = 1.0;
				}
				gray = Math.Sqrt(gray);
				MapGray(transfer, gray, out pixels[pixel], out pixels[pixel + 1], out pixels[pixel + 2]);
			}
		}
		return CreateBitmap(pixels, width, height);
	}

	public static RenderResult? RenderVolume(Volume vol, RenderRequest req, DownsampledVolume? accel = null, Func<bool>? stale = null)
	{
		RayCastJob job = new RayCastJob
		{
			CancelCheck = stale,
			Request = req
		};
		if (job.Request.Mode == Mode.Composite && job.Request.Accel != null)
		{
			return RenderShaded(vol, job.Request, job.Request.Accel, job.CancelCheck);
		}
		job.OutWidth = Math.Clamp(job.Request.OutW, 48, job.Request.HighQuality ? 1280 : 896);
		job.OutHeight = Math.Clamp(job.Request.OutH, 48, job.Request.HighQuality ? 1280 : 896);
		job.Voxels = vol.Data;
		job.VolumeWidth = vol.VoxelCountX;
		job.VolumeHeight = vol.VoxelCountY;
		job.VolumeDepth = vol.VoxelCountZ;
		double sx = ((vol.SpacingX > 1E-09) ? vol.SpacingX : 1.0);
		double sy = ((vol.SpacingY > 1E-09) ? vol.SpacingY : 1.0);
		double sz = ((vol.SpacingZ > 1E-09) ? vol.SpacingZ : 1.0);
		// A volume too small to interpolate, or with a short data array, yields a black image
		// rather than an exception.
		if (job.VolumeWidth < 2 || job.VolumeHeight < 2 || job.VolumeDepth < 2 || (long)job.Voxels.Length < (long)job.VolumeWidth * (long)job.VolumeHeight * job.VolumeDepth)
		{
			return new RenderResult
			{
				Image = CreateBitmap(new byte[job.OutWidth * job.OutHeight * 4], job.OutWidth, job.OutHeight)
			};
		}
		GetVolumeBounds(vol, out job.MinX, out job.MinY, out job.MinZ, out job.MaxX, out job.MaxY, out job.MaxZ, out job.CenterX, out job.CenterY, out job.CenterZ, out var radius);
		job.DirX = job.Request.ForwardX;
		job.DirY = job.Request.ForwardY;
		job.DirZ = job.Request.ForwardZ;
		job.AxisUX = job.Request.RightX;
		job.AxisUY = job.Request.RightY;
		job.AxisUZ = job.Request.RightZ;
		job.AxisVX = job.Request.UpX;
		job.AxisVY = job.Request.UpY;
		job.AxisVZ = job.Request.UpZ;
		// The camera basis is rebuilt orthonormal. Right loses its component along forward, and up
		// is recomputed as right × forward, so the requested up only matters through the defaults.
		Normalize(ref job.DirX, ref job.DirY, ref job.DirZ);
		double dot = job.AxisUX * job.DirX + job.AxisUY * job.DirY + job.AxisUZ * job.DirZ;
		job.AxisUX -= job.DirX * dot;
		job.AxisUY -= job.DirY * dot;
		job.AxisUZ -= job.DirZ * dot;
		Normalize(ref job.AxisUX, ref job.AxisUY, ref job.AxisUZ);
		job.AxisVX = job.AxisUY * job.DirZ - job.AxisUZ * job.DirY;
		job.AxisVY = job.AxisUZ * job.DirX - job.AxisUX * job.DirZ;
		job.AxisVZ = job.AxisUX * job.DirY - job.AxisUY * job.DirX;
		Normalize(ref job.AxisVX, ref job.AxisVY, ref job.AxisVZ);
		// A flip negates one world component of all three axes, which mirrors the view along that
		// axis.
		if (job.Request.FlipX)
		{
			job.DirX = 0.0 - job.DirX;
			job.AxisUX = 0.0 - job.AxisUX;
			job.AxisVX = 0.0 - job.AxisVX;
		}
		if (job.Request.FlipY)
		{
			job.DirY = 0.0 - job.DirY;
			job.AxisUY = 0.0 - job.AxisUY;
			job.AxisVY = 0.0 - job.AxisVY;
		}
		if (job.Request.FlipZ)
		{
			job.DirZ = 0.0 - job.DirZ;
			job.AxisUZ = 0.0 - job.AxisUZ;
			job.AxisVZ = 0.0 - job.AxisVZ;
		}
		double zoom = Math.Clamp(job.Request.Zoom, 0.25, 8.0);
		GetViewExtents(vol, job.AxisUX, job.AxisUY, job.AxisUZ, job.AxisVX, job.AxisVY, job.AxisVZ, zoom, job.OutWidth, job.OutHeight, out job.ViewHalfWidth, out job.ViewHalfHeight);
		// Rays start this far behind the view plane, so the whole bounding sphere and the visible
		// window lie ahead of every ray origin.
		job.RayLength = Math.Max(radius, Math.Max(job.ViewHalfWidth, job.ViewHalfHeight)) * 1.2;
		double minSpacing = Math.Min(sx, Math.Min(sy, sz));
		if (minSpacing < 1E-06)
		{
			minSpacing = 1.0;
		}
		// The step scale doubles as the per-sample attenuation, so opacity over a given distance
		// stays roughly independent of the step length.
		job.Attenuation = Math.Clamp(job.Request.StepScale, 0.4, 4.5);
		job.StepSize = minSpacing * job.Attenuation;
		// The sample count is about 2.4 radii divided by the step, plus 8. Interactive renders are
		// held to 100–380 samples, others to 64–640, or 1280 in high quality.
		job.MaxSteps = ((!job.Request.Interactive) ? ((int)Math.Clamp(radius * 2.4 / job.StepSize + 8.0, 64.0, job.Request.HighQuality ? 1280 : 640)) : ((int)Math.Clamp(radius * 2.4 / job.StepSize + 8.0, 100.0, 380.0)));
		double windowWidth = Math.Max(1.0, job.Request.WindowWidth);
		job.IsoThreshold = job.Request.WindowLevel;
		job.WindowMin = job.IsoThreshold - windowWidth * 0.5;
		double windowMax = job.IsoThreshold + windowWidth * 0.5;
		// The window span is at least 1 HU, which keeps WindowScale finite.
		if (Math.Abs(windowMax - job.WindowMin) < 1.0)
		{
			windowMax = job.WindowMin + 1.0;
		}
		job.WindowScale = 1.0 / (windowMax - job.WindowMin);
		job.SliceSize = job.VolumeWidth * job.VolumeHeight;
		job.ScaleX = 1.0 / sx;
		job.ScaleY = 1.0 / sy;
		job.ScaleZ = 1.0 / sz;
		job.RenderMode = job.Request.Mode;
		job.TransferKind = job.Request.Transfer;
		bool interactive = job.Request.Interactive;
		// Shading and trilinear smoothing are dropped in interactive renders to keep them fast.
		job.Shade2 = job.Request.Shade && !interactive && (job.RenderMode == Mode.Composite || job.RenderMode == Mode.Iso);
		job.UseTissueFilter = !interactive && (job.RenderMode == Mode.Iso || job.RenderMode == Mode.Composite);
		job.PanU2 = job.Request.PanU;
		job.PanV2 = job.Request.PanV;
		job.Crops2 = job.Request.Crops ?? Array.Empty<CropMask>();
		job.HasCrops = job.Crops2.Length != 0;
		// Table clipping is likewise skipped in interactive renders. An invalid table is treated
		// as absent.
		DepthBoundsMap? table = null;
		if (!interactive)
		{
			DepthBoundsMap? candidate = job.Request.Table;
			if (candidate != null && candidate.IsValid)
			{
				table = candidate;
			}
		}
		job.Table2 = table;
		job.OutsideAir2 = ((job.Request.OutsideAir != null && job.Request.OutsideAir.IsValid) ? job.Request.OutsideAir : null);
		job.HuValues = ((job.RenderMode == Mode.Mip || job.RenderMode == Mode.MinIp || job.RenderMode == Mode.Average) ? new float[job.OutWidth * job.OutHeight] : null);
		if (job.HuValues != null)
		{
			// Pixels whose rays miss or sample nothing keep -infinity, so callers can tell "no
			// data" from a real HU value.
			for (int i = 0; i < job.HuValues.Length; i++)
			{
				job.HuValues[i] = float.NegativeInfinity;
			}
		}
		job.ColorLut = ((job.RenderMode == Mode.Composite || job.RenderMode == Mode.Iso) ? BuildColorLut(job.TransferKind, job.WindowMin, windowMax) : Array.Empty<TransferSample>());
		// The light is fixed relative to the camera: from the upper left and slightly toward the
		// viewer.
		job.LightX = -0.35 * job.AxisUX + 0.72 * job.AxisVX - 0.55 * job.DirX;
		job.LightY = -0.35 * job.AxisUY + 0.72 * job.AxisVY - 0.55 * job.DirY;
		job.LightZ = -0.35 * job.AxisUZ + 0.72 * job.AxisVZ - 0.55 * job.DirZ;
		Normalize(ref job.LightX, ref job.LightY, ref job.LightZ);
		job.ViewX = 0.0 - job.DirX;
		job.ViewY = 0.0 - job.DirY;
		job.ViewZ = 0.0 - job.DirZ;
		job.Pixels = new byte[job.OutWidth * job.OutHeight * 4];
		ParallelOptions parallelOptions = new ParallelOptions
		{
			MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount)
		};
		// Rows are independent. Each writes only its own slice of Pixels and HuValues.
		Parallel.For(0, job.OutHeight, parallelOptions, job.RenderRow);
		// A stale request returns null so the caller drops the frame.
		if (job.CancelCheck != null && job.CancelCheck())
		{
			return null;
		}
		return new RenderResult
		{
			Image = CreateBitmap(job.Pixels, job.OutWidth, job.OutHeight),
			HounsfieldMap = job.HuValues,
			HounsfieldWidth = job.OutWidth,
			HounsfieldHeight = job.OutHeight
		};
	}

	private static TransferTable BuildTransferTable(Transfer type, double low, double high, double strength)
	{
		// Opacity is stored per HU entry from -1024 upward. strength is the step scale, so longer
		// steps give each sample more opacity: 1 - exp(-extinction * strength).
		TransferSample[] lut = BuildColorLut(type, low, high);
		TransferTable table = new TransferTable();
		for (int i = 0; i < LutSize; i++)
		{
			ref TransferSample sample = ref lut[i];
			float opacity = 0f;
			if (sample.IsSet)
			{
				opacity = (float)(1.0 - Math.Exp(0.0 - (double)sample.Extinction * strength));
				if (opacity > 0.94f)
				{
					opacity = 0.94f;
				}
				// Entries below MinOpacity are forced to zero so they count as empty both in
				// OpaqueCount and in the per-sample opacity test.
				if (opacity < MinOpacity)
				{
					opacity = 0f;
				}
			}
			table.Opacity[i] = opacity;
			table.Red[i] = sample.Red;
			table.Green[i] = sample.Green;
			table.Blue[i] = sample.Blue;
			// OpaqueCount[i + 1] counts visible entries in 0..i, and OpaqueCount[0] stays 0. The
			// skip test in RenderShaded depends on this off-by-one layout.
			table.OpaqueCount[i + 1] = table.OpaqueCount[i] + ((opacity > 0f) ? 1 : 0);
		}
		return table;
	}

	private static TransferSample[] BuildColorLut(Transfer type, double low, double high)
	{
		TransferSample[] lut = new TransferSample[LutSize];
		for (int i = 0; i < LutSize; i++)
		{
			if (EvaluateTransfer((double)(i + MinHu), type, low, high, out var r, out var g, out var b, out var a))
			{
				lut[i].IsSet = true;
				lut[i].Red = (float)r;
				lut[i].Green = (float)g;
				lut[i].Blue = (float)b;
				lut[i].Extinction = (float)a;
			}
		}
		return lut;
	}

	private static ref TransferSample LookupSample(TransferSample[] lut, double hu)
	{
		// Any HU is clamped into the table range of -1024..4095.
		int index = (int)Math.Round(hu) - MinHu;
		if (index < 0)
		{
			index = 0;
		}
		if (index >= LutSize)
		{
			index = LutSize - 1;
		}
		return ref lut[index];
	}

	/// <summary>
	/// Lung ignores the window and covers -1020..-620 only. Gray checks dense tissue first, then
	/// the window band with a margin, then fat. A false return means the HU is invisible.
	/// </summary>
	private static bool EvaluateTransfer(double hu, Transfer type, double low, double high, out double r, out double g, out double b, out double a)
	{
		r = (g = (b = 0.0));
		a = 0.0;
		if (type == Transfer.Lung)
		{
			if (hu > -620.0 || hu < -1020.0)
			{
				return false;
			}
			if (hu < -880.0)
			{
				Blend(hu, -1000.0, -880.0, 0.72, 0.9, 0.95, 0.18, 0.45, 0.78, 0.88, 0.32, out r, out g, out b, out a);
				return true;
			}
			Blend(hu, -880.0, -620.0, 0.45, 0.78, 0.88, 0.32, 0.22, 0.55, 0.62, 0.14, out r, out g, out b, out a);
			return true;
		}
		if (type == Transfer.Bone || type == Transfer.Soft || type == Transfer.Angio)
		{
			return EvaluateRamp(type, hu, low, high, out r, out g, out b, out a);
		}
		if (type == Transfer.Gray && EvaluateDenseTissue(hu, low, high, type, out r, out g, out b, out a))
		{
			return true;
		}
		// The margin is the larger of 25 HU and 6% of the window. Example: a window 400 wide gives
		// 25, and one 1000 wide gives 60.
		double margin = Math.Max(25.0, (high - low) * 0.06);
		if (hu < low - margin || hu > high + margin)
		{
			return false;
		}
		if ((type == Transfer.Gray || type == Transfer.Soft || type == Transfer.Angio) && EvaluateFat(hu, low, high, out r, out g, out b, out a))
		{
			return true;
		}
		switch (type)
		{
		case Transfer.Lung:
		{
			if (hu < -960.0 || hu > -380.0)
			{
				return false;
			}
			if (hu < -780.0)
			{
				Blend(hu, -950.0, -780.0, 0.05, 0.22, 0.28, 0.04, 0.1, 0.48, 0.5, 0.1, out r, out g, out b, out a);
				return true;
			}
			if (hu < -560.0)
			{
				Blend(hu, -780.0, -560.0, 0.1, 0.48, 0.5, 0.1, 0.22, 0.72, 0.62, 0.22, out r, out g, out b, out a);
				return true;
			}
			Blend(hu, -560.0, -380.0, 0.22, 0.72, 0.62, 0.22, 0.55, 0.88, 0.7, 0.36, out r, out g, out b, out a);
			return true;
		}
		case Transfer.Angio:
		{
			if (hu < -80.0 || hu > 1800.0)
			{
				return false;
			}
			if (hu < 100.0)
			{
				Blend(hu, -40.0, 100.0, 0.72, 0.42, 0.22, 0.08, 0.7, 0.36, 0.16, 0.18, out r, out g, out b, out a);
				return true;
			}
			return EvaluateDenseTissue(hu, low, high, type, out r, out g, out b, out a);
		}
		case Transfer.Bone:
			if (hu < 140.0)
			{
				return false;
			}
			return EvaluateBoneWindowed(hu, low, high, out r, out g, out b, out a);
		case Transfer.Soft:
		{
			if (hu < low || hu > high)
			{
				return false;
			}
			if (hu >= 150.0)
			{
				return EvaluateBone(hu, out r, out g, out b, out a);
			}
			if (hu < -30.0)
			{
				Blend(hu, -80.0, -30.0, 0.72, 0.18, 0.14, 0.06, 0.82, 0.2, 0.16, 0.12, out r, out g, out b, out a);
				// Values just under the window floor can still be blended here, but only from -90
				// HU up are they shown.
				return hu >= -90.0;
			}
			if (hu < 40.0)
			{
				Blend(hu, -30.0, 40.0, 0.82, 0.2, 0.16, 0.12, 0.88, 0.22, 0.18, 0.22, out r, out g, out b, out a);
				return true;
			}
			Blend(hu, 40.0, 150.0, 0.88, 0.22, 0.18, 0.22, 0.78, 0.42, 0.28, 0.4, out r, out g, out b, out a);
			return true;
		}
		default:
		{
			if (hu < low || hu > high)
			{
				return false;
			}
			double ramp = (hu - low) / Math.Max(1E-06, high - low);
			if (ramp < 0.0)
			{
				ramp = 0.0;
			}
			if (ramp > 1.0)
			{
				ramp = 1.0;
			}
			// Smoothstep gives a soft ramp. Opacity grows with its square from 0.04 to 0.40, and
			// anything at or below 0.02 counts as invisible.
			ramp = ramp * ramp * (3.0 - 2.0 * ramp);
			g = (b = (r = 0.08 + 0.9 * ramp));
			a = 0.04 + ramp * ramp * 0.36;
			return a > 0.02;
		}
		}
	}

	private static bool EvaluateRamp(Transfer type, double hu, double low, double high, out double r, out double g, out double b, out double a)
	{
		r = (g = (b = 0.0));
		a = 0.0;
		double[][] ramp = type switch
		{
			Transfer.Bone => BoneRamp, 
			Transfer.Angio => AngioRamp, 
			_ => DefaultRamp, 
		};
		// Ramp rows are {position, r, g, b, extinction}, with position as a fraction of the
		// window. Example: window 0..1000 and HU 400 gives 0.4. Soft falls through to DefaultRamp.
		double position = (hu - low) / Math.Max(1.0, high - low);
		if (position <= ramp[0][0])
		{
			return false;
		}
		double[] last = ramp[ramp.Length - 1];
		if (position >= last[0])
		{
			r = last[1];
			g = last[2];
			b = last[3];
			a = last[4];
			return a > 0.005;
		}
		for (int i = 1; i < ramp.Length; i++)
		{
			if (position <= ramp[i][0])
			{
				double[] lower = ramp[i - 1];
				double[] upper = ramp[i];
				double blend = (position - lower[0]) / Math.Max(1E-09, upper[0] - lower[0]);
				r = lower[1] + (upper[1] - lower[1]) * blend;
				g = lower[2] + (upper[2] - lower[2]) * blend;
				b = lower[3] + (upper[3] - lower[3]) * blend;
				a = lower[4] + (upper[4] - lower[4]) * blend;
				break;
			}
		}
		return a > 0.005;
	}

	private static bool EvaluateDenseTissue(double hu, double low, double high, Transfer type, out double r, out double g, out double b, out double a)
	{
		r = (g = (b = 0.0));
		a = 0.0;
		if (type == Transfer.Bone && hu < 150.0)
		{
			return false;
		}
		if (hu >= 100.0 && hu < 150.0)
		{
			Blend(hu, 100.0, 150.0, 0.48, 0.26, 0.1, 0.16, 0.62, 0.34, 0.14, 0.24, out r, out g, out b, out a);
		}
		else if (hu >= 150.0 && hu < 250.0)
		{
			Blend(hu, 150.0, 250.0, 0.9, 0.22, 0.12, 0.26, 0.96, 0.26, 0.12, 0.36, out r, out g, out b, out a);
		}
		else if (hu >= 250.0 && hu < 500.0)
		{
			Blend(hu, 250.0, 500.0, 0.94, 0.72, 0.42, 0.36, 0.98, 0.93, 0.82, 0.55, out r, out g, out b, out a);
		}
		else
		{
			if (!(hu >= 500.0))
			{
				return false;
			}
			Blend(hu, 500.0, 1400.0, 0.97, 0.95, 0.88, 0.52, 1.0, 0.99, 0.96, 0.7, out r, out g, out b, out a);
		}
		if (type == Transfer.Bone || type == Transfer.Angio)
		{
			return ApplyWindowFade(low, high, hu, ref r, ref g, ref b, ref a);
		}
		return a > 0.02;
	}

	private static bool ApplyWindowFade(double low, double high, double hu, ref double r, ref double g, ref double b, ref double a)
	{
		double range = Math.Max(1.0, high - low);
		double position = (hu - low) / range;
		// Dim values are floored at 8% of the window so colour never fades below 62%.
		if (position < 0.08)
		{
			position = 0.08;
		}
		if (position > 1.2)
		{
			position = 1.2;
		}
		double fade = Math.Clamp(position, 0.0, 1.0);
		fade = fade * fade * (3.0 - 2.0 * fade);
		double brightness = 0.62 + 0.38 * fade;
		r *= brightness;
		g *= brightness;
		b *= brightness;
		a *= 0.62 + 0.38 * fade;
		return a > 0.02;
	}

	private static bool EvaluateFat(double hu, double low, double high, out double r, out double g, out double b, out double a)
	{
		r = (g = (b = 0.0));
		a = 0.0;
		if (hu < -350.0 || hu > 80.0)
		{
			return false;
		}
		if (hu < -120.0)
		{
			Blend(hu, -350.0, -120.0, 0.88, 0.62, 0.48, 0.1, 0.95, 0.72, 0.56, 0.22, out r, out g, out b, out a);
		}
		else
		{
			Blend(hu, -120.0, 80.0, 0.95, 0.72, 0.56, 0.22, 0.99, 0.78, 0.62, 0.3, out r, out g, out b, out a);
		}
		double range = Math.Max(1.0, high - low);
		double position = (hu - low) / range;
		if (position < 0.0)
		{
			position = 0.0;
		}
		if (position > 1.0)
		{
			position = 1.0;
		}
		double fade = position * position * (3.0 - 2.0 * position);
		double brightness = 0.38 + 0.62 * fade;
		r *= brightness;
		g *= brightness;
		b *= brightness;
		a *= 0.2 + 0.8 * fade;
		return a > 0.02;
	}

	private static bool EvaluateBoneWindowed(double hu, double low, double high, out double r, out double g, out double b, out double a)
	{
		if (!EvaluateBone(hu, out r, out g, out b, out a))
		{
			return false;
		}
		double range = Math.Max(1.0, high - low);
		double position = (hu - low) / range;
		if (position < 0.05)
		{
			position = 0.05;
		}
		if (position > 1.15)
		{
			position = 1.15;
		}
		double fade = Math.Clamp(position, 0.0, 1.0);
		fade = fade * fade * (3.0 - 2.0 * fade);
		double brightness = 0.55 + 0.45 * fade;
		r *= brightness;
		g *= brightness;
		b *= brightness;
		a *= 0.55 + 0.45 * fade;
		return a > 0.02;
	}

	private static bool EvaluateBone(double hu, out double r, out double g, out double b, out double a)
	{
		if (hu < 250.0)
		{
			Blend(hu, 150.0, 250.0, 0.9, 0.22, 0.12, 0.26, 0.96, 0.26, 0.12, 0.36, out r, out g, out b, out a);
			return true;
		}
		if (hu < 500.0)
		{
			Blend(hu, 250.0, 500.0, 0.94, 0.72, 0.42, 0.36, 0.98, 0.93, 0.82, 0.55, out r, out g, out b, out a);
			return true;
		}
		Blend(hu, 500.0, 1400.0, 0.97, 0.95, 0.88, 0.52, 1.0, 0.99, 0.96, 0.7, out r, out g, out b, out a);
		return true;
	}

	private static void Blend(double x, double x0, double x1, double r0, double g0, double b0, double a0, double r1, double g1, double b1, double a1, out double r, out double g, out double b, out double a)
	{
		// The blend is clamped to 0..1 and eased with smoothstep, so values outside x0..x1 take
		// the end colours.
		double t = (x - x0) / Math.Max(1E-06, x1 - x0);
		if (t < 0.0)
		{
			t = 0.0;
		}
		if (t > 1.0)
		{
			t = 1.0;
		}
		t = t * t * (3.0 - 2.0 * t);
		r = r0 + (r1 - r0) * t;
		g = g0 + (g1 - g0) * t;
		b = b0 + (b1 - b0) * t;
		a = a0 + (a1 - a0) * t;
	}

	private static bool IsCropped(CropMask[] regions, double x, double y, double z)
	{
		for (int i = 0; i < regions.Length; i++)
		{
			if (regions[i].Contains(x, y, z))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Shading for the ray-cast path. The outer samples fall back to nearest and then to 0 outside
	/// the grid. A near-zero gradient leaves the colour unlit.
	/// </summary>
	private static void Shade(short[] data, int width, int height, int depth, int sliceSize, double x, double y, double z, double gradScaleX, double gradScaleY, double gradScaleZ, double red, double green, double blue, double lightX, double lightY, double lightZ, double viewX, double viewY, double viewZ, out double outRed, out double outGreen, out double outBlue)
	{
		SampleContext context = default(SampleContext);
		context.Voxels = data;
		context.Width = width;
		context.Height = height;
		context.Depth = depth;
		context.SliceSize = sliceSize;
		double gx = (SampleAt(x + 1.0, y, z, ref context) - SampleAt(x - 1.0, y, z, ref context)) * gradScaleX;
		double gy = (SampleAt(x, y + 1.0, z, ref context) - SampleAt(x, y - 1.0, z, ref context)) * gradScaleY;
		double gz = (SampleAt(x, y, z + 1.0, ref context) - SampleAt(x, y, z - 1.0, ref context)) * gradScaleZ;
		double gradient = Math.Sqrt(gx * gx + gy * gy + gz * gz);
		if (gradient < 1E-06)
		{
			outRed = red;
			outGreen = green;
			outBlue = blue;
			return;
		}
		double normalX = (0.0 - gx) / gradient;
		double normalY = (0.0 - gy) / gradient;
		double normalZ = (0.0 - gz) / gradient;
		double diffuse = normalX * lightX + normalY * lightY + normalZ * lightZ;
		// Ambient 0.18 plus 0.82 diffuse, then scaled again by 0.32 + 0.68.
		diffuse = 0.18 + 0.82 * Math.Max(0.0, diffuse);
		double halfX = lightX + viewX;
		double halfY = lightY + viewY;
		double halfZ = lightZ + viewZ;
		double halfLength = Math.Sqrt(halfX * halfX + halfY * halfY + halfZ * halfZ);
		double specular = 0.0;
		if (halfLength > 1E-08)
		{
			halfX /= halfLength;
			halfY /= halfLength;
			halfZ /= halfLength;
			double highlight = normalX * halfX + normalY * halfY + normalZ * halfZ;
			if (highlight < 0.0)
			{
				highlight = 0.0;
			}
			specular = highlight * highlight;
			specular *= specular;
			specular *= specular;
			// The highlight is raised to the 9th power: squared three times, then multiplied once
			// more.
			specular *= highlight;
		}
		double lit = 0.32 + 0.68 * diffuse;
		outRed = red * lit + specular * 0.28;
		outGreen = green * lit + specular * 0.28;
		outBlue = blue * lit + specular * 0.3;
	}

	private static void MapWindowed(double value, double windowMin, double windowScale, Transfer type, out byte r, out byte g, out byte b)
	{
		double gray = (value - windowMin) * windowScale;
		gray = ((gray < 0.0) ? 0.0 : ((gray > 1.0) ? 1.0 : gray));
		gray = Math.Sqrt(gray);
		MapGray(type, gray, out r, out g, out b);
	}

	private static void MapGray(Transfer type, double gray, out byte r, out byte g, out byte b)
	{
		if (type == Transfer.Lung)
		{
			r = ToByte(0.2 + 0.75 * gray);
			g = ToByte(0.55 + 0.45 * gray);
			b = ToByte(0.05 + 0.25 * gray);
			return;
		}
		if (type == Transfer.Angio)
		{
			r = ToByte(0.08 * gray);
			g = ToByte(0.18 * gray);
			b = ToByte(0.25 + 0.75 * gray);
			return;
		}
		byte level = ToByte(gray);
		b = level;
		r = (g = level);
	}

	private static byte ToByte(double x)
	{
		if (x < 0.0)
		{
			x = 0.0;
		}
		if (x > 1.0)
		{
			x = 1.0;
		}
		return (byte)(x * 255.0 + 0.5);
	}

	private static void Normalize(ref double x, ref double y, ref double z)
	{
		double length = Math.Sqrt(x * x + y * y + z * z);
		// A zero vector falls back to +X instead of dividing by zero.
		if (length < 1E-12)
		{
			x = 1.0;
			y = 0.0;
			z = 0.0;
		}
		else
		{
			x /= length;
			y /= length;
			z /= length;
		}
	}

	private static double SampleTrilinear(short[] d, int w, int h, int nz, int slice, double px, double py, double pz)
	{
		if (px < 0.0 || py < 0.0 || pz < 0.0 || px > (double)(w - 1) || py > (double)(h - 1) || pz > (double)(nz - 1))
		{
			return double.NaN;
		}
		int x0 = (int)px;
		int y0 = (int)py;
		int z0 = (int)pz;
		if (x0 >= w - 1)
		{
			x0 = w - 2;
		}
		if (y0 >= h - 1)
		{
			y0 = h - 2;
		}
		if (z0 >= nz - 1)
		{
			z0 = nz - 2;
		}
		if (x0 < 0)
		{
			x0 = 0;
		}
		if (y0 < 0)
		{
			y0 = 0;
		}
		if (z0 < 0)
		{
			z0 = 0;
		}
		double fx = px - (double)x0;
		double fy = py - (double)y0;
		double fz = pz - (double)z0;
		int i000 = z0 * slice + y0 * w + x0;
		int i100 = i000 + 1;
		int i010 = i000 + w;
		int i110 = i010 + 1;
		int i001 = i000 + slice;
		int i101 = i001 + 1;
		int i011 = i001 + w;
		int i111 = i011 + 1;
		double c00 = (double)d[i000] * (1.0 - fx) + (double)d[i100] * fx;
		double c10 = (double)d[i010] * (1.0 - fx) + (double)d[i110] * fx;
		double c01 = (double)d[i001] * (1.0 - fx) + (double)d[i101] * fx;
		double c11 = (double)d[i011] * (1.0 - fx) + (double)d[i111] * fx;
		double c0 = c00 * (1.0 - fy) + c10 * fy;
		double c1 = c01 * (1.0 - fy) + c11 * fy;
		return c0 * (1.0 - fz) + c1 * fz;
	}

	private static double SampleNearest(short[] d, int w, int h, int nz, int slice, double px, double py, double pz)
	{
		int x = (int)(px + 0.5);
		int y = (int)(py + 0.5);
		int z = (int)(pz + 0.5);
		// Points outside the grid read as 0 HU.
		if ((uint)x >= (uint)w || (uint)y >= (uint)h || (uint)z >= (uint)nz)
		{
			return 0.0;
		}
		return d[z * slice + y * w + x];
	}

	private static bool IntersectBox(double ox, double oy, double oz, double dx, double dy, double dz, double minX, double maxX, double minY, double maxY, double minZ, double maxZ, out double t0, out double t1)
	{
		t0 = 0.0;
		t1 = 0.0;
		double tMin = double.NegativeInfinity;
		double tMax = double.PositiveInfinity;
		if (!ClipSlab(ox, dx, minX, maxX, ref tMin, ref tMax))
		{
			return false;
		}
		if (!ClipSlab(oy, dy, minY, maxY, ref tMin, ref tMax))
		{
			return false;
		}
		if (!ClipSlab(oz, dz, minZ, maxZ, ref tMin, ref tMax))
		{
			return false;
		}
		if (tMax < tMin)
		{
			return false;
		}
		t0 = tMin;
		t1 = tMax;
		return true;
	}

	private static bool ClipSlab(double o, double d, double mn, double mx, ref double tMin, ref double tMax)
	{
		// For a ray parallel to a slab, the origin must lie within that slab or the box is missed.
		if (Math.Abs(d) < 1E-10)
		{
			return o >= mn && o <= mx;
		}
		double inverse = 1.0 / d;
		double near = (mn - o) * inverse;
		double far = (mx - o) * inverse;
		if (near > far)
		{
			double swap = far;
			far = near;
			near = swap;
		}
		tMin = Math.Max(tMin, near);
		tMax = Math.Min(tMax, far);
		return tMax >= tMin;
	}

	private static BitmapSource CreateBitmap(byte[] px, int w, int h)
	{
		// Pixels are Bgr32, so the fourth byte is ignored. The bitmap is frozen so other threads
		// can use it.
		BitmapSource bitmapSource = BitmapSource.Create(w, h, 96.0, 96.0, PixelFormats.Bgr32, null, px, w * 4);
		bitmapSource.Freeze();
		return bitmapSource;
	}

	/// <summary>
	/// Polygon points are fractions of W and H. Rows are filled by the even-odd rule between sorted
	/// crossings, and each span includes both of its end pixels.
	/// </summary>
	public static byte[] RasterizePolygon(IReadOnlyList<Point2> poly, int W, int H)
	{
		byte[] mask = new byte[W * H];
		int count = poly.Count;
		if (count < 3)
		{
			return mask;
		}
		double[] xs = new double[count];
		double[] ys = new double[count];
		int[] crossings = new int[count];
		for (int i = 0; i < count; i++)
		{
			xs[i] = poly[i].X * (double)W;
			ys[i] = poly[i].Y * (double)H;
		}
		for (int y = 0; y < H; y++)
		{
			int crossingCount = 0;
			int current = 0;
			int previous = count - 1;
			while (current < count)
			{
				double yCurrent = ys[current];
				double yPrevious = ys[previous];
				if ((yCurrent < (double)y && yPrevious >= (double)y) || (yPrevious < (double)y && yCurrent >= (double)y))
				{
					double crossX = xs[current] + ((double)y + 0.5 - yCurrent) / (yPrevious - yCurrent) * (xs[previous] - xs[current]);
					if (crossingCount < count)
					{
						crossings[crossingCount++] = (int)Math.Round(crossX);
					}
				}
				previous = current++;
			}
			Array.Sort(crossings, 0, crossingCount);
			for (int k = 0; k + 1 < crossingCount; k += 2)
			{
				int from = crossings[k];
				int to = crossings[k + 1];
				if (from > to)
				{
					int swap = to;
					to = from;
					from = swap;
				}
				// Spans wholly off-image are dropped, and partial ones are clipped to the row.
				if (to >= 0 && from < W)
				{
					if (from < 0)
					{
						from = 0;
					}
					if (to >= W)
					{
						to = W - 1;
					}
					int rowOffset = y * W;
					for (int x = from; x <= to; x++)
					{
						mask[rowOffset + x] = 1;
					}
				}
			}
		}
		return mask;
	}

	/// <summary>
	/// Only maps that found something are cached. The weak table lets an entry die with its volume.
	/// </summary>
	public static void StoreAcceleration(Volume vol, EmptySpaceMap acc)
	{
		if (acc.HasSkip)
		{
			AccelerationCache.AddOrUpdate(vol, acc);
		}
	}

	private static bool TryGetAcceleration(Volume vol, out EmptySpaceMap? acc)
	{
		return AccelerationCache.TryGetValue(vol, out acc);
	}

	/// <summary>
	/// This Composite path uses the cached empty-space map: blocks are skipped, trilinear samples
	/// drive the LUT, and the output may be up to 2048 px. No HU map is returned.
	/// </summary>
	private static RenderResult? RenderShaded(Volume vol, RenderRequest req, EmptySpaceMap acc, Func<bool>? stale)
	{
		ShadedRenderJob job = new ShadedRenderJob();
		job.CancelCheck = stale;
		job.Request = req;
		job.OutWidth = Math.Clamp(job.Request.OutW, 48, 2048);
		job.OutHeight = Math.Clamp(job.Request.OutH, 48, 2048);
		job.Voxels = vol.Data;
		job.Width = vol.VoxelCountX;
		job.Height = vol.VoxelCountY;
		job.Depth = vol.VoxelCountZ;
		job.SpacingX = ((vol.SpacingX > 1E-09) ? vol.SpacingX : 1.0);
		job.SpacingY = ((vol.SpacingY > 1E-09) ? vol.SpacingY : 1.0);
		job.SpacingZ = ((vol.SpacingZ > 1E-09) ? vol.SpacingZ : 1.0);
		job.VoxelsPerSlice = job.Width * job.Height;
		GetVolumeBounds(vol, out _, out _, out _, out _, out _, out _, out job.CenterX, out job.CenterY, out job.CenterZ, out var radius);
		GetClipBox(vol, out job.MinX, out job.MinY, out job.MinZ, out job.MaxX, out job.MaxY, out job.MaxZ);
		job.DirX = job.Request.ForwardX;
		job.DirY = job.Request.ForwardY;
		job.DirZ = job.Request.ForwardZ;
		job.AxisUX = job.Request.RightX;
		job.AxisUY = job.Request.RightY;
		job.AxisUZ = job.Request.RightZ;
		Normalize(ref job.DirX, ref job.DirY, ref job.DirZ);
		double dot = job.AxisUX * job.DirX + job.AxisUY * job.DirY + job.AxisUZ * job.DirZ;
		job.AxisUX -= job.DirX * dot;
		job.AxisUY -= job.DirY * dot;
		job.AxisUZ -= job.DirZ * dot;
		Normalize(ref job.AxisUX, ref job.AxisUY, ref job.AxisUZ);
		job.AxisVX = job.AxisUY * job.DirZ - job.AxisUZ * job.DirY;
		job.AxisVY = job.AxisUZ * job.DirX - job.AxisUX * job.DirZ;
		job.AxisVZ = job.AxisUX * job.DirY - job.AxisUY * job.DirX;
		Normalize(ref job.AxisVX, ref job.AxisVY, ref job.AxisVZ);
		if (job.Request.FlipX)
		{
			job.DirX = 0.0 - job.DirX;
			job.AxisUX = 0.0 - job.AxisUX;
			job.AxisVX = 0.0 - job.AxisVX;
		}
		if (job.Request.FlipY)
		{
			job.DirY = 0.0 - job.DirY;
			job.AxisUY = 0.0 - job.AxisUY;
			job.AxisVY = 0.0 - job.AxisVY;
		}
		if (job.Request.FlipZ)
		{
			job.DirZ = 0.0 - job.DirZ;
			job.AxisUZ = 0.0 - job.AxisUZ;
			job.AxisVZ = 0.0 - job.AxisVZ;
		}
		double zoom = Math.Clamp(job.Request.Zoom, 0.25, 8.0);
		GetViewExtents(vol, job.AxisUX, job.AxisUY, job.AxisUZ, job.AxisVX, job.AxisVY, job.AxisVZ, zoom, job.OutWidth, job.OutHeight, out job.ViewHalfWidth, out job.ViewHalfHeight);
		// The extra padding of twice the largest volume extent keeps every ray origin outside the
		// volume for any pan or zoom.
		job.RayLength = Math.Max(radius, Math.Max(job.ViewHalfWidth, job.ViewHalfHeight)) * 1.2 + 2.0 * Math.Max(job.SpacingX, Math.Max(job.SpacingY, job.SpacingZ)) * (double)Math.Max(job.Width, Math.Max(job.Height, job.Depth));
		double minSpacing = Math.Min(job.SpacingX, Math.Min(job.SpacingY, job.SpacingZ));
		double strength = Math.Clamp(job.Request.StepScale, 0.25, 4.5);
		job.StepLength = minSpacing * strength;
		double windowWidth = Math.Max(1.0, job.Request.WindowWidth);
		double low = job.Request.WindowLevel - windowWidth * 0.5;
		double high = job.Request.WindowLevel + windowWidth * 0.5;
		job.TransferTable = BuildTransferTable(job.Request.Transfer, low, high, strength);
		int blockCount = acc.CellMin.Length;
		job.EmptyBlocks = new byte[blockCount];
		int[] opaqueCount = job.TransferTable.OpaqueCount;
		for (int i = 0; i < blockCount; i++)
		{
			int cellMin = acc.CellMin[i];
			int cellMax = acc.CellMax[i];
			// Blocks with min greater than max received no voxels, because every voxel was air or
			// outside the table, so their entry stays zero and they are always skipped.
			if (cellMin > cellMax)
			{
				continue;
			}
			// Cell ranges outside -1024..4095 are clamped to the LUT ends, matching how samples
			// are clamped at lookup time.
			int first = Math.Clamp(cellMin - MinHu, 0, LutSize - 1);
			int last = Math.Clamp(cellMax - MinHu, 0, LutSize - 1);
			// OpaqueCount is a prefix count of visible LUT entries, so this difference is the
			// number of visible HU values in [cellMin, cellMax]. Example: first = 100 and last =
			// 140 with 12 visible entries between them gives OpaqueCount[141] - OpaqueCount[100] =
			// 12, so the block is marked for sampling. The marks depend on window and transfer, so
			// they are rebuilt on every request while the min/max cells are reused.
			if (opaqueCount[last + 1] - opaqueCount[first] > 0)
			{
				job.EmptyBlocks[i] = 1;
			}
		}
		job.SkipRowStride = acc.BlocksX;
		job.SkipSliceStride = acc.BlocksX * acc.BlocksY;
		job.ShadeEnabled = job.Request.Shade;
		job.Adaptive2 = job.Request.Adaptive;
		job.Crops3 = job.Request.Crops ?? Array.Empty<CropMask>();
		job.HasCrops = job.Crops3.Length != 0;
		job.ClipMinDepths = acc.SkipMin;
		job.ClipMaxDepths = acc.SkipMax;
		job.ExcludeMask = acc.AirMask;
		double lightX = -0.35 * job.AxisUX + 0.55 * job.AxisVX - 0.76 * job.DirX;
		double lightY = -0.35 * job.AxisUY + 0.55 * job.AxisVY - 0.76 * job.DirY;
		double lightZ = -0.35 * job.AxisUZ + 0.55 * job.AxisVZ - 0.76 * job.DirZ;
		Normalize(ref lightX, ref lightY, ref lightZ);
		double halfX = lightX - job.DirX;
		double halfY = lightY - job.DirY;
		double halfZ = lightZ - job.DirZ;
		Normalize(ref halfX, ref halfY, ref halfZ);
		job.LightX = (float)lightX;
		job.LightY = (float)lightY;
		job.LightZ = (float)lightZ;
		job.HalfX = (float)halfX;
		job.HalfY = (float)halfY;
		job.HalfZ = (float)halfZ;
		job.ViewX = (float)(0.0 - job.DirX);
		job.ViewY = (float)(0.0 - job.DirY);
		job.ViewZ = (float)(0.0 - job.DirZ);
		// The factor of 0.5 pairs with the ±1 voxel central difference below.
		job.GradScaleX = (float)(0.5 / job.SpacingX);
		job.GradScaleY = (float)(0.5 / job.SpacingY);
		job.GradScaleZ = (float)(0.5 / job.SpacingZ);
		// Steps are expressed in voxel units per axis. The inverses are zero on an axis the ray
		// does not move along, which makes that axis never the limiting one in the skip distance.
		job.StepX = (float)(job.DirX * job.StepLength / job.SpacingX);
		job.StepY = (float)(job.DirY * job.StepLength / job.SpacingY);
		job.StepZ = (float)(job.DirZ * job.StepLength / job.SpacingZ);
		job.InvStepX = ((Math.Abs(job.StepX) > 1E-09f) ? (1f / job.StepX) : 0f);
		job.InvStepY = ((Math.Abs(job.StepY) > 1E-09f) ? (1f / job.StepY) : 0f);
		job.InvStepZ = ((Math.Abs(job.StepZ) > 1E-09f) ? (1f / job.StepZ) : 0f);
		job.Pixels = new byte[job.OutWidth * job.OutHeight * 4];
		ParallelOptions parallelOptions = new ParallelOptions
		{
			MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount)
		};
		// The stop flag is cleared before the workers start. Any row that sees cancellation sets
		// it and stops the loop.
		job.StopFlag = 0;
		Parallel.For(0, job.OutHeight, parallelOptions, job.RenderRow);
		if (job.StopFlag != 0 || (job.CancelCheck != null && job.CancelCheck()))
		{
			return null;
		}
		return new RenderResult
		{
			Image = CreateBitmap(job.Pixels, job.OutWidth, job.OutHeight)
		};
	}
}
