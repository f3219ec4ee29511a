/*
 * Handles the toolbar buttons and mouse-drawn annotations of a three-pane registration window.
 * Button handlers usually push an undo snapshot first, then change shared per-pane arrays
 * (rotation offsets, flips, pans, origins, panel centres) and redraw through ApplyPlaneTransform
 * or RefreshViews. Measurement lines, point markers and ellipse regions are drawn into
 * lineCanvases and recorded in registrationPoints as AnnotationState entries tagged with pane,
 * slice and volume, so UpdateLineVisibility can hide them off their slice. The measure and region
 * tools are two-step: a begin call stores a start point and preview in fields, update calls move
 * the preview, and a second click or end call commits it and clears the fields. OnMatchButtonClick
 * moves the phase from Match to Compare, and a second press in Compare runs ShowComparisonResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen;

internal partial class RegistrationMprWindow : Window
{
    /// <summary>
    /// Returns null for both boxes when GetWorldBounds fails. Otherwise worldBox is the
    /// untransformed bounds, and the result is the axis-aligned box around all eight corners after
    /// VolumeToWorld, padded per axis. That is the same mapping SampleValueAt uses before sampling
    /// movingVolume.
    /// </summary>
    private ImageRegistration.SearchBox? ComputeMovingSearchBox(out ImageRegistration.SearchBox? worldBox)
    {
        worldBox = null;
        if (!GetWorldBounds(out double minX, out double maxX, out double minY, out double maxY, out double minZ, out double maxZ)) return null;
        worldBox = new ImageRegistration.SearchBox(minX, maxX, minY, maxY, minZ, maxZ);
        // Starting at the infinities lets the first transformed corner set both the minimum and
        // the maximum of each axis.
        double txMin = double.PositiveInfinity, txMax = double.NegativeInfinity, tyMin = double.PositiveInfinity;
        double tyMax = double.NegativeInfinity, tzMin = double.PositiveInfinity, tzMax = double.NegativeInfinity;
        // All 2×2×2 corners are transformed because under rotation the extreme transformed values
        // need not come from the min or max corner.
        double[] xValues = [minX, maxX], yValues = [minY, maxY], zValues = [minZ, maxZ];
        foreach (double xValue in xValues)
        foreach (double yValue in yValues)
        foreach (double zValue in zValues)
        {
            VolumeToWorld(xValue, yValue, zValue, out double tx, out double ty, out double tz);
            if (tx < txMin) txMin = tx;
            if (tx > txMax) txMax = tx;
            if (ty < tyMin) tyMin = ty;
            if (ty > tyMax) tyMax = ty;
            if (tz < tzMin) tzMin = tz;
            if (tz > tzMax) tzMax = tz;
        }
        // The padding is 8 divided by the voxel spacing, so it is a count of voxels. For example,
        // SpacingX 0.5 gives marginX 16. The 1e-6 floor keeps a zero spacing from dividing by
        // zero.
        double marginX = 8d / Math.Max(1e-6, movingVolume.SpacingX);
        double marginY = 8d / Math.Max(1e-6, movingVolume.SpacingY);
        double marginZ = 8d / Math.Max(1e-6, movingVolume.SpacingZ);
        txMin -= marginX; txMax += marginX; tyMin -= marginY; tyMax += marginY; tzMin -= marginZ; tzMax += marginZ;
        return new ImageRegistration.SearchBox(txMin, txMax, tyMin, tyMax, tzMin, tzMax);
    }

    private void OnApplySavedClick(object sender, RoutedEventArgs e)
    {
        PushUndoSnapshot();
        // When isZooming is false there is no saved state to apply, so only the status text
        // changes.
        if (!isZooming)
        {
            SetStatusText(Localizer.Choose(StringTable.NoSavedState(), StringTable.NoSavedStateAlt()));
            return;
        }

        CursorX = savedCursorX;
        CursorY = savedCursorY;
        CursorZ = savedCursorZ;
        movingTransform.CopyFrom(savedMovingTransform);
        CropFractionX = savedCropFractionX;
        CropFractionY = savedCropFractionY;
        CropFractionZ = savedCropFractionZ;
        CenterX = savedCenterX;
        CenterY = savedCenterY;
        CenterZ = savedCenterZ;
        // hasCapturedCenter is set before UpdateNormalizedCenter so the recomputation works from
        // the restored CenterX/Y/Z.
        hasCapturedCenter = true;
        UpdateNormalizedCenter();
        fixedWindowWidth = savedFixedWindowWidth;
        fixedWindowLevel = savedFixedWindowLevel;
        movingWindowWidth = savedMovingWindowWidth;
        movingWindowLevel = savedMovingWindowLevel;
        // The display window is reset to the restored window of the fixed volume, not the moving
        // one.
        displayWindowWidth = fixedWindowWidth;
        displayWindowLevel = fixedWindowLevel;
        zoomScale = savedZoomScale;
        // Both volumes get the saved crop box only when isAnimating is set; otherwise the current
        // crop stays as it is.
        if (isAnimating)
        {
            Volume.SetCrop(savedCropMinX, savedCropMaxX, savedCropMinY, savedCropMaxY, savedCropMinZ, savedCropMaxZ);
            movingVolume.SetCrop(savedCropMinX, savedCropMaxX, savedCropMinY, savedCropMaxY, savedCropMinZ, savedCropMaxZ);
        }
        // Each pane's fields are restored before ApplyPlaneTransform runs for it. The opacity
        // slider is rebuilt from panelCenters on a 0–100 scale, so 0.5 becomes 50.
        for (int pane = 0; pane < 3; pane++)
        {
            ViewOriginsX[pane] = savedViewOriginsX[pane];
            ViewOriginsY[pane] = savedViewOriginsY[pane];
            ViewOriginsZ[pane] = savedViewOriginsZ[pane];
            panelCenters[pane] = savedPanelCenters[pane];
            offsetValuesA[pane] = savedOffsetValues[pane];
            defaultFlipX[pane] = savedFlipX[pane];
            defaultFlipY[pane] = savedFlipY[pane];
            panOffsetsX[pane] = savedPanOffsetsX[pane];
            panOffsetsY[pane] = savedPanOffsetsY[pane];
            if (opacitySliders[pane] != null)
                opacitySliders[pane].Value = panelCenters[pane] * 100d;
            ApplyPlaneTransform(pane);
        }
        // Applying the saved state returns to the Match phase and removes every annotation,
        // because annotations are tied to slices of the state being replaced.
        currentPhase = RegPhase.Match;
        ellipseReady = false;
        ClearAllLines();
        SetPanMode(false);
        // The restore leaves IsCropEditing false, which TrySelectLineAt requires before lines can
        // be selected.
        IsCropEditing = false;

        // Return to the normal cursor/navigation mode.
        activeTool = Tool.Align;
        if (ColorBorder != null) ColorBorder.Visibility = Visibility.Collapsed;
        if (ColorButton != null) ColorButton.Visibility = Visibility.Visible;
        if (NextSliceButton != null)
        {
            NextSliceButton.IsEnabled = true;
            NextSliceButton.Content = Localizer.Choose("hmScanDiffRun", "Run scan difference");
        }
        RefreshEditControls();
        UpdateToolState();

        // The cache is dropped before the forced refresh so the views are rendered again from the
        // restored values.
        ResetCache();
        RefreshViews(true);
        SetStatusText(Localizer.Choose("rxStart", "Registration start"));
    }

    /// <summary>
    /// An out-of-range activePanelIndex, such as -1, falls back to pane 0, so callers can always
    /// index the three-element pane arrays.
    /// </summary>
    private int GetSelectedViewIndex()
    {
        int plane = activePanelIndex;
        if (plane < 0 || plane > 2) return 0;
        return activePanelIndex;
    }

    private void OnRotateClockwiseClick(object sender, RoutedEventArgs e)
    {
        PushUndoSnapshot();
        int pane = GetSelectedViewIndex();
        // Adds a quarter turn and wraps into [0, 360). For example, 270 becomes 0.
        offsetValuesA[pane] = (offsetValuesA[pane] + 90d) % 360d;
        ApplyPlaneTransform(pane);
        SetStatusText(Localizer.Choose(panelTitles[pane] + "rotL", panelTitles[pane] + "rotL"));
    }

    private void OnRotateCounterClockwiseClick(object sender, RoutedEventArgs e)
    {
        PushUndoSnapshot();
        int pane = GetSelectedViewIndex();
        // Adding 270 is a quarter turn the other way that keeps the angle non-negative. For
        // example, 0 becomes 270 rather than -90.
        offsetValuesA[pane] = (offsetValuesA[pane] + 270d) % 360d;
        ApplyPlaneTransform(pane);
        SetStatusText(Localizer.Choose(panelTitles[pane] + "rotR", panelTitles[pane] + "rotR"));
    }

    private void OnFlipHorizontalClick(object sender, RoutedEventArgs e)
    {
        PushUndoSnapshot();
        int pane = GetSelectedViewIndex();
        // Mirroring reverses the direction of rotation, so the angle is negated within [0, 360) as
        // well as the flag being toggled. For example, 90 becomes 270 and 0 stays 0.
        defaultFlipX[pane] = !defaultFlipX[pane];
        offsetValuesA[pane] = (360d - offsetValuesA[pane]) % 360d;
        ApplyPlaneTransform(pane);
        SetStatusText(Localizer.Choose(panelTitles[pane] + "flX", panelTitles[pane] + "flX"));
    }

    private void OnFlipVerticalClick(object sender, RoutedEventArgs e)
    {
        PushUndoSnapshot();
        int pane = GetSelectedViewIndex();
        // Same negation as the horizontal flip: 180 stays 180, and 270 becomes 90.
        defaultFlipY[pane] = !defaultFlipY[pane];
        offsetValuesA[pane] = (360d - offsetValuesA[pane]) % 360d;
        ApplyPlaneTransform(pane);
        SetStatusText(Localizer.Choose(panelTitles[pane] + "flY", panelTitles[pane] + "flY"));
    }

    private void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        LayoutSettings layout = LayoutSettings.Load();
        // If the stored registration layout is empty or holds a null entry, the panel's current
        // layout is read and saved before the dialog opens, so a complete layout is on disk.
        if (layout.Regist.Count == 0 || layout.Regist.Any(h => h == null))
        {
            layout.Regist = LayoutSettings.ReadLayout(ScreenshotPanel);
            layout.Save();
        }
        var dlg = new MprSettingsWindow(shortcuts, StringTable.RegistKind()) { Owner = this };
        // Only an accepted dialog reloads the settings. The layout is read again from storage
        // rather than reusing the copy loaded above, so changes the dialog saved take effect.
        if (dlg.ShowDialog() == true)
        {
            shortcuts = KeyBindingSettings.Load();
            LayoutSettings.ApplyLayout(ScreenshotPanel, LayoutSettings.Load().Regist);
            // Without per-tool colours, the swatch goes back to the global default colour.
            // ApplyToolColor runs in both cases.
            if (!ColorStore.PerTool)
            {
                SwatchColor = ColorSettings.GetDefaultColor();
                if (ColorSwatch != null) ColorSwatch.Fill = new SolidColorBrush(SwatchColor);
            }
            ApplyToolColor();
            SetStatusText(Localizer.Choose("rxSettingsUpdated", "Settings updated"));
        }
    }

    private void OnResetClick(object sender, RoutedEventArgs e)
    {
        PushUndoSnapshot();
        movingTransform.Reset();
        Volume.ResetCrop();
        movingVolume.ResetCrop();
        // Default cross-hair sits at the centre of the volume.
        CursorX = (Volume.VoxelCountX - 1) / 2.0;
        CursorY = (Volume.VoxelCountY - 1) / 2.0;
        CursorZ = (Volume.VoxelCountZ - 1) / 2.0;
        for (int pane = 0; pane < 3; pane++)
        {
            ViewOriginsX[pane] = CursorX; ViewOriginsY[pane] = CursorY; ViewOriginsZ[pane] = CursorZ;
            rotationAnglesA[pane] = 0; rotationAnglesB[pane] = 0;
        }
        // Crop fractions restart at 0.8, the same value ShowComparisonResult uses when all three
        // fractions are above 0.99.
        CropFractionX = CropFractionY = CropFractionZ = 0.8;
        CropFractionAverage = 0.8;
        IsCropEditing = true;
        translationX = translationY = translationZ = 0;
        hasCapturedCenter = false;
        isZooming = false;
        isAnimating = false;
        EnsureCenter();
        // A default width of 1 or less falls back to 400. The moving volume falls back to the
        // fixed width just chosen, so both start with matching contrast when the data gives none.
        fixedWindowWidth = Volume.DefaultWw > 1 ? Volume.DefaultWw : 400;
        fixedWindowLevel = Volume.DefaultWl;
        movingWindowWidth = movingVolume.DefaultWw > 1 ? movingVolume.DefaultWw : fixedWindowWidth;
        movingWindowLevel = movingVolume.DefaultWl;
        displayWindowWidth = fixedWindowWidth;
        displayWindowLevel = fixedWindowLevel;
        zoomScale = 1;
        isComparing = false;
        isOverlayActive = false;
        for (int pane = 0; pane < 3; pane++)
        {
            panOffsetsX[pane] = 0;
            panOffsetsY[pane] = 0;
            offsetValuesA[pane] = 0;
            defaultFlipX[pane] = false;
            defaultFlipY[pane] = false;
        }
        ellipseReady = false;
        ClearAllLines();
        // Reset leaves the Select tool active. Because IsCropEditing was set true above, line
        // selection stays blocked until it is cleared again.
        activeTool = Tool.Select;
        UpdateToolState();
        for (int pane = 0; pane < 3; pane++)
        {
            // 0.5 is exactly the IsAxisPrimary threshold, so after a reset every pane counts as
            // primary.
            panelCenters[pane] = 0.5;
            if (opacitySliders[pane] != null) opacitySliders[pane].Value = 50;
        }
        if (NextSliceButton != null)
        {
            NextSliceButton.IsEnabled = true;
            NextSliceButton.Content = Localizer.Choose("hmScanDiffRun", "Run scan difference");
        }
        TitleText.Text = StringTable.TitlePrefix() + Volume.Label + StringTable.TitleSeparator() + movingVolume.Label;
        for (int pane = 0; pane < 3; pane++)
        {
            // Clips are removed from each pane's border and grid so the full views show.
            if (viewBorders[pane] != null) viewBorders[pane].Clip = null;
            if (panelGrids[pane] != null) panelGrids[pane].Clip = null;
        }
        // The crops of both volumes are reset again after EnterFovSetup and the cache is cleared
        // again, so the final forced refresh renders with uncropped volumes.
        ResetCache();
        EnterFovSetup();
        Volume.ResetCrop();
        movingVolume.ResetCrop();
        ResetCache();
        RefreshViews(true);
        SetStatusText(Localizer.Choose("rxReset", "Alignment reset"));
    }

    private void OnMatchButtonClick(object sender, RoutedEventArgs e)
    {
        // One button drives two phases: in Compare it finishes with ShowComparisonResult, in Match
        // it advances to Compare, and in any other phase it does nothing.
        if (currentPhase == RegPhase.Compare)
        {
            ShowComparisonResult();
            return;
        }
        if (currentPhase != RegPhase.Match)
            return;
        PushUndoSnapshot();

        // Entering Compare turns on pan mode and sets ellipseReady, and disables NextSliceButton
        // with new content.
        currentPhase = RegPhase.Compare;
        ellipseReady = true;
        SetPanMode(true);
        NextSliceButton.IsEnabled = false;
        NextSliceButton.Content = Localizer.Choose("hmConfirm", "Confirm");
        TitleText.Text = Localizer.Choose("hmExploringSame", "Review in same alignment");
        SetStatusText(Localizer.Choose("rxExploring", "Matched view review"));

        RefreshViews(true);
    }

    private void ShowComparisonResult()
    {
        PushUndoSnapshot();

        // The crop fraction is changed only when all three axes are above 0.99. If any one is at
        // most 0.99, all three are kept.
        if (CropFractionX > 0.99 && CropFractionY > 0.99 && CropFractionZ > 0.99)
            CropFractionX = CropFractionY = CropFractionZ = 0.8;

        // The current cursor becomes the captured centre, which is then normalised and averaged
        // into the crop fraction before handles are laid out.
        CenterX = CursorX;
        CenterY = CursorY;
        CenterZ = CursorZ;
        hasCapturedCenter = true;
        UpdateNormalizedCenter();
        UpdateAverageCropFraction();
        // Setting IsCropEditing makes TrySelectLineAt clear the selection and refuse new
        // selections from here on.
        IsCropEditing = true;
        RefreshEditControls();

        for (int pane = 0; pane < 3; pane++) { LayoutPlaneHandles(pane); RefreshView(pane); }
        SetStatusText(Localizer.Choose("rxComplete", "Registration complete"));
        // The message box is modal and owned by this window, so the method returns only after it
        // is dismissed.
        System.Windows.MessageBox.Show(this, Localizer.Choose("dicRxComplete", "") + Environment.NewLine + Environment.NewLine + Localizer.Choose("rxCompleteMorph", "") + Environment.NewLine + Localizer.Choose("rxCompleteFin", ""), StringTable.CompletionTitle(), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Maps a pane to the cursor axis it slices: pane 1 uses X, pane 0 uses Z, and any other index
    /// uses Y. Math.Round rounds halves to even, so 127.5 gives 128 but 126.5 gives 126. The result
    /// is stored in AnnotationState.ClickCount as the annotation's slice.
    /// </summary>
    private int GetRoundedSliceIndex(int index)
    {
        switch (index)
        {
            case 1:
                return (int)Math.Round(CursorX);
            case 0:
                return (int)Math.Round(CursorZ);
        }
        return (int)Math.Round(CursorY);
    }

    /// <summary>
    /// A pane counts as primary when its panel centre is at least 0.5. AnnotationState.IsDragging
    /// stores this flag, and AddPointMarker uses it to choose the moving volume for sampling.
    /// </summary>
    private bool IsAxisPrimary(int index)
        => panelCenters[index] >= 0.5;

    /// <summary>
    /// On the first click this stores the start point and owning pane and shows a zero-length
    /// preview line and label. On the next click it commits a permanent line from the stored start
    /// to the new point and removes the preview.
    /// </summary>
    private void BeginMeasureLine(int index, MouseButtonEventArgs e)
    {
        Canvas canvas = overlayCanvases[index];
        if (canvas == null) return;
        Point point = e.GetPosition(canvas);
        // dragStartPoint being null means no measurement is in progress, so this click is the
        // start.
        if (!dragStartPoint.HasValue)
        {
            dragStartPoint = point;
            selectedPointIndex = index;
            crosshairLine = new Line
            {
                X1 = point.X, Y1 = point.Y, X2 = point.X, Y2 = point.Y,
                Stroke = Brushes.Lime,
                StrokeThickness = 0.5,
                IsHitTestVisible = false
            };
            crosshairLabel = new TextBlock
            {
                Text = StringTable.MeasureStartLabel(),
                Foreground = Brushes.Lime,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(crosshairLabel, point.X + 8);
            Canvas.SetTop(crosshairLabel, point.Y - 8);
            lineCanvases[index].Children.Add(crosshairLine);
            lineCanvases[index].Children.Add(crosshairLabel);
            UpdateLabelTransforms(index);
            SetStatusText(IsAxisPrimary(index)
                ? Localizer.Choose(StringTable.MeasureMovingHint(), StringTable.MeasureMovingHintAlt())
                : Localizer.Choose(StringTable.MeasureReferenceHint(), StringTable.MeasureReferenceHintAlt()));
            return;
        }
        // A click while a start point exists finishes the line. The preview is removed only after
        // the permanent line has been drawn.
        DrawMeasurementLine(index, dragStartPoint.Value, point);
        RemoveTemporaryLine();
    }

    private void UpdateMeasureLine(int index, MouseEventArgs e)
    {
        // Moves are ignored unless a measurement is in progress and the preview belongs to this
        // pane.
        if (!dragStartPoint.HasValue || crosshairLine == null || selectedPointIndex != index) return;
        Point current = e.GetPosition(overlayCanvases[index]);
        crosshairLine.X2 = current.X;
        crosshairLine.Y2 = current.Y;
        if (crosshairLabel != null)
        {
            // The label shows the live distance and sits at the midpoint of the segment, 8 pixels
            // right and 8 pixels up.
            crosshairLabel.Text = ComputeDistance(index, dragStartPoint.Value, current).ToString(StringTable.GetString173()) + StringTable.DistanceUnit();
            Canvas.SetLeft(crosshairLabel, (dragStartPoint.Value.X + current.X) / 2 + 8);
            Canvas.SetTop(crosshairLabel, (dragStartPoint.Value.Y + current.Y) / 2 - 8);
        }
    }

    /// <summary>
    /// Builds a diamond of the given size centred on (x, y). With the default size of 7, its left
    /// edge is at x − 3.5.
    /// </summary>
    private static Polygon CreateCrosshairMarker(double x, double y, double size = 7d)
    {
        var marker = new Polygon
        {
            Points = new PointCollection
            {
                new Point(size / 2, 0),
                new Point(size, size / 2),
                new Point(size / 2, size),
                new Point(0, size / 2)
            },
            Fill = Brushes.Lime,
            Stroke = Brushes.White,
            StrokeThickness = 0.7,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(marker, x - size / 2);
        Canvas.SetTop(marker, y - size / 2);
        return marker;
    }

    /// <summary>
    /// Draws the permanent line with a tick at each end, adds its label, and records the line, both
    /// ticks and the label as one AnnotationState so they are hit-tested, hidden and deleted
    /// together.
    /// </summary>
    private void DrawMeasurementLine(int index, Point start, Point end)
    {
        var brush = new SolidColorBrush(SwatchColor);
        double thickness = Math.Max(0.5, LineThickness);
        var line = new Line
        {
            X1 = start.X, Y1 = start.Y, X2 = end.X, Y2 = end.Y,
            Stroke = brush,
            StrokeThickness = thickness,
            IsHitTestVisible = false
        };
        double dx = end.X - start.X;
        double dy = end.Y - start.Y;
        // The 1e-6 floor prevents division by zero when start equals end. In that case dx and dy
        // are 0, so the ticks collapse to points.
        double length = Math.Max(1e-6, Math.Sqrt(dx * dx + dy * dy));
        // (−dy, dx) scaled to length 4 is a perpendicular half-tick. For example, a horizontal
        // segment with dx 10 and dy 0 gives nx 0 and ny 4, so each tick is a vertical 8-pixel
        // stroke.
        double nx = -dy / length * 4;
        double ny = dx / length * 4;
        var startTick = new Line
        {
            X1 = start.X - nx, Y1 = start.Y - ny, X2 = start.X + nx, Y2 = start.Y + ny,
            Stroke = brush,
            StrokeThickness = thickness,
            IsHitTestVisible = false
        };
        var endTick = new Line
        {
            X1 = end.X - nx, Y1 = end.Y - ny, X2 = end.X + nx, Y2 = end.Y + ny,
            Stroke = brush,
            StrokeThickness = thickness,
            IsHitTestVisible = false
        };
        var label = new TextBlock
        {
            Text = ComputeDistance(index, start, end).ToString(StringTable.GetString173()) + StringTable.DistanceUnit(),
            Foreground = brush,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(label, (start.X + end.X) / 2 + 8);
        Canvas.SetTop(label, (start.Y + end.Y) / 2 - 8);
        lineCanvases[index].Children.Add(line);
        lineCanvases[index].Children.Add(startTick);
        lineCanvases[index].Children.Add(endTick);
        lineCanvases[index].Children.Add(label);
        // The annotation records its pane, the primary/secondary flag in IsDragging and the
        // rounded slice in ClickCount. UpdateLineVisibility compares against these later.
        var state = new AnnotationState
        {
            ViewIndex = index,
            IsDragging = IsAxisPrimary(index),
            ClickCount = GetRoundedSliceIndex(index),
            StartPoint = start,
            CurrentPoint = end,
            GuideLine = line,
            Label = label
        };
        state.Children.Add(line);
        state.Children.Add(startTick);
        state.Children.Add(endTick);
        state.Children.Add(label);
        registrationPoints.Add(state);
        UpdateLabelTransforms(index);
        UpdateLineVisibility();
    }

    /// <summary>
    /// Converts the on-screen offset to a 3-D delta through ScreenToWorldDelta and returns its
    /// Euclidean length. For example, a delta of (3, 4, 0) gives 5.
    /// </summary>
    private double ComputeDistance(int index, Point start, Point end)
    {
        ScreenToWorldDelta(index, end.X - start.X, end.Y - start.Y, out double dx, out double dy, out double dz);
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// Drops any in-progress measurement preview and region ellipse, clears the crosshair and
    /// returns to the Select tool.
    /// </summary>
    private void CancelCurrentTool()
    {
        RemoveTemporaryLine();
        RemoveRectangleSelection();
        ClearCrosshair();
        activeTool = Tool.Select;
        UpdateToolState();
        SetStatusText(Localizer.Choose(StringTable.ToolCancelled(), StringTable.ToolCancelledAlt()));
    }

    private void RemoveTemporaryLine()
    {
        // The preview can only be found through selectedPointIndex, so removal is skipped when
        // that index is -1.
        if (crosshairLine != null && selectedPointIndex >= 0)
            lineCanvases[selectedPointIndex].Children.Remove(crosshairLine);
        if (crosshairLabel != null && selectedPointIndex >= 0)
            lineCanvases[selectedPointIndex].Children.Remove(crosshairLabel);
        // Resetting all four fields means the next BeginMeasureLine starts a new line rather than
        // finishing an old one.
        crosshairLine = null;
        crosshairLabel = null;
        dragStartPoint = null;
        selectedPointIndex = -1;
    }

    private bool TrySelectLineAt(int index, MouseButtonEventArgs e)
    {
        // Lines can be selected only with the Select tool while IsCropEditing is false. In any
        // other case the current selection is cleared.
        if (activeTool != Tool.Select || IsCropEditing)
        {
            ClearSelection();
            return false;
        }
        // Picks the annotation in this pane whose elements are closest to the click. Because the
        // comparison is strict, the earliest entry wins a tie. A hit counts only within 7 units
        // scaled by HitTesting.ScaleToVisual.
        Canvas canvas = lineCanvases[index];
        Border border = viewBorders[index];
        if (canvas == null || border == null) return false;
        Point point = e.GetPosition(canvas);
        double tolerance = HitTesting.ScaleToVisual(canvas, border, 7d);
        AnnotationState? nearest = null;
        double nearestDistance = double.PositiveInfinity;
        foreach (AnnotationState state in registrationPoints)
        {
            if (state.ViewIndex != index) continue;
            double distance = HitTesting.DistanceToElements(state.Children, point, canvas);
            if (distance < nearestDistance)
            {
                nearestDistance = distance;
                nearest = state;
            }
        }
        if (nearest == null || nearestDistance > tolerance)
        {
            ClearSelection();
            return false;
        }
        // The highlight covers every element of the chosen annotation. The event is marked handled
        // so the click does not go on to other tools.
        selectionHighlight.Highlight(nearest.Children);
        activeRegistrationPoint = nearest;
        SetStatusText(Localizer.Choose(StringTable.LineSelected(), StringTable.LineSelectedAlt()));
        Focus();
        e.Handled = true;
        return true;
    }

    /// <summary>
    /// Restores the highlighted elements' appearance and forgets the selection. It is called before
    /// any removal so the highlight is never left on removed elements.
    /// </summary>
    private void ClearSelection()
    {
        selectionHighlight.Restore();
        activeRegistrationPoint = null;
    }

    private void DeleteSelectedLine()
    {
        // The selection is read before ClearSelection nulls it. Deletion is skipped if nothing was
        // selected or the entry is no longer in registrationPoints.
        AnnotationState? selected = activeRegistrationPoint;
        ClearSelection();
        if (selected == null || !registrationPoints.Contains(selected)) return;
        foreach (UIElement element in selected.Children)
            lineCanvases[selected.ViewIndex]?.Children.Remove(element);
        registrationPoints.Remove(selected);
        SetStatusText(Localizer.Choose(StringTable.LineDeleted(), StringTable.LineDeletedAlt()));
    }

    /// <summary>
    /// Children.Clear empties each line canvas completely, not only the elements recorded in
    /// registrationPoints.
    /// </summary>
    private void ClearAllLines()
    {
        ClearSelection();
        RemoveTemporaryLine();
        registrationPoints.Clear();
        for (int pane = 0; pane < 3; pane++)
            lineCanvases[pane]?.Children.Clear();
    }

    /// <summary>
    /// An annotation is shown only when its pane is on the slice it was drawn on and has the same
    /// primary flag. For example, a line drawn on pane 0 at CursorZ 40 hides once CursorZ rounds to
    /// 41.
    /// </summary>
    private void UpdateLineVisibility()
    {
        foreach (AnnotationState state in registrationPoints)
        {
            bool sameSlice = GetRoundedSliceIndex(state.ViewIndex) == state.ClickCount;
            bool sameVolume = IsAxisPrimary(state.ViewIndex) == state.IsDragging;
            Visibility visibility = sameSlice & sameVolume ? Visibility.Visible : Visibility.Collapsed;
            foreach (UIElement element in state.Children)
                element.Visibility = visibility;
            // A selected annotation that becomes hidden also loses its selection.
            if (visibility != Visibility.Visible && state == activeRegistrationPoint)
                ClearSelection();
        }
    }

    /// <summary>
    /// The point's offset from the view centre is scaled from image pixels to the pane's span, then
    /// stepped along the u and v axis vectors from the pane origin. For example, with viewWidth
    /// 400, imageWidth 200 and spanU 100, point.X 300 gives u = (300 − 200) / 200 × 100 = 50.
    /// </summary>
    private void ConvertToVolumeCoordinates(int index, Point point, out double x, out double y, out double z)
    {
        ReadViewMetrics(index, out double viewWidth, out double viewHeight, out double imageWidth, out double imageHeight,
            out double spanU, out double spanV, out double ux, out double uy, out double uz, out double vx, out double vy, out double vz);
        double u = (point.X - viewWidth / 2) / imageWidth * spanU;
        double v = (point.Y - viewHeight / 2) / imageHeight * spanV;
        x = ViewOriginsX[index] + ux * u + vx * v;
        y = ViewOriginsY[index] + uy * u + vy * v;
        z = ViewOriginsZ[index] + uz * u + vz * v;
    }

    /// <summary>
    /// Returns null when the mapped point falls outside the chosen volume. The bounds are inclusive
    /// from 0 to count − 1 on each axis, because trilinear sampling needs both neighbouring voxels.
    /// </summary>
    private double? SampleValueAt(int index, Point point, bool moving)
    {
        ConvertToVolumeCoordinates(index, point, out double x, out double y, out double z);
        Volume volume = Volume;
        if (moving)
        {
            // For the moving volume, the fixed-volume coordinates first go through VolumeToWorld
            // before the bounds check and sampling.
            VolumeToWorld(x, y, z, out x, out y, out z);
            volume = movingVolume;
        }
        if (volume == null || x < 0 || y < 0 || z < 0 || x > volume.VoxelCountX - 1 || y > volume.VoxelCountY - 1 || z > volume.VoxelCountZ - 1)
            return null;
        return volume.SampleTrilinear(x, y, z);
    }

    private void BeginRectangleSelection(int index, MouseButtonEventArgs e)
    {
        Canvas canvas = overlayCanvases[index];
        if (canvas == null || lineCanvases[index] == null) return;
        RemoveRectangleSelection();
        ClearCrosshair();
        // The anchor and pane are kept in fields so that update and end calls from other panes can
        // be ignored.
        handleTargetPoint = e.GetPosition(canvas);
        slicePanelIndex = index;
        handleEllipse = new Ellipse
        {
            Width = 1,
            Height = 1,
            Stroke = new SolidColorBrush(SwatchColor),
            StrokeThickness = Math.Max(0.5, LineThickness) / (zoomScale > 1e-6 ? zoomScale : 1),
            Fill = new SolidColorBrush(Color.FromArgb(40, SwatchColor.R, SwatchColor.G, SwatchColor.B)),
            IsHitTestVisible = false
        };
        Canvas.SetLeft(handleEllipse, handleTargetPoint.X);
        Canvas.SetTop(handleEllipse, handleTargetPoint.Y);
        lineCanvases[index].Children.Add(handleEllipse);
        activeView = index;
        dragged = false;
        dragOrigin = e.GetPosition(viewBorders[index]);
        dragMode = StringTable.GetString203();
        // Capturing the mouse on the pane border keeps move and release events coming while the
        // drag leaves the pane.
        viewBorders[index].CaptureMouse();
        SetStatusText(IsAxisPrimary(index)
            ? Localizer.Choose(StringTable.RegionMovingHint(), StringTable.RegionMovingHintAlt())
            : Localizer.Choose(StringTable.RegionReferenceHint(), StringTable.RegionReferenceHintAlt()));
    }

    private void UpdateRectangleSelection(int index, MouseEventArgs e)
    {
        if (handleEllipse == null || slicePanelIndex != index || overlayCanvases[index] == null) return;
        Point current = e.GetPosition(overlayCanvases[index]);
        // The box is normalised so dragging up or left still gives a positive size. For example,
        // anchor (100, 100) and current (80, 130) give left 80, top 100, width 20 and height 30.
        Canvas.SetLeft(handleEllipse, Math.Min(handleTargetPoint.X, current.X));
        Canvas.SetTop(handleEllipse, Math.Min(handleTargetPoint.Y, current.Y));
        handleEllipse.Width = Math.Max(1, Math.Abs(current.X - handleTargetPoint.X));
        handleEllipse.Height = Math.Max(1, Math.Abs(current.Y - handleTargetPoint.Y));
    }

    private void EndRectangleSelection(int index)
    {
        if (handleEllipse == null || slicePanelIndex != index)
        {
            RemoveRectangleSelection();
            return;
        }
        // The geometry must be read before RemoveRectangleSelection nulls the ellipse field.
        double left = Canvas.GetLeft(handleEllipse);
        double top = Canvas.GetTop(handleEllipse);
        double width = handleEllipse.Width;
        double height = handleEllipse.Height;
        RemoveRectangleSelection();
        // A drag smaller than 3 pixels in both directions counts as a click and places a point
        // marker at the anchor. A 2 × 10 drag still becomes an ellipse region.
        if (width < 3 && height < 3)
        {
            AddPointMarker(index, handleTargetPoint);
            return;
        }
        DrawEllipseRoi(index, left, top, width, height);
    }

    private void RemoveRectangleSelection()
    {
        // The ellipse is removed from whichever panel currently holds it. The field is nulled and
        // the pane index is reset either way.
        if (handleEllipse != null && VisualTreeHelper.GetParent(handleEllipse) is Panel parent)
            parent.Children.Remove(handleEllipse);
        handleEllipse = null;
        slicePanelIndex = -1;
    }

    /// <summary>
    /// Adds the shapes and then the label to the pane's canvas and records them as one annotation
    /// at a single point. GuideLine is left unset because there is no line.
    /// </summary>
    private void AddAnnotation(int index, Point point, TextBlock label, params UIElement[] shapes)
    {
        foreach (UIElement shape in shapes)
            lineCanvases[index].Children.Add(shape);
        lineCanvases[index].Children.Add(label);
        var state = new AnnotationState
        {
            ViewIndex = index,
            IsDragging = IsAxisPrimary(index),
            ClickCount = GetRoundedSliceIndex(index),
            StartPoint = point,
            CurrentPoint = point,
            Label = label
        };
        state.Children.AddRange(shapes);
        state.Children.Add(label);
        registrationPoints.Add(state);
        UpdateLabelTransforms(index);
        UpdateLineVisibility();
    }

    private void AddPointMarker(int index, Point point)
    {
        // Primary panes sample the moving volume and others sample the reference volume. Points
        // outside the volume show the no-value text instead of a number.
        bool moving = IsAxisPrimary(index);
        double? value = SampleValueAt(index, point, moving);
        string volumeName = moving
            ? Localizer.Choose(StringTable.MovingVolumeName(), StringTable.MovingVolumeNameAlt())
            : Localizer.Choose(StringTable.ReferenceVolumeName(), StringTable.ReferenceVolumeNameAlt());
        string valueText = value.HasValue
            ? value.Value.ToString(StringTable.GetString173()) + StringTable.GetString182()
            : StringTable.NoValueText();
        var brush = new SolidColorBrush(SwatchColor);
        double thickness = Math.Max(0.5, LineThickness);
        // Two 12-pixel strokes form a cross centred on the click. The label sits 8 pixels right
        // and 10 pixels up from it.
        var horizontal = new Line
        {
            X1 = point.X - 6, Y1 = point.Y, X2 = point.X + 6, Y2 = point.Y,
            Stroke = brush,
            StrokeThickness = thickness,
            IsHitTestVisible = false
        };
        var vertical = new Line
        {
            X1 = point.X, Y1 = point.Y - 6, X2 = point.X, Y2 = point.Y + 6,
            Stroke = brush,
            StrokeThickness = thickness,
            IsHitTestVisible = false
        };
        var label = new TextBlock
        {
            Text = valueText,
            Foreground = brush,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(label, point.X + 8);
        Canvas.SetTop(label, point.Y - 10);
        AddAnnotation(index, point, label, horizontal, vertical);
        SetStatusText(StringTable.PointPrefix() + volumeName + StringTable.GetString228() + valueText);
    }
}
