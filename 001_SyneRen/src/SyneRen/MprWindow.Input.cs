/*
 * Handles pane input and on-screen measurement for a three-pane volume viewer: ellipse statistics
 * sampled from the volume, length rulers, slice sliders, wheel stepping and tool-button selection.
 * A wheel notch goes through ScrollSlice to StepSlice, or to StepAlongNormal for a tilted plane,
 * and then to ApplySliceChange, which re-renders the panes and pushes the new crosshair back into
 * the sliders. Pane 0 follows the Z axis, pane 1 X and pane 2 Y, and the crosshair and the
 * PlaneOrigin arrays are kept in that mapping. Measurements are grouped into an Annotation, added
 * to PaneAnnotations[pane], and shown through AttachPanelElements.
 */
using Resources;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
namespace SyneRen
{
    internal partial class MprWindow
    {
        /// <summary>
        /// Samples the volume inside an ellipse drawn in pane pixels and labels it with mean,
        /// standard deviation, max, min and area. If the ellipse centre does not map into the
        /// volume, only a status message is posted and nothing is drawn.
        /// </summary>
        private void DrawEllipseMeasurement(int pane, double left, double top, double width, double height)
        {
            double centerX = left + width / 2.0;
            double centerY = top + height / 2.0;
            if (!TryMapScreenToVolume(pane, centerX, centerY, out _, out _, out _))
            {
                PostStatusText(Dialogs.Localizer.Choose(StringTable.GetString1198(), StringTable.GetString1199()));
                return;
            }
            // Pane size is floored at 1 so the fit ratio below can never divide by zero before
            // layout has run.
            double paneWidth = Math.Max(1.0, PaneClippers[pane].ActualWidth);
            double paneHeight = Math.Max(1.0, PaneClippers[pane].ActualHeight);
            // Scale is the fit ratio between the pane and the rendered image. For example, an
            // 800x600 pane showing a 400x400 render gives min(2, 1.5) = 1.5, so screen pixels
            // divided by 1.5 give render pixels.
            double scale = Math.Min(paneWidth / RenderWidth, paneHeight / RenderHeight);
            if (scale < 1E-06)
            {
                scale = 1.0;
            }
            // Radii are converted to render pixels and kept at least 0.5, so a zero-size drag
            // still samples a small area.
            double radiusX = Math.Max(0.5, width / 2.0 / scale);
            double radiusY = Math.Max(0.5, height / 2.0 / scale);
            GetPlaneTransform(pane, out double ux, out double uy, out double uz, out double vx, out double vy, out double vz);
            GetPaneScaleFactors(pane, out double scaleU, out double scaleV);
            // spacingU and spacingV convert one render pixel along the plane's u and v directions
            // into volume voxel units for this pane's zoom and slice span.
            volume.ComputeSliceSpacingCore(PlaneOriginX[pane], PlaneOriginY[pane], PlaneOriginZ[pane], ux, uy, uz, vx, vy, vz, RenderWidth, RenderHeight, out double spacingU, out double spacingV, scaleU, scaleV, ComputeSliceSpan(pane));
            // The sampling grid has about one step per render pixel across the diameter, clamped
            // to 3..48. For example, a radius of 10 gives 20 steps, which is 21 points per row, so
            // large ellipses cost at most 49x49 samples.
            int stepsX = Math.Clamp((int)Math.Ceiling(radiusX * 2.0), 3, 48);
            int stepsY = Math.Clamp((int)Math.Ceiling(radiusY * 2.0), 3, 48);
            double sum = 0.0;
            double sumSquares = 0.0;
            double min = double.MaxValue;
            double max = double.MinValue;
            int count = 0;
            for (int row = 0; row <= stepsY; row++)
            {
                // Grid coordinates run from -1 to 1, and the test below keeps only points inside
                // the unit circle. This turns the rectangular grid into the ellipse.
                double normY = row / (double)stepsY * 2.0 - 1.0;
                for (int col = 0; col <= stepsX; col++)
                {
                    double normX = col / (double)stepsX * 2.0 - 1.0;
                    if (normX * normX + normY * normY > 1.0)
                    {
                        continue;
                    }
                    // The offset is measured from the pane centre, because the plane origin
                    // (PlaneOriginX/PlaneOriginY/PlaneOriginZ) corresponds to the middle of the
                    // pane.
                    double offsetU = (centerX - paneWidth / 2.0) / scale + normX * radiusX;
                    double offsetV = (centerY - paneHeight / 2.0) / scale + normY * radiusY;
                    double sampleX = PlaneOriginX[pane] + ux * (offsetU * spacingU) + vx * (offsetV * spacingV);
                    double sampleY = PlaneOriginY[pane] + uy * (offsetU * spacingU) + vy * (offsetV * spacingV);
                    double sampleZ = PlaneOriginZ[pane] + uz * (offsetU * spacingU) + vz * (offsetV * spacingV);
                    // Samples that fall outside the voxel grid are skipped rather than clamped, so
                    // an ellipse hanging over the volume edge reports statistics only for its
                    // inside part.
                    if (sampleX < 0.0 || sampleY < 0.0 || sampleZ < 0.0 || sampleX > volume.VoxelCountX - 1 || sampleY > volume.VoxelCountY - 1 || sampleZ > volume.VoxelCountZ - 1)
                    {
                        continue;
                    }
                    double value = volume.SampleTrilinear(sampleX, sampleY, sampleZ);
                    sum += value;
                    sumSquares += value * value;
                    if (value < min)
                    {
                        min = value;
                    }
                    if (value > max)
                    {
                        max = value;
                    }
                    count++;
                }
            }
            // Semi-axes are the radii carried into volume space along u and v and measured by
            // ScaledLength, so the area reflects the volume's scaling rather than screen pixels.
            double semiAxisU = volume.ScaledLength(ux * radiusX * spacingU, uy * radiusX * spacingU, uz * radiusX * spacingU);
            double semiAxisV = volume.ScaledLength(vx * radiusY * spacingV, vy * radiusY * spacingV, vz * radiusY * spacingV);
            double area = Math.PI * semiAxisU * semiAxisV;
            // Below 100 the area is shown with one format and suffix. At 100 or more it is divided
            // by 100 and shown with another, so 250 is printed from 2.5.
            string areaText = ((!(area >= 100.0)) ? StringTable.GetString170() + area.ToString(StringTable.GetString173()) + StringTable.GetString174() : StringTable.GetString170() + (area / 100.0).ToString(StringTable.GetString175()) + StringTable.GetString176());
            string labelText;
            string statusText;
            // If every grid point fell outside the volume, count is 0. The label then shows only
            // the area, because a mean would divide by zero.
            if (count == 0)
            {
                labelText = StringTable.GetString178() + areaText;
                statusText = Dialogs.Localizer.Choose(StringTable.GetString1200(), StringTable.GetString1201());
            }
            else
            {
                double mean = sum / count;
                // Variance is computed as E[x²] minus mean², and it is clamped at 0 because
                // rounding can make it slightly negative for near-constant regions, which would
                // turn Sqrt into NaN.
                double stdDev = Math.Sqrt(Math.Max(0.0, sumSquares / count - mean * mean));
                labelText = StringTable.GetString183() + mean.ToString(StringTable.GetString173()) + StringTable.GetString1202() + stdDev.ToString(StringTable.GetString173()) + StringTable.GetString130() + StringTable.GetString667() + max.ToString(StringTable.GetString171()) + StringTable.GetString186() + min.ToString(StringTable.GetString171()) + StringTable.GetString130() + areaText;
                string raw = StringTable.GetString671() + count.ToString() + StringTable.GetString1203() + FormatSliceIndex(pane);
                statusText = Dialogs.Localizer.Choose(raw, StringTable.GetString1204() + count.ToString() + StringTable.GetString1203() + FormatSliceIndex(pane));
            }
            // The outline keeps the drawn pixel size at a minimum of 1. The fill reuses the
            // overlay colour at alpha 40 of 255, so the image stays visible underneath. Hit
            // testing is off so the overlay does not take mouse input from the pane.
            Ellipse element = new Ellipse
            {
                Width = Math.Max(1.0, width),
                Height = Math.Max(1.0, height),
                Stroke = new SolidColorBrush(OverlayColor),
                StrokeThickness = Math.Max(0.5, LineThickness),
                Fill = new SolidColorBrush(Color.FromArgb(40, OverlayColor.R, OverlayColor.G, OverlayColor.B)),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(element, left);
            Canvas.SetTop(element, top);
            TextBlock element2 = new TextBlock
            {
                Text = labelText,
                Foreground = new SolidColorBrush(OverlayColor),
                FontSize = 13.0,
                FontWeight = FontWeights.Bold,
                IsHitTestVisible = false
            };
            // The label sits 8 pixels to the right of the ellipse's right edge, level with its
            // top.
            Canvas.SetLeft(element2, left + Math.Max(1.0, width) + 8.0);
            Canvas.SetTop(element2, top);
            // The caption records the slice the measurement was taken on, and both shapes are
            // added to one annotation so they are kept together.
            Annotation item = new Annotation
            {
                Caption = FormatSliceIndex(pane)
            };
            item.Elements.Add(element);
            item.Elements.Add(element2);
            PaneAnnotations[pane].Add(item);
            AttachPanelElements(pane);
            PostStatusText(statusText);
        }
        /// <summary>
        /// Builds a diamond whose four points touch the midpoints of a size-by-size box. The box is
        /// then placed so its centre lies on (x, y): size 7 at (100, 50) gives left 96.5 and top
        /// 46.5.
        /// </summary>
        private static Polygon CreateDiamondMarker(double x, double y, double size = 7.0)
        {
            Polygon polygon = new Polygon
            {
                Points = new PointCollection
                {
                    new Point(size / 2.0, 0.0),
                    new Point(size, size / 2.0),
                    new Point(size / 2.0, size),
                    new Point(0.0, size / 2.0)
                },
                Fill = new SolidColorBrush(AccentColor),
                Stroke = Brushes.White,
                StrokeThickness = 0.7,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(polygon, x - size / 2.0);
            Canvas.SetTop(polygon, y - size / 2.0);
            return polygon;
        }
        /// <summary>
        /// Draws a ruler between two pane points, with a perpendicular tick at each end and a
        /// distance label. Before that, it removes the rubber-band line and label left by the drag
        /// from this pane's overlay canvas.
        /// </summary>
        private void DrawLengthMeasurement(int pane, Point start, Point end)
        {
            if (MeasureLine != null)
            {
                try
                {
                    // Removal failures are swallowed so that a stale rubber-band element cannot
                    // stop the final ruler from being drawn.
                    overlayCanvases[pane].Children.Remove(MeasureLine);
                }
                catch
                {
                }
                MeasureLine = null;
            }
            if (MeasureLabel != null)
            {
                try
                {
                    overlayCanvases[pane].Children.Remove(MeasureLabel);
                }
                catch
                {
                }
                MeasureLabel = null;
            }
            // The distance comes from GetDepthFromScreenDelta on the screen delta, so the pane's
            // zoom and the volume scaling are applied there, not here.
            double distance = GetDepthFromScreenDelta(pane, end.X - start.X, end.Y - start.Y);
            // Distances below 10 use one format and suffix. From 10 upward the value is divided by
            // 10 and shown with another, so 25 is printed from 2.5.
            string text = ((!(distance < 10.0)) ? (distance / 10.0).ToString(StringTable.GetString175()) + StringTable.GetString641() : distance.ToString(StringTable.GetString173()) + StringTable.GetString640());
            SolidColorBrush stroke = new SolidColorBrush(OverlayColor);
            double strokeThickness = Math.Max(0.5, LineThickness);
            Line item = new Line
            {
                X1 = start.X,
                Y1 = start.Y,
                X2 = end.X,
                Y2 = end.Y,
                Stroke = stroke,
                StrokeThickness = strokeThickness,
                IsHitTestVisible = false
            };
            double x = end.X - start.X;
            double y = end.Y - start.Y;
            // The segment length is floored at 1e-6 so that a zero-length drag does not divide by
            // zero. In that case the ticks collapse to a point.
            double num = Math.Max(1E-06, Math.Sqrt(x * x + y * y));
            // (-y, x) divided by the length is the unit normal to the segment, scaled to 4 pixels.
            // For example, a horizontal line gives (0, 4), so each end tick is a vertical stroke 8
            // pixels long centred on the endpoint.
            double x2 = -y / num * 4.0;
            double y2 = x / num * 4.0;
            Line item2 = new Line
            {
                X1 = start.X - x2,
                Y1 = start.Y - y2,
                X2 = start.X + x2,
                Y2 = start.Y + y2,
                Stroke = stroke,
                StrokeThickness = strokeThickness,
                IsHitTestVisible = false
            };
            Line item3 = new Line
            {
                X1 = end.X - x2,
                Y1 = end.Y - y2,
                X2 = end.X + x2,
                Y2 = end.Y + y2,
                Stroke = stroke,
                StrokeThickness = strokeThickness,
                IsHitTestVisible = false
            };
            TextBlock textBlock = new TextBlock
            {
                Text = text,
                Foreground = stroke,
                FontSize = 14.0,
                FontWeight = FontWeights.SemiBold,
                IsHitTestVisible = false
            };
            // The label is offset 8 pixels right of the end point and 8 pixels above it.
            Canvas.SetLeft(textBlock, end.X + 8.0);
            Canvas.SetTop(textBlock, end.Y - 8.0);
            // The line, both ticks and the label go into one annotation tagged with the current
            // slice, so they are stored and shown as a single measurement.
            Annotation annotation = new Annotation();
            annotation.Caption = FormatSliceIndex(pane);
            annotation.Opacity = strokeThickness;
            Annotation item4 = annotation;
            item4.Elements.Add(item);
            item4.Elements.Add(item2);
            item4.Elements.Add(item3);
            item4.Elements.Add(textBlock);
            PaneAnnotations[pane].Add(item4);
            AttachPanelElements(pane);
            PostStatusText(StringTable.GetString208() + text + StringTable.GetString1205() + item4.Caption);
        }
        /// <summary>
        /// Creates the vertical slice slider for one axis, where 0 is Z, 1 is X and anything else
        /// is Y. A small handler object holds the window, the axis and the slider for the
        /// ValueChanged callback.
        /// </summary>
        private Slider CreatePaneSlider(int axis)
        {
            SliderChangeHandler handler = new SliderChangeHandler();
            handler.window = this;
            handler.axis = axis;
            // The maximum is at least 1, so a volume only one voxel deep on this axis still gets a
            // usable slider range.
            handler.slider = new Slider
            {
                Orientation = Orientation.Vertical,
                Width = 14.0,
                Minimum = 0.0,
                Maximum = ((axis == 0) ? Math.Max(1, volume.VoxelCountZ - 1) : ((axis == 1) ? Math.Max(1, volume.VoxelCountX - 1) : Math.Max(1, volume.VoxelCountY - 1))),
                Value = ((axis == 0) ? crosshairZ : ((axis == 1) ? crosshairX : crosshairY)),
                IsDirectionReversed = ((axis == 0) ? !reverseAxialDirection : true),
                ToolTip = ((axis == 0) ? Dialogs.Localizer.Choose(StringTable.GetString1210(), StringTable.GetString1211()) : ((axis == 1) ? Dialogs.Localizer.Choose(StringTable.GetString1208(), StringTable.GetString1209()) : Dialogs.Localizer.Choose(StringTable.GetString1206(), StringTable.GetString1207())))
            };
            handler.slider.ValueChanged += handler.OnSliderValueChanged;
            return handler.slider;
        }
        /// <summary>
        /// Pushes the current volume bounds and crosshair into the three sliders. It does nothing
        /// until a volume is loaded, and it skips any slider that does not exist.
        /// </summary>
        private void SyncSliders()
        {
            if (volume == null)
            {
                return;
            }
            // isSyncingSliders is raised while the values are set from code and is always cleared in
            // finally, even if a setter throws.
            isSyncingSliders = true;
            try
            {
                if (PaneSliders[0] != null)
                {
                    // Maximum is written before Value so the clamp uses the new range when the
                    // volume size has changed.
                    PaneSliders[0].Maximum = Math.Max(1, volume.VoxelCountZ - 1);
                    PaneSliders[0].Value = Math.Clamp(crosshairZ, 0.0, PaneSliders[0].Maximum);
                }
                if (PaneSliders[1] != null)
                {
                    PaneSliders[1].Maximum = Math.Max(1, volume.VoxelCountX - 1);
                    PaneSliders[1].Value = Math.Clamp(crosshairX, 0.0, PaneSliders[1].Maximum);
                }
                if (PaneSliders[2] != null)
                {
                    PaneSliders[2].Maximum = Math.Max(1, volume.VoxelCountY - 1);
                    PaneSliders[2].Value = Math.Clamp(crosshairY, 0.0, PaneSliders[2].Maximum);
                }
            }
            finally
            {
                isSyncingSliders = false;
            }
        }
        /// <summary>
        /// Commits a slice move. For an axis-aligned plane, the crosshair coordinate on that pane's
        /// axis becomes the plane origin. Oblique planes keep the origin already shifted by
        /// StepAlongNormal.
        /// </summary>
        private void ApplySliceChange(int pane)
        {
            if (!IsObliquePlane(pane))
            {
                if (pane == 0)
                {
                    PlaneOriginZ[pane] = crosshairZ;
                }
                else if (pane == 1)
                {
                    PlaneOriginX[pane] = crosshairX;
                }
                else
                {
                    PlaneOriginY[pane] = crosshairY;
                }
            }
            // The moved pane is rendered first, and then the other panes' slices and overlays
            // follow the new crosshair. After that, all three layouts and the sliders are
            // refreshed and the new position is posted as status.
            RenderPane(pane);
            SyncOtherSlices(pane);
            UpdateOtherPanes(pane);
            for (int i = 0; i < 3; i++)
            {
                RefreshPaneLayout(i);
            }
            SyncSliders();
            string coordinateFormat = StringTable.GetString171();
            string raw = StringTable.GetString1212() + crosshairX.ToString(coordinateFormat) + StringTable.GetString1103() + crosshairY.ToString(coordinateFormat) + StringTable.GetString1103() + crosshairZ.ToString(coordinateFormat) + StringTable.GetString669() + PaneNames[pane] + StringTable.GetString1213();
            string localized = StringTable.GetString1214() + crosshairX.ToString(coordinateFormat) + StringTable.GetString1103() + crosshairY.ToString(coordinateFormat) + StringTable.GetString1103() + crosshairZ.ToString(coordinateFormat) + StringTable.GetString1215() + PaneNames[pane] + StringTable.GetString1216();
            PostStatusText(Dialogs.Localizer.Choose(raw, localized));
        }
        /// <summary>
        /// A plane counts as oblique when the absolute value of its normal's component on the
        /// pane's own axis differs from 1 by more than 1e-4. A normal of (0, 0, -1) on pane 0 gives
        /// 1, so that plane is axis-aligned.
        /// </summary>
        private bool IsObliquePlane(int pane)
        {
            GetPlaneNormal(pane, out double x, out double y, out double z);
            return Math.Abs(Math.Abs((pane == 1) ? x : ((pane == 0) ? z : y)) - 1.0) > 1E-04;
        }
        /// <summary>
        /// Moves the crosshair and this pane's plane origin together by distance along the unit
        /// plane normal. Zero-length normals and zero distances leave everything unchanged.
        /// </summary>
        private void StepAlongNormal(int pane, double distance)
        {
            GetPlaneNormal(pane, out double x, out double y, out double z);
            double length = Math.Sqrt(x * x + y * y + z * z);
            if (length < 1E-09 || Math.Abs(distance) < 1E-09)
            {
                return;
            }
            x /= length;
            y /= length;
            z /= length;
            // Bounds are the crop box when cropping is on, and otherwise the full voxel range.
            double minX = (volume.CropEnabled ? volume.CropMinX : 0.0);
            double maxX = (volume.CropEnabled ? volume.CropMaxX : ((double)(volume.VoxelCountX - 1)));
            double minY = (volume.CropEnabled ? volume.CropMinY : 0.0);
            double maxY = (volume.CropEnabled ? volume.CropMaxY : ((double)(volume.VoxelCountY - 1)));
            double minZ = (volume.CropEnabled ? volume.CropMinZ : 0.0);
            double maxZ = (volume.CropEnabled ? volume.CropMaxZ : ((double)(volume.VoxelCountZ - 1)));
            double newX = crosshairX + x * distance;
            double newY = crosshairY + y * distance;
            double newZ = crosshairZ + z * distance;
            // The step is taken only if the whole new crosshair stays inside the bounds, within
            // 1e-6. Otherwise nothing moves, so stepping past the edge stops rather than sliding
            // along the boundary.
            if (newX >= minX - 1E-06 && newX <= maxX + 1E-06 && newY >= minY - 1E-06 && newY <= maxY + 1E-06 && newZ >= minZ - 1E-06 && newZ <= maxZ + 1E-06)
            {
                crosshairX = newX;
                crosshairY = newY;
                crosshairZ = newZ;
                // The plane origin gets the same offset but is clamped to the full volume, not the
                // crop box. Math.Max(0, …) keeps the upper bound from going negative for an empty
                // axis.
                PlaneOriginX[pane] = Math.Clamp(PlaneOriginX[pane] + x * distance, 0.0, Math.Max(0, volume.VoxelCountX - 1));
                PlaneOriginY[pane] = Math.Clamp(PlaneOriginY[pane] + y * distance, 0.0, Math.Max(0, volume.VoxelCountY - 1));
                PlaneOriginZ[pane] = Math.Clamp(PlaneOriginZ[pane] + z * distance, 0.0, Math.Max(0, volume.VoxelCountZ - 1));
            }
        }
        /// <summary>
        /// Moves the pane's slice by a number of steps. Each step is the inverse scale of the
        /// pane's axis: index 2 for Z, 0 for X and 1 for Y.
        /// </summary>
        private void StepSlice(int pane, int steps)
        {
            if (IsObliquePlane(pane))
            {
                GetPlaneNormal(pane, out var x, out var y, out var z);
                // The sign of the normal's main component flips the distance, so a positive step
                // always raises the coordinate on the pane's axis. For example, a main component
                // of -0.9 gives distance -s, and the axis coordinate changes by (-0.9)(-s), which
                // is positive.
                double mainComponent = ((pane == 1) ? x : ((pane == 0) ? z : y));
                double stepSize = volume.GetInverseScale((pane == 0) ? 2 : ((pane == 1) ? 0 : 1));
                StepAlongNormal(pane, steps * stepSize * ((mainComponent < 0.0) ? (-1.0) : 1.0));
                return;
            }
            // Axis-aligned planes move only the crosshair coordinate on their own axis, clamped
            // into the crop box or the full volume. ApplySliceChange copies it into the plane
            // origin afterwards.
            double minZ = (volume.CropEnabled ? volume.CropMinZ : 0.0);
            double maxZ = (volume.CropEnabled ? volume.CropMaxZ : ((double)(volume.VoxelCountZ - 1)));
            double minX = (volume.CropEnabled ? volume.CropMinX : 0.0);
            double maxX = (volume.CropEnabled ? volume.CropMaxX : ((double)(volume.VoxelCountX - 1)));
            double minY = (volume.CropEnabled ? volume.CropMinY : 0.0);
            double maxY = (volume.CropEnabled ? volume.CropMaxY : ((double)(volume.VoxelCountY - 1)));
            switch (pane)
            {
                case 0:
                    crosshairZ = Math.Clamp(crosshairZ + steps * volume.GetInverseScale(2), minZ, maxZ);
                    break;
                case 1:
                    crosshairX = Math.Clamp(crosshairX + steps * volume.GetInverseScale(0), minX, maxX);
                    break;
                default:
                    crosshairY = Math.Clamp(crosshairY + steps * volume.GetInverseScale(1), minY, maxY);
                    break;
            }
        }
        /// <summary>
        /// With Ctrl held, the wheel zooms the pane by a factor of 1.1 per event, using only the
        /// sign of Delta, and clamps the zoom to 0.2..20. For example, 1.0 goes to 1.1 and then to
        /// 1.21. Without Ctrl, the wheel steps the slice.
        /// </summary>
        private void OnPaneMouseWheel(int pane, MouseWheelEventArgs e)
        {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                double num = ((e.Delta > 0) ? 1.1 : (1.0 / 1.1));
                PaneZoom[pane] = Math.Clamp(PaneZoom[pane] * num, 0.2, 20.0);
                UpdatePaneTransform(pane);
                RefreshPaneLayout(pane);
            }
            else
            {
                ScrollSlice(pane, e.Delta > 0);
            }
            // Marking the event handled keeps parent elements from also acting on the same wheel
            // turn.
            e.Handled = true;
        }
        private void ScrollSlice(int pane, bool up)
        {
            int num = (up ? (-1) : 1);
            // Wheel up means step -1. For pane 0 the direction flips with reverseAxialDirection, matching the
            // reversed slider on that axis.
            int steps = ((pane == 0 && reverseAxialDirection) ? (-num) : num);
            StepSlice(pane, steps);
            ApplySliceChange(pane);
        }
        /// <summary>
        /// Only posts a localized hint as status.
        /// </summary>
        private void OnHintClick(object sender, RoutedEventArgs e)
        {
            PostStatusText(Dialogs.Localizer.Choose(StringTable.GetString1217(), StringTable.GetString1218()));
        }
        /// <summary>
        /// Selects a tool from the clicked button's string Tag. Clicks are refused with a status
        /// message until the window is in the Ready phase, and any unmatched tag falls back to
        /// Select.
        /// </summary>
        private void OnToolButtonClick(object sender, RoutedEventArgs e)
        {
            if (phase != MprPhase.Ready)
            {
                PostStatusText(Dialogs.Localizer.Choose(StringTable.GetString1219(), StringTable.GetString1220()));
            }
            else if (sender is Button button && button.Tag is string text)
            {
                Tool tool;
                if (text == StringTable.GetString1221())
                {
                    tool = Tool.Wwwc;
                }
                else if (text == StringTable.GetString943())
                {
                    tool = Tool.Length;
                }
                else if (text == StringTable.GetString597())
                {
                    tool = Tool.Ellipse;
                }
                else if (text == StringTable.GetString945())
                {
                    tool = Tool.Angle;
                }
                else if (text == StringTable.GetString596())
                {
                    tool = Tool.Arrow;
                }
                else if (text == StringTable.GetString949())
                {
                    tool = Tool.Text;
                }
                else if (text == StringTable.GetString1222())
                {
                    tool = Tool.Rotate;
                }
                else if (text == StringTable.GetString1223())
                {
                    tool = Tool.Rot2d;
                }
                else if (text == StringTable.GetString966())
                {
                    tool = Tool.Zoom;
                }
                else if (text == StringTable.GetString957())
                {
                    tool = Tool.Pan;
                }
                else
                {
                    tool = Tool.Select;
                }
                activeTool = tool;
                // Clearing the anchor point and transient overlays drops any half-finished
                // measurement from the previous tool.
                AnchorPoint = null;
                ClearAllTransientOverlays();
                UpdateToolButtons();
                // Only the Angle, Arrow and Text tools post a usage hint when selected.
                if (activeTool == Tool.Angle)
                {
                    PostStatusText(Dialogs.Localizer.Choose(StringTable.GetString1224(), StringTable.GetString1225()));
                }
                else if (activeTool == Tool.Arrow)
                {
                    PostStatusText(Dialogs.Localizer.Choose(StringTable.GetString1226(), StringTable.GetString1227()));
                }
                else if (activeTool == Tool.Text)
                {
                    PostStatusText(Dialogs.Localizer.Choose(StringTable.GetString1228(), StringTable.GetString1229()));
                }
            }
        }
        /// <summary>
        /// Brings the toolbar and pane state in line with activeTool. The selection is cleared for
        /// any tool other than the enum's default value, and the crosshair overlay is kept only
        /// while the Ellipse tool is active.
        /// </summary>
        private void UpdateToolButtons()
        {
            if (activeTool != default(Tool))
            {
                ClearSelection();
            }
            ApplyToolColor();
            if (activeTool != Tool.Ellipse)
            {
                RemoveCrosshairOverlay();
            }
            SetButtonActive(ViewButton1, activeTool == Tool.Select);
            SetButtonActive(ViewButton2, activeTool == Tool.Pan);
            SetButtonActive(RotateLeftButton, activeTool == Tool.Zoom);
            SetButtonActive(RotateRightButton, activeTool == Tool.Wwwc);
            SetButtonActive(ResetViewButton, activeTool == Tool.Length);
            SetButtonActive(InvertButton, activeTool == Tool.Ellipse);
            SetButtonActive(ViewButton7, activeTool == Tool.Angle);
            SetButtonActive(SaveButton, activeTool == Tool.Arrow);
            SetButtonActive(ExportButton, activeTool == Tool.Text);
            SetButtonActive(FlipButton, activeTool == Tool.Rotate);
            if (ModePanel != null)
            {
                // The unsigned casts make values below the base wrap to large numbers, so the mode
                // panel is visible only when the tool's underlying value is 4 or 5, or from 8 to
                // 10.
                ModePanel.Visibility = (((uint)(activeTool - 4) <= 1u || (uint)(activeTool - 8) <= 2u) ? Visibility.Visible : Visibility.Collapsed);
            }
            SetButtonActive(OrientationAxialButton, activeTool == Tool.Rot2d);
            ResetCursors();
        }
        /// <summary>
        /// Clears any global cursor override and sets the pane parts back to the arrow. Each step
        /// has its own try block, so a failure on one element does not leave the others unchanged.
        /// </summary>
        private void ResetCursors()
        {
            try
            {
                Mouse.OverrideCursor = null;
            }
            catch
            {
            }
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    if (PaneClippers[i] != null)
                    {
                        PaneClippers[i].Cursor = Cursors.Arrow;
                    }
                }
                catch
                {
                }
                try
                {
                    if (PaneHandleCanvases[i] != null)
                    {
                        PaneHandleCanvases[i].Cursor = Cursors.Arrow;
                    }
                }
                catch
                {
                }
                try
                {
                    if (PaneImages[i] != null)
                    {
                        PaneImages[i].Cursor = Cursors.Arrow;
                    }
                }
                catch
                {
                }
                try
                {
                    if (PaneCenterRings[i] != null)
                    {
                        // Centre rings show a cross cursor for every tool except Ellipse.
                        PaneCenterRings[i].Cursor = ((activeTool != Tool.Ellipse) ? Cursors.Cross : Cursors.Arrow);
                    }
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Per-tool colours apply only when the store has them enabled and holds a colour for the
        /// tool's name. Otherwise OverlayColor keeps its current value. The swatch is repainted to
        /// match the new colour.
        /// </summary>
        private void ApplyToolColor()
        {
            if (Imaging.ColorStore.PerTool)
            {
                Color? color = Imaging.ColorStore.GetToolColor(activeTool.ToString());
                if (color.HasValue)
                {
                    OverlayColor = color.Value;
                    if (colorSwatch != null)
                    {
                        colorSwatch.Fill = new SolidColorBrush(OverlayColor);
                    }
                }
            }
        }
        /// <summary>
        /// Detaches each crosshair element from whatever Panel currently holds it and then clears
        /// the fields. This makes repeated calls harmless and lets the crosshair be rebuilt later.
        /// </summary>
        private void RemoveCrosshairOverlay()
        {
            UIElement[] array = new UIElement[3] { CrosshairHorizontal, CrosshairVertical, CrosshairLabel };
            foreach (UIElement uIElement in array)
            {
                if (uIElement != null && VisualTreeHelper.GetParent(uIElement) is Panel panel)
                {
                    panel.Children.Remove(uIElement);
                }
            }
            CrosshairHorizontal = CrosshairVertical = null;
            CrosshairLabel = null;
        }
    }
}
