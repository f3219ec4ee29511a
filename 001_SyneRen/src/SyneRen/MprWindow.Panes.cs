/*
 * Drives the three slice panes of the MPR window: it keeps a shared crosshair point
 * (crosshairX/Y/Z) and one plane origin per pane, re-renders slices through
 * volume.RenderSliceCore, and lays out each pane's overlays (reference lines, crop frame with four
 * corner handles, orientation labels). Oblique viewing is held in an orthonormal basis
 * Axis0..Axis2 that is rotated with Rodrigues' formula and re-orthonormalized after every turn.
 * The crop box is built around the crosshair from per-axis crop fractions. TryImageToPoint and
 * TryPointToImage map between slice-image pixels and panel coordinates through a uniform letterbox
 * fit. RenderPane sets the pane transform before RefreshPaneLayout, so later position mapping sees
 * the current transform.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ImageGeometry = Dialogs.ImageGeometry;
using LabelPlacement = Dialogs.LabelPlacement;
using Localizer = Dialogs.Localizer;
using StringTable = Resources.StringTable;

namespace SyneRen
{
    /// <summary>
    /// 多平面重建 (MPR) 窗口。
    /// </summary>
    internal partial class MprWindow : Window
    {
        /// <summary>
        /// Moves each pane's plane along its own normal until it passes through the crosshair. Only
        /// planes that were off by at least 0.35 are re-rendered. The overlays and layout of all
        /// three panes are refreshed because the crosshair itself may have moved. A status line
        /// with the new coordinates is posted at the end.
        /// </summary>
        private void ConvergeSlicePlanes()
        {
            // The volume is centered before the CropCenter* values are read, because the crosshair
            // is copied from them.
            CenterVolumeIfNeeded();
            crosshairX = CropCenterX;
            crosshairY = CropCenterY;
            crosshairZ = CropCenterZ;
            // Each of the three panes is handled the same way. Every pane's overlay is updated
            // even when its plane is not moved.
            for (int pane = 0; pane < 3; pane++)
            {
                // The three outputs are used only as the x, y and z components of this pane's
                // plane normal.
                GetPlaneNormal(pane, out var point, out var screenColumnWorld, out var slicePlaneNormal);
                // Signed offset of the crosshair from the plane, taken as the dot product of
                // (crosshair − origin) with the normal. Example: normal (0,0,1), crosshairZ 40,
                // PlaneOriginZ 30 gives distance 10, and the next lines shift the origin's Z to
                // 40.
                double distance = (crosshairX - PlaneOriginX[pane]) * point + (crosshairY - PlaneOriginY[pane]) * screenColumnWorld + (crosshairZ - PlaneOriginZ[pane]) * slicePlaneNormal;
                // Planes closer than 0.35 keep their origin and their current image, so no render
                // is spent on them.
                if (Math.Abs(distance) >= 0.35)
                {
                    // Each coordinate is clamped to [0, VoxelCount−1]. Math.Max(0, …) keeps the
                    // upper bound from going negative when a count is 0.
                    PlaneOriginX[pane] = Math.Clamp(PlaneOriginX[pane] + point * distance, 0.0, Math.Max(0, volume.VoxelCountX - 1));
                    PlaneOriginY[pane] = Math.Clamp(PlaneOriginY[pane] + screenColumnWorld * distance, 0.0, Math.Max(0, volume.VoxelCountY - 1));
                    PlaneOriginZ[pane] = Math.Clamp(PlaneOriginZ[pane] + slicePlaneNormal * distance, 0.0, Math.Max(0, volume.VoxelCountZ - 1));
                    RenderPane(pane);
                }
                // Runs for every pane, including ones that were not re-rendered, because the
                // crosshair position inside the pane can still change.
                UpdatePaneOverlay(pane);
                RefreshPaneLayout(pane);
            }
            // The two strings differ only in their prefix. Localizer.Choose picks between them.
            // Each coordinate is formatted with the format string from StringTable.GetString171().
            string primaryText = $"{StringTable.GetCursorCenterPrefix()}{crosshairX.ToString(StringTable.GetString171())}{StringTable.GetCoordinateSeparator()}{crosshairY.ToString(StringTable.GetString171())}{StringTable.GetCoordinateSeparator()}{crosshairZ.ToString(StringTable.GetString171())}{StringTable.GetString153()}";
            string statusText = $"{StringTable.GetCursorCenterPrefixAlt()}{crosshairX.ToString(StringTable.GetString171())}{StringTable.GetCoordinateSeparator()}{crosshairY.ToString(StringTable.GetString171())}{StringTable.GetCoordinateSeparator()}{crosshairZ.ToString(StringTable.GetString171())}{StringTable.GetString153()}";
            PostStatusText(Localizer.Choose(primaryText, statusText));
        }

        /// <summary>
        /// Same centering and crosshair copy as ConvergeSlicePlanes, but it neither moves planes
        /// nor renders. With no volume loaded the crosshair is left untouched.
        /// </summary>
        private void SetCursorFromTarget()
        {
            if (volume != null)
            {
                CenterVolumeIfNeeded();
                crosshairX = CropCenterX;
                crosshairY = CropCenterY;
                crosshairZ = CropCenterZ;
            }
        }

        /// <summary>
        /// Builds a crop box centered on the crosshair. Each half extent is the axis factor times
        /// half the voxel count, with a floor of 2 voxels. For example, CropFractionX 0.5 with Nx
        /// 256 gives halfX = 64.
        /// </summary>
        private void ApplyCropBox()
        {
            if (volume != null)
            {
                // The crosshair is reset to the crop center first, so the box built below is
                // centered on that point rather than on any earlier cursor position.
                SetCursorFromTarget();
                // The 2-voxel floor applies to very small fractions. For example, CropFractionX
                // 0.01 with 256 voxels gives 1.28, which is raised to 2.
                double halfX = Math.Max(2.0, CropFractionX * volume.VoxelCountX / 2.0);
                double halfY = Math.Max(2.0, CropFractionY * volume.VoxelCountY / 2.0);
                double halfZ = Math.Max(2.0, CropFractionZ * volume.VoxelCountZ / 2.0);
                // Bounds are passed as min/max pairs per axis without clamping here, so a box near
                // the edge can reach outside [0, N−1].
                volume.SetCrop(crosshairX - halfX, crosshairX + halfX, crosshairY - halfY, crosshairY + halfY, crosshairZ - halfZ, crosshairZ + halfZ);
                // PanePanX and PanePanY feed the per-pane TranslateTransform, so
                // this clears every pane's pan offset after cropping.
                for (int i = 0; i < 3; i++)
                {
                    PanePanX[i] = 0.0;
                    PanePanY[i] = 0.0;
                }
            }
        }

        /// <summary>
        /// Only acts when a volume is loaded and cropping is enabled. It then pulls each crosshair
        /// coordinate into that axis's crop range.
        /// </summary>
        private void ClampCursorToCrop()
        {
            if (volume != null && volume.CropEnabled)
            {
                crosshairX = Math.Clamp(crosshairX, volume.CropMinX, volume.CropMaxX);
                crosshairY = Math.Clamp(crosshairY, volume.CropMinY, volume.CropMaxY);
                crosshairZ = Math.Clamp(crosshairZ, volume.CropMinZ, volume.CropMaxZ);
            }
        }
        /// <summary>
        /// Ends a crop drag, but only when viewIndex is the pane recorded in CropDragPane; calls
        /// for any other pane return at once.
        /// </summary>
        private void ReleaseCapture(int viewIndex)
        {
            if (CropDragPane != viewIndex)
            {
                return;
            }

            try
            {
                // All four corner handles and the frame are checked, because the drag may have
                // been started from any of them. Exceptions from releasing capture are swallowed,
                // so the drag state below is still reset.
                for (int i = 0; i < 4; i++)
                {
                    if (PaneHandleDots[viewIndex, i] != null && PaneHandleDots[viewIndex, i]!.IsMouseCaptured)
                    {
                        PaneHandleDots[viewIndex, i]!.ReleaseMouseCapture();
                    }
                }
                if (PaneSelectionRects[viewIndex] != null && PaneSelectionRects[viewIndex]!.IsMouseCaptured)
                {
                    PaneSelectionRects[viewIndex]!.ReleaseMouseCapture();
                }
            }
            catch
            {
            }

            // -1 marks "no pane is dragging a crop frame". The handle name is reset to the
            // StringTable.GetString15() value.
            CropDragPane = -1;
            CropDragHandle = StringTable.GetString15();
            // Overlays of all three panes are redrawn, since the crop change affects the frames in
            // each of them.
            RefreshAllPaneOverlays();
            // Two localized zoom messages are built. CropFractionAverage is shown as a percentage, so
            // 0.75 becomes 75.
            string statusZoom = $"{StringTable.GetZoomPrefix()}{(CropFractionAverage * 100.0).ToString(StringTable.GetString171())}{StringTable.GetFrameReleaseSuffix()}";
            string titleZoom = $"{StringTable.GetZoomPrefix()}{(CropFractionAverage * 100.0).ToString(StringTable.GetString171())}{StringTable.GetFrameReleaseSuffixAlt()}";
            // Localizer.Choose selects which of the two zoom strings is posted.
            PostStatusText(Localizer.Choose(statusZoom, titleZoom));
        }
        /// <summary>
        /// Both factors are always 1.0 for any pane. They are passed on as the follow width/height
        /// to RenderSliceCore and ComputeSliceSpacingCore.
        /// </summary>
        private void GetPaneScaleFactors(int viewIndex, out double followWidthMm, out double followHeightMm)
        {
            followWidthMm = 1.0;
            followHeightMm = 1.0;
        }

        /// <summary>
        /// Returns the on-screen span of one render-width step along the pane's row axis. Pane 0
        /// uses row X and column Y, pane 1 row Z and column Y, and pane 2 row X and column Z. The
        /// same axis pairs appear in GetPaneRect's crop-fraction choice.
        /// </summary>
        private double ComputeSliceSpan(int viewIndex)
        {
            double rowX = 1.0;
            double rowY = 0.0;
            double rowZ = 0.0;
            double columnX = 0.0;
            double columnY = 1.0;
            double columnZ = 0.0;
            // Pane 1 swaps its row axis from X to Z, and pane 2 swaps its column axis from Y to Z.
            // Any other index keeps X/Y.
            if (viewIndex == 1)
            {
                rowX = 0.0;
                rowZ = 1.0;
            }
            else if (viewIndex == 2)
            {
                columnY = 0.0;
                columnZ = 1.0;
            }
            double spacingX;
            double spacingY;
            // Spacing is asked for at the origin with the render size floored to 2, so a
            // zero-sized viewport still gives a defined result. Only spacingX is used.
            volume.ComputeSliceSpacingCore(0.0, 0.0, 0.0, rowX, rowY, rowZ, columnX, columnY, columnZ, Math.Max(2, RenderWidth), Math.Max(2, RenderHeight), out spacingX, out spacingY, 1.0, 1.0, null);
            // Row spacing is multiplied by the volume's scaled length of the row direction.
            return spacingX * volume.ScaledLength(rowX, rowY, rowZ);
        }

        /// <summary>
        /// Computes the crop frame rectangle for a pane in panel pixels. The render size is fitted
        /// into the ROI, multiplied by the pane zoom, then scaled by the crop fractions of the
        /// pane's two axes and centered on the ROI center plus the slice offset. Example: ROI
        /// 512×400, render 256×256, zoom 1 gives fillScale min(2, 1.5625) = 1.5625 and a 400×400
        /// drawing. With CropFractionX 0.5 and CropFractionY 0.75 on pane 0, the frame is 200×300.
        /// </summary>
        private void GetPaneRect(int viewIndex, double roiWorldWidthMm, double roiWorldHeightMm, out double leftPx, out double topPx, out double widthPx, out double heightPx)
        {
            double slideTranslatePx, slideVerticalPx;
            ToSliceOffset(viewIndex, roiWorldWidthMm, roiWorldHeightMm, out slideTranslatePx, out slideVerticalPx);
            double centerX = roiWorldWidthMm / 2.0 + slideTranslatePx;
            double centerY = roiWorldHeightMm / 2.0 + slideVerticalPx;
            double fillScale = Math.Min(roiWorldWidthMm / Math.Max(1, RenderWidth), roiWorldHeightMm / Math.Max(1, RenderHeight));
            // A degenerate fit (ROI near zero in one dimension) falls back to scale 1.
            if (fillScale < 1e-6)
            {
                fillScale = 1.0;
            }
            // A zoom of 1e-6 or less is treated as 1, so a zero zoom cannot collapse the frame.
            double drawWidth = RenderWidth * fillScale * (PaneZoom[viewIndex] > 1e-6 ? PaneZoom[viewIndex] : 1.0);
            double drawHeight = RenderHeight * fillScale * (PaneZoom[viewIndex] > 1e-6 ? PaneZoom[viewIndex] : 1.0);
            // When the scaled drawing is narrower than 8 px, 92% of the ROI is used for both
            // dimensions instead.
            if (drawWidth < 8.0)
            {
                drawWidth = roiWorldWidthMm * 0.92;
                drawHeight = roiWorldHeightMm * 0.92;
            }
            double axisScaleX, axisScaleY;
            // Picks the crop fractions of the two volume axes shown in this pane. Pane 1 is Z by
            // Y, pane 2 is X by Z, and pane 0 or any other index is X by Y.
            switch (viewIndex)
            {
                case 0:
                    axisScaleX = CropFractionX;
                    axisScaleY = CropFractionY;
                    break;
                case 1:
                    axisScaleX = CropFractionZ;
                    axisScaleY = CropFractionY;
                    break;
                default:
                    axisScaleX = CropFractionX;
                    axisScaleY = CropFractionZ;
                    break;
            }

            // Frames never shrink below 24 px on either side, so they stay grabbable.
            widthPx = Math.Max(24.0, drawWidth * axisScaleX);
            heightPx = Math.Max(24.0, drawHeight * axisScaleY);
            leftPx = centerX - widthPx / 2.0;
            topPx = centerY - heightPx / 2.0;
        }
        /// <summary>
        /// Removes any clip geometry from the pane's clipper and host so the freshly rendered slice
        /// is not cut by an old clip. Missing elements are skipped.
        /// </summary>
        private void ClearClipping(int viewIndex)
        {
            if (PaneClippers[viewIndex] != null)
            {
                PaneClippers[viewIndex]!.Clip = null;
            }

            if (PaneHosts[viewIndex] != null)
            {
                PaneHosts[viewIndex]!.Clip = null;
            }
        }

        /// <summary>
        /// Plain mean of the three axis fractions, shown as a percentage in status texts. Example:
        /// 0.5, 0.75 and 1.0 give 0.75.
        /// </summary>
        private void UpdateAverageCropFraction()
        {
            CropFractionAverage = (CropFractionX + CropFractionY + CropFractionZ) / 3.0;
        }

        /// <summary>
        /// Updates the crop overlay of panes 0 to 2 in order.
        /// </summary>
        private void RefreshAllPaneOverlays()
        {
            for (int i = 0; i < 3; i++)
            {
                UpdatePaneOverlay(i);
            }
        }
        /// <summary>
        /// Makes the three crop frames consistent with each other while crop editing. Pane 0's
        /// frame keeps its size. The Z-sized side of panes 1 and 2 is derived from pane 0's height
        /// and the physical Z:Y extent ratio. Nothing happens unless all three frames exist.
        /// </summary>
        private void LayoutPaneFrames()
        {
            if (!isCropEditing)
            {
                return;
            }
            for (int i = 0; i < 3; i++)
            {
                if (PaneSelectionRects[i] == null)
                {
                    return;
                }
            }

            double[] widths = new double[3];
            double[] heights = new double[3];
            double[] centersX = new double[3];
            double[] centersY = new double[3];
            for (int j = 0; j < 3; j++)
            {
                // Widths and heights are floored at 24 to match PositionFrame.
                // Canvas.GetLeft/GetTop return NaN for a frame never placed, so such centers fall
                // back to 0.
                widths[j] = Math.Max(24.0, PaneSelectionRects[j]!.Width);
                heights[j] = Math.Max(24.0, PaneSelectionRects[j]!.Height);
                centersX[j] = Canvas.GetLeft(PaneSelectionRects[j]!) + widths[j] / 2.0;
                centersY[j] = Canvas.GetTop(PaneSelectionRects[j]!) + heights[j] / 2.0;
                if (double.IsNaN(centersX[j]))
                {
                    centersX[j] = 0.0;
                }
                if (double.IsNaN(centersY[j]))
                {
                    centersY[j] = 0.0;
                }
            }

            double frameWidth = widths[0];
            double frameHeight = heights[0];
            // Physical extents are crop fraction × voxel count × spacing. With no volume every
            // factor defaults to 1, and the 1e-6 floors prevent division by zero. Example:
            // CropFractionY 0.5, Ny 200, SpacingY 1 gives 100; CropFractionZ 0.5, Nz 100, SpacingZ
            // 2 also gives 100, so depthSize equals frameHeight.
            double extentY = Math.Max(1e-6, CropFractionY * Math.Max(1, volume?.VoxelCountY ?? 1) * Math.Max(1e-6, volume?.SpacingY ?? 1.0));
            double extentZ = Math.Max(1e-6, CropFractionZ * Math.Max(1, volume?.VoxelCountZ ?? 1) * Math.Max(1e-6, volume?.SpacingZ ?? 1.0));
            // Frame height stands for the Y extent, so the Z extent drawn at the same scale is
            // height × Z/Y.
            double depthSize = frameHeight * (extentZ / extentY);
            PositionFrame(0, centersX[0], centersY[0], frameWidth, frameHeight);
            // Pane 1 shows Z horizontally and pane 2 shows Z vertically (see GetPaneRect), so the
            // depth size goes to the width of one and the height of the other.
            PositionFrame(1, centersX[1], centersY[1], depthSize, frameHeight);
            PositionFrame(2, centersX[2], centersY[2], frameWidth, depthSize);
        }

        /// <summary>
        /// Places a pane's frame by center and size and moves its four handles onto the corners.
        /// Sizes are floored at 24 px first. A pane without a frame is left unchanged.
        /// </summary>
        private void PositionFrame(int viewIndex, double centerX, double centerY, double width, double height)
        {
            width = Math.Max(24.0, width);
            height = Math.Max(24.0, height);
            Rectangle? frame = PaneSelectionRects[viewIndex];
            if (frame == null)
            {
                return;
            }
            Canvas.SetLeft(frame, centerX - width / 2.0);
            Canvas.SetTop(frame, centerY - height / 2.0);
            frame.Width = width;
            frame.Height = height;

            // Corner order is top-left, top-right, bottom-left, bottom-right. It matches the
            // handle indices 0–3 in PaneHandleDots.
            double[] cornersX = new double[4] { centerX - width / 2.0, centerX + width / 2.0, centerX - width / 2.0, centerX + width / 2.0 };
            double[] cornersY = new double[4] { centerY - height / 2.0, centerY - height / 2.0, centerY + height / 2.0, centerY + height / 2.0 };
            for (int i = 0; i < 4; i++)
            {
                Ellipse? handle = PaneHandleDots[viewIndex, i];
                if (handle != null)
                {
                    // Each handle's top-left is set 7 px up and left of its corner.
                    Canvas.SetLeft(handle, cornersX[i] - 7.0);
                    Canvas.SetTop(handle, cornersY[i] - 7.0);
                }
            }
        }
        /// <summary>
        /// Shows or hides a pane's crop frame and handles and, when shown, sizes them from
        /// ComputeSliceBounds. Panes lacking a frame or handle canvas are skipped.
        /// </summary>
        private void UpdatePaneOverlay(int viewIndex)
        {
            Rectangle? rectangle = PaneSelectionRects[viewIndex];
            if (rectangle == null || PaneHandleCanvases[viewIndex] == null)
            {
                return;
            }
            // The frame and handles are visible only while isCropEditing is set. When they are hidden,
            // they are not repositioned.
            bool handlesVisible = isCropEditing;
            rectangle.Visibility = handlesVisible ? Visibility.Visible : Visibility.Collapsed;
            for (int i = 0; i < 4; i++)
            {
                if (PaneHandleDots[viewIndex, i] != null)
                {
                    PaneHandleDots[viewIndex, i]!.Visibility = handlesVisible ? Visibility.Visible : Visibility.Collapsed;
                }
            }

            if (!handlesVisible)
            {
                return;
            }
            // The volume is centered before the bounds are computed, so the frame follows the
            // current crop center.
            GetPanelSize(viewIndex, out var panelWidth, out var panelHeight);
            CenterVolumeIfNeeded();
            ComputeSliceBounds(viewIndex, panelWidth, panelHeight, out var centerX, out var centerY, out var frameWidth, out var frameHeight);
            Canvas.SetLeft(rectangle, centerX - frameWidth / 2.0);
            Canvas.SetTop(rectangle, centerY - frameHeight / 2.0);
            rectangle.Width = frameWidth;
            rectangle.Height = frameHeight;
            double[] cornersX = new double[4] { centerX - frameWidth / 2.0, centerX + frameWidth / 2.0, centerX - frameWidth / 2.0, centerX + frameWidth / 2.0 };
            double[] cornersY = new double[4] { centerY - frameHeight / 2.0, centerY - frameHeight / 2.0, centerY + frameHeight / 2.0, centerY + frameHeight / 2.0 };
            for (int i = 0; i < 4; i++)
            {
                Ellipse? handle = PaneHandleDots[viewIndex, i];
                if (handle is not null)
                {
                    Canvas.SetLeft(handle, cornersX[i] - 7.0);
                    Canvas.SetTop(handle, cornersY[i] - 7.0);
                    // Handles get Z index 200, above the frame's 150, so a corner handle is hit
                    // before the frame under it.
                    Panel.SetZIndex(handle, 200);
                }
            }

            Panel.SetZIndex(rectangle, 150);
        }
        /// <summary>
        /// Handles a new selection in the render-size combo box. Events before the components are
        /// built, without a ComboBoxItem selection, or whose content is not an integer are ignored.
        /// </summary>
        private void OnRenderSizeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!componentsBuilt)
            {
                return;
            }

            if (SliceComboBox is not System.Windows.Controls.Primitives.Selector { SelectedItem: ComboBoxItem comboBoxItem })
            {
                return;
            }

            if (!int.TryParse(comboBoxItem.Content?.ToString(), out var result))
            {
                return;
            }

            // The chosen size is clamped to 256..1536; for example, 2048 becomes 1536 and 128
            // becomes 256.
            MaxImageSize = Math.Clamp(result, 256, 1536);
            ComputeViewportSize();
            UpdateOverlayText();
            // The status text reads RenderWidth after ComputeViewportSize has run, together with
            // the average crop fraction as a percentage.
            string titleFormat = $"{StringTable.GetRenderSizePrefix()}{RenderWidth}{StringTable.GetRenderZoomInfix()}{(CropFractionAverage * 100.0).ToString(StringTable.GetString171())}{StringTable.GetRenderSizeSuffix()}";
            string statusFormat = $"{StringTable.GetRenderSizePrefixAlt()}{RenderWidth}{StringTable.GetRenderZoomInfix()}{(CropFractionAverage * 100.0).ToString(StringTable.GetString171())}{StringTable.GetRenderSizeSuffix()}";
            PostStatusText(Localizer.Choose(titleFormat, statusFormat));
        }
        /// <summary>
        /// Renders one pane's slice and refreshes everything drawn on top of it.
        /// </summary>
        private void RenderPane(int viewIndex)
        {
            // While a cursor drag of either drag mode is active, the dragged pane is not
            // re-rendered. Only the other panes follow the drag.
            if (DragMode == StringTable.GetCursorDragMode() || DragMode == StringTable.GetCursorDragModeAlt())
            {
                if (viewIndex == DragPane)
                {
                    return;
                }
            }

            // The first three outputs are the pane's row direction and the last three its column
            // direction, as named in ComputePanePosition.
            GetPlaneTransform(viewIndex, out var point, out var screenColumnWorld, out var slicePlaneNormal, out var columnX, out var columnY, out var columnZ);
            GetPaneScaleFactors(viewIndex, out var followWidthMm, out var followHeightMm);
            // The slice is sampled at the pane's plane origin with the current window width and
            // level. The row span from ComputeSliceSpan is the last argument.
            PaneImages[viewIndex].Source = volume.RenderSliceCore(PlaneOriginX[viewIndex], PlaneOriginY[viewIndex], PlaneOriginZ[viewIndex], point, screenColumnWorld, slicePlaneNormal, columnX, columnY, columnZ, RenderWidth, RenderHeight, windowWidth, windowLevel, followWidthMm, followHeightMm, ComputeSliceSpan(viewIndex));
            // The transform is set before the layout refresh below, so the image-to-panel mapping
            // used there reflects the new flip, rotation, zoom and pan.
            UpdatePaneTransform(viewIndex);
            ClearClipping(viewIndex);
            // The title gets the oblique suffix whenever IsRotated reports a tilted basis;
            // otherwise the StringTable.GetString15() value is appended.
            PaneTitles[viewIndex].Text = PaneNames[viewIndex] + (IsRotated() ? StringTable.GetObliqueSuffix() : StringTable.GetString15());
            RefreshPaneLayout(viewIndex);
            AttachPanelElements(viewIndex);
        }

        /// <summary>以最近变动的视窗为基准，将另两个视窗对齐到同一世界点上。</summary>
        private void SyncOtherSlices(int fixedView)
        {
            // Unlike ConvergeSlicePlanes, every other pane is moved without a threshold and
            // nothing is rendered here, so callers render afterwards.
            for (int i = 0; i < 3; i++)
            {
                if (i == fixedView)
                {
                    continue;
                }
                GetPlaneNormal(i, out var point, out var screenColumnWorld, out var slicePlaneNormal);
                double deltaX = crosshairX - PlaneOriginX[i];
                double deltaY = crosshairY - PlaneOriginY[i];
                double deltaZ = crosshairZ - PlaneOriginZ[i];
                // Signed distance from the crosshair to plane i along its normal. Adding normal ×
                // distance moves the origin onto the crosshair's plane, clamped to the voxel
                // range.
                double distance = deltaX * point + deltaY * screenColumnWorld + deltaZ * slicePlaneNormal;
                PlaneOriginX[i] = Math.Clamp(PlaneOriginX[i] + point * distance, 0.0, Math.Max(0, volume.VoxelCountX - 1));
                PlaneOriginY[i] = Math.Clamp(PlaneOriginY[i] + screenColumnWorld * distance, 0.0, Math.Max(0, volume.VoxelCountY - 1));
                PlaneOriginZ[i] = Math.Clamp(PlaneOriginZ[i] + slicePlaneNormal * distance, 0.0, Math.Max(0, volume.VoxelCountZ - 1));
            }
        }

        /// <summary>
        /// Puts every plane origin exactly on the crosshair, so each plane passes through it
        /// whatever its orientation.
        /// </summary>
        private void ResetSlicePositions()
        {
            for (int i = 0; i < 3; i++)
            {
                PlaneOriginX[i] = crosshairX;
                PlaneOriginY[i] = crosshairY;
                PlaneOriginZ[i] = crosshairZ;
            }
        }

        /// <summary>
        /// Sums the off-diagonal components of the three axes. For the basis (1,0,0), (0,1,0),
        /// (0,0,1) the sum is 0. Rotating that basis 5° about Z gives Axis0Y ≈ 0.087 and Axis1X ≈
        /// −0.087, a sum of 0.174, above 0.15, so it counts as rotated.
        /// </summary>
        private bool IsRotated()
        {
            return Math.Abs(Axis0Y) + Math.Abs(Axis0Z) + Math.Abs(Axis1X) + Math.Abs(Axis1Z) + Math.Abs(Axis2X) + Math.Abs(Axis2Y) > 0.15;
        }

        /// <summary>
        /// Derives each pane's flip flags from the world direction of its row and column vectors. A
        /// flag changes only when the dominant-axis label is one of the two expected labels; any
        /// other label leaves the previous flag as it was.
        /// </summary>
        private void UpdateFlipState()
        {
            for (int i = 0; i < 3; i++)
            {
                GetPlaneTransform(i, out var point, out var screenColumnWorld, out var slicePlaneNormal, out var columnX, out var columnY, out var columnZ);
                var (rowWorldX, rowWorldY, rowWorldZ) = TransformToWorld(point, screenColumnWorld, slicePlaneNormal);
                string text = FormatDirection(rowWorldX, rowWorldY, rowWorldZ);
                // PaneFlipH becomes true for the StringTable.GetString225() label and false for
                // the GetString226() label.
                if (text == StringTable.GetString225() || text == StringTable.GetString226())
                {
                    PaneFlipH[i] = text == StringTable.GetString225();
                }
                var (columnWorldX, columnWorldY, columnWorldZ) = TransformToWorld(columnX, columnY, columnZ);
                string text2 = FormatDirection(columnWorldX, columnWorldY, columnWorldZ);
                // PaneFlipV becomes true only for the inverted label and false for the upright
                // one.
                if (text2 == StringTable.GetUprightLabel() || text2 == StringTable.GetInvertedLabel())
                {
                    PaneFlipV[i] = text2 == StringTable.GetInvertedLabel();
                }
            }
        }
        /// <summary>
        /// Rebuilds the pane host's render transform. The image's own transform is reset to
        /// identity, so flip, rotation, zoom and pan all live on the host.
        /// </summary>
        private void UpdatePaneTransform(int viewIndex)
        {
            if (PaneImages[viewIndex] != null)
            {
                PaneImages[viewIndex].RenderTransform = Transform.Identity;
                PaneImages[viewIndex].RenderTransformOrigin = new Point(0.5, 0.5);
            }
            TransformGroup transformGroup = new TransformGroup();
            // TransformGroup applies children in order: flip, then rotation, then zoom, then pan.
            // Because the pan comes last it is in unzoomed screen units. Example: PanePanX 20
            // shifts by 20 px at any zoom.
            transformGroup.Children.Add(new ScaleTransform(PaneFlipH[viewIndex] ? -1 : 1, PaneFlipV[viewIndex] ? -1 : 1));
            transformGroup.Children.Add(new RotateTransform(PaneAngle[viewIndex]));
            transformGroup.Children.Add(new ScaleTransform(PaneZoom[viewIndex], PaneZoom[viewIndex]));
            transformGroup.Children.Add(new TranslateTransform(PanePanX[viewIndex], PanePanY[viewIndex]));
            PaneHosts[viewIndex].RenderTransform = transformGroup;
            PaneHosts[viewIndex].RenderTransformOrigin = new Point(0.5, 0.5);
            // The overlay labels are counter-transformed right after the host changes.
            // UpdateLayout then forces a layout pass so later TransformToVisual calls see the new
            // transform.
            UpdateLabelTransforms(viewIndex);
            PaneHosts[viewIndex].UpdateLayout();
        }
        /// <summary>
        /// Keeps overlay text and annotation strokes readable under the pane transform. Panes
        /// without an overlay canvas are skipped entirely, annotations included.
        /// </summary>
        private void UpdateLabelTransforms(int viewIndex)
        {
            if (overlayCanvases[viewIndex] == null)
            {
                return;
            }

            foreach (UIElement child in overlayCanvases[viewIndex].Children)
            {
                if (child is TextBlock || child is TextBox)
                {
                    // This group is the inverse of UpdatePaneTransform's flip–rotate–zoom group,
                    // applied in reverse order. A flip is its own inverse, so the same signs are
                    // reused.
                    double inverseZoom = PaneZoom[viewIndex] > 1e-6 ? 1.0 / PaneZoom[viewIndex] : 1.0;
                    TransformGroup transformGroup = new TransformGroup();
                    transformGroup.Children.Add(new ScaleTransform(inverseZoom, inverseZoom));
                    transformGroup.Children.Add(new RotateTransform(-PaneAngle[viewIndex]));
                    transformGroup.Children.Add(new ScaleTransform(PaneFlipH[viewIndex] ? -1 : 1, PaneFlipV[viewIndex] ? -1 : 1));
                    child.RenderTransform = transformGroup;
                    child.RenderTransformOrigin = new Point(0.5, 0.5);
                }
            }

            double paneZoom = ((PaneZoom[viewIndex] > 1e-6) ? PaneZoom[viewIndex] : 1.0);
            foreach (Annotation annotation in PaneAnnotations[viewIndex])
            {
                // Labels are placed with the current angle, flips and zoom. Their offset is 8
                // divided by the zoom.
                LabelPlacement.PlaceLabels(annotation.Elements, PaneAngle[viewIndex], PaneFlipH[viewIndex], PaneFlipV[viewIndex], paneZoom, 8.0 / paneZoom);
                // Stroke width is divided by zoom with a floor of 0.4. Example: annotation.Opacity
                // 1.2 at zoom 2 gives 0.6, and at zoom 4 gives 0.3, raised to 0.4.
                double strokeThickness = Math.Max(0.4, annotation.Opacity / paneZoom);
                foreach (UIElement element in annotation.Elements)
                {
                    if (element is Shape shape)
                    {
                        shape.StrokeThickness = strokeThickness;
                    }
                }
            }
        }

        /// <summary>
        /// Redraws the crosshair lines, orientation labels and crop overlay of one pane, then
        /// pushes the crop state. A canvas under 2 px in either dimension (not yet laid out) is
        /// skipped.
        /// </summary>
        private void RefreshPaneLayout(int viewIndex)
        {
            double actualWidth = PaneHandleCanvases[viewIndex].ActualWidth;
            double actualHeight = PaneHandleCanvases[viewIndex].ActualHeight;
            if (actualWidth < 2.0 || actualHeight < 2.0)
            {
                return;
            }

            double left;
            double top;
            // During a cursor drag in this pane, with the pointer over it and a recorded position,
            // the last mouse point is reused so the lines follow the pointer. Otherwise the
            // position is projected from the crosshair.
            if ((DragMode == StringTable.GetCursorDragModeAlt() || DragMode == StringTable.GetCursorDragMode()) && DragPane == viewIndex && HoveredPane == viewIndex && LastMouseX > 1.0 && LastMouseY > 1.0)
            {
                left = LastMouseX;
                top = LastMouseY;
            }
            else
            {
                ComputePanePosition(viewIndex, out left, out top);
            }
            // Line angle comes from ComputeViewAngle; labels use the canvas size read above.
            DrawPaneLines(viewIndex, left, top, ComputeViewAngle(viewIndex));
            PlaceAxisLabels(viewIndex, actualWidth, actualHeight);
            UpdatePaneOverlay(viewIndex);
            PushCropToWindows(false);
        }

        /// <summary>绘制/更新正交视窗之间的空间参考线，不改变相机或裁切状态。</summary>
        private void DrawPaneLines(int viewIndex, double tx, double ty, double angle)
        {
            // Visibility is applied before the size check, so hiding takes effect even when the
            // canvas is not yet measured.
            Visibility visibility = ShowOverlays ? Visibility.Visible : Visibility.Collapsed;
            if (PaneHorizontalLines[viewIndex] != null)
            {
                PaneHorizontalLines[viewIndex].Visibility = visibility;
            }
            if (PaneVerticalLines[viewIndex] != null)
            {
                PaneVerticalLines[viewIndex].Visibility = visibility;
            }
            if (PaneCenterDots[viewIndex] != null)
            {
                PaneCenterDots[viewIndex].Visibility = visibility;
            }

            if (!ShowOverlays)
            {
                return;
            }
            double actualWidth = PaneHandleCanvases[viewIndex].ActualWidth;
            double actualHeight = PaneHandleCanvases[viewIndex].ActualHeight;
            if (actualWidth < 2.0 || actualHeight < 2.0)
            {
                return;
            }

            Color horizontalColor;
            Color verticalColor;
            // Each accent color is used in exactly two panes: orange in 0 and 2, cyan in 0 and 1,
            // lime in 1 and 2.
            switch (viewIndex)
            {
                case 0:
                    horizontalColor = OrangeAccent;
                    verticalColor = CyanAccent;
                    break;
                case 1:
                    horizontalColor = LimeAccent;
                    verticalColor = CyanAccent;
                    break;
                default:
                    horizontalColor = OrangeAccent;
                    verticalColor = LimeAccent;
                    break;
            }

            PaneHorizontalLines[viewIndex].Stroke = new SolidColorBrush(horizontalColor);
            PaneVerticalLines[viewIndex].Stroke = new SolidColorBrush(verticalColor);
            PaneHorizontalLines[viewIndex].StrokeThickness = 1.4;
            PaneVerticalLines[viewIndex].StrokeThickness = 1.4;
            // The horizontal line runs along (cos, sin) and the vertical line along the
            // perpendicular (−sin, cos). Example: angle 90 gives horizontal (0,1) and vertical
            // (−1,0).
            double radians = angle * Math.PI / 180.0;
            double cos = Math.Cos(radians);
            double sin = Math.Sin(radians);
            SetLineEndpoints(PaneHorizontalLines[viewIndex], tx, ty, cos, sin, actualWidth, actualHeight);
            SetLineEndpoints(PaneVerticalLines[viewIndex], tx, ty, 0.0 - sin, cos, actualWidth, actualHeight);
            // The handle lines, when present, get the same endpoints as the visible lines.
            if (PaneHorizontalHandles[viewIndex] != null)
            {
                SetLineEndpoints(PaneHorizontalHandles[viewIndex]!, tx, ty, cos, sin, actualWidth, actualHeight);
            }
            if (PaneVerticalHandles[viewIndex] != null)
            {
                SetLineEndpoints(PaneVerticalHandles[viewIndex]!, tx, ty, 0.0 - sin, cos, actualWidth, actualHeight);
            }
            // The center dot is offset by 5 px and the ring by 24 px from the crosshair point.
            Canvas.SetLeft(PaneCenterDots[viewIndex], tx - 5.0);
            Canvas.SetTop(PaneCenterDots[viewIndex], ty - 5.0);
            if (PaneCenterRings[viewIndex] != null)
            {
                Canvas.SetLeft(PaneCenterRings[viewIndex]!, tx - 24.0);
                Canvas.SetTop(PaneCenterRings[viewIndex]!, ty - 24.0);
            }

            // The drawn point is recorded as the last mouse position while this pane is being
            // cursor-dragged; RefreshPaneLayout reuses it.
            if ((DragMode == StringTable.GetCursorDragModeAlt() || DragMode == StringTable.GetCursorDragMode()) && DragPane == viewIndex)
            {
                HoveredPane = viewIndex;
                LastMouseX = tx;
                LastMouseY = ty;
            }
        }

        /// <summary>绘制一条经过 (tx,ty)、沿给定方向的无限线（渲染为穿越视窗的长线段）。</summary>
        private static void SetLineEndpoints(Line line, double tx, double ty, double dx, double dy, double width, double height)
        {
            // A zero-length direction falls back to horizontal (1,0), so the line is still drawn.
            double length = Math.Sqrt(dx * dx + dy * dy);
            if (length < 1e-9)
            {
                dx = 1.0;
                dy = 0.0;
                length = 1.0;
            }
            dx /= length;
            dy /= length;
            // Twice the larger canvas side exceeds the canvas diagonal, so from any point inside
            // both ends lie outside the canvas. Example: 400×300 gives reach 800.
            double reach = Math.Max(width, height) * 2.0;
            line.X1 = tx - dx * reach;
            line.Y1 = ty - dy * reach;
            line.X2 = tx + dx * reach;
            line.Y2 = ty + dy * reach;
        }
        /// <summary>
        /// Re-renders every pane except excludeViewIndex. IsDragging serves as a re-entry guard: a
        /// nested call returns at once, and the finally block clears the flag even if a render
        /// throws.
        /// </summary>
        private void UpdateOtherPanes(int excludeViewIndex)
        {
            if (IsDragging)
            {
                return;
            }

            IsDragging = true;
            try
            {
                for (int i = 0; i < 3; i++)
                {
                    if (i != excludeViewIndex)
                    {
                        RenderPane(i);
                    }
                }
            }
            finally
            {
                IsDragging = false;
            }
        }
        /// <summary>
        /// Computes the orientation letters for the four edges of a pane, accounting for its flips
        /// and quarter-turn rotation, and positions them. Panes without a top label are skipped.
        /// </summary>
        private void PlaceAxisLabels(int viewIndex, double width, double height)
        {
            if (PaneTopLabels[viewIndex] == null)
            {
                return;
            }

            GetPlaneTransform(viewIndex, out var point, out var screenColumnWorld, out var slicePlaneNormal, out var columnX, out var columnY, out var columnZ);
            double rightX = point;
            double rightY = screenColumnWorld;
            double rightZ = slicePlaneNormal;
            double downX = columnX;
            double downY = columnY;
            double downZ = columnZ;
            // A horizontal flip reverses the screen-right direction and a vertical flip reverses
            // screen-down, matching the ScaleTransform in UpdatePaneTransform.
            if (PaneFlipH[viewIndex])
            {
                rightX = 0.0 - rightX;
                rightY = 0.0 - rightY;
                rightZ = 0.0 - rightZ;
            }
            if (PaneFlipV[viewIndex])
            {
                downX = 0.0 - downX;
                downY = 0.0 - downY;
                downZ = 0.0 - downZ;
            }

            // Angles that are multiples of 360 skip rotation. Others are rounded to quarter turns
            // in 0..3: 90 gives 1 and −90 gives 3. Math.Round rounds halves to even, so 45 gives 0
            // and 135 gives 2.
            if (Math.Abs(PaneAngle[viewIndex] % 360.0) > 0.1)
            {
                int quarterTurns = ((int)Math.Round(PaneAngle[viewIndex] / 90.0) % 4 + 4) % 4;
                for (int i = 0; i < quarterTurns; i++)
                {
                    // Each quarter turn sets new right = −down and new down = old right.
                    double nextRightX = 0.0 - downX;
                    double nextRightY = 0.0 - downY;
                    double nextRightZ = 0.0 - downZ;
                    downX = rightX;
                    downY = rightY;
                    downZ = rightZ;
                    rightX = nextRightX;
                    rightY = nextRightY;
                    rightZ = nextRightZ;
                }
            }
            var rightWorld = TransformToWorld(rightX, rightY, rightZ);
            var downWorld = TransformToWorld(downX, downY, downZ);
            // Opposite edges get the labels of negated vectors, so each pair shows the two ends of
            // one axis.
            string right = FormatDirection(rightWorld.Item1, rightWorld.Item2, rightWorld.Item3);
            string left = FormatDirection(0.0 - rightWorld.Item1, 0.0 - rightWorld.Item2, 0.0 - rightWorld.Item3);
            string down = FormatDirection(downWorld.Item1, downWorld.Item2, downWorld.Item3);
            string up = FormatDirection(0.0 - downWorld.Item1, 0.0 - downWorld.Item2, 0.0 - downWorld.Item3);
            // PaneTopLabels is placed at the left edge, vertically centered, and shows the −right
            // direction. PaneBottomLabels sits at the right edge, PaneLeftLabels at the top and
            // PaneRightLabels at the bottom, each with the matching direction.
            PaneTopLabels[viewIndex].Text = ImageGeometry.ExpandLabel(left);
            PaneBottomLabels[viewIndex].Text = ImageGeometry.ExpandLabel(right);
            PaneLeftLabels[viewIndex].Text = ImageGeometry.ExpandLabel(up);
            PaneRightLabels[viewIndex].Text = ImageGeometry.ExpandLabel(down);
            Canvas.SetLeft(PaneTopLabels[viewIndex], 8.0);
            Canvas.SetTop(PaneTopLabels[viewIndex], height / 2.0 - 10.0);
            // Right-edge text is right-aligned 12 px from the edge using its measured width. The
            // top and bottom texts are centered horizontally.
            Canvas.SetLeft(PaneBottomLabels[viewIndex], width - 12.0 - MeasureTextWidth(PaneBottomLabels[viewIndex]));
            Canvas.SetTop(PaneBottomLabels[viewIndex], height / 2.0 - 10.0);
            Canvas.SetLeft(PaneLeftLabels[viewIndex], width / 2.0 - MeasureTextWidth(PaneLeftLabels[viewIndex]) / 2.0);
            Canvas.SetTop(PaneLeftLabels[viewIndex], 6.0);
            Canvas.SetLeft(PaneRightLabels[viewIndex], width / 2.0 - MeasureTextWidth(PaneRightLabels[viewIndex]) / 2.0);
            Canvas.SetTop(PaneRightLabels[viewIndex], height - 28.0);
        }

        /// <summary>
        /// Reduces a direction to the label of its dominant axis via
        /// ImageGeometry.DominantAxisLabel.
        /// </summary>
        private static string FormatDirection(double x, double y, double z)
        {
            return ImageGeometry.DominantAxisLabel(x, y, z);
        }

        /// <summary>将体素方向向量变换到病人坐标系方向（无几何信息时原样返回）。</summary>
        private (double, double, double) TransformToWorld(double x, double y, double z)
        {
            // XDir, YDir and ZDir act as matrix columns: voxel direction (1,0,0) maps to (XDirX,
            // XDirY, XDirZ).
            if (volume != null && volume.HasWorldGeometry)
            {
                double worldX = x * volume.XDirX + y * volume.YDirX + z * volume.ZDirX;
                double worldY = x * volume.XDirY + y * volume.YDirY + z * volume.ZDirY;
                double worldZ = x * volume.XDirZ + y * volume.YDirZ + z * volume.ZDirZ;
                return (worldX, worldY, worldZ);
            }

            return (x, y, z);
        }
        /// <summary>
        /// Rotates (x,y,z) in place by angle degrees about the axis (ax,ay,az) with Rodrigues'
        /// formula: v·cos + (a×v)·sin + a(a·v)(1−cos). The axis is normalized first; a near-zero
        /// axis leaves the vector unchanged. Example: (1,0,0) about (0,0,1) by 90° becomes (0,1,0).
        /// </summary>
        private static void RotateAboutAxis(ref double x, ref double y, ref double z, double ax, double ay, double az, double angle)
        {
            double radians = angle * Math.PI / 180.0;
            double cos = Math.Cos(radians);
            double sin = Math.Sin(radians);
            double length = Math.Sqrt(ax * ax + ay * ay + az * az);
            if (length < 1e-12)
            {
                return;
            }
            ax /= length;
            ay /= length;
            az /= length;
            double dot = x * ax + y * ay + z * az;
            double crossX = ay * z - az * y;
            double crossY = az * x - ax * z;
            double crossZ = ax * y - ay * x;
            x = x * cos + crossX * sin + ax * dot * (1.0 - cos);
            y = y * cos + crossY * sin + ay * dot * (1.0 - cos);
            z = z * cos + crossZ * sin + az * dot * (1.0 - cos);
        }
        /// <summary>
        /// All three axes turn about the same axis. The order does not matter, since
        /// OrthonormalizeBasis then removes accumulated drift.
        /// </summary>
        private void RotateBasis(double ax, double ay, double az, double angle)
        {
            RotateAboutAxis(ref Axis2X, ref Axis2Y, ref Axis2Z, ax, ay, az, angle);
            RotateAboutAxis(ref Axis0X, ref Axis0Y, ref Axis0Z, ax, ay, az, angle);
            RotateAboutAxis(ref Axis1X, ref Axis1Y, ref Axis1Z, ax, ay, az, angle);
            OrthonormalizeBasis();
        }
        /// <summary>
        /// Gram–Schmidt with Axis2 as anchor: Axis2 keeps its direction, Axis0 loses its component
        /// along Axis2, and Axis1 is rebuilt as Axis2 × Axis0. The basis is therefore right-handed,
        /// and the incoming Axis1 only matters through its earlier rotation. If Axis0 was parallel
        /// to Axis2 it collapses and NormalizeVector sets it to (1,0,0).
        /// </summary>
        private void OrthonormalizeBasis()
        {
            NormalizeVector(ref Axis2X, ref Axis2Y, ref Axis2Z);
            double dot = Axis0X * Axis2X + Axis0Y * Axis2Y + Axis0Z * Axis2Z;
            Axis0X -= dot * Axis2X;
            Axis0Y -= dot * Axis2Y;
            Axis0Z -= dot * Axis2Z;
            NormalizeVector(ref Axis0X, ref Axis0Y, ref Axis0Z);
            Axis1X = Axis2Y * Axis0Z - Axis2Z * Axis0Y;
            Axis1Y = Axis2Z * Axis0X - Axis2X * Axis0Z;
            Axis1Z = Axis2X * Axis0Y - Axis2Y * Axis0X;
            NormalizeVector(ref Axis1X, ref Axis1Y, ref Axis1Z);
        }

        /// <summary>
        /// Scales to unit length. A vector shorter than 1e-12 is replaced by (1,0,0) instead of
        /// dividing by near zero.
        /// </summary>
        private static void NormalizeVector(ref double x, ref double y, ref double z)
        {
            double length = Math.Sqrt(x * x + y * y + z * z);
            if (length < 1e-12)
            {
                x = 1.0;
                y = 0.0;
                z = 0.0;
            }
            else
            {
                x /= length;
                y /= length;
                z /= length;
            }
        }
        /// <summary>
        /// Rotates the whole basis about the pane's current plane normal, an in-plane rotation of
        /// that pane. The normal is read into locals before any axis changes, so all three
        /// rotations use the same axis.
        /// </summary>
        private void RotatePaneBasis(int viewIndex, double angle)
        {
            GetPlaneNormal(viewIndex, out var axisX, out var axisY, out var axisZ);
            RotateAboutAxis(ref Axis0X, ref Axis0Y, ref Axis0Z, axisX, axisY, axisZ, angle);
            RotateAboutAxis(ref Axis1X, ref Axis1Y, ref Axis1Z, axisX, axisY, axisZ, angle);
            RotateAboutAxis(ref Axis2X, ref Axis2Y, ref Axis2Z, axisX, axisY, axisZ, angle);
            OrthonormalizeBasis();
        }

        /// <summary>将面板坐标转换为切片图像的像素坐标。</summary>
        private bool TryPointToImage(int idx, Point scr, out double imageX, out double imageY)
        {
            imageX = imageY = 0;
            var border = PaneClippers[idx];
            var image = PaneImages[idx];
            var roiClip = PaneHandleCanvases[idx];
            // Fails when a pane element is missing or the image has not been laid out yet.
            if (border is null || image is null || image.ActualWidth < 1 || image.ActualHeight < 1) return false;
            try
            {
                // The point is taken as relative to the handle canvas when it exists, otherwise
                // the clipper.
                var s1 = (roiClip ?? (Visual)border).TransformToVisual(image).Transform(scr);
                var imageActualWidth = image.ActualWidth;
                var imageActualHeight = image.ActualHeight;
                // The image is fitted uniformly and centered. Example: image 512×384 and render
                // 256×256 give f = 1.5, a drawn area of 384×384 and offsets (64, 0), so point
                // (256, 192) maps to pixel (128, 128).
                double f = Math.Min(imageActualWidth / Math.Max(1, RenderWidth), imageActualHeight / Math.Max(1, RenderHeight));
                if (f < 1e-6) return false;
                double drawW = RenderWidth * f, drawH = RenderHeight * f;
                double offX = (imageActualWidth - drawW) / 2.0, offY = (imageActualHeight - drawH) / 2.0;
                imageX = (s1.X - offX) / f;
                imageY = (s1.Y - offY) / f;
                return true;
            }
            catch { return false; }
        }

        /// <summary>将切片图像的像素坐标转换为面板坐标。</summary>
        private bool TryImageToPoint(int idx, double imgX, double imgY, out Point scr)
        {
            // Inverse of TryPointToImage using the same fit scale and centering offsets.
            scr = default(Point);
            var border = PaneClippers[idx];
            var image = PaneImages[idx];
            if (border is null || image is null || image.ActualWidth < 1 || image.ActualHeight < 1) return false;
            try
            {
                double imageActualWidth = image.ActualWidth;
                double imageActualHeight = image.ActualHeight;
                double f = Math.Min(imageActualWidth / Math.Max(1, RenderWidth), imageActualHeight / Math.Max(1, RenderHeight));
                if (f < 1e-6) return false;
                double drawW = RenderWidth * f, drawH = RenderHeight * f;
                double offX = (imageActualWidth - drawW) / 2.0, offY = (imageActualHeight - drawH) / 2.0;
                // Image pixel to the image element's own coordinates, before mapping to the handle
                // canvas or clipper.
                var s0 = new Point(imgX * f + offX, imgY * f + offY);
                Visual? root = PaneHandleCanvases[idx];
                if (root is null) { root = border; }
                var s1 = ((Visual)image).TransformToVisual(root).Transform(s0);
                scr = s1;
                return true;
            }
            catch { return false; }
        }

        /// <summary>计算十字光标在面板中的位置。</summary>
        private void ComputePanePosition(int idx, out double screenX, out double screenY)
        {
            // World offset of the crosshair from this pane's plane origin.
            var dx = crosshairX - PlaneOriginX[idx];
            var dy = crosshairY - PlaneOriginY[idx];
            var dz = crosshairZ - PlaneOriginZ[idx];
            GetPlaneTransform(idx, out var rowX, out var rowY, out var rowZ,
                                   out var columnX, out var columnY, out var columnZ);
            GetPaneScaleFactors(idx, out var scaleX, out var scaleY);
            // Spacing is computed at the plane origin with the same span that RenderPane passes,
            // so positions match the rendered image.
            volume.ComputeSliceSpacingCore(PlaneOriginX[idx], PlaneOriginY[idx], PlaneOriginZ[idx], rowX, rowY, rowZ, columnX, columnY, columnZ, RenderWidth, RenderHeight, out var spacingX, out var spacingY, scaleX, scaleY, ComputeSliceSpan(idx));
            // Projections onto the row and column divided by the spacing give pixel offsets from
            // the image center. Example: offset 10 along row (1,0,0) with spacingX 0.5 gives relX
            // 20, and RenderWidth 256 puts imageX at 148.
            var relX = (dx * rowX + dy * rowY + dz * rowZ) / spacingX;
            var relY = (dx * columnX + dy * columnY + dz * columnZ) / spacingY;
            double imageX = RenderWidth / 2.0 + relX;
            double imageY = RenderHeight / 2.0 + relY;
            if (TryImageToPoint(idx, imageX, imageY, out var scr))
            {
                screenX = scr.X;
                screenY = scr.Y;
            }
            else
            {
                // 反向变换失败，回退到边框中心
                double width = Math.Max(1, ((FrameworkElement)PaneClippers[idx]!).ActualWidth);
                double height = Math.Max(1, ((FrameworkElement)PaneClippers[idx]!).ActualHeight);
                screenX = width / 2.0;
                screenY = height / 2.0;
            }
        }
    }
}
