/*
 * Handles the view actions of a three-pane MPR window. These are a value probe under the pointer,
 * per-pane rotation and flips, window presets, restoring a saved view, a full reset, toggles,
 * annotation colour and thickness, selecting and deleting annotations, undo snapshots and pane
 * screenshots. Per-pane state lives in arrays indexed 0 to 2, and the rotate and flip actions work
 * on ActivePaneIndex. Most actions that change the view first call PushUndoState, so the snapshot
 * holds the state from before the change. After the change they call UpdatePaneTransform and then
 * RefreshPaneLayout for each pane they touched.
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

namespace SyneRen
{
    using Dialogs;
    using Imaging;
    using Resources;

    internal partial class MprWindow : Window
    {
        // Small lime crosshair with the voxel value under the pointer (ellipse tool only)
        private void ShowPointerProbe(int pane, MouseEventArgs e)
        {
            Canvas handleCanvas = PaneHandleCanvases[pane];
            // The probe shows only with the ellipse tool in the Ready phase, outside crop editing,
            // and when DragMode differs from that table string. It also needs both canvases to
            // exist. In every other case the crosshair is removed, so no stale probe stays on
            // screen.
            if (activeTool != Tool.Ellipse || phase != MprPhase.Ready || isCropEditing || DragMode == StringTable.GetString203()
                || handleCanvas == null || overlayCanvases[pane] == null)
            {
                RemoveCrosshairOverlay();
                return;
            }
            // The crosshair lives on one pane's handle canvas. When the pointer moves to another
            // pane, RemoveCrosshairOverlay runs before the crosshair is reused here.
            if (CrosshairHorizontal != null && VisualTreeHelper.GetParent(CrosshairHorizontal) != handleCanvas)
            {
                RemoveCrosshairOverlay();
            }

            // The two lines and the label are created once and then reused. Later pointer moves
            // only update their coordinates and text.
            if (CrosshairHorizontal == null)
            {
                CrosshairHorizontal = new Line { Stroke = Brushes.Lime, StrokeThickness = 0.5, IsHitTestVisible = false };
                CrosshairVertical = new Line { Stroke = Brushes.Lime, StrokeThickness = 0.5, IsHitTestVisible = false };
                CrosshairLabel = new TextBlock
                {
                    Foreground = Brushes.Lime,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    IsHitTestVisible = false,
                    Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
                };
                foreach (UIElement element in new UIElement[] { CrosshairHorizontal, CrosshairVertical, CrosshairLabel })
                {
                    // A z-index of 300 draws the probe above any handle-canvas children with a
                    // lower z-index.
                    Panel.SetZIndex(element, 300);
                    handleCanvas.Children.Add(element);
                }
            }

            // The crosshair is drawn in handle-canvas coordinates, but TryMapScreenToVolume takes
            // overlay-canvas coordinates, so the pointer is read against each canvas.
            Point pointer = e.GetPosition(handleCanvas);
            // Each arm reaches 10 units either side of the pointer. A pointer at (100,50) gives a
            // horizontal arm from (90,50) to (110,50) and a vertical arm from (100,40) to
            // (100,60).
            CrosshairHorizontal.X1 = pointer.X - 10;
            CrosshairHorizontal.Y1 = pointer.Y;
            CrosshairHorizontal.X2 = pointer.X + 10;
            CrosshairHorizontal.Y2 = pointer.Y;
            CrosshairVertical.X1 = pointer.X;
            CrosshairVertical.Y1 = pointer.Y - 10;
            CrosshairVertical.X2 = pointer.X;
            CrosshairVertical.Y2 = pointer.Y + 10;

            Point overlayPoint = e.GetPosition(overlayCanvases[pane]);
            // This default text stays when mapping fails or the point falls outside the volume.
            string text = StringTable.lrk();
            // Sampling runs only inside the voxel grid, with both ends included. With VoxelCountX
            // = 512, vx may range from 0 to 511.
            if (TryMapScreenToVolume(pane, overlayPoint.X, overlayPoint.Y, out double vx, out double vy, out double vz)
                && vx >= 0 && vy >= 0 && vz >= 0
                && vx <= volume.VoxelCountX - 1 && vy <= volume.VoxelCountY - 1 && vz <= volume.VoxelCountZ - 1)
            {
                text = volume.SampleTrilinear(vx, vy, vz).ToString(StringTable.GetString173()) + StringTable.GetString182();
            }
            CrosshairLabel.Text = text;
            // Offsets of 12 and 8 place the label just past the end of the 10-unit arms.
            Canvas.SetLeft(CrosshairLabel, pointer.X + 12);
            Canvas.SetTop(CrosshairLabel, pointer.Y + 8);
        }

        private void RotateClockwise(object sender, RoutedEventArgs e)
        {
            PushUndoState();
            // Adding 90 and taking the remainder keeps the angle within 0 to 359. The negative
            // check corrects a negative starting angle: -180 gives -90 % 360 = -90, which becomes
            // 270.
            PaneAngle[ActivePaneIndex] = (PaneAngle[ActivePaneIndex] + 90) % 360;
            if (PaneAngle[ActivePaneIndex] < 0)
            {
                PaneAngle[ActivePaneIndex] += 360;
            }
            // The transform is rebuilt before the layout refresh, so the layout uses the new
            // angle.
            UpdatePaneTransform(ActivePaneIndex);
            RefreshPaneLayout(ActivePaneIndex);
            PostStatusText(Localizer.Choose(PaneNames[ActivePaneIndex] + StringTable.moa(), PaneNames[ActivePaneIndex] + StringTable.mob()));
        }

        private void RotateCounterClockwise(object sender, RoutedEventArgs e)
        {
            PushUndoState();
            // Adding 270 is a turn of -90 without going negative from a valid angle: 0 becomes 270
            // and 90 becomes 0.
            PaneAngle[ActivePaneIndex] = (PaneAngle[ActivePaneIndex] + 270) % 360;
            if (PaneAngle[ActivePaneIndex] < 0)
            {
                PaneAngle[ActivePaneIndex] += 360;
            }
            UpdatePaneTransform(ActivePaneIndex);
            RefreshPaneLayout(ActivePaneIndex);
            PostStatusText(Localizer.Choose(PaneNames[ActivePaneIndex] + StringTable.moc(), PaneNames[ActivePaneIndex] + StringTable.mod()));
        }

        // Flips the active pane and mirrors the matching axis in the other panes
        private void FlipSlice(bool horizontal)
        {
            int pane = ActivePaneIndex;
            // Gets the pane's two in-plane axis vectors: u as (ux,uy,uz) and v as (vx,vy,vz).
            GetPlaneTransform(pane, out double ux, out double uy, out double uz, out double vx, out double vy, out double vz);
            // Normalises the angle to a count of quarter turns from 0 to 3, even for negative
            // angles. An angle of -90 rounds to -1, then (-1 % 4 + 4) % 4 gives 3.
            int quarterTurns = ((int)Math.Round(PaneAngle[pane] / 90) % 4 + 4) % 4;
            // After an odd number of quarter turns the screen's horizontal lies along v, so the
            // choice of axis swaps. A horizontal flip at 90 degrees gives quarterTurns 1 and
            // useFirstAxis false, so it mirrors along v.
            bool useFirstAxis = horizontal ^ (quarterTurns % 2 == 1);
            double ax = useFirstAxis ? ux : vx;
            double ay = useFirstAxis ? uy : vy;
            double az = useFirstAxis ? uz : vz;

            for (int i = 0; i < 3; i++)
            {
                if (i == pane)
                {
                    if (horizontal)
                    {
                        PaneFlipH[i] = !PaneFlipH[i];
                    }
                    else
                    {
                        PaneFlipV[i] = !PaneFlipV[i];
                    }
                    // Mirroring reverses the sense of the rotation, so the angle is negated modulo
                    // 360: 90 becomes 270, 0 stays 0, and -90 becomes 90.
                    PaneAngle[i] = (360 - PaneAngle[i]) % 360;
                }
                else
                {
                    GetPlaneTransform(i, out double ox, out double oy, out double oz, out double px, out double py, out double pz);
                    // The absolute dot product finds which of this pane's axes is parallel or
                    // antiparallel to the flipped axis. A match on u toggles the horizontal flip,
                    // and a match on v toggles the vertical flip.
                    if (Math.Abs(ax * ox + ay * oy + az * oz) > 0.999)
                    {
                        PaneFlipH[i] = !PaneFlipH[i];
                    }
                    else if (Math.Abs(ax * px + ay * py + az * pz) > 0.999)
                    {
                        PaneFlipV[i] = !PaneFlipV[i];
                    }
                    else
                    {
                        // When the flipped axis matches neither in-plane axis, this pane is left
                        // unchanged, and continue skips its transform and layout refresh.
                        continue;
                    }
                }
                UpdatePaneTransform(i);
                RefreshPaneLayout(i);
            }
        }

        private void FlipHorizontal(object sender, RoutedEventArgs e)
        {
            // The snapshot is pushed before FlipSlice, so undo returns to the unflipped view.
            PushUndoState();
            FlipSlice(true);
            PostStatusText(Localizer.Choose(PaneNames[ActivePaneIndex] + StringTable.moe(), PaneNames[ActivePaneIndex] + StringTable.mof()));
        }

        private void FlipVertical(object sender, RoutedEventArgs e)
        {
            PushUndoState();
            FlipSlice(false);
            PostStatusText(Localizer.Choose(PaneNames[ActivePaneIndex] + StringTable.mog(), PaneNames[ActivePaneIndex] + StringTable.moh()));
        }

        private void RestoreUndoState(object sender, RoutedEventArgs e)
        {
            // The current state is pushed before anything is restored, so the restore itself can
            // be undone.
            PushUndoState();
            if (HasSavedViewState && OverlayBorder != null)
            {
                OverlayBorder.Visibility = Visibility.Collapsed;
            }
            // Without a saved view nothing changes except the status message.
            if (!HasSavedViewState)
            {
                PostStatusText(Localizer.Choose(StringTable.moi(), StringTable.moj()));
                return;
            }

            crosshairX = SavedCrosshairX;
            crosshairY = SavedCrosshairY;
            crosshairZ = SavedCrosshairZ;
            CropFractionX = SavedCropFractionX;
            CropFractionY = SavedCropFractionY;
            CropFractionZ = SavedCropFractionZ;
            CropCenterX = SavedCropCenterX;
            CropCenterY = SavedCropCenterY;
            CropCenterZ = SavedCropCenterZ;
            // IsCropCentered is set before UpdateNormalizedOffsets so that the offsets are computed
            // from the restored selection values.
            IsCropCentered = true;
            // The restored centre and fractions are in place when the normalised offsets are
            // recomputed.
            UpdateNormalizedOffsets();
            windowWidth = SavedWindowWidth;
            windowLevel = SavedWindowLevel;
            Axis0X = SavedAxis0X;
            Axis0Y = SavedAxis0Y;
            Axis0Z = SavedAxis0Z;
            Axis1X = SavedAxis1X;
            Axis1Y = SavedAxis1Y;
            Axis1Z = SavedAxis1Z;
            Axis2X = SavedAxis2X;
            Axis2Y = SavedAxis2Y;
            Axis2Z = SavedAxis2Z;
            // The volume crop is set again from the saved bounds only when a crop was active at
            // save time. Otherwise it is cleared.
            if (SavedCropEnabled && volume != null)
            {
                volume.SetCrop(SavedCropMinX, SavedCropMaxX, SavedCropMinY, SavedCropMaxY, SavedCropMinZ, SavedCropMaxZ);
            }
            else
            {
                volume?.ResetCrop();
            }

            // The saved values are copied into the existing per-pane arrays element by element, so
            // the live arrays never share storage with the saved ones.
            for (int i = 0; i < 3; i++)
            {
                PlaneOriginX[i] = SavedPlaneOriginX[i];
                PlaneOriginY[i] = SavedPlaneOriginY[i];
                PlaneOriginZ[i] = SavedPlaneOriginZ[i];
                PaneZoom[i] = SavedPaneZoom[i];
                PanePanX[i] = SavedPanePanX[i];
                PanePanY[i] = SavedPanePanY[i];
                PaneAngle[i] = SavedPaneAngle[i];
                PaneFlipH[i] = SavedPaneFlipH[i];
                PaneFlipV[i] = SavedPaneFlipV[i];
                PaneCrosshairAngle[i] = SavedPaneCrosshairAngle[i];
            }

            // Whatever mode was active, the view returns to Ready with the Select tool and crop
            // editing off.
            phase = MprPhase.Ready;
            isCropEditing = false;
            activeTool = Tool.Select;
            ClearAllTransientOverlays();
            // Annotations and overlay drawings are not part of the saved view; they are cleared in
            // all three panes rather than restored.
            for (int i = 0; i < 3; i++)
            {
                PaneAnnotations[i].Clear();
                ClearSelection();
                overlayCanvases[i]?.Children.Clear();
            }
            // The interaction mode is applied after the phase and tool resets above, and before
            // the sliders, overlay text and pane transforms are refreshed.
            ApplyInteractionMode();
            SyncSliders();
            UpdateOverlayText();
            for (int i = 0; i < 3; i++)
            {
                UpdatePaneTransform(i);
                RefreshPaneLayout(i);
            }
            PostStatusText(Localizer.Choose(StringTable.mok(), StringTable.mol()));
        }

        private void ResetAll(object sender, RoutedEventArgs e)
        {
            PushUndoState();
            // Resets the three plane axes to the identity basis.
            Axis0X = 1; Axis0Y = 0; Axis0Z = 0;
            Axis1X = 0; Axis1Y = 1; Axis1Z = 0;
            Axis2X = 0; Axis2Y = 0; Axis2Z = 1;
            // Places the crosshair at the volume centre. VoxelCountX = 512 gives 255.5, halfway
            // between voxels 255 and 256.
            crosshairX = (volume.VoxelCountX - 1) / 2.0;
            crosshairY = (volume.VoxelCountY - 1) / 2.0;
            crosshairZ = (volume.VoxelCountZ - 1) / 2.0;
            ResetSlicePositions();
            ClearAllTransientOverlays();

            for (int pane = 0; pane < 3; pane++)
            {
                // Holds the set of chrome elements to keep, and its IsNotExcluded predicate picks
                // out every other child for removal.
                SliceCleanup cleanup = new SliceCleanup();
                PaneCrosshairAngle[pane] = 0;
                RotateToolDegrees = 0;
                PaneAnnotations[pane].Clear();
                ClearSelection();
                PaneZoom[pane] = 1;
                PanePanX[pane] = 0;
                PanePanY[pane] = 0;
                PaneAngle[pane] = 0;
                PaneFlipH[pane] = false;
                PaneFlipV[pane] = false;
                overlayCanvases[pane]?.Children.Clear();

                // Keep the pane's own chrome, drop everything else from the handle canvas
                cleanup.excludedElements = new HashSet<UIElement>();
                // Each chrome element is added only if it exists, so panes with partial chrome are
                // handled.
                if (PaneHorizontalLines[pane] != null) cleanup.excludedElements.Add(PaneHorizontalLines[pane]);
                if (PaneVerticalLines[pane] != null) cleanup.excludedElements.Add(PaneVerticalLines[pane]);
                if (PaneCenterDots[pane] != null) cleanup.excludedElements.Add(PaneCenterDots[pane]);
                if (PaneTopLabels[pane] != null) cleanup.excludedElements.Add(PaneTopLabels[pane]);
                if (PaneBottomLabels[pane] != null) cleanup.excludedElements.Add(PaneBottomLabels[pane]);
                if (PaneLeftLabels[pane] != null) cleanup.excludedElements.Add(PaneLeftLabels[pane]);
                if (PaneRightLabels[pane] != null) cleanup.excludedElements.Add(PaneRightLabels[pane]);
                if (PaneSelectionRects[pane] != null) cleanup.excludedElements.Add(PaneSelectionRects[pane]);
                for (int h = 0; h < 4; h++)
                {
                    if (PaneHandleDots[pane, h] != null) cleanup.excludedElements.Add(PaneHandleDots[pane, h]);
                }
                if (PaneCenterRings[pane] != null) cleanup.excludedElements.Add(PaneCenterRings[pane]);
                if (PaneHorizontalHandles[pane] != null) cleanup.excludedElements.Add(PaneHorizontalHandles[pane]);
                if (PaneVerticalHandles[pane] != null) cleanup.excludedElements.Add(PaneVerticalHandles[pane]);

                // ToList takes a snapshot of the children first, because removing from Children
                // while enumerating it would throw.
                foreach (UIElement child in PaneHandleCanvases[pane].Children.Cast<UIElement>().Where(cleanup.IsNotExcluded).ToList())
                {
                    PaneHandleCanvases[pane].Children.Remove(child);
                }
            }

            // Window width and level return to the volume's defaults, not to a preset.
            windowWidth = volume.DefaultWw;
            windowLevel = volume.DefaultWl;
            activeTool = Tool.Select;
            CropFractionX = CropFractionY = CropFractionZ = 0.8;
            CropFractionAverage = 0.8;
            // isCropEditing stays true through the field-of-view setup, so pointer tools such as the
            // probe and selection stay inactive.
            isCropEditing = true;
            for (int i = 0; i < 3; i++)
            {
                PaneMinValues[i] = 0;
                PaneMaxValues[i] = 0;
            }
            CropCenterOffsetX = CropCenterOffsetY = CropCenterOffsetZ = 0;
            IsCropCentered = false;
            // Clearing this flag makes RestoreUndoState report that there is nothing to restore
            // until a view is saved again.
            HasSavedViewState = false;
            CenterVolumeIfNeeded();
            volume?.ResetCrop();

            // The axes and crosshair are set again after CenterVolumeIfNeeded and ResetCrop, so
            // these identity and centre values are the ones in place afterwards.
            Axis0X = 1; Axis0Y = 0; Axis0Z = 0;
            Axis1X = 0; Axis1Y = 1; Axis1Z = 0;
            Axis2X = 0; Axis2Y = 0; Axis2Z = 1;
            crosshairX = (volume.VoxelCountX - 1) / 2.0;
            crosshairY = (volume.VoxelCountY - 1) / 2.0;
            crosshairZ = (volume.VoxelCountZ - 1) / 2.0;
            // Every pane's plane passes through the centred crosshair.
            for (int i = 0; i < 3; i++)
            {
                PlaneOriginX[i] = crosshairX;
                PlaneOriginY[i] = crosshairY;
                PlaneOriginZ[i] = crosshairZ;
            }
            SyncSliders();
            UpdateFlipState();
            BeginFovSetup();
            // The redraw is queued at Background priority, so it runs after dispatcher work queued
            // at higher priorities, such as layout.
            Dispatcher.BeginInvoke(new Action(RefreshAndRedraw), DispatcherPriority.Background);
            PostStatusText(Localizer.Choose(StringTable.mom(), StringTable.mon()));
        }

        private void ApplySoftTissueWindow(object sender, RoutedEventArgs e)
        {
            PushUndoState();
            // With width 400 and level 40, the displayed range is level ± width/2, which is -160
            // to 240.
            windowWidth = 400;
            windowLevel = 40;
            UpdateOverlayText();
        }

        private void ApplyBoneWindow(object sender, RoutedEventArgs e)
        {
            PushUndoState();
            // Width 1500 and level 300 show -450 to 1050.
            windowWidth = 1500;
            windowLevel = 300;
            UpdateOverlayText();
        }

        private void ApplyLungWindow(object sender, RoutedEventArgs e)
        {
            PushUndoState();
            // Width 1500 and level -750 show -1500 to 0.
            windowWidth = 1500;
            windowLevel = -750;
            UpdateOverlayText();
        }

        private void ToggleReferenceLines(object sender, RoutedEventArgs e)
        {
            // The toggle pushes no undo state. The bold weight on HelpButton marks the overlays as
            // shown.
            ShowOverlays = !ShowOverlays;
            if (HelpButton != null)
            {
                HelpButton.FontWeight = ShowOverlays ? FontWeights.Bold : FontWeights.Normal;
            }
            if (StatusText != null)
            {
                StatusText.Text = ShowOverlays ? StringTable.luy() : StringTable.lux();
            }
            for (int i = 0; i < 3; i++)
            {
                RefreshPaneLayout(i);
            }
            // After the pane layouts refresh, the crop is pushed to the other windows with the new
            // overlay setting.
            PushCropToWindows(true);
            PostStatusText(ShowOverlays
                ? Localizer.Choose(StringTable.moq(), StringTable.mor())
                : Localizer.Choose(StringTable.moo(), StringTable.mop()));
        }

        private void ToggleVrCursorSync(object sender, RoutedEventArgs e)
        {
            IsSyncEnabled = !IsSyncEnabled;
            if (ConfirmButton != null)
            {
                // When sync is on, ConfirmButton turns bold on a blue background; when it is off,
                // it is semi-bold on grey.
                ConfirmButton.FontWeight = IsSyncEnabled ? FontWeights.Bold : FontWeights.SemiBold;
                ConfirmButton.Background = IsSyncEnabled
                    ? new SolidColorBrush(Color.FromRgb(42, 77, 134))
                    : new SolidColorBrush(Color.FromRgb(42, 42, 42));
            }
            PushCropToWindows(true);
            PostStatusText(IsSyncEnabled
                ? Localizer.Choose(StringTable.mou(), StringTable.mov())
                : Localizer.Choose(StringTable.mos(), StringTable.mot()));
        }

        private void OpenColorPopup(object sender, RoutedEventArgs e)
        {
            if (ToolPopup != null)
            {
                ToolPopup.IsOpen = true;
            }
        }

        private void PickColor(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is string tag)
            {
                try
                {
                    // The button's Tag holds the colour text. ColorConverter accepts names and hex
                    // forms, and it throws on text it cannot parse.
                    Color color = (Color)ColorConverter.ConvertFromString(tag);
                    OverlayColor = color;
                    if (colorSwatch != null)
                    {
                        colorSwatch.Fill = new SolidColorBrush(color);
                    }
                }
                catch
                {
                    // Unparsable color tag: keep the current color
                }
            }
            // The popup closes whether or not a colour was applied.
            if (ToolPopup != null)
            {
                ToolPopup.IsOpen = false;
            }
        }

        private void OnLineThicknessChanged(object sender, SelectionChangedEventArgs e)
        {
            // The thickness only changes when the item's content parses as a number.
            if (LayoutComboBox?.SelectedItem is ComboBoxItem item && LineThicknessMenu.TryParseThickness(item.Content, out double thickness))
            {
                LineThickness = thickness;
            }
        }

        // Selects the nearest annotation of the current slice under the pointer
        private bool TrySelectShape(int pane, MouseButtonEventArgs e)
        {
            // Selection works only with the Select tool in the Ready phase outside crop editing.
            // Any other state drops the current selection.
            if (activeTool != Tool.Select || phase != MprPhase.Ready || isCropEditing)
            {
                ClearSelection();
                return false;
            }
            Canvas canvas = overlayCanvases[pane];
            Border clipper = PaneClippers[pane];
            if (canvas == null || clipper == null)
            {
                return false;
            }

            Point point = e.GetPosition(canvas);
            // The hit tolerance is the value 7 passed through HitTesting.ScaleToVisual with the
            // canvas and its clipper.
            double tolerance = HitTesting.ScaleToVisual(canvas, clipper, 7);
            // Each annotation's Caption holds the slice index it was drawn on, so only shapes on
            // the pane's current slice can be picked.
            string sliceKey = FormatSliceIndex(pane);
            Annotation nearest = null;
            double nearestDistance = double.PositiveInfinity;
            foreach (Annotation annotation in PaneAnnotations[pane])
            {
                if (annotation.Caption != sliceKey)
                {
                    continue;
                }
                double distance = HitTesting.DistanceToElements(annotation.Elements, point, canvas);
                // Because the comparison is strict, on equal distances the annotation found first
                // in the list wins.
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = annotation;
                }
            }
            // A nearest shape beyond the tolerance counts as a miss and clears the selection.
            if (nearest == null || nearestDistance > tolerance)
            {
                ClearSelection();
                return false;
            }

            selectionHighlight.Highlight(nearest.Elements);
            selectedAnnotation = nearest;
            AnnotationIndex = pane;
            PostStatusText(Localizer.Choose(StringTable.mow(), StringTable.mox()));
            // Focus moves to the window, and marking the event handled stops it from routing
            // further.
            Focus();
            e.Handled = true;
            return true;
        }

        private void ClearSelection()
        {
            selectionHighlight.Restore();
            selectedAnnotation = null;
            // An index of -1 means no selection; DeleteSelectedShape checks it.
            AnnotationIndex = -1;
        }

        private void DeleteSelectedShape()
        {
            Annotation selected = selectedAnnotation;
            int pane = AnnotationIndex;
            // The Contains check rejects a selection whose annotation is no longer in that pane's
            // list.
            if (selected == null || pane < 0 || !PaneAnnotations[pane].Contains(selected))
            {
                ClearSelection();
                return;
            }
            // The snapshot is taken while the annotation is still in the list, so undo brings it
            // back.
            PushUndoState();
            // The selection is cleared before the elements are removed, so the highlight is
            // restored on elements that are still on the canvas.
            ClearSelection();
            foreach (UIElement element in selected.Elements)
            {
                overlayCanvases[pane]?.Children.Remove(element);
            }
            PaneAnnotations[pane].Remove(selected);
            PostStatusText(Localizer.Choose(StringTable.moy(), StringTable.moz()));
        }

        private void PushUndoState()
        {
            // No snapshot is taken while panning or before a volume is loaded.
            if (IsPanning || volume == null)
            {
                return;
            }
            // The per-pane arrays are cloned and the annotation lists are copied, so later edits
            // to the live arrays and lists leave the snapshot unchanged. The Annotation objects
            // themselves are shared, not copied.
            MprStateRestorer restorer = new MprStateRestorer
            {
                window = this,
                phase = this.phase,
                savedCropEditing = isCropEditing,
                savedCropFractionX = CropFractionX,
                savedCropFractionY = CropFractionY,
                savedCropFractionZ = CropFractionZ,
                savedCropCenterX = CropCenterX,
                savedCropCenterY = CropCenterY,
                savedCropCenterZ = CropCenterZ,
                savedCrosshairX = crosshairX,
                savedCrosshairY = crosshairY,
                savedCrosshairZ = crosshairZ,
                savedPlaneOriginX = (double[])PlaneOriginX.Clone(),
                savedPlaneOriginY = (double[])PlaneOriginY.Clone(),
                savedPlaneOriginZ = (double[])PlaneOriginZ.Clone(),
                savedPaneZoom = (double[])PaneZoom.Clone(),
                savedPanePanX = (double[])PanePanX.Clone(),
                savedPanePanY = (double[])PanePanY.Clone(),
                savedPaneAngle = (double[])PaneAngle.Clone(),
                savedPaneFlipH = (bool[])PaneFlipH.Clone(),
                savedPaneFlipV = (bool[])PaneFlipV.Clone(),
                savedPaneCrosshairAngle = (double[])PaneCrosshairAngle.Clone(),
                savedAxis0X = Axis0X,
                savedAxis0Y = Axis0Y,
                savedAxis0Z = Axis0Z,
                savedAxis1X = Axis1X,
                savedAxis1Y = Axis1Y,
                savedAxis1Z = Axis1Z,
                savedAxis2X = Axis2X,
                savedAxis2Y = Axis2Y,
                savedAxis2Z = Axis2Z,
                savedWindowWidth = windowWidth,
                savedWindowLevel = windowLevel,
                savedCropEnabled = volume.CropEnabled,
                savedCropMinX = volume.CropMinX,
                savedCropMaxX = volume.CropMaxX,
                savedCropMinY = volume.CropMinY,
                savedCropMaxY = volume.CropMaxY,
                savedCropMinZ = volume.CropMinZ,
                savedCropMaxZ = volume.CropMaxZ,
                savedAnnotations = new List<Annotation>[]
                {
                    PaneAnnotations[0].ToList(),
                    PaneAnnotations[1].ToList(),
                    PaneAnnotations[2].ToList(),
                },
            };
            // Only the restorer's RestoreState delegate goes onto the undo buffer. It keeps this
            // window and all the captured values.
            undoBuffer.Push(restorer.RestoreState);
        }

        // Saves a screenshot of one pane, or of all panes stitched together when pane < 0
        private void ExportSlice(int pane)
        {
            try
            {
                string[] paneNames = { StringTable.mpa(), StringTable.mpb(), StringTable.mpc() };
                BitmapSource image;
                string name;
                // A negative pane captures every pane and stitches the captures into one image.
                if (pane < 0)
                {
                    List<BitmapSource> captures = new List<BitmapSource>();
                    for (int i = 0; i < 3; i++)
                    {
                        Border clipper = PaneClippers[i];
                        // Clippers narrower than 2 pixels are skipped, and so are captures that
                        // come back null.
                        if (clipper == null || clipper.ActualWidth < 2)
                        {
                            continue;
                        }
                        BitmapSource capture = ScreenshotCapture.CaptureElement(clipper);
                        if (capture != null)
                        {
                            captures.Add(capture);
                        }
                    }
                    image = ScreenshotCapture.StitchImages(captures);
                    name = StringTable.ltk();
                }
                else
                {
                    // A pane index above 2 is rejected, and the message gives it 1-based, so pane
                    // 3 appears as 4.
                    if (pane > 2 || PaneClippers[pane] == null)
                    {
                        PostStatusText(Localizer.Choose(
                            $"{StringTable.ltl()}{pane + 1}{StringTable.mpd()}",
                            $"{StringTable.ltl()}{pane + 1}{StringTable.mpe()}"));
                        return;
                    }
                    image = ScreenshotCapture.CaptureElement(PaneClippers[pane]);
                    name = paneNames[pane];
                }

                // A null capture or stitch result ends the export with a status message and writes
                // no file.
                if (image == null)
                {
                    PostStatusText(Localizer.Choose(StringTable.lts(), StringTable.mpf()));
                    return;
                }

                string path = ScreenshotCapture.SaveScreenshot(image, name);
                // The status gives the name, the pixel size as width and height, and the path
                // returned by SaveScreenshot.
                PostStatusText(Localizer.Choose(
                    $"{StringTable.lty()}{name}{StringTable.GetString323()}{image.PixelWidth}{StringTable.lqx()}{image.PixelHeight}{StringTable.GetString228()}{path}",
                    $"{StringTable.ltz()}{name}{StringTable.GetString323()}{image.PixelWidth}{StringTable.lqx()}{image.PixelHeight}{StringTable.GetString228()}{path}"));
            }
            catch (Exception ex)
            {
                // Any exception during capture or saving ends up here, and its message is appended
                // to the status text.
                PostStatusText(Localizer.Choose(StringTable.luc(), StringTable.lud()) + ex.Message);
            }
        }
    }
}
