/*
 * Handles slice and frame navigation, linked-view syncing and the on-image probe and measurement
 * overlays of the main viewer. UpdateSliceScroll and HandleKeyDown turn a view's series, frame and
 * index state into scrollbar positions and slice or frame steps, with a per-view reversal flag
 * keeping both in the same direction. FindMatchingSlice, GetVolumeMapper and the
 * IsSameStudy/IsSameSeries checks relate one series to another through shared, cached NormalIndex
 * mappers. The probe and measurement methods draw crosshairs, value labels and angle annotations
 * on a view's canvas. They keep the shared crosshair and pending-point state in fields that
 * ClearOverlays and ClearMeasurement reset.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen;

internal partial class MainWindow : Window
{
    private static void UpdateSliceScroll(ViewState view)
    {
        if (view.scrollBar == null) return;
        int count = view.series?.Count ?? 0;
        bool cine = (view.series?.IsCine ?? false) || count <= 1 && view.frameCount > 1;
        if (cine && IsCineSeries(view) && GetFrameCount(view) <= 1) cine = false;
        // In cine mode the bar spans frames and follows trackIndex; otherwise it spans instances
        // and follows imageIndex.
        int total = cine && view.frameCount > 1 ? view.frameCount : count;
        int current = cine && view.frameCount > 1 ? view.trackIndex : view.imageIndex;
        if (total <= 1)
        {
            view.scrollBar.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }
        // view.statusText caches the UID of the series last laid out, so the reversal flag is
        // recomputed only when the series changes, not on every scroll.
        string? uid = view.series?.SeriesInstanceUid;
        if (view.statusText != uid)
        {
            view.statusText = uid;
            view.isDirtyFlag = !cine && IsSliceSeriesAlongZ(view.series);
        }
        view.scrollBar.Visibility = System.Windows.Visibility.Visible;
        // isTracking is raised around the property writes and cleared in finally, so it is reset
        // even if a setter throws.
        view.isTracking = true;
        try
        {
            view.scrollBar.Minimum = 0;
            view.scrollBar.Maximum = Math.Max(0, total - 1);
            view.scrollBar.ViewportSize = 1;
            view.scrollBar.SmallChange = 1;
            view.scrollBar.LargeChange = Math.Max(1, total / 10);
            int position = Math.Clamp(current, 0, total - 1);
            // With a reversed bar the value is mirrored: total 20 and position 3 give a bar value
            // of 16.
            view.scrollBar.Value = view.isDirtyFlag ? total - 1 - position : position;
        }
        finally
        {
            view.isTracking = false;
        }
    }

    /// <summary>
    /// Spreads ticks over 80% of the frame height, limited to 2 to 12 pixels: a 600-pixel frame
    /// with 100 slices gives 4.8, and with 10 slices gives 48, which is clamped to 12.
    /// </summary>
    private static double GetTickSpacing(ViewState view)
    {
        if (view.series == null) return 8;
        // The count is the largest of instance count, view frame count and the series' frame
        // count, so multiframe series get ticks per frame.
        int count = Math.Max(view.series.Count, Math.Max(view.frameCount, view.series.NumberOfFrames));
        return Math.Clamp((view.frameBorder?.ActualHeight ?? 600) * 0.8 / Math.Max(1, count), 2, 12);
    }

    /// <summary>
    /// Moves delta frames within the current instance and spills into the neighbouring instance at
    /// either end. The series must hold at least one instance, or Math.Clamp throws because its max
    /// falls below its min.
    /// </summary>
    private static int ResolveSliceIndex(ViewState view, int delta, out int frame)
    {
        DicomSeries series = view.series;
        int index = Math.Clamp(view.imageIndex, 0, series.Count - 1);
        int frames = GetFrameCount(view);
        int nextFrame = view.trackIndex + delta;
        // Example: with 5 frames, trackIndex 4 and delta 1, nextFrame is 5, so control falls
        // through to the neighbour instance.
        if (nextFrame >= 0 && nextFrame < frames)
        {
            frame = nextFrame;
            return index;
        }
        int neighbour = index + (delta > 0 ? 1 : -1);
        // At the first or last instance the index is kept and the frame is only clamped, so
        // stepping past an end does nothing.
        if (neighbour < 0 || neighbour >= series.Count)
        {
            frame = Math.Clamp(view.trackIndex, 0, Math.Max(0, frames - 1));
            return index;
        }
        int neighbourFrames = series.Instances[neighbour].Frames;
        // Stepping forward lands on the neighbour's first frame, and stepping back lands on its
        // last frame, so playback runs through the frames without a jump.
        frame = delta > 0 ? 0 : Math.Max(0, neighbourFrames - 1);
        return neighbour;
    }

    private bool HandleKeyDown(KeyEventArgs e)
    {
        IInputElement focused = Keyboard.FocusedElement;
        // Returning false while a text, combo or menu control has focus leaves the key to that
        // control, so typing is not turned into slice steps.
        if (focused is TextBox || focused is PasswordBox || focused is ComboBox
            || focused is ComboBoxItem || focused is MenuItem)
            return false;

        int imageStep = 0;
        int sliceStep = 0;
        if (ViewerPreferences.MatchesShortcut(e, shortcuts.PrevImage)) imageStep = -1;
        else if (ViewerPreferences.MatchesShortcut(e, shortcuts.NextImage)) imageStep = 1;
        else if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.PageUp) sliceStep = -1;
        else if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.PageDown) sliceStep = 1;
        else return false;

        // The key is claimed before the series check, so a matched shortcut is consumed even when
        // the current cell is empty.
        e.Handled = true;
        ViewState view = GetCurrentCell();
        if (view?.series == null) return true;
        // An active cursor point is cleared first so its overlays don't stay on the slice being
        // left.
        if (CursorPatientPoint != null) ResetViewportOverlays();
        if (imageStep != 0)
        {
            StepSliceAsync(view, imageStep);
        }
        else if (IsCineSeries(view))
        {
            // For cine series the page keys move a whole instance and start it at frame 0, clamped
            // to the series ends.
            int target = Math.Clamp(view.imageIndex + sliceStep, 0, view.series.Count - 1);
            if (target != view.imageIndex) ApplyFrameAsync(view, target, 0, true);
        }
        else
        {
            // The step is negated when the scrollbar is reversed, so the page keys move the same
            // way as the bar.
            ChangeSliceAsync(view, view.isDirtyFlag ? -sliceStep : sliceStep);
        }
        return true;
    }

    private void PropagateSeriesState(ViewState source)
    {
        // Only zoom and pan are copied; every view other than the source gets the values and has
        // its transforms reapplied.
        foreach (ViewState view in viewers)
        {
            if (view != source)
            {
                view.zoom = source.zoom;
                view.panX = source.panX;
                view.panY = source.panY;
                ApplyTransforms(view);
            }
        }
        if (LinesCheckBox?.IsChecked == true) RedrawIntersectionLines();
    }

    private void SaveSliceIndices()
    {
        // The map is cleared first, so slots that are now empty keep no stale index; entries are
        // keyed by slotIndex, not by viewer order.
        slotStartSlices.Clear();
        foreach (ViewState view in viewers)
        {
            if (view.series != null) slotStartSlices[view.slotIndex] = view.imageIndex;
        }
    }

    private void OnSliceStateSaved(object? s, RoutedEventArgs e) { SaveSliceIndices(); }

    private void UpdateLayoutButton()
    {
        var isMulti = gridRows * gridColumns > 1;
        if (SelectToolButton != null) SelectToolButton.Visibility = isMulti
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        if (!isMulti && IsCursor3DMode) ExitSelectTool();
    }

    /// <summary>
    /// Maps a move in the source to the target: sourceIndex and targetIndex are a paired reference,
    /// and the target gets that reference moved by the same distance along the normals as the
    /// source has moved from sourceIndex to its current image.
    /// </summary>
    private int? FindMatchingSlice(ViewState source, int sourceIndex, ViewState target, int targetIndex)
    {
        if (source.series == null || target.series == null) return null;
        NormalIndex sourceMapper = GetVolumeMapper(source.series);
        NormalIndex targetMapper = GetVolumeMapper(target.series);
        double[] sourceSample = sourceMapper.GetSample(sourceIndex);
        double[] currentSample = sourceMapper.GetSample(source.imageIndex);
        double[] targetSample = targetMapper.GetSample(targetIndex);
        if (sourceSample == null || currentSample == null || targetSample == null) return null;
        double[] sourceNormal = sourceMapper.Normal;
        double[] targetNormal = targetMapper.Normal;
        double dot = sourceNormal[0] * targetNormal[0] + sourceNormal[1] * targetNormal[1] + sourceNormal[2] * targetNormal[2];
        // Series whose normals are less than about 45 degrees apart in absolute cosine (for unit
        // normals) are treated as not parallel, and no match is made.
        if (Math.Abs(dot) < 0.7) return null;
        double offset = sourceMapper.Project(currentSample) - sourceMapper.Project(sourceSample);
        // Example: the source moved from 10 to 25 along its normal, so offset is 15. If the target
        // reference projects to 40 and dot is -0.9, the sign flips and the nearest index to 25 is
        // returned.
        return targetMapper.GetNearestIndex(targetMapper.Project(targetSample) + offset * Math.Sign(dot));
    }

    private static bool TextEqualsIgnoreCase(string a, string b)
    {
        // Null values are replaced by the same table string and both sides are trimmed before an
        // ordinal, case-insensitive compare.
        return string.Equals((a ?? StringTable.GetString15()).Trim(), (b ?? StringTable.GetString15()).Trim(),
            StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsSameStudy(DicomSeries a, DicomSeries b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a == null || b == null) return false;
        // Only the first series' fields are checked for blanks; if any of its four fields is blank
        // the result is false even when both sides are blank.
        if (string.IsNullOrWhiteSpace(a.StudyDate) || string.IsNullOrWhiteSpace(a.SeriesDate)
            || string.IsNullOrWhiteSpace(a.PatientId) || string.IsNullOrWhiteSpace(a.StudyTime))
            return false;
        return TextEqualsIgnoreCase(a.StudyDate, b.StudyDate) && TextEqualsIgnoreCase(a.SeriesDate, b.SeriesDate)
            && TextEqualsIgnoreCase(a.PatientId, b.PatientId) && TextEqualsIgnoreCase(a.StudyTime, b.StudyTime);
    }

    /// <summary>
    /// Removes a fixed six or five trailing characters when the uid ends with one of two table
    /// suffixes, so variant UIDs of one series compare equal.
    /// </summary>
    private static string TrimSeriesSuffix(string uid)
    {
        if (string.IsNullOrWhiteSpace(uid)) return StringTable.GetString15();
        if (uid.EndsWith(StringTable.GetString636(), StringComparison.OrdinalIgnoreCase))
            return uid.Substring(0, uid.Length - 6);
        if (uid.EndsWith(StringTable.GetString637(), StringComparison.OrdinalIgnoreCase))
            return uid.Substring(0, uid.Length - 5);
        return uid;
    }

    private static bool IsSameSeries(DicomSeries a, DicomSeries b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a == null || b == null) return false;
        string uidA = TrimSeriesSuffix(a.SeriesInstanceUid);
        string uidB = TrimSeriesSuffix(b.SeriesInstanceUid);
        // An empty trimmed UID never counts as a match, so two series with blank UIDs fall through
        // to the file comparison.
        if (uidA.Length > 0 && string.Equals(uidA, uidB, StringComparison.OrdinalIgnoreCase)) return true;
        if (a.Instances.Count == 0 || b.Instances.Count == 0) return false;
        try
        {
            // Fallback: the series match if any instance file of a appears in b by full path or by
            // bare file name; paths that GetFileName rejects are skipped, and any other failure
            // yields false.
            var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DicomInstance instance in b.Instances)
            {
                if (string.IsNullOrWhiteSpace(instance.FilePath)) continue;
                known.Add(instance.FilePath);
                try { known.Add(System.IO.Path.GetFileName(instance.FilePath)); }
                catch { }
            }
            foreach (DicomInstance instance in a.Instances)
            {
                if (string.IsNullOrWhiteSpace(instance.FilePath)) continue;
                if (known.Contains(instance.FilePath)) return true;
                try
                {
                    if (known.Contains(System.IO.Path.GetFileName(instance.FilePath))) return true;
                }
                catch { }
            }
        }
        catch { }
        return false;
    }

    private NormalIndex GetVolumeMapper(DicomSeries series)
    {
        // Double-checked cache: NormalIndex.Build runs outside the lock so a slow build does not
        // block other lookups.
        lock (seriesViews)
        {
            if (seriesViews.TryGetValue(series, out var cached)) return cached;
        }
        NormalIndex built = NormalIndex.Build(series);
        lock (seriesViews)
        {
            // If another thread stored a mapper during the build, that one is returned and this
            // build is discarded, so every caller shares one mapper per series.
            if (seriesViews.TryGetValue(series, out var existing)) return existing;
            seriesViews[series] = built;
        }
        return built;
    }

    private static Polygon CreateMarker(double x, double y, Brush fill, double size = 7)
    {
        var marker = new Polygon
        {
            Points = new PointCollection
            {
                new Point(size / 2, 0), new Point(size, size / 2),
                new Point(size / 2, size), new Point(0, size / 2)
            },
            Fill = fill,
            Stroke = Brushes.White,
            StrokeThickness = 0.7,
            IsHitTestVisible = false
        };
        // Offsets by half the size so the diamond is centred on (x, y): size 7 at (100, 50) gives
        // left 96.5 and top 46.5.
        Canvas.SetLeft(marker, x - size / 2);
        Canvas.SetTop(marker, y - size / 2);
        return marker;
    }

    private static string BuildOverlayText(string name, string description, string extra)
    {
        string title = TextSanitizer.SanitizeText(name, true);
        if (string.IsNullOrWhiteSpace(title)) title = StringTable.GetString15();
        string label = TextSanitizer.NormalizeLabel(description);
        string suffix = (extra ?? StringTable.GetString15()).Trim();
        // With no label and no suffix, only the title is returned; otherwise the non-empty parts
        // are joined and appended to the title, or to a fixed prefix when the title is empty.
        if (string.IsNullOrEmpty(label) && string.IsNullOrEmpty(suffix)) return title;
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(label)) parts.Add(label);
        if (!string.IsNullOrEmpty(suffix)) parts.Add(suffix);
        if (!string.IsNullOrEmpty(title))
            return title + StringTable.GetString638() + string.Join(StringTable.GetString639(), parts) + StringTable.GetString153();
        return StringTable.GetString232() + string.Join(StringTable.GetString639(), parts) + StringTable.GetString153();
    }

    private static string FormatMeasurement(double value, bool calibrated)
    {
        // Uncalibrated values keep one unit; calibrated values of 10 or more are divided by 10
        // with the other format and unit, so 25 becomes 2.5.
        if (!calibrated) return value.ToString(StringTable.GetString173()) + StringTable.GetString172();
        if (value < 10) return value.ToString(StringTable.GetString173()) + StringTable.GetString640();
        return (value / 10).ToString(StringTable.GetString175()) + StringTable.GetString641();
    }

    private void ClearOverlays(ViewState? view = null)
    {
        if (view != null)
        {
            RemoveOverlays(view);
        }
        else
        {
            foreach (ViewState v in viewers) RemoveOverlays(v);
        }
        // The shared crosshair and probe fields are nulled so the next UpdateCrosshair builds
        // fresh elements instead of moving ones already detached.
        crosshairHorizontal = null;
        crosshairVertical = null;
        ProbeLabel = null;
    }

    private void UpdateCrosshair(ViewState panel, Point p)
    {
        panel.frameBorder.Cursor = System.Windows.Input.Cursors.Arrow;
        // The crosshair elements belong to one canvas at a time; when the pointer moves to another
        // panel, every overlay is cleared and the crosshair is rebuilt on the new canvas.
        if (crosshairHorizontal != null && crosshairHorizontal.Parent != panel.canvas) ClearOverlays();

        if (crosshairHorizontal == null)
        {
            crosshairHorizontal = new Line { Stroke = System.Windows.Media.Brushes.Lime,
                StrokeThickness = 0.5, IsHitTestVisible = false };
            crosshairVertical = new Line { Stroke = System.Windows.Media.Brushes.Lime, StrokeThickness = 0.5, IsHitTestVisible = false };
            ProbeLabel = new TextBlock { Foreground = System.Windows.Media.Brushes.Lime,
                FontSize = 13, FontWeight = FontWeights.SemiBold, IsHitTestVisible = false,
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(160, 0, 0, 0)) };
            panel.canvas.Children.Add(crosshairHorizontal);
            panel.canvas.Children.Add(crosshairVertical);
            panel.canvas.Children.Add(ProbeLabel);
        }

        // Each arm reaches 10 pixels either side of the point, giving a short cross rather than
        // full-width lines.
        const double gap = 10;
        crosshairHorizontal.X1 = p.X - gap; crosshairHorizontal.Y1 = p.Y;
        crosshairHorizontal.X2 = p.X + gap; crosshairHorizontal.Y2 = p.Y;
        crosshairVertical.X1 = p.X; crosshairVertical.Y1 = p.Y - gap;
        crosshairVertical.X2 = p.X; crosshairVertical.Y2 = p.Y + gap;
    }

    private void UpdateProbe(ViewState panel, Point p)
    {
        UpdateCrosshair(panel, p);
        if (ProbeLabel == null) return;
        // Outside the image, or with no file behind the panel, the fallback text is shown at the
        // same offset and no pixel read is made.
        if (!TryViewportToImage(panel, p.X, p.Y, out var col, out var row)
            || string.IsNullOrEmpty(panel.filePath))
        { ProbeLabel.Text = StringTable.GetString642()
                ; Canvas.SetLeft(ProbeLabel, p.X + 12); Canvas.SetTop(ProbeLabel, p.Y + 8);
          ApplyCounterScale(ProbeLabel, panel); return; }
        var now = Environment.TickCount64;
        // The pixel read is throttled to one every 40 ms. In between, the last text in
        // lastProbeText is reused, so rapid mouse moves don't reread the file each time.
        if (now - LastProbeReadTicks >= 40)
        {
            LastProbeReadTicks = now;
            var st = RoiStatistics.MeasureAtPoint(panel.filePath, col, row, 0);
            string huLabel = st.HasValue && st.Value.IsHu
                ? StringTable.GetString182()
                : StringTable.GetString15();
            // A result with zero samples is shown as the fallback text rather than as a mean.
            lastProbeText = st.HasValue && st.Value.Count != 0
                ? st.Value.Mean.ToString(StringTable.GetString173()) + huLabel
                : StringTable.GetString642()
                    ;
        }
        ProbeLabel.Text = lastProbeText;
        // The 12 by 8 pixel offset keeps the label clear of the crosshair centre.
        Canvas.SetLeft(ProbeLabel, p.X + 12);
        Canvas.SetTop(ProbeLabel, p.Y + 8);
        ApplyCounterScale(ProbeLabel, panel);
    }

    private void DrawMeanMarker(ViewState panel, Point p, double col, double row)
    {
        // The undo entry is pushed before anything is added, so an undo removes this marker as one
        // step.
        PushUndoMeasurement(panel);
        FitCanvasToViewport(panel);

        // Unlike the hover probe this read is not throttled: every click measures the file again.
        RoiStatistics.RoiResult? st = !string.IsNullOrEmpty(panel.filePath)
            ? RoiStatistics.MeasureAtPoint(panel.filePath, col, row, 0)
            : null;
        string huLabel;
        if (st.HasValue && st.Value.Count != 0)
        {
            string unit = st.Value.IsHu ? StringTable.GetString182() : StringTable.GetString15();
            huLabel = st.Value.Mean.ToString(StringTable.GetString173()) + unit;
        }
        else
        {
            huLabel = StringTable.GetString642();
        }

        var pc = CreateColorBrush();
        // Unlike the probe crosshair, these parts are hit-testable with a hand cursor, so the
        // placed marker can be picked up after it is drawn.
        var ptL = new Line { X1 = p.X - 8, Y1 = p.Y, X2 = p.X + 8, Y2 = p.Y,
            Stroke = pc, StrokeThickness = 0.5, IsHitTestVisible = true,
            Cursor = System.Windows.Input.Cursors.Hand };
        var ptV = new Line { X1 = p.X, Y1 = p.Y - 8, X2 = p.X, Y2 = p.Y + 8,
            Stroke = pc, StrokeThickness = 0.5, IsHitTestVisible = true,
            Cursor = System.Windows.Input.Cursors.Hand };
        var ptT = new TextBlock { Text = huLabel,
            Foreground = pc, FontSize = 14, FontWeight = FontWeights.SemiBold,
            IsHitTestVisible = true, Cursor = System.Windows.Input.Cursors.Hand };
        PositionLabelAt(panel, ptT, p);

        AttachItem(panel, new Annotation { comment = StringTable.GetString204(),
                color = accentColor, opacity = 0.5,
                visuals = { ptL, ptV, ptT } });
        statusText.Text = StringTable.GetString643() + huLabel
            ;
    }

    /// <summary>
    /// Builds the vectors from vertex b and scales them by pixel spacing, so the angle is measured
    /// in physical space: a=(1,0), b=(0,0), c=(0,1) give 90.
    /// </summary>
    private static double ComputeAngle(Point a, Point b, Point c, double scaleX = 1, double scaleY = 1)
    {
        var ax = (a.X - b.X) * scaleX; var ay = (a.Y - b.Y) * scaleY;
        var cx = (c.X - b.X) * scaleX; var cy = (c.Y - b.Y) * scaleY;
        var aLen = Math.Sqrt(ax * ax + ay * ay); var cLen = Math.Sqrt(cx * cx + cy * cy);
        // A zero-length arm has no direction, so 0 is returned instead of dividing by zero.
        if (aLen < 1e-6 || cLen < 1e-6) return 0;
        var cos = (ax * cx + ay * cy) / (aLen * cLen);
        // The clamp keeps rounding just above 1 or below -1 from making Acos return NaN.
        return Math.Acos(Math.Clamp(cos, -1, 1)) * 180.0 / Math.PI;
    }

    private static System.ValueTuple<double, double> GetPixelSpacing(ViewState vp, bool includeSeriesFallback)
    {
        // When asked, spacing is read from the file and written into the view, so later calls
        // without the fallback reuse it through hasFocus.
        if (includeSeriesFallback && !string.IsNullOrEmpty(vp.filePath))
        {
            var (psx, psy, hasPS) = PixelSpacingReader.ReadPixelSpacing(vp.filePath);
            if (hasPS && psx > 0 && psy > 0)
            {
                vp.scaleX = psx; vp.scaleY = psy; vp.hasFocus = true;
            }
        }
        // Without valid spacing the result is (1, 1), and measurements are then made in plain
        // pixels.
        return vp.hasFocus && vp.scaleY > 0 && vp.scaleX > 0
            ? (vp.scaleY, vp.scaleX) : (1.0, 1.0);
    }

    private void DrawAngleMeasurement(ViewState panel, Point a, Point b, Point c,
        Point a2, Point b2, Point c2)
    {
        PushUndoMeasurement(panel);
        FitCanvasToViewport(panel);

        // The drawn lines use the canvas points a, b and c, while the angle is taken from the
        // image points a2, b2 and c2 so canvas zoom and pan don't distort it.
        var (scaleX, scaleY) = GetPixelSpacing(panel, true);
        var angle = ComputeAngle(a2, b2, c2, scaleX, scaleY);
        var color = CreateColorBrush();
        // Line thickness is held at 0.5 or more so thin settings still leave a visible, clickable
        // line.
        var threickness = Math.Max(0.5, lineThickness);
        var line1 = new Line { X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y,
            Stroke = color, StrokeThickness = threickness,
            IsHitTestVisible = true, Cursor = System.Windows.Input.Cursors.Hand };
        var line2 = new Line { X1 = b.X, Y1 = b.Y, X2 = c.X, Y2 = c.Y,
            Stroke = color, StrokeThickness = threickness,
            IsHitTestVisible = true, Cursor = System.Windows.Input.Cursors.Hand };
        var vertexDot = new Ellipse { Width = 6, Height = 6, Fill = color,
            Stroke = color, IsHitTestVisible = false };
        Canvas.SetLeft(vertexDot, b.X - 3);
        Canvas.SetTop(vertexDot, b.Y - 3);
        var label = new TextBlock { Text = angle.ToString(StringTable.GetString173()) + StringTable.GetString229(),
            Foreground = color, FontSize = 14, FontWeight = FontWeights.SemiBold,
            IsHitTestVisible = true, Cursor = System.Windows.Input.Cursors.Hand };
        Canvas.SetLeft(label, b.X + 10); Canvas.SetTop(label, b.Y - 18);

        AttachItem(panel, new Annotation
            {
                comment = StringTable.GetString644(), color = accentColor, opacity = threickness,
                visuals = { line1, line2, vertexDot, CreateMarker(a.X, a.Y, color),
                    CreateMarker(b.X, b.Y, color), CreateMarker(c.X, c.Y, color), label }
            });
        statusText.Text =
            StringTable.GetString645() + angle.ToString(StringTable.GetString173()) + StringTable.GetString229();
    }

    private void ClearMeasurement(ViewState panel, bool clearGridLabel)
    {
        // Removes the half-built measurement's visuals and empties all three pending point lists,
        // so the next click starts a new measurement.
        if (SecondLineMarker != null) { RemoveElementFromPanel(SecondLineMarker, panel); SecondLineMarker = null; }
        if (SecondLineLabel != null) { RemoveElementFromPanel(SecondLineLabel, panel); SecondLineLabel = null; }
        foreach (var el in angleSegments) RemoveElementFromPanel(el, panel);
        angleSegments.Clear(); pendingPoints.Clear(); angleImagePoints.Clear();
        statusText.Text = clearGridLabel
            ? Localizer.Choose(StringTable.GetString648(), StringTable.GetString649())
            : Localizer.Choose(StringTable.GetString646(), StringTable.GetString647());
    }
}
