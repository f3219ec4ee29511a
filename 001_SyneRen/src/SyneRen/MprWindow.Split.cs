/*
 * Finishes mouse drags on a pane and converts pane screen positions or movements into crosshair
 * changes in the volume. HandleViewMouseUp acts only for the pane stored in DragPane and branches
 * on DragMode, which it compares with string-table values. Depending on that mode it reports a
 * crosshair or angle drag, turns the ellipse box into a point probe or an ellipse measurement, or
 * turns the drag line into an arrow annotation. MoveCursorToScreen and ShiftCursorByScreenDelta
 * both map through TryPointToImage and the plane axes, and both write crosshairX, crosshairY and
 * crosshairZ clamped to the voxel index range. IsThrottleElapsed shares the LastTickTicks
 * timestamp with every caller.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Dialogs;
using Resources;

// ============================================================================
// MprWindow: ведение/отрисовка инструментов
// ============================================================================

namespace SyneRen
{
    internal partial class MprWindow
    {
        // ============================================================
        // Отпускание кнопки мыши над проекцией: завершение инструмента
        // ============================================================
        private void HandleViewMouseUp(int pane)
        {
            // While crop editing, a release on the crop-drag pane only ends the capture; no tool finishes
            // and the tool state is left as it is.
            if (isCropEditing && CropDragPane == pane)
            {
                ReleaseCapture(pane);
                return;
            }
            // A release on any pane other than the one that started the drag is ignored.
            if (DragPane != pane) return;
            PaneClippers[pane].ReleaseMouseCapture();
            if (DragMode == StringTable.GetString1138())
            {
                int releasedPane = pane;
                DragMode = StringTable.GetString15();
                DragPane = -1;
                // DragMode and DragPane are cleared before RefreshPaneLayout runs. The status
                // reports the crosshair coordinates and the name of the released pane.
                RefreshPaneLayout(releasedPane);
                string format = StringTable.GetString171();
                string primaryText = $"{StringTable.GetString1180()}{crosshairX.ToString(format)}{StringTable.GetString1103()}{crosshairY.ToString(format)}{StringTable.GetString1103()}{crosshairZ.ToString(format)}{StringTable.GetString669()}{PaneNames[releasedPane]}{StringTable.GetString1164()}";
                string alternateText = $"{StringTable.GetString1165()}{crosshairX.ToString(format)}{StringTable.GetString1103()}{crosshairY.ToString(format)}{StringTable.GetString1103()}{crosshairZ.ToString(format)}{StringTable.GetString669()}{PaneNames[releasedPane]}{StringTable.GetString1166()}";
                PostStatusText(Localizer.Choose(primaryText, alternateText));
                return;
            }
            if (DragMode == StringTable.GetString1137())
            {
                int releasedPane = pane;
                DragMode = StringTable.GetString15();
                DragPane = -1;
                RefreshPaneLayout(releasedPane);
                string format = StringTable.GetString171();
                // The status reports the crosshair angle stored for this pane after the drag, formatted
                // the same way as the crosshair coordinates.
                string primaryText = $"{StringTable.GetString1183()}{PaneCrosshairAngle[releasedPane].ToString(format)}{StringTable.GetString1172()}{PaneNames[releasedPane]}{StringTable.GetString1164()}";
                string alternateText = $"{StringTable.GetString1184()}{PaneCrosshairAngle[releasedPane].ToString(format)}{StringTable.GetString1172()}{PaneNames[releasedPane]}{StringTable.GetString1166()}";
                PostStatusText(Localizer.Choose(primaryText, alternateText));
                return;
            }
            if (DragMode == StringTable.GetString1156())
            {
                // This mode only posts a message, and the shared reset at the end of the method
                // clears it.
                PostStatusText(Localizer.Choose(StringTable.GetString1185(), StringTable.GetString1186()));
            }
            else if (DragMode == StringTable.GetString203() && AnchorDot != null)
            {
                double left = Canvas.GetLeft(AnchorDot);
                double top = Canvas.GetTop(AnchorDot);
                // Canvas.GetLeft and Canvas.GetTop return NaN when no position was set, and that
                // case is treated as 0.
                if (double.IsNaN(left)) left = 0;
                if (double.IsNaN(top)) top = 0;
                double width = AnchorDot.Width;
                double height = AnchorDot.Height;

                try
                {
                    overlayCanvases[pane].Children.Remove(AnchorDot);
                }
                catch
                {
                }
                AnchorDot = null;

                // SecondAnchorPoint is read and cleared together with AnchorDot, so a later
                // release cannot reuse a stale click point.
                Point? clickPoint = SecondAnchorPoint;
                SecondAnchorPoint = null;

                // A box under 5 units in either dimension counts as a click. For example, a 3x40
                // box becomes a point probe at the stored click point, or at the box centre if
                // there is none.
                if (width < 5 || height < 5)
                {
                    Point center = clickPoint ?? new Point(left + width / 2, top + height / 2);
                    DrawPointProbe(pane, center);
                }
                else
                    DrawEllipseMeasurement(pane, left, top, width, height);
            }
            else if (DragMode == StringTable.GetString673() && ProbeLine != null)
            {
                // The stored AngleVertex takes priority as the arrow start, and the line's own
                // first endpoint is the fallback.
                Point start = AngleVertex ?? new Point(ProbeLine.X1, ProbeLine.Y1);
                Point end = new Point(ProbeLine.X2, ProbeLine.Y2);

                try
                {
                    overlayCanvases[pane].Children.Remove(ProbeLine);
                }
                catch
                {
                }
                if (ArrowHead != null)
                {
                    try
                    {
                        overlayCanvases[pane].Children.Remove(ArrowHead);
                    }
                    catch
                    {
                    }
                }

                ProbeLine = null;
                ArrowHead = null;
                AngleVertex = null;

                double length = Math.Sqrt(Math.Pow(end.X - start.X, 2) + Math.Pow(end.Y - start.Y, 2));
                // Short drags are dropped. For example, (0,0) to (3,4) has length 5 and is kept,
                // while (0,0) to (3,3) has length 4.24 and is discarded.
                if (length >= 5)
                    DrawLineAnnotation(pane, start, end);
            }

            // DragMode survives the release only for the GetString205 and GetString644 modes,
            // which ClearPointMarkers and ClearProbes own. Every other mode returns to
            // GetString15.
            DragPane = -1;
            if (DragMode != StringTable.GetString205() && DragMode != StringTable.GetString644())
                DragMode = StringTable.GetString15();
        }

        // ============================================================
        // Знак отражения выбранной проекции
        // ============================================================
        private double GetFlipSign(int pane)
        {
            // The XOR means exactly one flip gives -1, while no flip or both flips give 1.
            return PaneFlipH[pane] ^ PaneFlipV[pane] ? -1 : 1;
        }

        // ============================================================
        // Экранный угол направления оси для выбранной проекции
        // ============================================================
        private double ComputeViewAngle(int pane)
        {
            // The first axis from GetPlaneAxes is projected onto the plane's u and v vectors with
            // dot products, which gives its direction in image space.
            GetPlaneAxes(pane, out double axisX, out double axisY, out double axisZ, out _, out _, out _);
            GetPlaneTransform(pane, out double uX, out double uY, out double uZ, out double vX, out double vY, out double vZ);
            double screenDx = axisX * uX + axisY * uY + axisZ * uZ;
            double screenDy = axisX * vX + axisY * vY + axisZ * vZ;

            double centerX = RenderWidth / 2.0;
            double centerY = RenderHeight / 2.0;

            // The image centre and a point 100 image units along that direction are mapped to
            // screen coordinates. Taking the angle from these screen points includes whatever
            // flip, rotation or zoom TryImageToPoint applies.
            if (TryImageToPoint(pane, centerX, centerY, out Point from) &&
                TryImageToPoint(pane, centerX + screenDx * 100.0, centerY + screenDy * 100.0, out Point to))
            {
                // If either mapping fails, or the two screen points nearly coincide in Manhattan
                // distance, the method falls through to the manual calculation.
                double spread = Math.Abs(to.X - from.X) + Math.Abs(to.Y - from.Y);
                if (spread > 0.000001)
                    return Math.Atan2(to.Y - from.Y, to.X - from.X) * 180.0 / Math.PI;
            }

            // The fallback applies the flips by hand and adds PaneAngle. For example, a direction
            // of (1,0) with a horizontal flip becomes (-1,0), which is 180 degrees, and a
            // PaneAngle of 90 then gives 270.
            double directionX = PaneFlipH[pane] ? -screenDx : screenDx;
            double directionY = PaneFlipV[pane] ? -screenDy : screenDy;
            return Math.Atan2(directionY, directionX) * 180.0 / Math.PI + PaneAngle[pane];
        }

        // ============================================================
        // Троттлинг тяжелой перерисовки
        // ============================================================
        private bool IsThrottleElapsed(int intervalMs)
        {
            // The check uses millisecond ticks, and the timestamp moves only on success, so the
            // method returns true at most once per interval. For example, with interval 30 and
            // last 1000, a now of 1020 returns false, while 1035 returns true and stores 1035.
            long now = Environment.TickCount64;
            if (now - LastTickTicks < intervalMs) return false;
            LastTickTicks = now;
            return true;
        }

        // ============================================================
        // Перемещение активного пересечения для указанной проекции
        // ============================================================
        private void MoveCursorToScreen(int pane, double screenX, double screenY)
        {
            // If the screen point does not map to the image, the crosshair stays unchanged.
            if (!TryPointToImage(pane, new Point(screenX, screenY), out double imageX, out double imageY)) return;
            // Image offsets are measured from the centre of the slice image, whose size is
            // RenderWidth by RenderHeight.
            double offsetX = imageX - RenderWidth / 2.0;
            double offsetY = imageY - RenderHeight / 2.0;
            GetPlaneTransform(pane, out double uX, out double uY, out double uZ, out double vX, out double vY, out double vZ);
            GetPaneScaleFactors(pane, out double scaleX, out double scaleY);

            volume.ComputeSliceSpacingCore(PlaneOriginX[pane], PlaneOriginY[pane], PlaneOriginZ[pane], uX, uY, uZ, vX, vY, vZ, RenderWidth, RenderHeight, out double stepX, out double stepY, scaleX, scaleY, ComputeSliceSpan(pane));
            // This uses the same origin plus u and v formula as TryMapScreenToVolume, but starts
            // from image coordinates produced by TryPointToImage.
            double volumeX = PlaneOriginX[pane] + uX * (offsetX * stepX) + vX * (offsetY * stepY);
            double volumeY = PlaneOriginY[pane] + uY * (offsetX * stepX) + vY * (offsetY * stepY);
            double volumeZ = PlaneOriginZ[pane] + uZ * (offsetX * stepX) + vZ * (offsetY * stepY);
            // Each axis is first clamped to voxel indices 0 through Count-1, and ClampCursorToCrop
            // then restricts the result further.
            crosshairX = Math.Clamp(volumeX, 0, volume.VoxelCountX - 1);
            crosshairY = Math.Clamp(volumeY, 0, volume.VoxelCountY - 1);
            crosshairZ = Math.Clamp(volumeZ, 0, volume.VoxelCountZ - 1);
            ClampCursorToCrop();
        }

        // ============================================================
        // Сдвиг пересечения на экранное смещение в выбранной проекции
        // ============================================================
        private void ShiftCursorByScreenDelta(int pane, double deltaX, double deltaY)
        {
            Border clipper = PaneClippers[pane];
            double centerX = Math.Max(1, clipper.ActualWidth) / 2.0;
            double centerY = Math.Max(1, clipper.ActualHeight) / 2.0;

            // Mapping both the pane centre and the centre plus the delta turns a screen movement
            // into an image-space difference. That difference includes the pane's own mapping, and
            // the centre serves only as a reference point.
            if (!TryPointToImage(pane, new Point(centerX, centerY), out double fromX, out double fromY)) return;

            if (!TryPointToImage(pane, new Point(centerX + deltaX, centerY + deltaY), out double toX, out double toY)) return;

            double imageDx = toX - fromX;
            double imageDy = toY - fromY;

            GetPlaneTransform(pane, out double uX, out double uY, out double uZ, out double vX, out double vY, out double vZ);
            GetPaneScaleFactors(pane, out double scaleX, out double scaleY);

            double stepX, stepY;
            volume.ComputeSliceSpacingCore(PlaneOriginX[pane], PlaneOriginY[pane], PlaneOriginZ[pane], uX, uY, uZ, vX, vY, vZ, RenderWidth, RenderHeight, out stepX, out stepY, scaleX, scaleY, ComputeSliceSpan(pane));
            // The movement is added to the current crosshair and clamped to the voxel bounds. Only
            // that clamp applies here, because this method does not call ClampCursorToCrop.
            crosshairX = Math.Clamp(crosshairX + uX * (imageDx * stepX) + vX * (imageDy * stepY), 0, volume.VoxelCountX - 1);
            crosshairY = Math.Clamp(crosshairY + uY * (imageDx * stepX) + vY * (imageDy * stepY), 0, volume.VoxelCountY - 1);
            crosshairZ = Math.Clamp(crosshairZ + uZ * (imageDx * stepX) + vZ * (imageDy * stepY), 0, volume.VoxelCountZ - 1);
        }
    }
}
