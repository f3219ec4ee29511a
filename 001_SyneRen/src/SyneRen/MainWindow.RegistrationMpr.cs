/*
 * Drives the crop box, corner handles, sliders and tool choice of a three-view slicing window that
 * shows Volume with movingVolume overlaid. Crop bounds are set on Volume around the cursor, and
 * UpdateCropBox maps that box through VolumeToWorld into the box handed to movingVolume. Views are
 * indexed 0 to 2, and per-view arrays (images, canvases, handle ellipses, pan offsets, flips, view
 * origins) are read and written by that index. Handles are first sized from each view's slice
 * bounds, and ArrangeHandleGroups can then even out their sizes along shared volume axes. Sliders
 * are wired to small handler objects that keep a back-reference to this window, and flags such as
 * isUpdatingSliders and isSyncingWindowSliders are raised around programmatic slider writes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen;

internal partial class RegistrationMprWindow
{
    /// <summary>
    /// The crop bounds are set to half of each axis's crop-fraction-scaled size around the cursor, with a
    /// minimum of 2 units. For example, a 0.5 fraction times 200 voxels gives ±50. UpdateCropBox then
    /// passes the result on to the moving volume.
    /// </summary>
    private void ResetViewport()
    {
        // ResetToCropCenter is called before the cursor is read, so the new box is built around
        // the cursor it leaves.
        ResetToCropCenter();
        double halfX = Math.Max(2.0, CropFractionX * Volume.VoxelCountX / 2.0);
        double halfY = Math.Max(2.0, CropFractionY * Volume.VoxelCountY / 2.0);
        double halfZ = Math.Max(2.0, CropFractionZ * Volume.VoxelCountZ / 2.0);
        // With cursor X at 100 and half size 50, the crop runs from 50 to 150. Bounds are not
        // clamped here, so they may reach past the volume edges. The 2.0 minimum keeps the box at
        // least 4 voxels wide even at a zero fraction.
        Volume.SetCrop(CursorX - halfX, CursorX + halfX, CursorY - halfY, CursorY + halfY, CursorZ - halfZ, CursorZ + halfZ);
        UpdateCropBox();
        // Pan offsets of all three views are zeroed so each view is recentred along with the new
        // crop.
        for (int i = 0; i < 3; i++)
        {
            panOffsetsX[i] = 0.0;
            panOffsetsY[i] = 0.0;
        }

    }

    /// <summary>
    /// Turns Volume's voxel-space crop into an axis-aligned box for movingVolume. It does nothing
    /// when either volume is null or cropping is off, so movingVolume keeps its previous crop in
    /// those cases.
    /// </summary>
    private void UpdateCropBox()
    {
        if (Volume == null || movingVolume == null || !Volume.CropEnabled)
            return;
        // Starting at positive and negative infinity lets the first transformed corner set every
        // bound.
        double minX = double.PositiveInfinity;
        double minY = double.PositiveInfinity;
        double minZ = double.PositiveInfinity;
        double maxX = double.NegativeInfinity;
        double maxY = double.NegativeInfinity;
        double maxZ = double.NegativeInfinity;
        double[] cornersX = new double[2] { Volume.CropMinX, Volume.CropMaxX };
        double[] cornersY = new double[2] { Volume.CropMinY, Volume.CropMaxY };
        double[] cornersZ = new double[2] { Volume.CropMinZ, Volume.CropMaxZ };
        // The three nested loops visit all 2 x 2 x 2 = 8 corners. Taking the minimum and maximum
        // over all of them keeps the result enclosing the box even when the mapping swaps or flips
        // axes.
        double[] array4 = cornersX;
        foreach (double voxelX in array4)
        {
            double[] array5 = cornersY;
            foreach (double voxelY in array5)
            {
                double[] array6 = cornersZ;
                foreach (double voxelZ in array6)
                {
                    VolumeToWorld(voxelX, voxelY, voxelZ, out double worldX, out double worldY, out double worldZ);
                    if (worldX < minX)
                        minX = worldX;
                    if (worldX > maxX)
                        maxX = worldX;
                    if (worldY < minY)
                        minY = worldY;
                    if (worldY > maxY)
                        maxY = worldY;
                    if (worldZ < minZ)
                        minZ = worldZ;
                    if (worldZ > maxZ)
                        maxZ = worldZ;
                }
            }
        }

        // If VolumeToWorld negated X, corners at 50 and 150 would map to -50 and -150, and the
        // loop above would still yield -150 to -50.
        movingVolume.SetCrop(minX, maxX, minY, maxY, minZ, maxZ);
    }

    /// <summary>
    /// Pulls the cursor back inside the crop on each axis and has no effect when cropping is off.
    /// Math.Clamp throws when its minimum exceeds its maximum, so each crop minimum must not exceed
    /// its maximum.
    /// </summary>
    private void ClampCropCenter()
    {
        if (!Volume.CropEnabled)
            return;
        CursorX = Math.Clamp(CursorX, Volume.CropMinX, Volume.CropMaxX);
        CursorY = Math.Clamp(CursorY, Volume.CropMinY, Volume.CropMaxY);
        CursorZ = Math.Clamp(CursorZ, Volume.CropMinZ, Volume.CropMaxZ);
    }

    /// <summary>
    /// Ends any drag in progress. It releases mouse capture held by any corner handle, cursor
    /// rectangle or view border in all three views, clears the active view and hover state, then
    /// redraws. Exceptions from releasing capture are swallowed, so the reset and redraw still run.
    /// </summary>
    private void RefreshViewState(int idx)
    {
        int i;
        int j;
        try
        {
            for (i = 0; i < 3; i++)
            {
                for (j = 0; j < 4; j++)
                {
                    if (handleEllipses[i, j] != null && handleEllipses[i, j].IsMouseCaptured)
                    {
                        handleEllipses[i, j].ReleaseMouseCapture();
                    }
                }

                if (CursorRectangles[i] != null && CursorRectangles[i].IsMouseCaptured)
                {
                    CursorRectangles[i].ReleaseMouseCapture();
                }

                if (viewBorders[i] != null && viewBorders[i].IsMouseCaptured)
                {
                    viewBorders[i].ReleaseMouseCapture();
                }
            }
        }
        catch
        {
        }

        // The hover value is read before it is overwritten below. When it matched that
        // string-table entry, the cursor position is reapplied; otherwise the three views are only
        // refreshed.
        bool flag = hoverHandle == StringTable.GetString1123();
        ActiveViewIndex = -1;
        hoverHandle = StringTable.GetString15();
        int k;
        if (flag)
        {
            ApplyCursorPosition();
        }
        else
        {
            for (k = 0; k < 3; k++)
            {
                RefreshView(k);
            }
        }

        // Handles are laid out again in every view after either path.
        for (int l = 0; l < 3; l++)
        {
            LayoutPlaneHandles(l);
        }

        // The status shows the average crop fraction as a percentage, so 0.5 gives 50 in the
        // table's number format. Localizer.Choose picks between the two suffix variants.
        string text = StringTable.GetPercentLabelPrefix() + (CropFractionAverage * 100.0).ToString(StringTable.GetString171()) + StringTable.GetPercentLabelSuffix();
        string text2 = StringTable.GetPercentLabelPrefix() + (CropFractionAverage * 100.0).ToString(StringTable.GetString171()) + StringTable.GetPercentLabelSuffixAlt();
        SetStatusText(Localizer.Choose(text, text2));
    }

    /// <summary>
    /// Counter-scales the cursor rectangle and handles by 1 / zoomScale, so a zoom of 2 gives
    /// 7-unit ellipses with 0.75 stroke and a 1.25 rectangle stroke. This keeps their on-screen
    /// size steady when the overlay is magnified by zoomScale. A zoom at or below 1e-6 uses factor
    /// 1 to avoid dividing by zero.
    /// </summary>
    private void ScaleHandles(int idx)
    {
        double num = ((zoomScale > 1E-06) ? (1.0 / zoomScale) : 1.0);
        if (CursorRectangles[idx] != null)
        {
            CursorRectangles[idx].StrokeThickness = 2.5 * num;
        }

        for (int i = 0; i < 4; i++)
        {
            Ellipse ellipse = handleEllipses[idx, i];
            if (ellipse != null)
            {
                ellipse.Width = (ellipse.Height = 14.0 * num);
                ellipse.StrokeThickness = 1.5 * num;
            }
        }
    }

    /// <summary>
    /// Shows or hides the crop rectangle and its four corner ellipses according to IsCropEditing.
    /// When they are shown, it sizes them from ComputeSliceBounds, which returns a centre (px, py)
    /// and size (pw, ph). The view is skipped if its rectangle or canvas is missing.
    /// </summary>
    private void LayoutPlaneHandles(int idx)
    {
        Rectangle rectangle = CursorRectangles[idx];
        Canvas canvas = overlayCanvases[idx];
        if (rectangle == null || canvas == null)
        {
            return;
        }

        bool showHandles = IsCropEditing;
        rectangle.Visibility = (showHandles ? Visibility.Visible : Visibility.Collapsed);
        for (int i = 0; i < 4; i++)
        {
            if (handleEllipses[idx, i] != null)
            {
                handleEllipses[idx, i].Visibility = (showHandles ? Visibility.Visible : Visibility.Collapsed);
            }
        }

        if (!showHandles)
        {
            return;
        }

        // Scaling comes before placement because the ellipse offsets below use the new Width and
        // Height.
        ScaleHandles(idx);
        // The 1.0 minimum guards against a zero size before the view border has been laid out.
        double width = Math.Max(1.0, viewBorders[idx].ActualWidth);
        double height = Math.Max(1.0, viewBorders[idx].ActualHeight);
        EnsureCenter();
        ComputeSliceBounds(idx, width, height, out var px, out var py, out var pw, out var ph);
        Canvas.SetLeft(rectangle, px - pw / 2.0);
        Canvas.SetTop(rectangle, py - ph / 2.0);
        rectangle.Width = pw;
        rectangle.Height = ph;
        // Corner order is top-left, top-right, bottom-left, bottom-right, and handle index j maps
        // to that corner here and in PlaceHandleGroup. Each ellipse is offset by half its size so
        // its centre sits on the corner.
        double[] cornersX = new double[4]
        {
            px - pw / 2.0,
            px + pw / 2.0,
            px - pw / 2.0,
            px + pw / 2.0
        };
        double[] cornersY = new double[4]
        {
            py - ph / 2.0,
            py - ph / 2.0,
            py + ph / 2.0,
            py + ph / 2.0
        };
        for (int j = 0; j < 4; j++)
        {
            Ellipse ellipse = handleEllipses[idx, j];
            if (ellipse != null)
            {
                Canvas.SetLeft(ellipse, cornersX[j] - ellipse.Width / 2.0);
                Canvas.SetTop(ellipse, cornersY[j] - ellipse.Height / 2.0);
                // Handles at Z-index 200 sit above the rectangle at 150, so they are drawn on top
                // and hit first.
                Panel.SetZIndex(ellipse, 200);
            }
        }

        Panel.SetZIndex(rectangle, 150);
    }

    /// <summary>
    /// Makes the three rectangles agree on each volume axis. Each view's width is credited to the
    /// axis its u direction mostly follows, and its height to the axis of v. Sizes are averaged per
    /// axis, and each rectangle is placed again around its current centre with those averages. If
    /// view 0 is 100 wide along X and view 2 is 120 wide along X, both become 110. It returns early
    /// when not editing or when any rectangle is missing.
    /// </summary>
    private void ArrangeHandleGroups()
    {
        if (!IsCropEditing)
        {
            return;
        }

        double[] widths = new double[3];
        double[] heights = new double[3];
        double[] centersX = new double[3];
        double[] centersY = new double[3];
        for (int i = 0; i < 3; i++)
        {
            if (CursorRectangles[i] == null)
            {
                return;
            }

            widths[i] = CursorRectangles[i].Width;
            heights[i] = CursorRectangles[i].Height;
            // The centre is recovered from Canvas Left and Top. A rectangle that was never placed
            // has NaN there, so its centre falls back to 0.
            centersX[i] = Canvas.GetLeft(CursorRectangles[i]) + widths[i] / 2.0;
            centersY[i] = Canvas.GetTop(CursorRectangles[i]) + heights[i] / 2.0;
            if (double.IsNaN(centersX[i]))
            {
                centersX[i] = 0.0;
            }

            if (double.IsNaN(centersY[i]))
            {
                centersY[i] = 0.0;
            }
        }

        double[] axisSizeSums = new double[3];
        int[] axisCounts = new int[3];
        int[] uAxes = new int[3];
        int[] vAxes = new int[3];
        for (int j = 0; j < 3; j++)
        {
            // DominantAxis results index the three-slot arrays, so they must lie in 0 to 2.
            GetPlaneAxes(j, out var _, out var _, out var _, out var ux, out var uy, out var uz, out var vx, out var vy, out var vz);
            uAxes[j] = DominantAxis(ux, uy, uz);
            vAxes[j] = DominantAxis(vx, vy, vz);
            axisSizeSums[uAxes[j]] += widths[j];
            axisCounts[uAxes[j]]++;
            axisSizeSums[vAxes[j]] += heights[j];
            axisCounts[vAxes[j]]++;
        }

        for (int k = 0; k < 3; k++)
        {
            // Math.Max(1, count) avoids dividing by zero for an axis no view maps to. That axis
            // gets size 0, which PlaceHandleGroup raises to 24.
            PlaceHandleGroup(k, centersX[k], centersY[k], axisSizeSums[uAxes[k]] / Math.Max(1, axisCounts[uAxes[k]]), axisSizeSums[vAxes[k]] / Math.Max(1, axisCounts[vAxes[k]]));
        }
    }

    /// <summary>
    /// Sizes below 24 are raised to 24, so the four corners cannot collapse onto one point. Corner
    /// order matches LayoutPlaneHandles, but this method neither rescales handles nor changes
    /// Z-order.
    /// </summary>
    private void PlaceHandleGroup(int idx, double cx, double cy, double width, double height)
    {
        width = Math.Max(24.0, width);
        height = Math.Max(24.0, height);
        Rectangle rectangle = CursorRectangles[idx];
        if (rectangle == null)
        {
            return;
        }

        Canvas.SetLeft(rectangle, cx - width / 2.0);
        Canvas.SetTop(rectangle, cy - height / 2.0);
        rectangle.Width = width;
        rectangle.Height = height;
        double[] array = new double[4]
        {
            cx - width / 2.0,
            cx + width / 2.0,
            cx - width / 2.0,
            cx + width / 2.0
        };
        double[] array2 = new double[4]
        {
            cy - height / 2.0,
            cy - height / 2.0,
            cy + height / 2.0,
            cy + height / 2.0
        };
        for (int i = 0; i < 4; i++)
        {
            Ellipse ellipse = handleEllipses[idx, i];
            if (ellipse != null)
            {
                Canvas.SetLeft(ellipse, array[i] - ellipse.Width / 2.0);
                Canvas.SetTop(ellipse, array2[i] - ellipse.Height / 2.0);
            }
        }
    }

    /// <summary>
    /// Builds a hidden vertical slider over -1000 to 3000. Its starting value is movingWindowLevel
    /// when bullets is true and fixedWindowLevel otherwise, and the same flag picks the tooltip.
    /// IsDirectionReversed puts the minimum at the top of the track. The handler keeps the window,
    /// index and slider, and receives ValueChanged.
    /// </summary>
    private Slider CreateWindowSlider(int idx, bool bullets)
    {
        SliderValueHandler handler = new SliderValueHandler();
        handler.Window = this;
        handler.IsSecondary = bullets;
        handler.SliderIndex = idx;
        Slider slider = new Slider
        {
            Orientation = Orientation.Vertical,
            Width = 12.0,
            Minimum = -1000.0,
            Maximum = 3000.0,
            Value = (handler.IsSecondary ? movingWindowLevel : fixedWindowLevel),
            Visibility = Visibility.Collapsed,
            IsDirectionReversed = true,
            ToolTip = (handler.IsSecondary ? Localizer.Choose(StringTable.GetWidthSliderTooltip(), StringTable.GetWidthSliderTooltipAlt()) : Localizer.Choose(StringTable.GetLevelSliderTooltip(), StringTable.GetLevelSliderTooltipAlt()))
        };
        handler.ValueSlider = slider;
        handler.ValueSlider.ValueChanged += handler.OnSliderValueChanged;
        return handler.ValueSlider;
    }

    /// <summary>
    /// Copies the two levels into every window slider that exists. Setting Value raises
    /// ValueChanged, so isSyncingWindowSliders is raised across the writes. The finally block
    /// clears it even if a handler throws.
    /// </summary>
    private void SyncWindowSliders()
    {
        isSyncingWindowSliders = true;
        try
        {
            for (int i = 0; i < 3; i++)
            {
                if (sliceSliders[i] != null)
                {
                    sliceSliders[i].Value = fixedWindowLevel;
                }

                if (offsetSliders[i] != null)
                {
                    offsetSliders[i].Value = movingWindowLevel;
                }
            }
        }
        finally
        {
            isSyncingWindowSliders = false;
        }
    }

    /// <summary>
    /// Sets visibility on all window sliders. When they are turned on, their values are resynced so
    /// they match level changes made while hidden.
    /// </summary>
    private void SetWindowSlidersVisible(bool on)
    {
        windowSlidersVisible = on;
        for (int i = 0; i < 3; i++)
        {
            if (sliceSliders[i] != null)
            {
                sliceSliders[i].Visibility = (on ? Visibility.Visible : Visibility.Collapsed);
            }

            if (offsetSliders[i] != null)
            {
                offsetSliders[i].Visibility = (on ? Visibility.Visible : Visibility.Collapsed);
            }
        }

        if (on)
        {
            SyncWindowSliders();
        }
    }

    /// <summary>
    /// Applies flip, rotation, zoom and pan to one view, in that order. A ScaleTransform of -1
    /// flips an axis whose current flip differs from its default. The rotation is offsetValuesA
    /// degrees, the zoom is uniform, and the pan comes after zoom, so a pan of 10 moves 10 units at
    /// any zoom. Without a panel grid the transform goes on the primary image alone. With a grid it
    /// goes on the grid, and both images are reset to identity.
    /// </summary>
    private void ApplyPlaneTransform(int idx)
    {
        bool overlayRotateMoving = flipX[idx] != defaultFlipX[idx];
        bool overlayRotateReset = flipY[idx] != defaultFlipY[idx];
        Grid grid = panelGrids[idx];
        if (grid == null && primaryImages[idx] != null)
        {
            // A centre origin makes the flip, rotation and zoom pivot about the image centre.
            primaryImages[idx].RenderTransformOrigin = new Point(0.5, 0.5);
            TransformGroup transformGroup = new TransformGroup();
            transformGroup.Children.Add(new ScaleTransform(overlayRotateMoving ? (-1) : 1, overlayRotateReset ? (-1) : 1));
            transformGroup.Children.Add(new RotateTransform(offsetValuesA[idx]));
            transformGroup.Children.Add(new ScaleTransform(zoomScale, zoomScale));
            transformGroup.Children.Add(new TranslateTransform(panOffsetsX[idx], panOffsetsY[idx]));
            primaryImages[idx].RenderTransform = transformGroup;
            PositionAxisLabels(idx, viewBorders[idx]?.ActualWidth ?? 0.0, viewBorders[idx]?.ActualHeight ?? 0.0);
            return;
        }

        if (grid == null)
        {
            return;
        }

        TransformGroup transformGroup2 = new TransformGroup();
        transformGroup2.Children.Add(new ScaleTransform(overlayRotateMoving ? (-1) : 1, overlayRotateReset ? (-1) : 1));
        transformGroup2.Children.Add(new RotateTransform(offsetValuesA[idx]));
        transformGroup2.Children.Add(new ScaleTransform(zoomScale, zoomScale));
        transformGroup2.Children.Add(new TranslateTransform(panOffsetsX[idx], panOffsetsY[idx]));
        grid.RenderTransform = transformGroup2;
        if (secondaryImages[idx] != null)
        {
            secondaryImages[idx].RenderTransformOrigin = new Point(0.5, 0.5);
            secondaryImages[idx].RenderTransform = System.Windows.Media.Transform.Identity;
        }

        if (primaryImages[idx] != null)
        {
            primaryImages[idx].RenderTransform = System.Windows.Media.Transform.Identity;
        }

        // The grid path also updates label transforms and redraws the view, and while the crop is
        // being edited it lays out handles again. The image-only path only repositions axis
        // labels.
        UpdateLabelTransforms(idx);
        RefreshView(idx);
        if (IsCropEditing)
        {
            LayoutPlaneHandles(idx);
        }

        PositionAxisLabels(idx, viewBorders[idx]?.ActualWidth ?? 0.0, viewBorders[idx]?.ActualHeight ?? 0.0);
    }

    /// <summary>
    /// Counters the view transform for text. Each TextBlock gets inverse zoom, negated rotation and
    /// the same ±1 flips, about its centre, which is the reverse of ApplyPlaneTransform's order.
    /// Annotations of this view get labels placed with the same angle, flips and zoom at an offset
    /// of 8 / zoom, and their shape strokes rescaled. At zoom 4, text scales by 0.25 and the offset
    /// is 2.
    /// </summary>
    private void UpdateLabelTransforms(int idx)
    {
        if (lineCanvases[idx] == null)
        {
            return;
        }

        double angleDeg = offsetValuesA[idx];
        bool overlayRotateMoving = flipX[idx] != defaultFlipX[idx];
        bool overlayRotateReset = flipY[idx] != defaultFlipY[idx];
        double num = ((zoomScale > 1E-06) ? (1.0 / zoomScale) : 1.0);
        foreach (object child in lineCanvases[idx].Children)
        {
            if (child is TextBlock textBlock)
            {
                TransformGroup transformGroup = new TransformGroup();
                transformGroup.Children.Add(new ScaleTransform(num, num));
                transformGroup.Children.Add(new RotateTransform(0.0 - angleDeg));
                transformGroup.Children.Add(new ScaleTransform(overlayRotateMoving ? (-1) : 1, overlayRotateReset ? (-1) : 1));
                textBlock.RenderTransform = transformGroup;
                textBlock.RenderTransformOrigin = new Point(0.5, 0.5);
            }
        }

        // Two passes run over registrationPoints, with labels first and strokes second. Each pass
        // touches only annotations whose ViewIndex matches this view.
        foreach (AnnotationState annotation in registrationPoints)
        {
            if (annotation.ViewIndex == idx)
            {
                LabelPlacement.PlaceLabels(annotation.Children, angleDeg, overlayRotateMoving, overlayRotateReset, zoomScale, 8.0 * num);
            }
        }

        foreach (AnnotationState annotation2 in registrationPoints)
        {
            if (annotation2.ViewIndex != idx)
            {
                continue;
            }

            foreach (UIElement element in annotation2.Children)
            {
                if (element is Shape shape)
                {
                    StrokeScaler.ApplyStrokeScale(shape, zoomScale);
                }
            }
        }
    }

    /// <summary>
    /// Cross-fades the two images. panelCenters[idx] is the overlay opacity and the primary image
    /// gets the rest, so 0.3 gives 0.7 primary and 0.3 overlay. A null bitmap clears that image's
    /// Source.
    /// </summary>
    private void SetPlaneImages(int idx, WriteableBitmap? bmp, WriteableBitmap? overlayBmp)
    {
        if (primaryImages[idx] != null)
        {
            primaryImages[idx].Source = bmp;
            primaryImages[idx].Opacity = 1.0 - panelCenters[idx];
        }

        if (secondaryImages[idx] != null)
        {
            secondaryImages[idx].Source = overlayBmp;
            secondaryImages[idx].Opacity = panelCenters[idx];
        }
    }

    /// <summary>
    /// Each view's slider moves along one volume axis: view 0 along Z, view 1 along X, view 2 along
    /// Y. The range is 0 to the voxel count minus one, with a maximum of at least 1, and the slider
    /// starts at the cursor's coordinate on that axis. Views 1 and 2 are always reversed, while
    /// view 0 is reversed only when flipAxialSlider is false. IsMoveToPointEnabled lets a track
    /// click jump straight to that point.
    /// </summary>
    private Slider CreateSliceSlider(int idx)
    {
        SliceSliderHandler handler = new SliceSliderHandler();
        handler.Window = this;
        handler.ViewIndex = idx;
        double num = ((handler.ViewIndex == 0) ? Math.Max(1, Volume.VoxelCountZ - 1) : ((handler.ViewIndex == 1) ? Math.Max(1, Volume.VoxelCountX - 1) : Math.Max(1, Volume.VoxelCountY - 1)));
        double num2 = ((handler.ViewIndex == 0) ? CursorZ : ((handler.ViewIndex == 1) ? CursorX : CursorY));
        bool isDirectionReversed = handler.ViewIndex != 0 || !flipAxialSlider;
        Slider slider = new Slider
        {
            Orientation = Orientation.Vertical,
            Width = 14.0,
            Minimum = 0.0,
            Maximum = num,
            Value = num2,
            IsDirectionReversed = isDirectionReversed,
            IsMoveToPointEnabled = true,
            ToolTip = ((handler.ViewIndex == 0) ? Localizer.Choose(StringTable.GetZSliderTooltip(), StringTable.GetZSliderTooltipAlt()) : ((handler.ViewIndex == 1) ? Localizer.Choose(StringTable.GetXSliderTooltip(), StringTable.GetXSliderTooltipAlt()) : Localizer.Choose(StringTable.GetYSliderTooltip(), StringTable.GetYSliderTooltipAlt())))
        };
        handler.TrackSlider = slider;
        handler.TrackSlider.ValueChanged += handler.OnSliderChanged;
        handler.TrackSlider.PreviewMouseLeftButtonDown += handler.OnTrackMouseDown;
        handler.TrackSlider.PreviewMouseLeftButtonUp += handler.OnTrackMouseUp;
        handler.TrackSlider.LostMouseCapture += handler.OnTrackMouseLeave;
        return handler.TrackSlider;
    }

    /// <summary>
    /// Creates one 160 ms DispatcherTimer on first use and restarts it on each call, so Tick fires
    /// only 160 ms after the latest call. Removing the handler before adding it keeps a single
    /// subscription.
    /// </summary>
    private void StartDebounceTimer()
    {
        if (animationTimer == null)
        {
            animationTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(160.0)
            };
        }

        animationTimer.Stop();
        animationTimer.Tick -= OnCropDebounceElapsed;
        animationTimer.Tick += OnCropDebounceElapsed;
        animationTimer.Start();
    }

    /// <summary>
    /// Acts once per burst. It stops the timer and, if isRotationActive is still set and
    /// isOpacityActive is not, clears the flag and calls RefreshViews(true). Moves at 0, 100 and
    /// 200 ms lead to one refresh at about 360 ms.
    /// </summary>
    private void OnCropDebounceElapsed(object? _, EventArgs __)
    {
        animationTimer?.Stop();
        if (isOpacityActive || !isRotationActive)
        {
            return;
        }

        isRotationActive = false;
        RefreshViews(true);
    }

    /// <summary>
    /// Moves the cursor along the axis of view idx (0 Z, 1 X, 2 Y) and stores it in that view's
    /// origin. The cursor is clamped to the crop when cropping is enabled and to the volume
    /// otherwise. It also sets isRotationActive and, unless isOpacityActive is set, starts the
    /// debounce so RefreshViews follows once moves stop.
    /// </summary>
    private void MoveCursor(int idx, double value)
    {
        isRotationActive = true;
        if (!isOpacityActive)
        {
            StartDebounceTimer();
        }

        isUpdatingSliders = true;
        // With cropping off and 200 slices on Z, a value of 250 is clamped to 199.
        double minZ = (Volume.CropEnabled ? Volume.CropMinZ : 0.0);
        double maxZ = (Volume.CropEnabled ? Volume.CropMaxZ : (Volume.VoxelCountZ - 1));
        double minX = (Volume.CropEnabled ? Volume.CropMinX : 0.0);
        double maxX = (Volume.CropEnabled ? Volume.CropMaxX : (Volume.VoxelCountX - 1));
        double minY = (Volume.CropEnabled ? Volume.CropMinY : 0.0);
        double maxY = (Volume.CropEnabled ? Volume.CropMaxY : (Volume.VoxelCountY - 1));
        if (idx == 0)
        {
            CursorZ = Math.Clamp(value, minZ, maxZ);
            ViewOriginsZ[idx] = CursorZ;
        }
        else if (idx == 1)
        {
            CursorX = Math.Clamp(value, minX, maxX);
            ViewOriginsX[idx] = CursorX;
        }
        else
        {
            CursorY = Math.Clamp(value, minY, maxY);
            ViewOriginsY[idx] = CursorY;
        }

        // The moved view is rendered and refreshed. Each other view is rendered again only when
        // the cursor lies at least 0.35 off its plane; otherwise it is just refreshed.
        isUpdatingSliders = false;
        RenderView(idx);
        for (int i = 0; i < 3; i++)
        {
            if (i == idx)
            {
                RefreshView(i);
            }
            else
            {
                // The cross product of the plane's in-plane axes u and v gives its normal. distance
                // is the cursor's distance from this view's origin along that normal. For example,
                // with normal (0,0,1), cursor Z 10 and origin Z 9.5, the distance is 0.5.
                GetPlaneAxes(i, out double _, out double _, out double _, out var ux, out var uy, out var uz, out var vx, out var vy, out var vz);
                double normalX = uy * vz - uz * vy;
                double normalY = uz * vx - ux * vz;
                double normalZ = ux * vy - uy * vx;
                double distance = (CursorX - ViewOriginsX[i]) * normalX + (CursorY - ViewOriginsY[i]) * normalY + (CursorZ - ViewOriginsZ[i]) * normalZ;
                if (Math.Abs(distance) >= 0.35)
                {
                    // The origin moves along the normal by the distance so its plane passes near
                    // the cursor, then it is clamped to the volume, not the crop. In the example
                    // above, origin Z becomes 9.5 + 0.5 = 10. Math.Max(0, ...) keeps the upper
                    // bound non-negative so Clamp cannot throw.
                    ViewOriginsX[i] = Math.Clamp(ViewOriginsX[i] + normalX * distance, 0.0, Math.Max(0, Volume.VoxelCountX - 1));
                    ViewOriginsY[i] = Math.Clamp(ViewOriginsY[i] + normalY * distance, 0.0, Math.Max(0, Volume.VoxelCountY - 1));
                    ViewOriginsZ[i] = Math.Clamp(ViewOriginsZ[i] + normalZ * distance, 0.0, Math.Max(0, Volume.VoxelCountZ - 1));
                    RenderView(i);
                }

                RefreshView(i);
            }
        }

        // The status shows the view title and cursor X, Y and Z in the table's number format, with
        // Localizer.Choose picking the variant.
        string format = StringTable.GetString171();
        string text = StringTable.GetSliceStatusPrefix() + panelTitles[idx] + StringTable.GetTitleSeparator() + CursorX.ToString(format) + StringTable.GetCoordinateSeparator() + CursorY.ToString(format) + StringTable.GetCoordinateSeparator() + CursorZ.ToString(format) + StringTable.GetString153();
        string sessionLogMessage = StringTable.GetSliceStatusPrefixAlt() + panelTitles[idx] + StringTable.GetTitleSeparator() + CursorX.ToString(format) + StringTable.GetCoordinateSeparator() + CursorY.ToString(format) + StringTable.GetCoordinateSeparator() + CursorZ.ToString(format) + StringTable.GetString153();
        SetStatusText(Localizer.Choose(text, sessionLogMessage));
    }

    /// <summary>
    /// Pushes the cursor into rotationSliders 0 (Z), 1 (X) and 2 (Y). Maximum is reset to the voxel
    /// count minus one (at least 1) before Value, so Value is not coerced against the old range.
    /// isUpdatingSliders is raised for the duration and cleared in finally.
    /// </summary>
    private void SyncSliceSliders()
    {
        isUpdatingSliders = true;
        try
        {
            if (rotationSliders[0] != null)
            {
                rotationSliders[0].Maximum = Math.Max(1, Volume.VoxelCountZ - 1);
                rotationSliders[0].Value = Math.Clamp(CursorZ, 0.0, rotationSliders[0].Maximum);
            }

            if (rotationSliders[1] != null)
            {
                rotationSliders[1].Maximum = Math.Max(1, Volume.VoxelCountX - 1);
                rotationSliders[1].Value = Math.Clamp(CursorX, 0.0, rotationSliders[1].Maximum);
            }

            if (rotationSliders[2] != null)
            {
                rotationSliders[2].Maximum = Math.Max(1, Volume.VoxelCountY - 1);
                rotationSliders[2].Value = Math.Clamp(CursorY, 0.0, rotationSliders[2].Maximum);
            }
        }
        finally
        {
            isUpdatingSliders = false;
        }
    }

    /// <summary>
    /// Clears the selection for any tool but Select and highlights toolbar buttons by activeTool,
    /// with Pan and Align sharing one button. FooterPanel is shown only for PolEdit or PolBrush.
    /// The crosshair and rectangle selection are cleared for any tool but Ellipse, and the tool
    /// colour is applied last.
    /// </summary>
    private void UpdateToolState()
    {
        if (activeTool != Tool.Select)
        {
            ClearSelection();
        }

        ApplyButtonHighlight(ZoomOutButton, activeTool == Tool.Select);
        ApplyButtonHighlight(ZoomInButton, activeTool == Tool.Pan || activeTool == Tool.Align);
        ApplyButtonHighlight(TiltDownButton, activeTool == Tool.Zoom);
        ApplyButtonHighlight(PanButton, activeTool == Tool.Rot2d);
        ApplyButtonHighlight(SliceUpButton, activeTool == Tool.Wwwc);
        ApplyButtonHighlight(FitButton, activeTool == Tool.Length);
        ApplyButtonHighlight(FullscreenButton, activeTool == Tool.Ellipse);
        if (FooterPanel != null)
        {
            StackPanel stackPanel = FooterPanel;
            Tool tool = activeTool;
            Visibility visibility = ((tool == Tool.PolEdit || tool == Tool.PolBrush) ? Visibility.Visible : Visibility.Collapsed);
            stackPanel.Visibility = visibility;
        }

        if (activeTool != Tool.Ellipse)
        {
            ClearCrosshair();
            RemoveRectangleSelection();
        }

        ApplyToolColor();
    }

    /// <summary>
    /// Works only when ColorStore.PerTool is on, and uses the tool's enum name as the lookup key.
    /// When no colour is stored, the swatch is left unchanged.
    /// </summary>
    private void ApplyToolColor()
    {
        if (!ColorStore.PerTool)
        {
            return;
        }

        Color? color = ColorStore.GetToolColor(activeTool.ToString());
        if (color.HasValue)
        {
            SwatchColor = color.Value;
            if (ColorSwatch != null)
            {
                ColorSwatch.Fill = new SolidColorBrush(SwatchColor);
            }
        }
    }

    /// <summary>
    /// While the crop is being edited, a button whose tag is neither the select nor the pan tag is
    /// refused with a status message and the tool is unchanged. Otherwise the button's Tag maps to
    /// a tool, and an unknown tag falls back to Select. Window sliders are shown only for Wwwc,
    /// then the tool state is updated and a hint for the tool is shown.
    /// </summary>
    private void OnToolButtonClick(object sender, RoutedEventArgs _)
    {
        if (IsCropEditing)
        {
            if (sender is Button btn)
            {
                string? tg = btn.Tag as string;
                if (tg != StringTable.GetSelectTag() && tg != StringTable.GetPanTag())
                {
                    SetStatusText(Localizer.Choose(StringTable.GetToolLockedMessage(), StringTable.GetToolLockedMessageAlt()));
                    return;
                }
            }
        }

        if (sender is Button button && button.Tag is string text && text != null)
        {
            activeTool = text switch
            {
                _ when text == StringTable.GetSelectTag() => Tool.Select,
                _ when text == StringTable.GetWindowTag() => Tool.Wwwc,
                _ when text == StringTable.GetZoomTag() => Tool.Zoom,
                _ when text == StringTable.GetRotateTag() => Tool.Rot2d,
                _ when text == StringTable.GetPanTag() => Tool.Pan,
                _ when text == StringTable.GetLengthTag() => Tool.Length,
                _ when text == StringTable.GetEllipseTag() => Tool.Ellipse,
                _ => Tool.Select,
            };
            SetWindowSlidersVisible(activeTool == Tool.Wwwc);
            UpdateToolState();
            if (activeTool == Tool.Zoom)
            {
                SetStatusText(Localizer.Choose(StringTable.GetZoomToolHint(), StringTable.GetZoomToolHintAlt()));
            }
            else if (activeTool == Tool.Rot2d)
            {
                SetStatusText(Localizer.Choose(StringTable.GetRotateToolHint(), StringTable.GetRotateToolHintAlt()));
            }
            else if (activeTool == Tool.Wwwc)
            {
                SetStatusText(Localizer.Choose(StringTable.GetWindowToolHint(), StringTable.GetWindowToolHintAlt()));
            }
            else if (activeTool == Tool.Select)
            {
                SetStatusText(Localizer.Choose(StringTable.GetSelectToolHint(), StringTable.GetSelectTag()));
            }
            else if (activeTool == Tool.Pan)
            {
                SetStatusText(Localizer.Choose(StringTable.GetPanToolHint(), StringTable.GetPanToolHintAlt()));
            }
            else if (activeTool == Tool.Length)
            {
                SetStatusText(Localizer.Choose(StringTable.GetLengthToolHint(), StringTable.GetLengthToolHintAlt()));
            }
            else if (activeTool == Tool.Ellipse)
            {
                SetStatusText(Localizer.Choose(StringTable.GetEllipseToolHint(), StringTable.GetEllipseToolHintAlt()));
            }
        }
    }

    /// <summary>
    /// Sets isComparing. Turning it on forces the Pan tool, turning it off keeps the current tool,
    /// and the tool state is updated either way.
    /// </summary>
    private void SetPanMode(bool on)
    {
        isComparing = on;
        if (on)
        {
            activeTool = Tool.Pan;
        }

        UpdateToolState();
    }

    /// <summary>
    /// Outputs a box and returns whether it limits the view. During crop editing it gives a
    /// fraction-sized box around the centre and returns true. With cropping enabled it gives
    /// Volume's crop bounds and returns true. Otherwise it gives the same fraction box but returns
    /// true only if some fraction is below 0.995. Fractions of 1.0, 1.0 and 0.99 therefore return
    /// true, while all three at 0.996 return false.
    /// </summary>
    private bool GetWorldBounds(out double minX, out double maxX, out double minY, out double maxY, out double minZ, out double maxZ)
    {
        double halfX;
        double halfY;
        double halfZ;
        if (IsCropEditing)
        {
            EnsureCenter();
            double cropHalfX = Math.Max(2.0, CropFractionX * Volume.VoxelCountX / 2.0);
            double cropHalfY = Math.Max(2.0, CropFractionY * Volume.VoxelCountY / 2.0);
            double cropHalfZ = Math.Max(2.0, CropFractionZ * Volume.VoxelCountZ / 2.0);
            minX = CenterX - cropHalfX;
            maxX = CenterX + cropHalfX;
            minY = CenterY - cropHalfY;
            maxY = CenterY + cropHalfY;
            minZ = CenterZ - cropHalfZ;
            maxZ = CenterZ + cropHalfZ;
            return true;
        }

        if (Volume.CropEnabled)
        {
            minX = Volume.CropMinX;
            maxX = Volume.CropMaxX;
            minY = Volume.CropMinY;
            maxY = Volume.CropMaxY;
            minZ = Volume.CropMinZ;
            maxZ = Volume.CropMaxZ;
            return true;
        }

        EnsureCenter();
        halfX = Math.Max(2.0, CropFractionX * Volume.VoxelCountX / 2.0);
        halfY = Math.Max(2.0, CropFractionY * Volume.VoxelCountY / 2.0);
        halfZ = Math.Max(2.0, CropFractionZ * Volume.VoxelCountZ / 2.0);
        minX = CenterX - halfX;
        maxX = CenterX + halfX;
        minY = CenterY - halfY;
        maxY = CenterY + halfY;
        minZ = CenterZ - halfZ;
        maxZ = CenterZ + halfZ;
        return CropFractionX < 0.995 || CropFractionY < 0.995 || CropFractionZ < 0.995;
    }
}
