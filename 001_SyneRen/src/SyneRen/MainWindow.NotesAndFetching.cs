/*
 * Holds the small state classes that MainWindow's handlers and queries rely on, plus two async
 * methods that drive the current viewer cell. Each class carries fields the caller fills in before
 * passing one of its methods on as an event handler, predicate, selector or task factory. Those
 * methods then read that captured state, and several cache their own delegate in a field on first
 * use. LoadThumbnailAsync restores a saved series entry into the current cell.
 * SyncViewersToCursorAsync moves every other loaded viewer to the slice nearest the shared 3D
 * cursor point and keeps only the newest of any overlapping runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen;

internal partial class MainWindow
{
    private sealed partial class ButtonClickHandlers
    {
        /// <summary>
        /// Each menu handler forwards to an Owner handler, passing Owner as sender and a new
        /// RoutedEventArgs rather than the original arguments.
        /// </summary>
        internal void OnSaveWorkItemClick(object sender, RoutedEventArgs e)
        {
            Owner.OnLoadClick(Owner, new RoutedEventArgs());
        }

        internal void OnClearWorkItemClick(object sender, RoutedEventArgs e)
        {
            Owner.OnClearClick(Owner, new RoutedEventArgs());
        }

        internal void OnReportItemClick(object sender, RoutedEventArgs e)
        {
            Owner.OnRefreshClick(Owner, new RoutedEventArgs());
        }

        internal void OnKeyImageItemClick(object sender, RoutedEventArgs e)
        {
            Owner.ToggleKeyImageAsync(Item);
        }
    }

    private sealed class DragReleaseState
    {
        public MainWindow DragWindow;
        public ViewState DragItem;

        /// <summary>
        /// Ends a drag: deferred rendering is always switched back on, but only a Wwwc drag stamps
        /// the render time and redraws the linked panels.
        /// </summary>
        internal void FinishDragGesture()
        {
            DragWindow.IsRenderDeferred = false;
            if (DragWindow.dragMode != MainWindow.DragMode.Wwwc)
                return;
            DragWindow.LastRenderTicks = Environment.TickCount64;
            DragWindow.RenderLinkedPanels(DragItem);
        }
    }

    private sealed class NoteTextEditor
    {
        public TextBox NoteTextBox;
        public ViewState NoteItem;
        public MainWindow NoteWindow;
        public Point NoteAnchorPoint;

        /// <summary>
        /// Turns the temporary note TextBox into a permanent text annotation placed at
        /// NoteAnchorPoint; input that is null or only whitespace just removes the box and adds
        /// nothing.
        /// </summary>
        internal void CommitNote()
        {
            string text = (NoteTextBox.Text ?? StringTable.GetString15()).Trim();
            try
            {
                // Removal failures are swallowed so that a box already detached from the canvas
                // does not stop the commit.
                NoteItem.canvas.Children.Remove(NoteTextBox);
            }
            catch
            {
            }
            if (string.IsNullOrEmpty(text))
                return;

            // The undo point is pushed before the annotation is attached, so undo returns to the
            // state without the note.
            NoteWindow.PushUndoMeasurement(NoteItem);
            TextBlock label = new TextBlock
            {
                Text = text,
                Foreground = NoteWindow.CreateColorBrush(),
                FontSize = 14d,
                FontWeight = FontWeights.SemiBold,
                IsHitTestVisible = true,
                Cursor = Cursors.Hand
            };
            Canvas.SetLeft(label, NoteAnchorPoint.X);
            Canvas.SetTop(label, NoteAnchorPoint.Y);
            Annotation annotation = new Annotation
            {
                comment = StringTable.lht(),
                color = NoteWindow.accentColor,
                opacity = Math.Max(0.5, NoteWindow.lineThickness)
            };
            annotation.visuals.Add(label);
            NoteWindow.AttachItem(NoteItem, annotation);
            NoteWindow.statusText.Text = string.Concat(StringTable.pyi(), text);
        }

        /// <summary>
        /// Enter commits and Escape discards by removing the box without creating an annotation;
        /// other keys are left unhandled so they reach the TextBox.
        /// </summary>
        internal void OnNoteKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                CommitNote();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape)
            {
                try
                {
                    NoteItem.canvas.Children.Remove(NoteTextBox);
                }
                catch
                {
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Commits only while the box is still on the canvas; Enter and Escape both remove it, so a
        /// focus loss that follows them does not commit a second time.
        /// </summary>
        internal void OnNoteFocusLost(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (NoteItem.canvas.Children.Contains(NoteTextBox))
                CommitNote();
        }
    }

    private sealed class ParentLookup
    {
        public DependencyObject OwnerVisual;

        /// <summary>
        /// Matches by reference identity on the view's canvas; a null view never matches.
        /// </summary>
        internal bool MatchesOwnerVisual(ViewState view)
        {
            return view != null && ReferenceEquals(view.canvas, OwnerVisual);
        }
    }

    private sealed class EmptyGroupRemover
    {
        public HashSet<List<Annotation>> ExcludedGroups;
        public Func<KeyValuePair<string, List<Annotation>>, bool> GroupFilterPredicate;

        /// <summary>
        /// Removes every group whose list object is in ExcludedGroups; the keys are copied with
        /// ToList first because removing from a Dictionary while enumerating it throws.
        /// </summary>
        internal void RemoveEmptyGroups(Dictionary<string, List<Annotation>> groups)
        {
            foreach (string key in groups
                         .Where(GroupFilterPredicate ??= IsExcludedGroup)
                         .Select(DelegateCache.GroupKeySelector ??= DelegateCache.Instance.GroupKeyOf)
                         .ToList())
            {
                groups.Remove(key);
            }
        }

        internal bool IsExcludedGroup(KeyValuePair<string, List<Annotation>> pair)
        {
            // HashSet<List<Annotation>> compares lists by reference, so only the exact list
            // instances collected earlier match, not lists with equal contents.
            return ExcludedGroups.Contains(pair.Value);
        }
    }

    private sealed class RemovalContext2
    {
        public long MinTimestamp;
        public Func<Annotation, bool> RecentPredicate;

        internal bool IsNewerThanThreshold(Annotation annotation)
        {
            // Strictly greater: an annotation whose id equals MinTimestamp is not counted as
            // newer.
            return annotation.id > MinTimestamp;
        }
    }

    private sealed class BucketContainsEntry
    {
        public Annotation TargetEntry;
        public Func<List<Annotation>, bool> ListContainsPredicate;

        /// <summary>
        /// True when any overlay bucket of the view holds TargetEntry; the list predicate is
        /// created once and reused on later calls.
        /// </summary>
        internal bool AnyBucketContainsTarget(ViewState view)
        {
            return view.overlays.Values.Any(ListContainsPredicate ??= ListHoldsTarget);
        }

        internal bool ListHoldsTarget(List<Annotation> list)
        {
            return list.Contains(TargetEntry);
        }
    }

    private sealed class BucketContainsSelected
    {
        public Annotation SelectedEntry;
        public Func<List<Annotation>, bool> SelectedListPredicate;

        internal bool AnyBucketContainsSelected(ViewState view)
        {
            return view.overlays.Values.Any(SelectedListPredicate ??= ListHoldsSelected);
        }

        internal bool ListHoldsSelected(List<Annotation> list)
        {
            return list.Contains(SelectedEntry);
        }
    }

    private sealed class HitTestContext
    {
        public Annotation HitEntry;
        public ViewState HitRoot;

        /// <summary>
        /// Walks from the hit visual up the visual tree until it reaches HitRoot's canvas or runs
        /// out of parents; the first FrameworkElement tagged with an Annotation becomes HitEntry
        /// and stops hit testing, otherwise testing continues with the next hit.
        /// </summary>
        internal HitTestResultBehavior ProcessHitResult(HitTestResult result)
        {
            for (DependencyObject node = result.VisualHit;
                 node != null && !ReferenceEquals(node, HitRoot.canvas);
                 node = VisualTreeHelper.GetParent(node))
            {
                if (node is FrameworkElement element && element.Tag is Annotation annotation)
                {
                    HitEntry = annotation;
                    return HitTestResultBehavior.Stop;
                }
            }
            return HitTestResultBehavior.Continue;
        }
    }

    private sealed class DeleteContext
    {
        public ViewState OwnerSlot;
        public List<Annotation> FallbackList;
        public Annotation InsertedEntry;
        public int InsertIndex;
        public MainWindow HostWindow;
        public string GroupKey;

        /// <summary>
        /// Puts InsertedEntry back into its group, using the slot's current list for GroupKey or
        /// FallbackList when the key is gone, and does nothing if the entry is already there.
        /// </summary>
        internal void InsertEntryIntoGroup()
        {
            List<Annotation> list = OwnerSlot.overlays.TryGetValue(GroupKey, out List<Annotation> existing)
                ? existing
                : FallbackList;
            if (list.Contains(InsertedEntry))
                return;
            // The index is clamped to the list's current size; InsertIndex 7 on a 3-item list
            // appends at 3, and -1 inserts at 0.
            list.Insert(Math.Clamp(InsertIndex, 0, list.Count), InsertedEntry);
            // Writing the list back registers FallbackList under GroupKey when the key had been
            // removed.
            OwnerSlot.overlays[GroupKey] = list;
            // Redraws only if the slot is still a live viewer and still shows the series this
            // group belongs to; otherwise the data changes without a redraw.
            if (HostWindow.viewers.Contains(OwnerSlot) && MainWindow.BuildSeriesKey(OwnerSlot) == GroupKey)
                HostWindow.RefreshAnnotations(OwnerSlot);
        }
    }

    private sealed class ScreenshotContext
    {
        public int SlotNumber;

        internal bool MatchesSlotNumber(ViewState view)
        {
            return view.slotIndex == SlotNumber;
        }
    }

    private sealed class StatusMessage
    {
        public string StatusText;
        public MainWindow StatusHost;

        /// <summary>
        /// Sends the text through SetStatusText and also writes it straight to statusText when that
        /// control exists.
        /// </summary>
        internal void ApplyStatus()
        {
            StatusHost.SetStatusText(true, StatusText);
            if (StatusHost.statusText != null)
                StatusHost.statusText.Text = StatusText;
        }
    }

    private sealed class ErrorMessage
    {
        public string SecondStatusText;
        public MainWindow SecondStatusHost;

        internal void ApplySecondStatus()
        {
            SecondStatusHost.SetStatusText(true, SecondStatusText);
            if (SecondStatusHost.statusText != null)
                SecondStatusHost.statusText.Text = SecondStatusText;
        }
    }

    private sealed class StatusMessageThird
    {
        public string ThirdStatusText;
        public MainWindow ThirdStatusHost;

        internal void ApplyThirdStatus()
        {
            ThirdStatusHost.SetStatusText(true, ThirdStatusText);
            if (ThirdStatusHost.statusText != null)
                ThirdStatusHost.statusText.Text = ThirdStatusText;
        }
    }

    private sealed class ContextMenuState
    {
        public MainWindow PanelHost;
        public (string, string) TagPair;

        internal void OnTagButtonClick(object sender, RoutedEventArgs e)
        {
            // Only the first element of TagPair is used; it selects what ShowSettings opens.
            PanelHost.ShowSettings(TagPair.Item1);
        }
    }

    private sealed class PointDeduplicator
    {
        public Point ClickAnchor;

        /// <summary>
        /// Tests a square of just under one unit on each side of the anchor, not a circle: with
        /// anchor (10,10), (10.5,10.9) matches but (11,10) does not, because the comparison is
        /// strict.
        /// </summary>
        internal bool IsNearAnchor(Point point)
        {
            return Math.Abs(point.X - ClickAnchor.X) < 1d && Math.Abs(point.Y - ClickAnchor.Y) < 1d;
        }
    }

    private sealed class GeometryLoadContext
    {
        public string KeyText;

        internal ImageGeometry ResolveKey()
        {
            return ImageGeometry.LoadFromFile(KeyText);
        }
    }

    private sealed class FrameLoadContext
    {
        public int ExcludedSlot;
        public MainWindow FrameHost;
        public double[] ValueSeries;

        /// <summary>
        /// Selects viewers that show a non-empty series and are not the excluded slot, normally the
        /// one the cursor came from.
        /// </summary>
        internal bool HasImagesExcludingSlot(ViewState view)
        {
            return view.series != null && view.series.Count > 0 && view.slotIndex != ExcludedSlot;
        }

        internal Task<int> ApplyFrameValuesAsync(ViewState view)
        {
            return FrameHost.FindNearestSliceAsync(view, ValueSeries);
        }
    }

    private sealed class ComparisonCandidatesState
    {
        public List<DicomSeries> ItemsToProcess;
        public MainWindow ProcessHost;

        internal void ProcessAllItems()
        {
            // Builds a volume mapper for each series in turn, discarding the result; a failure on
            // one series is swallowed so the rest are still processed.
            foreach (DicomSeries item in ItemsToProcess)
            {
                try
                {
                    ProcessHost.GetVolumeMapper(item);
                }
                catch
                {
                }
            }
        }
    }

    private sealed class FrameValueComputer
    {
        public MainWindow ComputeHost;
        public ViewState ComputeItem;
        public double[] ComputeValues;

        internal int ComputeFrameIndex()
        {
            return ComputeHost.GetVolumeMapper(ComputeItem.series).GetIndex(ComputeValues);
        }
    }

    private sealed class DeferredRefreshHandler
    {
        public MainWindow RefreshHost;
        public int RefreshGeneration;

        /// <summary>
        /// Playback timer tick; it returns at once when playback is off or when this handler
        /// belongs to an older playback run, shown by a generation mismatch.
        /// </summary>
        internal async void OnPlaybackTick(object sender, EventArgs e)
        {
            if (!RefreshHost.IsPlaybackActive || RefreshGeneration != RefreshHost.PlaybackGeneration)
                return;
            // A tick that arrives while the previous frame is still loading is dropped, not
            // queued, so slow loads lower the frame rate instead of piling up.
            if (RefreshHost.IsPlaybackFrameLoading)
                return;

            ViewState view = RefreshHost.GetCurrentCell();
            if (view.series == null)
            {
                RefreshHost.StopPlayback();
                return;
            }

            // Cine series ask GetFrameCount; other series take the larger of the cell's cached
            // frame count and the series' NumberOfFrames.
            int frames = MainWindow.IsCineSeries(view)
                ? MainWindow.GetFrameCount(view)
                : Math.Max(view.frameCount, view.series.NumberOfFrames);
            if (frames < 2 && view.series.IsCine)
                frames = Math.Max(frames, 2);

            // Steps through frames for cine series or for a single image with several frames,
            // wrapping around: with 5 frames, trackIndex 4 becomes 0.
            if ((view.series.IsCine || view.series.Count <= 1 && frames > 1) && frames > 1)
            {
                view.frameCount = frames;
                view.trackIndex = (view.trackIndex + 1) % frames;
            }
            else if (view.series.Count > 1)
            {
                // Otherwise steps through the series' images, wrapping, and resets the frame track
                // to the first frame of the new image.
                view.imageIndex = (view.imageIndex + 1) % view.series.Count;
                view.trackIndex = 0;
            }
            else
            {
                // A single image with one frame has nothing to animate, so playback stops.
                RefreshHost.StopPlayback();
                return;
            }

            // IsPlaybackFrameLoading is cleared in the finally block, so a loop that throws still allows the
            // next tick to start a new one.
            RefreshHost.IsPlaybackFrameLoading = true;
            try
            {
                await RefreshHost.LoadPlaybackFrameAsync(view, RefreshGeneration);
            }
            catch
            {
            }
            finally
            {
                RefreshHost.IsPlaybackFrameLoading = false;
            }
        }
    }

    private sealed class SeriesLoadContext2
    {
        public string SeriesUid;

        internal bool MatchesSeriesUid(KeyValuePair<DicomSeries, CachedSeries> pair)
        {
            // Matches a cache entry by ordinal string equality of its series instance UID.
            return pair.Key.SeriesInstanceUid == SeriesUid;
        }
    }

    private sealed class AnnotationSnapshot
    {
        public List<(Line, double, double, double, double)> LineSegments;
        public List<(TextBlock, double, double, string)> LabelEntries;

        /// <summary>
        /// Writes back the captured line end points and label positions and text, restoring the
        /// canvas layout the snapshot recorded.
        /// </summary>
        internal void ApplyCanvasLayout()
        {
            foreach ((Line line, double x1, double y1, double x2, double y2) in LineSegments)
            {
                line.X1 = x1;
                line.Y1 = y1;
                line.X2 = x2;
                line.Y2 = y2;
            }
            foreach ((TextBlock label, double left, double top, string text) in LabelEntries)
            {
                Canvas.SetLeft(label, left);
                Canvas.SetTop(label, top);
                label.Text = text;
            }
        }
    }

    private sealed class DragEndState
    {
        public Action OnApply;
        public MainWindow SelectionHost;
        public Annotation SelectedEntry;
        public Func<ViewState, bool> SelectionPredicate;

        /// <summary>
        /// Runs OnApply first, then lays out again every viewer that shows the selected entry's
        /// visuals.
        /// </summary>
        internal void ClearAndReapply()
        {
            OnApply();
            foreach (ViewState view in SelectionHost.viewers.Where(SelectionPredicate ??= MatchesSelected))
                MainWindow.ApplyOverlayLayout(view);
        }

        internal bool MatchesSelected(ViewState view)
        {
            // Identifies the viewer by the entry's first visual only, so SelectedEntry must have
            // at least one visual; indexing an empty list throws.
            return view != null && view.visuals.Contains(SelectedEntry.visuals[0]);
        }
    }

    private sealed class SessionContext
    {
        public ClientSettings Connection;
        public StudyViewModel StudyRef;

        internal Task<PacsResult> FetchStudyAsync()
        {
            // Queries the series for the study by its UID and patient ID, with no way to cancel
            // the request.
            return SnapshotPackager.FindSeriesAsync(Connection, StudyRef.StudyInstanceUid, StudyRef.PatientId, default(CancellationToken));
        }
    }

    private sealed class PacsWorkContext
    {
        public PacsResult PacsResultValue;
        public WorkDocument SeriesPayload;
        public SessionContext ParentStudy;

        internal Task<(WorkDocument, string)> FetchPacsAsync()
        {
            return SnapshotPackager.RetrieveInstanceAsync(PacsResultValue, ParentStudy.StudyRef.StudyInstanceUid, ParentStudy.StudyRef.PatientId, default(CancellationToken));
        }

        /// <summary>
        /// Returns the shots, key images and a count resolved from the retrieved payload for the
        /// parent study.
        /// </summary>
        internal (List<Shot>, List<KeyImage>, int) BuildShotsAndKeyImages()
        {
            return SnapshotPackager.ResolveManifest(SeriesPayload, ParentStudy.StudyRef);
        }

        internal void ApplySopToken(Report report)
        {
            report.PacsWorkSop = PacsResultValue.Token;
        }
    }

    private sealed class LoadContext2
    {
        public ClientSettings StudyConnection;
        public StudyViewModel StudyReference;

        internal Task<InstanceRef> FetchSeriesAsync()
        {
            // Looks up the latest report instance for the study; the fourth argument is passed as
            // null and no cancellation token is given.
            return ReportDicom.FindLatestReportAsync(StudyConnection, StudyReference.StudyInstanceUid, StudyReference.PatientId, null, default(CancellationToken));
        }
    }

    private sealed class PatientSearchOptions
    {
        public InstanceRef SeriesSeed;
        public LoadContext2 ParentContext;

        internal Task<(ReportInstance, string)> FetchSeriesDetailsAsync()
        {
            return ReportDicom.SendReportAsync(SeriesSeed, ParentContext.StudyReference.StudyInstanceUid, ParentContext.StudyReference.PatientId, default(CancellationToken));
        }
    }

    private sealed class StudyApplyContext
    {
        public StudyViewModel SourceStudy;
        public List<Shot> ShotList;
        public List<KeyImage> KeyImageList;
        public string WorkSopOverride;
        public HashSet<string> KnownHashes;

        /// <summary>
        /// Copies the study identity and the shot and key image lists into the report; PacsWorkSop
        /// is replaced only when an override exists.
        /// </summary>
        internal void PopulateStudyRecord(Report report)
        {
            report.StudyInstanceUid = SourceStudy.StudyInstanceUid;
            report.PatientName = SourceStudy.PatientName;
            report.PatientId = SourceStudy.PatientId;
            report.StudyDate = SourceStudy.StudyDate;
            report.StudyDescription = SourceStudy.StudyDescription;
            report.Modality = SourceStudy.Modality;
            report.Shots = ShotList;
            report.KeyImages = KeyImageList;
            if (WorkSopOverride != null)
                report.PacsWorkSop = WorkSopOverride;
            // The hash is computed last so that it covers every field set above; changing the
            // report after this leaves the hash stale.
            report.PacsWorkHash = SnapshotPackager.ComputeSelectionHash(report);
        }

        internal bool IsKnownHashedPath(string path)
        {
            // When the path starts with the StringTable prefix, its first two characters are
            // dropped before it is normalised with ToSeriesKey and looked up.
            string key = path.StartsWith(StringTable.GetString347(), StringComparison.Ordinal) ? path.Substring(2) : path;
            return KnownHashes.Contains(MainWindow.ToSeriesKey(key));
        }

        internal bool IsKnownHashValue(string value)
        {
            return KnownHashes.Contains(MainWindow.ToSeriesKey(value));
        }
    }

    private sealed class HashLookupMatcher
    {
        public HashSet<string> KnownHashSet;

        internal bool IsHashKnown(string value)
        {
            return KnownHashSet.Contains(MainWindow.ToSeriesKey(value));
        }
    }

    private sealed class PacsWorkSopSetter
    {
        public string WorkSop;

        /// <summary>
        /// The SOP is set before the hash is computed, so the hash includes the new value.
        /// </summary>
        internal void ApplyWorkSopHash(Report report)
        {
            report.PacsWorkSop = WorkSop;
            report.PacsWorkHash = SnapshotPackager.ComputeSelectionHash(report);
        }
    }

    /// <summary>
    /// Switches the current cell to a saved series entry, restoring its image, frame, zoom, pan,
    /// window settings, flags and overlays.
    /// </summary>
    private async Task LoadThumbnailAsync(SeriesEntry entry)
    {
        CloseActiveDialog();
        bool videoVisible = VideoBorder != null && VideoBorder.Visibility == Visibility.Visible;
        // While the video panel is showing, playback stops and media is unloaded first; an entry
        // backed by an external video file with a non-empty path is opened as a file instead and
        // the method ends.
        if (videoVisible)
        {
            StopPlayback();
            UnloadMedia();
            DicomSeries series = entry.series;
            if (series != null && series.IsExternalVideo)
            {
                string path = series.ExternalVideoPath;
                if (path != null && path.Length > 0)
                {
                    LoadFile(path);
                    return;
                }
            }
        }

        int index = annotations.IndexOf(entry);
        // An entry not in the list, or one already selected, leaves everything unchanged.
        if (index < 0 || index == selectedEntryIndex)
            return;

        // The outgoing entry's state is saved before selectedEntryIndex changes; otherwise it would be
        // saved under the new index.
        SaveSelectedState();
        selectedEntryIndex = index;
        RefreshBorderHighlights();
        ViewState view = GetCurrentCell();
        // IsSelecting stays true while state is restored and is reset in finally, even if
        // ShowSeriesAsync throws.
        IsSelecting = true;
        try
        {
            // An entry without a series still becomes the selected index, but the cell keeps its
            // current content.
            if (entry.series != null)
            {
                view.series = entry.series;
                view.imageIndex = entry.index;
                view.trackIndex = entry.count;
                view.frameCount = entry.rows;
                view.zoom = entry.scale;
                view.panX = entry.offsetX;
                view.panY = entry.offsetY;
                view.windowWidth = entry.windowWidth;
                view.windowLevel = entry.windowLevel;
                view.isDragging = entry.isFlipped;
                view.phase = entry.frame;
                view.isLoaded = entry.isLoading;
                view.isBusy = entry.isDirty;
                view.isReady = entry.isInverted;
                // The old overlay visuals are removed before the dictionary is refilled; the lists
                // are assigned by reference, so the cell and the entry then share the same
                // annotation lists.
                ClearOverlays(view, false);
                view.overlays.Clear();
                foreach (KeyValuePair<string, List<Annotation>> pair in entry.overlays)
                    view.overlays[pair.Key] = pair.Value;
                view.keys = entry.visibleKeys;
                await ShowSeriesAsync(view, entry.isFlipped);
                RefreshAnnotations(view);
            }
        }
        finally
        {
            IsSelecting = false;
        }
        // Runs only when the restore completes; an exception from ShowSeriesAsync skips it.
        RefreshActiveSeries();
    }

    private async Task SyncViewersToCursorAsync(int excludedSlot)
    {
        FrameLoadContext context = new FrameLoadContext
        {
            ExcludedSlot = excludedSlot,
            FrameHost = this
        };
        // Does nothing unless 3D cursor mode is on and a cursor point exists.
        if (!IsCursor3DMode || CursorPatientPoint == null)
            return;

        // Every call increments CursorSyncVersion. After the awaits, a result is applied only if no
        // newer call has started in the meantime.
        int version = ++CursorSyncVersion;
        context.ValueSeries = CursorPatientPoint;
        List<ViewState> targets = viewers.Where(context.HasImagesExcludingSlot).ToList();
        foreach (ViewState view in targets)
            PlaceCrosshairForTile(view);

        // Lookups for all targets run concurrently, and Task.WhenAll returns results in target
        // order, which is what lets Zip pair each viewer with its own result.
        int[] results = await Task.WhenAll(targets.Select(context.ApplyFrameValuesAsync));
        if (version != CursorSyncVersion)
            return;

        foreach ((ViewState view, int frameIndex) in targets.Zip(results))
        {
            // Only a non-negative index that differs from the current image triggers a frame
            // change, and that change is started without being awaited; any other result just
            // places the crosshair again.
            if (frameIndex >= 0 && frameIndex != view.imageIndex)
                ApplyFrameAsync(view, frameIndex, null, false);
            else
                PlaceCrosshairForTile(view);
        }
        statusText.Text = Localizer.Choose(StringTable.pyj(), StringTable.pyk());
    }
}
