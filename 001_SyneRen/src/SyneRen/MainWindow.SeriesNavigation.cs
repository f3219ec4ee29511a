/*
 * Moves viewer cells between images and frames of DICOM series, and reacts to series picks from
 * thumbnails, menus and scrolling. ApplyFrameAsync is the single path to a new image or frame:
 * StepSliceAsync, AssignSeriesAsync and the click handlers all feed target indices into it, and it
 * merges overlapping requests through the cell's pending fields. Playback is stopped before a
 * series is switched because ApplyFrameAsync does nothing while playback is active. The scroll
 * handler debounces thumbnail prefetching with its own cancellation source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen;

internal partial class MainWindow : Window
{
    /// <summary>
    /// Requests are merged rather than queued: selectedFrame and lastFrame hold the pending target,
    /// with -1 meaning none, and isCancelled marks a loop already running. A call made during a
    /// render only records its target and returns, and the running loop picks up the newest one.
    /// Example: scrolls to 5, 6 and 7 in quick succession render 5, then 7, and 6 is skipped.
    /// </summary>
    private async Task ApplyFrameAsync(ViewState view, int? imageIndex, int? frameIndex, bool prefetch)
    {
        if (view.series == null || IsPlaybackActive)
            return;

        if (imageIndex.HasValue)
            view.selectedFrame = imageIndex.Value;
        if (frameIndex.HasValue)
            view.lastFrame = frameIndex.Value;

        // Another call is already rendering this cell, so the target stored above is left for that
        // loop to consume.
        if (view.isCancelled)
            return;
        view.isCancelled = true;

        try
        {
            while (true)
            {
                // A pending value of -1 falls back to what is already shown, so a call that gives
                // only a frame keeps the current image.
                var targetIndex = view.selectedFrame >= 0 ? view.selectedFrame : view.imageIndex;
                var targetFrame = view.lastFrame >= 0 ? view.lastFrame : view.trackIndex;
                view.selectedFrame = -1;
                view.lastFrame = -1;

                // This branch covers a cine series or a single image with more than one frame.
                // Here both the image and the frame can change, and the image index is clamped to
                // the series.
                if (view.series.IsCine || (view.series.Count <= 1 && Math.Max(view.frameCount, view.series.NumberOfFrames) > 1))
                {
                    var imageChanged = view.series.Count > 1 && targetIndex != view.imageIndex;
                    // When the image and frame already match a preview that is on screen,
                    // rendering is skipped.
                    if (!imageChanged && targetFrame == view.trackIndex && view.previewImage.Source != null)
                    {
                        if (view.selectedFrame >= 0 || view.lastFrame >= 0)
                            continue;
                        break;
                    }

                    if (imageChanged)
                        view.imageIndex = Math.Clamp(targetIndex, 0, view.series.Count - 1);
                    view.trackIndex = targetFrame;
                }
                else
                {
                    // Stack branch: only the image index matters and the frame is reset to 0.
                    // Callers are expected to pass an index already inside the series.
                    if (targetIndex == view.imageIndex && view.previewImage.Source != null)
                    {
                        if (view.selectedFrame >= 0 || view.lastFrame >= 0)
                            continue;
                        break;
                    }

                    view.imageIndex = targetIndex;
                    view.trackIndex = 0;
                }

                // Cancelling the previous token stops an older render that is still in progress,
                // so it cannot overwrite the newer image.
                view.cancelSource?.Cancel();
                view.cancelSource = new CancellationTokenSource();
                var token = view.cancelSource.Token;

                try
                {
                    await RenderAsync(view, token);
                    // Prefetching runs only after a render that was not cancelled, and only when
                    // the tertiary option is on and the series is not cine.
                    if (prefetch && IsTertiaryOptionChecked && view.series != null && !view.series.IsCine && !token.IsCancellationRequested)
                        await RefreshSeriesAsync(view);
                }
                catch (OperationCanceledException)
                {
                }
                catch
                {
                }

                // Render failures are swallowed, but the loop still continues if a new target
                // arrived during the await.
                if (view.selectedFrame >= 0 || view.lastFrame >= 0)
                    continue;
                break;
            }
        }
        finally
        {
            view.isCancelled = false;
            // A target recorded after the loop's last check would otherwise be lost, so a fresh
            // call is started for it.
            if (view.selectedFrame >= 0 || view.lastFrame >= 0)
                _ = ApplyFrameAsync(view, null, null, true);
        }
    }

    /// <summary>
    /// Resets zoom, pan and interaction flags on the current cell, then clears its annotations in
    /// one of two ways. For a cached series, or one whose UID begins with a fixed prefix, the view
    /// key and the cached annotation keys are excluded and the matching annotations removed.
    /// Otherwise the overlay, cell and series keys are added to the hidden set.
    /// </summary>
    private async Task ResetViewerAsync()
    {
        ResetViewer();
        var view = GetCurrentCell();
        view.zoom = 1d;
        view.panX = view.panY = 0d;
        view.phase = 0;
        view.isLoaded = view.isBusy = view.isReady = false;
        view.isDragging = false;
        var seriesUid = view.series?.SeriesInstanceUid ?? StringTable.GetString15();

        if (view.series != null && (seriesCache.ContainsKey(view.series) || seriesUid.StartsWith(StringTable.GetString190(), StringComparison.Ordinal)))
        {
            var cached = seriesCache.TryGetValue(view.series, out var hit)
                ? hit
                : seriesCache.FirstOrDefault(x => seriesUid.StartsWith(x.Key.SeriesInstanceUid, StringComparison.Ordinal)).Value;

            var keys = new HashSet<string>
            {
                BuildSeriesKey(view)
            };
            if (cached != null)
                keys.UnionWith(cached.Series
                    .Where(x => !string.IsNullOrEmpty(x.AnnotationKey))
                    .Select(x => x.AnnotationKey));

            // Keys are recorded as excluded before annotations are removed, using the view key
            // plus every non-empty annotation key of the cached series.
            excludedKeys.UnionWith(keys);
            RemoveMatchingAnnotations(keys.Contains);
            ResetProbe(view);
            ClearOverlays(view, false);
        }
        else
        {
            foreach (var key in view.overlays.Keys)
            {
                hiddenStudyUids.Add(ToSeriesKey(key));
            }

            hiddenStudyUids.UnionWith(view.keys);

            if (view.series != null)
            {
                hiddenStudyUids.Add(ToSeriesKey(BuildSeriesKey(view)));
            }

            ResetAnnotations(view, true);
        }

        // Orientation is applied before the series is shown again, so the redraw uses the reset
        // geometry.
        ApplyOrientation(view);
        await ShowSeriesAsync(view, false);

        statusText.Text = Localizer.Choose(StringTable.ResetViewStatus(), StringTable.ResetViewStatusAlt());
    }

    /// <summary>
    /// Returns false only when there is no series, or the series is a single image with one frame.
    /// Every other case forwards a clamped target to ApplyFrameAsync.
    /// </summary>
    private async Task<bool> StepSliceAsync(ViewState view, int delta)
    {
        if (view.series == null)
            return false;

        var step = delta;
        // When isDirtyFlag is set, the step direction is inverted.
        if (view.isDirtyFlag)
            step = -step;

        if (IsCineSeries(view))
        {
            var index = ResolveSliceIndex(view, step, out var frame);
            if (index == view.imageIndex && frame == view.trackIndex)
                return true;

            await ApplyFrameAsync(view, index, frame, true);
            return true;
        }

        var frameCount = Math.Max(view.frameCount, view.series.NumberOfFrames);
        if ((view.series.IsCine || view.series.Count <= 1) && frameCount > 1)
        {
            view.frameCount = frameCount;
            // Example: with trackIndex 9 and 10 frames, a step of +1 clamps back to 9.
            // ApplyFrameAsync then sees no change and skips the render.
            var frame = Math.Clamp(view.trackIndex + step, 0, frameCount - 1);
            await ApplyFrameAsync(view, null, frame, true);
            return true;
        }

        if (view.series.Count <= 1)
            return false;

        var imageIndex = Math.Clamp(view.imageIndex + step, 0, view.series.Count - 1);
        await ApplyFrameAsync(view, imageIndex, null, true);
        return true;
    }

    /// <summary>
    /// Jumps to the middle image of a multi-image stack. It does this only if the cell still shows
    /// that series by UID, since the selection awaited beforehand may have been replaced.
    /// </summary>
    private async Task AssignSeriesAsync(ViewState view, DicomSeries series)
    {
        if (series.IsCine || series.IsExternalVideo || series.Count <= 1)
            return;
        if (view.series?.SeriesInstanceUid != series.SeriesInstanceUid)
            return;

        // Integer division picks the middle: 7 images give index 3, and 8 give index 4.
        var middle = series.Count / 2;
        if (view.imageIndex == middle)
            return;

        await ApplyFrameAsync(view, middle, null, true);
    }

    private async void OpenContextMenuSeries()
    {
        var series = ContextMenuSeries;
        if (series == null)
            return;

        // For external video, an empty path does nothing at all.
        if (series.IsExternalVideo)
        {
            if (!string.IsNullOrEmpty(series.ExternalVideoPath))
                LoadFile(series.ExternalVideoPath);
            return;
        }

        await SelectSeriesAtAsync(selectedIndex, series);
        UpdateCineVisibility();
    }

    private async void OnSeriesThumbnailClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element)
            return;
        if (element.Tag is not DicomSeries series)
            return;

        // Playback is stopped first because ApplyFrameAsync ignores every request while playback
        // is active.
        StopPlayback();
        UnloadMedia();

        // An external video with no path falls through and is selected like an ordinary series.
        if (series.IsExternalVideo && !string.IsNullOrEmpty(series.ExternalVideoPath))
        {
            LoadFile(series.ExternalVideoPath);
            return;
        }

        // The index is captured before the await, so the middle-image jump targets the cell that
        // was selected when the click happened.
        var index = selectedIndex;
        await SelectSeriesAtAsync(index, series);
        if (index >= 0 && index < viewers.Count)
            await AssignSeriesAsync(viewers[index], series);

        UpdateCineVisibility();

        if (series.IsCine && series.NumberOfFrames > 1)
        {
            statusText.Text = Localizer.Choose(
                $"{StringTable.CineFramesPrefix()}{series.NumberOfFrames}{StringTable.CineFramesSuffix()}",
                $"{StringTable.CineFramesPrefixAlt()}{series.NumberOfFrames}{StringTable.CineFramesSuffixAlt()}");
        }
        else
        {
            statusText.Text = Localizer.Choose(
                $"{StringTable.ImagesPrefix()}{series.Count}{StringTable.ImagesSuffix()}",
                $"{StringTable.ImagesPrefixAlt()}{series.Count}{StringTable.ImagesSuffixAlt()}");
        }
    }

    /// <summary>
    /// Same flow as the thumbnail click, but without the jump to the middle image.
    /// </summary>
    private async void OnSeriesMenuItemClick(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem || menuItem.Tag is not DicomSeries series)
            return;

        StopPlayback();
        UnloadMedia();

        if (series.IsExternalVideo && !string.IsNullOrEmpty(series.ExternalVideoPath))
        {
            LoadFile(series.ExternalVideoPath);
            return;
        }

        await SelectSeriesAtAsync(selectedIndex, series);
        UpdateCineVisibility();

        if (series.IsCine && series.NumberOfFrames > 1)
        {
            statusText.Text = Localizer.Choose(
                $"{StringTable.CineFramesPrefix()}{series.NumberOfFrames}{StringTable.CineFramesSuffix()}",
                $"{StringTable.CineFramesPrefixAlt()}{series.NumberOfFrames}{StringTable.CineFramesSuffixAlt()}");
        }
        else
        {
            statusText.Text = Localizer.Choose(
                $"{StringTable.ImagesPrefix()}{series.Count}{StringTable.ImagesSuffix()}",
                $"{StringTable.ImagesPrefixAlt()}{series.Count}{StringTable.ImagesSuffixAlt()}");
        }
    }

    private async void OnViewerScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (loadedSeries == null || loadedSeries.Count == 0)
            return;
        if (e.VerticalChange == 0d && e.ExtentHeightChange == 0d)
            return;

        const double rowHeight = 120d;
        // Thumbnail rows are taken as 120 units tall. Example: an offset of 365 gives row 3,
        // clamped to the loaded series.
        var index = (int)(e.VerticalOffset / rowHeight);
        index = Math.Clamp(index, 0, Math.Max(0, loadedSeries.Count - 1));

        // Each scroll event cancels the previous one. Together with the 80 ms delay below, only
        // the last event of a burst goes on to prefetch and refresh.
        SearchCancellation?.Cancel();
        SearchCancellation = new CancellationTokenSource();
        var token = SearchCancellation.Token;

        try
        {
            await Task.Delay(80, token);
            await thumbnailLoader.PrefetchThumbnailsAsync(GetDistinctSeries(), index, null, token, loadingProfile);
            itemsHost.Items.Refresh();
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
    }
}
