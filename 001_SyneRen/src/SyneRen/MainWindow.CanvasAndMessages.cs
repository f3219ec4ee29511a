/*
 * Gives the main window its report-window lifecycle, overlay drawing and coordinate mapping,
 * image-grid drag selection, status messages, monitor placement and series matching, plus the
 * nested state types these members pass around. Report handlers keep the reportWindow and
 * reportStudy fields in step: closing may prompt and save, and closed clears both fields so later
 * calls see no report. Drawing helpers take small context structs by ref, map image points to
 * screen points and append visuals to an annotation's list before PositionLineSegments lays them
 * out. Messages from other threads go through Post* methods that queue a small carrier object on
 * the dispatcher, which then applies the text on the UI thread. Overlay removal swallows
 * exceptions per element, so one failed detach never stops the rest of a cleanup.
 */
namespace SyneRen
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using Imaging;
    using Dialogs;
    using Resources;

    internal partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Compares the current title with the localized one before assigning, so the Title
        /// property is only set when the language choice actually changed the text; a closed report
        /// (null field) is skipped.
        /// </summary>
        private void RefreshReportTitle()
        {
            if ((this.reportWindow != null) && (this.reportWindow.Title != Localizer.Choose(StringTable.GetReportWindowTitle(), StringTable.GetReportWindowTitleAlt())))
            {
                this.reportWindow.Title = Localizer.Choose(StringTable.GetReportWindowTitle(), StringTable.GetReportWindowTitleAlt());
            }
        }

        /// <summary>
        /// Runs while the report window is closing. A clean or absent report closes silently;
        /// otherwise the user chooses between save, discard and keep open.
        /// </summary>
        private void OnReportClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ReportWindow reportWindow = this.reportWindow;
            if ((reportWindow == null) || (reportWindow.IsDirty == false))
            {
                return;
            }
            System.Windows.MessageBoxResult messageBoxResult = System.Windows.MessageBox.Show(reportWindow, Localizer.Choose(StringTable.GetUnsavedReportPrompt(), StringTable.GetUnsavedReportPromptAlt()), Localizer.Choose(StringTable.GetString285(), StringTable.GetString286()), System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Question);
            if (messageBoxResult == System.Windows.MessageBoxResult.Cancel)
            {
                // Setting Cancel keeps the report window open with its unsaved edits intact; no
                // save is attempted.
                e.Cancel = true;
                return;
            }
            if (messageBoxResult == System.Windows.MessageBoxResult.Yes)
            {
                // Yes saves and then lets the close continue; No falls through and the window
                // closes without saving.
                this.SaveReport(false);
            }
        }

        /// <summary>
        /// Stops polling and drops both report references, so RefreshReportTitle and
        /// OnReportClosing treat the report as absent from here on.
        /// </summary>
        private void OnReportClosed(object sender, System.EventArgs e)
        {
            this.ReportPollTimer?.Stop();
            this.reportWindow = null;
            this.reportStudy = null;
        }

        /// <summary>
        /// Unpacks the context and forwards to TryGetElementPoint; the context's Owner field is not
        /// read here.
        /// </summary>
        private bool TryClipToRect(double x, double y, out double mappedX, out double mappedY, ref MainWindow.ClipContext context)
        {
            return this.TryGetElementPoint(context.Element, context.Viewport, context.Label, x, y, out mappedX, out mappedY);
        }

        /// <summary>
        /// Returns false for an empty list, unlike Enumerable.All alone, which would return true
        /// for no items; with items it is true only when every annotation's isSelected flag is set.
        /// </summary>
        private static bool AllSelected(System.Collections.Generic.List<MainWindow.Annotation> annotations)
        {
            if (annotations.Count > 0)
            {
                return System.Linq.Enumerable.All(annotations, (MainWindow.Annotation annotation) => annotation.isSelected);
            }
            return false;
        }

        /// <summary>
        /// Shifts x by map.Top and y by map.Scale2, multiplies both by map.Right, then adds
        /// map.Left and map.Bottom. Example: Left 10, Top 2, Right 3, x 5 gives 10 + (5 − 2) × 3 =
        /// 19.
        /// </summary>
        private static System.Windows.Point MapToScreen(double x, double y, ref MainWindow.MapContext map)
        {
            return new System.Windows.Point(map.Left + ((x - map.Top) * map.Right), map.Bottom + ((y - map.Scale2) * map.Right));
        }

        /// <summary>
        /// Builds a new collection with matching capacity and maps each point in order, leaving the
        /// input collection unchanged.
        /// </summary>
        private static System.Windows.Media.PointCollection MapPolyline(System.Windows.Media.PointCollection points, ref MainWindow.MapContext map)
        {
            System.Windows.Media.PointCollection pointCollection = new System.Windows.Media.PointCollection(points.Count);
            foreach (System.Windows.Point point in points)
            {
                pointCollection.Add(MainWindow.MapToScreen(point.X, point.Y, ref map));
            }
            return pointCollection;
        }

        /// <summary>
        /// Appends four visuals to the overlay: a clickable line, two further lines and a label.
        /// Only the first line takes hits and shows the hand cursor, so it acts as the grab target.
        /// </summary>
        private void AddLabeledLine(System.Windows.Point start, System.Windows.Point end, string text, ref MainWindow.BuildContext context)
        {
            // Captured before anything is added, so it is the index of the first of the four new
            // visuals; PositionLineSegments uses it to find the group it must lay out.
            int count = context.Overlay.visuals.Count;
            System.Collections.Generic.List<System.Windows.UIElement> list = context.Overlay.visuals;
            System.Windows.Shapes.Line line = new System.Windows.Shapes.Line();
            line.Stroke = context.Brush;
            // Dividing by the current scale thins the stroke as that scale grows; for example
            // Opacity 2 at scale 4 gives a thickness of 0.5.
            line.StrokeThickness = context.Opacity / GetCurrentScale();
            line.IsHitTestVisible = true;
            line.Cursor = System.Windows.Input.Cursors.Hand;
            list.Add(line);
            System.Collections.Generic.List<System.Windows.UIElement> list2 = context.Overlay.visuals;
            System.Windows.Shapes.Line line2 = new System.Windows.Shapes.Line();
            line2.Stroke = context.Brush;
            line2.StrokeThickness = context.Opacity / GetCurrentScale();
            line2.IsHitTestVisible = false;
            list2.Add(line2);
            System.Collections.Generic.List<System.Windows.UIElement> list3 = context.Overlay.visuals;
            System.Windows.Shapes.Line line3 = new System.Windows.Shapes.Line();
            line3.Stroke = context.Brush;
            line3.StrokeThickness = context.Opacity / GetCurrentScale();
            line3.IsHitTestVisible = false;
            list3.Add(line3);
            context.Overlay.visuals.Add(new System.Windows.Controls.TextBlock
            {
                Text = text,
                Foreground = context.Brush,
                FontSize = 13.0,
                FontWeight = System.Windows.FontWeights.SemiBold,
                IsHitTestVisible = false
            });
            // The shapes are created without coordinates; this call sets the line and label
            // positions from start and end.
            PositionLineSegments(context.Viewport, context.Overlay, count, start, end);
        }

        /// <summary>
        /// Applies dark mode once the native window handle exists, which is when SourceInitialized
        /// fires.
        /// </summary>
        private void OnWindowSourceInitialized(object sender, System.EventArgs e)
        {
            WindowHelper.ApplyDarkMode(this);
        }

        private void OnImageGridMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Starts a selection and feeds the press point straight in, so even a click with no
            // movement produces a selection update.
            BeginGridSelection();
            this.UpdateGridSelection(e.GetPosition(this.imageGrid));
            // Marking the press handled stops it from bubbling to parent handlers.
            e.Handled = true;
        }

        /// <summary>
        /// Move and up events only act while IsGridSelecting is set. Leaving the canvas clears that flag, so
        /// a drag that leaves the canvas is dropped without EndGridSelection being called.
        /// </summary>
        private void OnImageGridMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (this.IsGridSelecting)
            {
                this.UpdateGridSelection(e.GetPosition(this.imageGrid));
            }
        }

        private void OnImageGridMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (this.IsGridSelecting == false)
            {
                return;
            }
            // Handled is set before the selection ends, so the release does not reach parent
            // controls even if EndGridSelection fails.
            e.Handled = true;
            this.EndGridSelection(e.GetPosition(this.imageGrid));
        }

        private void OnImageGridLostCapture(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Clearing the flag makes later move and up events ignore the drag; no selection
            // result is produced for it.
            this.IsGridSelecting = false;
        }

        /// <summary>
        /// Creates a corner or edge label for the image frame: 22-point semibold text in a fixed
        /// RGB colour, wrapped and inset by 8 units.
        /// </summary>
        internal static System.Windows.Controls.TextBlock CreateOverlayText(System.Windows.HorizontalAlignment horizontal, System.Windows.VerticalAlignment vertical)
        {
            return new System.Windows.Controls.TextBlock
            {
                FontFamily = new System.Windows.Media.FontFamily(StringTable.GetOverlayFontFamily()),
                FontSize = 22.0,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)184, (byte)244, (byte)100)),
                HorizontalAlignment = horizontal,
                VerticalAlignment = vertical,
                Margin = new System.Windows.Thickness(8.0),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                IsHitTestVisible = false
            };
        }

        /// <summary>
        /// The info, warning, error, notice and debug variants all call SetStatusText with the same
        /// true flag, so on screen they look the same.
        /// </summary>
        private void ShowInfoMessage(string message)
        {
            this.SetStatusText(true, message);
        }

        private void ShowWarningMessage(string message)
        {
            this.SetStatusText(true, message);
        }

        private void ShowErrorMessage(string message)
        {
            this.SetStatusText(true, message);
        }

        /// <summary>
        /// Clears the reference when the search window closes, so ActivateWindowFor does nothing
        /// until a new one is opened.
        /// </summary>
        private void OnPacsSearchClosed(object sender, System.EventArgs e)
        {
            this.PacsSearch = null;
        }

        /// <summary>
        /// Places the main window and the PACS search window on the monitors named by the layout
        /// string, then brings the search window forward.
        /// </summary>
        private void ActivateWindowFor(string layout)
        {
            var (searchMonitor, mainMonitor) = ParseScreenLayout(layout);
            // A negative search monitor, a single-monitor system or no open search window leaves
            // both windows where they are.
            if ((searchMonitor < 0) || (MonitorHelper.HasMultiple == false) || (this.PacsSearch == null))
            {
                return;
            }
            // The main window is moved first and the search window is activated last, so the
            // search window ends up in front.
            MonitorHelper.MoveToMonitor(this, mainMonitor, true);
            MonitorHelper.MoveToMonitor(this.PacsSearch, searchMonitor, true);
            this.PacsSearch.Activate();
        }

        /// <summary>
        /// Resolves to an absolute path and strips trailing backslashes and slashes, so "data\" and
        /// "data" resolve to the same string when compared.
        /// </summary>
        internal static string NormalizePath(string path)
        {
            return System.IO.Path.GetFullPath(path).TrimEnd(new char[2] { '\\', '/' });
        }

        private void ShowDebugMessage(string message)
        {
            this.SetStatusText(true, message);
        }

        /// <summary>
        /// Throttles progress updates: a call within 500 ms of the last accepted one returns and is
        /// dropped, not queued. Example: calls at 0, 300 and 600 ms post only the first and the
        /// third.
        /// </summary>
        private void ScheduleRefresh(string label, int count)
        {
            // The callback is built before the throttle check, so a dropped call still creates
            // this object but never queues it.
            MainWindow.RefreshCallback callback = new MainWindow.RefreshCallback();
            callback.Owner = this;
            callback.Count = count;
            callback.Label = label;
            System.DateTime utcNow = System.DateTime.UtcNow;
            if ((utcNow - this.lastRefreshUtc).TotalMilliseconds < 500.0)
            {
                return;
            }
            // The timestamp is updated only for accepted calls, so dropped calls do not extend the
            // 500 ms window.
            this.lastRefreshUtc = utcNow;
            // InvokeAsync queues the update on the UI thread and returns at once, so this method
            // can be called from a worker thread.
            base.Dispatcher.InvokeAsync(new System.Action(callback.UpdateProgress));
        }

        /// <summary>
        /// Looks up the study's group index and queues an asynchronous folder reload for it; an
        /// unknown key does nothing.
        /// </summary>
        private void ScheduleFolderReload(string studyKey)
        {
            MainWindow.RemoveStudyContext context = new MainWindow.RemoveStudyContext();
            context.Owner = this;
            context.StudyKey = studyKey;
            // TryGetValue writes straight into context.Index, which the reload delegate reads
            // later.
            if (this.loadedGroups.TryGetValue(context.StudyKey, out context.Index) == false)
            {
                return;
            }
            base.Dispatcher.InvokeAsync(new System.Func<System.Threading.Tasks.Task>(context.ReloadRetrievedFolderAsync));
        }

        private void ShowNoticeMessage(string message)
        {
            this.SetStatusText(true, message);
        }

        /// <summary>
        /// Finds a loaded series to pair with the given one. It returns null when the series is
        /// null or already in seriesCache, and otherwise tries up to two matching rules in order.
        /// </summary>
        private DicomSeries FindMatchingSeries(DicomSeries series, int instanceIndex)
        {
            MainWindow.SeriesFilterContext context = new MainWindow.SeriesFilterContext();
            context.Series = series;
            if ((context.Series == null) || seriesCache.ContainsKey(context.Series))
            {
                return null;
            }
            DicomSeries match = System.Linq.Enumerable.FirstOrDefault(this.loadedSeries, new System.Func<DicomSeries, bool>(context.IsRelatedSeries));
            // The first rule's result, which may be null, is returned when it found something,
            // when the series has no instances or when any loaded series passes IsTargetSeries;
            // only otherwise does the file-path rule run.
            if ((match != null) || (context.Series.Count == 0) || System.Linq.Enumerable.Any(this.loadedSeries, new System.Func<DicomSeries, bool>(context.IsTargetSeries)))
            {
                return match;
            }
            // Clamps the index into range before reading the instance's file path. With 5
            // instances, index 9 becomes 4 and index −2 becomes 0; Count is known to be above zero
            // here.
            context.Path = context.Series.Instances[System.Math.Clamp(instanceIndex, 0, context.Series.Count - 1)].FilePath;
            return System.Linq.Enumerable.FirstOrDefault(this.loadedSeries, new System.Func<DicomSeries, bool>(context.IsChildSeries));
        }

        /// <summary>
        /// Only the active viewport from the state is used, to keep the label's size
        /// counter-scaled.
        /// </summary>
        private static void ApplyLabelState(System.Windows.Controls.TextBlock label, ref MainWindow.LabelState state)
        {
            ApplyCounterScale(label, state.ActiveViewport);
        }

        private void ApplyToolButtonState(System.Windows.Controls.Button button, MainWindow.Tool tool)
        {
            // Highlights the button exactly when its tool is the active one, so calling this for
            // every tool button leaves just one highlighted.
            SetButtonHighlight(button, this.activeTool == tool);
        }

        /// <summary>
        /// A null button is ignored. Each call creates fresh brushes for both states, and the
        /// foreground is white whether or not the button is highlighted.
        /// </summary>
        internal static void SetButtonHighlight(System.Windows.Controls.Button button, bool highlighted)
        {
            if (button == null)
            {
                return;
            }
            button.FontWeight = (highlighted ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal);
            button.Background = (highlighted ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)42, (byte)77, (byte)134)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)30, (byte)42, (byte)61)));
            button.BorderBrush = (highlighted ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)106, (byte)164, (byte)240)) : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)58, (byte)74, (byte)93)));
            // The highlighted border is 2 units thick against 1 normally, which with the bold text
            // marks the active state.
            button.BorderThickness = new System.Windows.Thickness(highlighted ? 2 : 1);
            button.Foreground = System.Windows.Media.Brushes.White;
        }

        /// <summary>
        /// Builds two versions of the zoom text from the same number and format and lets
        /// Localizer.Choose pick one for the status bar. The second version has no suffix.
        /// </summary>
        private void UpdateZoomLabel(double zoom)
        {
            System.Windows.Controls.TextBlock statusText = this.statusText;
            // The numbers passed to each handler are only initial buffer-size hints; the text that
            // results does not depend on them.
            var defaultInterpolatedStringHandler = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(21, 1);
            defaultInterpolatedStringHandler.AppendLiteral(StringTable.GetZoomLabelPrefix());
            defaultInterpolatedStringHandler.AppendFormatted(zoom, StringTable.GetZoomFormat());
            defaultInterpolatedStringHandler.AppendLiteral(StringTable.GetZoomLabelSuffix());
            string text = defaultInterpolatedStringHandler.ToStringAndClear();
            var defaultInterpolatedStringHandler2 = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(26, 1);
            defaultInterpolatedStringHandler2.AppendLiteral(StringTable.GetZoomLabelPrefixAlt());
            defaultInterpolatedStringHandler2.AppendFormatted(zoom, StringTable.GetZoomFormat());
            statusText.Text = Localizer.Choose(text, defaultInterpolatedStringHandler2.ToStringAndClear());
        }

        /// <summary>
        /// Renders with CancellationToken.None, so this frame cannot be cancelled once it starts.
        /// </summary>
        private System.Threading.Tasks.Task RenderFrameAsync(MainWindow.ViewState view)
        {
            return this.RenderAsync(view, System.Threading.CancellationToken.None);
        }

        /// <summary>
        /// Detaches the crosshair lines and probe label from the view's canvas and resets its
        /// cursor. The fields keep their objects, so they can be added again later.
        /// </summary>
        private void RemoveOverlays(MainWindow.ViewState view)
        {
            if (this.crosshairHorizontal != null)
            {
                // Each removal has its own try block so that a failure on one element does not
                // stop the removals after it.
                try
                {
                    view.canvas.Children.Remove(this.crosshairHorizontal);
                }
                catch
                {
                }
            }
            if (this.crosshairVertical != null)
            {
                try
                {
                    view.canvas.Children.Remove(this.crosshairVertical);
                }
                catch
                {
                }
            }
            if (this.ProbeLabel != null)
            {
                try
                {
                    view.canvas.Children.Remove(this.ProbeLabel);
                }
                catch
                {
                }
            }
            try
            {
                view.frameBorder.Cursor = System.Windows.Input.Cursors.Arrow;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes the element from whatever panel actually holds it; if its visual parent is not a
        /// Panel, it falls back to removing it from the view's canvas. Exceptions are swallowed.
        /// </summary>
        private static void RemoveElementFromPanel(System.Windows.UIElement element, MainWindow.ViewState view)
        {
            try
            {
                if (System.Windows.Media.VisualTreeHelper.GetParent(element) is System.Windows.Controls.Panel panel)
                {
                    panel.Children.Remove(element);
                }
                else
                {
                    view.canvas.Children.Remove(element);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes the element only when its visual parent is this viewport's canvas, and then sets
        /// the caller's variable to null through the ref. An element held elsewhere is left
        /// attached and referenced.
        /// </summary>
        private static void RemoveIfInPanel<TElement>(ref TElement element, ref MainWindow.PanelRemoval removal) where TElement : System.Windows.UIElement
        {
            if (element == null)
            {
                return;
            }
            if (System.Windows.Media.VisualTreeHelper.GetParent(element) == removal.Viewport.canvas)
            {
                removal.Viewport.canvas.Children.Remove(element);
                element = default(TElement);
            }
        }

        /// <summary>
        /// The message object holds the host and text until the queued ApplyStatus runs;
        /// BeginInvoke returns at once, so background threads can call this.
        /// </summary>
        private void PostStatusMessage(string text)
        {
            MainWindow.StatusMessage status = new MainWindow.StatusMessage();
            status.StatusHost = this;
            status.StatusText = text;
            base.Dispatcher.BeginInvoke(new System.Action(status.ApplyStatus));
        }

        /// <summary>
        /// Same queueing pattern as PostStatusMessage, using a separate carrier type and apply
        /// method.
        /// </summary>
        private void PostErrorMessage(string text)
        {
            MainWindow.ErrorMessage status = new MainWindow.ErrorMessage();
            status.SecondStatusHost = this;
            status.SecondStatusText = text;
            base.Dispatcher.BeginInvoke(new System.Action(status.ApplySecondStatus));
        }

        private void PostWarningMessage(string text)
        {
            MainWindow.StatusMessageThird status = new MainWindow.StatusMessageThird();
            status.ThirdStatusHost = this;
            status.ThirdStatusText = text;
            base.Dispatcher.BeginInvoke(new System.Action(status.ApplyThirdStatus));
        }

        /// <summary>
        /// Samples steps + 1 evenly spaced points along the pixel segment, maps each to patient
        /// space through AnchorStart and gets a signed value from AnchorEnd.DistanceAlongNormal. A
        /// point is recorded wherever the sign changes between neighbouring samples.
        /// </summary>
        private static void CollectZeroCrossings(double startX, double startY, double endX, double endY, int steps, ref MainWindow.IntersectionSearchState state)
        {
            double previousValue = double.NaN;
            double previousX = startX;
            double previousY = startY;
            for (int i = 0; i <= steps; i++)
            {
                double fraction = (double)i / (double)steps;
                double x = startX + ((endX - startX) * fraction);
                double y = startY + ((endY - startY) * fraction);
                double[] patientPoint = state.AnchorStart.PixelToPatient(x, y);
                double value = state.AnchorEnd.DistanceAlongNormal(patientPoint);
                // The NaN check skips the first sample. The product test catches a sign change or
                // a zero, and the difference test stops two neighbouring zero samples from adding
                // a point.
                if ((double.IsNaN(previousValue) == false) && (previousValue * value <= 0.0) && (System.Math.Abs(previousValue - value) > 1e-09))
                {
                    // Linear interpolation between the two samples. Example: previous 2 and
                    // current −1 give weight 2 / 3, so the point lies two-thirds of the way from
                    // the previous sample. The 1e-12 term guards against dividing by zero.
                    double weight = System.Math.Abs(previousValue) / (System.Math.Abs(previousValue) + System.Math.Abs(value) + 1e-12);
                    state.Points.Add(new System.Windows.Point(previousX + ((x - previousX) * weight), previousY + ((y - previousY) * weight)));
                }
                previousValue = value;
                previousX = x;
                previousY = y;
            }
        }

        /// <summary>
        /// Bundles TryClipToRect's inputs so they can be passed by ref as one value.
        /// </summary>
        private struct ClipContext
        {
            public MainWindow Owner;
            public System.Windows.UIElement Element;
            public MainWindow.ViewState Viewport;
            public string Label;
        }

        /// <summary>
        /// Offsets and scale factor read by MapToScreen: Top and Scale2 are subtracted from x and
        /// y, Right multiplies both, and Left and Bottom are added.
        /// </summary>
        private struct MapContext
        {
            public double Left;
            public double Top;
            public double Right;
            public double Bottom;
            public double Scale2;
        }

        /// <summary>
        /// Shared inputs for AddLabeledLine. Opacity is used as the base stroke thickness, and
        /// Overlay is the annotation whose visuals list receives the shapes.
        /// </summary>
        private struct BuildContext
        {
            public MainWindow Owner;
            public MainWindow.ViewState Viewport;
            public System.Windows.Media.Brush Brush;
            public double Opacity;
            public MainWindow.Annotation Overlay;
        }

        private struct LabelState
        {
            public MainWindow.ViewState ActiveViewport;
        }

        private struct PanelRemoval
        {
            public MainWindow.ViewState Viewport;
        }

        /// <summary>
        /// AnchorStart maps pixels to patient space, AnchorEnd gives the signed value tested for
        /// sign changes, and Points collects the crossings; the caller supplies the list.
        /// </summary>
        private struct IntersectionSearchState
        {
            public ImageGeometry AnchorStart;
            public ImageGeometry AnchorEnd;
            public System.Collections.Generic.List<System.Windows.Point> Points;
        }

        private sealed class CachedSeries
        {
            public StudyViewModel Study;
            public System.Collections.Generic.List<KeyImage2> Series = new System.Collections.Generic.List<KeyImage2>();
        }

        private sealed class AttachedState
        {
            public double left;
            public double top;
            public int width;
            public int height;
        }

        /// <summary>
        /// Holds the state of one annotation drag: the panel, the annotation, start and end points
        /// in two forms, an input dialog and the handle ellipses. The handles list is fixed, but
        /// its contents can change.
        /// </summary>
        private sealed class DragState
        {
            public MainWindow.ViewState panel;
            public bool isActive;
            public MainWindow.Annotation annotation;
            public System.Windows.Point startPoint;
            public System.Windows.Point endPoint;
            public double startX;
            public double startY;
            public double endX;
            public double endY;
            public ValueInputDialog measurement;
            public System.Windows.Shapes.Ellipse handle;
            public string colorName = StringTable.GetString15();
            public readonly System.Collections.Generic.List<System.Windows.Shapes.Ellipse> handles = new System.Collections.Generic.List<System.Windows.Shapes.Ellipse>();
        }

        /// <summary>
        /// Saved per-series display state, including pan offsets, flags, frame, window width 400
        /// and level 40 by default, overlays keyed by string, the set of visible keys and per-key
        /// ViewMemo settings.
        /// </summary>
        private sealed class SeriesEntry
        {
            public DicomSeries series;
            public int index;
            public int count;
            public double offsetX;
            public double offsetY;
            public bool isFlipped;
            public bool isLoading;
            public bool isDirty;
            public bool isInverted;
            public int frame;
            public System.Windows.Controls.Border border;
            public string title;
            public int rows = 1;
            public double scale = 1.0;
            public double windowWidth = 400.0;
            public double windowLevel = 40.0;
            public System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<MainWindow.Annotation>> overlays = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<MainWindow.Annotation>>();
            public System.Collections.Generic.HashSet<string> visibleKeys = new System.Collections.Generic.HashSet<string>();
            public System.Collections.Generic.Dictionary<string, MainWindow.ViewMemo> settings = new System.Collections.Generic.Dictionary<string, MainWindow.ViewMemo>();
        }

        /// <summary>
        /// As a record, two memos with equal field values compare as equal.
        /// </summary>
        private sealed record ViewMemo(double WindowWidth, double WindowLevel, bool WwwlUser, double Scale, double PanX, double PanY, int Rotate, bool FlipH, bool FlipV, bool Invert);

        /// <summary>
        /// One drawn annotation: an id, selection flag, shape, text, colour and opacity. The
        /// visuals list holds the WPF elements drawn for it, such as the four that AddLabeledLine
        /// adds.
        /// </summary>
        internal sealed class Annotation
        {
            public long id;
            public bool isSelected;
            public GeometryShape shape;
            public string label = StringTable.GetString15();
            public string comment = StringTable.GetString15();
            public readonly System.Collections.Generic.List<System.Windows.UIElement> visuals = new System.Collections.Generic.List<System.Windows.UIElement>();
            public System.Windows.Media.Color color = System.Windows.Media.Color.FromRgb((byte)245, (byte)215, (byte)110);
            public double opacity = 1.0;
        }

        /// <summary>
        /// Per-slot view state: the frame's WPF elements, the loaded series and image index, pan
        /// and zoom, window settings, drag and tracking state, cancellation, overlays and guide
        /// lines.
        /// </summary>
        internal sealed class ViewState
        {
            public int slotIndex;
            public System.Windows.Controls.Border frameBorder;
            public System.Windows.Controls.Grid overlayGrid;
            public System.Windows.Controls.Primitives.ScrollBar scrollBar;
            public System.Windows.Controls.Image previewImage;
            public System.Windows.Controls.Canvas canvas;
            public System.Windows.Controls.TextBlock topLeftText;
            public System.Windows.Controls.TextBlock topRightText;
            public System.Windows.Controls.TextBlock bottomLeftText;
            public System.Windows.Controls.TextBlock bottomRightText;
            public System.Windows.Controls.TextBlock leftText;
            public System.Windows.Controls.TextBlock rightText;
            public DicomSeries series;
            public int imageIndex;
            public double panX;
            public double panY;
            public bool isDragging;
            public int phase;
            public bool isLoaded;
            public bool isBusy;
            public bool isReady;
            public string filePath;
            public int page;
            public bool hasFocus;
            public System.Windows.Point? dragStart;
            public System.Windows.Point lastPoint;
            public System.Windows.Point? dragEnd;
            public int row;
            public int column;
            public string caption;
            public bool isMarked;
            public MainWindow.Annotation selectedAnnotation;
            private ImageGeometry geometry;
            public System.Windows.Shapes.Line horizontalGuide;
            public System.Windows.Shapes.Line verticalGuide;
            public System.Windows.Shapes.Ellipse cursorDot;
            public bool isTracking;
            public int trackIndex;
            public bool isCancelled;
            public System.Threading.CancellationTokenSource cancelSource;
            public int[] indices;
            public int minIndex;
            public int maxIndex;
            public double threshold;
            public bool isEnabled;
            public System.Windows.Media.Imaging.WriteableBitmap bitmap;
            public bool isDirtyFlag;
            public string statusText;

            public ImageGeometry Geometry
            {
                get
                {
                    return this.geometry;
                }
                // Assigning the property also refreshes the view's labels through
                // UpdateGeometryLabels; writing the backing field directly would skip that
                // refresh.
                set
                {
                    this.geometry = value;
                    MainWindow.UpdateGeometryLabels(this);
                }
            }

            public bool IsMultiFrame
            {
                get
                {
                    // True only with more than one frame; frameCount defaults to 1, so a new view
                    // counts as single-frame.
                    return this.frameCount > 1;
                }
            }

            public double zoom = 1.0;
            public double windowWidth = 400.0;
            public double windowLevel = 40.0;
            public double scaleX = 1.0;
            public double scaleY = 1.0;
            public readonly System.Collections.Generic.List<System.Windows.UIElement> visuals = new System.Collections.Generic.List<System.Windows.UIElement>();
            public readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<MainWindow.Annotation>> overlays = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<MainWindow.Annotation>>();
            public System.Collections.Generic.HashSet<string> keys = new System.Collections.Generic.HashSet<string>();
            public readonly System.Collections.Generic.List<System.Windows.Shapes.Line> guides = new System.Collections.Generic.List<System.Windows.Shapes.Line>();
            public int frameCount = 1;
            /// <summary>
            /// Both frame indices start at −1, which lies outside the valid index range of zero and
            /// above.
            /// </summary>
            public int selectedFrame = -1;
            public int lastFrame = -1;
            public double opacity = 1.0;
        }

        /// <summary>
        /// Snapshot of a series view's settings. Unlike SeriesEntry, its overlays and keys
        /// collections are not created here, and only zoom has a default (1.0).
        /// </summary>
        private sealed class MeasureRecord
        {
            public DicomSeries series;
            public int index;
            public int count;
            public bool isFlipped;
            public bool isLoading;
            public bool isDirty;
            public bool isInverted;
            public double offsetX;
            public double offsetY;
            public double windowWidth;
            public double windowLevel;
            public string title;
            public int frame;
            public System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<MainWindow.Annotation>> overlays;
            public System.Collections.Generic.HashSet<string> keys;
            public double zoom = 1.0;
        }

        private sealed class CellSnapshot
        {
            public DicomSeries series;
            public int index;
            public double x;
            public double y;
            public double width;
            public double height;
            public double level;
            public bool isActive;
            public bool isVisible;
            public bool isSelected;
            public bool isLocked;
            public int slot;
        }

        /// <summary>
        /// Holds start, end, step and direction values, a values array and a list of CellSnapshot
        /// slices; only the slices list is created here.
        /// </summary>
        private sealed class ImageHandle
        {
            public int start;
            public int end;
            public int step;
            public bool isReversed;
            public double[] values;
            public System.Collections.Generic.List<MainWindow.CellSnapshot> slices = new System.Collections.Generic.List<MainWindow.CellSnapshot>();
        }
    }
}
