/*
 * Converts canvas overlay shapes to and from stored annotation records and keeps them aligned with
 * the image when a viewer is resized. DescribeElement and CreateElement form a round trip keyed by
 * the same StringTable type tags; both store or prefer image-pixel coordinates over raw canvas
 * coordinates. elementMappings records, per element, the viewport size and image pixel size it was
 * last placed for. RefreshElementMappings and RescaleSlotElements compare that record with the
 * current geometry, call RescaleElement, then store the new geometry. RenderSlotOverlays builds a
 * slot's shapes once per key, sharing lists between viewers, and completedKeys stops repeated
 * builds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen;

internal partial class MainWindow : Window
{
    // Converts a canvas overlay element into a storable annotation record.
    private Annotation2 DescribeElement(UIElement element, ViewState view, string label)
    {
        // The struct is passed by ref to every TryClipToRect call, so each conversion in this
        // method sees the same owner, element, viewport and label.
        ClipContext context = default;
        context.Owner = this;
        context.Element = element;
        context.Viewport = view;
        context.Label = label;
        var dto = new Annotation2();
        // Hit is true when the element takes mouse input or when the active tool is a drawing
        // tool, so it can also be true for elements that currently ignore hit tests.
        bool hit = context.Element.IsHitTestVisible || IsDrawingTool(activeTool);

        if (context.Element is Line line)
        {
            dto.Type = StringTable.GetString388();
            dto.X1 = line.X1;
            dto.Y1 = line.Y1;
            dto.X2 = line.X2;
            dto.Y2 = line.Y2;
            dto.Thickness = line.StrokeThickness;
            dto.Color = BrushToHex(line.Stroke);
            dto.Hit = hit;
            // HasPixel is set only when both endpoints convert to pixel coordinates; otherwise the
            // record carries canvas coordinates alone, and CreateElement falls back to X1..Y2.
            if (TryClipToRect(line.X1, line.Y1, out var px1, out var py1, ref context) &&
                TryClipToRect(line.X2, line.Y2, out var px2, out var py2, ref context))
            {
                dto.HasPixel = true;
                dto.Px1 = px1;
                dto.Py1 = py1;
                dto.Px2 = px2;
                dto.Py2 = py2;
            }
        }
        else if (context.Element is Ellipse ellipse)
        {
            dto.Type = StringTable.GetString203();
            dto.Left = ZeroIfNaN(Canvas.GetLeft(ellipse));
            dto.Top = ZeroIfNaN(Canvas.GetTop(ellipse));
            dto.Width = ellipse.Width;
            dto.Height = ellipse.Height;
            dto.Thickness = ellipse.StrokeThickness;
            // The stroke is preferred and the fill is used only when no stroke is set; BrushToHex
            // turns a null or non-solid brush into its fixed fallback string.
            dto.Color = BrushToHex(ellipse.Stroke ?? ellipse.Fill);
            dto.Hit = hit;
            // The converted top-left and bottom-right corners of the bounding box become Px1/Py1
            // and Px2/Py2, which CreateElement normalizes again with Min and Abs.
            if (TryClipToRect(dto.Left, dto.Top, out var pxLeft, out var pyTop, ref context) &&
                TryClipToRect(dto.Left + dto.Width, dto.Top + dto.Height, out var pxRight, out var pyBottom, ref context))
            {
                dto.HasPixel = true;
                dto.Px1 = pxLeft;
                dto.Py1 = pyTop;
                dto.Px2 = pxRight;
                dto.Py2 = pyBottom;
            }
        }
        else if (context.Element is TextBlock text)
        {
            dto.Type = StringTable.GetString389();
            dto.Text = text.Text;
            dto.Left = ZeroIfNaN(Canvas.GetLeft(text));
            dto.Top = ZeroIfNaN(Canvas.GetTop(text));
            dto.FontSize = text.FontSize;
            // Any weight at or above SemiBold (OpenType 600) counts as bold, and CreateElement
            // restores it as SemiBold.
            dto.Bold = text.FontWeight.ToOpenTypeWeight() >= FontWeights.SemiBold.ToOpenTypeWeight();
            dto.Color = BrushToHex(text.Foreground);
            dto.Hit = hit;
            dto.UserPlaced = LabelPlacement.IsMarked(text);
            if (TryClipToRect(dto.Left, dto.Top, out var pxLeft, out var pyTop, ref context))
            {
                dto.HasPixel = true;
                dto.Px1 = pxLeft;
                dto.Py1 = pyTop;
                // The label's screen box is computed at the viewer's zoom and phase (which
                // ApplyViewState fills from the stored Rotate value), defaulting to zoom 1 and
                // phase 0 when there is no viewport.
                var screenBox = LabelPlacement.GetLabelRect(text, context.Viewport?.zoom ?? 1d, (double)(context.Viewport?.phase ?? 0));
                if (TryClipToRect(screenBox.Left, screenBox.Top, out var boxLeft, out var boxTop, ref context) &&
                    TryClipToRect(screenBox.Right, screenBox.Bottom, out var boxRight, out var boxBottom, ref context))
                {
                    // Min and Max keep the box ordered as left, top, right, bottom even if the
                    // converted corners come out swapped. For example, corners converting to
                    // (120,40) and (80,60) are stored as 80, 40, 120, 60.
                    dto.TextBoxPixel = new List<double>
                    {
                        Math.Min(boxLeft, boxRight), Math.Min(boxTop, boxBottom),
                        Math.Max(boxLeft, boxRight), Math.Max(boxTop, boxBottom)
                    };
                }
            }
        }
        else if (context.Element is Polyline polyline)
        {
            dto.Type = StringTable.GetString390();
            dto.Thickness = polyline.StrokeThickness;
            dto.Color = BrushToHex(polyline.Stroke);
            dto.Hit = hit;
            dto.Points = new List<double>();
            dto.PixelPoints = new List<double>();
            bool basePixelsComplete = true;
            // Points is a flat X,Y list, so three points give six values.
            foreach (var point in polyline.Points)
            {
                dto.Points.Add(point.X);
                dto.Points.Add(point.Y);
                // After the first point that fails to convert, no further conversions are
                // attempted, but the loop still copies every canvas point.
                if (basePixelsComplete && TryClipToRect(point.X, point.Y, out var px, out var py, ref context))
                {
                    dto.PixelPoints.Add(px);
                    dto.PixelPoints.Add(py);
                }
                else
                {
                    basePixelsComplete = false;
                }
            }
            // Pixel data is kept only when every point converted and the list is non-empty. A
            // partial list would not line up with Points, so it is dropped to null.
            dto.HasPixel = basePixelsComplete && dto.PixelPoints.Count == dto.Points.Count && dto.Points.Count > 0;
            if (!dto.HasPixel)
            {
                dto.PixelPoints = null;
            }
        }
        else if (context.Element is Polygon polygon)
        {
            dto.Type = StringTable.GetString391();
            dto.Thickness = polygon.StrokeThickness;
            // Here the fill is preferred over the stroke, the reverse of the ellipse order.
            dto.Color = BrushToHex(polygon.Fill ?? polygon.Stroke);
            dto.Hit = hit;
            dto.Points = new List<double>();
            foreach (var point in polygon.Points)
            {
                dto.Points.Add(point.X);
                dto.Points.Add(point.Y);
            }

            var left = Canvas.GetLeft(polygon);
            var top = Canvas.GetTop(polygon);
            // A polygon counts as positioned if either Canvas.Left or Canvas.Top is set. Its
            // points are then relative to that anchor, so only the anchor is converted to pixels.
            if (!double.IsNaN(left) || !double.IsNaN(top))
            {
                dto.Positioned = true;
                dto.Left = ZeroIfNaN(left);
                dto.Top = ZeroIfNaN(top);
                if (TryClipToRect(dto.Left, dto.Top, out var px, out var py, ref context))
                {
                    dto.HasPixel = true;
                    dto.Px1 = px;
                    dto.Py1 = py;
                }
            }
            else
            {
                dto.PixelPoints = new List<double>();
                // An empty polygon starts out incomplete, so it never gets HasPixel.
                bool basePixelsComplete = dto.Points.Count > 0;
                foreach (var point in polygon.Points)
                {
                    if (basePixelsComplete && TryClipToRect(point.X, point.Y, out var px, out var py, ref context))
                    {
                        dto.PixelPoints.Add(px);
                        dto.PixelPoints.Add(py);
                    }
                    else
                    {
                        basePixelsComplete = false;
                    }
                }
                dto.HasPixel = basePixelsComplete;
                if (!basePixelsComplete)
                {
                    dto.PixelPoints = null;
                }
            }
        }
        else
        {
            // Any other element gets only the GetString392 type tag and no geometry.
            dto.Type = StringTable.GetString392();
        }

        return dto;
    }

    // Restores the stored window/zoom/pan/orientation state of a series once.
    private void ApplyViewState(ViewState view)
    {
        var context = new SeriesKeyContext();
        if (view.series == null) return;
        context.SeriesUid = view.series.SeriesInstanceUid;
        // Once a series UID is in dirtySeriesUids, its view is not restored again, so later calls
        // leave the view's current values alone.
        if (dirtySeriesUids.Contains(context.SeriesUid)) return;

        var study = FindStudyForKey(view.series);
        DisplayState? state = null;
        if (study != null)
        {
            var report = LoadStudyCache(study);
            if (report != null)
            {
                state = report.Views.FirstOrDefault(context.MatchesViewSeries);
            }
        }

        // The UID is marked before the null check, so a series with no stored view is also tried
        // only once.
        dirtySeriesUids.Add(context.SeriesUid);
        if (state == null) return;

        view.windowWidth = state.Ww;
        view.windowLevel = state.Wl;
        view.isDragging = state.WwwlUser;
        // A stored scale of zero or below becomes 1.0; for example, 0 gives 1.0 and 2.5 stays 2.5.
        view.zoom = state.Scale <= 0 ? 1.0 : state.Scale;
        view.panX = state.PanX;
        view.panY = state.PanY;
        view.phase = state.Rotate;
        // These three flags are copied unchanged into the view fields named here.
        view.isLoaded = state.FlipH;
        view.isBusy = state.FlipV;
        view.isReady = state.Invert;
        // isMarked records that stored state was applied, and it is set only on this path.
        view.isMarked = true;
    }

    /// <summary>
    /// Looks for an existing overlay list under the key so that holders of the same key can share
    /// it. Annotation entries for which AllSelected holds are checked first, then other viewers for
    /// which AllSelected holds, then other viewers with any non-empty list. The list object itself
    /// is returned, and null is returned when nothing matches.
    /// </summary>
    private List<Annotation>? FindOverlaysForKey(ViewState view, string key)
    {
        foreach (var entry in annotations)
        {
            if (entry.series != null && entry.overlays.TryGetValue(key, out var items) && AllSelected(items))
            {
                return items;
            }
        }
        foreach (var other in viewers)
        {
            if (!ReferenceEquals(other, view) && other.series != null && other.overlays.TryGetValue(key, out var items) && AllSelected(items))
            {
                return items;
            }
        }
        foreach (var other in viewers)
        {
            if (!ReferenceEquals(other, view) && other.series != null && other.overlays.TryGetValue(key, out var items) && items.Count > 0)
            {
                return items;
            }
        }
        return null;
    }

    /// <summary>
    /// Records in elementMappings the geometry an element is now placed for, creating the entry on
    /// first use. The left field holds the viewport width, top holds its height, and width and
    /// height hold the image pixel size; RescaleElement passes them back to TryComputeFitScale in
    /// that order.
    /// </summary>
    private static void StoreElementMapping(UIElement element, double width, double height, int pixelWidth, int pixelHeight)
    {
        var state = elementMappings.GetValue(element, _ => new AttachedState());
        state.left = width;
        state.top = height;
        state.width = pixelWidth;
        state.height = pixelHeight;
    }

    private static bool TryGetImagePixelSize(ViewState view, out int pixelWidth, out int pixelHeight)
    {
        // Both outputs stay zero on every failing path.
        pixelWidth = pixelHeight = 0;
        if (view.previewImage.Source is not BitmapSource bitmap)
        {
            return false;
        }
        pixelWidth = bitmap.PixelWidth;
        pixelHeight = bitmap.PixelHeight;
        // A bitmap with zero width or height counts as a failure.
        return pixelWidth > 0 && pixelHeight > 0;
    }

    /// <summary>
    /// Computes the uniform scale that fits the whole image inside the viewport, and the offsets
    /// that center it. For example, an 800×600 viewport and a 512×512 image give a scale of
    /// min(1.5625, 1.171875) = 1.171875, an offsetX of (800 − 600)/2 = 100 and an offsetY of 0.
    /// </summary>
    private static bool TryComputeFitScale(double width, double height, int pixelWidth, int pixelHeight, out double scale, out double offsetX, out double offsetY)
    {
        scale = offsetX = offsetY = 0;
        // A viewport of 1 DIP or less counts as not laid out yet.
        if (width <= 1 || height <= 1 || pixelWidth <= 0 || pixelHeight <= 0)
        {
            return false;
        }
        scale = Math.Min(width / pixelWidth, height / pixelHeight);
        // A near-zero scale is rejected because RescaleElement divides by the old scale.
        if (scale < 1e-12)
        {
            return false;
        }
        offsetX = (width - pixelWidth * scale) / 2;
        offsetY = (height - pixelHeight * scale) / 2;
        return true;
    }

    // Moves an element from the viewport geometry it was drawn for to the current one.
    private static void RescaleElement(UIElement element, AttachedState state, double width, double height, int pixelWidth, int pixelHeight)
    {
        // map is filled from both fits: Top and Scale2 receive the old X and Y offsets, Left and
        // Bottom the new ones, and Right the ratio of new scale to old. It is then passed by ref
        // to MapToScreen and MapPolyline.
        MapContext map = default;
        // If either geometry cannot be fitted, the element is left unchanged.
        if (!TryComputeFitScale(state.left, state.top, state.width, state.height, out var oldScale, out map.Top, out map.Scale2))
        {
            return;
        }
        if (!TryComputeFitScale(width, height, pixelWidth, pixelHeight, out var newScale, out map.Left, out map.Bottom))
        {
            return;
        }
        // For example, widening the viewport from 800×600 to 1000×600 with a 512×512 image keeps
        // the scale at 1.171875, so Right is 1, while offsetX moves from 100 to 200.
        map.Right = newScale / oldScale;
        // When the ratio and both offsets are unchanged within tolerance, the element is left
        // exactly as it is.
        if (Math.Abs(map.Right - 1) < 1e-09 && Math.Abs(map.Left - map.Top) < 1e-06 && Math.Abs(map.Bottom - map.Scale2) < 1e-06)
        {
            return;
        }

        switch (element)
        {
            case Line line:
            {
                var start = MapToScreen(line.X1, line.Y1, ref map);
                var end = MapToScreen(line.X2, line.Y2, ref map);
                line.X1 = start.X;
                line.Y1 = start.Y;
                line.X2 = end.X;
                line.Y2 = end.Y;
                return;
            }
            case Polyline polyline:
                polyline.Points = MapPolyline(polyline.Points, ref map);
                return;
            // Only unpositioned polygons have their points mapped. A positioned polygon falls
            // through to the Canvas.Left/Top move below, since its points are relative to its
            // anchor.
            case Polygon polygon when double.IsNaN(Canvas.GetLeft(polygon)) && double.IsNaN(Canvas.GetTop(polygon)):
                polygon.Points = MapPolyline(polygon.Points, ref map);
                return;
            case Ellipse ellipse:
            {
                double left = ZeroIfNaN(Canvas.GetLeft(ellipse));
                double top = ZeroIfNaN(Canvas.GetTop(ellipse));
                double ellipseWidth = double.IsNaN(ellipse.Width) ? 0 : ellipse.Width;
                double ellipseHeight = double.IsNaN(ellipse.Height) ? 0 : ellipse.Height;
                var center = MapToScreen(left + ellipseWidth / 2, top + ellipseHeight / 2, ref map);
                // Ellipses of 8 DIP or less in both dimensions keep their size and are only
                // re-centered. Larger ones scale by the ratio, with a minimum of 1. This uses the
                // same threshold at which CreateElement gives solid fills.
                if (ellipseWidth > 8 || ellipseHeight > 8)
                {
                    ellipseWidth *= map.Right;
                    ellipseHeight *= map.Right;
                    ellipse.Width = Math.Max(1, ellipseWidth);
                    ellipse.Height = Math.Max(1, ellipseHeight);
                }
                // The new position is placed around the mapped center, so the ellipse stays
                // centered on the point MapToScreen returned.
                Canvas.SetLeft(ellipse, center.X - ellipseWidth / 2);
                Canvas.SetTop(ellipse, center.Y - ellipseHeight / 2);
                return;
            }
        }

        // Elements not handled above, such as text labels and positioned polygons, are moved by
        // their Canvas.Left/Top.
        double elementLeft = Canvas.GetLeft(element);
        double elementTop = Canvas.GetTop(element);
        if (!double.IsNaN(elementLeft) || !double.IsNaN(elementTop))
        {
            var mapped = MapToScreen(ZeroIfNaN(elementLeft), ZeroIfNaN(elementTop), ref map);
            // Only coordinates that were set are written back, so an unset Left or Top stays
            // unset; an unset coordinate is mapped as 0 only to complete the call.
            if (!double.IsNaN(elementLeft))
            {
                Canvas.SetLeft(element, mapped.X);
            }
            if (!double.IsNaN(elementTop))
            {
                Canvas.SetTop(element, mapped.Y);
            }
        }
    }

    /// <summary>
    /// Records the given geometry for elements that have no mapping yet, so the caller can then
    /// rescale them from that geometry. Elements that are already mapped keep their record, and
    /// invalid geometry records nothing.
    /// </summary>
    private static void MapUnmappedElements(IEnumerable<UIElement> elements, double width, double height, int pixelWidth, int pixelHeight)
    {
        if (width <= 1 || height <= 1 || pixelWidth <= 0 || pixelHeight <= 0)
        {
            return;
        }
        foreach (var element in elements)
        {
            if (!elementMappings.TryGetValue(element, out _))
            {
                StoreElementMapping(element, width, height, pixelWidth, pixelHeight);
            }
        }
    }

    /// <summary>
    /// Brings every element up to the viewer's current viewport and image size. An element is
    /// rescaled only if its recorded viewport differs by more than 0.5 DIP in width or height, or
    /// its pixel size differs at all. For example, a record of 800×600 at 512×512 checked against
    /// 800.3×600 is not rescaled but is recorded again.
    /// </summary>
    private static void RefreshElementMappings(ViewState view, IEnumerable<UIElement> elements)
    {
        // Without a viewport size or a bitmap, every mapping is left as it is.
        if (!TryGetViewportSize(view, out var width, out var height) || !TryGetImagePixelSize(view, out var pixelWidth, out var pixelHeight))
        {
            return;
        }
        foreach (var element in elements)
        {
            if (elementMappings.TryGetValue(element, out var state))
            {
                if (Math.Abs(state.left - width) > 0.5 || Math.Abs(state.top - height) > 0.5 || state.width != pixelWidth || state.height != pixelHeight)
                {
                    RescaleElement(element, state, width, height, pixelWidth, pixelHeight);
                }
            }
            StoreElementMapping(element, width, height, pixelWidth, pixelHeight);
        }
    }

    /// <summary>
    /// Handles a slot resize from oldSize to newSize. Elements never recorded are first treated as
    /// placed for oldSize, so they move too. Every element is then rescaled to newSize and recorded
    /// again, and LayoutAnnotations runs once after all have moved.
    /// </summary>
    private static void RescaleSlotElements(ViewState view, Size oldSize, Size newSize)
    {
        if (newSize.Width <= 1 || newSize.Height <= 1)
        {
            return;
        }
        if (view.visuals.Count == 0)
        {
            return;
        }
        if (!TryGetImagePixelSize(view, out var pixelWidth, out var pixelHeight))
        {
            return;
        }
        MapUnmappedElements(view.visuals, oldSize.Width, oldSize.Height, pixelWidth, pixelHeight);
        // The loop iterates over a copy of the list, so it is unaffected if view.visuals changes
        // meanwhile.
        foreach (var element in view.visuals.ToList())
        {
            if (elementMappings.TryGetValue(element, out var state))
            {
                RescaleElement(element, state, newSize.Width, newSize.Height, pixelWidth, pixelHeight);
            }
            StoreElementMapping(element, newSize.Width, newSize.Height, pixelWidth, pixelHeight);
        }
        LayoutAnnotations(view);
    }

    // Builds the stored overlay shapes for the series shown in a viewer slot.
    private void RenderSlotOverlays(ViewState view)
    {
        var context = new FrameRefreshContext();
        context.Frame = view;
        context.Window = this;
        if (context.Frame.series == null) return;

        // Path adds the GetString347 prefix when the series is in seriesCache, so the same key is
        // tracked separately in completedKeys for cached and uncached series.
        context.ShotKey = BuildSeriesKey(context.Frame);
        context.Frame.keys.Add(ToSeriesKey(context.ShotKey));
        context.Path = seriesCache.ContainsKey(context.Frame.series) ? StringTable.GetString347() + context.ShotKey : context.ShotKey;

        // Overlays that are already present, or found on another holder, are attached before the
        // completedKeys check, so these paths still run after a key is marked complete.
        if (context.Frame.overlays.TryGetValue(context.ShotKey, out var existing) && existing.Count > 0)
        {
            completedKeys.Add(context.Path);
            return;
        }
        var shared = FindOverlaysForKey(context.Frame, context.ShotKey);
        if (shared != null)
        {
            // The shared list object is stored here, not a copy.
            context.Frame.overlays[context.ShotKey] = shared;
            completedKeys.Add(context.Path);
            return;
        }
        // Each early exit below adds Path to completedKeys, so a key whose lookup found nothing is
        // not searched again.
        if (completedKeys.Contains(context.Path)) return;
        if (IsHiddenKey(context.ShotKey))
        {
            completedKeys.Add(context.Path);
            return;
        }
        if (excludedStudyUids.Contains(context.ShotKey))
        {
            completedKeys.Add(context.Path);
            return;
        }

        var study = FindStudyForKey(context.Frame.series);
        Shot? shot = null;
        if (study != null)
        {
            var report = LoadStudyCache(study);
            if (report != null)
            {
                shot = report.Shots.FirstOrDefault(context.MatchesShotKey);
            }
        }
        if (shot == null || shot.Items.Count == 0)
        {
            completedKeys.Add(context.Path);
            return;
        }

        FitCanvasToViewport(context.Frame);
        // If the bitmap or viewport is not ready, the build is rescheduled at Loaded dispatcher
        // priority, up to 20 times per Path. After the 20th retry it proceeds anyway, using
        // whatever coordinates convert.
        if (!(context.Frame.previewImage.Source is BitmapSource) || !TryGetViewportSize(context.Frame, out _, out _))
        {
            if (!overlayBuildAttempts.TryGetValue(context.Path, out var attempts))
            {
                attempts = 0;
            }
            if (attempts < 20)
            {
                overlayBuildAttempts[context.Path] = attempts + 1;
                Dispatcher.BeginInvoke(new Action(context.RefreshFrameIfKeyMatches), DispatcherPriority.Loaded);
                return;
            }
        }

        // From this point on, the key is marked complete whether or not any shapes are created.
        completedKeys.Add(context.Path);
        // The non-short-circuit & runs both lookups, so all four outputs are definitely assigned.
        // canMap is false if either lookup fails, and then no mappings are recorded.
        bool canMap = TryGetViewportSize(context.Frame, out var width, out var height) & TryGetImagePixelSize(context.Frame, out var pixelWidth, out var pixelHeight);
        var result = new List<Annotation>();
        foreach (var item in shot.Items)
        {
            // opacity takes the item thickness, or 1.0 when that is zero or negative;
            // CreateElement uses it as the fallback stroke thickness.
            var annotation = new Annotation
            {
                label = context.ShotKey,
                comment = item.Kind,
                color = ParseColorOrDefault(item.Color),
                opacity = item.Thickness <= 0 ? 1.0 : item.Thickness,
                shape = item.Assist
            };
            foreach (var element in item.Elements)
            {
                var visual = CreateElement(element, context.Frame, annotation);
                if (visual != null)
                {
                    if (canMap)
                    {
                        // Recording the geometry at creation lets later resizes move each shape
                        // from the layout it was built for.
                        StoreElementMapping(visual, width, height, pixelWidth, pixelHeight);
                    }
                    annotation.visuals.Add(visual);
                }
            }
            // Items that produce no visuals are dropped, and overlays is set only when at least
            // one annotation remains.
            if (annotation.visuals.Count > 0)
            {
                result.Add(annotation);
            }
        }
        if (result.Count > 0)
        {
            context.Frame.overlays[context.ShotKey] = result;
        }
    }

    // Creates the canvas element described by a stored annotation record.
    private UIElement? CreateElement(Annotation2 data, ViewState view, Annotation owner)
    {
        // A blank color parses to the fixed default, and a transparent color is replaced by the
        // owner's color.
        var color = ParseColorOrDefault(string.IsNullOrWhiteSpace(data.Color) ? null : data.Color);
        if (color == Colors.Transparent)
        {
            color = owner.color;
        }
        var brush = new SolidColorBrush(color);
        // A thickness of zero or below falls back to the owner's opacity field, which
        // RenderSlotOverlays fills from the item thickness.
        double thickness = data.Thickness > 0 ? data.Thickness : owner.opacity;

        if (data.Type == StringTable.GetString388())
        {
            double x1 = data.X1;
            double y1 = data.Y1;
            double x2 = data.X2;
            double y2 = data.Y2;
            // Pixel coordinates, converted to the current canvas by TryImageToCanvas, take
            // precedence over the stored canvas coordinates. If either endpoint fails to convert,
            // both stay canvas-based.
            if (data.HasPixel && TryImageToCanvas(view, data.Px1, data.Py1, out var cx1, out var cy1) && TryImageToCanvas(view, data.Px2, data.Py2, out var cx2, out var cy2))
            {
                x1 = cx1;
                y1 = cy1;
                x2 = cx2;
                y2 = cy2;
            }
            var line = new Line
            {
                X1 = x1,
                Y1 = y1,
                X2 = x2,
                Y2 = y2,
                Stroke = brush,
                StrokeThickness = thickness,
                IsHitTestVisible = data.Hit,
                Cursor = data.Hit ? Cursors.Hand : Cursors.Arrow,
                Tag = owner
            };
            // Only hit-testable shapes get the click handler.
            if (data.Hit)
            {
                line.MouseLeftButtonDown += OnItemMouseDown;
            }
            return line;
        }

        if (data.Type == StringTable.GetString203())
        {
            double left = data.Left;
            double top = data.Top;
            double width = data.Width;
            double height = data.Height;
            // The converted corners are normalized with Min and Abs. For example, (50,80) and
            // (30,20) give left 30, top 20, width 20 and height 60.
            if (data.HasPixel && TryImageToCanvas(view, data.Px1, data.Py1, out var cx1, out var cy1) && TryImageToCanvas(view, data.Px2, data.Py2, out var cx2, out var cy2))
            {
                left = Math.Min(cx1, cx2);
                top = Math.Min(cy1, cy2);
                width = Math.Abs(cx2 - cx1);
                height = Math.Abs(cy2 - cy1);
            }
            // An ellipse of 8 DIP or less in both directions is filled with the solid stroke
            // brush. Larger ones get a translucent fill of the same color at alpha 40 of 255.
            bool isSmall = width <= 8 && height <= 8;
            var ellipse = new Ellipse
            {
                Width = Math.Max(1, width),
                Height = Math.Max(1, height),
                Stroke = brush,
                Fill = isSmall ? brush : new SolidColorBrush(Color.FromArgb(40, color.R, color.G, color.B)),
                StrokeThickness = thickness,
                IsHitTestVisible = data.Hit,
                Cursor = data.Hit ? Cursors.Hand : Cursors.Arrow,
                Tag = owner
            };
            Canvas.SetLeft(ellipse, left);
            Canvas.SetTop(ellipse, top);
            if (data.Hit)
            {
                ellipse.MouseLeftButtonDown += OnItemMouseDown;
            }
            return ellipse;
        }

        if (data.Type == StringTable.GetString389())
        {
            double left = data.Left;
            double top = data.Top;
            if (data.HasPixel && TryImageToCanvas(view, data.Px1, data.Py1, out var cx, out var cy))
            {
                left = cx;
                top = cy;
            }
            // Text labels are always hit-testable, with a move cursor and label handlers, whatever
            // the stored Hit flag says. Missing text, font size and weight fall back to
            // GetString15, 14 and Normal.
            var text = new TextBlock
            {
                Text = data.Text ?? StringTable.GetString15(),
                Foreground = brush,
                FontSize = data.FontSize > 0 ? data.FontSize : 14,
                FontWeight = data.Bold ? FontWeights.SemiBold : FontWeights.Normal,
                IsHitTestVisible = true,
                Cursor = Cursors.SizeAll,
                Tag = owner
            };
            Canvas.SetLeft(text, left);
            Canvas.SetTop(text, top);
            WireLabelHandlers(text);
            // Restores the user-placed mark that DescribeElement read through
            // LabelPlacement.IsMarked.
            if (data.UserPlaced)
            {
                LabelPlacement.MarkLabel(text);
            }
            return text;
        }

        if (data.Type == StringTable.GetString390() && data.Points != null)
        {
            var points = new PointCollection();
            // Pixel points are used only when their count matches Points. A single failed
            // conversion clears them all, so the stored canvas points are used instead.
            if (data.HasPixel && data.PixelPoints != null && data.PixelPoints.Count == data.Points.Count)
            {
                for (int i = 0; i + 1 < data.PixelPoints.Count; i += 2)
                {
                    if (!TryImageToCanvas(view, data.PixelPoints[i], data.PixelPoints[i + 1], out var x, out var y))
                    {
                        points.Clear();
                        break;
                    }
                    points.Add(new Point(x, y));
                }
            }
            if (points.Count == 0)
            {
                // A trailing unpaired value is ignored; for example, five values give two points.
                for (int i = 0; i + 1 < data.Points.Count; i += 2)
                {
                    points.Add(new Point(data.Points[i], data.Points[i + 1]));
                }
            }
            // A polyline gets a translucent fill only when the owner's comment equals
            // GetString189. No click handler or cursor is attached here.
            var polyline = new Polyline
            {
                Points = points,
                Stroke = brush,
                StrokeThickness = thickness,
                Fill = owner.comment == StringTable.GetString189() ? new SolidColorBrush(Color.FromArgb(40, color.R, color.G, color.B)) : null,
                IsHitTestVisible = data.Hit,
                Tag = owner
            };
            return polyline;
        }

        if (data.Type == StringTable.GetString391() && data.Points != null)
        {
            var basePoints = new PointCollection();
            for (int i = 0; i + 1 < data.Points.Count; i += 2)
            {
                basePoints.Add(new Point(data.Points[i], data.Points[i + 1]));
            }
            // Polygons are filled with the brush, and positioned ones get a white outline. A
            // missing thickness defaults to 0.5 instead of the owner's value.
            var polygon = new Polygon
            {
                Fill = brush,
                Stroke = data.Positioned ? Brushes.White : brush,
                StrokeThickness = data.Thickness > 0 ? data.Thickness : 0.5,
                IsHitTestVisible = data.Hit,
                Cursor = data.Hit ? Cursors.Hand : Cursors.Arrow,
                Tag = owner
            };
            // A positioned polygon keeps its relative points, and only its anchor is converted
            // from pixels.
            if (data.Positioned)
            {
                polygon.Points = basePoints;
                double left = data.Left;
                double top = data.Top;
                if (data.HasPixel && TryImageToCanvas(view, data.Px1, data.Py1, out var cx, out var cy))
                {
                    left = cx;
                    top = cy;
                }
                Canvas.SetLeft(polygon, left);
                Canvas.SetTop(polygon, top);
            }
            else
            {
                var pixelPoints = new PointCollection();
                if (data.HasPixel && data.PixelPoints != null && data.PixelPoints.Count == data.Points.Count)
                {
                    for (int i = 0; i + 1 < data.PixelPoints.Count; i += 2)
                    {
                        if (!TryImageToCanvas(view, data.PixelPoints[i], data.PixelPoints[i + 1], out var x, out var y))
                        {
                            pixelPoints.Clear();
                            break;
                        }
                        pixelPoints.Add(new Point(x, y));
                    }
                }
                // The pixel-derived points are used only if every pair converted.
                polygon.Points = pixelPoints.Count > 0 ? pixelPoints : basePoints;
            }
            if (data.Hit)
            {
                polygon.MouseLeftButtonDown += OnItemMouseDown;
            }
            return polygon;
        }

        // Records with an unknown type, and polyline or polygon records without Points, yield
        // null, which RenderSlotOverlays skips.
        return null;
    }

    /// <summary>
    /// Applies annotationsVisible to every visual in every viewer, then updates the toggle button,
    /// labels, icon and status text to match. Hiding uses Collapsed, so hidden elements take no
    /// layout space.
    /// </summary>
    private void RefreshVisibility()
    {
        var visibility = annotationsVisible ? Visibility.Visible : Visibility.Collapsed;
        foreach (var viewer in viewers)
        {
            foreach (UIElement element in viewer.visuals)
            {
                element.Visibility = visibility;
            }
        }
        if (toggleButton != null)
        {
            // When annotations are hidden, the button is dimmed to 0.45 opacity.
            toggleButton.Opacity = annotationsVisible ? 1.0 : 0.45;
        }
        string label = annotationsVisible
            ? Localizer.Choose(StringTable.GetString395(), StringTable.GetString396())
            : Localizer.Choose(StringTable.GetString393(), StringTable.GetString394());
        if (visibilityLabel != null)
        {
            visibilityLabel.Text = label;
        }
        if (visibilitySharpLabel != null)
        {
            visibilitySharpLabel.Text = label;
        }
        if (visibilityIcon != null)
        {
            // The icon changes only if the resource is found and is a Geometry; otherwise the
            // previous icon stays.
            if (TryFindResource(annotationsVisible ? StringTable.GetString399() : StringTable.GetString397()) is Geometry icon)
            {
                visibilityIcon.Data = icon;
            }
        }
        statusText.Text = annotationsVisible
            ? Localizer.Choose(StringTable.GetString402(), StringTable.GetString403())
            : Localizer.Choose(StringTable.GetString400(), StringTable.GetString401());
    }

    private static string BrushToHex(Brush brush)
    {
        // A null or non-solid brush maps to the fixed GetString404 string.
        if (brush is not SolidColorBrush solid)
        {
            return StringTable.GetString404();
        }
        return ColorToHex(solid.Color);
    }

    private static string ColorToHex(Color color)
    {
        var format = StringTable.GetString406();
        // Only red, green and blue are written, each with the GetString406 format, so the alpha
        // channel is not stored.
        return StringTable.GetString405() + color.R.ToString(format) + color.G.ToString(format) + color.B.ToString(format);
    }

    private static Color ParseColorOrDefault(string? value)
    {
        // Blank or unparsable input returns the fixed RGB(245, 215, 110) default instead of
        // throwing.
        if (string.IsNullOrWhiteSpace(value))
        {
            return Color.FromRgb(245, 215, 110);
        }
        try
        {
            return (Color)ColorConverter.ConvertFromString(value);
        }
        catch
        {
            return Color.FromRgb(245, 215, 110);
        }
    }

    private static double ZeroIfNaN(double value)
    {
        // Canvas.GetLeft and GetTop return NaN when the property was never set; this maps that
        // case to 0.
        if (!double.IsNaN(value))
        {
            return value;
        }
        return 0;
    }

    // Removes the hovered measurement from every viewer, entry and panel.
    private void ClearPendingOverlay()
    {
        // The click step is reset even when there is no placeholder.
        TpaClickStep = 0;
        if (FirstLinePlaceholder != null)
        {
            var hovered = FirstLinePlaceholder;
            // The field is cleared before the removal starts.
            FirstLinePlaceholder = null;
            foreach (var viewer in viewers)
            {
                if (viewer != null)
                {
                    RemoveAnnotation(viewer, hovered);
                }
            }
            foreach (var entry in annotations)
            {
                // Lists are looked up under the annotation's label, and a key whose list becomes
                // empty is removed. Because FindOverlaysForKey hands out the same list object to
                // several holders, removing from one list affects every holder of it.
                if (entry.overlays.TryGetValue(hovered.label, out var items))
                {
                    items.Remove(hovered);
                    if (items.Count == 0)
                    {
                        entry.overlays.Remove(hovered.label);
                    }
                }
            }
            foreach (UIElement element in hovered.visuals)
            {
                // Finally, each visual is detached from whatever Panel still holds it.
                if (VisualTreeHelper.GetParent(element) is Panel panel)
                {
                    panel.Children.Remove(element);
                }
            }
        }
    }
}
