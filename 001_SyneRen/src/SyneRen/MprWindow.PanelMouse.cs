/*
 * Turns mouse presses and drags in the three slice panes into tool actions, annotations and view
 * changes. A press in OnPanelMouseDown stores a mode string in DragMode, the pane in DragPane and
 * a start point in CursorPoint, then captures the mouse on that pane's clipper. Each later
 * OnPanelMouseMove compares DragMode against the same StringTable entries to pick what to update.
 * Annotation modes draw in overlayCanvases coordinates, pan, zoom and window moves measure in
 * PaneClippers coordinates, and crosshair geometry uses PaneHandleCanvases when one exists.
 * PerpendicularDistance is the hit test that lets a crosshair press tell the centre from a line
 * from open space.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Dialogs;
using Resources;

namespace SyneRen;

internal partial class MprWindow : Window
{
    /// <summary>
    /// Handles a press in one of the three panes. The active tool picks a drag mode stored in
    /// DragMode, and OnPanelMouseMove acts on that mode until release.
    /// </summary>
    private void OnPanelMouseDown(int pane, MouseButtonEventArgs e, MouseButton button)
    {
        // Crop editing takes priority, so every press is refused with a status message until it
        // ends.
        if (isCropEditing)
        {
            PostStatusText(Localizer.Choose(StringTable.GetString1141(), StringTable.GetString1142()));
            return;
        }
        // Outside the Ready phase only the crosshair tool may act, so other tools cannot change
        // the view mid-phase.
        if (phase != MprPhase.Ready && activeTool != Tool.Crosshair)
        {
            PostStatusText(Localizer.Choose(StringTable.GetString1143(), StringTable.GetString1144()));
            return;
        }
        // The undo state is pushed before any field changes, once for every press that passes the
        // guards, whichever tool then runs.
        PushUndoState();
        DragPane = pane;
        // Drag deltas in OnPanelMouseMove are measured from this clipper-relative point, so it
        // must be set before any branch can return.
        CursorPoint = e.GetPosition(PaneClippers[pane]);
        // The middle button always pans, whatever tool is active, and captures right away,
        // skipping the tool chain and the shared capture at the end.
        if (button == MouseButton.Middle)
        {
            DragMode = StringTable.GetString1145();
            PaneClippers[pane].CaptureMouse();
            e.Handled = true;
            return;
        }
        if (button == MouseButton.Right)
        {
            // The right button uses the same mode as the Wwwc tool below, so window and level can
            // be dragged from any tool.
            DragMode = StringTable.GetString1146();
        }
        else if (activeTool == Tool.Zoom)
        {
            DragMode = StringTable.GetString1147();
        }
        else if (activeTool == Tool.Length)
        {
            // The length tool works over two clicks: the first click sets the anchor and a
            // rubber-band line, and the second click finishes the measurement.
            DragMode = StringTable.GetString205();
            Point p = e.GetPosition(overlayCanvases[pane]);
            // An anchor left in a different pane is dropped. After ClearPointMarkers runs, the
            // next check decides from whatever AnchorPoint then holds.
            if (AnchorPoint.HasValue && HoveredPointIndex != pane)
            {
                ClearPointMarkers();
                DragMode = StringTable.GetString205();
            }
            if (!AnchorPoint.HasValue)
            {
                AnchorPoint = p;
                HoveredPointIndex = pane;
                // The line begins with zero length at the press point, and OnPanelMouseMove
                // stretches its end to follow the cursor.
                MeasureLine = new Line
                {
                    X1 = p.X, Y1 = p.Y, X2 = p.X, Y2 = p.Y,
                    Stroke = new SolidColorBrush(OverlayColor),
                    StrokeThickness = Math.Max(0.5, LineThickness),
                    IsHitTestVisible = false
                };
                MeasureLabel = new TextBlock
                {
                    Text = StringTable.GetString448(),
                    Foreground = new SolidColorBrush(OverlayColor),
                    FontSize = 14.0,
                    FontWeight = FontWeights.SemiBold,
                    IsHitTestVisible = false
                };
                // The label is offset 8 pixels right and 8 pixels up from the point so that it
                // does not cover the line end.
                Canvas.SetLeft(MeasureLabel, p.X + 8.0);
                Canvas.SetTop(MeasureLabel, p.Y - 8.0);
                overlayCanvases[pane].Children.Add(MeasureLine);
                overlayCanvases[pane].Children.Add(MeasureLabel);
                UpdateLabelTransforms(pane);
                PostStatusText(Localizer.Choose(StringTable.GetString612(), StringTable.GetString1148()));
            }
            else
            {
                // On the second click the measurement is drawn from the stored anchor and the
                // anchor is cleared, so the next click starts a new line.
                DrawLengthMeasurement(pane, AnchorPoint.Value, p);
                AnchorPoint = null;
                DragMode = StringTable.GetString15();
            }
        }
        else if (activeTool == Tool.Ellipse)
        {
            // Only one ROI ellipse is kept: any earlier one is cleared before the press point
            // becomes the fixed corner of the new box.
            ClearRoiEllipse();
            DragMode = StringTable.GetString203();
            Point p = e.GetPosition(overlayCanvases[pane]);
            SecondAnchorPoint = p;
            // The ellipse starts at 1×1 and is sized during the drag. Its fill uses the overlay
            // colour at alpha 40 so the image shows through.
            AnchorDot = new Ellipse
            {
                Width = 1.0,
                Height = 1.0,
                Stroke = new SolidColorBrush(OverlayColor),
                StrokeThickness = Math.Max(0.5, LineThickness),
                Fill = new SolidColorBrush(Color.FromArgb(40, OverlayColor.R, OverlayColor.G, OverlayColor.B)),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(AnchorDot, p.X);
            Canvas.SetTop(AnchorDot, p.Y);
            overlayCanvases[pane].Children.Add(AnchorDot);
            PostStatusText(Localizer.Choose(StringTable.GetString624(), StringTable.GetString1149()));
        }
        else if (activeTool == Tool.Angle)
        {
            // The angle tool gathers one point per click in MarkerPoints. A click in a different
            // pane while points exist clears them through ClearProbes first.
            DragMode = StringTable.GetString644();
            Point p = e.GetPosition(overlayCanvases[pane]);
            if (MarkerPoints.Count > 0 && SelectedPointIndex != pane)
            {
                ClearProbes();
                DragMode = StringTable.GetString644();
            }
            SelectedPointIndex = pane;
            // From the second point on, a fixed arm is drawn from the previous point to the new
            // one and kept in MarkerLines.
            if (MarkerPoints.Count > 0)
            {
                Point last = MarkerPoints[MarkerPoints.Count - 1];
                var arm = new Line
                {
                    X1 = last.X, Y1 = last.Y, X2 = p.X, Y2 = p.Y,
                    Stroke = new SolidColorBrush(OverlayColor),
                    StrokeThickness = Math.Max(0.5, LineThickness),
                    IsHitTestVisible = false
                };
                overlayCanvases[pane].Children.Add(arm);
                MarkerLines.Add(arm);
            }
            MarkerPoints.Add(p);
            // AngleLine is the single rubber-band segment. It is created once and collapsed onto
            // the newest point, and mouse moves then stretch it.
            if (AngleLine == null)
            {
                AngleLine = new Line
                {
                    Stroke = new SolidColorBrush(OverlayColor),
                    StrokeThickness = Math.Max(0.5, LineThickness),
                    IsHitTestVisible = false
                };
                overlayCanvases[pane].Children.Add(AngleLine);
            }
            AngleLine.X1 = p.X;
            AngleLine.Y1 = p.Y;
            AngleLine.X2 = p.X;
            AngleLine.Y2 = p.Y;
            // The third click completes the angle, with the vertex at the second point, and the
            // state is cleared so the next click starts over.
            if (MarkerPoints.Count >= 3)
            {
                DrawAngleMeasurement(pane, MarkerPoints[0], MarkerPoints[1], MarkerPoints[2]);
                ClearProbes();
            }
            else
            {
                // With one point the status shows one message pair, and with two points it shows
                // the other.
                PostStatusText(MarkerPoints.Count < 2
                    ? Localizer.Choose(StringTable.GetString1152(), StringTable.GetString1153())
                    : Localizer.Choose(StringTable.GetString1150(), StringTable.GetString1151()));
            }
        }
        else if (activeTool == Tool.Arrow)
        {
            // The arrow tool clears leftover angle arms, then stores the tail in AngleVertex and
            // creates a zero-length shaft and an empty head polygon that the drag fills in.
            ClearAngleArms();
            DragMode = StringTable.GetString673();
            Point p = e.GetPosition(overlayCanvases[pane]);
            AngleVertex = p;
            ProbeLine = new Line
            {
                X1 = p.X, Y1 = p.Y, X2 = p.X, Y2 = p.Y,
                Stroke = new SolidColorBrush(OverlayColor),
                StrokeThickness = Math.Max(0.5, LineThickness),
                IsHitTestVisible = false
            };
            ArrowHead = new Polygon
            {
                Fill = new SolidColorBrush(OverlayColor),
                IsHitTestVisible = false
            };
            overlayCanvases[pane].Children.Add(ProbeLine);
            overlayCanvases[pane].Children.Add(ArrowHead);
            PostStatusText(Localizer.Choose(StringTable.GetString626(), StringTable.GetString1154()));
        }
        else if (activeTool == Tool.Text)
        {
            Point p = e.GetPosition(overlayCanvases[pane]);
            // Text placement goes straight to inline editing and sets no drag mode.
            BeginInlineEdit(pane, p);
        }
        else if (activeTool == Tool.Rot2d)
        {
            DragMode = StringTable.GetString1155();
        }
        else if (activeTool == Tool.Rotate)
        {
            DragMode = StringTable.GetString1156();
            PostStatusText(Localizer.Choose(StringTable.GetString1157(), StringTable.GetString1158()));
        }
        else if (activeTool == Tool.Crosshair)
        {
            // Crosshair geometry is measured on the handle canvas when it exists, or on the
            // clipper otherwise, so it matches the space in which ComputePanePosition reports the
            // centre.
            Point p = e.GetPosition((IInputElement?)PaneHandleCanvases[pane] ?? PaneClippers[pane]);
            ComputePanePosition(pane, out double centerX, out double centerY);
            // The two crosshair lines run along (cos, sin) and along the perpendicular (-sin, cos)
            // at the pane's view angle, converted from degrees to radians.
            double angle = ComputeViewAngle(pane) * Math.PI / 180.0;
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            double distToFirstLine = PerpendicularDistance(p.X, p.Y, centerX, centerY, cos, sin);
            double distToSecondLine = PerpendicularDistance(p.X, p.Y, centerX, centerY, -sin, cos);
            // Hit priority: within 40 pixels of the centre starts a centre drag, within 14 pixels
            // of either line starts rotation, and anywhere else jumps the crosshair there.
            if (Math.Sqrt((p.X - centerX) * (p.X - centerX) + (p.Y - centerY) * (p.Y - centerY)) <= 40.0)
            {
                DragMode = StringTable.GetString1138();
                CursorPoint = p;
                PostStatusText(Localizer.Choose(StringTable.GetString1159(), StringTable.GetString1160()));
            }
            else if (distToFirstLine <= 14.0 || distToSecondLine <= 14.0)
            {
                DragMode = StringTable.GetString1137();
                // The pivot and starting angle are fixed on the press so that each move can rotate
                // by the change in angle around the same centre.
                RotationPivotX = centerX;
                RotationPivotY = centerY;
                RotationLastAngle = Math.Atan2(p.Y - centerY, p.X - centerX);
                PostStatusText(Localizer.Choose(StringTable.GetString1161(), StringTable.GetString1162()));
            }
            else
            {
                DragMode = StringTable.GetString1138();
                CursorPoint = p;
                // A press on open space moves the crosshair at once, redraws it and syncs the
                // other slices before any drag, then reports the new voxel position.
                MoveCursorToScreen(pane, p.X, p.Y);
                DrawRotationMarker(pane, p.X, p.Y);
                SyncOtherSlices(pane);
                UpdateOtherPanes(pane);
                string format = StringTable.GetString171();
                string separator = StringTable.GetString1103();
                string first = StringTable.GetString1163() + crosshairX.ToString(format) + separator
                    + crosshairY.ToString(format) + separator + crosshairZ.ToString(format)
                    + StringTable.GetString669() + PaneNames[pane] + StringTable.GetString1164();
                string second = StringTable.GetString1165() + crosshairX.ToString(format) + separator
                    + crosshairY.ToString(format) + separator + crosshairZ.ToString(format)
                    + StringTable.GetString669() + PaneNames[pane] + StringTable.GetString1166();
                PostStatusText(Localizer.Choose(first, second));
            }
        }
        else if (activeTool == Tool.Wwwc)
        {
            DragMode = StringTable.GetString1146();
        }
        else if (activeTool == Tool.Pan)
        {
            // The pan tool also grabs the crosshair centre when pressed within 40 pixels of it,
            // and otherwise pans the image.
            Point p = e.GetPosition((IInputElement?)PaneHandleCanvases[pane] ?? PaneClippers[pane]);
            ComputePanePosition(pane, out double centerX, out double centerY);
            if (Math.Sqrt((p.X - centerX) * (p.X - centerX) + (p.Y - centerY) * (p.Y - centerY)) <= 40.0)
            {
                DragMode = StringTable.GetString1138();
                CursorPoint = p;
                PostStatusText(Localizer.Choose(StringTable.GetString1159(), StringTable.GetString1160()));
            }
            else
            {
                DragMode = StringTable.GetString1145();
            }
        }
        else
        {
            DragMode = StringTable.GetString1145();
        }
        // Capturing keeps move events coming to this pane while the pointer is outside it during
        // the drag.
        PaneClippers[pane].CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Gives the distance from a point to the infinite line through the origin along the direction,
    /// after normalising that direction. For example, direction (3,4), origin (0,0) and point (4,0)
    /// give a length of 5, a unit direction of (0.6,0.8) and |4·-0.8 + 0·0.6| = 3.2. A near-zero
    /// direction falls back to plain point-to-origin distance.
    /// </summary>
    private static double PerpendicularDistance(double px, double py, double originX, double originY, double dirX, double dirY)
    {
        double length = Math.Sqrt(dirX * dirX + dirY * dirY);
        if (length < 1e-9)
            return Math.Sqrt((px - originX) * (px - originX) + (py - originY) * (py - originY));
        dirX /= length;
        dirY /= length;
        return Math.Abs((px - originX) * -dirY + (py - originY) * dirX);
    }

    private void OnPanelMouseMove(int pane, MouseEventArgs e)
    {
        // The annotation rubber-band modes are handled first and return before the DragPane check.
        // The length line only follows the pointer in the pane holding the anchor.
        if (DragMode == StringTable.GetString205() && MeasureLine != null && AnchorPoint.HasValue && HoveredPointIndex == pane)
        {
            Point p = e.GetPosition(overlayCanvases[pane]);
            MeasureLine.X2 = p.X;
            MeasureLine.Y2 = p.Y;
            if (MeasureLabel != null)
            {
                // The screen delta is turned into a length by GetDepthFromScreenDelta. Below 10 it
                // is shown as is with one suffix, and otherwise it is divided by 10 with another,
                // so 25 is shown as 2.5.
                double length = GetDepthFromScreenDelta(pane, p.X - AnchorPoint.Value.X, p.Y - AnchorPoint.Value.Y);
                MeasureLabel.Text = length < 10.0
                    ? length.ToString(StringTable.GetString173()) + StringTable.GetString640()
                    : (length / 10.0).ToString(StringTable.GetString175()) + StringTable.GetString641();
                Canvas.SetLeft(MeasureLabel, p.X + 8.0);
                Canvas.SetTop(MeasureLabel, p.Y - 8.0);
                UpdateLabelTransforms(pane);
            }
            return;
        }
        if (DragMode == StringTable.GetString203() && AnchorDot != null && SecondAnchorPoint.HasValue)
        {
            Point p = e.GetPosition(overlayCanvases[pane]);
            Point start = SecondAnchorPoint.Value;
            // The corners are normalised so the box grows in any direction. For example, start
            // (50,40) and pointer (30,70) give left 30, top 40, width 20 and height 30.
            double left = Math.Min(start.X, p.X);
            double top = Math.Min(start.Y, p.Y);
            double width = Math.Abs(p.X - start.X);
            double height = Math.Abs(p.Y - start.Y);
            Canvas.SetLeft(AnchorDot, left);
            Canvas.SetTop(AnchorDot, top);
            // The size is floored at 1 so the ellipse never collapses to zero size.
            AnchorDot.Width = Math.Max(1.0, width);
            AnchorDot.Height = Math.Max(1.0, height);
            return;
        }
        if (DragMode == StringTable.GetString644() && AngleLine != null && MarkerPoints.Count > 0 && SelectedPointIndex == pane)
        {
            Point p = e.GetPosition(overlayCanvases[pane]);
            Point last = MarkerPoints[MarkerPoints.Count - 1];
            AngleLine.X1 = last.X;
            AngleLine.Y1 = last.Y;
            AngleLine.X2 = p.X;
            AngleLine.Y2 = p.Y;
            // Once two points exist, a live angle at the second point is shown toward the pointer.
            // The label is created lazily and anchored next to that vertex.
            if (MarkerPoints.Count == 2)
            {
                double degrees = ComputeAngleDegrees(MarkerPoints[0], MarkerPoints[1], p);
                if (AngleLabel == null)
                {
                    AngleLabel = new TextBlock
                    {
                        Foreground = new SolidColorBrush(OverlayColor),
                        FontSize = 14.0,
                        FontWeight = FontWeights.SemiBold,
                        IsHitTestVisible = false
                    };
                    overlayCanvases[pane].Children.Add(AngleLabel);
                }
                AngleLabel.Text = degrees.ToString(StringTable.GetString173()) + StringTable.GetString229();
                Canvas.SetLeft(AngleLabel, MarkerPoints[1].X + 8.0);
                Canvas.SetTop(AngleLabel, MarkerPoints[1].Y - 8.0);
                UpdateLabelTransforms(pane);
            }
            return;
        }
        if (DragMode == StringTable.GetString673() && ProbeLine != null && AngleVertex.HasValue)
        {
            Point p = e.GetPosition(overlayCanvases[pane]);
            ProbeLine.X2 = p.X;
            ProbeLine.Y2 = p.Y;
            // The head is redrawn on each move so that it points along the current tail-to-pointer
            // direction.
            if (ArrowHead != null)
                DrawArrowHead(ArrowHead, AngleVertex.Value, p);
            return;
        }
        // While crop editing, moves in the crop-drag pane go to HandlePanelMouseMove instead of the
        // drag modes.
        if (isCropEditing && CropDragPane == pane && !string.IsNullOrEmpty(CropDragHandle))
        {
            HandlePanelMouseMove(pane, e);
            e.Handled = true;
            return;
        }
        // Every remaining mode applies only to the pane where the press started, and only while a
        // mode is set.
        if (DragPane != pane || string.IsNullOrEmpty(DragMode))
            return;

        Point pos = e.GetPosition(PaneClippers[pane]);
        // dx and dy are deltas since the last event, because each branch that uses them moves
        // CursorPoint to the current position.
        double dx = pos.X - CursorPoint.X;
        double dy = pos.Y - CursorPoint.Y;
        if (DragMode == StringTable.GetString1146())
        {
            CursorPoint = pos;
            // Window and level change by twice the pointer delta. For example, dx 10 widens the
            // window by 20, and dy 5 lowers the level by 10. Width never drops below 1.
            windowWidth = Math.Max(1.0, windowWidth + dx * 2.0);
            windowLevel -= dy * 2.0;
            UpdateOverlayText();
        }
        else if (DragMode == StringTable.GetString1145())
        {
            CursorPoint = pos;
            PanePanX[pane] += dx;
            PanePanY[pane] += dy;
            UpdatePaneTransform(pane);
            RefreshPaneLayout(pane);
        }
        else if (DragMode == StringTable.GetString1167())
        {
            CursorPoint = pos;
            GetPlaneTransform(pane, out double ux, out double uy, out double uz, out double vx, out double vy, out double vz);
            // Horizontal motion rotates about the plane's v axis and vertical motion about its u
            // axis, at 0.35 per pixel, so 100 pixels gives 35. Tiny jitters below 0.01 are
            // ignored.
            if (Math.Abs(dx) > 0.01)
                RotateBasis(vx, vy, vz, dx * 0.35);
            if (Math.Abs(dy) > 0.01)
                RotateBasis(ux, uy, uz, -dy * 0.35);
            ResetSlicePositions();
            UpdateOverlayText();
        }
        else if (DragMode == StringTable.GetString1147())
        {
            CursorPoint = pos;
            // Zoom is exponential in vertical motion, and dragging up zooms in. For example, dy
            // -50 multiplies by e^0.5 ≈ 1.65, so 1.0 becomes about 1.65, kept within 0.2 to 20.
            PaneZoom[pane] = Math.Clamp(PaneZoom[pane] * Math.Exp(-dy * 0.01), 0.2, 20.0);
            UpdatePaneTransform(pane);
            RefreshPaneLayout(pane);
            ClearClipping(pane);
            PostStatusText(StringTable.GetString1168() + PaneZoom[pane].ToString(StringTable.GetString175()) + StringTable.GetString532());
            return;
        }
        else if (DragMode == StringTable.GetString1155())
        {
            FrameworkElement clipper = PaneClippers[pane];
            double centerX = clipper.ActualWidth / 2.0;
            double centerY = clipper.ActualHeight / 2.0;
            // In-plane rotation turns by the angle swept around the pane centre. The difference is
            // wrapped into ±180, so crossing the atan2 seam from 170° to -170° counts as +20°
            // rather than -340°.
            double startAngle = Math.Atan2(CursorPoint.Y - centerY, CursorPoint.X - centerX);
            double delta = (Math.Atan2(pos.Y - centerY, pos.X - centerX) - startAngle) * 180.0 / Math.PI;
            if (delta > 180.0)
                delta -= 360.0;
            if (delta < -180.0)
                delta += 360.0;
            CursorPoint = pos;
            // The C# remainder keeps the sign, so -5 % 360 is -5, and the correction below turns
            // it into 355.
            PaneAngle[pane] = (PaneAngle[pane] + delta) % 360.0;
            if (PaneAngle[pane] < 0.0)
                PaneAngle[pane] += 360.0;
            UpdatePaneTransform(pane);
            RefreshPaneLayout(pane);
            string format = StringTable.GetString171();
            string first = PaneNames[pane] + StringTable.GetString1169() + PaneAngle[pane].ToString(format) + StringTable.GetString229();
            string second = PaneNames[pane] + StringTable.GetString1170() + PaneAngle[pane].ToString(format) + StringTable.GetString229();
            PostStatusText(Localizer.Choose(first, second));
        }
        else if (DragMode == StringTable.GetString1137())
        {
            Point p = e.GetPosition(PaneHandleCanvases[pane]);
            double centerX = RotationPivotX;
            double centerY = RotationPivotY;
            double current = Math.Atan2(p.Y - centerY, p.X - centerX);
            double delta = (current - RotationLastAngle) * 180.0 / Math.PI;
            if (delta > 180.0)
                delta -= 360.0;
            if (delta < -180.0)
                delta += 360.0;
            // Only the last angle is stored; CursorPoint is not used by this mode. Changes of
            // 0.02° or less are skipped, but their angle is still taken in as the new reference.
            RotationLastAngle = current;
            if (Math.Abs(delta) > 0.02)
            {
                // Before rotating, the crosshair's (u,v) coordinates within each other plane are
                // recorded, projecting crosshair minus origin onto that plane's basis.
                var offsets = new (double U, double V)[3];
                for (int other = 0; other < 3; other++)
                {
                    if (other == pane)
                        continue;
                    GetPlaneTransform(other, out double ux, out double uy, out double uz, out double vx, out double vy, out double vz);
                    double rx = crosshairX - PlaneOriginX[other];
                    double ry = crosshairY - PlaneOriginY[other];
                    double rz = crosshairZ - PlaneOriginZ[other];
                    offsets[other] = (rx * ux + ry * uy + rz * uz, rx * vx + ry * vy + rz * vz);
                }
                double sign = GetFlipSign(pane);
                // The rotation is signed by the pane's flip sign and its facing, so the drawn
                // lines turn the same way as the pointer on screen.
                RotatePaneBasis(pane, GetPlaneFacing(pane) * sign * delta);
                PaneCrosshairAngle[pane] = (PaneCrosshairAngle[pane] + sign * delta) % 360.0;
                for (int other = 0; other < 3; other++)
                {
                    if (other == pane)
                        continue;
                    GetPlaneTransform(other, out double ux, out double uy, out double uz, out double vx, out double vy, out double vz);
                    (double u, double v) = offsets[other];
                    // Each other plane's origin is solved again as crosshair − (u·U + v·V) with
                    // its current basis, so the crosshair keeps the same in-plane coordinates. The
                    // origin is clamped to the voxel grid, and Max(0, count−1) keeps the upper
                    // bound at 0 for an empty axis.
                    PlaneOriginX[other] = Math.Clamp(crosshairX - (u * ux + v * vx), 0.0, (double)Math.Max(0, volume.VoxelCountX - 1));
                    PlaneOriginY[other] = Math.Clamp(crosshairY - (u * uy + v * vy), 0.0, (double)Math.Max(0, volume.VoxelCountY - 1));
                    PlaneOriginZ[other] = Math.Clamp(crosshairZ - (u * uz + v * vz), 0.0, (double)Math.Max(0, volume.VoxelCountZ - 1));
                }
                DrawPaneLines(pane, centerX, centerY, ComputeViewAngle(pane));
                UpdateOtherPanes(pane);
                string format = StringTable.GetString171();
                string first = StringTable.GetString1171() + PaneCrosshairAngle[pane].ToString(format) + StringTable.GetString1172() + PaneNames[pane] + StringTable.GetString1173();
                string second = StringTable.GetString1174() + PaneCrosshairAngle[pane].ToString(format) + StringTable.GetString1172() + PaneNames[pane] + StringTable.GetString1175();
                PostStatusText(Localizer.Choose(first, second));
            }
        }
        else if (DragMode == StringTable.GetString1156())
        {
            CursorPoint = pos;
            // Sizes are floored at 1 to avoid dividing by zero before layout. A drag across the
            // full pane width or height turns the volume 180°.
            double width = Math.Max(1.0, PaneClippers[pane].ActualWidth);
            double height = Math.Max(1.0, PaneClippers[pane].ActualHeight);
            double yaw = dx / width * 180.0;
            double pitch = dy / height * 180.0;
            GetPlaneTransform(pane, out double ux, out double uy, out double uz, out double vx, out double vy, out double vz);
            if (Math.Abs(yaw) > 0.01)
            {
                RotateBasis(vx, vy, vz, yaw);
                // RotateToolDegrees accumulates both yaw and pitch, so the reported figure is
                // their running sum.
                RotateToolDegrees += yaw;
            }
            if (Math.Abs(pitch) > 0.01)
            {
                RotateBasis(ux, uy, uz, -pitch);
                RotateToolDegrees += pitch;
            }
            // The slice reset and text refresh run only when IsThrottleElapsed(40) allows, so the
            // basis rotation itself happens on every move.
            if (IsThrottleElapsed(40))
            {
                ResetSlicePositions();
                UpdateOverlayText();
                string format = StringTable.GetString171();
                string first = StringTable.GetString1176() + RotateToolDegrees.ToString(format) + StringTable.GetString1177();
                string second = StringTable.GetString1178() + RotateToolDegrees.ToString(format) + StringTable.GetString1179();
                PostStatusText(Localizer.Choose(first, second));
            }
        }
        else if (DragMode == StringTable.GetString1138())
        {
            // The crosshair follows the pointer in handle-canvas space on every move, while
            // CursorPoint stays in clipper space for the shared delta calculation.
            Point p = e.GetPosition((IInputElement?)PaneHandleCanvases[pane] ?? PaneClippers[pane]);
            CursorPoint = pos;
            MoveCursorToScreen(pane, p.X, p.Y);
            DrawRotationMarker(pane, p.X, p.Y);
            // Syncing the other slices and repainting the other panes is throttled, while this
            // pane's own crosshair redraw is not.
            if (IsThrottleElapsed(40))
            {
                SyncOtherSlices(pane);
                UpdateOtherPanes(pane);
                string format = StringTable.GetString171();
                string separator = StringTable.GetString1103();
                string first = StringTable.GetString1180() + crosshairX.ToString(format) + separator
                    + crosshairY.ToString(format) + separator + crosshairZ.ToString(format)
                    + StringTable.GetString669() + PaneNames[pane] + StringTable.GetString1181();
                string second = StringTable.GetString1165() + crosshairX.ToString(format) + separator
                    + crosshairY.ToString(format) + separator + crosshairZ.ToString(format)
                    + StringTable.GetString1182() + PaneNames[pane];
                PostStatusText(Localizer.Choose(first, second));
            }
        }
        e.Handled = true;
    }
}
