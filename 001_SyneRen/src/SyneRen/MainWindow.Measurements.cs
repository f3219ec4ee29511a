/*
 * Builds and manages the annotation overlays drawn on a viewer's canvas: calibrated distance
 * lines, ellipse regions with pixel statistics, arrows and a text-entry box. Each draw method
 * first records an undo step with PushUndoMeasurement, then builds WPF shapes, groups them in an
 * Annotation and registers it through AttachItem. Spacing values read from the image file or its
 * geometry are stored back on the ViewState, so later measurements on the same viewer reuse them.
 * RefreshAnnotations keys stored annotations by series, image index and track through
 * BuildSeriesKey and moves their visuals onto this viewer's canvas, taking them from any other
 * viewer that holds them. ClearOverlays, ResetProbe and ResetAnnotations remove visuals and
 * in-progress probe elements at different depths of reset.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls.Primitives;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Rectangle = System.Windows.Shapes.Rectangle;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingPoint = System.Drawing.Point;
using DrawingSize = System.Drawing.Size;
using DrawingBounds = System.Drawing.Rectangle;
using DrawingColor = System.Drawing.Color;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using Path = System.IO.Path;
using FileDialog = Microsoft.Win32.FileDialog;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Ellipse = System.Windows.Shapes.Ellipse;
using TextBox = System.Windows.Controls.TextBox;
using SyneRen;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen
{
    internal partial class MainWindow
    {
        /// <summary>
        /// Draws a line between p1 and p2 with end bars, a centre cross and a distance label. p1/p2
        /// are canvas positions for drawing, while tool0/tool1 are the points passed to the
        /// distance calculation, so the label value can use a different coordinate space from the
        /// drawing.
        /// </summary>
        private void DrawMeasurement(ViewState v, Point p1, Point p2, Point tool0, Point tool1)
        {
            // The undo step is pushed before any state changes, so an undo also restores the
            // spacing values written to v below.
            PushUndoMeasurement(v);

            // Compute scientific distance (with pixel spacing calibration)
            if (!string.IsNullOrEmpty(v.filePath))
            {
                (double pr, double pc, bool ok) = PixelSpacingReader.ReadPixelSpacing(v.filePath);
                // Only a successful read with both spacings positive overwrites the viewer's
                // scale. A failed read keeps whatever scale and hasFocus a previous measurement
                // left on v.
                if (ok && pr > 0 && pc > 0)
                {
                    v.scaleX = pr;
                    v.scaleY = pc;
                    v.hasFocus = true;
                }
            }
            // Fall back to the image geometry spacing unless it is the 1.0 default.
            if (!v.hasFocus || v.scaleX <= 0 || v.scaleY <= 0)
            {
                ImageGeometry geometry = v.Geometry;
                if (geometry != null && geometry.Valid && geometry.RowSpacing > 0 && geometry.ColSpacing > 0
                    && !(Math.Abs(geometry.RowSpacing - 1.0) < 1e-9 && Math.Abs(geometry.ColSpacing - 1.0) < 1e-9))
                {
                    v.scaleX = geometry.RowSpacing;
                    v.scaleY = geometry.ColSpacing;
                    v.hasFocus = true;
                }
            }
            // The distance always uses v.scaleX/v.scaleY, which may be spacing set by an earlier
            // call. hasFocus is passed to FormatMeasurement so the label can show whether the
            // value is calibrated.
            double dist = PixelSpacingReader.Distance(tool0.X, tool0.Y, tool1.X, tool1.Y, v.scaleX, v.scaleY);

            Brush strokeBrush = CreateColorBrush();
            // Thickness is clamped to at least 0.5. With lineThickness 1, handleR = 4 + 1*2 = 6,
            // so each end bar extends 6 units on both sides of its endpoint.
            double vs = Math.Max(0.5, lineThickness);
            double handleR = 4 + vs * 2; // scales with line thickness

            {
                // Line
                double dx = p2.X - p1.X, dy = p2.Y - p1.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                // A zero-length line (p1 equals p2) falls back to the direction (1,0), so the end
                // bars are still drawn vertically instead of producing NaN coordinates.
                double nx = len > 1e-6 ? dx / len : 1, ny = len > 1e-6 ? dy / len : 0;
                // Rotating the unit direction by 90 degrees gives the bar direction. For p1=(0,0),
                // p2=(3,4): len 5, n=(0.6,0.8), perp=(-0.8,0.6). With handleR 6, bar h1 runs from
                // (4.8,-3.6) to (-4.8,3.6).
                double perpX = -ny, perpY = nx; // perpendicular unit vector

                // Every stroke width here is divided by GetCurrentScale(), tying the drawn width
                // to the current scale factor instead of using raw canvas units.
                Line line = new()
                {
                    X1 = p1.X,
                    Y1 = p1.Y,
                    X2 = p2.X,
                    Y2 = p2.Y,
                    Stroke = strokeBrush,
                    StrokeThickness = vs / GetCurrentScale(),
                    IsHitTestVisible = true,
                    Cursor = Cursors.Hand
                };

                // End handles - perpendicular bars
                Line h1 = new()
                {
                    X1 = p1.X - perpX * handleR,
                    Y1 = p1.Y - perpY * handleR,
                    X2 = p1.X + perpX * handleR,
                    Y2 = p1.Y + perpY * handleR,
                    Stroke = strokeBrush,
                    StrokeThickness = vs / GetCurrentScale(),
                    IsHitTestVisible = false
                };
                Line h2 = new()
                {
                    X1 = p2.X - perpX * handleR,
                    Y1 = p2.Y - perpY * handleR,
                    X2 = p2.X + perpX * handleR,
                    Y2 = p2.Y + perpY * handleR,
                    Stroke = strokeBrush,
                    StrokeThickness = vs / GetCurrentScale(),
                    IsHitTestVisible = false
                };

                // Center cross handle
                double cx = (p1.X + p2.X) / 2, cy = (p1.Y + p2.Y) / 2;
                // The cross arm is a fixed 4 units and does not grow with line thickness, unlike
                // handleR.
                double arm = 4;
                Line c1 = new()
                {
                    X1 = cx - arm,
                    Y1 = cy,
                    X2 = cx + arm,
                    Y2 = cy,
                    Stroke = strokeBrush,
                    StrokeThickness = vs / GetCurrentScale(),
                    IsHitTestVisible = false
                };
                Line c2 = new()
                {
                    X1 = cx,
                    Y1 = cy - arm,
                    X2 = cx,
                    Y2 = cy + arm,
                    Stroke = strokeBrush,
                    StrokeThickness = vs / GetCurrentScale(),
                    IsHitTestVisible = false
                };

                // Distance label at midpoint
                TextBlock label = new()
                {
                    Text = FormatMeasurement(dist, v.hasFocus),
                    Foreground = strokeBrush,
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    IsHitTestVisible = true,
                    Cursor = Cursors.Hand
                };
                // The final argument 0 is passed as the label's placement offset along the p1 to
                // p2 line.
                PositionLabelOnLine(v, label, p1, p2, 0);
                // The annotation's opacity field receives the clamped line thickness, the same
                // value used as vs above.
                Annotation entry = new()
                {
                    comment = StringTable.GetString205(),
                    color = accentColor,
                    opacity = Math.Max(0.5, lineThickness)
                };
                // All six elements go into one Annotation, so refresh, clear and restyle treat the
                // line, its handles and its label as a single item.
                entry.visuals.Add(line);
                entry.visuals.Add(h1);
                entry.visuals.Add(h2);
                entry.visuals.Add(c1);
                entry.visuals.Add(c2);
                entry.visuals.Add(label);

                AttachItem(v, entry);
                statusText.Text = StringTable.GetString208() + label.Text;
            }
        }
        /// <summary>
        /// Draws an ellipse with a translucent fill and a label. The label text depends on how far
        /// the measurement can go: viewport area only, image-pixel area, calibrated area, or full
        /// ROI statistics from the image file.
        /// </summary>
        private void DrawEllipseStatistics(ViewState v, double x, double y, double w, double h)
        {
            PushUndoMeasurement(v);
            FitCanvasToViewport(v);
            Brush strokeBrush = CreateColorBrush();
            // Alpha 40 of 255 gives a faint fill in the accent colour, so the image stays visible
            // under the region.
            Color flatColor = Color.FromArgb(40, accentColor.R, accentColor.G, accentColor.B);
            // Width and height are clamped to at least 1, so a zero-size drag still yields a
            // visible ellipse. The statistics below use the unclamped w and h.
            Ellipse el = new()
            {
                Width = Math.Max(1, w),
                Height = Math.Max(1, h),
                Stroke = strokeBrush,
                StrokeThickness = Math.Max(0.5, lineThickness) / GetCurrentScale(),
                Fill = new SolidColorBrush(flatColor),
                IsHitTestVisible = true,
                Cursor = Cursors.Hand
            };
            Canvas.SetLeft(el, x);
            Canvas.SetTop(el, y);

            // Calculate area and ROI results
            if (!string.IsNullOrEmpty(v.filePath))
            {
                (double pr, double pc, bool ok) = PixelSpacingReader.ReadPixelSpacing(v.filePath);
                // Unlike DrawMeasurement, there is no geometry fallback here. Only the file
                // spacing, or a scale already stored on v, is used.
                if (ok && pr > 0 && pc > 0)
                {
                    v.scaleX = pr;
                    v.scaleY = pc;
                    v.hasFocus = true;
                }
            }

            double cxC = x + w / 2d;
            double cyC = y + h / 2d;
            double centerX, centerY, edgeX = 0, edgeY = 0, unused;
            // Maps the centre, the right-edge midpoint and the bottom-edge midpoint into image
            // coordinates. The && chain stops at the first failed mapping, and mapped is then
            // false. Example: x=10, w=20 gives centre 20 and right edge 30. If the image is shown
            // at half size, these map to 40 and 60, giving radiusX 20.
            bool mapped = TryViewportToImage(v, cxC, cyC, out centerX, out centerY)
                && TryViewportToImage(v, x + w, cyC, out edgeX, out unused)
                && TryViewportToImage(v, cxC, y + h, out unused, out edgeY);

            string labelText;
            string infoResults;
            // Without a mapping to image space, the label shows w*h in viewport units and no
            // statistics are attempted.
            if (!mapped)
            {
                string pixelArea = (w * h).ToString(StringTable.GetString171());
                labelText = Localizer.Choose(
                    StringTable.GetString650() + pixelArea + StringTable.GetString651(),
                    StringTable.GetString650() + pixelArea + StringTable.GetString652());
                infoResults = Localizer.Choose(StringTable.GetString653(), StringTable.GetString654());
            }
            else
            {
                // Radii are measured in image pixels and clamped to at least 0.5, so a very thin
                // ellipse still has a nonzero sampling area.
                double radiusX = Math.Max(0.5, Math.Abs(edgeX - centerX));
                double radiusY = Math.Max(0.5, Math.Abs(edgeY - centerY));
                string path = v.filePath;
                // With no file path on the viewer, the path of the current series instance is used
                // instead. imageIndex is clamped into range, so index 7 in a five-instance series
                // reads instance 4.
                if (string.IsNullOrEmpty(path) && v.series != null && v.series.Count > 0)
                {
                    int index = Math.Clamp(v.imageIndex, 0, v.series.Count - 1);
                    path = v.series.Instances[index].FilePath;
                }

                if (string.IsNullOrEmpty(path))
                {
                    // With no file to sample, the area is π·radiusX·radiusY in image pixels, with
                    // no calibration applied.
                    string pixelArea = (Math.PI * radiusX * radiusY).ToString(StringTable.GetString171());
                    labelText = Localizer.Choose(
                        StringTable.GetString650() + pixelArea + StringTable.GetString655(),
                        StringTable.GetString650() + pixelArea + StringTable.GetString656());
                    infoResults = Localizer.Choose(StringTable.GetString657(), StringTable.GetString658());
                }
                else
                {
                    // trackIndex is clamped to at least 0 before being passed to MeasureEllipse. A
                    // null result falls back to the area-only label from FormatAreaLabel.
                    RoiStatistics.RoiResult? stats = RoiStatistics.MeasureEllipse(path, centerX, centerY, radiusX, radiusY,
                        v.scaleX, v.scaleY, v.hasFocus, Math.Max(0, v.trackIndex));
                    if (!stats.HasValue)
                    {
                        string areaStr = FormatAreaLabel(v, radiusX, radiusY);
                        labelText = Localizer.Choose(
                            StringTable.GetString178() + areaStr + StringTable.GetString659(),
                            StringTable.GetString178() + areaStr + StringTable.GetString660());
                        infoResults = Localizer.Choose(StringTable.GetString661(), StringTable.GetString662());
                    }
                    else
                    {
                        RoiStatistics.RoiResult result = stats.Value;
                        // When AreaIsMm2 is set, areas of at least 100 are divided by 100 and
                        // given a different format and suffix. For example, 250 is formatted as
                        // 2.5, while 80 keeps its value with the smaller-unit suffix.
                        string areaStr = !result.AreaIsMm2
                            ? StringTable.GetString170() + result.Area.ToString(StringTable.GetString171()) + StringTable.GetString172()
                            : result.Area >= 100.0
                                ? StringTable.GetString170() + (result.Area / 100.0).ToString(StringTable.GetString175()) + StringTable.GetString176()
                                : StringTable.GetString170() + result.Area.ToString(StringTable.GetString173()) + StringTable.GetString174();

                        // A result with zero sampled pixels shows only the area. The status line
                        // uses result.Debug, or a fixed fallback when Debug is blank.
                        if (result.Count == 0)
                        {
                            string debugPts = string.IsNullOrWhiteSpace(result.Debug)
                                ? Localizer.Choose(StringTable.GetString663(), StringTable.GetString664())
                                : result.Debug;
                            labelText = StringTable.GetString178() + areaStr;
                            infoResults = Localizer.Choose(StringTable.GetString665(), StringTable.GetString666()) + debugPts;
                        }
                        else
                        {
                            // The unit suffix after the mean depends on IsHu. Std dev, max and min
                            // are written without a unit.
                            string unit = result.IsHu ? StringTable.GetString182() : StringTable.GetString15();
                            labelText =
                                StringTable.GetString183() + result.Mean.ToString(StringTable.GetString173()) + unit +
                                StringTable.GetString184() + result.StdDev.ToString(StringTable.GetString173()) +
                                StringTable.GetString130() + StringTable.GetString667() +
                                result.Max.ToString(StringTable.GetString171()) + StringTable.GetString186() +
                                result.Min.ToString(StringTable.GetString171()) + StringTable.GetString130() +
                                areaStr;

                            // Non-HU results append the pixel count and Debug text to the status
                            // line, while HU results show only the count.
                            if (!result.IsHu)
                            {
                                infoResults = Localizer.Choose(
                                    StringTable.GetString668() + result.Count + StringTable.GetString669() + result.Debug,
                                    StringTable.GetString670() + result.Count + StringTable.GetString669() + result.Debug);
                            }
                            else
                            {
                                infoResults = Localizer.Choose(
                                    StringTable.GetString671() + result.Count + StringTable.GetString153(),
                                    StringTable.GetString672() + result.Count + StringTable.GetString153());
                            }
                        }
                    }
                }
            }

            TextBlock label = new()
            {
                Text = labelText,
                Foreground = strokeBrush,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                IsHitTestVisible = true,
                Cursor = Cursors.Hand
            };
            PositionLabelForShape(v, label, el);

            Annotation entry = new()
            {
                comment = StringTable.GetString203(),
                color = accentColor,
                opacity = Math.Max(0.5, lineThickness)
            };
            entry.visuals.Add(el);
            entry.visuals.Add(label);
            AttachItem(v, entry);
            // statusText is assigned directly before SetStatusText is called. If that call throws,
            // the exception is swallowed and the directly set text remains.
            statusText.Text = infoResults;
            try
            {
                SetStatusText(false, infoResults);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Formats an ellipse area from image-pixel radii. Calibrated spacing is applied only when
        /// hasFocus is set and both scales are positive; otherwise the area stays in pixels.
        /// Example: radii 10 and 5 with both scales 0.5 gives π·5·2.5 ≈ 39.27, which is below 100.
        /// With both scales 1.0 the area is about 157.1, which is divided by 100 and formatted as
        /// 1.571.
        /// </summary>
        private static string FormatAreaLabel(ViewState v, double radiusX, double radiusY)
        {
            if (v.hasFocus && v.scaleX > 0 && v.scaleY > 0)
            {
                // radiusX is multiplied by scaleY and radiusY by scaleX, matching how
                // DrawMeasurement stores row spacing in scaleX and column spacing in scaleY.
                double area = Math.PI * (radiusX * v.scaleY) * (radiusY * v.scaleX);
                if (area >= 100.0)
                {
                    return StringTable.GetString170() + (area / 100.0).ToString(StringTable.GetString175()) + StringTable.GetString176();
                }
                return StringTable.GetString170() + area.ToString(StringTable.GetString173()) + StringTable.GetString174();
            }
            return StringTable.GetString170() + (Math.PI * radiusX * radiusY).ToString(StringTable.GetString171()) + StringTable.GetString172();
        }
        /// <summary>
        /// Draws a straight line from p1 with a filled triangular head at p2. Here the stroke width
        /// is the clamped thickness, not divided by GetCurrentScale().
        /// </summary>
        private void DrawArrow(ViewState v, Point p1, Point p2)
        {
            PushUndoMeasurement(v);
            FitCanvasToViewport(v);
            Brush strokeBrush = CreateColorBrush();
            double vs = Math.Max(0.5, lineThickness);

            // Line from p1 to p2
            Line line = new()
            {
                X1 = p1.X,
                Y1 = p1.Y,
                X2 = p2.X,
                Y2 = p2.Y,
                Stroke = strokeBrush,
                StrokeThickness = vs,
                IsHitTestVisible = true,
                Cursor = Cursors.Hand
            };

            // Arrowhead triangle at p2.
            double dx = p2.X - p1.X, dy = p2.Y - p1.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length arrow uses len 1. Since dx and dy are then 0, the unit vector is (0,0)
            // and all three head points collapse onto p2.
            if (len < 1e-6) len = 1;
            double ux = dx / len, uy = dy / len;
            // Head points sit arrowLen back from the tip along the line, offset by ±arrowW across
            // it. Example: p1=(0,0), p2=(10,0), thickness 1 gives arrowLen 12 and arrowW 5, so the
            // barbs are at (-2,5) and (-2,-5).
            double arrowLen = 10 + vs * 2;      // scales with line thickness
            double arrowW = 4 + vs;          // same — scales with line thickness
            System.Windows.Point tip = p2;
            System.Windows.Point bg = new(p2.X - ux * arrowLen - uy * arrowW, p2.Y - uy * arrowLen + ux * arrowW);
            System.Windows.Point barb2 = new(p2.X - ux * arrowLen + uy * arrowW, p2.Y - uy * arrowLen - ux * arrowW);
            Polygon arrowHead = new()
            {
                Points = new PointCollection { tip, bg, barb2 },
                Fill = strokeBrush,
                Stroke = strokeBrush,
                StrokeThickness = 0.5,
                IsHitTestVisible = true,
                Cursor = Cursors.Hand
            };

            Annotation entry = new()
            {
                comment = StringTable.GetString673(),
                color = accentColor,
                opacity = Math.Max(0.5, lineThickness)
            };
            entry.visuals.Add(line);
            entry.visuals.Add(arrowHead);
            AttachItem(v, entry);
            statusText.Text = Localizer.Choose(StringTable.GetString674(), StringTable.GetString675());
        }
        /// <summary>
        /// Places a text box on the canvas at pos and hands it to a NoteTextEditor, together with
        /// the viewer, this window and the anchor point. The editor's key and focus-loss handlers
        /// take over from here.
        /// </summary>
        private void ShowTextEditor(ViewState v, Point pos)
        {
            NoteTextEditor editor = new NoteTextEditor();
            editor.NoteItem = v;
            editor.NoteWindow = this;
            editor.NoteAnchorPoint = pos;
            FitCanvasToViewport(v);
            // Background alpha 204 of 255 gives a mostly opaque dark box over the image, with
            // border and text in the current accent brush.
            TextBox inputBox = new()
            {
                Width = 180,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = CreateColorBrush(),
                Background = new SolidColorBrush(Color.FromArgb(204, 16, 20, 28)),
                BorderBrush = CreateColorBrush(),
                BorderThickness = new Thickness(1),
                CaretBrush = Brushes.White,
                AcceptsReturn = false
            };
            editor.NoteTextBox = inputBox;
            // Any failure when setting the input language is ignored, leaving the box with its
            // default language.
            try
            {
                inputBox.Language = System.Windows.Markup.XmlLanguage.GetLanguage(StringTable.GetString676());
            }
            catch
            {
            }
            Canvas.SetLeft(inputBox, pos.X);
            Canvas.SetTop(inputBox, pos.Y);
            v.canvas.Children.Add(inputBox);
            // Ensure TextBox has keyboard focus and caret for typing
            inputBox.Focus();
            // Focus() alone sets logical focus. Keyboard.Focus also moves keyboard input to the
            // box, so typing starts without a click.
            Keyboard.Focus(inputBox);

            // Handlers are attached only after the box is on the canvas and focused.
            inputBox.KeyDown += editor.OnNoteKeyDown;
            inputBox.LostKeyboardFocus += editor.OnNoteFocusLost;
            statusText.Text = Localizer.Choose(StringTable.GetString677(), StringTable.GetString678());
        }
        /// <summary>
        /// Builds the overlay key for the image the viewer currently shows. When the series is
        /// found in seriesCache and the index is in range, the key uses the underlying series and
        /// image index it points to. Example: uid U, index 3, track 0 gives U, separator, 3,
        /// separator, 0. A null series uses a fixed fallback text in place of the uid.
        /// </summary>
        private static string BuildSeriesKey(ViewState v)
        {
            DicomSeries series = v.series;
            int index = v.imageIndex;
            if (series != null && seriesCache.TryGetValue(series, out CachedSeries cached) && index >= 0 && index < cached.Series.Count)
            {
                series = cached.Series[index].Series;
                index = cached.Series[index].ImageIndex;
            }
            string uid = series?.SeriesInstanceUid ?? StringTable.GetString15();
            return uid + StringTable.GetString354() + index + StringTable.GetString354() + v.trackIndex;
        }
        private void ClearOverlays(ViewState v, bool keepState = false)
        {
            // Before the elements are detached, MapUnmappedElements is run with the viewport and
            // image sizes. This happens only when image rows and columns are known and the
            // viewport size can be read.
            if (v.visuals.Count > 0 && v.row > 0 && v.column > 0 && TryGetViewportSize(v, out double width, out double height))
            {
                MapUnmappedElements(v.visuals, width, height, v.row, v.column);
            }
            foreach (UIElement element in v.visuals)
            {
                v.canvas.Children.Remove(element);
            }
            v.visuals.Clear();
            // Clearing visuals also drops the selection, so no removed element stays selected.
            v.selectedAnnotation = null;
            // With keepState, the in-progress probe and the caption key survive.
            // RefreshAnnotations uses this when it redraws the same image.
            if (keepState)
            {
                return;
            }
            ResetProbe(v);
            // A null caption guarantees that the next RefreshAnnotations sees a key mismatch and
            // does a full reset.
            v.caption = null;
        }
        /// <summary>
        /// Removes this window's shared preview elements (measure line, preview label, point
        /// marker) through RemoveIfInPanel, with a removal record naming this viewer. It also drops
        /// the drag endpoints.
        /// </summary>
        private void ResetProbe(ViewState v)
        {
            PanelRemoval removal = default;
            removal.Viewport = v;
            RemoveIfInPanel<Line>(ref measureLine, ref removal);
            RemoveIfInPanel<TextBlock>(ref previewLabel, ref removal);
            RemoveIfInPanel<Ellipse>(ref PointMarker, ref removal);
            v.dragStart = null;
            v.dragEnd = null;
            if (pendingPoints.Count > 0)
            {
                // Pending points are cleared only when SecondLineMarker is absent or sits on this
                // viewer's canvas, so a measurement in progress on another viewer is left alone.
                if (SecondLineMarker == null || ReferenceEquals(VisualTreeHelper.GetParent(SecondLineMarker), v.canvas))
                {
                    ClearMeasurement(v, true);
                }
            }
        }
        /// <summary>
        /// Rebuilds this viewer's overlays for its current image. It clears the old visuals, then
        /// collects every element of the stored annotations onto this canvas and restyles them for
        /// the current zoom.
        /// </summary>
        private void RefreshAnnotations(ViewState v)
        {
            RenderSlotOverlays(v);
            string key = BuildSeriesKey(v);
            // Comparing the stored caption with the new key makes a redraw of the same image keep
            // the probe state. A changed image resets it.
            ClearOverlays(v, v.caption == key);
            v.caption = key;
            // rows and columns are refreshed only when the pixel size can be read; otherwise the
            // previous values stay and later mappings use them.
            if (TryGetImagePixelSize(v, out int rows, out int columns))
            {
                v.row = rows;
                v.column = columns;
            }
            if (!v.overlays.TryGetValue(key, out List<Annotation> list) || list.Count == 0)
            {
                return;
            }
            Visibility visibility = annotationsVisible ? Visibility.Visible : Visibility.Collapsed;
            // First pass: an element still parented to another canvas is mapped with its owner's
            // viewport and image size, then detached from that panel and from the owner's visual
            // list.
            foreach (UIElement element in list.SelectMany(annotation => annotation.visuals))
            {
                ParentLookup lookup = new ParentLookup();
                lookup.OwnerVisual = VisualTreeHelper.GetParent(element);
                if (lookup.OwnerVisual != null && !ReferenceEquals(lookup.OwnerVisual, v.canvas))
                {
                    // The owner is the first viewer accepted by lookup.MatchesOwnerVisual. A null
                    // owner skips the mapping but still lets the element be removed from its
                    // panel.
                    ViewState owner = viewers.FirstOrDefault(lookup.MatchesOwnerVisual);
                    if (owner != null && owner.row > 0 && owner.column > 0 && TryGetViewportSize(owner, out double width, out double height))
                    {
                        MapUnmappedElements(new UIElement[] { element }, width, height, owner.row, owner.column);
                    }
                    if (lookup.OwnerVisual is Panel panel)
                    {
                        panel.Children.Remove(element);
                    }
                    if (owner != null)
                    {
                        owner.visuals.Remove(element);
                    }
                }
            }
            // Mappings are refreshed for this viewer after all elements are free of other owners
            // and before they are added to the canvas.
            RefreshElementMappings(v, list.SelectMany(annotation => annotation.visuals));
            foreach (Annotation annotation in list)
            {
                foreach (UIElement element in annotation.visuals)
                {
                    // Second pass: an element is re-parented here only if this canvas lacks it. A
                    // WPF element can have only one visual parent, so it must be removed from any
                    // other panel before Add.
                    if (!v.canvas.Children.Contains(element))
                    {
                        if (VisualTreeHelper.GetParent(element) is Panel parent)
                        {
                            parent.Children.Remove(element);
                            foreach (ViewState other in viewers)
                            {
                                if (other != null && !ReferenceEquals(other, v))
                                    other.visuals.Remove(element);
                            }
                        }
                        v.canvas.Children.Add(element);
                    }
                    element.Visibility = visibility;
                    // Each element is re-listed in v.visuals so the next ClearOverlays removes it.
                    // Visibility follows the global annotationsVisible flag.
                    v.visuals.Add(element);
                }
                ApplyStyle(annotation, v.zoom);
            }
            // Layout and hit-testing are updated once, after all annotations are placed and
            // styled.
            ApplyOverlayLayout(v);
            UpdateHitTestVisibility();
        }
        /// <summary>
        /// Removes every stored annotation from this viewer and empties its overlay table. With
        /// detachShared, the same elements are also taken from any other panel and viewer, and
        /// EmptyGroupRemover is run on the series entries and other viewers first.
        /// </summary>
        private void ResetAnnotations(ViewState v, bool detachShared = false)
        {
            if (detachShared && v.overlays.Count > 0)
            {
                EmptyGroupRemover remover = new EmptyGroupRemover();
                // This viewer's own annotation lists are put in ExcludedGroups before
                // RemoveEmptyGroups runs on every series entry and every other viewer.
                remover.ExcludedGroups = new HashSet<List<Annotation>>(v.overlays.Values);
                foreach (SeriesEntry entry in annotations)
                {
                    remover.RemoveEmptyGroups(entry.overlays);
                }
                foreach (ViewState other in viewers)
                {
                    if (other != null && !ReferenceEquals(other, v))
                        remover.RemoveEmptyGroups(other.overlays);
                }
            }
            // The pending measurement is cleared with false here, before ResetProbe, which only
            // clears it with true when points remain.
            if (pendingPoints.Count > 0)
            {
                ClearMeasurement(v, false);
            }
            ResetProbe(v);
            foreach (KeyValuePair<string, List<Annotation>> pair in v.overlays)
            {
                foreach (Annotation annotation in pair.Value)
                {
                    foreach (UIElement element in annotation.visuals)
                    {
                        v.canvas.Children.Remove(element);
                        // Without detachShared, elements are removed only from this canvas. Other
                        // viewers that list them keep their references.
                        if (detachShared)
                        {
                            if (VisualTreeHelper.GetParent(element) is Panel parent)
                            {
                                parent.Children.Remove(element);
                            }
                            foreach (ViewState other in viewers)
                            {
                                if (other != null && !ReferenceEquals(other, v))
                                    other.visuals.Remove(element);
                            }
                        }
                    }
                }
            }
            // ClearOverlays runs after the table is emptied. It removes any remaining visuals,
            // resets the probe and nulls the caption, so the next refresh starts clean.
            v.overlays.Clear();
            ClearOverlays(v, false);
        }
    }
}
