/*
 * Drives the three panes of the MPR window. It re-attaches per-slice annotations and measurement
 * overlays to each pane's canvas, posts status text on the UI thread, and moves between the
 * field-of-view setup phase and the ready phase. It also opens volume render windows that follow
 * the crosshair, and maps the crop box between voxel space and pane pixels. The crop is stored as
 * per-axis fractions of the volume plus a voxel-space center (CropCenter*), with normalized
 * offsets derived from that center. ComputeSliceTransform supplies each pane's screen axes and
 * pixel spacing, which the bounds, origin, pan and resize helpers all share. A crop drag starts in
 * BeginPanelDrag, which records the handle, pane and start point; HandlePanelMouseMove then
 * applies movement in steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen;
internal partial class MprWindow : Window
{
    /// <summary>
    /// Rebuilds one pane's overlay canvas. It clears the canvas, re-adds only the annotations whose
    /// Caption matches the pane's current slice key, and then adds the transient measure, marker,
    /// angle and anchor elements that belong to this pane.
    /// </summary>
    private void AttachPanelElements(int pane)
    {
        // A pane whose overlay canvas has not been created yet is skipped entirely.
        if (overlayCanvases[pane] == null)
        {
            return;
        }

        var sliceKey = FormatSliceIndex(pane);
        // A selected annotation on this pane that belongs to another slice is deselected, because
        // its elements are about to leave the canvas.
        if (selectedAnnotation is not null && AnnotationIndex == pane && selectedAnnotation.Caption != sliceKey)
        {
            ClearSelection();
        }

        // Clearing first makes annotations from the previously shown slice disappear; only
        // captions equal to sliceKey are put back.
        overlayCanvases[pane].Children.Clear();
        foreach (MprWindow.Annotation annotation in PaneAnnotations[pane])
        {
            if (annotation.Caption != sliceKey)
            {
                continue;
            }

            foreach (UIElement child in annotation.Elements)
            {
                // A WPF element can have only one parent Panel, so each element is detached from
                // wherever it currently sits before it is added here; adding it while still
                // parented would throw.
                if (child is FrameworkElement fe && fe.Parent is Panel pp)
                    pp.Children.Remove(child);
                overlayCanvases[pane].Children.Add(child);
            }
        }
        // The measure line follows the pane in HoveredPointIndex, and only while an anchor point
        // exists and DragMode equals the mode returned by GetString205; the label is optional.
        if (MeasureLine != null && AnchorPoint.HasValue && DragMode == StringTable.GetString205() && HoveredPointIndex == pane)
        {
            if (((FrameworkElement)MeasureLine).Parent is Panel lineParent)
                lineParent.Children.Remove(MeasureLine);
            overlayCanvases[pane].Children.Add(MeasureLine);
            if (MeasureLabel != null)
            {
                if (((FrameworkElement)MeasureLabel).Parent is Panel labelParent)
                    labelParent.Children.Remove(MeasureLabel);
                overlayCanvases[pane].Children.Add(MeasureLabel);
            }
        }
        // Marker lines and the angle line and label go to the pane in SelectedPointIndex, and only
        // once at least one marker point exists.
        if (SelectedPointIndex == pane && MarkerPoints.Count > 0)
        {
            foreach (Line line in MarkerLines)
            {
                if (((FrameworkElement)line).Parent is Panel markerParent)
                    markerParent.Children.Remove(line);
                overlayCanvases[pane].Children.Add(line);
            }
            FrameworkElement[] angleElements = new FrameworkElement[2] { AngleLine, AngleLabel };
            FrameworkElement[] elements = angleElements;
            // AngleLine and AngleLabel may each be null, for example before an angle is complete;
            // null entries are skipped.
            foreach (FrameworkElement element in elements)
            {
                if (element != null)
                {
                    if (element.Parent is Panel elementParent)
                        elementParent.Children.Remove(element);
                    overlayCanvases[pane].Children.Add(element);
                }
            }
        }
        // The anchor dot is shown only on DragPane, while DragMode equals the mode returned by
        // GetString203.
        if (AnchorDot != null && DragMode == StringTable.GetString203() && DragPane == pane)
        {
            if (((FrameworkElement)AnchorDot).Parent is Panel dotParent)
                dotParent.Children.Remove(AnchorDot);
            overlayCanvases[pane].Children.Add(AnchorDot);
            
        }
        // Label transforms are refreshed after every child is on the canvas, so they also apply to
        // elements that were just moved here.
        UpdateLabelTransforms(pane);
    }

    /// <summary>
    /// Wraps the message in a StatusPoster. If the caller is already on the dispatcher thread, the
    /// poster runs at once; otherwise it is queued with BeginInvoke, because WPF elements may only
    /// be touched from their owning thread.
    /// </summary>
    private void PostStatusText(string message)
    {
        var poster = new StatusPoster { window = this, text = message };
        if (Dispatcher.CheckAccess())
        {
            poster.ApplyStatus();
        }
        else
        {
            Dispatcher.BeginInvoke(new Action(poster.ApplyStatus));
        }
    }

    /// <summary>
    /// Re-renders all three panes, syncs the sliders and posts a status line with the active pane
    /// name, the crosshair coordinates and the rounded window width and level.
    /// </summary>
    private void UpdateOverlayText()
    {
        if (IsDragging)
        {
            return;
        }

        // IsDragging acts as a re-entrancy guard: a nested call made while panes are rendering
        // returns at once instead of recursing. The finally block releases the guard even if
        // rendering throws.
        IsDragging = true;
        try
        {
            for (int view = 0; view < 3; view++)
            {
                RenderPane(view);
            }

            SyncSliders();
            // Each crosshair coordinate uses the number format returned by GetString171; window
            // width and level are rounded to whole numbers.
            PostStatusText($"{PaneNames[ActivePaneIndex]}" + StringTable.GetString1102() + crosshairX.ToString(StringTable.GetString171()) + StringTable.GetString1103() + crosshairY.ToString(StringTable.GetString171()) + StringTable.GetString1103() + crosshairZ.ToString(StringTable.GetString171()) + StringTable.GetString1104() + $"{Math.Round(windowWidth)}" + StringTable.GetString1105() + $"{Math.Round(windowLevel)}");
        }
        finally
        {
            IsDragging = false;
        }
    }

    /// <summary>
    /// Picks a square render size. The larger of the biggest voxel count and MaxImageSize is
    /// clamped back into 256..MaxImageSize. For example, with MaxImageSize 512 and a 200×300×100
    /// volume, Max(300, 512) = 512, and the clamp keeps 512 for both width and height.
    /// </summary>
    private void ComputeViewportSize()
    {
        int largest = Math.Max(volume.VoxelCountX, Math.Max(volume.VoxelCountY, volume.VoxelCountZ));
        RenderWidth = Math.Clamp(Math.Max(largest, MaxImageSize), 256, MaxImageSize);
        RenderHeight = RenderWidth;
    }

    /// <summary>
    /// Enters the field-of-view setup phase with crop editing on and the volume's crop reset. For
    /// the primary volume, the crop starts at the full extent, centered, with zoom and pan reset in
    /// every pane. For other volumes, an almost-full crop (all fractions above 0.99) is shrunk to
    /// 0.8, so the frame starts smaller than the volume.
    /// </summary>
    private void BeginFovSetup()
    {
        phase = MprPhase.FovSetup;
        isCropEditing = true;
        volume?.ResetCrop();
        if (IsPrimaryVolume)
        {
            CropFractionX = (CropFractionY = (CropFractionZ = 1.0));
            CropCenterOffsetX = (CropCenterOffsetY = (CropCenterOffsetZ = 0.0));
            for (int pane = 0; pane < 3; pane++)
            {
                PaneZoom[pane] = 1.0;
                PanePanX[pane] = 0.0;
                PanePanY[pane] = 0.0;
            }
        }
        else if (CropFractionX > 0.99 && CropFractionY > 0.99 && CropFractionZ > 0.99)
        {
            CropFractionX = (CropFractionY = (CropFractionZ = 0.8));
        }

        // The average fraction is recomputed after any of the three fractions change, so that
        // anything reading it sees the new crop.
        UpdateAverageCropFraction();
        activeTool = Tool.Select;
        OverlayBorder?.Visibility = Visibility.Visible;
        MenuButton?.Visibility = Visibility.Visible;

        if (ApplyButton != null)
        {
            ApplyButton.IsEnabled = true;
        }

        // Crop frames and corner dots are made visible and hit-testable, and raised to z-index
        // 400/410. The crosshair ring and handles lose hit testing, so presses in the pane reach
        // the crop frame instead.
        for (int view = 0; view < 3; view++)
        {
            if (PaneSelectionRects[view] != null)
            {
                PaneSelectionRects[view]!.Visibility = Visibility.Visible;
                PaneSelectionRects[view]!.IsHitTestVisible = true;
                Panel.SetZIndex(PaneSelectionRects[view], 400);
            }

            for (int corner = 0; corner < 4; corner++)
            {
                if (PaneHandleDots[view, corner] != null)
                {
                    PaneHandleDots[view, corner]!.Visibility = Visibility.Visible;
                    PaneHandleDots[view, corner]!.IsHitTestVisible = true;
                    Panel.SetZIndex(PaneHandleDots[view, corner], 410);
                }
            }
            if (PaneCenterRings[view] != null)
            {
                PaneCenterRings[view]!.IsHitTestVisible = false;
            }
            if (PaneHorizontalHandles[view] != null)
            {
                PaneHorizontalHandles[view]!.IsHitTestVisible = false;
            }
            if (PaneVerticalHandles[view] != null)
            {
                PaneVerticalHandles[view]!.IsHitTestVisible = false;
            }
        }

        // Pane −1 together with the reset handle value from GetString15 marks "no crop drag in
        // progress"; HandlePanelMouseMove ignores moves until BeginPanelDrag sets both again.
        CropDragPane = -1;
        CropDragHandle = StringTable.GetString15();
        UpdateToolButtons();
        RefreshAllPaneOverlays();
        UpdateOverlayText();
        // EnableHitTesting is queued at Loaded priority. It therefore runs after the layout and
        // render work already queued at higher priority by the refresh calls above.
        Dispatcher.BeginInvoke(new Action(EnableHitTesting), DispatcherPriority.Loaded);
        PostStatusText(Localizer.Choose(StringTable.GetString1106(), StringTable.GetString1107()));
    }

    /// <summary>
    /// Commits the crop and returns to the ready phase. The undo state is pushed first, so the
    /// whole transition can be undone in one step. ApplyCropBox writes the crop into the volume
    /// before slice positions and pan are reset; zoom is kept. isCropEditing is cleared before
    /// ApplyInteractionMode so that the frames collapse and the crosshair handles become
    /// hit-testable again.
    /// </summary>
    private void ResetToReadyState(object sender, RoutedEventArgs e)
    {
        PushUndoState();
        CropDragPane = -1;
        CropDragHandle = StringTable.GetString15();
        DragMode = StringTable.GetString15();
        DragPane = -1;
        phase = MprPhase.Ready;
        
        if (OverlayBorder != null)
        {
            OverlayBorder.Visibility = Visibility.Collapsed;
        }

        if (MenuButton != null)
        {
            MenuButton.Visibility = Visibility.Collapsed;
        }

        ApplyCropBox();
        ResetSlicePositions();
        for (int pane = 0; pane < 3; pane++)
        {
            PanePanX[pane] = 0.0;
            PanePanY[pane] = 0.0;
        }

        activeTool = Tool.Select;
        UpdateToolButtons();
        isCropEditing = false;
        ApplyInteractionMode();
        for (int view = 0; view < 3; view++)
        {
            if (PaneCenterRings[view] != null)
            {
                PaneCenterRings[view]!.IsHitTestVisible = true;
            }

            if (PaneHorizontalHandles[view] != null)
            {
                PaneHorizontalHandles[view]!.IsHitTestVisible = true;
            }
            if (PaneVerticalHandles[view] != null)
            {
                PaneVerticalHandles[view]!.IsHitTestVisible = true;
            }
            if (PaneClippers[view] != null)
            {
                PaneClippers[view]!.Clip = null;
            }
            if (PaneHosts[view] != null)
            {
                PaneHosts[view]!.Clip = null;
            }
        }

        // Rendering runs between the two clip resets, so each pane's transform and layout are then
        // recomputed against unclipped hosts.
        UpdateOverlayText();
        for (int view2 = 0; view2 < 3; view2++)
        {
            if (PaneClippers[view2] != null)
            {
                PaneClippers[view2]!.Clip = null;
            }
            if (PaneHosts[view2] != null)
            {
                PaneHosts[view2]!.Clip = null;
            }
            UpdatePaneTransform(view2);
            RefreshPaneLayout(view2);
        }

        // The view is saved only after the committed crop and the new render are in place, so the
        // Saved* fields describe the ready state.
        SaveViewState();
        // A primary volume goes on to CompleteSetup, which opens a render window. Later volumes
        // only post a status message and queue a layout refresh at Loaded priority.
        if (!IsPrimaryVolume)
        {
            PostStatusText(Localizer.Choose(StringTable.GetString1108(), StringTable.GetString1109()));
            Dispatcher.BeginInvoke(new Action(RefreshLayout), DispatcherPriority.Loaded);
        }
        else
        {
            CompleteSetup();
        }
    }

    /// <summary>
    /// Hides the same ten toolbar controls that ShowOverlayElements makes visible.
    /// </summary>
    private void HideOverlayElements()
    {
        HideElement(ResetViewButton);
        HideElement(ViewButton7);
        HideElement(InvertButton);
        HideElement(SaveButton);
        HideElement(ExportButton);
        HideElement(ModePanel);
        HideElement(FlipButton);
        HideElement(OrientationAxialButton);
        HideElement(CancelButton);
        HideElement(ConfirmButton);
    }

    /// <summary>
    /// Finishes the first setup pass. Clearing IsPrimaryVolume makes later calls to BeginFovSetup
    /// keep the current crop instead of resetting it, and stops ResetToReadyState from routing back
    /// here.
    /// </summary>
    private void CompleteSetup()
    {
        IsPrimaryVolume = false;
        ShowOverlayElements();
        // In the ready phase the setup border and menu button are hidden again, after
        // ShowOverlayElements has revealed the toolbar.
        if (phase == MprPhase.Ready)
        {
            if (OverlayBorder != null)
            {
                OverlayBorder.Visibility = Visibility.Collapsed;
            }

            if (MenuButton != null)
            {
                MenuButton.Visibility = Visibility.Collapsed;
            }
        }

        // If the volume label is null or whitespace, a localized fallback title is used; otherwise
        // a prefix string is joined to the label.
        TitleText.Text = (string.IsNullOrWhiteSpace(volume.Label) ? Localizer.Choose(StringTable.GetString1090(), StringTable.GetString1091()) : (StringTable.GetString1088() + volume.Label));
        if (ApplyButton != null)
        {
            ApplyButton.Content = Localizer.Choose(StringTable.GetString1110(), StringTable.GetString1111());
        }

        OpenVolumeRenderWindow();
    }

    private void ShowOverlayElements()
    {
        // Null controls are skipped. After the loop, the toolbar panel's layout is synced under
        // the key from GetString1112.
        FrameworkElement[] controls = new FrameworkElement[10] { ResetViewButton, ViewButton7, InvertButton, SaveButton, ExportButton, ModePanel, FlipButton, OrientationAxialButton, CancelButton, ConfirmButton };
        FrameworkElement[] toolbarControls = controls;
        foreach (FrameworkElement frameworkElement in toolbarControls)
        {
            if (frameworkElement != null)
            {
                frameworkElement.Visibility = Visibility.Visible;
            }
        }

        LayoutSettings.SyncPanel(ToolbarPanel, StringTable.GetString1112());
    }
    /// <summary>
    /// Opens a render window on a cloned snapshot of the volume. ApplyCropBox runs before Clone, so
    /// the snapshot carries the current crop. The window is placed 32 pixels right of and below
    /// this window and shares its Owner.
    /// </summary>
    private void OpenVolumeRenderWindow()
    {
        var cleaner = new ClosedWindowCleaner { window = this };
        ApplyCropBox();
        Volume snapshot = volume.Clone();
        cleaner.renderWindow = new VolumeRenderWindow(snapshot)
        {
            Left = Left + 32.0,
            Top = Top + 32.0
        };
        if (Owner != null)
        {
            cleaner.renderWindow.Owner = Owner;
        }

        // The Closed handler is kept in the SyncedWindows tuple, so that CloseVolumeWindows can
        // later unsubscribe that exact delegate.
        EventHandler closedHandler = cleaner.OnRenderWindowClosed;
        cleaner.renderWindow.Closed += closedHandler;

        cleaner.renderWindow.LinkedCursorToggle = cleaner.RefreshAfterClose;
        SyncedWindows.Add((cleaner.renderWindow, snapshot, closedHandler));
        UpdateOpenWindowsState();
        // IsRefreshPending ensures this window's own Closed event gets OnRenderWindowDisposed
        // attached only once, however many render windows are opened.
        if (!IsRefreshPending)
        {
            IsRefreshPending = true;
            Closed += cleaner.OnRenderWindowDisposed;
        }

        cleaner.renderWindow.Show();
        // Setting the last synced point to NaN means no coordinate can ever compare equal to it,
        // so the first crosshair push is never skipped as unchanged; the call here is forced as
        // well.
        LastSyncedWorldPoint = (double.NaN, double.NaN, double.NaN);
        PushCropToWindows(force: true);
        // The status message reports the snapshot's voxel counts on each axis, joined with the
        // separator from GetString532.
        PostStatusText(Localizer.Choose(StringTable.GetString1113() + $"{snapshot.VoxelCountX}" + StringTable.GetString532() + $"{snapshot.VoxelCountY}" + StringTable.GetString532() + $"{snapshot.VoxelCountZ}" + StringTable.GetString1114(), StringTable.GetString1115() + $"{snapshot.VoxelCountX}" + StringTable.GetString532() + $"{snapshot.VoxelCountY}" + StringTable.GetString532() + $"{snapshot.VoxelCountZ}" + StringTable.GetString1116()));
    }

    /// <summary>
    /// Sends the crosshair position to every linked render window as a voxel position inside that
    /// window's cropped snapshot. Unless force is set, the call returns when the crosshair equals
    /// the last position sent.
    /// </summary>
    private void PushCropToWindows(bool force = false)
    {
        if (SyncedWindows.Count == 0)
        {
            return;
        }

        var (currentX, currentY, currentZ) = (crosshairX, crosshairY, crosshairZ);
        
        if (!force)
        {
            var (lastX, lastY, lastZ) = LastSyncedWorldPoint;
            if (currentX == lastX && currentY == lastY && currentZ == lastZ)
            {
                return;
            }
        }

        // The last point is recorded before the windows are updated, so a repeat call with the
        // same crosshair does nothing.
        LastSyncedWorldPoint = (currentX, currentY, currentZ);
        volume.ToResampledCoordinates(currentX, currentY, currentZ, out var cropSpaceX, out var cropSpaceY, out var cropSpaceZ);
        foreach (var (volumeRenderWindow, snapshot, _) in SyncedWindows)
        {
            var linked = ShowOverlays && IsSyncEnabled;
            // Each snapshot's crop offset is subtracted from the resampled coordinate. For
            // example, a resampled X of 120 with CropOffsetX 40 becomes voxel 80 in the snapshot.
            // When overlays or sync are off, all three values are null for every window.
            volumeRenderWindow.SetCursorVoxel(linked ? (cropSpaceX - snapshot.CropOffsetX) : ((double?)null), linked ? (cropSpaceY - snapshot.CropOffsetY) : ((double?)null), linked ? (cropSpaceZ - snapshot.CropOffsetZ) : ((double?)null));
        }
    }

    /// <summary>
    /// Confirm is enabled only while at least one render window is tracked.
    /// </summary>
    private void UpdateOpenWindowsState()
    {
        ConfirmButton?.IsEnabled = SyncedWindows.Count > 0;
    }

    /// <summary>
    /// Unlinks every render window without closing it. Each window's Closed handler and cursor
    /// toggle are removed, its cursor is cleared, and then the list is emptied.
    /// </summary>
    private void CloseVolumeWindows()
    {
        // The loop runs over a ToList copy, so it does not enumerate SyncedWindows directly while
        // the windows are being unlinked.
        foreach (var (volumeRenderWindow, _, handler) in SyncedWindows.ToList())
        {
            volumeRenderWindow.Closed -= handler;
            volumeRenderWindow.LinkedCursorToggle = null;
            try
            {
                // An exception while clearing one window's cursor is swallowed, so the remaining
                // windows are still unlinked.
                volumeRenderWindow.SetCursorVoxel(null, null, null);
            }
            catch
            {
            }
        }

        SyncedWindows.Clear();
    }

    /// <summary>
    /// Snapshots the crosshair, crop, window width and level, the three plane axes and each pane's
    /// plane origin, zoom, pan, angle, flips and crosshair angle into the Saved* fields.
    /// HasSavedViewState marks the snapshot as usable.
    /// </summary>
    private void SaveViewState()
    {
        HasSavedViewState = true;
        SavedCrosshairX = crosshairX;
        SavedCrosshairY = crosshairY;
        SavedCrosshairZ = crosshairZ;
        SavedCropFractionX = CropFractionX;
        SavedCropFractionY = CropFractionY;
        SavedCropFractionZ = CropFractionZ;

        SavedCropCenterX = CropCenterX;
        SavedCropCenterY = CropCenterY;
        SavedCropCenterZ = CropCenterZ;
        SavedWindowWidth = windowWidth;
        SavedWindowLevel = windowLevel;
        SavedAxis0X = Axis0X;
        SavedAxis0Y = Axis0Y;
        SavedAxis0Z = Axis0Z;
        SavedAxis1X = Axis1X;
        SavedAxis1Y = Axis1Y;
        SavedAxis1Z = Axis1Z;
        SavedAxis2X = Axis2X;
        SavedAxis2Y = Axis2Y;
        SavedAxis2Z = Axis2Z;
        // SavedCropEnabled records whether cropping was active, so the saved crop bounds below are
        // only meaningful when it is true.
        SavedCropEnabled = (volume != null && volume.CropEnabled);
        // With no volume, the crop bounds saved by an earlier call are left unchanged.
        if (volume != null)
        {
            SavedCropMinX = volume.CropMinX;
            SavedCropMaxX = volume.CropMaxX;
            SavedCropMinY = volume.CropMinY;
            SavedCropMaxY = volume.CropMaxY;
            SavedCropMinZ = volume.CropMinZ;
            SavedCropMaxZ = volume.CropMaxZ;
        }

        for (int pane = 0; pane < 3; pane++)
        {
            SavedPlaneOriginX[pane] = PlaneOriginX[pane];
            SavedPlaneOriginY[pane] = PlaneOriginY[pane];
            SavedPlaneOriginZ[pane] = PlaneOriginZ[pane];
            SavedPaneZoom[pane] = PaneZoom[pane];
            SavedPanePanX[pane] = PanePanX[pane];
            SavedPanePanY[pane] = PanePanY[pane];
            SavedPaneAngle[pane] = PaneAngle[pane];
            SavedPaneFlipH[pane] = PaneFlipH[pane];
            SavedPaneFlipV[pane] = PaneFlipV[pane];
            SavedPaneCrosshairAngle[pane] = PaneCrosshairAngle[pane];
        }
    }

    /// <summary>
    /// Switches each pane between crop editing and crosshair interaction according to
    /// isCropEditing. In editing mode, frames and dots are visible, hit-testable and raised to
    /// z-index 400/410. Otherwise they are collapsed and dropped to 10/11, while the crosshair ring
    /// and handles take the mouse.
    /// </summary>
    private void ApplyInteractionMode()
    {
        // While crop editing, the crop frame and the crosshair handles take the mouse in
        // turn, never both at once.
        bool showFrames = isCropEditing;
        for (int view = 0; view < 3; view++)
        {
            if (PaneSelectionRects[view] != null)
            {
                PaneSelectionRects[view]!.Visibility = ((!showFrames) ? Visibility.Collapsed : Visibility.Visible);
                PaneSelectionRects[view]!.IsHitTestVisible = showFrames;
                Panel.SetZIndex(PaneSelectionRects[view], (!showFrames) ? 10 : 400);
            }

            for (int corner = 0; corner < 4; corner++)
            {
                if (PaneHandleDots[view, corner] != null)
                {
                    PaneHandleDots[view, corner]!.Visibility = ((!showFrames) ? Visibility.Collapsed : Visibility.Visible);
                    PaneHandleDots[view, corner]!.IsHitTestVisible = showFrames;
                    Panel.SetZIndex(PaneHandleDots[view, corner], (!showFrames) ? 11 : 410);
                }
            }

            bool crosshairInteractive = !showFrames;
            if (PaneCenterRings[view] != null)
            {
                PaneCenterRings[view]!.IsHitTestVisible = crosshairInteractive;
            }
            if (PaneHorizontalHandles[view] != null)
            {
                PaneHorizontalHandles[view]!.IsHitTestVisible = crosshairInteractive;
            }
            if (PaneVerticalHandles[view] != null)
            {
                PaneVerticalHandles[view]!.IsHitTestVisible = crosshairInteractive;
            }
            // While editing, the host's clip is removed so the frame can be seen across the whole
            // host. In the ready phase outside editing, ClearClipping handles the pane instead; in
            // setup outside editing, clipping is left as it is.
            if (showFrames && PaneHosts[view] != null)
            {
                PaneHosts[view]!.Clip = null;
            }
            else if (!showFrames && phase == MprPhase.Ready)
            {
                ClearClipping(view);
            }
        }

        if (MenuButton != null)
        {
            // The menu button exists only during field-of-view setup, and its bold weight and text
            // reflect whether editing is on.
            MenuButton.Visibility = ((phase != MprPhase.FovSetup) ? Visibility.Collapsed : Visibility.Visible);
            MenuButton.FontWeight = (isCropEditing ? FontWeights.Bold : FontWeights.Normal);
            MenuButton.Content = (isCropEditing ? StringTable.GetString1118() : StringTable.GetString1117());
        }

        if (showFrames)
        {
            RefreshAllPaneOverlays();
        }
    }
    /// <summary>
    /// Toggles crop editing, with one undo step per toggle. Leaving editing stores the current crop
    /// fractions and center in the Saved* fields.
    /// </summary>
    private void ToggleCropMode(object sender, RoutedEventArgs e)
    {
        PushUndoState();
        if (isCropEditing)
        {
            SavedCropFractionX = CropFractionX;
            SavedCropFractionY = CropFractionY;
            SavedCropFractionZ = CropFractionZ;
            SavedCropCenterX = CropCenterX;
            SavedCropCenterY = CropCenterY;
            SavedCropCenterZ = CropCenterZ;
            HasSavedViewState = true;
        }
        isCropEditing = !isCropEditing;
        // Entering editing in the ready phase restores the crop last saved. With nothing saved, it
        // derives the crop from the volume's crop bounds: the center is the midpoint, for example
        // min 20 and max 120 give 70. Each fraction is the extent over the voxel count (at least
        // 1), clamped to 0.15–1.0.
        if (isCropEditing && phase == MprPhase.Ready)
        {
            if (HasSavedViewState)
            {
                CropFractionX = SavedCropFractionX;
                CropFractionY = SavedCropFractionY;
                CropFractionZ = SavedCropFractionZ;
                CropCenterX = SavedCropCenterX;
                CropCenterY = SavedCropCenterY;
                CropCenterZ = SavedCropCenterZ;
            }
            else if (volume != null && volume.CropEnabled)
            {
                CropCenterX = (volume.CropMinX + volume.CropMaxX) / 2.0;
                CropCenterY = (volume.CropMinY + volume.CropMaxY) / 2.0;
                CropCenterZ = (volume.CropMinZ + volume.CropMaxZ) / 2.0;
                CropFractionX = Math.Clamp((volume.CropMaxX - volume.CropMinX) / Math.Max(1, volume.VoxelCountX), 0.15, 1.0);
                CropFractionY = Math.Clamp((volume.CropMaxY - volume.CropMinY) / Math.Max(1, volume.VoxelCountY), 0.15, 1.0);
                CropFractionZ = Math.Clamp((volume.CropMaxZ - volume.CropMinZ) / Math.Max(1, volume.VoxelCountZ), 0.15, 1.0);
            }
            UpdateAverageCropFraction();
        }
        ApplyInteractionMode();
        PostStatusText(isCropEditing ? Localizer.Choose(StringTable.GetString1121(), StringTable.GetString1122()) : Localizer.Choose(StringTable.GetString1119(), StringTable.GetString1120()));
    }

    /// <summary>
    /// Starts a crop-frame drag in one pane, but only while crop editing. Undo is pushed once per
    /// drag rather than on every move. The start point is recorded in the handle canvas's
    /// coordinates, which HandlePanelMouseMove uses as well.
    /// </summary>
    private void BeginPanelDrag(int pane, MouseButtonEventArgs e, string handle)
    {
        if (!isCropEditing)
        {
            return;
        }
        PushUndoState();
        CropDragHandle = handle;
        CropDragPane = pane;
        SelectionStart = e.GetPosition(PaneHandleCanvases[pane]);
        // The mouse is captured on the pressed element, or on the pane's frame as a fallback, so
        // that moves keep arriving after the pointer leaves it. Handled stops the press from
        // reaching the crosshair controls beneath.
        if (e.Source is UIElement uIElement)
        {
            uIElement.CaptureMouse();
        }
        else
        {
            PaneSelectionRects[pane]?.CaptureMouse();
        }

        e.Handled = true;
        // The handle matching GetString1123 gets its own message; it is the handle that
        // HandlePanelMouseMove treats as a pan. Any other handle has its name upper-cased into the
        // message.
        PostStatusText((handle == StringTable.GetString1123()) ? Localizer.Choose(StringTable.GetString1126(), StringTable.GetString1127()) : Localizer.Choose(StringTable.GetString1124() + handle.ToUpper() + StringTable.GetString153(), StringTable.GetString1125() + handle.ToUpper() + StringTable.GetString153()));
    }

    private void CenterVolumeIfNeeded()
    {
        if (!IsCropCentered && volume != null)
        {
            // The crop is centered once on the middle voxel, for example 99.5 for 200 voxels.
            // IsCropCentered prevents later calls from re-centering it.
            CropCenterX = (volume.VoxelCountX - 1) / 2.0;
            CropCenterY = (volume.VoxelCountY - 1) / 2.0;
            CropCenterZ = (volume.VoxelCountZ - 1) / 2.0;
            IsCropCentered = true;
            // The normalized offsets are refreshed so they agree with the newly set center.
            UpdateNormalizedOffsets();
        }
    }

    /// <summary>
    /// Expresses the crop center as a signed fraction of the volume, measured from the middle
    /// voxel. For example, 200 voxels and a center of 149.5 give (149.5 − 99.5) / 200 = 0.25.
    /// Math.Max(1, …) keeps an empty axis from dividing by zero.
    /// </summary>
    private void UpdateNormalizedOffsets()
    {
        if (volume != null)
        {
            double sizeX = Math.Max(1, volume.VoxelCountX);
            double sizeY = Math.Max(1, volume.VoxelCountY);
            double sizeZ = Math.Max(1, volume.VoxelCountZ);
            CropCenterOffsetX = (CropCenterX - (double)(volume.VoxelCountX - 1) / 2.0) / sizeX;
            CropCenterOffsetY = (CropCenterY - (double)(volume.VoxelCountY - 1) / 2.0) / sizeY;
            CropCenterOffsetZ = (CropCenterZ - (double)(volume.VoxelCountZ - 1) / 2.0) / sizeZ;
        }
    }

    /// <summary>
    /// Returns the pane's screen-right and screen-down unit axes in voxel space, and the voxel
    /// spacing per rendered pixel along each. Spacing is computed from the plane's own axes; flips
    /// and rotation are applied afterwards.
    /// </summary>
    private void ComputeSliceTransform(int pane, out double rightX, out double rightY, out double rightZ, out double downX, out double downY, out double downZ, out double spacingX, out double spacingY, double centerX, double centerY, double centerZ)
    {
        GetPlaneTransform(pane, out rightX, out rightY, out rightZ, out downX, out downY, out downZ);
        volume.ComputeSliceSpacingCore(centerX, centerY, centerZ, rightX, rightY, rightZ, downX, downY, downZ, Math.Max(2, RenderWidth), Math.Max(2, RenderHeight), out spacingX, out spacingY, 1.0, 1.0, ComputeSliceSpan(pane));
        // A horizontal or vertical flip negates the matching axis; spacing is unaffected because
        // only the direction changes.
        if (PaneFlipH[pane])
        {
            rightX = 0.0 - rightX;
            rightY = 0.0 - rightY;
            rightZ = 0.0 - rightZ;
        }

        if (PaneFlipV[pane])
        {
            downX = 0.0 - downX;
            downY = 0.0 - downY;
            downZ = 0.0 - downZ;
        }

        // The pane angle is rounded to whole quarter turns and folded into 0–3, negatives
        // included: −90 gives round(−1) = −1, −1 % 4 = −1, then (−1 + 4) % 4 = 3 turns.
        int quarterTurns = ((int)Math.Round((double)PaneAngle[pane] / 90.0) % 4 + 4) % 4;
        // Each turn sets right to −down and down to the old right. The spacings swap because the
        // screen axes exchange roles. Two turns (180°) simply negate both axes.
        for (int turn = 0; turn < quarterTurns; turn++)
        {
            double newRightX = 0.0 - downX;
            double newRightY = 0.0 - downY;
            double newRightZ = 0.0 - downZ;
            downX = rightX;
            downY = rightY;
            downZ = rightZ;
            rightX = newRightX;
            rightY = newRightY;
            rightZ = newRightZ;
            double previousSpacingY = spacingY;
            double previousSpacingX = spacingX;
            spacingX = previousSpacingY;
            spacingY = previousSpacingX;
        }
    }
    /// <summary>
    /// Computes the crop frame in pane pixels. left and top hold the pixel position of the crop
    /// center, not a corner; frameWidth and frameHeight give its size. Positions are measured from
    /// the pane's plane origin, scaled by fit × zoom over the spacing, shifted by pan, and centered
    /// in the pane.
    /// </summary>
    private void ComputeSliceBounds(int pane, double width, double height, out double left, out double top, out double frameWidth, out double frameHeight)
    {
        CenterVolumeIfNeeded();
        double originX = PlaneOriginX[pane];
        double originY = PlaneOriginY[pane];
        double originZ = PlaneOriginZ[pane];
        ComputeSliceTransform(pane, out var rightX, out var rightY, out var rightZ, out var downX, out var downY, out var downZ, out var spacingX, out var spacingY, originX, originY, originZ);
        // fit scales the square render into the pane. A pane so small that fit falls below 1e-6
        // uses 1 instead, as a non-positive zoom does.
        double fit = Math.Min(width / Math.Max(1, RenderWidth), height / Math.Max(1, RenderHeight));
        if (fit < 1E-06)
        {
            fit = 1.0;
        }

        double paneZoom = ((PaneZoom[pane] > 1E-06) ? PaneZoom[pane] : 1.0);
        double halfX = Math.Max(1.0, CropFractionX * volume.VoxelCountX / 2.0);
        double halfY = Math.Max(1.0, CropFractionY * volume.VoxelCountY / 2.0);
        double halfZ = Math.Max(1.0, CropFractionZ * volume.VoxelCountZ / 2.0);
        // The crop's half extents are projected onto the screen axes using absolute components.
        // With right = (1, 0, 0), halfWidth is simply halfX: CropFractionX 0.5 on 200 voxels gives
        // 50 voxels.
        double halfWidth = Math.Abs(rightX) * halfX + Math.Abs(rightY) * halfY + Math.Abs(rightZ) * halfZ;
        double halfHeight = Math.Abs(downX) * halfX + Math.Abs(downY) * halfY + Math.Abs(downZ) * halfZ;
        double alongRight = (CropCenterX - originX) * rightX + (CropCenterY - originY) * rightY + (CropCenterZ - originZ) * rightZ;
        double alongDown = (CropCenterX - originX) * downX + (CropCenterY - originY) * downY + (CropCenterZ - originZ) * downZ;
        left = width / 2.0 + alongRight / Math.Max(1E-09, spacingX) * fit * paneZoom + PanePanX[pane];
        top = height / 2.0 + alongDown / Math.Max(1E-09, spacingY) * fit * paneZoom + PanePanY[pane];
        // The frame is never drawn smaller than 24 pixels on a side, so its handles can still be
        // grabbed; spacing is floored at 1e-9 to avoid dividing by zero.
        frameWidth = Math.Max(24.0, 2.0 * halfWidth / Math.Max(1E-09, spacingX) * fit * paneZoom);
        frameHeight = Math.Max(24.0, 2.0 * halfHeight / Math.Max(1E-09, spacingY) * fit * paneZoom);
    }

    /// <summary>
    /// Reads the pane's usable size. When the handle canvas reports under 4 pixels, which happens
    /// before layout, the clipper's size is used; the result is at least 1 pixel, so callers can
    /// divide by it.
    /// </summary>
    private void GetPanelSize(int pane, out double width, out double height)
    {
        width = PaneHandleCanvases[pane]?.ActualWidth ?? 0.0;
        height = PaneHandleCanvases[pane]?.ActualHeight ?? 0.0;
        if (width < 4.0)
        {
            width = PaneClippers[pane]?.ActualWidth ?? 0.0;
        }

        if (height < 4.0)
        {
            height = PaneClippers[pane]?.ActualHeight ?? 0.0;
        }

        if (width < 1.0)
        {
            width = 1.0;
        }

        if (height < 1.0)
        {
            height = 1.0;
        }
    }

    /// <summary>
    /// Returns the crop center's pixel position in the pane. It uses the same mapping as
    /// ComputeSliceBounds, but measures from the middle voxel of the volume rather than from the
    /// pane's plane origin, and does not floor the spacing.
    /// </summary>
    private void ComputeSliceOrigin(int pane, double width, double height, out double x, out double y)
    {
        CenterVolumeIfNeeded();
        double centerX = (volume.VoxelCountX - 1) / 2.0;
        double centerY = (volume.VoxelCountY - 1) / 2.0;
        double centerZ = (volume.VoxelCountZ - 1) / 2.0;
        ComputeSliceTransform(pane, out var rightX, out var rightY, out var rightZ, out var downX, out var downY, out var downZ, out var spacingX, out var spacingY, centerX, centerY, centerZ);
        double deltaX = CropCenterX - centerX;
        double deltaY = CropCenterY - centerY;
        double deltaZ = CropCenterZ - centerZ;
        double alongRight = deltaX * rightX + deltaY * rightY + deltaZ * rightZ;
        double alongDown = deltaX * downX + deltaY * downY + deltaZ * downZ;
        double fit = Math.Min(width / Math.Max(1, RenderWidth), height / Math.Max(1, RenderHeight));
        if (fit < 1E-06)
        {
            fit = 1.0;
        }

        double paneZoom = ((PaneZoom[pane] > 1E-06) ? PaneZoom[pane] : 1.0);
        x = width / 2.0 + alongRight / spacingX * fit * paneZoom + PanePanX[pane];
        y = height / 2.0 + alongDown / spacingY * fit * paneZoom + PanePanY[pane];
    }

    /// <summary>
    /// Moves the crop center by a pixel drag, inverting the pixel mapping: voxels = pixels / (fit ×
    /// zoom) × spacing. For example, fit 0.5, zoom 2, spacing 1.5 and a 10-pixel drag give a
    /// 15-voxel step along screen right.
    /// </summary>
    private void PanSlice(int pane, double deltaX, double deltaY, double width, double height)
    {
        CenterVolumeIfNeeded();
        double centerX = (volume.VoxelCountX - 1) / 2.0;
        double centerY = (volume.VoxelCountY - 1) / 2.0;
        double centerZ = (volume.VoxelCountZ - 1) / 2.0;
        ComputeSliceTransform(pane, out var rightX, out var rightY, out var rightZ, out var downX, out var downY, out var downZ, out var spacingX, out var spacingY, centerX, centerY, centerZ);
        double fit = Math.Min(width / Math.Max(1, RenderWidth), height / Math.Max(1, RenderHeight));
        if (fit < 1E-06)
        {
            fit = 1.0;
        }

        double paneZoom = ((PaneZoom[pane] > 1E-06) ? PaneZoom[pane] : 1.0);
        double stepRight = deltaX / (fit * paneZoom) * spacingX;
        double stepDown = deltaY / (fit * paneZoom) * spacingY;
        // The step along each screen axis is spread over the X, Y and Z components, and each
        // result is clamped to the volume's voxel range.
        CropCenterX = Math.Clamp(CropCenterX + rightX * stepRight + downX * stepDown, 0.0, Math.Max(0, volume.VoxelCountX - 1));
        CropCenterY = Math.Clamp(CropCenterY + rightY * stepRight + downY * stepDown, 0.0, Math.Max(0, volume.VoxelCountY - 1));
        CropCenterZ = Math.Clamp(CropCenterZ + rightZ * stepRight + downZ * stepDown, 0.0, Math.Max(0, volume.VoxelCountZ - 1));
        UpdateNormalizedOffsets();
    }

    /// <summary>
    /// Gives the crop center's offset from the pane center in pixels, so 0, 0 means the crop is
    /// centered in the view.
    /// </summary>
    private void ToSliceOffset(int pane, double width, double height, out double offsetX, out double offsetY)
    {
        ComputeSliceOrigin(pane, width, height, out var originX, out var originY);
        offsetX = originX - width / 2.0;
        offsetY = originY - height / 2.0;
    }

    /// <summary>
    /// Resizes the crop from a corner drag. Each known handle string selects a sign pair: (1, 1),
    /// (−1, −1), (1, −1) or (−1, 1). An unrecognized handle leaves the crop unchanged.
    /// </summary>
    private void NudgeSliceByDrag(int pane, double deltaX, double deltaY, double width, double height)
    {
        if (volume == null)
        {
            return;
        }

        double signX = 0.0;
        double signY = 0.0;
        string handle = CropDragHandle;
        if (!(handle == StringTable.GetString1101()))
        {
            if (!(handle == StringTable.GetString1098()))
            {
                if (handle != StringTable.GetString1099())
                {
                    if (!(handle == StringTable.GetString1100()))
                    {
                        return;
                    }

                    signX = -1.0;
                    signY = 1.0;
                }
                else
                {
                    signX = 1.0;
                    signY = -1.0;
                }
            }
            else
            {
                signX = -1.0;
                signY = -1.0;
            }
        }
        else
        {
            signX = 1.0;
            signY = 1.0;
        }

        // Drag pixels become a fraction change relative to 92% of the pane (at least 8 pixels).
        // For example, a 500-pixel pane gives 460, so a 46-pixel drag with sign +1 changes the
        // fraction by +0.1.
        double usableWidth = Math.Max(8.0, width * 0.92);
        double usableHeight = Math.Max(8.0, height * 0.92);
        double zoomRight = signX * deltaX / usableWidth;
        double zoomDown = signY * deltaY / usableHeight;
        double previousX = CropFractionX;
        double previousY = CropFractionY;
        double previousZ = CropFractionZ;
        CenterVolumeIfNeeded();
        ComputeSliceTransform(pane, out var rightX, out var rightY, out var rightZ, out var downX, out var downY, out var downZ, out _, out _, PlaneOriginX[pane], PlaneOriginY[pane], PlaneOriginZ[pane]);
        // Each screen direction resizes the volume axis it is most aligned with, as chosen by
        // IndexOfLargestAbs.
        AdjustCropFraction(IndexOfLargestAbs(rightX, rightY, rightZ), zoomRight);
        AdjustCropFraction(IndexOfLargestAbs(downX, downY, downZ), zoomDown);
        double directionX = signX * rightX + signY * downX;
        double directionY = signX * rightY + signY * downY;
        double directionZ = signX * rightZ + signY * downZ;
        // The center moves half the size change toward the dragged corner, so the opposite edge
        // stays put. For example, a fraction going from 0.5 to 0.6 on 200 voxels shifts the center
        // by 10 voxels.
        CropCenterX += (double)Math.Sign(directionX) * (CropFractionX - previousX) * (double)volume.VoxelCountX / 2.0;
        CropCenterY += (double)Math.Sign(directionY) * (CropFractionY - previousY) * (double)volume.VoxelCountY / 2.0;
        CropCenterZ += (double)Math.Sign(directionZ) * (CropFractionZ - previousZ) * (double)volume.VoxelCountZ / 2.0;
        CropCenterX = Math.Clamp(CropCenterX, 0.0, Math.Max(0, volume.VoxelCountX - 1));
        CropCenterY = Math.Clamp(CropCenterY, 0.0, Math.Max(0, volume.VoxelCountY - 1));
        CropCenterZ = Math.Clamp(CropCenterZ, 0.0, Math.Max(0, volume.VoxelCountZ - 1));
        UpdateNormalizedOffsets();
    }

    /// <summary>
    /// Applies one step of an active crop drag. It does nothing unless this pane owns the drag and
    /// the left button is still down.
    /// </summary>
    private void HandlePanelMouseMove(int pane, MouseEventArgs e)
    {
        if (CropDragPane != pane || string.IsNullOrEmpty(CropDragHandle))
        {
            return;
        }

        if (e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        Point point = e.GetPosition(PaneHandleCanvases[pane]);
        double deltaX = point.X - SelectionStart.X;
        double deltaY = point.Y - SelectionStart.Y;
        // The start point advances on every move, so each call applies only the movement since the
        // previous event, not the total since the press.
        SelectionStart = point;
        GetPanelSize(pane, out var width, out var height);
        // The pan handle moves the crop center and then converges the slice planes. Every other
        // handle resizes the crop, recomputes the average fraction and redraws every pane's
        // overlay.
        if (CropDragHandle == StringTable.GetString1123())
        {
            PanSlice(pane, deltaX, deltaY, width, height);
            ConvergeSlicePlanes();
        }
        else
        {
            NudgeSliceByDrag(pane, deltaX, deltaY, width, height);
            UpdateAverageCropFraction();
            RefreshAllPaneOverlays();
        }
    }
}
