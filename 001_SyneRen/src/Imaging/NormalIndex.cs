/*
 * Maps each slice of a series to its position along one shared normal, so a 3D point or distance
 * can be turned into the nearest slice index. Build first takes the normal from the first valid
 * geometry among up to five slices near the middle, then reads every slice in parallel and
 * projects its center onto that normal. Lookups return 0 until Build has finished.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Imaging
{
	/// <summary>
	/// Collects slice-index-to-normalized-position mappings for a volume series.
	/// Built once per series on load (parallel header reads); provides lookup
	/// to the closest slice index for a given position along the normal.
	/// </summary>
	internal sealed class NormalIndex
	{
		private readonly double[] positions;   // projected position per slice index
		private readonly double[][] samples;   // per-slice ImagePositionPatient (3 components)
		private readonly double[] normal;      // normal unit vector reference (defaults to +Z)
		private bool built;

		public NormalIndex(int count)
		{
			positions = new double[Math.Max(0, count)];
			samples = new double[Math.Max(0, count)][];
			normal = new double[] { 0, 0, 1 };
		}

		public static NormalIndex Build(DicomSeries series)
		{
			int count = series.Count;
			var result = new NormalIndex(count);
			if (count == 0) { result.built = true;
				return result; }

			int middle = count / 2;
			Dialogs.ImageGeometry geometry = null;
			for (int attempt = 0; attempt < Math.Min(5, count); attempt++)
			{
				// Alternates around the middle: with count 10 (middle 5), attempts 0 to 4 try
				// indices 5, 5, 6, 4, 7.
				int index = Math.Clamp(middle + (attempt == 0 ? 0 : attempt % 2 == 0 ? attempt / 2 : -(attempt / 2)), 0, count - 1);
				try
				{
					geometry = Dialogs.ImageGeometry.LoadFromFile(series.Instances[index].FilePath);
					if (geometry != null && geometry.Valid)
					{ break; }
				}
				catch { }
			}

			double normalX = 0, normalY = 0, normalZ = 1;
			if (geometry != null && geometry.Valid)
			{
				double[] vector = geometry.NormalVector();
				double length = Math.Sqrt(vector[0] * vector[0] + vector[1] * vector[1] + vector[2] * vector[2]);
				// A near-zero vector cannot be normalized, so the +Z default stays.
				if (length > 1e-9)
				{
					normalX = vector[0] / length;
					normalY = vector[1] / length;
					normalZ = vector[2] / length;
				}
			}
			result.normal[0] = normalX;
			result.normal[1] = normalY;
			result.normal[2] = normalZ;

			// Limits header reads to between 2 and 8 threads, whatever the processor count.
			var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Clamp(Environment.ProcessorCount, 2, 8) };
			Parallel.For(0, count, options, index =>
			{
				try
				{
					var sliceGeometry = Dialogs.ImageGeometry.LoadFromFile(series.Instances[index].FilePath);
					if (sliceGeometry == null || !sliceGeometry.Valid)
					{
						// An unreadable slice uses its own index as its position, and its sample
						// stays null.
						result.positions[index] = index;
						return;
					}
					var center = sliceGeometry.ImageCenter();
					result.samples[index] = center;
					// The dot product with the unit normal gives the signed distance, e.g. center
					// (0, 0, 12.5) with normal +Z gives 12.5.
					result.positions[index] = center[0] * normalX + center[1] * normalY + center[2] * normalZ;
				}
				catch { result.positions[index] = index; }
			});

			result.built = true;
			return result;
		}

		public double[] Normal => normal;

		public int GetIndex(double[] point)
		{
			double distance = point[0] * normal[0] + point[1] * normal[1] + point[2] * normal[2];
			return GetNearestIndex(distance);
		}

		public int GetNearestIndex(double distance)
		{
			// Returns 0 before Build has finished or for an empty series.
			if (!built || positions.Length == 0) { return 0; }
			int best = 0;
			double bestDelta = Math.Abs(positions[0] - distance);
			for (int i = 1; i < positions.Length; i++)
			{
				double delta = Math.Abs(positions[i] - distance);
				// The strict comparison keeps the lowest index on ties.
				if (delta < bestDelta) { bestDelta = delta;
					best = i;
				}
			}
			return best;
		}

		public double Project(double[] point) => point[0] * normal[0] + point[1] * normal[1] + point[2] * normal[2];
		/// <summary>
		/// Returns null for an out-of-range index or for a slice without valid geometry.
		/// </summary>
		public double[] GetSample(int index) => index < 0 || index >= samples.Length ? null : samples[index];
	}
}
