using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Dialogs;

/// <summary>
/// Picking of drawn annotations on an overlay canvas: distances are measured in the canvas's own
/// units, and a tolerance given in on-screen units is converted into them first.
/// </summary>
internal static class HitTesting
{
    /// <summary>Converts a length measured in <paramref name="reference"/> units into <paramref name="visual"/> units.</summary>
    public static double ScaleToVisual(Visual visual, Visual reference, double length)
    {
        GeneralTransform transform = visual.TransformToVisual(reference);
        double scale = (transform.Transform(new Point(1, 0)) - transform.Transform(new Point(0, 0))).Length;
        return scale > 1e-9 ? length / scale : length;
    }

    /// <summary>
    /// Smallest distance from <paramref name="point"/> (canvas units) to any of the elements:
    /// to the segments of lines and polylines, to the bounds of everything else (0 inside).
    /// Elements no longer on the canvas are skipped.
    /// </summary>
    public static double DistanceToElements(IEnumerable<UIElement> elements, Point point, Visual canvas)
    {
        double best = double.PositiveInfinity;
        foreach (UIElement element in elements)
        {
            if (element == null || element.Visibility != Visibility.Visible || !canvas.IsAncestorOf(element))
            {
                continue;
            }
            GeneralTransform toCanvas = element.TransformToAncestor(canvas);
            IList<Point> path = element switch
            {
                Line line => new[] { new Point(line.X1, line.Y1), new Point(line.X2, line.Y2) },
                Polyline polyline => polyline.Points.ToList(),
                Polygon polygon => polygon.Points.Append(polygon.Points.FirstOrDefault()).ToList(),
                _ => null,
            };
            double distance;
            if (path != null && path.Count > 0)
            {
                Point previous = toCanvas.Transform(path[0]);
                distance = (point - previous).Length;
                for (int i = 1; i < path.Count; i++)
                {
                    Point next = toCanvas.Transform(path[i]);
                    distance = Math.Min(distance, DistanceToSegment(point, previous, next));
                    previous = next;
                }
            }
            else
            {
                Rect bounds = toCanvas.TransformBounds(new Rect(element.RenderSize));
                double dx = Math.Max(0, Math.Max(bounds.Left - point.X, point.X - bounds.Right));
                double dy = Math.Max(0, Math.Max(bounds.Top - point.Y, point.Y - bounds.Bottom));
                distance = Math.Sqrt(dx * dx + dy * dy);
            }
            best = Math.Min(best, distance);
        }
        return best;
    }

    private static double DistanceToSegment(Point p, Point a, Point b)
    {
        Vector ab = b - a;
        double lengthSquared = ab.LengthSquared;
        double t = lengthSquared > 0 ? Math.Clamp(Vector.Multiply(p - a, ab) / lengthSquared, 0, 1) : 0;
        return (p - (a + t * ab)).Length;
    }
}
