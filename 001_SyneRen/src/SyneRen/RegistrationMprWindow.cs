/*
 * Turns mouse drags, wheel turns and toolbar actions on three plane views into changes of the
 * shared view state, then redraws the views and reports the new values in the status bar.
 * HandleViewportDrag hands each pointer move either to the corner-handle path (when
 * ActiveViewIndex names the view) or to a branch picked by dragMode, and EndDrag ends either kind
 * of drag. Most branches change shared fields: the cursor (CursorX/Y/Z), per-view origins, pan
 * offsets and angles, zoom, width and level, the box center and the CropFraction values. After
 * changing these they call ApplyPlaneTransform, RefreshView or LayoutPlaneHandles. BeginHandleDrag
 * records the starting box and pointer, and HandleHandleDrag then moves or resizes the box from
 * those values through PanCenterByScreenDelta and ResizeCropByHandle. EnterFovSetup,
 * EnterMatchPhase and ToggleSetupMode switch the phase and the box editing, and SaveViewState
 * keeps a copy of the state that ToggleSetupMode later reads back.
 */
using System;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Dialogs;
using Resources;

namespace SyneRen
{
    internal partial class RegistrationMprWindow : Window
    {
        private void HandleViewportDrag(int view, MouseEventArgs e)
        {
            // A handle drag on this view comes first and skips every dragMode branch below.
            if (ActiveViewIndex == view) { HandleHandleDrag(view, e); return; }
            // Only the view where the drag began, with a drag mode set, is handled. Moves over
            // other views are ignored.
            if (activeView != view || string.IsNullOrEmpty(dragMode)) return;
            var p = e.GetPosition(viewBorders[view]);
            double dx = p.X - dragOrigin.X, dy = p.Y - dragOrigin.Y;
            // A drag counts as a real move once one event travels more than 1.5 px in total. For
            // example, dx = 1 and dy = 1 gives 2. EndDrag reads this flag to decide whether to
            // refresh every view.
            if (Math.Abs(dx) + Math.Abs(dy) > 1.5) dragged = true;
            // The origin moves forward on every event, so dx and dy are the change since the
            // previous event, not since the press.
            dragOrigin = p;
            string valueFormat = StringTable.GetString171();
            // This branch changes the width and level of either the moving or the fixed image,
            // chosen by isSecondaryPan. For example, dx = 5 widens by 10 and dy = 5 lowers the
            // level by 10. Width never falls below 1.
            if (dragMode == StringTable.GetString1399())
            {
                if (isSecondaryPan)
                {
                    movingWindowWidth = Math.Max(1.0, movingWindowWidth + dx * 2.0);
                    movingWindowLevel -= dy * 2.0;
                }
                else
                {
                    fixedWindowWidth = Math.Max(1.0, fixedWindowWidth + dx * 2.0);
                    fixedWindowLevel -= dy * 2.0;
                }
                ResetCache();
                RefreshView(view, true, false);
                string statusInfo;
                if (!isSecondaryPan)
                {
                    string localText = StringTable.GetString1400() + fixedWindowWidth.ToString(valueFormat) + StringTable.GetString1401() + fixedWindowLevel.ToString(valueFormat);
                    string otherText = StringTable.GetString1402() + fixedWindowWidth.ToString(valueFormat) + StringTable.GetString1401() + fixedWindowLevel.ToString(valueFormat);
                    statusInfo = Localizer.Choose(localText, otherText);
                }
                else
                {
                    string localText = StringTable.GetString1403() + movingWindowWidth.ToString(valueFormat) + StringTable.GetString1401() + movingWindowLevel.ToString(valueFormat);
                    string otherText = StringTable.GetString1404() + movingWindowWidth.ToString(valueFormat) + StringTable.GetString1401() + movingWindowLevel.ToString(valueFormat);
                    statusInfo = Localizer.Choose(localText, otherText);
                }
                SetStatusText(statusInfo);
                return;
            }
            if (dragMode == StringTable.GetString1147())
            {
                // Zoom grows exponentially with upward movement: dy = -100 multiplies it by e
                // (about 2.72), then it is clamped to 0.2–8. While comparing, all three views
                // share the zoom, so all are updated.
                zoomScale = Math.Clamp(zoomScale * Math.Exp(-dy * 0.01), 0.2, 8.0);
                if (isComparing) { for (int i = 0; i < 3; i++) ApplyPlaneTransform(i); }
                else ApplyPlaneTransform(view);
                SetStatusText(StringTable.GetString1168() + zoomScale.ToString(StringTable.GetString175()) + StringTable.GetString532());
                return;
            }
            if (dragMode == StringTable.GetString1155())
            {
                var border = viewBorders[view];
                double cx = border.ActualWidth / 2.0;
                double cy = border.ActualHeight / 2.0;
                // dragOrigin already holds the new point, so subtracting dx and dy gives back the
                // previous point. The angle change is measured around the view's center.
                double previousAngle = Math.Atan2(dragOrigin.Y - dy - cy, dragOrigin.X - dx - cx);
                double deltaDegrees = (Math.Atan2(dragOrigin.Y - cy, dragOrigin.X - cx) - previousAngle) * 180.0 / Math.PI;
                // Wrapping into ±180 stops a jump when the pointer crosses the Atan2 seam. For
                // example, 179° to -179° gives a raw change of -358, which wraps to +2.
                if (deltaDegrees > 180.0) deltaDegrees -= 360.0;
                if (deltaDegrees < -180.0) deltaDegrees += 360.0;
                // The C# % operator keeps the sign of the left operand, so a result of -10 becomes
                // 350 on the next line. This keeps the angle in [0, 360).
                offsetValuesA[view] = (offsetValuesA[view] + deltaDegrees) % 360.0;
                if (offsetValuesA[view] < 0.0) offsetValuesA[view] += 360.0;
                ApplyPlaneTransform(view);
                string localText = panelTitles[view] + StringTable.GetString1405() + offsetValuesA[view].ToString(valueFormat) + StringTable.GetString229();
                string otherText = panelTitles[view] + StringTable.GetString1406() + offsetValuesA[view].ToString(valueFormat) + StringTable.GetString229();
                SetStatusText(Localizer.Choose(localText, otherText));
                return;
            }
            if (dragMode == StringTable.GetString203())
            {
                UpdateRectangleSelection(view, e);
                return;
            }
            if (dragMode == StringTable.GetString1388())
            {
                // Pan offsets add up raw screen pixels for this view only.
                panOffsetsX[view] += dx;
                panOffsetsY[view] += dy;
                ApplyPlaneTransform(view);
                SetStatusText(isComparing
                    ? Localizer.Choose(StringTable.GetString1407(), StringTable.GetString1408())
                    : Localizer.Choose(StringTable.GetString1389(), StringTable.GetString1390()));
                return;
            }
            if (dragMode == StringTable.GetString1393())
            {
                // Sizes are floored at 1 so a collapsed view still passes positive values.
                double canvasWidth = Math.Max(1.0, viewBorders[view].ActualWidth);
                double canvasHeight = Math.Max(1.0, viewBorders[view].ActualHeight);
                PanCenterByScreenDelta(view, dx, dy, canvasWidth, canvasHeight);
                ApplyCursorPosition();
                return;
            }
            if (dragMode == StringTable.GetString1394())
            {
                // The position is read relative to the overlay canvas when one exists, otherwise
                // relative to the border.
                IInputElement target = (IInputElement)overlayCanvases[view] ?? viewBorders[view];
                DragCrosshair(view, e.GetPosition(target));
                AlignCursorToTarget(view);
                return;
            }
            if (dragMode == StringTable.GetString1138())
            {
                IInputElement target = (IInputElement)overlayCanvases[view] ?? viewBorders[view];
                Point position = e.GetPosition(target);
                DragCrosshair(view, position);
                RefreshView(view);
                for (int other = 0; other < 3; other++)
                {
                    if (other == view) continue;
                    // The cross product u × v gives the other plane's normal. The dot product on
                    // the next lines is the cursor's signed offset from that plane's origin along
                    // the normal. Moving the origin by normal × distance places the plane on the
                    // cursor when the normal has unit length.
                    GetPlaneAxes(other, out _, out _, out _, out double ux, out double uy, out double uz, out double vx, out double vy, out double vz);
                    double nx = uy * vz - uz * vy;
                    double ny = uz * vx - ux * vz;
                    double nz = ux * vy - uy * vx;
                    double distance = (CursorX - ViewOriginsX[other]) * nx + (CursorY - ViewOriginsY[other]) * ny + (CursorZ - ViewOriginsZ[other]) * nz;
                    // Offsets under one voxel leave the other plane where it is, so small
                    // crosshair moves do not shift neighbouring slices.
                    if (Math.Abs(distance) >= 1.0)
                    {
                        ViewOriginsX[other] = Math.Clamp(ViewOriginsX[other] + nx * distance, 0.0, (double)Math.Max(0, Volume.VoxelCountX - 1));
                        ViewOriginsY[other] = Math.Clamp(ViewOriginsY[other] + ny * distance, 0.0, (double)Math.Max(0, Volume.VoxelCountY - 1));
                        ViewOriginsZ[other] = Math.Clamp(ViewOriginsZ[other] + nz * distance, 0.0, (double)Math.Max(0, Volume.VoxelCountZ - 1));
                        // The three-argument refresh is limited to once every 80 ms. The plain
                        // RefreshView below still runs on every move. lastClickTime is shared with
                        // the branch that moves the cursor.
                        var elapsed = DateTime.UtcNow - lastClickTime;
                        if (elapsed.TotalMilliseconds >= 80)
                        {
                            lastClickTime = DateTime.UtcNow;
                            RefreshView(other, true, false);
                        }
                    }
                    RefreshView(other);
                }
                SetStatusText(StringTable.GetString1180() + CursorX.ToString(valueFormat) + StringTable.GetString1103() + CursorY.ToString(valueFormat) + StringTable.GetString1103() + CursorZ.ToString(valueFormat) + StringTable.GetString153());
                return;
            }
            if (dragMode == StringTable.GetString1396())
            {
                // Redrawing all views is limited to once per 70 ms. Between redraws, only the
                // secondary image's transform origin is set.
                MoveCursor(view, dx, dy);
                var dragElapsed = DateTime.UtcNow - lastClickTime;
                if (dragElapsed.TotalMilliseconds >= 70)
                {
                    lastClickTime = DateTime.UtcNow;
                    RenderAllViews();
                }
                else if (secondaryImages[view] != null)
                {
                    secondaryImages[view].RenderTransformOrigin = new Point(0.5, 0.5);
                }
                // Both status strings show the translation of the moving transform, with three
                // components in the same format.
                string translationFormat = StringTable.GetString173();
                string matrixText = StringTable.GetString1409() + movingTransform.translateX.ToString(translationFormat) + StringTable.GetString639() + movingTransform.translateY.ToString(translationFormat) + StringTable.GetString639() + movingTransform.translateZ.ToString(translationFormat) + StringTable.GetString640();
                string statusText = StringTable.GetString1410() + movingTransform.translateX.ToString(translationFormat) + StringTable.GetString639() + movingTransform.translateY.ToString(translationFormat) + StringTable.GetString639() + movingTransform.translateZ.ToString(translationFormat) + StringTable.GetString640();
                SetStatusText(Localizer.Choose(matrixText, statusText));
            }
        }

        private void EndDrag(int view)
        {
            // A handle drag ends here without touching dragMode, mouse capture or image scaling.
            if (ActiveViewIndex >= 0)
            {
                RefreshViewState(ActiveViewIndex);
                return;
            }
            if (activeView != view) return;
            // A rectangle drag is completed before dragMode is cleared below, since the check
            // reads it.
            if (dragMode == StringTable.GetString203())
            {
                EndRectangleSelection(view);
            }
            // A full refresh follows only if the pointer really moved in one of the three modes
            // that change what is drawn, or if isOffsetActive is set.
            bool movedVolume = dragged && (dragMode == StringTable.GetString1396() || dragMode == StringTable.GetString1399() || dragMode == StringTable.GetString1138());
            bool refreshAll = movedVolume || isOffsetActive;
            activeView = -1; dragMode = StringTable.GetString15(); dragged = false;
            // Capture is released only if this border holds it, so a drag that never captured does
            // not throw.
            if (viewBorders[view].IsMouseCaptured) viewBorders[view].ReleaseMouseCapture();
            // Image scaling is switched off on all three views, not only on the dragged one.
            for (int i = 0; i < 3; i++) SetImageScaling(i, false);
            if (refreshAll) RefreshViews(true);
        }

        private void HandleSliceWheel(int view, MouseWheelEventArgs e)
        {
            string valueFormat = StringTable.GetString171();
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Each wheel notch changes zoom by a factor of 1.1, whatever the size of Delta.
                // For example, 1.0 becomes 1.1, then 1.21, clamped to 0.2–8. Only Control on its
                // own matches. Control plus another modifier steps slices instead.
                zoomScale = Math.Clamp(zoomScale * (e.Delta > 0 ? 1.1 : 1.0 / 1.1), 0.2, 8.0);
                if (isComparing)
                {
                    for (int i = 0; i < 3; i++) ApplyPlaneTransform(i);
                }
                else ApplyPlaneTransform(view);
                string zoomFormat = StringTable.GetString175();
                string localText = StringTable.GetString1168() + zoomScale.ToString(zoomFormat) + StringTable.GetString1411();
                string otherText = StringTable.GetString1168() + zoomScale.ToString(zoomFormat) + StringTable.GetString1412();
                SetStatusText(Localizer.Choose(localText, otherText));
                e.Handled = true;
                return;
            }

            // Wheel up steps back one slice. On view 0 the direction can be reversed by
            // invertAxialWheel.
            int step = e.Delta > 0 ? -1 : 1;
            int cutIndex = view == 0 && invertAxialWheel ? -step : step;
            // When a crop is on, the cursor stays inside the crop bounds. Otherwise it stays
            // inside the whole volume.
            double cropMinZ = Volume.CropEnabled ? Volume.CropMinZ : 0.0;
            double cropMaxZ = Volume.CropEnabled ? Volume.CropMaxZ : Volume.VoxelCountZ - 1;
            double cropMinX = Volume.CropEnabled ? Volume.CropMinX : 0.0;
            double cropMaxX = Volume.CropEnabled ? Volume.CropMaxX : Volume.VoxelCountX - 1;
            double cropMinY = Volume.CropEnabled ? Volume.CropMinY : 0.0;
            double cropMaxY = Volume.CropEnabled ? Volume.CropMaxY : Volume.VoxelCountY - 1;
            // View 0 steps Z, view 1 steps X, and any other view steps Y. The view's own origin
            // follows the cursor on that axis.
            if (view == 0)
            {
                CursorZ = Math.Clamp(CursorZ + cutIndex, cropMinZ, cropMaxZ);
                ViewOriginsZ[view] = CursorZ;
            }
            else if (view == 1)
            {
                CursorX = Math.Clamp(CursorX + cutIndex, cropMinX, cropMaxX);
                ViewOriginsX[view] = CursorX;
            }
            else
            {
                CursorY = Math.Clamp(CursorY + cutIndex, cropMinY, cropMaxY);
                ViewOriginsY[view] = CursorY;
            }

            RefreshView(view, true, false);
            for (int i = 0; i < 3; i++)
            {
                if (i == view)
                {
                    RefreshView(i);
                }
                else
                {
                    GetPlaneAxes(i, out _, out _, out _, out double ux, out double uy, out double uz, out double vx, out double vy, out double vz);
                    double nx = uy * vz - uz * vy;
                    double ny = uz * vx - ux * vz;
                    double nz = ux * vy - uy * vx;
                    double distance = (CursorX - ViewOriginsX[i]) * nx + (CursorY - ViewOriginsY[i]) * ny + (CursorZ - ViewOriginsZ[i]) * nz;
                    // The threshold here is 0.35 instead of the drag path's 1.0. This lets a
                    // one-voxel wheel step realign the other planes right away.
                    if (Math.Abs(distance) >= 0.35)
                    {
                        ViewOriginsX[i] = Math.Clamp(ViewOriginsX[i] + nx * distance, 0.0, (double)Math.Max(0, Volume.VoxelCountX - 1));
                        ViewOriginsY[i] = Math.Clamp(ViewOriginsY[i] + ny * distance, 0.0, (double)Math.Max(0, Volume.VoxelCountY - 1));
                        ViewOriginsZ[i] = Math.Clamp(ViewOriginsZ[i] + nz * distance, 0.0, (double)Math.Max(0, Volume.VoxelCountZ - 1));
                        RefreshView(i, true, false);
                    }
                    // Every other view is refreshed whether or not its origin moved.
                    RefreshView(i);
                }
            }
            string positionText = StringTable.GetString1212() + CursorX.ToString(valueFormat) + StringTable.GetString1103() + CursorY.ToString(valueFormat) + StringTable.GetString1103() + CursorZ.ToString(valueFormat) + StringTable.GetString669() + panelTitles[view] + StringTable.GetString1213();
            string statusText = StringTable.GetString1214() + CursorX.ToString(valueFormat) + StringTable.GetString1103() + CursorY.ToString(valueFormat) + StringTable.GetString1103() + CursorZ.ToString(valueFormat) + StringTable.GetString1215() + panelTitles[view] + StringTable.GetString1216();
            SetStatusText(Localizer.Choose(positionText, statusText));
            e.Handled = true;
        }

        private void EnterFovSetup()
        {
            // Entering this phase turns off box editing, selects the pan tool and clears
            // ellipseReady before any control is refreshed.
            currentPhase = RegPhase.FovSetup;
            IsCropEditing = false;
            activeTool = Tool.Pan;
            UpdateToolState();
            ellipseReady = false;
            // A box that nearly fills the volume on every axis (all fractions above 0.99) is
            // shrunk to 0.8 so its handles are not on the border.
            if (CropFractionX > 0.99 && CropFractionY > 0.99 && CropFractionZ > 0.99)
            {
                CropFractionX = CropFractionY = CropFractionZ = 0.8;
            }
            UpdateAverageCropFraction();
            if (ColorBorder != null) ColorBorder.Visibility = Visibility.Visible;
            if (ColorButton != null) ColorButton.Visibility = Visibility.Visible;
            if (NextSliceButton != null) NextSliceButton.IsEnabled = true;
            RefreshEditControls();
            // Both sets of rotation angles for all three views are zeroed. The normalized center
            // is cleared and the crops of both volumes are reset. The center fields themselves are
            // not changed here.
            for (int i = 0; i < 3; i++)
            {
                rotationAnglesA[i] = rotationAnglesB[i] = 0.0;
                normalizedCenterX = normalizedCenterY = normalizedCenterZ = 0.0;
                Volume.ResetCrop();
                movingVolume.ResetCrop();
            }
            // The status message depends on whether both volumes have world geometry.
            bool hasGeometry = Volume.HasWorldGeometry && movingVolume.HasWorldGeometry;
            SetStatusText(hasGeometry
                ? Localizer.Choose(StringTable.GetString1415(), StringTable.GetString1416())
                : Localizer.Choose(StringTable.GetString1413(), StringTable.GetString1414()));
        }

        private void EnterMatchPhase(object sender, RoutedEventArgs e)
        {
            // The snapshot is pushed before any state changes, so it holds the state from before
            // this phase.
            PushUndoSnapshot();
            // Setting -1 ends any handle drag, so EndDrag and HandleViewportDrag go back to the
            // dragMode paths.
            ActiveViewIndex = -1;
            hoverHandle = StringTable.GetString15();
            currentPhase = RegPhase.Match;
            if (ColorBorder != null) ColorBorder.Visibility = Visibility.Collapsed;
            if (ColorButton != null) ColorButton.Visibility = Visibility.Visible;
            if (NextSliceButton != null) NextSliceButton.IsEnabled = true;
            IsCropEditing = false;
            ResetViewport();
            // All three planes are moved to the cursor and unpanned, so every view is centred on
            // the same point.
            for (int i = 0; i < 3; i++)
            {
                ViewOriginsX[i] = CursorX;
                ViewOriginsY[i] = CursorY;
                ViewOriginsZ[i] = CursorZ;
                panOffsetsX[i] = 0.0;
                panOffsetsY[i] = 0.0;
            }
            RefreshEditControls();
            RefreshLabels();
            ResetCache();
            RefreshViews(true);
            // Clips are removed from borders and panels before each view is refreshed.
            for (int i = 0; i < 3; i++)
            {
                if (viewBorders[i] != null) viewBorders[i].Clip = null;
                if (panelGrids[i] != null) panelGrids[i].Clip = null;
                RefreshView(i);
            }
            // The state is saved after the views are rebuilt, so the saved copy is the starting
            // state of this phase.
            SaveViewState();
            SetStatusText(Localizer.Choose(StringTable.GetString1417(), StringTable.GetString1418()));
        }

        private void SaveViewState()
        {
            // isZooming marks that a saved copy exists. ToggleSetupMode checks it to choose
            // between restoring the saved box and fitting the box to the crop.
            isZooming = true;
            savedCursorX = CursorX;
            savedCursorY = CursorY;
            savedCursorZ = CursorZ;
            savedMovingTransform.CopyFrom(movingTransform);
            savedCropFractionX = CropFractionX;
            savedCropFractionY = CropFractionY;
            savedCropFractionZ = CropFractionZ;
            savedCenterX = CenterX;
            savedCenterY = CenterY;
            savedCenterZ = CenterZ;
            savedFixedWindowWidth = fixedWindowWidth;
            savedFixedWindowLevel = fixedWindowLevel;
            savedMovingWindowWidth = movingWindowWidth;
            savedMovingWindowLevel = movingWindowLevel;
            savedZoomScale = zoomScale;
            // Crop bounds are copied only when a crop is on. isAnimating records whether they
            // were.
            isAnimating = Volume.CropEnabled;
            if (isAnimating)
            {
                savedCropMinX = Volume.CropMinX;
                savedCropMaxX = Volume.CropMaxX;
                savedCropMinY = Volume.CropMinY;
                savedCropMaxY = Volume.CropMaxY;
                savedCropMinZ = Volume.CropMinZ;
                savedCropMaxZ = Volume.CropMaxZ;
            }
            for (int i = 0; i < 3; i++)
            {
                savedViewOriginsX[i] = ViewOriginsX[i];
                savedViewOriginsY[i] = ViewOriginsY[i];
                savedViewOriginsZ[i] = ViewOriginsZ[i];
                savedPanelCenters[i] = panelCenters[i];
                savedOffsetValues[i] = offsetValuesA[i];
                // The flips saved are the defaults, not the flip currently in use.
                savedFlipX[i] = defaultFlipX[i];
                savedFlipY[i] = defaultFlipY[i];
                savedPanOffsetsX[i] = panOffsetsX[i];
                savedPanOffsetsY[i] = panOffsetsY[i];
            }
        }

        /// <summary>
        /// Shows or hides the cursor rectangles and the four corner handles of each view according
        /// to IsCropEditing. Hidden controls also stop taking hits.
        /// </summary>
        private void RefreshEditControls()
        {
            bool editing = IsCropEditing;
            for (int i = 0; i < 3; i++)
            {
                if (CursorRectangles[i] != null)
                {
                    CursorRectangles[i].Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
                    CursorRectangles[i].IsHitTestVisible = editing;
                }
                for (int h = 0; h < 4; h++)
                {
                    if (handleEllipses[i, h] != null)
                    {
                        handleEllipses[i, h].Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
                        handleEllipses[i, h].IsHitTestVisible = editing;
                    }
                }
            }
            if (ColorButton != null)
            {
                ColorButton.FontWeight = IsCropEditing ? FontWeights.Bold : FontWeights.Normal;
                ColorButton.Content = IsCropEditing ? StringTable.GetString1118() : StringTable.GetString1117();
            }
            // Handles are laid out again only when editing turns on, since they are hidden
            // otherwise.
            if (editing)
            {
                for (int i = 0; i < 3; i++) LayoutPlaneHandles(i);
                // The crosshair refresh is queued at Loaded priority, so it runs after work
                // already queued at higher priority, such as layout and render.
                Dispatcher.BeginInvoke(new Action(RefreshCrosshairs), DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// Centers the box on the crop and sizes each axis as a fraction of the volume, within 0.15
        /// to 1. Example: a crop of 20 to 80 on Nx = 100 gives CenterX 50 and CropFractionX 0.6. Does
        /// nothing without a crop.
        /// </summary>
        private void FitToCropBounds()
        {
            if (Volume == null || !Volume.CropEnabled) return;
            double minX = Volume.CropMinX;
            double maxX = Volume.CropMaxX;
            double minY = Volume.CropMinY;
            double maxY = Volume.CropMaxY;
            double minZ = Volume.CropMinZ;
            double maxZ = Volume.CropMaxZ;
            CenterX = (minX + maxX) / 2.0;
            CenterY = (minY + maxY) / 2.0;
            CenterZ = (minZ + maxZ) / 2.0;
            // The fraction uses max - min with no +1. For example, a crop of 0 to 99 on Nx = 100
            // gives 0.99. Math.Max guards against an empty axis.
            CropFractionX = Math.Clamp((maxX - minX) / Math.Max(1, Volume.VoxelCountX), 0.15, 1.0);
            CropFractionY = Math.Clamp((maxY - minY) / Math.Max(1, Volume.VoxelCountY), 0.15, 1.0);
            CropFractionZ = Math.Clamp((maxZ - minZ) / Math.Max(1, Volume.VoxelCountZ), 0.15, 1.0);
            UpdateAverageCropFraction();
        }

        private void ToggleSetupMode(object sender, RoutedEventArgs e)
        {
            PushUndoSnapshot();
            // The cursor and plane origins are copied (Clone gives separate arrays) and written
            // back after the toggle. This keeps every view on the same slices whatever the calls
            // in between change.
            double cursorX = CursorX;
            double cursorY = CursorY;
            double cursorZ = CursorZ;
            double[] originsX = (double[])ViewOriginsX.Clone();
            double[] originsY = (double[])ViewOriginsY.Clone();
            double[] originsZ = (double[])ViewOriginsZ.Clone();
            // Leaving edit mode saves the box and sets isZooming, so the next time editing turns
            // on the same box comes back.
            if (IsCropEditing)
            {
                savedCropFractionX = CropFractionX;
                savedCropFractionY = CropFractionY;
                savedCropFractionZ = CropFractionZ;
                savedCenterX = CenterX;
                savedCenterY = CenterY;
                savedCenterZ = CenterZ;
                isZooming = true;
            }
            IsCropEditing = !IsCropEditing;
            if (IsCropEditing)
            {
                // With a saved box it is restored. Without one, the box is fitted to the current
                // crop.
                if (isZooming)
                {
                    CropFractionX = savedCropFractionX;
                    CropFractionY = savedCropFractionY;
                    CropFractionZ = savedCropFractionZ;
                    CenterX = savedCenterX;
                    CenterY = savedCenterY;
                    CenterZ = savedCenterZ;
                }
                else
                {
                    FitToCropBounds();
                }
            }
            RefreshEditControls();
            CursorX = cursorX;
            CursorY = cursorY;
            CursorZ = cursorZ;
            for (int i = 0; i < 3; i++)
            {
                ViewOriginsX[i] = originsX[i];
                ViewOriginsY[i] = originsY[i];
                ViewOriginsZ[i] = originsZ[i];
            }
            for (int i = 0; i < 3; i++)
            {
                LayoutPlaneHandles(i);
                RefreshView(i);
            }
            // The status text depends on both the phase and the new editing state.
            if (currentPhase == RegPhase.FovSetup)
            {
                SetStatusText(IsCropEditing
                    ? Localizer.Choose(StringTable.GetString1421(), StringTable.GetString1422())
                    : Localizer.Choose(StringTable.GetString1419(), StringTable.GetString1420()));
                return;
            }
            SetStatusText(IsCropEditing
                ? Localizer.Choose(StringTable.GetString1425(), StringTable.GetString1426())
                : Localizer.Choose(StringTable.GetString1423(), StringTable.GetString1424()));
        }

        private void BeginHandleDrag(int view, MouseButtonEventArgs e, string handle)
        {
            hoverHandle = handle;
            ActiveViewIndex = view;
            // startPointA is the last pointer position. HandleHandleDrag moves it forward on each
            // move, and ResizeCropByHandle uses it as the current pointer.
            startPointA = e.GetPosition(overlayCanvases[view]);
            double canvasWidth = Math.Max(1.0, viewBorders[view].ActualWidth);
            double canvasHeight = Math.Max(1.0, viewBorders[view].ActualHeight);
            ComputeSliceBounds(view, canvasWidth, canvasHeight, out double localCenterX, out double localCenterY, out double imageWidth, out double imageHeight);
            // The slice image size at the start is floored at 8 px. ResizeCropByHandle divides by
            // it.
            handleDragWidth = Math.Max(8.0, imageWidth);
            handleDragHeight = Math.Max(8.0, imageHeight);
            // The box is recorded at the start because resizing scales from these values, not from
            // the previous move.
            startCropFractionX = CropFractionX;
            startCropFractionY = CropFractionY;
            startCropFractionZ = CropFractionZ;
            startCenterX = CenterX;
            startCenterY = CenterY;
            startCenterZ = CenterZ;
            Point corner;
            // The grabbed corner is found from the handle, relative to the slice's center. An
            // unknown handle uses the center itself.
            if (handle == StringTable.GetString1101()) corner = new Point(localCenterX - imageWidth / 2.0, localCenterY - imageHeight / 2.0);
            else if (handle == StringTable.GetString1098()) corner = new Point(localCenterX + imageWidth / 2.0, localCenterY + imageHeight / 2.0);
            else if (handle == StringTable.GetString1099()) corner = new Point(localCenterX - imageWidth / 2.0, localCenterY + imageHeight / 2.0);
            else if (handle == StringTable.GetString1100()) corner = new Point(localCenterX + imageWidth / 2.0, localCenterY - imageHeight / 2.0);
            else corner = new Point(localCenterX, localCenterY);
            startPointB = corner;
            // Capturing on the border keeps move events coming when the pointer leaves the view.
            viewBorders[view]?.CaptureMouse();
            e.Handled = true;
            SetStatusText(handle == StringTable.GetString1123()
                ? Localizer.Choose(StringTable.GetString1429(), StringTable.GetString1430())
                : Localizer.Choose(StringTable.GetString1427() + handle.ToUpper() + StringTable.GetString153(), StringTable.GetString1428() + handle.ToUpper() + StringTable.GetString153()));
        }

        private void EnsureCenter()
        {
            // The center is set once, on first use, to the middle voxel. For example, Nx = 100
            // gives 49.5.
            if (centerInitialized || Volume == null) return;
            CenterX = (Volume.VoxelCountX - 1) / 2.0;
            CenterY = (Volume.VoxelCountY - 1) / 2.0;
            CenterZ = (Volume.VoxelCountZ - 1) / 2.0;
            centerInitialized = true;
            UpdateNormalizedCenter();
        }

        private void UpdateNormalizedCenter()
        {
            double sizeX = Math.Max(1, Volume.VoxelCountX);
            double sizeY = Math.Max(1, Volume.VoxelCountY);
            double sizeZ = Math.Max(1, Volume.VoxelCountZ);
            // This is the offset from the middle as a fraction of the axis size. For example,
            // CenterX 74.5 with Nx 100 gives (74.5 - 49.5) / 100 = 0.25.
            normalizedCenterX = (CenterX - (Volume.VoxelCountX - 1) / 2.0) / sizeX;
            normalizedCenterY = (CenterY - (Volume.VoxelCountY - 1) / 2.0) / sizeY;
            normalizedCenterZ = (CenterZ - (Volume.VoxelCountZ - 1) / 2.0) / sizeZ;
        }

        private void ComputeScreenPoint(int view, double canvasWidth, double canvasHeight, out double screenX, out double screenY)
        {
            EnsureCenter();
            GetPlaneAxes(view, out _, out _, out _, out double ux, out double uy, out double uz, out double vx, out double vy, out double vz);
            double midX = (Volume.VoxelCountX - 1) / 2.0;
            double midY = (Volume.VoxelCountY - 1) / 2.0;
            double midZ = (Volume.VoxelCountZ - 1) / 2.0;
            double offsetX = CenterX - midX;
            double offsetY = CenterY - midY;
            double offsetZ = CenterZ - midZ;
            // The box center's offset from the volume middle is projected onto the view's u and v
            // axes.
            double alongU = offsetX * ux + offsetY * uy + offsetZ * uz;
            double alongV = offsetX * vx + offsetY * vy + offsetZ * vz;
            int samples = Math.Max(2, SampleCount);
            // The extents from the volume, for a grid of at least 2 by 2 samples, scale the
            // projected offsets. The pixels per sample come from the smaller canvas side.
            Volume.ComputeSliceSpacingCore(midX, midY, midZ, ux, uy, uz, vx, vy, vz, samples, samples, out double extentU, out double extentV, 1.0, 1.0, null);
            double scale = Math.Min(canvasWidth / samples, canvasHeight / samples);
            // A canvas too small to give a usable scale falls back to 1.
            if (scale < 1e-06) scale = 1.0;
            screenX = canvasWidth / 2.0 + alongU / extentU * scale;
            screenY = canvasHeight / 2.0 + alongV / extentV * scale;
        }

        private void ComputeLocalPoint(int view, double canvasWidth, double canvasHeight, out double localX, out double localY)
        {
            ComputeScreenPoint(view, canvasWidth, canvasHeight, out double screenX, out double screenY);
            // The result is measured from the canvas center rather than from its top-left corner.
            localX = screenX - canvasWidth / 2.0;
            localY = screenY - canvasHeight / 2.0;
        }

        private void PanCenterByScreenDelta(int view, double dx, double dy, double canvasWidth, double canvasHeight)
        {
            EnsureCenter();
            // Pixels become volume units by dividing by the view's scale and multiplying by its
            // step along u and v. The divisor is floored at 1e-9.
            ReadViewMetrics(view, out _, out _, out double scaleU, out double scaleV, out double stepU, out double stepV,
                out double ux, out double uy, out double uz, out double vx, out double vy, out double vz);
            double moveU = dx / Math.Max(1e-09, scaleU) * stepU;
            double moveV = dy / Math.Max(1e-09, scaleV) * stepV;
            // The move is spread over X, Y and Z by the plane axes, and the center is kept inside
            // the voxel grid.
            CenterX = Math.Clamp(CenterX + ux * moveU + vx * moveV, 0.0, (double)Math.Max(0, Volume.VoxelCountX - 1));
            CenterY = Math.Clamp(CenterY + uy * moveU + vy * moveV, 0.0, (double)Math.Max(0, Volume.VoxelCountY - 1));
            CenterZ = Math.Clamp(CenterZ + uz * moveU + vz * moveV, 0.0, (double)Math.Max(0, Volume.VoxelCountZ - 1));
            UpdateNormalizedCenter();
        }

        private void ResizeCropByHandle(int view, double dx, double dy, double canvasWidth, double canvasHeight)
        {
            Point current = startPointA;
            // The scale is the pointer's distance from the corner grabbed at the start (at least
            // 24 px), divided by the starting image size. For example, 120 px over 240 px gives
            // 0.5, so a fraction of 0.8 becomes 0.4.
            double startDistanceX = Math.Max(24.0, Math.Abs(current.X - startPointB.X));
            double startDistanceY = Math.Max(24.0, Math.Abs(current.Y - startPointB.Y));
            double scaleX = startDistanceX / Math.Max(8.0, handleDragWidth);
            double scaleY = startDistanceY / Math.Max(8.0, handleDragHeight);
            double signU;
            double signV;
            string handle = hoverHandle;
            // Each corner has its own pair of signs for u and v. Any other handle leaves the box
            // unchanged.
            if (handle == StringTable.GetString1101()) { signU = 1.0; signV = 1.0; }
            else if (handle == StringTable.GetString1098()) { signU = -1.0; signV = -1.0; }
            else if (handle == StringTable.GetString1099()) { signU = 1.0; signV = -1.0; }
            else if (handle == StringTable.GetString1100()) { signU = -1.0; signV = 1.0; }
            else return;

            GetPlaneAxes(view, out _, out _, out _, out double ux, out double uy, out double uz, out double vx, out double vy, out double vz);
            // Each screen direction resizes the volume axis closest to it, so the fraction of the
            // axis normal to the view stays the same.
            SetAxisScale(DominantAxis(ux, uy, uz), scaleX);
            SetAxisScale(DominantAxis(vx, vy, vz), scaleY);
            // Math.Sign of this direction is 0 on an axis the plane does not span, so the center
            // on that axis does not move.
            double directionX = signU * ux + signV * vx;
            double directionY = signU * uy + signV * vy;
            double directionZ = signU * uz + signV * vz;
            // Example: CropFractionX rising from 0.5 to 0.6 with Nx = 100 moves CenterX by 5 in the
            // direction of the grabbed corner.
            CenterX = startCenterX + Math.Sign(directionX) * (CropFractionX - startCropFractionX) * Volume.VoxelCountX / 2.0;
            CenterY = startCenterY + Math.Sign(directionY) * (CropFractionY - startCropFractionY) * Volume.VoxelCountY / 2.0;
            CenterZ = startCenterZ + Math.Sign(directionZ) * (CropFractionZ - startCropFractionZ) * Volume.VoxelCountZ / 2.0;
            CenterX = Math.Clamp(CenterX, 0.0, (double)Math.Max(0, Volume.VoxelCountX - 1));
            CenterY = Math.Clamp(CenterY, 0.0, (double)Math.Max(0, Volume.VoxelCountY - 1));
            CenterZ = Math.Clamp(CenterZ, 0.0, (double)Math.Max(0, Volume.VoxelCountZ - 1));
            UpdateNormalizedCenter();
        }

        /// <summary>
        /// Ties go to X, then Y. For example, (0.7, 0.7, 0) gives 0.
        /// </summary>
        private static int DominantAxis(double x, double y, double z)
        {
            double absX = Math.Abs(x);
            double absY = Math.Abs(y);
            double absZ = Math.Abs(z);
            if (absX >= absY && absX >= absZ) return 0;
            return absY >= absZ ? 1 : 2;
        }

        /// <summary>
        /// Scaling is always from the starting fraction, so repeated moves do not add up. Results
        /// are clamped to 0.15–1, and any axis other than 0 or 1 is treated as Z.
        /// </summary>
        private void SetAxisScale(int axis, double scale)
        {
            switch (axis)
            {
                case 0:
                    CropFractionX = Math.Clamp(startCropFractionX * scale, 0.15, 1.0);
                    return;
                case 1:
                    CropFractionY = Math.Clamp(startCropFractionY * scale, 0.15, 1.0);
                    return;
                default:
                    CropFractionZ = Math.Clamp(startCropFractionZ * scale, 0.15, 1.0);
                    return;
            }
        }

        private void HandleHandleDrag(int view, MouseEventArgs e)
        {
            // Only the view that owns the handle drag, with a handle set, is handled.
            if (ActiveViewIndex != view || string.IsNullOrEmpty(hoverHandle)) return;
            Point p = e.GetPosition(overlayCanvases[view]);
            double dx = p.X - startPointA.X;
            double dy = p.Y - startPointA.Y;
            // Moves under 0.2 px in total are dropped, and startPointA is left as it is, so they
            // add up until they pass the threshold.
            if (Math.Abs(dx) + Math.Abs(dy) < 0.2) return;
            startPointA = p;
            double canvasWidth = Math.Max(1.0, viewBorders[view].ActualWidth);
            double canvasHeight = Math.Max(1.0, viewBorders[view].ActualHeight);
            // The center handle moves the box, and the cursor follows its new center. All views
            // are laid out and refreshed.
            if (hoverHandle == StringTable.GetString1123())
            {
                PanCenterByScreenDelta(view, dx, dy, canvasWidth, canvasHeight);
                CursorX = CenterX;
                CursorY = CenterY;
                CursorZ = CenterZ;
                for (int i = 0; i < 3; i++)
                {
                    LayoutPlaneHandles(i);
                    RefreshView(i);
                }
                return;
            }
            // A corner resize updates the average fraction and moves the handles but does not
            // refresh the views.
            ResizeCropByHandle(view, dx, dy, canvasWidth, canvasHeight);
            UpdateAverageCropFraction();
            for (int i = 0; i < 3; i++) LayoutPlaneHandles(i);
        }

        private void ResetToCropCenter()
        {
            // The center is initialized first, so the cursor lands on the volume middle if no box
            // center exists yet.
            EnsureCenter();
            CursorX = CenterX;
            CursorY = CenterY;
            CursorZ = CenterZ;
        }
    }
}
