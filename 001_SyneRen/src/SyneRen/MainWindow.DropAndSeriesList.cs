/*
 * Holds small helper classes for the main window that capture state for event handlers, LINQ
 * predicates and deferred or async callbacks. CellBuildContext routes a tile's mouse and drop
 * events back to the owning window for one frame. The filter classes each hold a set, uid, path or
 * object and expose predicates over studies, series, instances, key images and list entries. Other
 * classes carry the state for restoring or moving the study list scroll position, reloading a
 * folder under the shared saveGate, and reporting load progress. SeriesFilterContext and
 * SeriesLookup create their predicate delegate lazily and keep it in a field, so repeated Any
 * calls reuse one delegate.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen;

internal partial class MainWindow : Window
{
    private sealed partial class CellBuildContext
    {
        /// <summary>
        /// A right-button release either ends a window/level right-drag, but only when that drag
        /// belongs to this frame, or cancels any drag and releases mouse capture on the frame
        /// border.
        /// </summary>
        internal void OnTileRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (Owner.IsRightDragWwwc && Owner.dragMode == DragMode.Wwwc && Owner.DragPane == Frame)
            {
                Owner.HandleMouseUpAsync(Frame, e);
            }
            else
            {
                Owner.dragMode = DragMode.None;
                if (Frame.frameBorder.IsMouseCaptured)
                    Frame.frameBorder.ReleaseMouseCapture();
                // While a drawing tool is active, a right click resets the tool selection instead
                // of opening the context menu.
                if (IsDrawingTool(Owner.activeTool))
                    Owner.ResetToolSelection();
                else
                    Owner.ShowContextMenu(Frame, e);
            }

            // Both fields are cleared on every path, so state from this press does not carry over
            // into the next right-button press.
            Owner.RightPressPane = null;
            Owner.IsRightDragWwwc = false;
        }

        internal void OnTileMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Only middle-button releases are forwarded; this method ignores releases of any other
            // button.
            if (e.ChangedButton == MouseButton.Middle)
                Owner.HandleMouseUpAsync(Frame, e);
        }

        internal void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            Owner.HandleMouseWheelAsync(Frame, e);
        }

        /// <summary>
        /// Three payload kinds are checked in a fixed order: a study under the string-table format
        /// key, then a DicomSeries, then a file drop. The first match is handled and the rest are
        /// skipped.
        /// </summary>
        internal async void OnDropAsync(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(StringTable.GetString193()))
            {
                e.Handled = true;
                var study = e.Data.GetData(StringTable.GetString193()) as StudyViewModel;
                // A dropped study with no key images is still marked handled, but nothing is
                // loaded.
                if (study != null && study.KeyImages.Count > 0)
                {
                    // The cell state for this frame's slot is applied before the awaited load, and
                    // only the study's first key image is used.
                    Owner.ApplyCellState(Frame.slotIndex);
                    await Owner.ApplyKeyImageAsync(study.KeyImages[0]);
                }

                return;
            }

            if (e.Data.GetDataPresent(typeof(DicomSeries)))
            {
                e.Handled = true;
                var series = e.Data.GetData(typeof(DicomSeries)) as DicomSeries;
                if (series != null)
                {
                    Owner.ApplyCellState(Frame.slotIndex);
                    // The series is first selected at this frame's slot and then assigned to the
                    // frame; each step is awaited before the next begins.
                    await Owner.SelectSeriesAtAsync(Frame.slotIndex, series);
                    await Owner.AssignSeriesAsync(Frame, series);
                }
            }
            else if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Handled = true;
                // For DataFormats.FileDrop, WPF supplies the dropped paths as a string array.
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                await Owner.LoadDroppedPathsAsync(files);
            }
        }
    }

    /// <summary>
    /// Captures the window and a study so that a deferred call can scroll that study's list
    /// container into view.
    /// </summary>
    private sealed class DispatchContext2
    {
        public MainWindow Viewer;
        public StudyViewModel Study;

        internal void BringIntoView()
        {
            try
            {
                // ContainerFromItem returns null when no container has been generated for the
                // item, and in that case nothing is scrolled; any exception is swallowed.
                var element = Viewer.itemsHost.ItemContainerGenerator.ContainerFromItem(Study) as FrameworkElement;
                if (element != null)
                    element.BringIntoView();
            }
            catch
            {
            }
        }
    }

    private sealed class ExcludedSeriesFilter
    {
        public HashSet<string> ExcludedSeriesUids;

        /// <summary>
        /// Keeps a key image only when the key built by BuildKeyImageKey is absent from the
        /// excluded set.
        /// </summary>
        internal bool IsNotExcluded(KeyImage keyImage)
        {
            return !ExcludedSeriesUids.Contains(BuildKeyImageKey(keyImage));
        }
    }

    private sealed class FolderLoadContext
    {
        public string SourcePath;
        public string TargetPath;

        internal void Execute()
        {
            // Extracts the archive at SourcePath into TargetPath, passing a default token so the
            // extraction cannot be cancelled.
            ZipExtractor.ExtractArchive(SourcePath, TargetPath, default(CancellationToken));
        }
    }

    private sealed class StudyExcludeFilter
    {
        public StudyViewModel Study;

        internal bool IsOtherStudy(StudyViewModel study)
        {
            // Matches by object identity, not by uid, so a different object holding the same study
            // uid still counts as another study.
            return !ReferenceEquals(study, Study);
        }
    }

    private sealed class ResultScope
    {
        public StudyViewModel Study;
        public string StudyUid;
        public HashSet<string> ExcludedUids;

        internal bool ShouldKeep(StudyViewModel study)
        {
            // A study is kept if it is the same object, if its group key equals StudyUid, or if
            // its key is not excluded. Example: with ExcludedUids {A, B} and StudyUid A, a study
            // keyed A is kept, C is kept, and only B is dropped.
            return ReferenceEquals(study, Study) || StudyGroupKey(study) == StudyUid || !ExcludedUids.Contains(StudyGroupKey(study));
        }
    }

    private sealed class ListRefreshScope
    {
        public ScrollViewer Scroller;
        public double Offset;

        internal void ApplyOffset()
        {
            // Restores a vertical offset saved earlier, for instance around a list refresh.
            Scroller.ScrollToVerticalOffset(Offset);
        }
    }

    private sealed class ScrollItemToAncestor
    {
        public MainWindow Owner;
        public StudyViewModel Item;

        internal void ScrollIntoView()
        {
            var element = Owner.itemsHost.ItemContainerGenerator.ContainerFromItem(Item) as FrameworkElement;
            if (element != null && Owner.studyListScroller != null)
            {
                // The container's top-left corner is mapped into the scroller's coordinates and
                // that Y is added to the current offset, which puts the item's top at the top of
                // the viewport. Example: an offset of 200 and an item at Y 150 give 350.
                Point position = element.TransformToAncestor(Owner.studyListScroller).Transform(new Point(0d, 0d));
                Owner.studyListScroller.ScrollToVerticalOffset(Owner.studyListScroller.VerticalOffset + position.Y);
            }
        }
    }

    private sealed class FilePathPrefixFilter
    {
        public string PathPrefix;

        internal bool MatchesPrefix(DicomInstance instance)
        {
            // The prefix test ignores case, and instances with a null or empty path never match.
            return !string.IsNullOrEmpty(instance.FilePath) && instance.FilePath.StartsWith(PathPrefix, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class FolderEventScope
    {
        public MainWindow Owner;
        public string Path;
        public int Index;

        /// <summary>
        /// Only releases saveGate, so the caller must already have acquired it; the finally block
        /// releases it even if the folder change throws.
        /// </summary>
        internal async Task LoadAsync()
        {
            try
            {
                await Owner.ApplyFolderChangeAsync(Path, Index, true);
            }
            finally
            {
                Owner.saveGate.Release();
            }
        }
    }

    private sealed class LoadSelection
    {
        public HashSet<string> StudyUids;

        internal bool ContainsStudy(StudyViewModel study)
        {
            return StudyUids.Contains(study.StudyInstanceUid);
        }

        internal bool NotContainsStudy(StudyViewModel study)
        {
            return !StudyUids.Contains(study.StudyInstanceUid);
        }
    }

    private sealed class RefreshCallback
    {
        public int Count;
        public string Label;
        public MainWindow Owner;

        /// <summary>
        /// With no C-STORE requests the summary shows only Count. Otherwise it shows Count, the
        /// request total and the remainder, which is clamped at zero. Example: Count 30 of 50
        /// requests gives 20; Count 60 of 50 gives 0.
        /// </summary>
        internal void UpdateProgress()
        {
            int requests = CStoreService.RequestCount;
            string summary;
            if (requests <= 0)
            {
                summary = Localizer.Choose(
                    $"{Count}{StringTable.GetString3516()}",
                    $"{Count}{StringTable.GetString3517()}");
            }
            else
            {
                summary = Localizer.Choose(
                    $"{StringTable.GetString3518()}{Count}{StringTable.GetString252()}{requests}{StringTable.GetString3519()}{Math.Max(0, requests - Count)}{StringTable.GetString586()}",
                    $"{StringTable.GetString3520()}{Count}{StringTable.GetString252()}{requests}{StringTable.GetString181()}{Math.Max(0, requests - Count)}{StringTable.GetString3521()}");
            }

            // statusText may be null, and in that case only the folder reload is scheduled.
            if (Owner.statusText != null)
            {
                Owner.statusText.Text = Localizer.Choose(
                    StringTable.GetString3522() + summary + StringTable.GetString3523(),
                    StringTable.GetString3524() + summary + StringTable.GetString3525());
            }

            Owner.ScheduleFolderReload(Label);
        }
    }

    private sealed class RemoveStudyContext
    {
        public string StudyKey;
        public int Index;
        public MainWindow Owner;

        /// <summary>
        /// Takes the statistics report first, times the folder reload, runs it under saveGate, then
        /// clears this study key from three caches, logs the elapsed time and reports either an
        /// aborted or a completed retrieval.
        /// </summary>
        internal async Task ReloadRetrievedFolderAsync()
        {
            string report = CStoreService.BuildStatisticsReport();
            Owner.statusText.Text = Localizer.Choose(StringTable.GetString4680(), StringTable.GetString4681());
            var timer = Stopwatch.StartNew();
            // Waiting on the same gate that FolderEventScope releases keeps this reload from
            // overlapping other folder changes made through that gate.
            await Owner.saveGate.WaitAsync();
            try
            {
                await Owner.ApplyFolderChangeAsync(StudyKey, Index, true);
            }
            finally
            {
                Owner.saveGate.Release();
            }

            // The cache entries are removed only after the reload has finished and the gate has
            // been released.
            Owner.retrievingFolders.Remove(StudyKey);
            Owner.cacheStamps.Remove(StudyKey);
            Owner.folderScanCache.Remove(StudyKey);
            timer.Stop();

            string elapsed = Localizer.Choose(
                StringTable.GetString4682() + timer.Elapsed.TotalSeconds.ToString(StringTable.GetString173()) + StringTable.GetString2879(),
                StringTable.GetString4683() + timer.Elapsed.TotalSeconds.ToString(StringTable.GetString173()) + StringTable.GetString2884());
            // A failure while writing the log is ignored, so the status update and the abort
            // warning still run.
            try
            {
                DiagnosticLog.WriteLog(StringTable.GetString4684(), elapsed);
            }
            catch
            {
            }

            // An aborted retrieval adds the stall timeout in minutes and the statistics report to
            // a warning dialog. A normal finish puts the report and the elapsed time on the status
            // line.
            if (DicomRetriever.IsAbortedRetrieval(StudyKey))
            {
                string minutes = DicomRetriever.StallTimeout.TotalMinutes.ToString(StringTable.GetString743());
                string message = Localizer.Choose(
                        StringTable.GetString4536() + minutes + StringTable.GetString4685(),
                        StringTable.GetString4686() + minutes + StringTable.GetString4687())
                    + Localizer.Choose(StringTable.GetString4688(), StringTable.GetString4689())
                    + report;
                Owner.statusText.Text = Localizer.Choose(StringTable.GetString4690(), StringTable.GetString4691()) + report;
                MessageBox.Show(Owner, message, Localizer.Choose(StringTable.GetString4692(), StringTable.GetString4693()), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                Owner.statusText.Text = Localizer.Choose(StringTable.GetString4694(), StringTable.GetString4695()) + report + StringTable.GetString181() + elapsed;
            }
        }
    }

    private sealed class SeriesLoadContext
    {
        public MainWindow Owner;
        /// <summary>
        /// ProgressContext checks IsCancelled before handling each batch.
        /// </summary>
        public bool IsCancelled;
        public string Tag;

        internal void Apply(string text)
        {
            Owner.SetStatusText(true, text);
        }
    }

    private sealed class ProgressContext
    {
        public bool Started;
        public Task Task;
        public SeriesLoadContext Context;

        /// <summary>
        /// Runs once per loaded batch. If the load was cancelled, or the cached predicate leaves
        /// the batch empty, the current lists stay as they are.
        /// </summary>
        internal void OnBatchLoaded(IReadOnlyList<StudyViewModel> batch)
        {
            if (Context.IsCancelled)
                return;

            var studies = batch.Where(DelegateCache.Instance.IsNotVideoStudyC).ToList();
            if (studies.Count == 0)
                return;

            Context.Owner.AssignLoadGroup(studies, Context.Tag);
            if (Context.Owner.loadedStudies != null)
                CopyThumbnailsBetweenStudies(Context.Owner.loadedStudies, studies);
            Context.Owner.loadedStudies = studies;
            Context.Owner.loadedSeries = Context.Owner.loadedStudies.SelectMany(DelegateCache.Instance.StudySeries).ToList();
            Context.Owner.RebindPositions();
            Context.Owner.RefreshStudyList(true, false);
            // Started lets only the first batch that contains a series start selecting series 0.
            // The task is kept in Task so it can be awaited later.
            if (!Started && Context.Owner.loadedSeries.Count > 0)
            {
                Started = true;
                Task = Context.Owner.SelectSeriesAtAsync(0, Context.Owner.loadedSeries[0]);
            }
        }
    }

    private sealed class SeriesNotInListFilter
    {
        public List<DicomSeries> Items;

        internal bool IsNotInItems(DicomSeries series)
        {
            // Uses List.Contains, which matches by the series type's Equals.
            return !Items.Contains(series);
        }
    }

    private sealed class SelectionContext
    {
        public DicomSeries Series;
        public MainWindow Owner;

        internal bool IsSeries(SeriesEntry entry)
        {
            // Entries without a series never match; all others are compared by series uid.
            return entry.series != null && entry.series.SeriesInstanceUid == Series.SeriesInstanceUid;
        }
    }

    private sealed class SelectionClosure
    {
        public string Uid;
        public SelectionContext Context;

        internal bool HasUid(SeriesEntry entry)
        {
            // Compares an entry's resolved label text against Uid, not a uid stored on the entry.
            return Context.Owner.ResolveLabelText(entry) == Uid;
        }
    }

    private sealed class SeriesFilterContext
    {
        public DicomSeries Series;
        public string Path;
        public Func<DicomInstance, bool> Predicate;

        internal bool IsRelatedSeries(DicomSeries series)
        {
            // Matches another object that has the same series uid as Series, but never Series
            // itself.
            return series.SeriesInstanceUid == Series.SeriesInstanceUid && !ReferenceEquals(series, Series);
        }

        internal bool IsTargetSeries(DicomSeries series)
        {
            return ReferenceEquals(series, Series);
        }

        internal bool IsChildSeries(DicomSeries series)
        {
            // A child series has a uid that starts with the parent uid plus a separator string and
            // holds at least one instance whose path equals Path, ignoring case.
            if (series.SeriesInstanceUid.StartsWith(Series.SeriesInstanceUid + StringTable.GetString198(), StringComparison.Ordinal))
                return series.Instances.Any(Predicate ?? (Predicate = HasFilePath));
            return false;
        }

        internal bool HasFilePath(DicomInstance instance)
        {
            return string.Equals(instance.FilePath, Path, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class KeyImageMatchState
    {
        public KeyImage SelectedSeries;

        internal bool MatchesSelectedSeries(DicomSeries series)
        {
            return series.SeriesInstanceUid == SelectedSeries.SeriesUid;
        }
    }

    private sealed class FilePathFilter
    {
        public string FilePath;

        internal bool MatchesFilePath(DicomInstance instance)
        {
            return string.Equals(instance.FilePath, FilePath, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class SeriesFilter2
    {
        public string SeriesUid;

        internal bool MatchesSeries(SeriesEntry entry)
        {
            return entry.series != null && entry.series.SeriesInstanceUid == SeriesUid;
        }
    }

    private sealed class SeriesLookup
    {
        public DicomSeries Series;
        public Func<DicomSeries, bool> Predicate;

        internal bool IsSeriesOfStudy(StudyViewModel study)
        {
            // Tests whether the series uid is a fixed string-table prefix followed by the study's
            // key.
            return StringTable.GetString190() + StudyKey(study) == Series.SeriesInstanceUid;
        }

        internal bool HasSeries(StudyViewModel study)
        {
            // The delegate is created on the first call and reused for every later study.
            return study.Series.Any(Predicate ?? (Predicate = IsSameSeries));
        }

        internal bool IsSameSeries(DicomSeries series)
        {
            return series.SeriesInstanceUid == Series.SeriesInstanceUid;
        }
    }

    private sealed class StudyLookup
    {
        public string StudyUid;

        internal bool MatchesStudy(StudyViewModel study)
        {
            // Study uids are compared here ignoring case.
            return string.Equals(study.StudyInstanceUid, StudyUid, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class ItemClickHandlers
    {
        public MainWindow Owner;
        public SeriesEntry Entry;

        internal void OnDeleteButtonClick(object sender, RoutedEventArgs e)
        {
            // Marking the click handled keeps it from bubbling up to the item's own handlers.
            e.Handled = true;
            Owner.RemoveSeriesEntryAsync(Entry);
        }

        internal async void OnMouseSelect(object sender, MouseButtonEventArgs e)
        {
            // Presses whose original source is a Button skip loading the thumbnail, so a button
            // inside the item does not also select it.
            if (e.OriginalSource is Button)
                return;
            await Owner.LoadThumbnailAsync(Entry);
        }

        internal async void OnLoadImagesItemClick(object sender, RoutedEventArgs e)
        {
            // Entries without a series have no images to load and are ignored.
            if (Entry.series == null)
                return;
            await Owner.LoadSeriesImagesAsync(Entry.series);
        }

        internal void OnRemoveItemClick(object sender, RoutedEventArgs e)
        {
            Owner.RemoveSeriesEntryAsync(Entry);
        }

        internal void OnClearAllItemClick(object sender, RoutedEventArgs e)
        {
            Owner.ClearThumbnails();
        }
    }

    private sealed class RemovalContext
    {
        public MainWindow Owner;
        public string GroupKey;
        public Func<StudyViewModel, bool> Predicate;

        internal bool MatchesGroupKey(SeriesEntry entry)
        {
            // Matches a list entry by its resolved label text, while MatchesStudyKey matches a
            // study by its group key; both use the same GroupKey.
            return Owner.ResolveLabelText(entry) == GroupKey;
        }

        internal bool MatchesStudyKey(StudyViewModel study)
        {
            return StudyGroupKey(study) == GroupKey;
        }
    }

    private sealed partial class ButtonClickHandlers
    {
        public MainWindow Owner;
        public ViewState Item;

        internal void OnToggleAnnotationsItemClick(object sender, RoutedEventArgs e)
        {
            // Forwards to the window's toggle handler, passing the window as sender and a new
            // empty RoutedEventArgs.
            Owner.OnToggleClick(Owner, new RoutedEventArgs());
        }
    }
}
