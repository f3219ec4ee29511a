/*
 * Computes canvas positions that place measurement labels just outside a shape along a chosen
 * angle, and reports shape and label bounds. Both public placement methods feed one private
 * routine. That routine measures the label, turns the angle into a direction, finds the shape's
 * edge along it and sets Canvas.Left and Canvas.Top. A weak table holds labels marked through
 * MarkAsPositioned, and PlaceLabelNearEllipse leaves those labels alone. TryGetShapeBounds and
 * GetLabelRect return the rectangles that callers pass in or test against.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace App.Dialogs;

/// <summary>
/// Positions measurement labels around ellipses and other shapes on a canvas.
/// </summary>
internal static class LabelPlacer
{
    /// <summary>
    /// ConditionalWeakTable attaches marks to labels without keeping removed labels alive. Only the
    /// presence of an entry matters; the stored value is never read.
    /// </summary>
    private static readonly ConditionalWeakTable<TextBlock, object> PositionedLabels = new();

    public static void MarkAsPositioned(TextBlock label)
    {
        // AddOrUpdate lets the same label be marked again without throwing.
        PositionedLabels.AddOrUpdate(label, true);
    }

    public static bool IsMarked(TextBlock label)
    {
        return PositionedLabels.TryGetValue(label, out _);
    }

    public static void PlaceLabelOnEllipse(TextBlock label, Ellipse ellipse, double angleDegrees, bool flipX, bool flipY, double scale, double gap)
    {
        var left = Canvas.GetLeft(ellipse);
        var top = Canvas.GetTop(ellipse);
        // An ellipse with no Canvas position set yields NaN, and the label is then left where it
        // is.
        if (double.IsNaN(left) || double.IsNaN(top))
        {
            return;
        }

        PlaceLabel(label, left, top, ellipse.Width, ellipse.Height, true, angleDegrees, flipX, flipY, scale, gap);
    }

    public static void PlaceLabel(TextBlock label, double left, double top, double width, double height, double angleDegrees, bool flipX, bool flipY, double scale, double gap)
    {
        PlaceLabel(label, left, top, width, height, false, angleDegrees, flipX, flipY, scale, gap);
    }

    private static void PlaceLabel(TextBlock label, double left, double top, double width, double height, bool elliptical, double angleDegrees, bool flipX, bool flipY, double scale, double gap)
    {
        // Measuring with unlimited space gives the label's natural text size, even before it has
        // been laid out.
        label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var labelWidth = label.DesiredSize.Width;
        var labelHeight = label.DesiredSize.Height;
        // Scales at or below 1e-6, including zero and negatives, count as 1 so nothing is divided
        // by zero.
        var inverseScale = scale > 1e-6 ? 1.0 / scale : 1.0;
        var radians = angleDegrees * Math.PI / 180.0;
        var directionX = Math.Cos(radians) * (flipX ? -1 : 1);
        // The sine is negated because canvas Y grows downward, so 90 degrees points up. flipX and
        // flipY mirror the direction on their axis.
        var directionY = -Math.Sin(radians) * (flipY ? -1 : 1);
        var halfWidth = width / 2.0;
        var halfHeight = height / 2.0;
        // Example with width 100 and height 60: at 0 degrees both branches give 50, and at 90
        // degrees both give 30. Between those angles the elliptical form takes the square root of
        // summed squares, while the rectangular form adds the absolute parts.
        var edgeDistance = elliptical
            ? Math.Sqrt(halfWidth * directionX * halfWidth * directionX + halfHeight * directionY * halfHeight * directionY)
            : Math.Abs(directionX) * halfWidth + Math.Abs(directionY) * halfHeight;
        // The label centre is pushed past the edge by the gap plus half its scaled width. For
        // example, edge 50, gap 4 and a label 40 wide at scale 1 give 74, so at 0 degrees the
        // centre lands 124 right of left and the label's left edge at 104.
        var distance = edgeDistance + gap + labelWidth / 2.0 * inverseScale;
        var centerX = left + halfWidth + directionX * distance;
        var centerY = top + halfHeight + directionY * distance;
        Canvas.SetLeft(label, centerX - labelWidth / 2.0);
        Canvas.SetTop(label, centerY - labelHeight / 2.0);
    }

    public static void PlaceLabelNearEllipse(IEnumerable<UIElement> elements, double angleDegrees, bool flipX, bool flipY, double scale, double gap)
    {
        Ellipse? ellipse = null;
        TextBlock? label = null;
        // Only the first Ellipse and the first TextBlock in the sequence are used; later ones are
        // ignored.
        foreach (var element in elements)
        {
            if (ellipse == null && element is Ellipse foundEllipse)
            {
                ellipse = foundEllipse;
                continue;
            }

            if (label == null && element is TextBlock foundLabel)
            {
                label = foundLabel;
            }
        }

        // A label marked through MarkAsPositioned is skipped, so a label positioned elsewhere is
        // not moved back.
        if (ellipse != null && label != null && !IsMarked(label))
        {
            PlaceLabelOnEllipse(label, ellipse, angleDegrees, flipX, flipY, scale, gap);
        }
    }

    public static bool TryGetShapeBounds(Shape shape, out double left, out double top, out double width, out double height)
    {
        left = top = width = height = 0.0;
        // Only Polyline and Polygon have point lists here. Any other shape, or one with no points,
        // returns false with all outputs left at zero.
        PointCollection? points = shape switch
        {
            Polyline polyline => polyline.Points,
            Polygon polygon => polygon.Points,
            _ => null
        };

        if (points == null || points.Count == 0)
        {
            return false;
        }

        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;
        foreach (var point in points)
        {
            if (point.X < minX) minX = point.X;
            if (point.Y < minY) minY = point.Y;
            if (point.X > maxX) maxX = point.X;
            if (point.Y > maxY) maxY = point.Y;
        }

        // Points are relative to the shape, so its canvas offset is added. Unlike
        // PlaceLabelOnEllipse, an unset offset (NaN) counts as zero here instead of aborting.
        var offsetX = Canvas.GetLeft(shape);
        var offsetY = Canvas.GetTop(shape);
        if (double.IsNaN(offsetX)) offsetX = 0.0;
        if (double.IsNaN(offsetY)) offsetY = 0.0;

        left = minX + offsetX;
        top = minY + offsetY;
        width = maxX - minX;
        height = maxY - minY;
        return true;
    }

    public static Rect GetLabelRect(TextBlock label, double scale, double rotationDegrees)
    {
        label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var labelWidth = label.DesiredSize.Width;
        var labelHeight = label.DesiredSize.Height;
        var left = Canvas.GetLeft(label);
        var top = Canvas.GetTop(label);
        if (double.IsNaN(left)) left = 0.0;
        if (double.IsNaN(top)) top = 0.0;

        var inverseScale = scale > 1e-6 ? 1.0 / scale : 1.0;
        var centerX = left + labelWidth / 2.0;
        var centerY = top + labelHeight / 2.0;
        // Normalises any angle to 0 to 3 quarter turns, including negatives. For -90: rounding
        // gives -1, the C# remainder stays -1, adding 4 gives 3, and the final %4 leaves 3.
        var quarterTurns = ((int)Math.Round(rotationDegrees / 90.0) % 4 + 4) % 4;
        // Odd quarter turns swap width and height, both divided by scale. A 40 by 12 label turned
        // 90 degrees at scale 1 gives a 12 by 40 rectangle centred on the label's current centre.
        var rectWidth = (quarterTurns % 2 == 1 ? labelHeight : labelWidth) * inverseScale;
        var rectHeight = (quarterTurns % 2 == 1 ? labelWidth : labelHeight) * inverseScale;
        return new Rect(centerX - rectWidth / 2.0, centerY - rectHeight / 2.0, rectWidth, rectHeight);
    }
}
