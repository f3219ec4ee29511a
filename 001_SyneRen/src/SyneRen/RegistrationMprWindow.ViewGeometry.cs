/*
 * Maps screen positions in three slice panes (indices 0 to 2) to voxel and world coordinates,
 * renders each pane's fixed and moving slices, and turns mouse input into drag modes and cursor
 * shapes. Rendering enters through RefreshViews or RefreshView, which share the isRendering guard,
 * and ends in RenderView: it reads the plane from GetPlaneAxes, picks a preview or full size from
 * CurrentResolution, reuses the cached reference bitmap when its cache key still matches, and
 * always renders the moving slice again through movingTransform. Mirroring is derived the same way
 * in PositionAxisLabels and ViewToVolumeDelta: a view counts as mirrored when its flipX or flipY
 * flag differs from the default, and offsetValuesA holds its rotation in degrees. HandleMouseDown
 * picks a dragMode string and captures the mouse, while UpdateCursor chooses cursor shapes from
 * the same hit tests, HitTestHandle and IsOverPanHandle.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Dialogs;
using Resources;

namespace SyneRen;

internal partial class RegistrationMprWindow : Window
{
    /// <summary>
    /// For each pane, maps the plane's row and column axes to world directions and names them with
    /// ToWorldAxisName, then sets that pane's flip flags from the names.
    /// </summary>
    private void UpdateFlipFlags()
    {
        for (int view = 0; view < 3; view++)
        {
            this.GetPlaneAxes(view, out _, out _, out _, out double rowX, out double rowY, out double rowZ, out double colX, out double colY, out double colZ);

            // Reference row axis.
            var rowWorld = this.ToWorldCoordinates(rowX, rowY, rowZ);
            string rowAxis = ToWorldAxisName(rowWorld.Item1, rowWorld.Item2, rowWorld.Item3);
            // Only the two recognised row names update the flag; any other name leaves flipX[view]
            // at its previous value, and the column test below follows the same rule.
            bool rowMatches = rowAxis == StringTable.GetString225() || rowAxis == StringTable.GetString226();

            if (rowMatches)
            {
                // The flag is true for the first of the two recognised names and false for the
                // second.
                this.flipX[view] = rowAxis == StringTable.GetString225();
            }

            // Reference column axis.
            var colWorld = this.ToWorldCoordinates(colX, colY, colZ);
            string colAxis = ToWorldAxisName(colWorld.Item1, colWorld.Item2, colWorld.Item3);
            bool colMatches = colAxis == StringTable.GetString1086() || colAxis == StringTable.GetString1140();

            if (colMatches)
            {
                // Unlike the row rule, the column flag is set true for the second of its two names
                // and false for the first.
                this.flipY[view] = colAxis == StringTable.GetString1140();
            }
        }
    }

    /// <summary>
    /// Builds the four edge orientation labels of a pane from its row and column axes, after
    /// applying the pane's mirroring and quarter-turn rotation, then places them on the canvas.
    /// Returns early when the first label array has no entry at this index, and assumes the other
    /// three label arrays are filled at the same index.
    /// </summary>
    private void PositionAxisLabels(int index, double width, double height)
    {
        if (this.cornerLabelsA[index] == null)
        {
            return;
        }

        this.GetPlaneAxes(index, out _, out _, out _, out double rowX, out double rowY, out double rowZ, out double colX, out double colY, out double colZ);

        // A pane counts as mirrored only when its current flip flag differs from its default, so
        // equal flags leave the axes exactly as GetPlaneAxes returned them.
        bool mirrorRows = !(this.flipX[index] == this.defaultFlipX[index]);
        bool mirrorCols = !(this.flipY[index] == this.defaultFlipY[index]);

        if (mirrorRows)
        {
            rowX = -rowX;
            rowY = -rowY;
            rowZ = -rowZ;
        }

        if (mirrorCols)
        {
            colX = -colX;
            colY = -colY;
            colZ = -colZ;
        }

        double rotation = this.offsetValuesA[index];

        // Rotations within 0.1 degree of a multiple of 360 are skipped. Other rotations are
        // rounded to whole quarter turns, and the double modulo keeps the count in 0..3, because
        // C# % keeps the sign of the dividend: -90 gives Round(-1) = -1, -1 % 4 = -1, +4 = 3, % 4
        // = 3 turns, while 450 gives 5 % 4 = 1 turn.
        if (Math.Abs(rotation % 360.0) > 0.1)
        {
            int quarterTurns = ((int)Math.Round(rotation / 90.0) % 4 + 4) % 4;

            // Each turn sets the new row to the negated column and the new column to the old row;
            // for example, row (1,0,0) and column (0,1,0) become row (0,-1,0) and column (1,0,0).
            for (int turn = 0; turn < quarterTurns; turn++)
            {
                double nextRowX = -colX;
                double nextRowY = -colY;
                double nextRowZ = -colZ;

                colX = rowX;
                colY = rowY;
                colZ = rowZ;
                rowX = nextRowX;
                rowY = nextRowY;
                rowZ = nextRowZ;
            }
        }

        var rowWorld = this.ToWorldCoordinates(rowX, rowY, rowZ);
        var colWorld = this.ToWorldCoordinates(colX, colY, colZ);

        // The right edge is named from the row direction and the left edge from its negation; the
        // bottom edge is named from the column direction and the top edge from its negation.
        string rightLabel = ToWorldAxisName(rowWorld.Item1, rowWorld.Item2, rowWorld.Item3);
        string leftLabel = ToWorldAxisName(-rowWorld.Item1, -rowWorld.Item2, -rowWorld.Item3);
        string bottomLabel = ToWorldAxisName(colWorld.Item1, colWorld.Item2, colWorld.Item3);
        string topLabel = ToWorldAxisName(-colWorld.Item1, -colWorld.Item2, -colWorld.Item3);

        // The text is expanded before placement so that MeasureTextWidth below measures the text
        // that is actually displayed.
        this.cornerLabelsA[index].Text = ImageGeometry.ExpandLabel(leftLabel);
        this.cornerLabelsB[index].Text = ImageGeometry.ExpandLabel(rightLabel);
        this.cornerLabelsC[index].Text = ImageGeometry.ExpandLabel(topLabel);
        this.bottomLabels[index].Text = ImageGeometry.ExpandLabel(bottomLabel);

        // The margins are fixed pixel values: 8 from the left edge, 12 plus the text width from
        // the right edge, 6 from the top and 28 above the bottom edge. Side labels sit 10 pixels
        // above the vertical centre, and the top and bottom labels are centred using their
        // measured width.
        Canvas.SetLeft(this.cornerLabelsA[index], 8.0);
        Canvas.SetTop(this.cornerLabelsA[index], height / 2.0 - 10.0);
        Canvas.SetLeft(this.cornerLabelsB[index], width - 12.0 - MeasureTextWidth(this.cornerLabelsB[index]));
        Canvas.SetTop(this.cornerLabelsB[index], height / 2.0 - 10.0);
        Canvas.SetLeft(this.cornerLabelsC[index], width / 2.0 - MeasureTextWidth(this.cornerLabelsC[index]) / 2.0);
        Canvas.SetTop(this.cornerLabelsC[index], 6.0);
        Canvas.SetLeft(this.bottomLabels[index], width / 2.0 - MeasureTextWidth(this.bottomLabels[index]) / 2.0);
        Canvas.SetTop(this.bottomLabels[index], height - 28.0);
    }

    /// <summary>
    /// Returns true when the point lies within 16 pixels of the pane's handle, whose position comes
    /// from ProjectToView; returns false when the pane has no overlay canvas.
    /// </summary>
    private bool IsOverHandle(int index, Point point)
    {
        if (this.overlayCanvases[index] == null)
        {
            return false;
        }

        // The size is clamped to at least 1 so a collapsed pane never passes a zero size to
        // ProjectToView.
        double width = Math.Max(1.0, this.viewBorders[index].ActualWidth);
        double height = Math.Max(1.0, this.viewBorders[index].ActualHeight);

        this.ProjectToView(index, width, height, out double handleX, out double handleY);

        return Math.Sqrt((point.X - handleX) * (point.X - handleX) + (point.Y - handleY) * (point.Y - handleY)) <= 16.0;
    }

    /// <summary>
    /// Like IsOverHandle, but applies only while the Pan tool is active and sync is on. It tests a
    /// 24-pixel radius (576 = 24 squared), comparing squared distances so no square root is needed,
    /// which gives a larger target than the 16-pixel handle test.
    /// </summary>
    private bool IsOverPanHandle(int index, Point point)
    {
        if (this.activeTool != Tool.Pan || !this.IsSyncOn || this.overlayCanvases[index] == null)
        {
            return false;
        }

        double width = Math.Max(1.0, this.viewBorders[index].ActualWidth);
        double height = Math.Max(1.0, this.viewBorders[index].ActualHeight);

        this.ProjectToView(index, width, height, out double handleX, out double handleY);
        double offsetX = point.X - handleX;
        double offsetY = point.Y - handleY;

        return offsetX * offsetX + offsetY * offsetY <= 576.0;
    }

    /// <summary>
    /// Turns a screen drag into a translation of the moving volume. ViewToVolumeDelta first undoes
    /// the pane's rotation and mirroring, ScreenToWorldDelta then scales the result into a world
    /// displacement, and that displacement is subtracted from movingTransform.
    /// </summary>
    private void MoveCursor(int index, double deltaRow, double deltaCol)
    {
        this.ViewToVolumeDelta(index, deltaRow, deltaCol, out double viewDeltaX, out double viewDeltaY);

        this.ScreenToWorldDelta(index, viewDeltaX, viewDeltaY, out double worldX, out double worldY, out double worldZ);

        this.movingTransform.translateX -= worldX;
        this.movingTransform.translateY -= worldY;
        this.movingTransform.translateZ -= worldZ;
    }

    /// <summary>
    /// Undoes the pane's display rotation by rotating the delta through the negated angle, then
    /// negates each component whose axis is mirrored. For example, at 90 degrees the angle is -π/2
    /// with cos 0 and sin -1, so dx 10 and dy 0 give rotatedX 0 and rotatedY -10.
    /// </summary>
    private void ViewToVolumeDelta(int index, double dx, double dy, out double deltaX, out double deltaY)
    {
        double angle = -this.offsetValuesA[index] * Math.PI / 180.0;
        double cos = Math.Cos(angle);
        double sin = Math.Sin(angle);
        double rotatedX = dx * cos - dy * sin;
        double rotatedY = dx * sin + dy * cos;

        // This uses the same mirroring test as PositionAxisLabels, so drag directions agree with
        // the displayed edge labels.
        bool mirrorX = !(this.flipX[index] == this.defaultFlipX[index]);

        deltaX = mirrorX ? (-rotatedX) : rotatedX;

        bool mirrorY = !(this.flipY[index] == this.defaultFlipY[index]);

        deltaY = mirrorY ? (-rotatedY) : rotatedY;
    }

    /// <summary>
    /// Moves the cursor point CursorX/Y/Z by a screen delta measured along the pane's row and
    /// column axes. The pixel delta is converted to image samples, then to a step along each axis,
    /// and each coordinate is clamped to the voxel index range 0..count-1.
    /// </summary>
    private void PanCenter(int index, double dx, double dy)
    {
        this.GetPlaneAxes(index, out _, out _, out _, out double rowX, out double rowY, out double rowZ, out double colX, out double colY, out double colZ);

        // Uses at least 2 samples; the same value sets both the slice grid passed to the spacing
        // computation and the pixel scale below.
        int resolution = Math.Max(2, this.SampleCount);
        // ComputeSliceSpacingCore outputs rowSpacing and colSpacing for a square slice of this
        // size at the pane's origin; here they convert one image sample into a step along the
        // plane axes.
        this.Volume.ComputeSliceSpacingCore(
            this.ViewOriginsX[index],
            this.ViewOriginsY[index],
            this.ViewOriginsZ[index],
            rowX,
            rowY,
            rowZ,
            colX,
            colY,
            colZ,
            resolution,
            resolution,
            out double rowSpacing,
            out double colSpacing,
            1.0,
            1.0,
            null);

        double width = Math.Max(1.0, this.viewBorders[index].ActualWidth);
        double height = Math.Max(1.0, this.viewBorders[index].ActualHeight);
        // Gives screen pixels per image sample; the smaller ratio is used because the square image
        // must fit both pane dimensions. For example, an 800×600 pane at 512 samples gives
        // min(1.5625, 1.171875) = 1.171875, so a 100-pixel drag spans about 85.3 samples before
        // multiplying by the spacing.
        double scale = Math.Min(width / resolution, height / resolution);

        // A near-zero scale would make the division blow up, so it falls back to one pixel per
        // sample.
        if (scale < 0.000001)
        {
            scale = 1.0;
        }

        double rowStep = dx / scale * rowSpacing;
        double colStep = dy / scale * colSpacing;

        // Math.Max(0, ...) keeps the upper bound from going negative on an empty axis, because
        // Math.Clamp throws when max is below min.
        this.CursorX = Math.Clamp(this.CursorX + rowX * rowStep + colX * colStep, 0.0, Math.Max(0, this.Volume.VoxelCountX - 1));
        this.CursorY = Math.Clamp(this.CursorY + rowY * rowStep + colY * colStep, 0.0, Math.Max(0, this.Volume.VoxelCountY - 1));
        this.CursorZ = Math.Clamp(this.CursorZ + rowZ * rowStep + colZ * colStep, 0.0, Math.Max(0, this.Volume.VoxelCountZ - 1));
    }

    /// <summary>
    /// Converts a screen delta into a world-space displacement. It uses the same
    /// pixel-to-sample-to-voxel step as PanCenter, maps that voxel offset through VoxelToWorld, and
    /// subtracts the world position of voxel (0,0,0). The subtraction cancels any constant offset
    /// VoxelToWorld adds, leaving only a displacement.
    /// </summary>
    private void ScreenToWorldDelta(int index, double deltaRow, double deltaCol, out double worldDeltaX, out double worldDeltaY, out double worldDeltaZ)
    {
        this.GetPlaneAxes(index, out _, out _, out _, out double rowX, out double rowY, out double rowZ, out double colX, out double colY, out double colZ);

        int resolution = Math.Max(2, this.SampleCount);

        this.Volume.ComputeSliceSpacingCore(
            this.ViewOriginsX[index],
            this.ViewOriginsY[index],
            this.ViewOriginsZ[index],
            rowX,
            rowY,
            rowZ,
            colX,
            colY,
            colZ,
            resolution,
            resolution,
            out double rowSpacing,
            out double colSpacing,
            1.0,
            1.0,
            null);

        double width = Math.Max(1.0, this.viewBorders[index].ActualWidth);
        double height = Math.Max(1.0, this.viewBorders[index].ActualHeight);
        double scale = Math.Min(width / resolution, height / resolution);

        if (scale < 0.000001)
        {
            scale = 1.0;
        }

        double rowStep = deltaRow / scale * rowSpacing;
        double colStep = deltaCol / scale * colSpacing;
        double voxelX = rowX * rowStep + colX * colStep;
        double voxelY = rowY * rowStep + colY * colStep;
        double voxelZ = rowZ * rowStep + colZ * colStep;

        this.Volume.VoxelToWorld(voxelX, voxelY, voxelZ, out double worldX, out double worldY, out double worldZ);
        this.Volume.VoxelToWorld(0.0, 0.0, 0.0, out double originX, out double originY, out double originZ);

        worldDeltaX = worldX - originX;
        worldDeltaY = worldY - originY;
        worldDeltaZ = worldZ - originZ;
    }

    /// <summary>
    /// Maps a point of Volume into movingVolume coordinates through movingTransform.ConvertPoint;
    /// RenderView uses it for the slice centre.
    /// </summary>
    private void VolumeToWorld(double x, double y, double z, out double movingX, out double movingY, out double movingZ)
    {
        this.movingTransform.ConvertPoint(this.Volume, this.movingVolume, x, y, z, out movingX, out movingY, out movingZ);
    }

    /// <summary>
    /// Maps the row and column axes with ComputeDirection rather than the point mapping, because
    /// they are direction vectors for the moving slice, not positions.
    /// </summary>
    private void ConvertPointPair(double rowX, double rowY, double rowZ, double colX, double colY, double colZ, out double movingRowX, out double movingRowY, out double movingRowZ,
        out double movingColX, out double movingColY, out double movingColZ)
    {
        this.movingTransform.ComputeDirection(this.Volume, this.movingVolume, rowX, rowY, rowZ, out movingRowX, out movingRowY, out movingRowZ);
        this.movingTransform.ComputeDirection(this.Volume, this.movingVolume, colX, colY, colZ, out movingColX, out movingColY, out movingColZ);
    }

    /// <summary>
    /// Invalidates every pane's render cache. A NaN cachedX makes the reuse test in RenderView
    /// fail, since any comparison with NaN is false, and the null bitmaps make UpdateInfoText
    /// render again instead of reusing images.
    /// </summary>
    private void ResetCache()
    {
        for (int i = 0; i < 3; i++)
        {
            this.cachedX[i] = double.NaN;
            this.primaryBitmaps[i] = null;
            this.secondaryBitmaps[i] = null;
        }
    }

    private void UpdateResolution()
    {
        // Keeps the full render size within 256..1536 and sets the preview size to a third of it,
        // clamped to 128..256; for example, 1024 gives 341, clamped to 256, and 256 gives 85,
        // raised to 128.
        this.SampleCount = Math.Clamp(this.requestedResolution, 256, 1536);
        this.previewResolution = Math.Clamp(this.SampleCount / 3, 128, 256);
    }

    /// <summary>Resolution dropdown — applies at next render.</summary>
    private void OnResolutionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes raised before the window has loaded are ignored.
        if (!this.IsLoaded)
        {
            return;
        }

        ComboBoxItem selectedItem = this.ResolutionComboBox?.SelectedItem as ComboBoxItem;

        if (selectedItem == null)
        {
            return;
        }

        // Items whose content is not an integer are ignored and leave the resolution unchanged.
        if (!int.TryParse(selectedItem.Content?.ToString(), out int value))
        {
            return;
        }

        this.requestedResolution = Math.Clamp(value, 256, 1536);
        this.UpdateResolution();
        // The cache is cleared before refreshing so that reference bitmaps are rebuilt at the new
        // size instead of being reused.
        this.ResetCache();
        this.RefreshViews(true);
        this.SetStatusText(Localizer.Choose($"{StringTable.GetString1381()}{this.SampleCount}{StringTable.GetString1382()}", $"{StringTable.GetString1383()}{this.SampleCount}{StringTable.GetString1382()}"));
    }

    /// <summary>
    /// Redraws a pane from its cached bitmaps and rewrites its info text. If either bitmap is
    /// missing, it renders the pane through RefreshView instead.
    /// </summary>
    private void UpdateInfoText(int index)
    {
        if (this.primaryBitmaps[index] == null || this.secondaryBitmaps[index] == null)
        {
            this.RefreshView(index, true, false);

            return;
        }

        this.SetPlaneImages(index, this.primaryBitmaps[index], this.secondaryBitmaps[index]);
        this.UpdateLineVisibility();

        string percentFormat = StringTable.GetString171();
        // The two percentages split the pane's panelCenters value between the slices and always
        // add to 100; for example, 0.25 gives 75 for the reference slice and 25 for the moving
        // slice. The number format comes from the string table.
        string referencePercent = (100.0 * (1.0 - this.panelCenters[index])).ToString(percentFormat);
        string movingPercent = (100.0 * this.panelCenters[index]).ToString(percentFormat);

        this.infoTexts[index].Text = Localizer.Choose(
            $"{this.panelTitles[index]}{StringTable.GetString1384()}{referencePercent}{StringTable.GetString1385()}{movingPercent}{StringTable.GetString1135()}",
            $"{this.panelTitles[index]}{StringTable.GetString1386()}{referencePercent}{StringTable.GetString1387()}{movingPercent}{StringTable.GetString1135()}");
    }

    /// <summary>
    /// Always outputs a zoom of 1 on both axes, whatever the pane index.
    /// </summary>
    private void GetDefaultScale(int index, out double zoomX, out double zoomY)
    {
        zoomX = 1.0;
        zoomY = 1.0;
    }

    /// <summary>
    /// Removes the clip from the pane's border and grid; each one is skipped when it is null.
    /// </summary>
    private void ClearClip(int index)
    {
        Border border = this.viewBorders[index];
        Grid grid = this.panelGrids[index];

        if (border != null)
        {
            border.Clip = null;
        }

        if (grid == null)
        {
            return;
        }

        grid.Clip = null;

        if (border != null)
        {
            border.Clip = null;
        }
    }

    /// <summary>
    /// Stores the plain mean of the three per-axis crop fractions.
    /// </summary>
    private void UpdateAverageCropFraction()
    {
        this.CropFractionAverage = (this.CropFractionX + this.CropFractionY + this.CropFractionZ) / 3.0;
    }

    /// <summary>
    /// Renders all three panes under a reentrancy guard. A call made during rendering does not
    /// render; it only sets isSliceLocked, and the outer call then runs one more full pass after it
    /// finishes, so any number of nested requests collapse into a single rerun that sees the latest
    /// state.
    /// </summary>
    private void RefreshViews(bool render = true)
    {
        if (this.isRendering)
        {
            this.isSliceLocked = true;
            return;
        }

        this.isRendering = true;

        try
        {
            for (int i = 0; i < 3; i++)
            {
                this.RenderView(i);
            }

            // isOffsetActive is cleared only when this pass used the full sample count; RenderView
            // sets it whenever a preview size is used.
            if (this.CurrentResolution() == this.SampleCount)
            {
                this.isOffsetActive = false;
            }
        }
        finally
        {
            // The guard is released in finally so an exception cannot leave rendering blocked for
            // good.
            this.isRendering = false;

            if (this.isSliceLocked)
            {
                this.isSliceLocked = false;
                this.RefreshViews(render);
            }
        }
    }

    /// <summary>
    /// Renders a single pane under the same isRendering guard, but a call made during rendering is
    /// dropped rather than queued as it is in RefreshViews.
    /// </summary>
    private void RefreshView(int index, bool render, bool recenterAndClear)
    {
        if (this.isRendering)
        {
            return;
        }

        this.isRendering = true;

        try
        {
            this.RenderView(index);
        }
        finally
        {
            this.isRendering = false;
        }
    }

    /// <summary>
    /// Uses the full sample count only when no pane is being dragged (activeView below 0) and no
    /// rotation is under way; otherwise it uses the smaller preview size so interaction stays
    /// responsive.
    /// </summary>
    private int CurrentResolution()
    {
        if (this.activeView < 0 && !this.isRotationActive)
        {
            return this.SampleCount;
        }

        return this.previewResolution;
    }

    /// <summary>
    /// Renders one pane. The reference slice is taken from cache when nothing it depends on has
    /// changed, the moving slice is always rendered through the current movingTransform, and then
    /// the images, transform, sliders, info text, handles and clip are updated. Any exception is
    /// caught and ends the call, leaving the pane's earlier images in place.
    /// </summary>
    private void RenderView(int index)
    {
        try
        {
            this.GetPlaneAxes(index, out double centerX, out double centerY, out double centerZ, out double rowX, out double rowY, out double rowZ, out double colX, out double colY, out double colZ);

            int resolution = this.CurrentResolution();

            if (resolution < this.SampleCount)
            {
                this.isOffsetActive = true;
            }

            this.GetDefaultScale(index, out double scaleX, out double scaleY);

            // The reference bitmap is reused only when its width matches the requested size, the
            // pane origin is unchanged within 1e-6, the fixed window width and level match the
            // values stored in animationStep and animationStartValue, and the sum of the crop
            // fractions matches animationEndValue.
            bool reuseReference = this.primaryBitmaps[index] != null
                && this.primaryBitmaps[index].PixelWidth == resolution
                && Math.Abs(this.cachedX[index] - this.ViewOriginsX[index]) < 1E-06
                && Math.Abs(this.cachedY[index] - this.ViewOriginsY[index]) < 1E-06
                && Math.Abs(this.cachedZ[index] - this.ViewOriginsZ[index]) < 1E-06
                && Math.Abs(this.animationStep - this.fixedWindowWidth) < 1E-06
                && Math.Abs(this.animationStartValue - this.fixedWindowLevel) < 1E-06
                && Math.Abs(this.animationEndValue - (this.CropFractionX + this.CropFractionY + this.CropFractionZ)) < 1E-06;

            // The voxel size comes from the reference slice geometry and is passed to the moving
            // render, so both slices use the size derived from the reference geometry.
            double voxelSize = this.Volume.ComputeVoxelSize(
                centerX, centerY, centerZ,
                rowX, rowY, rowZ,
                colX, colY, colZ,
                resolution, resolution,
                scaleX, scaleY);

            WriteableBitmap reference = reuseReference
                ? this.primaryBitmaps[index]
                : this.Volume.RenderSliceCore(
                    centerX, centerY, centerZ,
                    rowX, rowY, rowZ,
                    colX, colY, colZ,
                    resolution, resolution,
                    this.fixedWindowWidth, this.fixedWindowLevel,
                    scaleX, scaleY,
                    null);

            // The cache key is recorded only when a new reference bitmap was rendered, so it
            // always describes the bitmap held in primaryBitmaps.
            if (!reuseReference)
            {
                this.primaryBitmaps[index] = reference;
                this.cachedX[index] = this.ViewOriginsX[index];
                this.cachedY[index] = this.ViewOriginsY[index];
                this.cachedZ[index] = this.ViewOriginsZ[index];
                this.animationStep = this.fixedWindowWidth;
                this.animationStartValue = this.fixedWindowLevel;
                this.animationEndValue = this.CropFractionX + this.CropFractionY + this.CropFractionZ;
            }

            // The moving slice has no cache because movingTransform changes between renders
            // (MoveCursor edits its translation), so its centre and axes are mapped again each
            // time.
            this.VolumeToWorld(centerX, centerY, centerZ, out double movingX, out double movingY, out double movingZ);
            this.ConvertPointPair(rowX, rowY, rowZ, colX, colY, colZ, out double movingRowX, out double movingRowY, out double movingRowZ, out double movingColX, out double movingColY, out double movingColZ);

            WriteableBitmap moving = this.movingVolume.RenderSliceCore(
                movingX, movingY, movingZ,
                movingRowX, movingRowY, movingRowZ,
                movingColX, movingColY, movingColZ,
                resolution, resolution,
                this.movingWindowWidth, this.movingWindowLevel,
                scaleX, scaleY,
                voxelSize);

            this.secondaryBitmaps[index] = moving;
            this.SetPlaneImages(index, reference, moving);
            this.ApplyPlaneTransform(index);

            // Slice sliders are not synced while a rotation is active.
            if (!this.isRotationActive)
            {
                this.SyncSliceSliders();
            }

            this.RefreshView(index);
            this.UpdateLineVisibility();

            string percentFormat = StringTable.GetString171();
            string referencePercent = (100.0 * (1.0 - this.panelCenters[index])).ToString(percentFormat);
            string movingPercent = (100.0 * this.panelCenters[index]).ToString(percentFormat);

            this.infoTexts[index].Text = Localizer.Choose(
                $"{this.panelTitles[index]}{StringTable.GetString1384()}{referencePercent}{StringTable.GetString1385()}{movingPercent}{StringTable.GetString1135()}",
                $"{this.panelTitles[index]}{StringTable.GetString1386()}{referencePercent}{StringTable.GetString1387()}{movingPercent}{StringTable.GetString1135()}");
            this.LayoutPlaneHandles(index);
            this.ClearClip(index);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Renders the moving slice of all three panes without the isRendering guard. The cached
    /// reference bitmap is reused whenever its pixel width matches, without the origin, window or
    /// crop checks that RenderView applies.
    /// </summary>
    private void RenderAllViews()
    {
        for (int i = 0; i < 3; i++)
        {
            this.GetPlaneAxes(i, out double centerX, out double centerY, out double centerZ, out double rowX, out double rowY, out double rowZ, out double colX, out double colY, out double colZ);

            int resolution = this.CurrentResolution();

            if (resolution < this.SampleCount)
            {
                this.isOffsetActive = true;
            }

            this.GetDefaultScale(i, out double scaleX, out double scaleY);

            this.VolumeToWorld(centerX, centerY, centerZ, out double movingX, out double movingY, out double movingZ);
            this.ConvertPointPair(rowX, rowY, rowZ, colX, colY, colZ, out double movingRowX, out double movingRowY, out double movingRowZ, out double movingColX, out double movingColY, out double movingColZ);

            double voxelSize = this.Volume.ComputeVoxelSize(centerX, centerY, centerZ, rowX, rowY, rowZ, colX, colY, colZ, resolution, resolution, scaleX, scaleY);
            WriteableBitmap moving = this.movingVolume.RenderSliceCore(movingX, movingY, movingZ, movingRowX, movingRowY, movingRowZ, movingColX, movingColY, movingColZ, resolution, resolution, this.movingWindowWidth, this.movingWindowLevel, scaleX, scaleY, voxelSize);

            this.secondaryBitmaps[i] = moving;

            WriteableBitmap reference = this.primaryBitmaps[i];

            if (reference == null || reference.PixelWidth != resolution)
            {
                reference = this.Volume.RenderSliceCore(centerX, centerY, centerZ, rowX, rowY, rowZ, colX, colY, colZ, resolution, resolution, this.fixedWindowWidth, this.fixedWindowLevel, scaleX, scaleY, null);

                this.primaryBitmaps[i] = reference;
            }

            this.SetPlaneImages(i, reference, moving);
        }
    }

    /// <summary>
    /// Hit-tests the crop-editing overlay. The four corner ellipses are checked in order with a
    /// 4-pixel margin and the first hit wins; after them comes the rectangle body. On a miss, or
    /// when not crop editing, key keeps its default value and the result is false.
    /// </summary>
    private bool HitTestHandle(int view, Point screen, out string key)
    {
        key = StringTable.GetString15();

        if (!this.IsCropEditing)
        {
            return false;
        }

        string[] array = new string[]
        {
            StringTable.GetString1098(),
            StringTable.GetString1099(),
            StringTable.GetString1100(),
            StringTable.GetString1101()
        };

        for (int i = 0; i < 4; i++)
        {
            Ellipse ellipse = this.handleEllipses[view, i];

            if (ellipse != null && ellipse.Visibility == Visibility.Visible)
            {
                double left = Canvas.GetLeft(ellipse);
                double top = Canvas.GetTop(ellipse);

                // Canvas.GetLeft and GetTop return NaN for an element that was never positioned,
                // so unplaced handles are skipped.
                if (!double.IsNaN(left) && !double.IsNaN(top) && screen.X >= left - 4.0 && screen.X <= left + ellipse.Width + 4.0 && screen.Y >= top - 4.0 && screen.Y <= top + ellipse.Height + 4.0)
                {
                    key = array[i];

                    return true;
                }
            }
        }

        Rectangle rectangle = this.CursorRectangles[view];

        if (rectangle == null || rectangle.Visibility != Visibility.Visible)
        {
            return false;
        }

        double rectLeft = Canvas.GetLeft(rectangle);
        double rectTop = Canvas.GetTop(rectangle);

        if (double.IsNaN(rectLeft) || double.IsNaN(rectTop))
        {
            return false;
        }

        // The rectangle body is tested without a margin, and only after no corner matched, so a
        // corner wins wherever the two overlap.
        if (screen.X >= rectLeft && screen.X <= rectLeft + rectangle.Width && screen.Y >= rectTop && screen.Y <= rectTop + rectangle.Height)
        {
            key = StringTable.GetString1123();

            return true;
        }

        return false;
    }

    /// <summary>
    /// Chooses the cursor for a pane. A drag in progress takes precedence, followed by the
    /// pan-handle state, then the crop handles, with the arrow as the fallback.
    /// </summary>
    private void UpdateCursor(int view, System.Windows.Input.MouseEventArgs args)
    {
        // The slot is built before the range check and passed by reference to ApplyCursorState.
        ViewSlot slot = default;
        slot.Window = this;
        slot.Index = view;

        if (view < 0 || view > 2 || this.viewBorders[view] == null)
        {
            return;
        }

        if (this.ActiveViewIndex >= 0)
        {
            // Edge/corner drag owns the cursor across the whole window.
            string key = this.hoverHandle;
            System.Windows.Input.Cursor cursor;

            // Two handle keys map to the NW-SE resize cursor and two to the NE-SW cursor; the
            // rectangle-body key and any other value get SizeAll.
            if (key == StringTable.GetString1098() || key == StringTable.GetString1101())
            {
                cursor = System.Windows.Input.Cursors.SizeNWSE;
            }
            else if (key == StringTable.GetString1099() || key == StringTable.GetString1100())
            {
                cursor = System.Windows.Input.Cursors.SizeNESW;
            }
            else if (key == StringTable.GetString1123())
            {
                cursor = System.Windows.Input.Cursors.SizeAll;
            }
            else
            {
                cursor = System.Windows.Input.Cursors.SizeAll;
            }

            this.viewBorders[view].Cursor = cursor;

            if (this.overlayCanvases[view] != null)
            {
                this.overlayCanvases[view].Cursor = cursor;
            }

            return;
        }

        Point position = args.GetPosition(this.overlayCanvases[view]);

        // While this pane is being dragged in the handle mode that IsOverHandle selects, the
        // active cursor state is kept without any new hit test.
        if (this.activeView == view && this.dragMode == StringTable.GetString1138())
        {
            this.ApplyCursorState(true, ref slot);
            return;
        }

        // Pan-handle hover is blocked only by a crop corner hit; a hit on the rectangle body still
        // allows the pan-handle cursor state.
        if (!(this.HitTestHandle(view, position, out string key2) && key2 != StringTable.GetString1123()) && this.IsOverPanHandle(view, position))
        {
            this.ApplyCursorState(true, ref slot);
            return;
        }

        this.ApplyCursorState(false, ref slot);

        // Outside crop editing, no crop handles can be hit, so the arrow is shown directly.
        if (!this.IsCropEditing)
        {
            this.viewBorders[view].Cursor = System.Windows.Input.Cursors.Arrow;

            if (this.overlayCanvases[view] != null)
            {
                this.overlayCanvases[view].Cursor = System.Windows.Input.Cursors.Arrow;
            }

            return;
        }

        if (this.HitTestHandle(view, position, out string handleKey))
        {
            System.Windows.Input.Cursor cursor;

            if (handleKey == StringTable.GetString1098() || handleKey == StringTable.GetString1101())
            {
                cursor = System.Windows.Input.Cursors.SizeNWSE;
            }
            else if (handleKey == StringTable.GetString1099() || handleKey == StringTable.GetString1100())
            {
                cursor = System.Windows.Input.Cursors.SizeNESW;
            }
            else
            {
                cursor = System.Windows.Input.Cursors.SizeAll;
            }

            this.viewBorders[view].Cursor = cursor;
            this.overlayCanvases[view].Cursor = cursor;

            return;
        }

        this.viewBorders[view].Cursor = System.Windows.Input.Cursors.Arrow;
        this.overlayCanvases[view].Cursor = System.Windows.Input.Cursors.Arrow;
    }

    /// <summary>
    /// Handles a mouse press in a pane by choosing a drag mode and capturing the mouse. The cases
    /// are checked in order and the first match returns: middle button, the left-button pan handle,
    /// a crop handle, crop editing with a plain tool, then the two measuring tools. The generic
    /// fallback at the end chooses a mode from the button, the tool, the overlay and the comparison
    /// state.
    /// </summary>
    private void HandleMouseDown(int view, System.Windows.Input.MouseButtonEventArgs args, System.Windows.Input.MouseButton button)
    {
        // Any pane whose state is still active from an earlier interaction is refreshed first.
        if (this.ActiveViewIndex >= 0)
        {
            this.RefreshViewState(this.ActiveViewIndex);
        }

        // An undo snapshot is pushed on every press, before any branch is chosen.
        this.PushUndoSnapshot();

        if (button == System.Windows.Input.MouseButton.Middle)
        {
            this.activeView = view;
            this.dragged = false;
            // dragOrigin is taken in viewBorders coordinates, while the hit tests use
            // overlayCanvases coordinates.
            this.dragOrigin = args.GetPosition(this.viewBorders[view]);
            this.dragMode = StringTable.GetString1388();
            // Capturing the mouse keeps move and release events coming even when the pointer
            // leaves the pane.
            this.viewBorders[view].CaptureMouse();
            this.SetImageScaling(view, true);
            this.SetStatusText(Localizer.Choose(StringTable.GetString1389(), StringTable.GetString1390()));
            args.Handled = true;

            return;
        }

        if (button == System.Windows.Input.MouseButton.Left)
        {
            // Check if an annotation handle or rectangle corner is under cursor
            Point pt = args.GetPosition(this.overlayCanvases[view]);

            // Requiring IsCropEditing here gives the same result as in UpdateCursor, because
            // HitTestHandle already returns false outside crop editing.
            if (!(this.IsCropEditing && this.HitTestHandle(view, pt, out string key) && key != StringTable.GetString1123()) && this.IsOverPanHandle(view, pt))
            {
                this.activeView = view;
                this.dragged = false;
                this.dragOrigin = args.GetPosition(this.viewBorders[view]);
                this.dragMode = StringTable.GetString1138();
                this.viewBorders[view].CaptureMouse();
                this.SetStatusText(Localizer.Choose(StringTable.GetString1391(), StringTable.GetString1392()));
                args.Handled = true;
                return;
            }
        }

        // A crop handle hit with any button starts a handle drag with that handle's key.
        if (this.IsCropEditing && this.HitTestHandle(view, args.GetPosition(this.overlayCanvases[view]), out string annotationHandle))
        {
            this.BeginHandleDrag(view, args, annotationHandle);
            this.viewBorders[view].CaptureMouse();
            args.Handled = true;
            return;
        }

        if (this.IsCropEditing && button != System.Windows.Input.MouseButton.Right && this.activeTool != Tool.Wwwc && this.activeTool != Tool.Zoom
            && this.activeTool != Tool.Rot2d && this.activeTool != Tool.Length && this.activeTool != Tool.Ellipse)
        {
            Point pt = args.GetPosition(this.overlayCanvases[view]);

            this.activeView = view;
            this.dragged = false;
            this.dragOrigin = args.GetPosition(this.viewBorders[view]);

            // Within crop editing, Pan takes precedence over the overlay, and without the overlay
            // a separate mode string is used.
            if (this.activeTool == Tool.Pan)
            {
                this.dragMode = StringTable.GetString1393();
            }
            else if (this.IsOverlayOn && this.IsOverHandle(view, pt))
            {
                this.dragMode = StringTable.GetString1138();
            }
            else if (this.IsOverlayOn)
            {
                this.dragMode = StringTable.GetString1394();
            }
            else
            {
                this.dragMode = StringTable.GetString1395();
            }

            this.viewBorders[view].CaptureMouse();

            // In crosshair mode, the crosshair moves to the press point at once, so a click
            // without any movement still repositions it.
            if (this.dragMode == StringTable.GetString1394())
            {
                this.DragCrosshair(view, pt);
                this.AlignCursorToTarget(view);
            }

            args.Handled = true;
            return;
        }

        // The measuring tools are reached when no handle is hit and the branch above was skipped
        // for the active tool or button.
        if (this.activeTool == Tool.Length && this.ellipseReady && button == System.Windows.Input.MouseButton.Left)
        {
            this.BeginMeasureLine(view, args);
            args.Handled = true;
            return;
        }

        if (this.activeTool == Tool.Ellipse && button == System.Windows.Input.MouseButton.Left)
        {
            // The Ellipse tool without ellipseReady only shows a status message; no mode is set
            // and the mouse is not captured.
            if (!this.ellipseReady)
            {
                this.SetStatusText(Localizer.Choose(StringTable.GetString1397(), StringTable.GetString1398()));
                args.Handled = true;
                return;
            }

            this.BeginRectangleSelection(view, args);
            args.Handled = true;
            return;
        }

        this.activeView = view;
        this.dragged = false;
        this.dragOrigin = args.GetPosition(this.viewBorders[view]);

        // The right button selects the window/level mode whatever tool is active.
        if (button == System.Windows.Input.MouseButton.Right || this.activeTool == Tool.Wwwc)
        {
            this.dragMode = StringTable.GetString1399();
        }
        else if (this.activeTool == Tool.Zoom)
        {
            this.dragMode = StringTable.GetString1147();
        }
        else if (this.activeTool == Tool.Rot2d)
        {
            this.dragMode = StringTable.GetString1155();
        }
        else if (this.IsOverlayOn)
        {
            this.dragMode = this.IsOverHandle(view, args.GetPosition(this.overlayCanvases[view])) ? StringTable.GetString1138() : StringTable.GetString1394();
            if (this.dragMode == StringTable.GetString1394())
            {
                this.DragCrosshair(view, args.GetPosition(this.overlayCanvases[view]));
                this.AlignCursorToTarget(view);
            }
        }
        else if (this.activeTool == Tool.Crosshair)
        {
            Point pt = args.GetPosition(this.overlayCanvases[view]);
            this.dragMode = this.IsOverHandle(view, pt) ? StringTable.GetString1138() : StringTable.GetString1394();
            if (this.dragMode == StringTable.GetString1394())
            {
                this.DragCrosshair(view, pt);
                this.AlignCursorToTarget(view);
            }
        }
        else if (this.isComparing)
        {
            this.dragMode = StringTable.GetString1388();
        }
        else if (this.currentPhase != RegPhase.Compare)
        {
            this.dragMode = StringTable.GetString1396();
        }
        else
        {
            this.dragMode = StringTable.GetString1388();
        }

        this.viewBorders[view].CaptureMouse();

        // One mode, and zoom during comparison, switch all three panes to fast scaling; zoom,
        // middle-button and rotate modes switch only this pane, and other modes leave scaling as
        // it is.
        if (this.dragMode == StringTable.GetString1396() || (this.dragMode == StringTable.GetString1147() && this.isComparing))
        {
            for (int i = 0; i < 3; i++) this.SetImageScaling(i, true);
        }
        else if (this.dragMode == StringTable.GetString1147() || this.dragMode == StringTable.GetString1388() || this.dragMode == StringTable.GetString1155())
        {
            this.SetImageScaling(view, true);
        }

        args.Handled = true;
    }

    /// <summary>Switch the scaling mode on a pane's images.
    /// true = fast linear scaling while interacting; false = high-quality
    /// scaling at rest.</summary>
    private void SetImageScaling(int index, bool interactive)
    {
        BitmapScalingMode mode = interactive
            ? BitmapScalingMode.Linear
            : BitmapScalingMode.HighQuality;

        // A pane whose image element is missing is skipped.
        if (this.primaryImages[index] != null)
        {
            RenderOptions.SetBitmapScalingMode(this.primaryImages[index], mode);
        }

        if (this.secondaryImages[index] != null)
        {
            RenderOptions.SetBitmapScalingMode(this.secondaryImages[index], mode);
        }
    }
}
