/*
 * Routes mouse presses and moves on each viewer pane to the active tool, and turns stored pixel
 * buffers into the displayed bitmap. HandleMouseDown chooses a tool: the right button maps to
 * window/level and the middle button always pans. It either finishes the action at once or sets
 * dragMode, DragPane and LastDragPoint and captures the mouse. HandleMouseMove reads those shared
 * fields to pan, zoom, step slices, change window/level or resize a shape. Window/level changes go
 * through RequestRender, which throttles drawing and can copy the window to linked panes, and
 * LoadPixelData must fill a view's buffer fields before RenderPixels can draw it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Controls.Primitives;
using Dialogs;
using StringTable = Resources.StringTable;

namespace SyneRen;

internal partial class MainWindow :
    Window {
    // ═══════════════════════════════════════════════════════════════════
    // MOUSE
    // ═══════════════════════════════════════════════════════════════════

    private void HandleMouseDown(ViewState view, MouseButtonEventArgs e) {
        // While a dialog is open every press is consumed with a status message, so no tool acts
        // behind the dialog.
        if (IsDialogOpen) {
            statusText.Text = Localizer.Choose(StringTable.GetString606(), StringTable.GetString607());
            e.Handled = true;
            return;
        }

        // A left press on a different pane from the one where placement started, while
        // HasAnyAnnotations reports true, cancels the transient shapes and the placement. That
        // press only activates the pane and starts no new action.
        if (e.ChangedButton == MouseButton.Left && PlacementPane != null && !ReferenceEquals(PlacementPane, view)
            && HasAnyAnnotations()) {
            ClearTransientShapes();
            PlacementPane = null;
            ApplyCellState(view.slotIndex);
            statusText.Text = Localizer.Choose(StringTable.GetString608(), StringTable.GetString609());
            e.Handled = true;
            return;
        }

        if (e.ChangedButton == MouseButton.Left) {
            // PlacementPane records which pane owns the current left-button placement, which the
            // check above and the angle preview in HandleMouseMove compare against.
            PlacementPane = view;
        }

        ApplyCellState(view.slotIndex);     // click on slot → activate

        // LastDragPoint is in frameBorder coordinates, the same space HandleMouseMove uses for
        // pan, zoom, stack and window/level deltas. Shape tools use canvas coordinates instead.
        LastDragPoint = e.GetPosition(view.frameBorder);
        DragPane = view;

        // During the registration match phase with point picking on, left clicks go to the
        // match-point handler before any tool logic runs.
        if (RegistrationPhaseField == RegPhase.Match && IsPickingMatchPoints && e.ChangedButton == MouseButton.Left) {
            HandleMatchPointClick(view, e.GetPosition(view.canvas));
            e.Handled = true;
            return;
        }

        // Middle button always pans, whatever the current tool.
        if (e.ChangedButton == MouseButton.Middle) {
            dragMode = DragMode.Pan;
            view.frameBorder.CaptureMouse();
            e.Handled = true;
            return;
        }
        // Right button acts as the window/level tool.
        Tool toolToHandle = e.ChangedButton == MouseButton.Right ? Tool.Wwwc : activeTool;
        // A right press while the angle tool is active or points are pending cancels the tool
        // instead of acting as window/level.
        if (e.ChangedButton == MouseButton.Right &&
            (activeTool == Tool.Angle || pendingPoints.Count > 0)) {
            ResetToolSelection();
            e.Handled = true;
            return;
        }
        // In 3D cursor mode, a left click with no length line, marker or pending points goes to
        // the viewport click handler, and the returned task is not awaited here.
        if (IsCursor3DMode && e.ChangedButton == MouseButton.Left
            && measureLine == null && PointMarker == null && pendingPoints.Count == 0) {
            HandleViewportClickAsync(view, e);
            e.Handled = true;
            return;
        }
        if (e.ChangedButton == MouseButton.Left) {
            // With window/level or pan, a left click first hit-tests annotations, and a hit
            // selects it and leaves dragMode at None.
            if (toolToHandle is Tool.Wwwc or Tool.Pan) {
                Point pp = e.GetPosition(view.canvas);
                Annotation? target = HitTestItem(view, pp);
                if (target != null) {
                    SelectItem(view, target);
                    // For window/level, an annotation whose comment equals string 205 and has at
                    // least one visual also starts a grab of its first visual.
                    if (toolToHandle == Tool.Wwwc && target.comment == StringTable.GetString205()
                        && target.visuals.Count > 0) {
                        BeginGrab(view, target, target.visuals[0], e);
                    }
                    dragMode = DragMode.None;
                    e.Handled = true;
                    return;
                }
                // Pan empty-space click falls through to pan-drag below.
                if (toolToHandle == Tool.Wwwc) {
                    SelectItem(view, null);
                    e.Handled = true;
                    return;
                }
            }
        }
        // A window/level press that reaches here returns without setting dragMode. A right-button
        // drag is promoted to window/level in HandleMouseMove once it moves more than 4 pixels
        // from RightPressPoint.
        if (toolToHandle == Tool.Wwwc) { e.Handled = true; return; }

        if (toolToHandle == Tool.Length) {
            // First click anchors the start point, the second click completes the measurement.
            Point p = e.GetPosition(view.canvas);
            // The click must map into image coordinates. Outside the image nothing is anchored,
            // and any pending start point is kept.
            if (!TryViewportToImage(view, p.X, p.Y, out double ix, out double iy)) {
                statusText.Text = Localizer.Choose(StringTable.GetString610(), StringTable.GetString611());
                e.Handled = true;
                return;
            }
            // view.dragStart holds the canvas anchor and view.lastPoint the image-space anchor.
            // The idle-hover preview in HandleMouseMove reads both, and DrawMeasurement reads both
            // on the second click.
            if (view.dragStart == null) {
                view.dragStart = p;
                view.lastPoint = new Point(ix, iy);
                // Thickness is divided by the current scale so the line keeps a steady on-screen
                // width, with a floor of 0.5 before dividing.
                measureLine = new Line {
                    X1 = p.X, Y1 = p.Y, X2 = p.X, Y2 = p.Y,
                    Stroke = CreateColorBrush(),
                    StrokeThickness = Math.Max(0.5, lineThickness) / GetCurrentScale(),
                    IsHitTestVisible = false
                };
                previewLabel = new TextBlock {
                    Text = StringTable.GetString448(),
                    Foreground = CreateColorBrush(),
                    FontSize = 14, FontWeight = FontWeights.SemiBold,
                    IsHitTestVisible = false
                };
                view.canvas.Children.Add(measureLine);
                view.canvas.Children.Add(previewLabel);
                ApplyCounterScale(previewLabel, view);
                PositionLabelAtPoint(view, previewLabel, p, 8, -8);
                statusText.Text = Localizer.Choose(StringTable.GetString612(), StringTable.GetString613());
            } else {
                // Finish.
                DrawMeasurement(view, view.dragStart.Value, p, view.lastPoint, new Point(ix, iy));
                // Clearing dragStart stops the hover preview. The removals are wrapped in
                // try/catch so a shape already gone from the canvas does not throw.
                view.dragStart = null;
                if (measureLine != null) {
                    try { view.canvas.Children.Remove(measureLine); } catch { }
                    measureLine = null;
                }
                if (previewLabel != null) {
                    try { view.canvas.Children.Remove(previewLabel); } catch { }
                    previewLabel = null;
                }
            }
            e.Handled = true;
            return;
        }

        // VHS/VLAS, TPA, NA, the ratio tools and the ET tube each delegate to their own click
        // handler, and the press is always consumed.
        if (toolToHandle == Tool.Vhs || toolToHandle == Tool.Vlas) {
            HandleVhsVlasClick(view, toolToHandle, e);
            e.Handled = true;
            return;
        }
        if (toolToHandle == Tool.Tpa) {
            HandleLineClick(view, e);
            e.Handled = true;
            return;
        }
        if (toolToHandle == Tool.Na) {
            HandleNaToolClick(view, e);
            e.Handled = true;
            return;
        }
        if (toolToHandle == Tool.Ttir || toolToHandle == Tool.KidneyL2L || toolToHandle == Tool.KidneyL2R) {
            HandleRatioToolClick(view, toolToHandle, e);
            e.Handled = true;
            return;
        }
        if (toolToHandle == Tool.EtTube) {
            HandleEtTubeClick(view, e);
            e.Handled = true;
            return;
        }

        if (toolToHandle == Tool.Angle) {
            // Each click adds a point; from the third point on the angle is drawn.
            Point p = e.GetPosition(view.canvas);
            if (!TryViewportToImage(view, p.X, p.Y, out double ix, out double iy)) {
                statusText.Text = Localizer.Choose(StringTable.GetString614(), StringTable.GetString615());
                e.Handled = true;
                return;
            }
            // pendingPoints keeps canvas positions and angleImagePoints keeps image positions at
            // the same index, so the two lists must grow together.
            Point normPt = new(ix, iy);
            if (pendingPoints.Count > 0) {
                // Finalize the segment from the previous point.
                var prev = pendingPoints[pendingPoints.Count - 1];
                // The committed segment is kept in angleSegments so it can be removed later along
                // with the rest of the angle.
                var seg = new Line {
                    X1 = prev.X, Y1 = prev.Y, X2 = p.X, Y2 = p.Y,
                    Stroke = CreateColorBrush(),
                    StrokeThickness = Math.Max(0.5, lineThickness) / GetCurrentScale(),
                    IsHitTestVisible = false
                };
                view.canvas.Children.Add(seg);
                angleSegments.Add(seg);
            }
            pendingPoints.Add(p);
            angleImagePoints.Add(normPt);
            // From the third point on, each click draws an angle from the last three points. With
            // five points that uses indices 2, 3 and 4 of both lists.
            if (pendingPoints.Count >= 3) {
                int n = pendingPoints.Count;
                DrawAngleMeasurement(view, pendingPoints[n - 3], pendingPoints[n - 2], pendingPoints[n - 1],
                      angleImagePoints[n - 3], angleImagePoints[n - 2], angleImagePoints[n - 1]);
            }
            // Live preview line keeps tracking the cursor through the whole flow.
            if (SecondLineMarker == null) {
                SecondLineMarker = new Line {
                    Stroke = CreateColorBrush(),
                    StrokeThickness = Math.Max(0.5, lineThickness) / GetCurrentScale(),
                    IsHitTestVisible = false
                };
                view.canvas.Children.Add(SecondLineMarker);
            }
            // The preview line collapses onto the new point until the next mouse move stretches it
            // toward the cursor.
            SecondLineMarker.X1 = p.X; SecondLineMarker.Y1 = p.Y;
            SecondLineMarker.X2 = p.X; SecondLineMarker.Y2 = p.Y;
            if (SecondLineLabel == null) {
                SecondLineLabel = new TextBlock {
                    Foreground = CreateColorBrush(),
                    FontSize = 14, FontWeight = FontWeights.SemiBold,
                    IsHitTestVisible = false,
                    Text = StringTable.GetString15()
                };
                view.canvas.Children.Add(SecondLineLabel);
                ApplyCounterScale(SecondLineLabel, view);
            }
            // The status text has three forms: one point, two points, and three or more with the
            // point count placed between two strings.
            statusText.Text = pendingPoints.Count >= 2
                ? (pendingPoints.Count >= 3
                    ? Localizer.Choose(
                        $"{StringTable.GetString616()}{pendingPoints.Count}{StringTable.GetString617()}",
                        $"{StringTable.GetString618()}{pendingPoints.Count}{StringTable.GetString619()}")
                    : Localizer.Choose(StringTable.GetString620(), StringTable.GetString621()))
                : Localizer.Choose(StringTable.GetString622(), StringTable.GetString623());
            e.Handled = true;
            return;
        }

        if (toolToHandle is Tool.Pencil or Tool.Freehand) {
            // The last argument tells BeginFreehand whether this is the pencil. Capturing the
            // mouse keeps moves arriving while the cursor leaves the frame.
            BeginFreehand(view, e.GetPosition(view.canvas), toolToHandle == Tool.Pencil);
            view.frameBorder.CaptureMouse();
            e.Handled = true;
            return;
        }

        if (toolToHandle == Tool.Ellipse || toolToHandle == Tool.HuProbe) {
            // Any previous ellipse marker is removed first, so only one in-progress ellipse
            // exists.
            if (PointMarker != null) {
                try { view.canvas.Children.Remove(PointMarker); } catch { }
                PointMarker = null;
            }
            dragMode = DragMode.Ellipse;
            var origin = e.GetPosition(view.canvas);
            // view.dragEnd stores the drag origin here, and HandleMouseMove sizes the ellipse from
            // it. AnchorPoint keeps the same origin.
            view.dragEnd = origin;
            AnchorPoint = origin;
            PointMarker = new Ellipse {
                Stroke = CreateColorBrush(),
                StrokeThickness = Math.Max(0.5, lineThickness) / GetCurrentScale(),
                Fill = new SolidColorBrush(Color.FromArgb(40, accentColor.R, accentColor.G, accentColor.B)),
                Width = 1, Height = 1,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(PointMarker, origin.X);
            Canvas.SetTop(PointMarker, origin.Y);
            FitCanvasToViewport(view);
            view.canvas.Children.Add(PointMarker);
            view.frameBorder.CaptureMouse();
            statusText.Text = Localizer.Choose(StringTable.GetString624(), StringTable.GetString625());
            e.Handled = true;
            return;
        }

        if (toolToHandle == Tool.Arrow) {
            // The arrow reuses measureLine, so any leftover line is removed before a new one
            // starts at the press point.
            if (measureLine != null) {
                try { view.canvas.Children.Remove(measureLine); } catch { }
                measureLine = null;
            }
            dragMode = DragMode.Arrow;
            var pos = e.GetPosition(view.canvas);
            // dragStart must be set for the arrow branch in HandleMouseMove to extend the line.
            view.dragStart = pos;
            measureLine = new Line {
                X1 = pos.X, Y1 = pos.Y, X2 = pos.X, Y2 = pos.Y,
                Stroke = CreateColorBrush(),
                StrokeThickness = Math.Max(0.5, lineThickness) / GetCurrentScale(),
                IsHitTestVisible = false
            };
            FitCanvasToViewport(view);
            view.canvas.Children.Add(measureLine);
            view.frameBorder.CaptureMouse();
            statusText.Text = Localizer.Choose(StringTable.GetString626(), StringTable.GetString627());
            e.Handled = true;
            return;
        }

        if (toolToHandle == Tool.SpineLabel) {
            DrawLabelAtPoint(view, e.GetPosition(view.canvas));
            e.Handled = true;
            return;
        }

        if (toolToHandle == Tool.Text) {
            var norm = e.GetPosition(view.canvas);
            ShowTextEditor(view, norm);
            e.Handled = true;
            return;
        }

        // Remaining tools map to a drag mode, and any tool not listed falls back to pan.
        DragMode mode = toolToHandle switch {
            Tool.Wwwc => DragMode.Wwwc,
            Tool.Stack => DragMode.Stack,
            Tool.Zoom => DragMode.Zoom,
            Tool.Pan => DragMode.Pan,
            _ => DragMode.Pan,
        };
        dragMode = mode;
        // Resetting IsDragUndoPushed lets the first window/level move push exactly one undo state.
        // Zeroing StackDragRemainder stops sub-step motion from an earlier drag from carrying
        // over.
        IsDragUndoPushed = false;
        StackDragRemainder = 0;
        view.frameBorder.CaptureMouse();
        e.Handled = true;
    }

    private void HandleMouseMove(ViewState view, MouseEventArgs e) {
        // A right press that moves more than 4 pixels from RightPressPoint, with no drag mode active,
        // is converted into a window/level drag starting at the current point.
        if (!IsRightDragWwwc && ReferenceEquals(RightPressPane, view) && e.RightButton == MouseButtonState.Pressed && dragMode == DragMode.None) {
            // Distance is measured in frameBorder coordinates. A move of (3, 3) gives about 4.24
            // and promotes the drag, while (2, 3) gives about 3.61 and does not.
            var p = e.GetPosition(view.frameBorder);
            double dx = p.X - RightPressPoint.X, dy = p.Y - RightPressPoint.Y;
            if (Math.Sqrt(dx * dx + dy * dy) > 4) {
                IsRightDragWwwc = true;
                dragMode = DragMode.Wwwc;    // promote right-drag to WWWC
                IsDragUndoPushed = false;
                DragPane = view;
                // LastDragPoint is reset to the current point, so the first window/level delta
                // starts here and not at the press point.
                LastDragPoint = p;
            }
        }
        // With the ellipse or probe tool and no ellipse drag or pan in progress, every move only
        // updates the probe and nothing below runs.
        if (activeTool == Tool.Ellipse || activeTool == Tool.HuProbe) {
            if (dragMode != DragMode.Ellipse && dragMode != DragMode.Pan) {
                var p = e.GetPosition(view.canvas);
                UpdateProbe(view, p);
                e.Handled = true;
                return;
            }
        }
        // Freehand points are added only on the pane where the stroke started.
        if (dragMode == DragMode.Freehand && ReferenceEquals(DragPane, view)) {
            AddFreehandPoint(e.GetPosition(view.canvas));
            e.Handled = true;
            return;
        }
        // Multi-segment angle preview: update the live line to the cursor.
        if (activeTool == Tool.Angle && pendingPoints.Count > 0 && SecondLineMarker != null) {
            // Only the placement pane, or any pane when none is set, updates the angle preview.
            if (PlacementPane == null || ReferenceEquals(PlacementPane, view)) {
                var p = e.GetPosition(view.canvas);
                var last = pendingPoints[pendingPoints.Count - 1];
                SecondLineMarker.X1 = last.X;  SecondLineMarker.Y1 = last.Y;
                SecondLineMarker.X2 = p.X;     SecondLineMarker.Y2 = p.Y;
                // With at least two committed points, show the angle the cursor position would give.
                if (SecondLineLabel != null && pendingPoints.Count >= 2) {
                    var prev = pendingPoints[pendingPoints.Count - 2];
                    var cur = last;
                    // Pixel spacing is passed to ComputeAngle so the previewed angle takes the
                    // pixel scale into account.
                    var (sx, sy) = GetPixelSpacing(view, false);
                    var theta = ComputeAngle(prev, cur, p, sx, sy);
                    SecondLineLabel.Text = theta.ToString(StringTable.GetString173()) + StringTable.GetString229();
                    PositionLabelAtPoint(view, SecondLineLabel, cur, 10, -10);
                }
                e.Handled = true;
                return;
            }
        }
        if (dragMode == DragMode.None || !ReferenceEquals(DragPane, view)) {
            // Idle hover — live preview while placing a Length / Arrow tool.
            if (view.dragStart.HasValue && measureLine != null) {
                var p = e.GetPosition(view.canvas);
                measureLine.X2 = p.X;
                measureLine.Y2 = p.Y;
                if (previewLabel != null) {
                    // The preview distance is measured in image coordinates from view.lastPoint.
                    // With hasFocus each axis is weighted by the view's scale factors; without it,
                    // dx 3 and dy 4 give 5.
                    double mm = 0;
                    if (TryViewportToImage(view, p.X, p.Y, out double iMx, out double iMy)) {
                        var anchorIdle = view.lastPoint;
                        double dxN = iMx - anchorIdle.X;
                        double dyN = iMy - anchorIdle.Y;
                        mm = view.hasFocus
                            ? Math.Sqrt(dxN * dxN * view.scaleY * view.scaleY +
                                        dyN * dyN * view.scaleX * view.scaleX)
                            : Math.Sqrt(dxN * dxN + dyN * dyN);
                        previewLabel.Text = FormatMeasurement(mm, view.hasFocus);
                    }
                    // The label still follows the cursor when the point is outside the image, and
                    // keeps its last text.
                    PositionLabelAtPoint(view, previewLabel, p, 8, -8);
                }
            }
            return;
        }
        // Deltas are incremental because LastDragPoint is updated on every move, not only at the
        // press.
        var p2 = e.GetPosition(view.frameBorder);
        double dx2 = p2.X - LastDragPoint.X, dy2 = p2.Y - LastDragPoint.Y;
        LastDragPoint = p2;

        if (dragMode == DragMode.Pan) {
            if (CursorPatientPoint != null) {
                ResetViewportOverlays();
            }
            // Pan works in frameBorder pixels, so one pixel of mouse movement shifts the image by
            // one screen pixel.
            view.panX += dx2;
            view.panY += dy2;
            ApplyTransforms(view);
            // When the secondary option is checked, pan and zoom are also propagated across the
            // series.
            if (IsSecondaryOptionChecked) {
                PropagateSeriesState(view);
            }
        } else if (dragMode == DragMode.Zoom) {
            if (CursorPatientPoint != null) {
                ResetViewportOverlays();
            }
            // Zoom grows exponentially with upward motion. A drag up 100 pixels (dy -100)
            // multiplies zoom by e, about 2.72, down 100 divides by it, and the result is clamped
            // to 0.05 through 30.
            double factor = Math.Exp(-dy2 * 0.010);
            view.zoom = Math.Clamp(view.zoom * factor, 0.05, 30.0);
            ApplyTransforms(view);
            if (IsSecondaryOptionChecked) {
                PropagateSeriesState(view);
            }
            statusText.Text = $"{StringTable.GetString628()}{view.zoom.ToString(StringTable.GetString175())}{StringTable.GetString629()}";
        } else if (dragMode == DragMode.Stack) {
            // Accumulate sub-step motion so slow drags still advance.
            StackDragRemainder -= dy2;
            double sliceSpacingPx = GetTickSpacing(view);
            // The cast truncates toward zero. With a spacing of 10 and a remainder of 25, the
            // slice moves by 2 steps and the remainder becomes 5. Upward motion (negative dy)
            // makes the remainder positive.
            int steps = (int)(StackDragRemainder / sliceSpacingPx);
            if (steps != 0) {
                StackDragRemainder -= steps * sliceSpacingPx;
                // ChangeSliceAsync is started but not awaited, so several steps can be requested
                // before earlier ones complete.
                ChangeSliceAsync(view, steps);
            }
        } else if (dragMode == DragMode.Wwwc) {
            if (CursorPatientPoint != null) {
                ResetViewportOverlays();
            }
            // One undo state is pushed per drag, on the first move with any nonzero delta.
            if (!IsDragUndoPushed && (Math.Abs(dx2) > 0 || Math.Abs(dy2) > 0)) {
                IsDragUndoPushed = true;
                PushUndoState();
            }
            // Each pixel right widens the window by 2 and each pixel up raises the level by 2, and
            // width never falls below 1. For example dx 5 and dy -3 add 10 to width and 6 to
            // level.
            view.windowWidth = Math.Max(1.0, view.windowWidth + dx2 * 2.0);
            view.windowLevel = view.windowLevel - dy2 * 2.0;
            view.bottomLeftText.Text = $"{StringTable.GetString630()}{Math.Round(view.windowLevel)}{StringTable.GetString631()}{Math.Round(view.windowWidth)}";
            // The secondary label is updated only when this pane is the current cell, and it shows
            // width before level.
            if (ReferenceEquals(view, GetCurrentCell())) SecondaryWwwcLabel.Text = $"{StringTable.GetString632()}{Math.Round(view.windowWidth)}{StringTable.GetString633()}{Math.Round(view.windowLevel)}";
            RequestRender(view);
        } else if (dragMode == DragMode.Ellipse && view.dragEnd.HasValue && PointMarker != null) {
            // Axis-aligned ellipse between drag origin and current mouse position.
            var cur = e.GetPosition(view.canvas);
            var o = view.dragEnd.Value;
            double x = Math.Min(o.X, cur.X);
            double y = Math.Min(o.Y, cur.Y);
            // Width and height are at least 1, so a press without motion still leaves a 1×1
            // marker.
            double w = Math.Max(1, Math.Abs(cur.X - o.X));
            double h = Math.Max(1, Math.Abs(cur.Y - o.Y));
            Canvas.SetLeft(PointMarker, x);
            Canvas.SetTop(PointMarker, y);
            PointMarker.Width = w;
            PointMarker.Height = h;
        } else if (dragMode == DragMode.Arrow && view.dragStart.HasValue && measureLine != null) {
            var cur = e.GetPosition(view.canvas);
            measureLine.X2 = cur.X;
            measureLine.Y2 = cur.Y;
        }
    }

    /// <summary>
    /// Fills the fields RenderPixels reads: stored values, column count in minIndex, row count in
    /// maxIndex, slope in opacity, intercept in threshold and the Mono1 flag in isEnabled. A null
    /// buffer, non-positive size or too few stored values clears indices and bitmap, so later
    /// renders return early.
    /// </summary>
    private void LoadPixelData(ViewState view, DicomImageLoader.LoadedImage image) {
        var buff = image.LiveWindow;
        if (buff == null || buff.Cols < 1 || buff.Rows < 1 || buff.Stored.Length < buff.Cols * buff.Rows) {
            view.indices = null;
            view.bitmap = null;
            return;
        }
        view.indices = buff.Stored;
        view.minIndex = buff.Cols;
        view.maxIndex = buff.Rows;
        view.opacity = buff.Slope;
        view.threshold = buff.Intercept;
        view.isEnabled = buff.Mono1;
    }

    /// <summary>
    /// Throttles rendering to once per 40 ms of TickCount64. A call inside the window queues at
    /// most one deferred render at Render priority, so the last window/level value is still drawn
    /// after the mouse stops. The deferred render does not update LastRenderTicks.
    /// </summary>
    private void RequestRender(ViewState view) {
        var started = Environment.TickCount64;
        if (started - LastRenderTicks < 40) {
            if (!IsRenderDeferred) {
                IsRenderDeferred = true;
                // Schedule a deferred re-render so the final value lands
                // even when no further events arrive.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () => {
                    IsRenderDeferred = false;
                    RenderLinkedPanels(view);
                });
            }
            return;
        }
        LastRenderTicks = started;
        RenderLinkedPanels(view);
    }

    /// <summary>
    /// Renders the source pane and, when the primary option is checked, copies its width and level
    /// to every other pane with a series. It also updates that pane's overlay text and re-renders
    /// it with the same values.
    /// </summary>
    private void RenderLinkedPanels(ViewState view) {
        RenderPixels(view, view.windowWidth, view.windowLevel);
        if (!IsPrimaryOptionChecked) return;
        foreach (var other in viewers) {
            if (other == null || ReferenceEquals(other, view) || other.series == null) continue;
            other.windowWidth = view.windowWidth;
            other.windowLevel = view.windowLevel;
            other.bottomLeftText.Text = $"{StringTable.GetString630()}{Math.Round(other.windowLevel)}{StringTable.GetString631()}{Math.Round(other.windowWidth)}";
            RenderPixels(other, view.windowWidth, view.windowLevel);
        }
    }

    private static void RenderPixels(ViewState view, double windowWidth, double windowLevel) {
        int[]? stored = view.indices;
        if (stored == null || view.minIndex < 1 || view.maxIndex < 1) return;
        int n = view.minIndex * view.maxIndex;
        if (stored.Length < n) return;
        // Each pixel takes 4 bytes in Bgra32, so a 512×512 image needs 1,048,576 bytes, and the
        // stride passed to WritePixels is columns × 4.
        var pixeline = new byte[n * 4];
        DicomImageLoader.FillWindowedGrayscale(stored, view.minIndex, view.maxIndex,
                    view.opacity, view.threshold, view.isEnabled, view.isReady,
                    windowWidth, windowLevel, pixeline);
        var wb = view.bitmap;
        // The bitmap is reused while its size matches the buffer and recreated at 96 DPI when it
        // does not. Source is reassigned only when the bitmap object changed.
        if (wb == null || wb.PixelWidth != view.minIndex || wb.PixelHeight != view.maxIndex) {
            wb = new WriteableBitmap(view.minIndex, view.maxIndex, 96, 96, PixelFormats.Bgra32, null);
            view.bitmap = wb;
        }
        wb.WritePixels(new Int32Rect(0, 0, view.minIndex, view.maxIndex), pixeline, view.minIndex * 4, 0);
        if (!ReferenceEquals(view.previewImage.Source, wb)) view.previewImage.Source = wb;
    }

    /// <summary>
    /// A series counts as cine only when flagged cine and holding more than one instance.
    /// </summary>
    private static bool IsCineSeries(ViewState view) {
        var series = view.series;
        return series != null && series.IsCine && series.Count > 1;
    }

    /// <summary>
    /// Without a series the count is at least 1. For a cine series it is the current instance's
    /// Frames when positive, with imageIndex clamped into range. Otherwise it is the larger of the
    /// view's frameCount and the series NumberOfFrames.
    /// </summary>
    private static int GetFrameCount(ViewState view) {
        var series = view.series;
        if (series == null) {
            return Math.Max(1, view.frameCount);
        }
        if (series.IsCine && series.Count > 1) {
            int frames = series.Instances[Math.Clamp(view.imageIndex, 0, series.Count - 1)].Frames;
            if (frames > 0) {
                return frames;
            }
        }
        return Math.Max(view.frameCount, series.NumberOfFrames);
    }

    /// <summary>
    /// A non-cine label shows trackIndex + 1 of the frame count. A cine label first shows
    /// imageIndex + 1 of the series count, then trackIndex + 1 of the frames. For example
    /// imageIndex 2 of 10 with trackIndex 0 of 30 gives 3, 10, 1 and 30 between the table strings.
    /// </summary>
    private static string FormatImageLabel(ViewState view, int frameCount) {
        if (!IsCineSeries(view)) {
            return $"{StringTable.GetString634()}{view.trackIndex + 1}{StringTable.GetString252()}{Math.Max(1, frameCount)}";
        }
        return $"{StringTable.GetString516()}{view.imageIndex + 1}{StringTable.GetString252()}{view.series!.Count}{StringTable.GetString635()}{view.trackIndex + 1}{StringTable.GetString252()}{Math.Max(1, frameCount)}";
    }
}
