/*
 * Handles the registration window's drawing tools, keyboard shortcuts and view helpers. An ellipse
 * region is sampled on a grid to give mean, spread, range and area, then drawn as an annotation.
 * Mouse moves drive a small crosshair that shows the sampled value under the pointer. Key presses
 * pass through one ordered chain to tools, window presets, screen captures, plane nudging and
 * undo. Actions that change state are meant to be preceded by PushUndoSnapshot, whose saved-state
 * delegate the undo buffer replays. Cursor placement realigns each panel's slice origin so every
 * plane passes through the 3D cursor.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen;

internal partial class RegistrationMprWindow
{
    /// <summary>
    /// Samples an elliptical region given in canvas coordinates. It draws the outline and a stats
    /// label as one annotation, and reports how many samples were used. The grid gets one step per
    /// pixel of the bounding box, clamped to 3..48 per axis. For example, a 10 px wide box gives 11
    /// columns at nx = -1, -0.8, …, 1, while a 200 px box is capped at 48 steps (49 columns).
    /// </summary>
    private void DrawEllipseRoi(int panel, double left, double top, double width, double height)
    {
        bool primary = IsAxisPrimary(panel);
        double centerX = left + width / 2.0;
        double centerY = top + height / 2.0;
        double radiusX = width / 2.0;
        double radiusY = height / 2.0;
        int stepsX = Math.Clamp((int)Math.Ceiling(width), 3, 48);
        int stepsY = Math.Clamp((int)Math.Ceiling(height), 3, 48);
        double sum = 0.0;
        double sumSquares = 0.0;
        double min = double.MaxValue;
        double max = double.MinValue;
        int count = 0;
        for (int row = 0; row <= stepsY; row++)
        {
            double ny = (double)row / stepsY * 2.0 - 1.0;
            for (int col = 0; col <= stepsX; col++)
            {
                double nx = (double)col / stepsX * 2.0 - 1.0;
                // Grid points outside the unit circle lie outside the ellipse and are skipped. For
                // example, the corner (nx, ny) = (1, 1) gives 2 > 1.
                if (nx * nx + ny * ny > 1.0) continue;
                double? value = SampleValueAt(panel, new Point(centerX + nx * radiusX, centerY + ny * radiusY), primary);
                // A null sample is excluded from the sums and from count, so points with no value
                // do not bias the mean.
                if (!value.HasValue) continue;
                sum += value.Value;
                sumSquares += value.Value * value.Value;
                if (value.Value < min) min = value.Value;
                if (value.Value > max) max = value.Value;
                count++;
            }
        }

        // Semi-axes are measured with ComputeDistance from the centre to the edge along each axis.
        // The area is then π·a·b in that function's units rather than in canvas pixels.
        double semiAxisX = ComputeDistance(panel, new Point(centerX, centerY), new Point(centerX + radiusX, centerY));
        double semiAxisY = ComputeDistance(panel, new Point(centerX, centerY), new Point(centerX, centerY + radiusY));
        double area = Math.PI * semiAxisX * semiAxisY;
        // Areas of 100 or more are shown divided by 100 with their own format and suffix. For
        // example, an area of 250 is printed as 2.5 plus that suffix.
        string areaText = area >= 100.0
            ? StringTable.GetString170() + (area / 100.0).ToString(StringTable.GetString175()) + StringTable.GetString176()
            : StringTable.GetString170() + area.ToString(StringTable.GetString173()) + StringTable.GetString174();
        string planeName = primary
            ? Localizer.Choose(StringTable.mtt(), StringTable.mtu())
            : Localizer.Choose(StringTable.mtr(), StringTable.mts());

        string statsText;
        if (count != 0)
        {
            double mean = sum / count;
            // Variance is taken as E[x²] − mean². Rounding can make it slightly negative when all
            // values are equal, so it is clamped at 0 before the square root.
            double stdDev = Math.Sqrt(Math.Max(0.0, sumSquares / count - mean * mean));
            statsText = StringTable.GetString183() + mean.ToString(StringTable.GetString173())
                + StringTable.mmy() + stdDev.ToString(StringTable.GetString173())
                + StringTable.GetString185() + max.ToString(StringTable.GetString171())
                + StringTable.GetString186() + min.ToString(StringTable.GetString171())
                + StringTable.GetString130() + areaText;
        }
        else
        {
            // With no valid samples only the area is reported. The initial min and max extremes
            // are never shown in that case.
            statsText = StringTable.GetString178() + areaText;
        }

        var brush = new SolidColorBrush(SwatchColor);
        var ellipse = new Ellipse
        {
            Width = Math.Max(1.0, width),
            Height = Math.Max(1.0, height),
            Stroke = brush,
            StrokeThickness = Math.Max(0.5, LineThickness) / (zoomScale > 1e-6 ? zoomScale : 1.0),
            Fill = new SolidColorBrush(Color.FromArgb(40, SwatchColor.R, SwatchColor.G, SwatchColor.B)),
            IsHitTestVisible = false,
        };
        Canvas.SetLeft(ellipse, left);
        Canvas.SetTop(ellipse, top);
        var label = new TextBlock
        {
            Text = statsText,
            Foreground = brush,
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            IsHitTestVisible = false,
        };
        // The ellipse and its label are registered together and anchored at the ellipse centre.
        AddAnnotation(panel, new Point(centerX, centerY), label, new UIElement[] { ellipse });

        string status;
        if (count != 0)
        {
            string primaryText = StringTable.mxr() + planeName + StringTable.mxs() + count + StringTable.GetString153();
            string secondaryText = StringTable.mxt() + planeName + StringTable.mxs() + count + StringTable.GetString153();
            status = Localizer.Choose(primaryText, secondaryText);
        }
        else
        {
            status = Localizer.Choose(StringTable.mxu() + planeName + StringTable.mxv(), StringTable.mxw() + planeName + StringTable.mxx());
        }
        SetStatusText(status);
    }

    /// <summary>
    /// Removes the three crosshair elements from whatever panel holds them, then drops the
    /// references. crosshairViewIndex = -1 marks that no panel shows a crosshair. crosshairPosition
    /// is left as it was.
    /// </summary>
    private void ClearCrosshair()
    {
        foreach (UIElement element in new UIElement[] { crosshairHorizontal, crosshairVertical, crosshairLabel2 })
        {
            // Elements never added, or already removed, have no Panel parent and are skipped.
            if (element != null && VisualTreeHelper.GetParent(element) is Panel parent)
            {
                parent.Children.Remove(element);
            }
        }
        crosshairHorizontal = crosshairVertical = null;
        crosshairLabel2 = null;
        crosshairViewIndex = -1;
    }

    private void OnViewMouseMove(int panel, System.Windows.Input.MouseEventArgs e)
    {
        // Without an overlay canvas for this panel there is nothing to measure against, so any
        // crosshair is cleared.
        if (overlayCanvases[panel] == null) { ClearCrosshair(); return; }
        // The position is measured relative to the overlay canvas but then used as coordinates on
        // the panel's line canvas.
        UpdateEllipseCursor(panel, e.GetPosition(overlayCanvases[panel]));
    }

    private void UpdateEllipseCursor(int panel, System.Windows.Point position)
    {
        var canvas = lineCanvases[panel];
        // The crosshair exists only while the ellipse tool is active and ready, and not during the
        // drag mode named by this string table entry. Both canvases must also exist. In any other
        // state it is removed.
        if (activeTool != RegistrationMprWindow.Tool.Ellipse || !ellipseReady || dragMode == StringTable.GetString203() || overlayCanvases[panel] == null || canvas == null)
        {
            ClearCrosshair(); return;
        }
        // Crosshair elements still parented to another panel's canvas are discarded and rebuilt
        // here. Only the horizontal line's parent is checked, since the three elements are always
        // created and removed together.
        if (crosshairHorizontal != null && VisualTreeHelper.GetParent(crosshairHorizontal) != canvas)
        {
            ClearCrosshair();
        }
        if (crosshairHorizontal == null)
        {
            crosshairHorizontal = new Line { Stroke = Brushes.Lime, StrokeThickness = 0.5, IsHitTestVisible = false };
            crosshairVertical = new Line { Stroke = Brushes.Lime, StrokeThickness = 0.5, IsHitTestVisible = false };
            crosshairLabel2 = new TextBlock
            {
                Foreground = Brushes.Lime,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                IsHitTestVisible = false,
                Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
            };
            canvas.Children.Add(crosshairHorizontal);
            canvas.Children.Add(crosshairVertical);
            canvas.Children.Add(crosshairLabel2);
            // Label transforms are refreshed only when the elements are newly created, so the new
            // label matches the panel's current display transform.
            UpdateLabelTransforms(panel);
        }
        crosshairViewIndex = panel;
        crosshairPosition = position;
        // Each line spans 20 px centred on the pointer.
        crosshairHorizontal.X1 = position.X - 10; crosshairHorizontal.Y1 = position.Y;
        crosshairHorizontal.X2 = position.X + 10; crosshairHorizontal.Y2 = position.Y;
        crosshairVertical.X1 = position.X; crosshairVertical.Y1 = position.Y - 10;
        crosshairVertical.X2 = position.X; crosshairVertical.Y2 = position.Y + 10;
        bool primary = IsAxisPrimary(panel);
        // The label shows the sampled value, or the alternate text when SampleValueAt returns
        // null.
        var hit = SampleValueAt(panel, position, primary);
        string axisLabel = primary
            ? Localizer.Choose(StringTable.mtt(), StringTable.mtu())
            : Localizer.Choose(StringTable.mtr(), StringTable.mts());
        crosshairLabel2.Text = hit is { } loc
            ? axisLabel + StringTable.GetString181() + loc.ToString(StringTable.GetString173()) + StringTable.GetString182()
            : axisLabel + StringTable.mxy();
        // The label is offset 12 px right and 8 px down so it does not cover the crosshair centre.
        Canvas.SetLeft(crosshairLabel2, position.X + 12);
        Canvas.SetTop(crosshairLabel2, position.Y + 8);
    }

    private void OnCloseClicked(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void SetActiveTool(Tool tool, string status)
    {
        // While IsCropEditing is true, only Select and Pan can be chosen. Other tools leave
        // activeTool unchanged and only report a status.
        if (IsCropEditing && tool != Tool.Select && tool != Tool.Pan)
        {
            SetStatusText(Localizer.Choose(StringTable.mxz(), StringTable.mya())); return;
        }
        // The window-width/level sliders are shown only for the Wwwc tool and hidden for every
        // other tool.
        activeTool = tool; SetWindowSlidersVisible(tool == RegistrationMprWindow.Tool.Wwwc);
        UpdateToolState();
        SetStatusText(status);
    }

    /// <summary>
    /// Applies one width/level pair to the fixed, moving and display windows alike. The cache is
    /// cleared before the forced refresh so views are redrawn with the new values.
    /// </summary>
    private void SetWindowLevel(double width, double level, string presetName)
    {
        fixedWindowWidth = width; fixedWindowLevel = level;
        movingWindowWidth = width; movingWindowLevel = level;
        displayWindowWidth = width; displayWindowLevel = level;
        ResetCache();
        RefreshViews(true);
        SetStatusText(StringTable.myb() + presetName + StringTable.myc() + width.ToString(StringTable.GetString171())
            + StringTable.mup() + level.ToString(StringTable.GetString171()));
    }

    /// <summary>
    /// Moves the moving volume along the active panel's in-plane axes with the arrow keys: one unit
    /// per press, or five with Shift held. It returns false for any other key so OnWindowKeyDown
    /// can keep looking for a match.
    /// </summary>
    private bool NudgePlane(KeyEventArgs e)
    {
        // Nudging is refused while IsCropEditing is true. Returning false lets the key fall
        // through to the later branches of OnWindowKeyDown.
        if (IsCropEditing)
        {
            return false;
        }
        int stepU = 0;
        int stepV = 0;
        if (e.Key == Key.Left) stepU = -1;
        else if (e.Key == Key.Right) stepU = 1;
        else if (e.Key == Key.Up) stepV = -1;
        else if (e.Key == Key.Down) stepV = 1;
        else return false;

        int panel = activePanelIndex;
        // An out-of-range active panel index falls back to panel 0 rather than failing.
        if (panel < 0 || panel > 2)
        {
            panel = 0;
        }
        double step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 5 : 1;
        GetPlaneAxes(panel, out _, out _, out _,
            out double ux, out double uy, out double uz,
            out double vx, out double vy, out double vz);
        // The step is built in voxel space from the panel's u and v axes. For example, Right with
        // Shift and u = (1,0,0) gives (dx,dy,dz) = (5,0,0).
        double du = stepU * step;
        double dv = stepV * step;
        double dx = ux * du + vx * dv;
        double dy = uy * du + vy * dv;
        double dz = uz * du + vz * dv;
        Volume.VoxelToWorld(dx, dy, dz, out double worldX, out double worldY, out double worldZ);
        // Mapping the voxel origin and taking the difference turns the mapped point into a
        // world-space displacement.
        Volume.VoxelToWorld(0.0, 0.0, 0.0, out double originX, out double originY, out double originZ);
        // The displacement is subtracted from the moving transform's translation, so the
        // translation changes in the opposite direction to the step vector.
        movingTransform.translateX -= worldX - originX;
        movingTransform.translateY -= worldY - originY;
        movingTransform.translateZ -= worldZ - originZ;
        RenderAllViews();

        string format = StringTable.GetString173();
        string offsets = panelTitles[panel] + StringTable.GetString235()
            + movingTransform.translateX.ToString(format) + StringTable.mjd()
            + movingTransform.translateY.ToString(format) + StringTable.mjd()
            + movingTransform.translateZ.ToString(format) + StringTable.mye();
        SetStatusText(Localizer.Choose(StringTable.myd() + offsets, StringTable.myf() + offsets));
        return true;
    }

    /// <summary>
    /// Records the full view, window, crop and alignment state, and pushes a delegate that restores
    /// it onto the undo buffer. Nothing is recorded while loading or before both volumes exist.
    /// </summary>
    private void PushUndoSnapshot()
    {
        if (isLoading || Volume == null || movingVolume == null) { return; }
        var snapshot = new StateApplier
        {
            Window = this,
            Phase = currentPhase,
            SavedCropEditing = IsCropEditing,
            SavedCropFractionX = CropFractionX,
            SavedCropFractionY = CropFractionY,
            SavedCropFractionZ = CropFractionZ,
            SavedCenterX = CenterX,
            SavedCenterY = CenterY,
            SavedCenterZ = CenterZ,
            SavedCursorX = CursorX,
            SavedCursorY = CursorY,
            SavedCursorZ = CursorZ,
            SavedViewOriginsX = (double[])ViewOriginsX.Clone(),
            SavedViewOriginsY = (double[])ViewOriginsY.Clone(),
            SavedViewOriginsZ = (double[])ViewOriginsZ.Clone(),
            SavedPanelCenters = (double[])panelCenters.Clone(),
            SavedOffsetValues = (double[])offsetValuesA.Clone(),
            SavedDefaultFlipX = (bool[])defaultFlipX.Clone(),
            SavedDefaultFlipY = (bool[])defaultFlipY.Clone(),
            SavedPanOffsetsX = (double[])panOffsetsX.Clone(),
            SavedPanOffsetsY = (double[])panOffsetsY.Clone(),
            SavedZoom = zoomScale,
            SavedFixedWindowWidth = fixedWindowWidth,
            SavedFixedWindowLevel = fixedWindowLevel,
            SavedMovingWindowWidth = movingWindowWidth,
            SavedMovingWindowLevel = movingWindowLevel,
            Alignment = new SliceTransform(),
            SavedCropEnabled = Volume.CropEnabled,
            SavedMovingCropEnabled = movingVolume.CropEnabled,
            SavedCropMinX = Volume.CropMinX,
            SavedCropMaxX = Volume.CropMaxX,
            SavedCropMinY = Volume.CropMinY,
            SavedCropMaxY = Volume.CropMaxY,
            SavedCropMinZ = Volume.CropMinZ,
            SavedCropMaxZ = Volume.CropMaxZ,
            SavedMovingCropMinX = movingVolume.CropMinX,
            SavedMovingCropMaxX = movingVolume.CropMaxX,
            SavedMovingCropMinY = movingVolume.CropMinY,
            SavedMovingCropMaxY = movingVolume.CropMaxY,
            SavedMovingCropMinZ = movingVolume.CropMinZ,
            SavedMovingCropMaxZ = movingVolume.CropMaxZ,
            SavedComparing = isComparing,
            SavedEllipseReady = ellipseReady,
        };
        // The alignment is copied after construction, so the snapshot holds its own SliceTransform
        // filled from movingTransform.
        snapshot.Alignment.CopyFrom(movingTransform);
        // The buffer stores only the restore callback. Undo later invokes
        // snapshot.ApplySavedState.
        undoBuffer.Push(new Action(snapshot.ApplySavedState));
    }

    /// <summary>
    /// Saves a screenshot of one view (panel 0..2), or of all three stitched together when panel is
    /// negative. The result or failure is reported in the status bar, and exceptions are turned
    /// into a status message rather than thrown.
    /// </summary>
    private void CaptureLayout(int panel)
    {
        try
        {
            string[] names = { StringTable.mpa(), StringTable.mpb(), StringTable.mpc() };
            BitmapSource image;
            string name;
            if (panel < 0)
            {
                var images = new List<BitmapSource>();
                for (int i = 0; i < 3; i++)
                {
                    Border border = viewBorders[i];
                    // Borders narrower than 2 px are left out of the combined image, so collapsed
                    // or hidden views are skipped.
                    if (border != null && !(border.ActualWidth < 2.0))
                    {
                        BitmapSource captured = ScreenshotCapture.CaptureElement(border);
                        if (captured != null)
                        {
                            images.Add(captured);
                        }
                    }
                }
                image = ScreenshotCapture.StitchImages(images);
                name = StringTable.ltk();
            }
            else
            {
                if (panel > 2 || viewBorders[panel] == null)
                {
                    // The panel number is reported 1-based. For example, panel 3 is shown as 4.
                    int number = panel + 1;
                    SetStatusText(Localizer.Choose(
                        StringTable.ltl() + number + StringTable.mpd(),
                        StringTable.ltl() + number + StringTable.mpe()));
                    return;
                }
                image = ScreenshotCapture.CaptureElement(viewBorders[panel]);
                name = names[panel];
            }

            if (image == null)
            {
                SetStatusText(Localizer.Choose(StringTable.lts(), StringTable.mpf()));
                return;
            }
            // The status text includes the image's pixel size and the path returned by
            // SaveScreenshot.
            string path = ScreenshotCapture.SaveScreenshot(image, name);
            string details = name + StringTable.GetString323() + image.PixelWidth + StringTable.lqx()
                + image.PixelHeight + StringTable.GetString228() + path;
            SetStatusText(Localizer.Choose(StringTable.lty() + details, StringTable.ltz() + details));
        }
        catch (Exception ex)
        {
            SetStatusText(Localizer.Choose(StringTable.luc(), StringTable.lud()) + ex.Message);
        }
    }

    private void OnWindowKeyDown(object sender, KeyEventArgs e)
    {
        // Key bindings are reloaded on every key press, so edited settings take effect
        // immediately.
        shortcuts = KeyBindingSettings.Load();
        KeyBindingSettings keys = shortcuts;
        // Delete or Backspace with no modifiers removes the active registration point. This does
        // not apply while a TextBox has focus, so text editing keeps those keys.
        if ((e.Key == Key.Delete || e.Key == Key.Back)
            && Keyboard.Modifiers == ModifierKeys.None
            && activeRegistrationPoint != null
            && !(Keyboard.FocusedElement is TextBox))
        {
            DeleteSelectedLine();
            e.Handled = true;
            return;
        }

        // The branches below are tested in order and the first match wins. A configured binding
        // that matches an earlier branch hides a later one.
        bool Matches(string shortcut) => ViewerPreferences.MatchesShortcut(e, shortcut);

        bool handled = true;
        // Ctrl+Z always undoes, even if the configured Undo binding is different. A false result
        // means there was nothing to undo.
        if (Matches(keys.Undo) || (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control))
        {
            if (!undoBuffer.Undo())
            {
                SetStatusText(Localizer.Choose(StringTable.mpg(), StringTable.mph()));
            }
        }
        else if (Matches(keys.CaptureLayout1) || e.Key == Key.D7 || e.Key == Key.NumPad7)
        {
            CaptureLayout(0);
        }
        else if (Matches(keys.CaptureLayout2) || e.Key == Key.D8 || e.Key == Key.NumPad8)
        {
            CaptureLayout(1);
        }
        else if (Matches(keys.CaptureLayout3) || e.Key == Key.D9 || e.Key == Key.NumPad9)
        {
            CaptureLayout(2);
        }
        else if (Matches(keys.CaptureLayoutAll) || e.Key == Key.D0 || e.Key == Key.NumPad0)
        {
            CaptureLayout(-1);
        }
        else if (Matches(keys.Close))
        {
            Close();
        }
        else if (Matches(keys.Settings))
        {
            OnSettingsClick(this, new RoutedEventArgs());
        }
        else if (Matches(keys.ResetFull) || Matches(keys.Reset))
        {
            OnResetClick(this, new RoutedEventArgs());
        }
        else if (Matches(keys.ResetPartial))
        {
            OnApplySavedClick(this, new RoutedEventArgs());
        }
        else if (Matches(keys.FovToggle))
        {
            ToggleSetupMode(this, new RoutedEventArgs());
        }
        else if (Matches(keys.RefLines))
        {
            OnSyncClick(this, new RoutedEventArgs());
        }
        else if (Matches(keys.VrCursor))
        {
            // This action needs at least one linked window. Otherwise only a status message is
            // shown.
            if (LinkedWindows.Count > 0)
            {
                OnHighlightClick(this, new RoutedEventArgs());
            }
            else
            {
                SetStatusText(Localizer.Choose(StringTable.myg(), StringTable.myh()));
            }
        }
        else if (Matches(keys.FovConfirm) && currentPhase == RegPhase.FovSetup)
        {
            EnterMatchPhase(this, new RoutedEventArgs());
        }
        else if (Matches(keys.AlignmentAssist))
        {
            OnAutoAlignClick(this, new RoutedEventArgs());
        }
        else if (Matches(keys.MatchDone))
        {
            OnMatchButtonClick(this, new RoutedEventArgs());
        }
        else if (Matches(keys.Cursor3D))
        {
            OnOverlayClick(this, new RoutedEventArgs());
        }
        else if (Matches(keys.ToolSelect))
        {
            SetActiveTool(Tool.Select, Localizer.Choose(StringTable.mwi(), StringTable.mvz()));
        }
        else if (Matches(keys.ToolPan))
        {
            SetActiveTool(Tool.Pan, StringTable.myi());
        }
        else if (Matches(keys.ToolZoom))
        {
            SetActiveTool(Tool.Zoom, Localizer.Choose(StringTable.myj(), StringTable.myk()));
        }
        else if (Matches(keys.ToolWwwc))
        {
            SetActiveTool(Tool.Wwwc, Localizer.Choose(StringTable.mwg(), StringTable.mwh()));
        }
        else if (Matches(keys.ToolRot2d) || Matches(keys.ToolRotate3d))
        {
            SetActiveTool(Tool.Rot2d, Localizer.Choose(StringTable.mwe(), StringTable.mwf()));
        }
        else if (Matches(keys.ToolLength))
        {
            SetActiveTool(Tool.Length, Localizer.Choose(StringTable.mwl(), StringTable.mwm()));
        }
        else if (Matches(keys.ToolEllipse))
        {
            SetActiveTool(Tool.Ellipse, Localizer.Choose(StringTable.mwn(), StringTable.mwo()));
        }
        else if (Matches(keys.WindowSoft))
        {
            SetWindowLevel(400, 40, StringTable.myl());
        }
        else if (Matches(keys.WindowBone))
        {
            SetWindowLevel(1500, 300, StringTable.mym());
        }
        else if (Matches(keys.WindowLung))
        {
            SetWindowLevel(1500, -600, StringTable.myn());
        }
        else if (Matches(keys.RotateCw))
        {
            OnRotateClockwiseClick(this, new RoutedEventArgs());
        }
        else if (Matches(keys.RotateCcw))
        {
            OnRotateCounterClockwiseClick(this, new RoutedEventArgs());
        }
        else if (Matches(keys.FlipH))
        {
            OnFlipHorizontalClick(this, new RoutedEventArgs());
        }
        else if (Matches(keys.FlipV))
        {
            OnFlipVerticalClick(this, new RoutedEventArgs());
        }
        else if (NudgePlane(e))
        {
        }
        else if (e.Key == Key.Escape)
        {
            // Escape closes the window but leaves the event unhandled.
            Close();
            handled = false;
        }
        else if (e.Key == Key.A && Keyboard.Modifiers == ModifierKeys.Control)
        {
            // Ctrl+A inverts opacity as 100 − value, so 30 becomes 70. When comparing, all three
            // sliders are inverted.
            if (isComparing)
            {
                for (int i = 0; i < 3; i++)
                {
                    if (opacitySliders[i] != null)
                    {
                        opacitySliders[i].Value = 100.0 - opacitySliders[i].Value;
                    }
                }
                SetStatusText(Localizer.Choose(StringTable.myo(), StringTable.myp()));
            }
            else
            {
                int target = 0;
                // Otherwise the last view border under the mouse is targeted, with panel 0 used
                // when the mouse is over none.
                for (int i = 0; i < 3; i++)
                {
                    if (viewBorders[i] != null && viewBorders[i].IsMouseOver)
                    {
                        target = i;
                    }
                }
                if (opacitySliders[target] != null)
                {
                    opacitySliders[target].Value = 100.0 - opacitySliders[target].Value;
                }
                SetStatusText(Localizer.Choose(
                    StringTable.myq() + panelTitles[target] + StringTable.myr(),
                    StringTable.mys() + panelTitles[target] + StringTable.myr()));
            }
        }
        else
        {
            handled = false;
        }

        if (handled)
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Moves each panel's slice origin along that plane's normal so the plane passes through the 3D
    /// cursor. Afterwards every panel's handles are laid out and it is redrawn. The source panel
    /// skips only the extra forced refresh.
    /// </summary>
    private void AlignCursorToTarget(int sourcePanel)
    {
        for (int panel = 0; panel < 3; panel++)
        {
            GetPlaneAxes(panel, out _, out _, out _,
                out double ux, out double uy, out double uz,
                out double vx, out double vy, out double vz);
            // The normal is the cross product u × v of the panel's in-plane axes.
            double nx = uy * vz - uz * vy;
            double ny = uz * vx - ux * vz;
            double nz = ux * vy - uy * vx;
            // Distance is the dot product of (cursor − origin) with the normal. For u = (1,0,0), v
            // = (0,1,0), cursor z = 50 and origin z = 40, this gives n = (0,0,1), distance = 10
            // and a new origin z of 50.
            double distance = (CursorX - ViewOriginsX[panel]) * nx
                + (CursorY - ViewOriginsY[panel]) * ny
                + (CursorZ - ViewOriginsZ[panel]) * nz;
            // Offsets under 0.2 are ignored, so the origin is left unchanged for tiny differences.
            if (Math.Abs(distance) >= 0.2)
            {
                // Origins are clamped to the voxel index range [0, count − 1]. Math.Max keeps that
                // upper bound at 0 for an empty axis.
                ViewOriginsX[panel] = Math.Clamp(ViewOriginsX[panel] + nx * distance, 0.0, Math.Max(0, Volume.VoxelCountX - 1));
                ViewOriginsY[panel] = Math.Clamp(ViewOriginsY[panel] + ny * distance, 0.0, Math.Max(0, Volume.VoxelCountY - 1));
                ViewOriginsZ[panel] = Math.Clamp(ViewOriginsZ[panel] + nz * distance, 0.0, Math.Max(0, Volume.VoxelCountZ - 1));
                if (panel != sourcePanel)
                {
                    RefreshView(panel, true, false);
                }
            }
            LayoutPlaneHandles(panel);
            RefreshView(panel);
        }
    }

    /// <summary>
    /// Places the 3D cursor at the volume centre, then realigns every panel. Passing -1 as the
    /// source means no panel is excluded from the forced refresh.
    /// </summary>
    private void ApplyCursorPosition()
    {
        // EnsureCenter runs first so CenterX/Y/Z are set before they are copied into the cursor.
        EnsureCenter();
        CursorX = CenterX;
        CursorY = CenterY;
        CursorZ = CenterZ;
        AlignCursorToTarget(-1);
        string format = StringTable.GetString171();
        string coordinates = CursorX.ToString(format) + StringTable.mjd()
            + CursorY.ToString(format) + StringTable.mjd()
            + CursorZ.ToString(format) + StringTable.GetString153();
        SetStatusText(Localizer.Choose(StringTable.mkc() + coordinates, StringTable.mkd() + coordinates));
    }
}
