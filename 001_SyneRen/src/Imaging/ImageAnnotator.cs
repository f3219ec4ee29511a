using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Resources;

namespace Imaging;

/// <summary>
/// Burns a shot's stored annotations into its image, for printing.
/// </summary>
internal static class ImageAnnotator
{
    /// <summary>
    /// Draws every element that has pixel coordinates (lines, ellipses, texts, polylines and
    /// polygons) onto the image, then applies the flips and the rotation (degrees, clockwise) the
    /// viewer shows it with. Null annotations give the oriented image alone.
    /// </summary>
    public static BitmapSource RenderAnnotated(BitmapSource bitmap, bool flipHorizontal, bool flipVertical, int rotation, List<Annotation> annotations)
    {
        int width = bitmap.PixelWidth;
        int height = bitmap.PixelHeight;
        var visual = new DrawingVisual();
        using (DrawingContext context = visual.RenderOpen())
        {
            context.DrawImage(bitmap, new Rect(0, 0, width, height));
            foreach (Annotation annotation in annotations ?? new List<Annotation>())
            {
                foreach (Annotation2 element in annotation.Elements)
                {
                    if (element.HasPixel)
                        DrawElement(context, element, ParseColor(element.Color ?? annotation.Color));
                }
            }
        }
        var target = new RenderTargetBitmap(width, height, 96d, 96d, PixelFormats.Pbgra32);
        target.Render(visual);
        var orientation = new TransformGroup();
        orientation.Children.Add(new ScaleTransform(flipHorizontal ? -1 : 1, flipVertical ? -1 : 1));
        orientation.Children.Add(new RotateTransform(rotation));
        var oriented = new TransformedBitmap(target, orientation);
        oriented.Freeze();
        return oriented;
    }

    private static void DrawElement(DrawingContext context, Annotation2 element, Color color)
    {
        var brush = new SolidColorBrush(color);
        var pen = new Pen(brush, System.Math.Max(1d, element.Thickness));
        if (element.Type == StringTable.GetString388())
        {
            context.DrawLine(pen, new Point(element.Px1, element.Py1), new Point(element.Px2, element.Py2));
        }
        else if (element.Type == StringTable.GetString203())
        {
            var center = new Point((element.Px1 + element.Px2) / 2, (element.Py1 + element.Py2) / 2);
            context.DrawEllipse(null, pen, center, System.Math.Abs(element.Px2 - element.Px1) / 2, System.Math.Abs(element.Py2 - element.Py1) / 2);
        }
        else if (element.Type == StringTable.GetString389())
        {
            var text = new FormattedText(element.Text ?? StringTable.GetString15(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(new FontFamily(StringTable.GetOverlayFontFamily()), FontStyles.Normal, element.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
                element.FontSize, brush, 1d);
            context.DrawText(text, new Point(element.Px1, element.Py1));
        }
        else if ((element.Type == StringTable.GetString390() || element.Type == StringTable.GetString391()) && element.PixelPoints is { Count: >= 4 } points)
        {
            bool closed = element.Type == StringTable.GetString391();
            var geometry = new StreamGeometry();
            using (StreamGeometryContext figure = geometry.Open())
            {
                figure.BeginFigure(new Point(points[0], points[1]), closed, closed);
                for (int i = 2; i + 1 < points.Count; i += 2)
                    figure.LineTo(new Point(points[i], points[i + 1]), true, false);
            }
            context.DrawGeometry(closed ? brush : null, pen, geometry);
        }
    }

    private static Color ParseColor(string text)
    {
        try
        {
            if (ColorConverter.ConvertFromString(text) is Color color)
                return color;
        }
        catch
        {
        }
        return Color.FromRgb(245, 215, 110);
    }
}
