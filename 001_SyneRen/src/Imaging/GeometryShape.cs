using System.Collections.Generic;
using Resources;

namespace Imaging;

/// <summary>
/// Geometry of a measurement (VHS/VLAS dimensions and the like): its type, named image points and
/// named values. Kept with a drawn annotation and stored in a shot (Annotation.Assist).
/// </summary>
internal sealed class GeometryShape
{
    public string Type { get; set; } = StringTable.GetString15();

    public int FrameIndex { get; set; }

    public bool PixelSpacingAvailable { get; set; }

    /// <summary>Image points by name, each stored as [x, y].</summary>
    public Dictionary<string, double[]> Points { get; set; } = new();

    public Dictionary<string, double> Values { get; set; } = new();

    public static double[] FromPoint(System.Windows.Point point) => new[] { point.X, point.Y };
}
