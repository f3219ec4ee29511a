/*
 * Adds part of the main viewer window: a two-click distance tool whose label shows the measured
 * length times a fixed factor, a freehand tool that either leaves an outline or closes a region
 * and reports pixel statistics and area, and key-image bookkeeping per study. Each tool keeps its
 * progress in the fields declared here, such as click-step counters, the preview line and label,
 * and the live stroke with its pane, so state lasts across mouse events until a finish or reset
 * method clears it. A freehand stroke is started by BeginFreehand, extended by AddFreehandPoint
 * and ended by FinishFreehand, which picks the outline path or the area path. Key images are kept
 * in a sorted list per study, ordered by a numeric key built from series position, image index and
 * frame, and CreateKeySeries turns that list into a synthetic series registered in seriesCache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen
{
    internal partial class MainWindow : Window
    {
        /// <summary>
        /// Factor applied to the measured distance before it is shown in the distance tool's label;
        /// the same value is also written into the label text.
        /// </summary>
        private const double LabelScale = 0.7;
        /// <summary>
        /// Distance tool progress: 0 means the next left click sets the first point, 1 means the
        /// first point is stored in the view and the next click finishes the measurement.
        /// </summary>
        private int EtTubeClickStep;
        /// <summary>
        /// Live stroke while drawing; it sits on StrokeViewport's canvas, and ClearFreehand removes
        /// it and nulls both fields together.
        /// </summary>
        private Polyline FreehandStroke;
        private ViewState StrokeViewport;
        /// <summary>
        /// Set by BeginFreehand and read by FinishFreehand to choose the outline path over the area
        /// path.
        /// </summary>
        private bool IsClosedStroke;
        private const string KeyImageLabel = "★ Key image";
        private const string KeyBundleTag = "CynoVel.KeyBundle";
        private Point? PressPoint;
        private StudyViewModel ActiveBundle;
        private const double HandleRadius = 3d;
        private LengthGrab RulerGrabPart;
        private Annotation GrabbedRuler;
        private ViewState GrabPane;
        private UIElement grabbedElement;
        private Point GrabStartPoint;
        private Point GrabRulerStart;
        private Point GrabRulerEnd;
        private double GrabLabelLeft;
        private double GrabLabelTop;
        private Action GrabUndoSnapshot;
        private int NaClickStep;
        private Point firstAnchor;
        private Point firstDataPoint;
        private Point secondAnchor;
        private Point secondDataPoint;
        private bool IsResolvingKeyImages;
        private bool IsOpeningStudyRecord;
        private bool IsPopupClosedHooked;
        private int RatioClickStep;
        private Point RatioFirstViewStart;
        private Point RatioFirstViewEnd;
        private Point RatioFirstImageStart;
        private Point RatioFirstImageEnd;
        private Point RatioSecondViewStart;
        private Point RatioSecondViewEnd;
        private Point RatioSecondImageStart;
        private Point RatioSecondImageEnd;
        private double RatioFirstLength;
        private ReportWindow reportWindow;
        private string ReportPath;
        private StudyViewModel reportStudy;
        private DispatcherTimer ReportPollTimer;
        private string OfferedServerReportToken;
        private int ReportRevision;
        private int AnnouncedReportRevision;
        private SettingsWindow2 SpineLabelSettingsWindow;
        private string pendingFolder;
        private const string SpineKeyword = "spine";
        private int TpaClickStep;
        private Point startViewPoint;
        private Point endViewPoint;
        private Point startImagePoint;
        private Point endImagePoint;
        private Point secondStartViewPoint;
        private Point secondEndViewPoint;
        private Point secondStartImagePoint;
        private Point secondEndImagePoint;
        private Annotation FirstLinePlaceholder;
        private int VhsVlasClickStep;
        private Point toolStartViewPoint;
        private Point toolEndViewPoint;
        private Point primaryStart;
        private Point primaryEnd;
        private Point secondToolStartViewPoint;
        private Point secondToolEndViewPoint;
        private Point secondToolStartImagePoint;
        private Point secondToolEndImagePoint;
        private double primaryLength;
        private double secondToolLength;
        private Point markerViewPoint;
        private Point anchorStart;
        private Point confirmViewPoint;
        private Point anchorEnd;
        private Point labelAnchor;
        private Point labelTarget;
        private bool IsLabelPairReversed;
        private DragState DragStateField;
        private LoadingProfile loadingProfile;
        private string currentSpineLabel;
        private DispatcherTimer PlaybackTimer;
        private bool IsPlaybackActive;
        private bool IsPlaybackFrameLoading;
        private int PlaybackGeneration;
        private MediaElement VideoPlayer;
        private Border VideoBorder;
        private CancellationTokenSource LoadCancellation;
        private int selectedIndex;
        private bool IsSelecting;
        private Tool activeTool;
        private bool IsCursor3DMode;
        private double[] CursorPatientPoint;
        private RegPhase RegistrationPhaseField;
        private DicomSeries FixedSeries;
        private DicomSeries MovingSeries;
        private BitmapSource FixedImage;
        private BitmapSource MovingImage;
        private bool IsBlendSliderResetting;
        private int FusedFixedIndex;
        private int FusedMovingIndex;
        private double MatchOffsetX;
        private double MatchOffsetY;
        private bool IsPickingMatchPoints;
        private Point? MatchFixedPoint;
        private Point? MatchMovingPoint;
        private const int MaxPoints = 5;
        private bool IsRestoringUndo;
        private Point? SeriesDragStart;
        private DicomSeries DraggedSeries;
        private DicomSeries ContextMenuSeries;
        private int DownloadedStudyCount;
        private int DownloadStartSlot;
        private bool IsGridSelecting;
        private bool HasEnteredGrid;
        private const double ThumbnailSize = 22d;
        private const double ThumbnailGap = 10d;
        /// <summary>
        /// Because of 'new', code in this class that reads MaxWidth or MaxHeight gets these
        /// constants, not the window's own size-limit properties.
        /// </summary>
        private new const double MaxWidth = 1000d;
        private new const double MaxHeight = 700d;
        private long LastAnnotationId;
        private CancellationTokenSource SearchCancellation;
        private PacsSearchWindow PacsSearch;
        private bool AreRetrieveEventsSubscribed;
        private string ExtractedArchiveFolder;
        private bool IsStudyListExpanded;
        private bool IsWelcomeShown;
        private DragMode dragMode;
        private bool IsDragUndoPushed;
        private Point LastDragPoint;
        private ViewState DragPane;
        private Point RightPressPoint;
        private bool IsRightDragWwwc;
        private ViewState RightPressPane;
        private const double PointRadius = 4d;
        private long LastRenderTicks;
        private bool IsRenderDeferred;
        private Ellipse PointMarker;
        private Line measureLine;
        private TextBlock previewLabel;
        private Line SecondLineMarker;
        private TextBlock SecondLineLabel;
        private TextBlock ProbeLabel;
        private Line crosshairHorizontal;
        private Line crosshairVertical;
        private Point? AnchorPoint;
        private long LastProbeReadTicks;
        private ViewState PlacementPane;
        private double StackDragRemainder;
        private TextBlock DraggedLabel;
        private Point LabelDragStart;
        private double LabelDragStartLeft;
        private double LabelDragStartTop;
        private int CursorSyncVersion;

        private void OnAboutClick(object sender, MouseButtonEventArgs e)
        {
            new AboutWindow { Owner = this }.ShowDialog();
            e.Handled = true;
        }

        // -------- Measure (distance) tool --------

        private void ResetEtTubeClickStep() => EtTubeClickStep = 0;

        /// <summary>
        /// Removes the distance preview line and label from this view's canvas, ignoring removal
        /// failures, then clears the stored first point and resets the click step so the next click
        /// starts a new measurement.
        /// </summary>
        private void RemoveMeasurePreview(ViewState view)
        {
            if (measureLine != null)
            {
                try { view.canvas.Children.Remove(measureLine); } catch { }
                measureLine = null;
            }
            if (previewLabel != null)
            {
                try { view.canvas.Children.Remove(previewLabel); } catch { }
                previewLabel = null;
            }
            view.dragStart = null;
            ResetEtTubeClickStep();
        }

        /// <summary>
        /// The measurement takes two left clicks; the first stores the canvas point in
        /// view.dragStart and the matching image point in view.lastPoint, and the second draws the
        /// dimension between the two points.
        /// </summary>
        private void HandleEtTubeClick(ViewState view, MouseButtonEventArgs e)
        {
            // Right-click clears
            if (e.ChangedButton == MouseButton.Right)
            {
                RemoveMeasurePreview(view);
                statusText.Text = Localizer.Choose(StringTable.GetString142(), StringTable.GetString143());
                return;
            }
            if (e.ChangedButton != MouseButton.Left) return;

            var pos = e.GetPosition(view.canvas);
            // A click that does not map onto the image is rejected before any state changes, so
            // the current click step is kept.
            if (!TryViewportToImage(view, pos.X, pos.Y, out double ix, out double iy))
            {
                statusText.Text = Localizer.Choose(StringTable.GetString144(), StringTable.GetString145());
                return;
            }
            var imgPt = new Point(ix, iy);

            if (EtTubeClickStep == 0)
            {
                view.dragStart = pos;
                view.lastPoint = imgPt;
                ShowPreview(view, pos);
                EtTubeClickStep = 1;
                statusText.Text = Localizer.Choose(StringTable.GetString146(), StringTable.GetString147());
                return;
            }
            // The HasValue check covers the case where the stored first point was cleared
            // elsewhere while the step was still 1; the click then does nothing.
            if (EtTubeClickStep == 1 && view.dragStart.HasValue)
            {
                var p1 = view.dragStart.Value;
                var p1Img = view.lastPoint;
                // The preview is cleared before drawing so it does not stay on the canvas next to
                // the finished dimension.
                ClearPreview(view);

                double mmDist = DrawDimension(view, p1, pos, p1Img, imgPt,
                    Localizer.Choose(StringTable.GetString148(), StringTable.GetString149()));
                // Read right after DrawDimension because that call is the one expected to set the
                // view's selected annotation; if it is null, the extra label is shown but tied to
                // no annotation.
                Annotation annotation = view.selectedAnnotation;

                // The displayed value is the distance times LabelScale; for example a 50 mm
                // distance gives 35 in the label.
                double shapeSize = mmDist * LabelScale;
                TryImageToCanvas(view, imgPt.X, imgPt.Y, out double textX, out double textY);
                var labelFg = CreateColorBrush();
                string labelString = $"{StringTable.GetString150()}{FormatMeasurement(shapeSize, view.hasFocus)}{StringTable.GetString151()}{LabelScale.ToString(StringTable.GetString152())}{StringTable.GetString153()}";
                var labelText = new TextBlock
                {
                    Text = labelString,
                    Foreground = labelFg,
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
                    Padding = new Thickness(4, 2, 4, 2),
                    IsHitTestVisible = true,
                    Cursor = Cursors.Hand,
                };
                // Places the label along the segment from the first click to the second, offset by
                // 26 units.
                PositionLabelOnLine(view, labelText, p1, pos, 26d);
                if (annotation != null) RegisterOverlayElement(view, annotation, labelText);

                // Resetting to step 0 here means the next click begins a new measurement rather
                // than extending this one.
                ResetEtTubeClickStep();
                SelectToolWithStatus(labelString);
            }
        }

        // -------- Freehand tool --------

        private void BeginFreehand(ViewState view, Point start, bool closed = false)
        {
            ClearFreehand();
            // The canvas is fitted to the viewport before drawing so the stroke's canvas points
            // line up with the image.
            FitCanvasToViewport(view);
            IsClosedStroke = closed;
            FreehandStroke = new Polyline
            {
                Stroke = CreateColorBrush(),
                StrokeThickness = Math.Max(0.5, lineThickness) / GetCurrentScale(),
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Fill = closed ? null : new SolidColorBrush(Color.FromArgb(30, accentColor.R, accentColor.G, accentColor.B)),
                IsHitTestVisible = false,
            };
            FreehandStroke.Points.Add(start);
            view.canvas.Children.Add(FreehandStroke);
            StrokeViewport = view;
            // Setting the drag mode and pane routes later mouse moves on this pane to the freehand
            // handling.
            dragMode = DragMode.Freehand;
            DragPane = view;
            statusText.Text = closed
                ? Localizer.Choose(StringTable.GetString156(), StringTable.GetString157())
                : Localizer.Choose(StringTable.GetString154(), StringTable.GetString155());
        }

        /// <summary>Follow the cursor while drawing the stroke.</summary>
        private void AddFreehandPoint(Point pos)
        {
            // Ignores points when no stroke is active; otherwise the stroke always holds at least
            // its start point, so reading the last point is safe.
            if (FreehandStroke == null) return;
            var pc = FreehandStroke.Points;
            var last = pc[pc.Count - 1];
            double dx = pos.X - last.X, dy = pos.Y - last.Y;
            // The minimum spacing shrinks as zoom grows so recorded points stay about 1.5 screen
            // units apart; at zoom 2 it is 0.75, a missing viewport counts as zoom 1, and zoom is
            // clamped to at least 0.05 so the value stays bounded.
            double minDist = 1.5 / Math.Max(0.05, StrokeViewport?.zoom ?? 1);
            // Squared distances are compared so no square root is needed; moves shorter than the
            // spacing are dropped to keep the point list small.
            if (dx * dx + dy * dy >= minDist * minDist) pc.Add(pos);
        }

        private void ClearFreehand()
        {
            if (FreehandStroke != null && StrokeViewport != null)
            {
                try { StrokeViewport.canvas.Children.Remove(FreehandStroke); } catch { }
            }
            FreehandStroke = null;
            StrokeViewport = null;
        }

        private void FinishFreehand(ViewState view)
        {
            // The stroke is captured before ClearFreehand because that call removes it from the
            // canvas and nulls the field.
            var poly = FreehandStroke;
            ClearFreehand();
            if (poly == null) return;
            var list = System.Linq.Enumerable.ToList(poly.Points);
            if (IsClosedStroke)
            {
                // The outline path needs at least two points to form a line.
                if (list.Count < 2) { statusText.Text = Localizer.Choose(StringTable.GetString158(), StringTable.GetString159()); return; }
                AddClosedPolylineMeasure(view, list);
                return;
            }
            // The point list cannot be empty here because BeginFreehand always adds the start
            // point, so Min and Max do not throw.
            double minX = System.Linq.Enumerable.Min(list, pt => pt.X),
                   maxX = System.Linq.Enumerable.Max(list, pt => pt.X),
                   minY = System.Linq.Enumerable.Min(list, pt => pt.Y),
                   maxY = System.Linq.Enumerable.Max(list, pt => pt.Y);
            // Open strokes need at least three points and a bounding box of at least 4 units in
            // one direction; for example ten points inside a 3 by 3 box are rejected.
            if (list.Count < 3 || (maxX - minX < 4.0 && maxY - minY < 4.0)) { statusText.Text = Localizer.Choose(StringTable.GetString160(), StringTable.GetString161()); return; }
            // Any exception raised while building the area measurement is shown in the status bar
            // rather than propagated.
            try { AddAreaMeasure(view, list); }
            catch (Exception ex) { statusText.Text = Localizer.Choose(StringTable.GetString162(), StringTable.GetString163()) + ex.Message; }
        }

        /// <summary>Open polyline without an area annotation.</summary>
        private void AddClosedPolylineMeasure(ViewState view, List<Point> list)
        {
            // The undo snapshot is pushed before the canvas or annotations change, so undo returns
            // to the state before this outline.
            PushUndoMeasurement(view);
            FitCanvasToViewport(view);
            // The points are used as drawn, without repeating the first point at the end, and no
            // statistics are computed on this path.
            var line = new Polyline { Points = new PointCollection(list) };
            line.Stroke = CreateColorBrush(); line.StrokeThickness = Math.Max(0.5, lineThickness) / GetCurrentScale();
            line.StrokeLineJoin = PenLineJoin.Round; line.StrokeStartLineCap = PenLineCap.Round; line.StrokeEndLineCap = PenLineCap.Round;
            line.IsHitTestVisible = true; line.Cursor = Cursors.Hand;
            var annotation = new Annotation
            {
                comment = StringTable.GetString164(),
                color = accentColor,
                opacity = Math.Max(0.5, lineThickness),
            };
            annotation.visuals.Add(line);
            // AttachItem receives the annotation with its one visual so the outline is handled
            // like other annotations in the view.
            AttachItem(view, annotation);
            statusText.Text = Localizer.Choose(StringTable.GetString165(), StringTable.GetString166());
        }

        /// <summary>Closes the ROI and reports mean / min / max / area.</summary>
        private void AddAreaMeasure(ViewState view, List<Point> list)
        {
            // As with the outline path, the undo snapshot comes first so the whole area
            // measurement can be undone in one step.
            PushUndoMeasurement(view);
            FitCanvasToViewport(view);
            var brush = CreateColorBrush();
            // Adding list[0] again as the last point closes the outline, while the list passed to
            // the statistics stays unchanged.
            var line = new Polyline { Points = new PointCollection(list) { list[0] } }; // close back to the start point
            line.Stroke = brush;
            line.StrokeThickness = Math.Max(0.5, lineThickness) / GetCurrentScale();
            line.Fill = new SolidColorBrush(Color.FromArgb(40, accentColor.R, accentColor.G, accentColor.B));
            line.IsHitTestVisible = true; line.Cursor = Cursors.Hand;

            // When the file has a positive spacing in both directions, it replaces the view's
            // scale and sets hasFocus, so both the area and the later formatting use these values.
            if (!string.IsNullOrEmpty(view.filePath))
            {
                var (sx, sy, ok) = PixelSpacingReader.ReadPixelSpacing(view.filePath);
                if (ok && sx > 0 && sy > 0) { view.scaleX = sx; view.scaleY = sy; view.hasFocus = true; }
            }

            // Canvas points are converted to image coordinates; points that fail to convert are
            // dropped, so fewer than three may remain even for a valid stroke.
            var pts = new List<(double, double)>();
            foreach (var pt in list)
            {
                if (TryViewportToImage(view, pt.X, pt.Y, out double ix, out double iy))
                    pts.Add((ix, iy));
            }
            string path = view.filePath;
            // Without a file path on the view, the current instance's file is used, with the image
            // index clamped into the series range.
            if (string.IsNullOrEmpty(path) && view.series != null && view.series.Count > 0)
                path = view.series.Instances[Math.Clamp(view.imageIndex, 0, view.series.Count - 1)].FilePath;

            string info;
            string status;
            // With fewer than three image points no polygon exists, so no statistics are
            // requested.
            if (pts.Count < 3)
            {
                info = StringTable.GetString167();
                status = Localizer.Choose(StringTable.GetString168(), StringTable.GetString169());
            }
            else
            {
                // The frame index is clamped to at least 0 before it is passed to the polygon
                // measurement.
                RoiStatistics.RoiResult? measurement = RoiStatistics.MeasurePolygon(path ?? StringTable.GetString15(), pts,
                    view.scaleX, view.scaleY, view.hasFocus, Math.Max(0, view.trackIndex));

                string areaText;
                // Area format depends on the unit: values not in mm² use one format, mm² values
                // below 100 keep their own format, and larger mm² values are divided by 100, so
                // 250 mm² is shown as 2.5.
                if (measurement is RoiStatistics.RoiResult area)
                {
                    areaText = !area.AreaIsMm2
                        ? $"{StringTable.GetString170()}{area.Area.ToString(StringTable.GetString171())}{StringTable.GetString172()}"
                        : (area.Area < 100
                            ? $"{StringTable.GetString170()}{area.Area.ToString(StringTable.GetString173())}{StringTable.GetString174()}"
                            : $"{StringTable.GetString170()}{(area.Area / 100).ToString(StringTable.GetString175())}{StringTable.GetString176()}");
                }
                else
                {
                    areaText = StringTable.GetString177();
                }

                // Pixel statistics are shown only when the result counted at least one pixel; the
                // unit suffix is added only when the result reports IsHu.
                if (measurement is RoiStatistics.RoiResult sv && sv.Count > 0)
                {
                    string unit = sv.IsHu ? StringTable.GetString182() : StringTable.GetString15();
                    info = $"{StringTable.GetString183()}{sv.Mean.ToString(StringTable.GetString173())}{unit}" +
                           $"{StringTable.GetString184()}{sv.StdDev.ToString(StringTable.GetString173())}" +
                           $"{StringTable.GetString185()}{sv.Max.ToString(StringTable.GetString171())}" +
                           $"{StringTable.GetString186()}{sv.Min.ToString(StringTable.GetString171())}" +
                           $"{StringTable.GetString130()}{areaText}";
                    status = Localizer.Choose(
                        $"{StringTable.GetString187()}{sv.Count}{StringTable.GetString153()}",
                        $"{StringTable.GetString188()}{sv.Count}{StringTable.GetString153()}");
                }
                else
                {
                    info = StringTable.GetString178() + areaText;
                    // When no pixels were counted, any debug text from the measurement is appended
                    // to the status to explain the empty result.
                    string debug = measurement?.Debug;
                    status = Localizer.Choose(StringTable.GetString179(), StringTable.GetString180())
                             + (!string.IsNullOrEmpty(debug) ? StringTable.GetString181() + debug : StringTable.GetString15());
                }
            }

            // The label starts 4 units right of the outline's rightmost point at its top edge, and
            // PositionLabelForShape may then move it.
            double maxX = System.Linq.Enumerable.Max(list, pt => pt.X);
            double minY = System.Linq.Enumerable.Min(list, pt => pt.Y);

            var labelText = new TextBlock
            {
                Text = info,
                Foreground = brush,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                IsHitTestVisible = true,
                Cursor = Cursors.Hand,
            };
            Canvas.SetLeft(labelText, maxX + 4d);
            Canvas.SetTop(labelText, minY);
            PositionLabelForShape(view, labelText, line);

            // Outline and label go into one annotation's visuals before AttachItem, so they are
            // registered together.
            var annotation = new Annotation
            {
                comment = StringTable.GetString189(),
                color = accentColor,
                opacity = Math.Max(0.5, lineThickness),
            };
            annotation.visuals.Add(line);
            annotation.visuals.Add(labelText);
            AttachItem(view, annotation);

            statusText.Text = status;
        }

        // -------- Key images --------

        private static bool IsSameKeyImage(KeyImage2 key, DicomSeries series, int imageIndex, int frameIndex)
        {
            return ReferenceEquals(key.Series, series) && key.ImageIndex == imageIndex && key.FrameIndex == frameIndex;
        }

        /// <summary>
        /// Single-frame images always use frame 0, so their key entries match no matter what the
        /// track index holds.
        /// </summary>
        private static int GetFrameIndex(ViewState view)
        {
            if (!view.IsMultiFrame) return 0;
            return view.trackIndex;
        }

        /// <summary>
        /// Builds a synthetic series from the study's key images; the study's key image list must
        /// not be empty, because its first entry supplies the metadata.
        /// </summary>
        private DicomSeries CreateKeySeries(StudyViewModel study)
        {
            // Earlier cache entries for this study are removed first, so only the newest synthetic
            // series stays in seriesCache for it.
            foreach (var old in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(seriesCache, kvp => ReferenceEquals(kvp.Value.Study, study)), kvp => kvp.Key)))
                seriesCache.Remove(old);
            var first = study.KeyImages[0].Series;
            var keySeries = new DicomSeries
            {
                SeriesInstanceUid = StringTable.GetString190() + StudyKey(study),
                Modality = first.Modality,
                Description = StringTable.GetString191(),
                SeriesNumber = StringTable.GetString15(),
                FolderPath = first.FolderPath,
                StudyDate = first.StudyDate,
                SeriesDate = first.SeriesDate,
                PatientId = first.PatientId,
                StudyTime = first.StudyTime
            };
            var keyMeta = new CachedSeries { Study = study };
            foreach (var row in study.KeyImages)
            {
                // Entries whose image index is out of range are skipped; keyMeta.Series gets the
                // same entries in the same order as keySeries.Instances, so the two lists stay
                // aligned by position.
                if (row.ImageIndex >= 0 && row.ImageIndex < row.Series.Instances.Count)
                {
                    keySeries.Instances.Add(row.Series.Instances[row.ImageIndex]);
                    keyMeta.Series.Add(row);
                }
            }
            // The cache is keyed by the new series object, so later lookups must use this exact
            // instance.
            seriesCache[keySeries] = keyMeta;
            return keySeries;
        }

        private bool HasKeyImages(ViewState view)
        {
            if (view.series == null) return false;
            // Any series that is itself a key in seriesCache counts as having key images without
            // checking the current image.
            if (seriesCache.ContainsKey(view.series)) return true;
            var study = FindStudyForKey(view.series);
            if (study == null) return false;
            int fi = GetFrameIndex(view);
            // Otherwise the current image and frame of the view must match one of the study's key
            // entries.
            return study.KeyImages.Any(row => IsSameKeyImage(row, view.series, view.imageIndex, fi));
        }

        private void OnAnalyzeClick(object sender, RoutedEventArgs e)
        {
            ToggleKeyImageAsync(GetCurrentCell());
        }

        private static int CompareKeyImages(StudyViewModel study, KeyImage2 key)
        {
            // Sort key = series position × 10,000,000 + image index × 100 + frame capped at 99;
            // series 2, image 5, frame 3 gives 20,000,503. A series not found in the study counts
            // as position 0, frames above 99 tie, and the order holds only while image indexes
            // stay below 100,000.
            return Math.Max(0, study.Series.IndexOf(key.Series)) * 10000000 + key.ImageIndex * 100 + Math.Min(99, key.FrameIndex);
        }

        private static void InsertKeyImageSorted(StudyViewModel study, KeyImage2 key)
        {
            // The list is assumed sorted already; a linear scan finds the first entry with a
            // larger key.
            int order = CompareKeyImages(study, key);
            int index = 0;
            // Using <= places the new key after every entry with an equal key, so equal keys keep
            // the order they were added in.
            while (index < study.KeyImages.Count && CompareKeyImages(study, study.KeyImages[index]) <= order)
                index++;
            study.KeyImages.Insert(index, key);
        }
    }
}
