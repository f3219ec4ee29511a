/*
 * Manages the viewer's study list, tiles and PACS search window as studies are loaded, removed or
 * reset. ShowPacsSearch opens or reuses a single search window and places both windows by a saved
 * screen layout. ResetViewerState and RemoveStudy clear thumbnails, caches and tiles.
 * RebindPositions moves annotations and tiles onto the series objects that replace their old ones,
 * keeping the same image where a file path matches. RefreshStudyList and UpdateSeriesCountLabel
 * rebind the two study lists only when their contents change. A series drag starts only after the
 * pointer moves past a small threshold from where the press was recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen;

internal partial class MainWindow : Window
{
    private void ShowPacsSearch()
    {
        // The download counter and start slot are reset on every call, including when an existing
        // search window is only brought forward.
        DownloadedStudyCount = 0;
        DownloadStartSlot = selectedIndex;
        var (monitorIndex, windowMonitorIndex) = ParseScreenLayout(ClientSettings.Load().ScreenLayout);

        // Only one search window is kept, so a second request restores and activates the existing
        // one instead of opening another.
        if (PacsSearch != null)
        {
            if (PacsSearch.WindowState == WindowState.Minimized)
            {
                PacsSearch.WindowState = WindowState.Normal;
            }

            // A monitor index of -1 from ParseScreenLayout means no placement, so an existing
            // window is left where it is.
            if (MonitorHelper.HasMultiple && monitorIndex >= 0)
            {
                MonitorHelper.MoveToMonitor(PacsSearch, monitorIndex, true);
            }

            PacsSearch.Activate();
            return;
        }

        // The new window's monitor is set only after Show, once the window exists.
        MonitorHelper.MoveToMonitor(this, windowMonitorIndex, true);

        var pacsSearchWindow = new PacsSearchWindow(ClientSettings.Load(), null, null)
        {
            Owner = this,
            KeepOpenAfterDownload = true,
            WindowStartupLocation = WindowStartupLocation.Manual
        };
        PacsSearch = pacsSearchWindow;
        pacsSearchWindow.StudyDownloaded += OnPacsStudyDownloaded;
        pacsSearchWindow.Closed += OnPacsSearchClosed;
        pacsSearchWindow.ScreenLayoutChanged += ActivateWindowFor;
        pacsSearchWindow.Show();

        MonitorHelper.MoveToMonitor(pacsSearchWindow, monitorIndex, true);
        pacsSearchWindow.Activate();
    }

    /// <summary>
    /// Maps the saved layout string to the search window's monitor index and the main window's
    /// monitor index. Any value matching neither table string, null included, falls back to (0, 1),
    /// the reverse of the first case's (1, 0).
    /// </summary>
    private static (int MonitorIndex, int WindowMonitorIndex) ParseScreenLayout(string? screenLayout)
    {
        if (screenLayout == StringTable.GetString499())
        {
            return (1, 0);
        }

        if (screenLayout == StringTable.GetString500())
        {
            return (-1, -1);
        }

        return (0, 1);
    }

    private void OpenButtonContextMenu(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.ContextMenu != null)
        {
            // Opens the button's menu directly below the button, so a click, not only a
            // right-click, brings it up.
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;
        }
    }

    private void OnFileDragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted, and they are copied; other data shows the no-drop cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Returns true when the path equals an entry in recentFiles or lies under one as a folder.
    /// Appending the separator stops prefix matches on names: with an entry "C:\a", "C:\a\b.dcm"
    /// matches but "C:\ab\c.dcm" does not. Any exception from normalizing gives false.
    /// </summary>
    private bool IsPathExcluded(string path)
    {
        try
        {
            var normalizedPath = NormalizePath(path);
            foreach (var excludedPath in recentFiles)
            {
                var normalizedExcludedPath = NormalizePath(excludedPath);
                if (normalizedPath.Equals(normalizedExcludedPath, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                if (normalizedPath.StartsWith(normalizedExcludedPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch
        {
        }

        return false;
    }

    private void ResetViewerState()
    {
        // Loading and playback are stopped before any state is cleared, so no work still running
        // writes into the collections cleared below.
        LoadCancellation?.Cancel();
        StopPlayback();
        UnloadMedia();
        // The current tile's state is saved while its series is still set, before the keys and
        // tiles are reset.
        if (viewers.Count > 0 && GetCurrentCell().series != null)
        {
            SaveSelectedState();
        }
        foreach (var viewer in viewers)
        {
            viewer.keys = new HashSet<string>();
        }
        selectedEntryIndex = -1;
        RefreshBorderHighlights();

        // Thumbnails are released while the old study and series lists still exist. These lists
        // are replaced by empty arrays further down.
        ThumbnailLoader.ClearThumbnails(loadedSeries);
        if (loadedStudies != null)
        {
            foreach (var study in loadedStudies)
            {
                ThumbnailLoader.ClearThumbnails(study.CineSeriesList);
                ThumbnailLoader.ClearThumbnails(study.ImageSeriesList);
                ThumbnailLoader.ClearThumbnails(study.Series);
            }
        }

        // The old loader's caches are cleared before it is replaced by a new loader.
        imageLoader.ClearCaches();
        // The series view map is cleared under a lock on itself.
        lock (seriesViews)
        {
            seriesViews.Clear();
        }
        measureById.Clear();
        frameLabels.Clear();
        completedKeys.Clear();
        hiddenStudyUids.Clear();
        excludedKeys.Clear();
        seriesCache.Clear();
        dirtySeriesUids.Clear();
        overlayBuildAttempts.Clear();
        cachedReports.Clear();
        cachedReportKeys.Clear();
        // Clearing recentFiles means IsPathExcluded excludes no path until the list is filled
        // again.
        recentFiles.Clear();
        UpdateCineVisibility();
        imageLoader = new DicomImageLoader(1);
        loadedStudies = Array.Empty<StudyViewModel>();
        loadedSeries = Array.Empty<DicomSeries>();
        itemsHost.ItemsSource = null;
        if (videoSeriesList != null)
        {
            videoSeriesList.ItemsSource = null;
        }
        if (videoPanel != null)
        {
            videoPanel.Visibility = Visibility.Collapsed;
        }
        undoStack.Clear();
        CursorPatientPoint = null;
        IsCursor3DMode = false;
        if (SelectToolButton != null)
        {
            SelectToolButton.FontWeight = FontWeights.SemiBold;
            SelectToolButton.Background = new SolidColorBrush(Color.FromRgb(42, 42, 42));
            SelectToolButton.BorderBrush = new SolidColorBrush(Color.FromRgb(85, 85, 85));
            SelectToolButton.BorderThickness = new Thickness(2);
        }

        foreach (var viewer in viewers)
        {
            ResetTile(viewer);
        }

        PrimaryHeaderText.Text = Localizer.Choose(StringTable.GetString501(), StringTable.GetString502());
        SecondaryHeaderText.Text = Localizer.Choose(StringTable.GetString503(), StringTable.GetString504());
        ImageIndexText.Text = StringTable.GetString15();
        SecondaryWwwcLabel.Text = StringTable.GetString15();
        SetStatusText(false, Localizer.Choose(StringTable.GetString505(), StringTable.GetString506()));

        // Two full compacting collections run with finalizers drained between them. Objects freed
        // only by finalizers in the first pass are reclaimed in the second.
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
        GC.WaitForPendingFinalizers();
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
    }

    /// <summary>
    /// Returns a tile to its empty state: no series, first image, zoom 1, no pan and no overlays.
    /// Its pending work is cancelled, and isCancelled is set back to false so later loads are not
    /// seen as cancelled.
    /// </summary>
    private void ResetTile(ViewState panel)
    {
        panel.series = null;
        panel.imageIndex = 0;
        panel.trackIndex = 0;
        panel.frameCount = 1;
        panel.previewImage.Source = null;
        panel.filePath = null;
        panel.Geometry = null;
        panel.isDragging = false;
        panel.zoom = 1;
        panel.panX = panel.panY = 0;
        panel.phase = 0;
        panel.isLoaded = panel.isBusy = panel.isReady = false;
        panel.topLeftText.Text = panel.topRightText.Text = panel.bottomLeftText.Text = panel.bottomRightText.Text = StringTable.GetString15();
        ResetAnnotations(panel, false);
        panel.keys = new HashSet<string>();
        ClearIntersectionLines(panel);
        SetCrosshairVisible(panel, false);
        panel.cancelSource?.Cancel();
        panel.isCancelled = false;
        panel.selectedFrame = -1;
        panel.lastFrame = -1;
        // Applied last, so the reset zoom and pan take effect on screen.
        ApplyTransforms(panel);
    }

    /// <summary>
    /// Tiles showing any series of the study are emptied first. The study's thumbnails are
    /// released, and loadedSeries is rebuilt from the remaining studies so both lists stay in step.
    /// </summary>
    private void RemoveStudy(StudyViewModel study)
    {
        foreach (var viewer in viewers)
        {
            if (IsSeriesInStudy(viewer.series, study))
            {
                ResetTile(viewer);
            }
        }

        ThumbnailLoader.ClearThumbnails(study.CineSeriesList);
        ThumbnailLoader.ClearThumbnails(study.ImageSeriesList);
        ThumbnailLoader.ClearThumbnails(study.Series);
        loadedStudies = loadedStudies.Where(other => other != study).ToList();
        loadedSeries = loadedStudies.SelectMany(other => other.Series).ToList();
        recentFiles.Clear();
        UpdateCineVisibility();
    }

    /// <summary>
    /// Rebinds the list only when force is set or the filtered studies differ, in order, from those
    /// bound now.
    /// </summary>
    private void RefreshStudyList(bool force = false, bool keepScrollPosition = false)
    {
        if (itemsHost == null)
        {
            return;
        }

        var filteredStudies = GetFilteredStudies();
        if (!force &&
            itemsHost.ItemsSource is IEnumerable<StudyViewModel> currentStudies &&
            currentStudies.SequenceEqual(filteredStudies))
        {
            return;
        }

        var scroller = keepScrollPosition ? FindAncestor<ScrollViewer>(itemsHost) : null;
        var offset = scroller?.VerticalOffset ?? 0;
        // Setting the source to null first makes the list rebuild its items even when the same
        // kind of list is assigned.
        itemsHost.ItemsSource = null;
        itemsHost.ItemsSource = filteredStudies;
        UpdateSeriesCountLabel();
        if (scroller != null && offset > 0)
        {
            // The old offset is restored at Loaded priority, after the rebuilt list has laid out.
            // Scrolling at once would run against the empty list.
            Dispatcher.BeginInvoke(new Action(() => scroller.ScrollToVerticalOffset(offset)), DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// The study panel is shown only for two or more non-video studies. With zero or one, it is
    /// hidden and unbound.
    /// </summary>
    private void UpdateSeriesCountLabel()
    {
        if (StudyList == null || StudyListPanel == null)
        {
            return;
        }

        var listedStudies = (loadedStudies ?? new List<StudyViewModel>()).Where(study => !study.IsVideoStudy).ToList();
        if (listedStudies.Count < 2)
        {
            StudyListPanel.Visibility = Visibility.Collapsed;
            StudyList.ItemsSource = null;
            return;
        }

        var count = listedStudies.Count;
        // Both the expanded and collapsed headers put the study count between two table strings,
        // in one of two languages chosen by Localizer.
        StudyListHeader.Text = IsStudyListExpanded
            ? Localizer.Choose(
                $"{StringTable.GetString511()}{count}{StringTable.GetString512()}",
                $"{StringTable.GetString513()}{count}{StringTable.GetString514()}")
            : Localizer.Choose(
                $"{StringTable.GetString507()}{count}{StringTable.GetString508()}",
                $"{StringTable.GetString509()}{count}{StringTable.GetString510()}");
        StudyList.Visibility = IsStudyListExpanded ? Visibility.Visible : Visibility.Collapsed;
        // The list is rebound only when its studies differ, so expanding or collapsing does not
        // rebuild items that are unchanged.
        if (StudyList.ItemsSource is not IEnumerable<StudyViewModel> shownStudies ||
            !shownStudies.SequenceEqual(listedStudies))
        {
            StudyList.ItemsSource = listedStudies;
        }
        StudyListPanel.Visibility = Visibility.Visible;
    }

    private void OnToggleExpandClick(object sender, MouseButtonEventArgs e)
    {
        IsStudyListExpanded = !IsStudyListExpanded;
        UpdateSeriesCountLabel();
        e.Handled = true;
    }

    /// <summary>
    /// The search starts at the parent, so the element itself is never returned even if it is a T;
    /// null is returned when no ancestor matches.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject? element) where T : DependencyObject
    {
        while (element != null)
        {
            element = VisualTreeHelper.GetParent(element);
            if (element is T match)
            {
                return match;
            }
        }

        return null;
    }

    /// <summary>
    /// While busy, a null or empty text leaves the loading label as it is. When not busy, such a
    /// text replaces the label with a table string. The main status bar changes only when text is
    /// given.
    /// </summary>
    private void SetStatusText(bool isBusy, string? text = null)
    {
        if (LoadingStatusText != null)
        {
            if (!string.IsNullOrEmpty(text))
            {
                LoadingStatusText.Text = text;
            }

            if (!isBusy)
            {
                LoadingStatusText.Text = string.IsNullOrEmpty(text) ? StringTable.GetString15() : text;
            }
        }

        if (!string.IsNullOrEmpty(text) && statusText != null)
        {
            statusText.Text = text;
        }
    }

    private void SubscribeRetrieveEvents()
    {
        // The flag stops a second subscription, which would make each retrieve event schedule its
        // refresh or reload twice.
        if (AreRetrieveEventsSubscribed)
        {
            return;
        }

        AreRetrieveEventsSubscribed = true;
        DicomRetriever.RetrieveProgress += ScheduleRefresh;
        DicomRetriever.RetrieveCompleted += ScheduleFolderReload;
    }

    /// <summary>The studies the study list shows: the loaded ones without the video studies.</summary>
    private List<StudyViewModel> GetFilteredStudies() => loadedStudies.Where(study => !study.IsVideoStudy).ToList();

    /// <summary>
    /// External video series are dropped, and a series reached through more than one study is
    /// listed once under DicomSeries equality.
    /// </summary>
    private List<DicomSeries> GetDistinctSeries()
    {
        return GetFilteredStudies()
            .SelectMany(study => study.Series)
            .Where(series => !series.IsExternalVideo)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Thumbnails are matched by series UID, ignoring case. If several source series share a UID,
    /// the last one with a thumbnail is used.
    /// </summary>
    private static void CopyThumbnailsBetweenStudies(IEnumerable<StudyViewModel> sourceStudies, IEnumerable<StudyViewModel> targetStudies)
    {
        var seriesWithThumbnails = new Dictionary<string, DicomSeries>(StringComparer.OrdinalIgnoreCase);
        foreach (var series in sourceStudies.SelectMany(study => study.Series))
        {
            if (series.Thumbnail != null)
            {
                seriesWithThumbnails[series.SeriesInstanceUid] = series;
            }
        }

        if (seriesWithThumbnails.Count == 0)
        {
            return;
        }

        foreach (var series in targetStudies.SelectMany(study => study.Series))
        {
            // A thumbnail is copied only into a target that has none, and only when both series
            // have the same instance count. A series that has gained images keeps no stale
            // preview.
            if (series.Thumbnail == null &&
                seriesWithThumbnails.TryGetValue(series.SeriesInstanceUid, out var source) &&
                source.Count == series.Count)
            {
                series.Thumbnail = source.Thumbnail;
            }
        }
    }

    private void RecordDragStart(object sender, MouseButtonEventArgs e)
    {
        // The press point is in window coordinates, the same space StartDragIfMoved2 uses to
        // measure movement.
        SeriesDragStart = e.GetPosition(null);
        if (sender is FrameworkElement element && element.Tag is DicomSeries series)
        {
            DraggedSeries = series;
        }
    }

    private void StartDragIfMoved2(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        if (!SeriesDragStart.HasValue || DraggedSeries == null)
        {
            return;
        }

        var position = e.GetPosition(null);
        // A drag starts only after a move of at least 6 pixels on either axis. A move of (4, 5) is
        // ignored, while a move of (7, 0) starts the drag.
        if (Math.Abs(position.X - SeriesDragStart.Value.X) < 6 && Math.Abs(position.Y - SeriesDragStart.Value.Y) < 6)
        {
            return;
        }

        var data = new DataObject(typeof(DicomSeries), DraggedSeries);
        // DoDragDrop returns once the drop ends, so the recorded start and series are cleared for
        // the next press.
        DragDrop.DoDragDrop(sender as DependencyObject ?? this, data, DragDropEffects.Copy);
        SeriesDragStart = null;
        DraggedSeries = null;
    }

    private void RecordContextSeries(object sender, ContextMenuEventArgs e)
    {
        if (sender is FrameworkElement element && element.Tag is DicomSeries series)
        {
            ContextMenuSeries = series;
        }
    }

    /// <summary>
    /// Playback starts on its own only for the selected tile, when nothing is playing and the
    /// series is an internal cine with more than one frame.
    /// </summary>
    private void MaybeStartCine(ViewState panel)
    {
        if (IsPlaybackActive || panel != GetCurrentCell())
        {
            return;
        }

        var series = panel.series;
        if (series == null || !series.IsCine || series.IsExternalVideo)
        {
            return;
        }

        if (GetFrameCount(panel) <= 1)
        {
            return;
        }

        StartPlayback();
    }

    /// <summary>
    /// Series indexing runs first, then each annotation and tile whose series has a replacement is
    /// moved to it. The image index is mapped by ResolveSeriesIndex. Entries without a replacement
    /// keep their series.
    /// </summary>
    private void RebindPositions()
    {
        IndexSeriesStudies();
        if (loadedSeries == null || loadedSeries.Count == 0)
        {
            return;
        }

        foreach (var entry in annotations)
        {
            var previousSeries = entry.series;
            var replacement = FindMatchingSeries(previousSeries, entry.index);
            if (replacement != null)
            {
                entry.index = ResolveSeriesIndex(previousSeries, replacement, entry.index);
                entry.series = replacement;
            }
        }

        foreach (var viewer in viewers)
        {
            var previousSeries = viewer.series;
            var replacement = FindMatchingSeries(previousSeries, viewer.imageIndex);
            if (replacement != null)
            {
                viewer.imageIndex = ResolveSeriesIndex(previousSeries, replacement, viewer.imageIndex);
                viewer.series = replacement;
                viewer.statusText = null;
                UpdateSliceScroll(viewer);
                UpdateTileCaption(viewer);
            }
        }
    }

    /// <summary>
    /// A tile at image 0 stays at 0 when the replacement has more instances. For example, previous
    /// count 3, replacement count 10 and index 0 gives 0. Any other index, or a replacement no
    /// larger, goes through FindMatchingInstanceIndex.
    /// </summary>
    private static int ResolveSeriesIndex(DicomSeries previousSeries, DicomSeries replacement, int index)
    {
        if (index != 0 || previousSeries.Count >= replacement.Count)
        {
            return FindMatchingInstanceIndex(previousSeries, replacement, index);
        }

        return 0;
    }

    private static int FindMatchingInstanceIndex(DicomSeries previousSeries, DicomSeries replacement, int index)
    {
        if (replacement.Count == 0)
        {
            return 0;
        }

        // For non-cine series the same file is looked up by path in the replacement. This keeps
        // the same image when instances are added or reordered.
        if (previousSeries.Count > 0 && !replacement.IsCine)
        {
            var filePath = previousSeries.Instances[Math.Clamp(index, 0, previousSeries.Count - 1)].FilePath;
            var matchIndex = replacement.Instances.FindIndex(instance => instance.FilePath == filePath);
            if (matchIndex >= 0)
            {
                return matchIndex;
            }
        }

        // Without a path match, the index is clamped. Index 12 into a replacement of 10 instances
        // gives 9, and a negative index gives 0.
        return Math.Clamp(index, 0, replacement.Count - 1);
    }

    private void UpdateTileCaption(ViewState panel)
    {
        if (panel.series == null || panel.series.Count == 0)
        {
            return;
        }

        // Cine series and single-instance multi-frame series keep their caption, since their index
        // counts frames rather than instances.
        if (panel.series.IsCine || (panel.series.Count <= 1 && panel.frameCount > 1))
        {
            return;
        }

        var caption = panel.topLeftText.Text ?? StringTable.GetString15();
        // Only a caption starting with the table prefix is rewritten. Its first line gets the new
        // "index of count" text, and everything from the first line break on is kept.
        if (caption.StartsWith(StringTable.GetString515(), StringComparison.Ordinal))
        {
            var lineBreak = caption.IndexOf('\n');
            panel.topLeftText.Text =
                $"{StringTable.GetString516()}{panel.imageIndex + 1}{StringTable.GetString252()}{panel.series.Count}" +
                (lineBreak >= 0 ? caption.Substring(lineBreak) : StringTable.GetString15());
        }

        // The shared image index label shows the position only for the selected tile, one-based.
        // Index 4 in a 20-image series shows 5 and 20 around the table separator.
        if (panel == GetCurrentCell())
        {
            ImageIndexText.Text = $"{panel.imageIndex + 1}{StringTable.GetString517()}{panel.series.Count}";
        }
    }
}
