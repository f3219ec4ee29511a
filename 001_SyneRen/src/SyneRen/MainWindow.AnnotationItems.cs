/*
 * Manages drawn annotations on the viewer canvases: attaching them to a view, selecting, styling,
 * hit-testing, dragging their labels, deleting them with an undo action, and pruning them by id.
 * Each view keeps annotations in its overlays dictionary, keyed by the series key from
 * BuildSeriesKey, and keeps their UI elements in both canvas.Children and the view's visuals list,
 * so every add or remove step touches all three. Each element's Tag points back to its Annotation,
 * which is how the mouse handlers and HitTestItem find the owning item. The file also saves
 * single-slot or side-by-side composite PNG screenshots, inverts bitmap colours and rotates the
 * current cell in 90-degree steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dialogs;
using Resources;
using Brushes = System.Windows.Media.Brushes;
using Cursors = System.Windows.Input.Cursors;
using Ellipse = System.Windows.Shapes.Ellipse;
using Line = System.Windows.Shapes.Line;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using Polygon = System.Windows.Shapes.Polygon;
using Rect = System.Windows.Rect;
using Shape = System.Windows.Shapes.Shape;

namespace SyneRen
{
    internal partial class MainWindow
    {
        /// <summary>
        /// Removes every annotation whose id is greater than minTimestamp from all views and from
        /// the annotations collection, then takes its visuals off each canvas and clears any
        /// selection that pointed at it.
        /// </summary>
        private void PruneStaleEntries(long minTimestamp)
        {
            // Overlay dictionaries can be shared between a view and an entry in annotations, so
            // Distinct keeps the same dictionary from being visited twice.
            var overlayGroups = viewers
                .Where(view => view != null)
                .Select(view => view.overlays)
                .Concat(annotations.Select(entry => entry.overlays))
                .Distinct()
                .ToList();
            // Removed annotations are gathered first so that their visuals can then be detached
            // from every view, not only the view whose dictionary held them.
            var removedAnnotations = new HashSet<Annotation>();
            foreach (var groups in overlayGroups)
            {
                // The dictionary and each list are copied with ToList because items and empty keys
                // are removed from them inside the loops.
                foreach (var group in groups.ToList())
                {
                    foreach (var annotation in group.Value.Where(value => value.id > minTimestamp).ToList())
                    {
                        group.Value.Remove(annotation);
                        removedAnnotations.Add(annotation);
                    }
                    // A key whose list is now empty is dropped, so no series key is left mapped to
                    // an empty list.
                    if (group.Value.Count == 0) groups.Remove(group.Key);
                }
            }
            foreach (var view in viewers)
            {
                if (view == null) continue;
                foreach (var annotation in removedAnnotations)
                {
                    foreach (var element in annotation.visuals)
                    {
                        // A removal failure on one canvas is swallowed so that the remaining
                        // elements and views are still cleaned up.
                        try { ((Panel)view.canvas).Children.Remove(element); }
                        catch { }
                        view.visuals.Remove(element);
                    }
                    if (ReferenceEquals(view.selectedAnnotation, annotation))
                    {
                        view.selectedAnnotation = null;
                    }
                }
            }
        }

        /// <summary>
        /// Adds an annotation to the view's current series group, wires its elements for mouse
        /// interaction, puts them on the canvas, then selects it and refreshes layout and hit-test
        /// state.
        /// </summary>
        private void AttachItem(ViewState view, Annotation annotation)
        {
            var seriesKey = BuildSeriesKey(view);
            annotation.label = seriesKey;
            // An id of zero means none has been assigned yet, so a new one is taken from the
            // running counter; a nonzero id is kept as it is.
            if (annotation.id == 0)
            {
                annotation.id = ++LastAnnotationId;
            }
            AddRemovedUid(seriesKey);
            if (!view.overlays.TryGetValue(seriesKey, out var annotationsForKey))
            {
                annotationsForKey = new List<Annotation>();
                view.overlays[seriesKey] = annotationsForKey;
            }
            annotationsForKey.Add(annotation);

            // Each element is tagged with its annotation so that the mouse handlers and
            // HitTestItem can map a clicked element back to its owner.
            foreach (var element in annotation.visuals)
            {
                element.IsHitTestVisible = true;
                if (element is TextBlock textBlock)
                {
                    textBlock.Tag = annotation;
                    textBlock.Cursor = Cursors.SizeAll;
                    WireLabelHandlers(textBlock);
                }
                else if (element is FrameworkElement fe)
                {
                    fe.Tag = annotation;
                    fe.Cursor = Cursors.Hand;
                    // Unsubscribing before subscribing keeps a handler from being attached twice
                    // when the same annotation is attached again.
                    fe.MouseLeftButtonDown -= OnItemMouseDown;
                    fe.MouseLeftButtonDown += OnItemMouseDown;
                }

                // The Contains check keeps an element from being added twice, which the canvas
                // children collection does not allow.
                if (!view.canvas.Children.Contains(element))
                {
                    view.canvas.Children.Add(element);
                }

                // New elements follow the global annotationsVisible switch, so a hidden layer
                // stays hidden when an item is added to it.
                element.Visibility = annotationsVisible ? Visibility.Visible : Visibility.Collapsed;
                view.visuals.Add(element);
            }

            SelectItem(view, annotation);
            ApplyOverlayLayout(view);
            UpdateHitTestVisibility();
        }

        /// <summary>
        /// Attaches the three drag handlers to a label; each one is removed first, so calling this
        /// again leaves a single subscription of each.
        /// </summary>
        private void WireLabelHandlers(TextBlock textBlock)
        {
            textBlock.MouseLeftButtonDown -= OnMeasureLabelMouseDown;
            textBlock.MouseLeftButtonDown += OnMeasureLabelMouseDown;
            textBlock.MouseMove -= OnLabelMouseMove;
            textBlock.MouseMove += OnLabelMouseMove;
            textBlock.MouseLeftButtonUp -= OnLabelMouseUp;
            textBlock.MouseLeftButtonUp += OnLabelMouseUp;
        }

        /// <summary>
        /// Starts dragging a measurement label: selects its annotation in the owning view, records
        /// the pointer and the label's starting position, and captures the mouse.
        /// </summary>
        private void OnMeasureLabelMouseDown(object sender, MouseButtonEventArgs e)
        {
            // While a drawing tool is active the click is left unhandled, so it reaches the
            // drawing logic instead.
            if (IsDrawingTool(activeTool) || sender is not TextBlock textBlock) return;
            if (textBlock.Tag is Annotation annotation)
            {
                // The owning view is the one whose overlays contain this annotation; if none does,
                // the current cell is used.
                var view = viewers.FirstOrDefault(v => v.overlays.Values.Any(list => list.Contains(annotation))) ?? GetCurrentCell();
                ApplyCellState(view.slotIndex);
                SelectItem(view, annotation);
            }
            // Without a UIElement parent there is nothing to measure positions against, so the
            // event is consumed and no drag starts.
            if (textBlock.Parent is not UIElement parentCanvas)
            {
                e.Handled = true;
                return;
            }

            // LabelDragStartLeft and LabelDragStartTop hold the label's starting Left and Top for this drag.
            DraggedLabel = textBlock;
            LabelDragStart = e.GetPosition(parentCanvas);
            var left = Canvas.GetLeft(textBlock);
            // Canvas.GetLeft and GetTop return NaN when no position is set, so NaN is treated as 0
            // for the arithmetic during the move.
            LabelDragStartLeft = double.IsNaN(left) ? 0 : left;
            var top = Canvas.GetTop(textBlock);
            LabelDragStartTop = double.IsNaN(top) ? 0 : top;
            // Mouse capture keeps the move and up events coming to this label even when the
            // pointer leaves its bounds.
            textBlock.CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Moves the label being dragged by the pointer's offset from the drag start; events from
        /// any other label are ignored.
        /// </summary>
        private void OnLabelMouseMove(object sender, MouseEventArgs e)
        {
            if (sender is not TextBlock textBlock || DraggedLabel != textBlock) return;
            if (textBlock.Parent is not UIElement parentCanvas) return;

            var position = e.GetPosition(parentCanvas);
            // The offset is measured in the parent canvas, so a pointer at (30,20) that started at
            // (10,5) moves the label 20 right and 15 down from its start.
            var delta = position - LabelDragStart;
            Canvas.SetLeft(textBlock, LabelDragStartLeft + delta.X);
            Canvas.SetTop(textBlock, LabelDragStartTop + delta.Y);
            e.Handled = true;
        }

        /// <summary>
        /// Ends a label drag; the label counts as moved only if it is more than half a unit away
        /// from its start on either axis.
        /// </summary>
        private void OnLabelMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TextBlock textBlock) return;

            if (DraggedLabel == textBlock)
            {
                // Releasing capture is wrapped in try/catch so that DraggedLabel is still cleared
                // if the release throws.
                try { textBlock.ReleaseMouseCapture(); }
                catch { }
                DraggedLabel = null;

                var left = Canvas.GetLeft(textBlock);
                var top = Canvas.GetTop(textBlock);
                // The 0.5 threshold treats a plain click, or a jitter of under half a unit, as no
                // move, so such labels are not passed to LabelPlacement.MarkLabel.
                if (!double.IsNaN(left) && !double.IsNaN(top) &&
                    (Math.Abs(left - LabelDragStartLeft) > 0.5 || Math.Abs(top - LabelDragStartTop) > 0.5))
                {
                    LabelPlacement.MarkLabel(textBlock);
                    if (textBlock.Tag is Annotation annotation)
                    {
                        AddRemovedUid(annotation.label);
                    }
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Selects the clicked annotation in its owning view and, with the Pan tool active, starts
        /// grabbing it for a move.
        /// </summary>
        private void OnItemMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (IsDrawingTool(activeTool)) return;
            if (sender is FrameworkElement fe && fe.Tag is Annotation annotation)
            {
                var view = viewers.FirstOrDefault(v => v.overlays.Values.Any(list => list.Contains(annotation))) ?? GetCurrentCell();
                ApplyCellState(view.slotIndex);
                SelectItem(view, annotation);
                // A grab only starts under the Pan tool; with any other non-drawing tool the click
                // just selects.
                if (activeTool == Tool.Pan && sender is UIElement element)
                {
                    BeginGrab(view, annotation, element, e);
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Finds the annotation under point p, first through WPF hit-testing on the canvas and
        /// then, if that finds nothing or throws, through a geometric check of the items in the
        /// view's current series group.
        /// </summary>
        private Annotation HitTestItem(ViewState view, Point p)
        {
            try
            {
                Annotation hit = null;

                VisualTreeHelper.HitTest(
                    view.canvas,
                    null,
                    res =>
                    {
                        if (res.VisualHit is DependencyObject obj)
                        {
                            // The hit visual may be a child of the tagged element, so the search
                            // walks up the visual tree until it reaches an element whose Tag is an
                            // Annotation.
                            while (obj != null)
                            {
                                if (obj is FrameworkElement fe && fe.Tag is Annotation m)
                                {
                                    hit = m;
                                    return HitTestResultBehavior.Stop;
                                }
                                obj = VisualTreeHelper.GetParent(obj);
                            }
                        }
                        return HitTestResultBehavior.Continue;
                    },
                    new PointHitTestParameters(p));

                if (hit != null) return hit;
            }
            catch
            {
            }

            // The geometric fallback looks only at the group for the current series key; items
            // stored under other keys are not found here.
            if (!view.overlays.TryGetValue(BuildSeriesKey(view), out var annotationsForKey)) return null;

            foreach (var annotation in annotationsForKey)
            {
                foreach (var el in annotation.visuals)
                {
                    if (el is Line line)
                    {
                        // A line counts as hit within 10 units of its segment, which gives thin
                        // strokes a usable click margin.
                        var d = DistanceToSegment(p.X, p.Y, line.X1, line.Y1, line.X2, line.Y2);
                        if (d <= 10) return annotation;
                    }
                    else if (el is Ellipse ell)
                    {
                        var left = Canvas.GetLeft(ell);
                        var top = Canvas.GetTop(ell);
                        if (double.IsNaN(left)) left = 0;
                        if (double.IsNaN(top)) top = 0;

                        // The ellipse centre and radii come from its canvas position and size;
                        // radii are kept at 1 or more so that the division below never divides by
                        // zero.
                        var cx = left + ell.Width / 2;
                        var cy = top + ell.Height / 2;
                        var rx = Math.Max(1, ell.Width / 2);
                        var ry = Math.Max(1, ell.Height / 2);

                        var nx = (p.X - cx) / rx;
                        var ny = (p.Y - cy) / ry;

                        // Normalised distance from the outline, scaled by the larger radius. For
                        // example, a 40x20 ellipse at (0,0) has centre (20,10) and radii 20 and
                        // 10; the point (42,10) gives nx = 1.1 and dist = 0.1 * 20 = 2, which is
                        // within 14, so it is a hit.
                        var dist = Math.Abs(Math.Sqrt(nx * nx + ny * ny) - 1.0) * Math.Max(rx, ry);
                        if (dist <= 14) return annotation;
                    }
                    else if (el is TextBlock tb)
                    {
                        var left = Canvas.GetLeft(tb);
                        var top = Canvas.GetTop(tb);
                        if (!double.IsNaN(left) && !double.IsNaN(top))
                        {
                            // Measuring with unbounded space gives the text's natural size; the
                            // box is at least 40 by 16, so that short or empty labels remain
                            // clickable.
                            tb.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                            var desired = tb.DesiredSize;

                            var inText =
                                p.X >= left && p.X <= left + Math.Max(desired.Width, 40) &&
                                p.Y >= top && p.Y <= top + Math.Max(desired.Height, 16);

                            if (inText) return annotation;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the distance from point (px,py) to the segment from (x1,y1) to (x2,y2).
        /// </summary>
        private static double DistanceToSegment(
            double px, double py,
            double x1, double y1, double x2, double y2)
        {
            var dx = x2 - x1;
            var dy = y2 - y1;
            var labelLength = dx * dx + dy * dy;

            // A segment shorter than 0.001 is treated as a single point, which also avoids
            // dividing by almost zero below.
            if (labelLength < 1e-6)
                return Math.Sqrt((px - x1) * (px - x1) + (py - y1) * (py - y1));

            // t is where the point projects along the segment. For (0,0) to (10,0) and the point
            // (5,3), t = 0.5, the projection is (5,0) and the distance is 3.
            var t = ((px - x1) * dx + (py - y1) * dy) / labelLength;
            // Clamping to the end points means the point (15,4) gives t = 1.5, clamped to 1, so
            // the distance is measured to (10,0): the square root of 41, about 6.4.
            t = Math.Clamp(t, 0, 1);

            var projX = x1 + t * dx;
            var projY = y1 + t * dy;

            return Math.Sqrt((px - projX) * (px - projX) + (py - projY) * (py - projY));
        }

        /// <summary>
        /// Marks item as selected and every other annotation in the view as unselected, restyling
        /// each so the thickness change shows, then reports the selection in the status bar.
        /// </summary>
        private void SelectItem(ViewState view, Annotation item)
        {
            foreach (var annotationsForKey in view.overlays.Values)
            {
                foreach (var annotation in annotationsForKey)
                {
                    // Passing null clears the selection in every group, because no annotation is
                    // reference-equal to null.
                    annotation.isSelected = ReferenceEquals(annotation, item);
                    ApplyStyle(annotation, view.zoom);
                }
            }
            view.selectedAnnotation = item;

            if (item != null)
            {
                statusText.Text = Localizer.Choose(
                    StringTable.SelectedPrefix() + item.comment + StringTable.SelectedSuffix(),
                    StringTable.SelectedPrefixAlt() + item.comment + StringTable.SelectedSuffixAlt());
            }
        }

        /// <summary>
        /// Computes a stroke width that stays constant on screen: the base width is divided by
        /// unitsPerBitmapPixel, and selection adds 1.5. For example, opacity 0.2, selected and 0.5
        /// units per pixel give (max(0.5, 0.2) + 1.5) * 2 = 4.
        /// </summary>
        private static double ComputeStrokeThickness(Annotation annotation, double unitsPerBitmapPixel)
        {
            // A scale of zero would divide by zero, so it falls back to a factor of 1.
            var zoom = unitsPerBitmapPixel != 0 ? 1 / unitsPerBitmapPixel : 1;
            var activeBonus = annotation.isSelected ? 1.5 : 0;
            var baseThickness = Math.Max(0.5, annotation.opacity) + activeBonus;
            return Math.Max(0.4, baseThickness * zoom);
        }

        /// <summary>
        /// Colours and sizes every visual of an annotation: shapes get the stroke and thickness,
        /// polygons are also filled, and text gets the foreground colour.
        /// </summary>
        private static void ApplyStyle(Annotation annotation, double unitsPerBitmapPixel = 1)
        {
            var brush = new SolidColorBrush(annotation.color);
            var lineThickness = ComputeStrokeThickness(annotation, unitsPerBitmapPixel);

            foreach (var el in annotation.visuals)
            {
                if (el is Shape shape)
                {
                    // When the annotation's comment equals StringTable.FixedStrokeComment, the
                    // shape's existing stroke colour is kept and only its thickness is updated.
                    if (!string.Equals(
                        annotation.comment,
                        StringTable.FixedStrokeComment(),
                        StringComparison.Ordinal))
                    {
                        shape.Stroke = brush;
                    }

                    shape.StrokeThickness = lineThickness;
                }

                if (el is Polygon poly)
                {
                    poly.Fill = brush;
                }

                if (el is TextBlock tb)
                {
                    tb.Foreground = brush;
                }
            }
        }

        /// <summary>
        /// Removes the selected annotation from its group, its canvas and the view's visuals, then
        /// pushes an undo action that restores it at its former position in the list.
        /// </summary>
        private void DeleteItem(ViewState view)
        {
            var annotation = view.selectedAnnotation;
            if (annotation == null)
            {
                statusText.Text = Localizer.Choose(StringTable.NothingSelected(), StringTable.NothingSelectedAlt());
                return;
            }

            // The list index is recorded before removal so that undo can reinsert the item in the
            // same order; it stays -1 if the item was not found in any group.
            var index = -1;
            if (view.overlays.TryGetValue(annotation.label, out var group))
            {
                index = group.IndexOf(annotation);
                group.Remove(annotation);
                if (group.Count == 0)
                {
                    view.overlays.Remove(annotation.label);
                }
            }

            foreach (var element in annotation.visuals)
            {
                view.canvas.Children.Remove(element);
                view.visuals.Remove(element);
            }

            view.selectedAnnotation = null;
            annotation.isSelected = false;
            ApplyStyle(annotation, view.zoom);
            AddRemovedUid(annotation.label);

            // An undo action is pushed only when the annotation's group was found, since group is
            // the list the undo puts the item back into.
            if (group != null)
            {
                var groupKey = annotation.label;
                PushUndoAction(() =>
                {
                    // If the key was dropped when the group became empty, the undo puts the same
                    // list object back under that key.
                    if (!view.overlays.TryGetValue(groupKey, out var restored))
                    {
                        restored = group;
                        view.overlays[groupKey] = restored;
                    }
                    if (!restored.Contains(annotation))
                    {
                        // The saved index is reused only while it is still within the list;
                        // otherwise the item is appended.
                        restored.Insert(index >= 0 && index <= restored.Count ? index : restored.Count, annotation);
                    }
                    foreach (var element in annotation.visuals)
                    {
                        if (!view.canvas.Children.Contains(element)) view.canvas.Children.Add(element);
                        if (!view.visuals.Contains(element)) view.visuals.Add(element);
                    }
                    AddRemovedUid(groupKey);
                }, Localizer.Choose(StringTable.DeleteUndoLabel(), StringTable.DeleteUndoLabelAlt()));
            }

            statusText.Text = Localizer.Choose(StringTable.ItemDeleted(), StringTable.ItemDeletedAlt());
        }

        /// <summary>
        /// Shows or hides the four corner text blocks of every view according to showOverlays;
        /// leftText and rightText, where present, are set to Visible in both cases.
        /// </summary>
        private void UpdateOverlayVisibility()
        {
            var visibility = showOverlays ? Visibility.Visible : Visibility.Collapsed;
            foreach (var view in viewers)
            {
                view.topLeftText.Visibility = visibility;
                view.topRightText.Visibility = visibility;
                view.bottomLeftText.Visibility = visibility;
                view.bottomRightText.Visibility = visibility;
                if (view.leftText != null)
                {
                    view.leftText.Visibility = Visibility.Visible;
                }
                if (view.rightText != null)
                {
                    view.rightText.Visibility = Visibility.Visible;
                }
            }
            statusText.Text = showOverlays
                ? Localizer.Choose(StringTable.OverlaysShown(), StringTable.OverlaysShownAlt())
                : Localizer.Choose(StringTable.OverlaysHidden(), StringTable.OverlaysHiddenAlt());
        }

        /// <summary>
        /// Saves a PNG of one slot, or of all slots side by side when slot is negative, into the
        /// configured folder or a default folder on the desktop; every failure is reported in the
        /// status bar.
        /// </summary>
        private void SaveScreenshot(int slot)
        {
            try
            {
                var folder = viewerSettings.ScreenshotFolder;
                // An empty or whitespace setting falls back to the desktop folder; CreateDirectory
                // succeeds if the folder already exists.
                if (string.IsNullOrWhiteSpace(folder))
                {
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), StringTable.ScreenshotFolderName());
                }
                Directory.CreateDirectory(folder);

                BitmapSource bitmap = null;
                string name;
                if (slot < 0)
                {
                    bitmap = RenderCompositeImage();
                    name = StringTable.CompositeScreenshotName();
                }
                else
                {
                    if (slot >= viewers.Count)
                    {
                        statusText.Text = Localizer.Choose(
                            $"{StringTable.SlotPrefix()}{slot + 1}{StringTable.SlotOutOfRange()}{viewers.Count}{StringTable.LayoutPrefix()}{gridRows}{StringTable.DimensionSeparator()}{gridColumns}{StringTable.GetString153()}",
                            $"{StringTable.SlotPrefix()}{slot + 1}{StringTable.SlotOutOfRangeAlt()}{viewers.Count}{StringTable.LayoutPrefixAlt()}{gridRows}{StringTable.DimensionSeparator()}{gridColumns}{StringTable.GetString153()}");
                        return;
                    }

                    // The viewer whose slotIndex matches is preferred; if none does, the list
                    // position is used as the slot.
                    var grid = (viewers.FirstOrDefault(view => view.slotIndex == slot) ?? viewers[slot]).overlayGrid;
                    grid.UpdateLayout();
                    // A grid under 2 units on either side is taken as not shown, for example a
                    // cell of a collapsed layout, so nothing is captured.
                    if (grid.ActualWidth < 2 || grid.ActualHeight < 2)
                    {
                        statusText.Text = Localizer.Choose(
                            $"{StringTable.SlotPrefix()}{slot + 1}{StringTable.SlotNotVisible()}",
                            $"{StringTable.SlotPrefix()}{slot + 1}{StringTable.SlotNotVisibleAlt()}");
                        return;
                    }

                    bitmap = CaptureElement(grid);
                    name = $"{StringTable.GetString226()}{slot + 1}";
                }

                if (bitmap == null)
                {
                    statusText.Text = Localizer.Choose(StringTable.CaptureFailed(), StringTable.CaptureFailedAlt());
                    return;
                }

                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                // The file name includes the current time, formatted by the string table's
                // pattern, so repeated saves of the same name produce different files.
                var fileName = $"{StringTable.ScreenshotFilePrefix()}{name}{StringTable.ScreenshotFileSeparator()}{DateTime.Now.ToString(StringTable.ScreenshotTimestampFormat())}{StringTable.ScreenshotFileExtension()}";
                var path = Path.Combine(folder, fileName);
                using (var stream = File.Create(path))
                {
                    encoder.Save(stream);
                }

                statusText.Text = Localizer.Choose(
                    $"{StringTable.ScreenshotSaved()}{name}{StringTable.GetString323()}{bitmap.PixelWidth}{StringTable.DimensionSeparator()}{bitmap.PixelHeight}{StringTable.GetString228()}{path}",
                    $"{StringTable.ScreenshotSavedAlt()}{name}{StringTable.GetString323()}{bitmap.PixelWidth}{StringTable.DimensionSeparator()}{bitmap.PixelHeight}{StringTable.GetString228()}{path}");
                SetStatusText(false, Localizer.Choose(StringTable.ScreenshotLogPrefix(), StringTable.ScreenshotLogPrefixAlt()) + fileName);
            }
            catch (Exception ex)
            {
                statusText.Text = Localizer.Choose(StringTable.ScreenshotFailed(), StringTable.ScreenshotFailedAlt()) + ex.Message;
            }
        }

        /// <summary>
        /// Captures every viewer of at least 2 by 2 units in slot order and joins the captures left
        /// to right, each on a black background as tall as the tallest capture.
        /// </summary>
        private BitmapSource RenderCompositeImage()
        {
            var captures = new List<BitmapSource>();
            var maxHeight = 0;
            // A view that fails to capture is skipped, so the composite still holds the views that
            // did succeed.
            foreach (var view in viewers.OrderBy(view => view.slotIndex))
            {
                try
                {
                    view.overlayGrid.UpdateLayout();
                    if (view.overlayGrid.ActualWidth < 2 || view.overlayGrid.ActualHeight < 2) continue;

                    var capture = CaptureElement(view.overlayGrid);
                    if (capture == null) continue;

                    captures.Add(capture);
                    if (capture.PixelHeight > maxHeight) maxHeight = capture.PixelHeight;
                }
                catch
                {
                }
            }

            if (captures.Count == 0) return null;
            // A single capture is returned as it is, with no composing step.
            if (captures.Count == 1) return captures[0];

            // For example, captures of 300x200 and 500x250 give an 800x250 image, and the first
            // one has a black band 50 pixels high under it.
            var totalWidth = captures.Sum(capture => capture.PixelWidth);
            if (totalWidth < 1 || maxHeight < 1) return null;

            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                double x = 0;
                foreach (var capture in captures)
                {
                    context.DrawRectangle(Brushes.Black, null, new Rect(x, 0, capture.PixelWidth, maxHeight));
                    context.DrawImage(capture, new Rect(x, 0, capture.PixelWidth, capture.PixelHeight));
                    x += capture.PixelWidth;
                }
            }

            // The composite uses 96 DPI, so the drawing units used above map one to one onto the
            // pixel sizes of the captures.
            var target = new RenderTargetBitmap(totalWidth, maxHeight, 96, 96, PixelFormats.Pbgra32);
            target.Render(visual);
            target.Freeze();
            return target;
        }

        /// <summary>
        /// Renders an element to a frozen bitmap at the display's device scale; returns null if the
        /// element has no size or rendering fails.
        /// </summary>
        private static BitmapSource CaptureElement(FrameworkElement element)
        {
            try
            {
                element.UpdateLayout();
                if (element.ActualWidth < 1 || element.ActualHeight < 1) return null;

                // The scale comes from the composition target's device transform, or from the
                // element's DPI if there is none; if both fail it stays 1.
                double scaleX = 1;
                double scaleY = 1;
                try
                {
                    var source = PresentationSource.FromVisual(element);
                    if (source?.CompositionTarget != null)
                    {
                        var matrix = source.CompositionTarget.TransformToDevice;
                        scaleX = matrix.M11;
                        scaleY = matrix.M22;
                    }
                    else
                    {
                        var dpi = VisualTreeHelper.GetDpi(element);
                        scaleX = dpi.DpiScaleX;
                        scaleY = dpi.DpiScaleY;
                    }
                }
                catch
                {
                    try
                    {
                        var dpi = VisualTreeHelper.GetDpi(element);
                        scaleX = dpi.DpiScaleX;
                        scaleY = dpi.DpiScaleY;
                    }
                    catch
                    {
                    }
                }
                // Scales under 0.5 are taken as unusable and reset to 1.
                if (scaleX < 0.5) scaleX = 1;
                if (scaleY < 0.5) scaleY = 1;

                // The size grows to cover descendant bounds, so content drawn past the element's
                // edges is included in the capture.
                var width = Math.Max(element.ActualWidth, element.RenderSize.Width);
                var height = Math.Max(element.ActualHeight, element.RenderSize.Height);
                try
                {
                    var bounds = VisualTreeHelper.GetDescendantBounds(element);
                    if (!bounds.IsEmpty)
                    {
                        width = Math.Max(width, bounds.Right);
                        height = Math.Max(height, bounds.Bottom);
                    }
                }
                catch
                {
                }

                // Sizes are rounded up to whole pixels and given one extra pixel. For example,
                // 200.3 units at scale 1.5 gives ceiling(300.45) + 1 = 302 pixels.
                var pixelWidth = Math.Max(1, (int)Math.Ceiling(width * scaleX)) + 1;
                var pixelHeight = Math.Max(1, (int)Math.Ceiling(height * scaleY)) + 1;

                // The bitmap DPI is set to 96 times the scale, so the element renders at its full
                // device resolution.
                var target = new RenderTargetBitmap(pixelWidth, pixelHeight, 96 * scaleX, 96 * scaleY, PixelFormats.Pbgra32);
                target.Render(element);
                target.Freeze();
                return target;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns a frozen copy of the bitmap with the blue, green and red channels inverted and
        /// alpha unchanged.
        /// </summary>
        private static BitmapSource InvertColors(BitmapSource source)
        {
            var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            var width = converted.PixelWidth;
            var height = converted.PixelHeight;
            // Converting to Bgra32 first guarantees four bytes per pixel in B, G, R, A order, so
            // the stride is width * 4 and each step of 4 covers one pixel.
            var stride = width * 4;
            var pixels = new byte[height * stride];
            converted.CopyPixels(pixels, stride, 0);
            for (var i = 0; i < pixels.Length; i += 4)
            {
                pixels[i] = (byte)(255 - pixels[i]);
                pixels[i + 1] = (byte)(255 - pixels[i + 1]);
                pixels[i + 2] = (byte)(255 - pixels[i + 2]);
            }
            var result = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
            result.Freeze();
            return result;
        }

        /// <summary>
        /// Turns the current cell 90 degrees clockwise, wrapping to the range 0 to 359, then
        /// reapplies its transforms.
        /// </summary>
        private void OnRotateRight(object sender, RoutedEventArgs e)
        {
            GetCurrentCell().phase = (GetCurrentCell().phase + 90) % 360;
            ApplyTransforms(GetCurrentCell());
        }

        private void OnRotateLeft(object sender, RoutedEventArgs e)
        {
            // Adding 270 rather than subtracting 90 keeps phase non-negative under %: a phase of 0
            // becomes 270 rather than -90.
            GetCurrentCell().phase = (GetCurrentCell().phase + 270) % 360;
            ApplyTransforms(GetCurrentCell());
        }
    }
}
